using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Transposition;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The player in a run as the tests play it: the player's actor, whether its turn is open, and the inputs given as the
// player gives them (keys and the cursor, read by the input manager).
public static class RunPlayer
{
	public static TranspositionActor Player => Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();

	public static PlayerEntityController PlayerController => (PlayerEntityController)Player.Controller;

	public static bool IsPlayersTurnOpen(TurnBasedEncounterManager tbeManager) =>
		tbeManager.EntityInTurn == Player && PlayerController.isInTurn && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED;

	// An input as the player gives it: the control that the action is bound to is pressed for a frame.
	public static void Press(string action)
	{
		InputBinding binding = InputSystem.actions.FindAction(action).bindings.First(x => !x.isComposite && !x.isPartOfComposite);
		string path = binding.path;
		InputDevice device = path.StartsWith("<Mouse>") ? Mouse.current : Keyboard.current;
		ButtonControl control = (ButtonControl)device[path.Substring(path.IndexOf('/') + 1)];
		control.Press();
		EngineLoop.Step();
		control.Release();
		EngineLoop.Step();
	}

	// The cursor over a tile, long enough for the raycaster and the controller to rebuild the action.
	public static void PointAt(Position2D tile)
	{
		Vector3 world = IsometricWorldManager.Instance.CoordinatesToIsometricPos(tile.x, tile.y, 1);
		Mouse.current.position.Set(Camera.main.WorldToScreenPoint(world));
		EngineLoop.RunFrames(5);
	}

	// Runs frames, closing each enemy's intro panel as the player does, until done.
	public static bool RunClosingIntros(Func<bool> done, int maxFrames)
	{
		return EngineLoop.RunUntil(() =>
		{
			if (UIManager.Instance.enemyIntroPanel.IsUp)
				UIManager.Instance.enemyIntroPanel.CloseButton();
			return done();
		}, maxFrames);
	}

	// A private field of the game's, as the scene would have set it.
	public static T Field<T>(object owner, string name) =>
		(T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);

