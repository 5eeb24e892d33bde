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

	private static int Distance(Position2D a, Position2D b) => Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y);

	private static MapManager Map => Field<MapManager>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), "_mapManager");

	// The Hub's days passing as the player lets them (the dialogues read through, the new day's popup closed), until the
	// Hub is open.
	private static void RunThroughTheHubsStart(GameState gameState)
	{
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
		DialogueManager dialogueManager = UnityEngine.Object.FindObjectOfType<DialogueManager>();
		Field<Febucci.UI.TextAnimatorPlayer>(dialogueManager, "_textAnimator").onTextShowed.AddListener(dialogueManager.TypeWriterFinishedCallback);
		TimeManager timeManager = UnityEngine.Object.FindObjectOfType<TimeManager>();
		int frame = 0;
		for (; frame < 40000 && (gameState.hubState.scheduledTimePass > 0 || GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED); frame++)
		{
			if (dialogueManager.dialogueActive)
				Press("End turn");
			else if (timeManager.TimePassagePopupUp)
				timeManager.HideTimePassagePopup();
			EngineLoop.Step();
		}
		Assert.True(frame < 40000);
	}

	// The patients menu, opened from the header, transposes the Hub's first patient, to the player's first open turn.
	private static TurnBasedEncounterManager TransposeTheFirstPatient()
	{
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		menuHeader.SwapToMenu((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		patientsMenu.TogglePatientIndex(0);
		patientsMenu.TransposeButton();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));
		return orchestrator.TBEManager;
	}

	// From a new game into the first patient, whose pause menu's skip button skips the whole tutorial and loads the Hub,
	// whose days pass; then the patients menu transposes the first patient of those generated.
	private GameState SkipTheTutorial()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		TransposeTheFirstPatient();
		Press("Pause");
		UnityEngine.Object.FindObjectOfType<FTUESkipper>().SkipAllTutorial();
		RunThroughTheHubsStart(gameState);
		return gameState;
	}

	// A move confirmed as the player does it (the first confirmation previews it), until the player stands there.
	private static void MoveTo(TurnBasedEncounterManager tbeManager, Position2D tile)
	{
		PointAt(tile);
		Press("Confirm");
		if (Player.Position != tile && PlayerController.RaycastedMovementTile == tile)
			Press("Confirm");
		EngineLoop.RunUntil(() => Player.Position == tile && IsPlayersTurnOpen(tbeManager), 2000);
		EngineLoop.RunFrames(60);
	}

	// To a free tile beside an entity, the nearest to the player.
	private static void MoveBeside(TurnBasedEncounterManager tbeManager, TranspositionEntity entity)
	{
		if (Distance(entity.Position, Player.Position) <= 1)
			return;
		MoveTo(tbeManager, new[] { new Position2D(entity.Position.x - 1, entity.Position.y), new Position2D(entity.Position.x, entity.Position.y - 1),
				new Position2D(entity.Position.x, entity.Position.y + 1), new Position2D(entity.Position.x + 1, entity.Position.y) }
			.Where(x => x.x >= 0 && x.y >= 0 && tbeManager.GetAllEntities().All(e => e.Position != x)).OrderBy(x => Distance(x, Player.Position)).First());
	}

	// Through an exit of the room that into picks, to the player's first open turn in the next floor's room.
	private static MapRoom LeaveTheRoom(TurnBasedEncounterManager tbeManager, Func<MapRoom, bool> into)
	{
		MapRoom room = Map.GetCurrentRoom();
		MoveTo(tbeManager, room.GetExitTiles(room.OutgoingExits.First(x => into(Map.GetRoom(x.Value))).Key)[0]);
		Press("Leave room");
		Assert.True(RunClosingIntros(() => Map.GetCurrentRoom() != room && !tbeManager.IsOutOfCombat && IsPlayersTurnOpen(tbeManager), 200000));
		return Map.GetCurrentRoom();
	}

	// The end of the player's turn (with nothing spent, its confirmation popup takes a second press), until the
	// player's next open turn or until done.
	private static void EndTheTurn(TurnBasedEncounterManager tbeManager, Func<bool> done)
	{
		Press("End turn");
		if (UIManager.Instance.GetEndTurnConfirmationPopup().IsActive())
			Press("End turn");
		Assert.True(RunClosingIntros(() => done() || IsPlayersTurnOpen(tbeManager) && tbeManager.EntityInTurn == Player, 200000));
	}

	// The player's turns on the room's foes until they are dead: beside the nearest, the build's first skill on it.
	private static void FightTheRoom(TurnBasedEncounterManager tbeManager)
	{
		for (int turn = 0; turn < 30 && tbeManager.GetEnemyActors().Any(x => !x.IsDead); turn++)
		{
			TranspositionActor foe = tbeManager.GetEnemyActors().Where(x => !x.IsDead).OrderBy(x => Distance(x.Position, Player.Position)).First();
			MoveBeside(tbeManager, foe);
			if (Distance(foe.Position, Player.Position) <= 1 && IsPlayersTurnOpen(tbeManager))
			{
				Press("Use skill 1");
				PointAt(foe.Position);
				Press("Confirm");
				EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager) || tbeManager.IsOutOfCombat, 20000);
				EngineLoop.RunFrames(60);
			}
			if (tbeManager.GetEnemyActors().Any(x => !x.IsDead))
				EndTheTurn(tbeManager, () => false);
		}
	}

	// The player's turns passed beside the nearest foe after a blow that wakes the foes, until they bring the player down
	// and the death panel shows.
	private static DeathPanel LetTheFoesBringThePlayerDown(TurnBasedEncounterManager tbeManager)
	{
		TranspositionActor foe = tbeManager.GetEnemyActors().OrderBy(x => Distance(x.Position, Player.Position)).First();
		MoveBeside(tbeManager, foe);
		Press("Use skill 1");
		MoveTo(tbeManager, foe.Position);
		DeathPanel deathPanel = UIManager.Instance.deathPanel;
		Func<bool> deathPanelUp = () => Field<int>(deathPanel, "_lockId") >= 0;
		for (int turn = 0; turn < 40 && !deathPanelUp(); turn++)
			EndTheTurn(tbeManager, deathPanelUp);
		Assert.True(deathPanelUp());
		return deathPanel;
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

	// Kills on a generated patient's map: the player clears a combat room, whose completion (the kills notified to the
	// stunts on the way) shows its reward panel; the pulse card picked, the room counts as done with its stunts.
	[Fact]
	public void KillsOnAGeneratedPatientsMapCompleteTheRoomAndCountItsStunts()
	{
		GameState gameState = SkipTheTutorial();
		TurnBasedEncounterManager tbeManager = TransposeTheFirstPatient();
		Assert.False(gameState.transpositionData.patient.IsUnique);
		MapRoom room = LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		FightTheRoom(tbeManager);
		Assert.True(EngineLoop.RunUntil(() => UIManager.Instance.roomCompletionRewardPanel.IsUp, 20000));
		Assert.True(room.IsRoomComplete);
		EngineLoop.RunFrames(300);
		UIManager.Instance.roomCompletionRewardPanel.ChooseCard(0);
		Assert.True(EngineLoop.RunUntil(() => GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED && tbeManager.IsOutOfCombat, 20000));
		Assert.NotEmpty(gameState.transpositionData.accomplishedStunts);
	}
}
