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

	// From the new game's Hub to the first patient's first turn: the Hub's first day pass offers the first patient alone,
	// whom the patients menu, opened from the header, transposes.
	private TurnBasedEncounterManager TransposeTheFirstPatient(GameState gameState)
	{
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		Assert.True(EngineLoop.RunUntil(() => gameState.hubState.scheduledTimePass == 0 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		Assert.Equal(PatientGenerator.FIRST_PATIENT_ID, patientsMenu.GetPatient(0).Id);
		patientsMenu.TogglePatientIndex(0);
		patientsMenu.TransposeButton();

		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));
		return orchestrator.TBEManager;
	}

	// A part of the run that the orchestrator holds and hands to the others.
	private static T Orchestrators<T>(string field) => Field<T>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), field);

	private static MapManager Map => Orchestrators<MapManager>("_mapManager");

	// The player walks onto an exit of the cleared room and leaves it for the next floor's combat room, whose encounter starts.
	private static void LeaveTheRoom(TurnBasedEncounterManager tbeManager)
	{
		MapRoom room = Map.GetCurrentRoom();
		Position2D exitTile = room.GetExitTiles(room.OutgoingExits.Keys.First())[0];
		PointAt(exitTile);
		Press("Confirm");
		if (Player.Position != exitTile && PlayerController.RaycastedMovementTile == exitTile)
			Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => Player.Position == exitTile && IsPlayersTurnOpen(tbeManager), 20000));
		EngineLoop.RunFrames(60);
		Press("Leave room");
		Assert.True(RunClosingIntros(() => Map.GetCurrentRoom() != room && !tbeManager.IsOutOfCombat && IsPlayersTurnOpen(tbeManager), 200000));
	}

	private static int Distance(Position2D a, Position2D b) => Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y);

	// One turn of the player's on a foe (one beside the player first, else the nearest Wretch): to its side, the auto-attack
	// and Strike on it, then the end of the turn, confirmed when nothing was spent.
	private static void PlayATurn(TurnBasedEncounterManager tbeManager)
	{
		TranspositionActor foe = tbeManager.GetEnemyActors().Where(x => !x.IsDead).OrderBy(x => Distance(x.Position, Player.Position) > 1)
			.ThenBy(x => x.Id != "Wretch").ThenBy(x => Distance(x.Position, Player.Position)).First();
		EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager), 2000);
		Position2D start = Player.Position;
		foreach (Position2D destination in new[] { new Position2D(foe.Position.x - 1, foe.Position.y), new Position2D(foe.Position.x, foe.Position.y - 1),
				new Position2D(foe.Position.x, foe.Position.y + 1), new Position2D(foe.Position.x + 1, foe.Position.y) }
			.Where(x => x.x >= 0 && x.y >= 0 && tbeManager.GetAllEntities().All(e => e.Position != x)).OrderBy(x => Distance(x, start)))
		{
			if (Distance(foe.Position, Player.Position) <= 1)
				break;
			PointAt(destination);
			Press("Confirm");
			if (Player.Position == start && PlayerController.RaycastedMovementTile == destination)
				Press("Confirm");
			EngineLoop.RunUntil(() => Player.Position == destination && IsPlayersTurnOpen(tbeManager), 2000);
			EngineLoop.RunFrames(60);
		}
		foreach (string skill in new[] { "Use skill 1", "Use skill 2" })
		{
			if (foe.IsDead || Distance(foe.Position, Player.Position) > 1 || !IsPlayersTurnOpen(tbeManager))
				break;
			long hp = foe.GetAttribute("Hp").CurrentValue;
			Press(skill);
			PointAt(foe.Position);
			Press("Confirm");
			EngineLoop.RunUntil(() => (foe.IsDead || foe.GetAttribute("Hp").CurrentValue < hp) && (IsPlayersTurnOpen(tbeManager) || tbeManager.IsOutOfCombat), 2000);
			EngineLoop.RunFrames(60);
		}
		if (!IsPlayersTurnOpen(tbeManager))
			return;
		EndTheTurn(tbeManager);
	}

	// The end of the turn, confirmed in its popup when nothing was spent; the enemies act and hand the turn back.
	private static void EndTheTurn(TurnBasedEncounterManager tbeManager)
	{
		int turn = tbeManager.CurrentTurn;
		Press("End turn");
		if (UIManager.Instance.GetEndTurnConfirmationPopup().IsActive())
			Press("End turn");
		Assert.True(RunClosingIntros(() => tbeManager.CurrentTurn > turn && IsPlayersTurnOpen(tbeManager), 200000));
	}

	// The Hub's start on the way back from a run: its dialogue read through with the key that moves it on (the scene has
	// the typewriter tell the dialogue manager when a line is shown), the day's pass and the new day's popup closed as the
	// player's click closes it.
	private static void RunThroughTheReturnToTheHub(GameState gameState)
	{
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
		DialogueManager dialogueManager = UnityEngine.Object.FindObjectOfType<DialogueManager>();
		TimeManager timeManager = UnityEngine.Object.FindObjectOfType<TimeManager>();
		int frame = 0;
		for (; frame < 20000 && (gameState.hubState.scheduledTimePass > 0 || GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED); frame++)
		{
			if (dialogueManager.dialogueActive)
				Press("End turn");
			else if (timeManager.TimePassagePopupUp)
				timeManager.HideTimePassagePopup();
			EngineLoop.Step();
		}
		Assert.True(frame < 20000);
	}

	// The victory menu's panel (the rewards', then the patient's story) up, with its proceed button faded in and clickable.
	private static bool IsProceedButtonUp(VictoryMenu victoryMenu, string panel)
	{
		CanvasGroup button = Field<CanvasGroup>(victoryMenu, "_buttonCg");
		return victoryMenu.IsVictoryMenuUp && Field<CanvasGroup>(victoryMenu, panel).gameObject.activeInHierarchy && button.alpha == 1f && button.interactable;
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
		TurnBasedEncounterManager tbeManager = TransposeTheFirstPatient(gameState);
		Reward reward = gameState.transpositionData.patient.MapData.mapReward;
		TranspositionObjectivesManager objectives = Orchestrators<TranspositionObjectivesManager>("_transpositionObjectivesManager");
		for (int rooms = 0; rooms < 3 && !objectives.IsTranspositionComplete; rooms++)
		{
			LeaveTheRoom(tbeManager);
			for (int turns = 0; turns < 12 && tbeManager.GetEnemyActors().Any(x => !x.IsDead); turns++)
				PlayATurn(tbeManager);
			if (!objectives.IsTranspositionComplete)
			{
				Assert.True(EngineLoop.RunUntil(() => UIManager.Instance.roomCompletionRewardPanel.IsUp, 20000));
				EngineLoop.RunFrames(300);
				UIManager.Instance.roomCompletionRewardPanel.ChooseCard(0);
				Assert.True(EngineLoop.RunUntil(() => GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
			}
		}
		Assert.True(objectives.IsTranspositionComplete);

		ObjectiveClosureMenu closureMenu = UIManager.Instance.objectiveClosureMenu;
		ObjectiveClosurePanel completionPanel = Field<ObjectiveClosurePanel>(closureMenu, "_completionPanel");
		Assert.True(EngineLoop.RunUntil(() => Field<GameObject>(closureMenu, "_menuPanel").activeSelf && completionPanel.gameObject.activeSelf
			&& Field<CanvasGroup>(completionPanel, "_buttonPanelCg").blocksRaycasts, 20000));
		closureMenu.ButtonEndTranspositionSuccess();
		VictoryMenu victoryMenu = UIManager.Instance.victoryMenu;
		Assert.True(EngineLoop.RunUntil(() => IsProceedButtonUp(victoryMenu, "_rewardCg"), 20000));
		Assert.True(gameState.characterState.currency >= currency + reward.currency);
		Assert.True(gameState.characterState.characterData.LevelData.TotalXp >= xp + reward.experience);
		victoryMenu.ProceedButton();
		Assert.True(gameState.progressionState.hasFinishedFirstMap);
		Assert.True(EngineLoop.RunUntil(() => IsProceedButtonUp(victoryMenu, "_patientCg"), 20000));
		victoryMenu.ProceedButton();

		RunThroughTheReturnToTheHub(gameState);
		Assert.Equal(2, gameState.hubState.timeState.currentDay);
		Assert.False(UnityEngine.Object.FindObjectOfType<PatientsMenu>(true).GetPatient(0).IsUnique);
	}
}
