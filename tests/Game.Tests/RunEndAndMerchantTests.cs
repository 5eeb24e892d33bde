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

	private static MapManager Map => Field<MapManager>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), "_mapManager");

	// To a free tile beside an entity, the nearest to the player.
	private static void MoveBeside(TurnBasedEncounterManager tbeManager, TranspositionEntity entity)
	{
		if (Distance(entity.Position, Player.Position) <= 1)
			return;
		WalkTo(tbeManager, new[] { new Position2D(entity.Position.x - 1, entity.Position.y), new Position2D(entity.Position.x, entity.Position.y - 1),
				new Position2D(entity.Position.x, entity.Position.y + 1), new Position2D(entity.Position.x + 1, entity.Position.y) }
			.Where(x => x.x >= 0 && x.y >= 0 && tbeManager.GetAllEntities().All(e => e.Position != x)).OrderBy(x => Distance(x, Player.Position)).First());
	}

	// Through an exit of the room that into picks, to the player's first open turn in the next floor's room.
	internal static MapRoom LeaveTheRoom(TurnBasedEncounterManager tbeManager, Func<MapRoom, bool> into)
	{
		MapRoom room = Map.GetCurrentRoom();
		WalkTo(tbeManager, room.GetExitTiles(room.OutgoingExits.First(x => into(Map.GetRoom(x.Value))).Key)[0]);
		Press("Leave room");
		Assert.True(RunClosingIntros(() => Map.GetCurrentRoom() != room && !tbeManager.IsOutOfCombat && IsPlayersTurnOpen(tbeManager), 200000));
		return Map.GetCurrentRoom();
	}

	// The end of the player's turn (with nothing spent, its confirmation popup takes a second press), until the
	// player's next open turn or until done.
	private static void EndTheTurn(TurnBasedEncounterManager tbeManager, Func<bool> done)
	{
		int turn = tbeManager.CurrentTurn;
		Press("End turn");
		if (UIManager.Instance.GetEndTurnConfirmationPopup().IsActive())
			Press("End turn");
		Assert.True(RunClosingIntros(() => done() || tbeManager.CurrentTurn > turn && IsPlayersTurnOpen(tbeManager), 200000));
	}

	private static TranspositionObjectivesManager Objectives => Field<TranspositionObjectivesManager>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), "_transpositionObjectivesManager");

	// The player's turns on the room's foes until they are dead or the run's objective is complete (its closure menu then
	// takes over, whatever foes are left): beside the nearest, the build's first skill on it; brought down, the player is
	// brought back by the death panel's first ankh.
	internal static void FightTheRoom(TurnBasedEncounterManager tbeManager)
	{
		for (int turn = 0; turn < 30 && tbeManager.GetEnemyActors().Any(x => !x.IsDead) && !Objectives.IsTranspositionComplete; turn++)
		{
			TranspositionActor foe = tbeManager.GetEnemyActors().Where(x => !x.IsDead).OrderBy(x => Distance(x.Position, Player.Position)).First();
			MoveBeside(tbeManager, foe);
			if (Distance(foe.Position, Player.Position) <= 1 && IsPlayersTurnOpen(tbeManager))
			{
				Press("Use skill 1");
				PointAt(foe.Position);
				Press("Confirm");
				EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager) || tbeManager.IsOutOfCombat || Objectives.IsTranspositionComplete, 20000);
				EngineLoop.RunFrames(60);
			}
			if (tbeManager.GetEnemyActors().Any(x => !x.IsDead) && !Objectives.IsTranspositionComplete)
				EndTheTurn(tbeManager, () => IsDeathPanelUp || Objectives.IsTranspositionComplete);
			if (IsDeathPanelUp)
			{
				UIManager.Instance.deathPanel.UseAnkh(0);
				Assert.True(EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager), 200000));
			}
		}
	}

	private static bool IsDeathPanelUp => Field<int>(UIManager.Instance.deathPanel, "_lockId") >= 0;

	// The player's turns passed beside the nearest foe after a blow that wakes the foes, until they bring the player down
	// and the death panel shows.
	private static DeathPanel LetTheFoesBringThePlayerDown(TurnBasedEncounterManager tbeManager)
	{
		TranspositionActor foe = tbeManager.GetEnemyActors().OrderBy(x => Distance(x.Position, Player.Position)).First();
		MoveBeside(tbeManager, foe);
		Press("Use skill 1");
		WalkTo(tbeManager, foe.Position);
		for (int turn = 0; turn < 100 && !IsDeathPanelUp; turn++)
			EndTheTurn(tbeManager, () => IsDeathPanelUp);
		Assert.True(IsDeathPanelUp);
		return UIManager.Instance.deathPanel;
	}

	// A run won: room after room (the first exit that into picks), the foes cleared and each cleared room's card picked,
	// until the objective is complete; the closure menu's leave button, then the victory menu's proceed through its
	// panels (the prowess earned first, where the map shows it; the patient's reward items picked), back to the Hub.
	internal static void WinTheRun(TurnBasedEncounterManager tbeManager, GameState gameState, Func<MapRoom, bool> into)
	{
		TranspositionObjectivesManager objectives = Objectives;
		for (int rooms = 0; rooms < 4 && !objectives.IsTranspositionComplete; rooms++)
		{
			LeaveTheRoom(tbeManager, into);
			FightTheRoom(tbeManager);
			if (!objectives.IsTranspositionComplete)
			{
				Assert.True(EngineLoop.RunUntil(() => UIManager.Instance.roomCompletionRewardPanel.IsUp, 20000));
				EngineLoop.RunFrames(300);
				UIManager.Instance.roomCompletionRewardPanel.ChooseCard(0);
				Assert.True(EngineLoop.RunUntil(() => GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
			}
		}
		ObjectiveClosureMenu closureMenu = UIManager.Instance.objectiveClosureMenu;
		Assert.True(EngineLoop.RunUntil(() => Field<GameObject>(closureMenu, "_menuPanel").activeSelf
			&& Field<CanvasGroup>(Field<ObjectiveClosurePanel>(closureMenu, "_completionPanel"), "_buttonPanelCg").blocksRaycasts, 20000));
		closureMenu.ButtonEndTranspositionSuccess();
		VictoryMenu victoryMenu = UIManager.Instance.victoryMenu;
		MapInformationData map = gameState.transpositionData.patient.MapData;
		foreach (string panel in new[] { "_prowessCg", "_rewardCg", "_patientCg" }.Skip(map.hideProwess || map.disablePatientState ? 1 : 0))
		{
			// The patient's reward items earned, each toggle clicked on, as the player picks them, while the panel fades them in.
			if (panel == "_rewardCg")
			{
				Assert.True(EngineLoop.RunUntil(() => Field<CanvasGroup>(victoryMenu, "_patientRewardCg").alpha is > 0f and < 1f, 20000));
				for (int i = 0; i < Field<int>(victoryMenu, "_earnedRewardCount"); i++)
					Field<System.Collections.Generic.List<UnityEngine.UI.Toggle>>(victoryMenu, "_rewardToggles")[i].isOn = true;
			}
			Assert.True(EngineLoop.RunUntil(() => victoryMenu.IsVictoryMenuUp && Field<CanvasGroup>(victoryMenu, panel).gameObject.activeInHierarchy
				&& Field<CanvasGroup>(victoryMenu, "_buttonCg").alpha == 1f && Field<CanvasGroup>(victoryMenu, "_buttonCg").interactable, 20000));
			Assert.True(gameState.transpositionData.success);
			victoryMenu.ProceedButton();
		}
		RunThroughTheHubsStart(gameState);
	}

	// The victory menu's failure, each panel's proceed button, back to the Hub.
	private static void ProceedThroughTheFailure(GameState gameState)
	{
		VictoryMenu victoryMenu = UIManager.Instance.victoryMenu;
		foreach (string panel in new[] { "_rewardCg", "_patientCg" })
		{
			Assert.True(EngineLoop.RunUntil(() => victoryMenu.IsVictoryMenuUp && Field<CanvasGroup>(victoryMenu, panel).gameObject.activeInHierarchy
				&& Field<CanvasGroup>(victoryMenu, "_buttonCg").interactable, 20000));
			Assert.False(gameState.transpositionData.success);
			victoryMenu.ProceedButton();
		}
		RunThroughTheHubsStart(gameState);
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
		WinTheRun(tbeManager, gameState, x => x.ExploreRoomEvents.Count == 0);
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
		TurnBasedEncounterManager tbeManager = Transpose(0);
		WinTheRun(tbeManager, gameState, x => true);
		Assert.Contains(FTUEObserver.FIRST_PATIENT_COMPLETE, gameState.progressionState.completedEventIds);

		tbeManager = Transpose(0);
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
		MoveBeside(tbeManager, merchant);
		PointAt(merchant.Position);
		Press("Confirm");
		TranspositionMerchantMenu merchantMenu = UIManager.Instance.merchantMenu;
		Assert.True(EngineLoop.RunUntil(() => merchantMenu.IsUp, 20000));
		long hp = Player.GetAttribute("Hp").CurrentValue;
		int awareness = Player.Awareness;

		merchantMenu.ConfirmTrade(0);
		EngineLoop.RunFrames(30);
		Assert.True(Player.Awareness > awareness);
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
