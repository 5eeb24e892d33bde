using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// A run's end and what a run meets past the tutorial, as the program joins them: kills and stunts on a generated
// patient's map, the player's death once the first patient is won, an objective failure, the death panel's ankh button,
// the merchant and its trades, and the pause menu's give up.
public class RunEndAndMerchantTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// The victory menu's failure, each panel's proceed button, back to the Hub.
	private static void ProceedThroughTheFailure(GameState gameState)
	{
		ProceedToTheHub(gameState, false, "_rewardCg", "_patientCg");
		Assert.Null(gameState.progressionState.currentTranspositionData);
	}

	// Kills on a generated patient's map: the player clears room after room, each kill notified to the stunts on the way
	// (each room completed after its last kill), until the objective is won and the run goes back to the Hub as a success.
	[Fact]
	public void AGeneratedPatientsRunIsWonWithKills()
	{
		GameState gameState = SkipTheTutorial(_start);
		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.False(gameState.transpositionData.patient.IsUnique);
		WinTheRun(gameState, tbeManager);
		Assert.Null(gameState.progressionState.currentTranspositionData);
		Assert.Equal(3, gameState.progressionState.playerStateMetadata.concludedTranspositions);
	}

	// The player's death once the first patient is won in play: its objective completed room after room (each cleared
	// room's card picked), the closure menu's leave button and the victory menu's proceed lead back to the Hub, where the
	// first patient counts as complete; in the next run the player is no longer kept alive, and the foes bring the player
	// down to the death panel.
	[Fact]
	public void AfterTheFirstPatientIsWonInPlayTheNextRunCanBeLost()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		WinTheFirstPatient(gameState);
		Assert.Contains(FTUEObserver.FIRST_PATIENT_COMPLETE, gameState.progressionState.completedEventIds);

		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.False(Player.StatusComponent.Undying);
		LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		LetTheFoesBringThePlayerDown(tbeManager);
		Assert.Equal(0, Player.GetAttribute("Hp").CurrentValue);
	}

	// An objective failure: the patient's instability raised past its max fails the run's objective, whose closure menu
	// shows the failure; its leave button ends the run, to the victory menu's failure and back to the Hub.
	[Fact]
	public void LeavingAfterAnObjectiveFailureEndsTheRun()
	{
		GameState gameState = SkipTheTutorial(_start);
		Transpose(0);
		UnityEngine.Object.FindObjectOfType<PatientStabilityManager>().RaiseInstabilityBy(PatientStabilityManager.MAX_INSTABILITY + 1);
		ObjectiveClosureMenu closureMenu = UIManager.Instance.objectiveClosureMenu;
		ObjectiveClosurePanel failurePanel = Field<ObjectiveClosurePanel>(closureMenu, "_failurePanel");
		Assert.True(EngineLoop.RunUntil(() => Field<GameObject>(closureMenu, "_menuPanel").activeSelf && failurePanel.gameObject.activeSelf
			&& Field<CanvasGroup>(failurePanel, "_buttonPanelCg").blocksRaycasts, 20000));
		closureMenu.ButtonEndTranspositionFailure();
		ProceedThroughTheFailure(gameState);
	}

	// The death panel's ankh: past the tutorial (which gives ankhs), the foes bring the player down; the death panel shows
	// a button for the ankh held, whose click brings the player back and spends the ankh.
	[Fact]
	public void TheDeathPanelsAnkhButtonBringsThePlayerBack()
	{
		GameState gameState = SkipTheTutorial(_start);
		TurnBasedEncounterManager tbeManager = Transpose(0);
		LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		DeathPanel deathPanel = LetTheFoesBringThePlayerDown(tbeManager);
		Transform ankhs = deathPanel.transform.Find("Panel").Find("Ankh band").Find("Ankhs");
		Assert.Equal(1, ankhs.childCount);
		Assert.True(ankhs.GetChild(0).GetComponent<UnityEngine.UI.Button>().interactable);
		int held = gameState.characterState.ankhInventory.ItemList.Sum(x => x.Count);

		deathPanel.UseAnkh(0);
		Assert.True(EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager), 200000));
		Assert.True(Player.GetAttribute("Hp").CurrentValue > 0);
		Assert.Equal(held - 1, gameState.characterState.ankhInventory.ItemList.Sum(x => x.Count));
	}

	// The merchant: past the first patient, the next day unlocks it and brings it to the next run's start room with its
	// trades; beside it, the player's interaction opens its menu, whose first trade (awareness for health) is made.
	[Fact]
	public void TheMerchantComesToTheNextRunAndTrades()
	{
		GameState gameState = SkipTheTutorial(_start);
		Assert.True(gameState.progressionState.progressionUnlocks.HasCompleted(ProgressionUnlocks.INNAR));
		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.True(EngineLoop.RunUntil(() => Map.GetCurrentRoom().GetEntities().Any(x => x.Id == "Innar") && IsPlayersTurnOpen(tbeManager), 20000));
		TranspositionEntity merchant = Map.GetCurrentRoom().GetEntities().First(x => x.Id == "Innar");
		WalkBeside(tbeManager, merchant);
		PointAt(merchant.Position);
		Press("Confirm");
		TranspositionMerchantMenu merchantMenu = UIManager.Instance.merchantMenu;
		Assert.True(EngineLoop.RunUntil(() => merchantMenu.IsUp, 20000));
		long hp = Player.GetAttribute("Hp").CurrentValue;
		int awareness = Player.Awareness;

		merchantMenu.ConfirmTrade(0);
		Assert.True(EngineLoop.RunUntil(() => Player.Awareness > awareness, 600));
		Assert.True(Player.GetAttribute("Hp").CurrentValue < hp);
	}

	// The pause menu: closed by the tutorial's skip before the Hub; in the next run, its give up ends the run as lost.
	[Fact]
	public void ThePauseMenusGiveUpLosesTheRun()
	{
		GameState gameState = SkipTheTutorial(_start);
		PauseMenu pauseMenu = UnityEngine.Object.FindObjectOfType<PauseMenu>(true);
		Assert.False(pauseMenu.IsUp);
		Transpose(0);
		Press("Pause");
		Assert.True(pauseMenu.IsUp);

		pauseMenu.GiveUp();
		Assert.False(pauseMenu.IsUp);
		ProceedThroughTheFailure(gameState);
		Assert.True(gameState.progressionState.playerStateMetadata.concludedTranspositions > 2);
	}
}
