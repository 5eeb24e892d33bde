using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// The tutorial's skip and the loss of a run, as the program joins them: the pause menu's skip button during the first
// patient's transposition, then a run lost by the player's death and the death panel's give up, back to the Hub.
public class TutorialSkipAndLossTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	private string[] _newGamesSynapses;

	// From a new game into the first patient's transposition, where the pause key shows the pause menu with its skip
	// button, whose click skips the whole tutorial and loads the Hub, whose days pass to the third.
	private GameState SkipTheTutorial()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		_newGamesSynapses = gameState.characterState.synapseInventory.ItemList.Select(x => x.GetDataId()).ToArray();
		Transpose(0);
		Press("Pause");
		PauseMenu pauseMenu = UnityEngine.Object.FindObjectOfType<PauseMenu>(true);
		Assert.True(pauseMenu.IsUp);
		Assert.True(Field<UnityEngine.UI.Button>(pauseMenu, "_skipFtueSectionButton").gameObject.activeSelf);
		UnityEngine.Object.FindObjectOfType<FTUESkipper>().SkipAllTutorial();
		RunThroughTheHubsStart(gameState);
		return gameState;
	}

	// The tutorial skipped from the first patient: the Hub opens on day 3 with the tutorial's unlocks (give up among
	// them), the area's reputation raised, the post-tutorial objective alone in progress, and the tutorial's synapses in
	// the character's inventory.
	[Fact]
	public void SkippingTheTutorialFromTheFirstPatientUnlocksItsStepsAndGivesItsRewards()
	{
		GameState gameState = SkipTheTutorial();
		Assert.Equal(3, gameState.hubState.timeState.currentDay);
		Assert.Equal(5, gameState.hubState.areaStates[gameState.hubState.currentArea.Id].reputation);
		Assert.True(gameState.progressionState.progressionUnlocks.HasCompleted("Give up"));
		Assert.Equal("objective_ToleratedInDumpstead", Assert.Single(gameState.progressionState.objectivesInProgress).id);
		string[] synapses = gameState.characterState.synapseInventory.ItemList.Select(x => x.GetDataId()).ToArray();
		foreach (string id in new[] { "Aerial", "Strike I", "Duo-oscillation", "Shuddering", "Blunt I" })
			Assert.True(synapses.Count(x => x == id) > _newGamesSynapses.Count(x => x == id), id);
	}

	// The first patient's segment skipped: the pause menu's skip closes the pause menu, marks the segment's tutorial steps
	// done and completes the run's main objective, which goes to the victory menu with no closure menu.
	[Fact]
	public void SkippingTheFirstPatientsSegmentCompletesItsObjective()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		Transpose(0);
		Press("Pause");
		PauseMenu pauseMenu = UnityEngine.Object.FindObjectOfType<PauseMenu>(true);
		Assert.True(pauseMenu.IsUp);
		UnityEngine.Object.FindObjectOfType<FTUESkipper>().SkipCurrentTutorial();
		Assert.False(pauseMenu.IsUp);
		Assert.True(gameState.progressionState.progressionUnlocks.HasCompleted("Patient state"));
		Assert.True(EngineLoop.RunUntil(() => UIManager.Instance.victoryMenu.IsVictoryMenuUp, 20000));
		Assert.False(Field<GameObject>(UIManager.Instance.objectiveClosureMenu, "_menuPanel").activeSelf);
	}

	// A run lost: past the skip (which unlocks give up), the player leaves the start room for a combat room, strikes the
	// nearest foe and lets the foes bring the player down; the death panel's give up ends the run, the victory menu shows
	// its failure, and its proceed button, past the patient's panel, leads back to the Hub, where the run counts as
	// concluded and failed: no run in progress, the day passed.
	[Fact]
	public void GivingUpAtTheDeathPanelLosesTheRunAndLeadsBackToTheHub()
	{
		GameState gameState = SkipTheTutorial();
		TurnBasedEncounterManager tbeManager = Transpose(0);
		LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		DeathPanel deathPanel = LetTheFoesBringThePlayerDown(tbeManager);
		Assert.True(Field<UnityEngine.UI.Button>(deathPanel, "_giveUpButton").interactable);

		deathPanel.GiveUp();
		ProceedToTheHub(gameState, false, "_rewardCg", "_patientCg");
		Assert.Equal(4, gameState.hubState.timeState.currentDay);
		Assert.Null(gameState.progressionState.currentTranspositionData);
		Assert.Equal(3, gameState.progressionState.playerStateMetadata.concludedTranspositions);
		Assert.Contains("First failure", gameState.progressionState.completedEventIds);
	}
}
