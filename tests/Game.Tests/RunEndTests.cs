using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// How a run ends, as the program joins it: the patients menu's transpose on the new game's first patient, the
// player's inputs through the input manager, then the objective closure and victory menus, whose buttons lead back
// to the Hub.
public class RunEndTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// Winning the first patient's map: its objective (two Wretches killed) completed through the combat's own turns, room
	// after room (each cleared room's reward card picked), shows the objective closure menu, whose leave button brings up
	// the victory menu; its rewards go to the character and its proceed button, past the patient's story, leads back to the
	// Hub, where the first map counts as finished: the next day's pass generates patients.
	[Fact]
	public void WinningTheFirstPatientsMapRewardsTheCharacterAndLeadsBackToTheHub()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		int currency = gameState.characterState.currency;
		long xp = gameState.characterState.characterData.LevelData.TotalXp;
		VictoryMenu victoryMenu = WinTheFirstPatientsMap(gameState);
		Reward reward = gameState.transpositionData.patient.MapData.mapReward;
		Assert.True(gameState.characterState.currency >= currency + reward.currency);
		Assert.True(gameState.characterState.characterData.LevelData.TotalXp >= xp + reward.experience);
		victoryMenu.ProceedButton();
		Assert.True(gameState.progressionState.hasFinishedFirstMap);
		ProceedToTheHub(gameState, true, "_patientCg");
		Assert.Equal(2, gameState.hubState.timeState.currentDay);
		Assert.False(UnityEngine.Object.FindObjectOfType<PatientsMenu>(true).GetPatient(0).IsUnique);
	}
}