	// The patients menu, opened from the header, transposes the patient its toggle picks, to the player's first open turn.
	public static TurnBasedEncounterManager Transpose(int patient)
	{
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		Assert.True(Field<GameObject>(patientsMenu, "_menuObject").activeInHierarchy);
		patientsMenu.TogglePatientIndex(patient);
		patientsMenu.TransposeButton();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));
		return orchestrator.TBEManager;
	}

	// From the new game's Hub to the first patient's first turn: the Hub's first day pass offers the first patient alone,
	// whom the patients menu, opened from the header, transposes.
	public static TurnBasedEncounterManager TransposeTheFirstPatient(GameState gameState)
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
	public static T Orchestrators<T>(string field) => Field<T>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), field);

	public static MapManager Map => Orchestrators<MapManager>("_mapManager");

	// The player walks onto an exit of the cleared room and leaves it for the next floor's combat room, whose encounter starts.
	public static void LeaveTheRoom(TurnBasedEncounterManager tbeManager)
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

	public static int Distance(Position2D a, Position2D b) => Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y);

	// The player walks to a free tile beside the foe, the nearest first, confirming the move twice when the first only previews it.
	public static void WalkBeside(TurnBasedEncounterManager tbeManager, TranspositionActor foe)
	{
		Position2D start = Player.Position;
		foreach (Position2D destination in new[] { new Position2D(foe.Position.x - 1, foe.Position.y), new Position2D(foe.Position.x, foe.Position.y - 1),
				new Position2D(foe.Position.x, foe.Position.y + 1), new Position2D(foe.Position.x + 1, foe.Position.y) }
			.Where(x => x.x >= 0 && x.y >= 0 && tbeManager.GetAllEntities().All(e => e.Position != x)).OrderBy(x => Distance(x, start)))
		{
			if (Distance(foe.Position, Player.Position) <= 1)
				break;
			WalkTo(tbeManager, destination);
		}
	}

	// The player walks to a tile, confirming the move twice when the first only previews it.
	public static void WalkTo(TurnBasedEncounterManager tbeManager, Position2D destination)
	{
		Position2D start = Player.Position;
		PointAt(destination);
		Press("Confirm");
		if (Player.Position == start && PlayerController.RaycastedMovementTile == destination)
			Press("Confirm");
		EngineLoop.RunUntil(() => Player.Position == destination && IsPlayersTurnOpen(tbeManager), 2000);
		EngineLoop.RunFrames(60);
	}

	// One turn of the player's on a foe (one beside the player first, else the nearest Wretch): to its side, the auto-attack
	// and Strike on it, then the end of the turn, confirmed when nothing was spent.
	public static void PlayATurn(TurnBasedEncounterManager tbeManager)
	{
		TranspositionActor foe = tbeManager.GetEnemyActors().Where(x => !x.IsDead).OrderBy(x => Distance(x.Position, Player.Position) > 1)
			.ThenBy(x => x.Id != "Wretch").ThenBy(x => Distance(x.Position, Player.Position)).First();
		EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager), 2000);
		WalkBeside(tbeManager, foe);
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
	public static void EndTheTurn(TurnBasedEncounterManager tbeManager)
	{
		int turn = tbeManager.CurrentTurn;
		Press("End turn");
		if (UIManager.Instance.GetEndTurnConfirmationPopup().IsActive())
			Press("End turn");
		Assert.True(RunClosingIntros(() => tbeManager.CurrentTurn > turn && IsPlayersTurnOpen(tbeManager), 200000));
	}

	// Runs frames as the player lets the Hub run, until done: its dialogues read through with the key that moves them on (the
	// scene has the typewriter tell the dialogue manager when a line is shown), the new day's popup closed as the player's click
	// closes it.
	public static bool RunReadingThrough(Func<bool> done, int maxFrames)
	{
		DialogueManager dialogueManager = UnityEngine.Object.FindObjectOfType<DialogueManager>();
		TimeManager timeManager = UnityEngine.Object.FindObjectOfType<TimeManager>();
		for (int frame = 0; frame < maxFrames; frame++)
		{
			if (done())
				return true;
			if (dialogueManager.dialogueActive)
				Press("End turn");
			else if (timeManager.TimePassagePopupUp)
				timeManager.HideTimePassagePopup();
			EngineLoop.Step();
		}
		return false;
	}

	// The Hub's start (on the way back from a run): its scene loaded, then run through as the player lets it until its days
	// have passed and it is open.
	public static void RunThroughTheHubsStart(GameState gameState)
	{
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
		Assert.True(RunReadingThrough(() => gameState.hubState.scheduledTimePass == 0 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 40000));
	}

	// From a new game's first run, the whole tutorial skipped from the pause menu, back to the Hub at its third day.
	public static GameState SkipTheTutorial(GameStart start)
	{
		GameState gameState = start.NewGameToTheFirstDay();
		Transpose(0);
		Press("Pause");
		UnityEngine.Object.FindObjectOfType<FTUESkipper>().SkipAllTutorial();
		RunThroughTheHubsStart(gameState);
		return gameState;
	}

	// A run of the patients menu's first patient given up from the pause menu, through the victory menu's failure back to the
	// Hub, a day later.
	public static void GiveUpARun(GameState gameState)
	{
		Transpose(0);
		Press("Pause");
		UnityEngine.Object.FindObjectOfType<PauseMenu>(true).GiveUp();
		VictoryMenu victoryMenu = UIManager.Instance.victoryMenu;
		foreach (string panel in new[] { "_rewardCg", "_patientCg" })
		{
			Assert.True(EngineLoop.RunUntil(() => IsProceedButtonUp(victoryMenu, panel), 20000));
			victoryMenu.ProceedButton();
		}
		RunThroughTheHubsStart(gameState);
	}

	// The victory menu's panel (the rewards', then the patient's story) up, with its proceed button faded in and clickable.
	public static bool IsProceedButtonUp(VictoryMenu victoryMenu, string panel)
	{
		CanvasGroup button = Field<CanvasGroup>(victoryMenu, "_buttonCg");
		return victoryMenu.IsVictoryMenuUp && Field<CanvasGroup>(victoryMenu, panel).gameObject.activeInHierarchy && button.alpha == 1f && button.interactable;
	}

	// Winning the first patient's map from the new game's Hub: its objective (two Wretches killed) completed through the
	// combat's own turns, room after room (each cleared room's reward card picked), then the objective closure menu's leave
	// button, until the victory menu's rewards panel is up.
	public static VictoryMenu WinTheFirstPatientsMap(GameState gameState)
	{
		TurnBasedEncounterManager tbeManager = TransposeTheFirstPatient(gameState);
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
		return victoryMenu;
	}

	// The first patient's map won, the victory menu's proceed button past the patient's story, and the return to the Hub
	// played through to its next day.
	public static void WinTheFirstPatient(GameState gameState)
	{
		VictoryMenu victoryMenu = WinTheFirstPatientsMap(gameState);
		victoryMenu.ProceedButton();
		Assert.True(EngineLoop.RunUntil(() => IsProceedButtonUp(victoryMenu, "_patientCg"), 20000));
		victoryMenu.ProceedButton();
		RunThroughTheHubsStart(gameState);
	}
}
