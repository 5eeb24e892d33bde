using System;
using System.Collections.Generic;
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

	// The player's turn open to input: the player's controller in turn, waiting on no action of its own, input unlocked.
	public static bool IsPlayersTurnOpen(TurnBasedEncounterManager tbeManager) =>
		tbeManager.EntityInTurn == Player && PlayerController.isInTurn && !Field<bool>(PlayerController, "isWaiting")
		&& GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED;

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

	// The Transposition scene loaded, to the player's first open turn in the run's start room, each enemy's intro closed.
	public static TurnBasedEncounterManager ToThePlayersFirstTurn()
	{
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));
		return orchestrator.TBEManager;
	}

	// The patients menu, opened from the header, transposes the patient its toggle picks, to the player's first open turn.
	public static TurnBasedEncounterManager Transpose(int patient)
	{
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		Assert.True(EngineLoop.RunUntil(() => Field<GameObject>(patientsMenu, "_menuObject").activeInHierarchy && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 2000));
		patientsMenu.TogglePatientIndex(patient);
		patientsMenu.TransposeButton();
		return ToThePlayersFirstTurn();
	}

	// From the new game's Hub to the first patient's first turn: the Hub's first day pass offers the first patient alone,
	// whom the patients menu transposes.
	public static TurnBasedEncounterManager TransposeTheFirstPatient(GameState gameState)
	{
		Assert.True(EngineLoop.RunUntil(() => gameState.hubState.scheduledTimePass == 0 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		Assert.Equal(PatientGenerator.FIRST_PATIENT_ID, UnityEngine.Object.FindObjectOfType<PatientsMenu>(true).GetPatient(0).Id);
		return Transpose(0);
	}

	// A part of the run that the orchestrator holds and hands to the others.
	public static T Orchestrators<T>(string field) => Field<T>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), field);

	public static MapManager Map => Orchestrators<MapManager>("_mapManager");

	public static TranspositionObjectivesManager Objectives => Orchestrators<TranspositionObjectivesManager>("_transpositionObjectivesManager");

	public static int Distance(Position2D a, Position2D b) => Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y);

	// The player walks to a tile, confirming the move twice when the first only previews it: whether the player stands there,
	// the turn open again (a move that the player can't make is not previewed, and is left at once).
	public static bool WalkTo(TurnBasedEncounterManager tbeManager, Position2D destination)
	{
		Position2D start = Player.Position;
		PointAt(destination);
		Press("Confirm");
		if (Player.Position == start && start != destination)
		{
			if (PlayerController.RaycastedMovementTile != destination)
				return false;
			Press("Confirm");
		}
		return EngineLoop.RunUntil(() => Player.Position == destination && IsPlayersTurnOpen(tbeManager), 20000);
	}

	// The player walks towards an entity, by the shortest way to a free tile beside it: all the way where the turn's instants
	// leave those kept (or out of combat), else as far as they go.
	public static void WalkBeside(TurnBasedEncounterManager tbeManager, TranspositionEntity entity, int kept = 0)
	{
		GridFunctions grid = Orchestrators<GridFunctions>("_gridFunctions");
		List<Position2D> way = new[] { new Position2D(1, 0), new Position2D(-1, 0), new Position2D(0, 1), new Position2D(0, -1) }
			.Select(x => grid.ReturnPath(Player.Position, entity.Position + x).GetPositions()).Where(x => x?.Count > 1).OrderBy(x => x.Count).FirstOrDefault();
		if (Distance(entity.Position, Player.Position) <= 1 || way == null)
			return;
		int instants = tbeManager.IsOutOfCombat ? way.Count : Field<int>(PlayerController, "remainingAp");
		// A way that a tile's cost makes longer than its steps is tried again a step shorter.
		for (int steps = way.Count - 1 <= instants - kept ? way.Count - 1 : Math.Min(way.Count - 1, instants); steps > 0; steps--)
			if (WalkTo(tbeManager, way[steps]))
				return;
	}

	// Through an exit of the cleared room into the next floor's room that into picks (the first one, where into picks none
	// or none is given), from a free tile of the exit, to the player's first open turn in that room.
	public static MapRoom LeaveTheRoom(TurnBasedEncounterManager tbeManager, Func<MapRoom, bool> into = null)
	{
		MapRoom room = Map.GetCurrentRoom();
		MapRoom.Exits exit = room.OutgoingExits.OrderBy(x => into != null && !into(Map.GetRoom(x.Value))).First().Key;
		Assert.True(WalkTo(tbeManager, room.GetExitTiles(exit).First(x => tbeManager.GetAllEntities().All(e => e.Position != x))));
		Press("Leave room");
		Assert.True(RunClosingIntros(() => Map.GetCurrentRoom() != room && !tbeManager.IsOutOfCombat && IsPlayersTurnOpen(tbeManager), 200000));
		return Map.GetCurrentRoom();
	}

	// The end of the player's turn, confirmed in its popup when nothing was spent: the enemies act and hand the turn back,
	// or, where done is given, until done.
	public static void EndTheTurn(TurnBasedEncounterManager tbeManager, Func<bool> done = null)
	{
		int turn = tbeManager.CurrentTurn;
		Press("End turn");
		if (UIManager.Instance.GetEndTurnConfirmationPopup().IsActive())
			Press("End turn");
		Assert.True(RunClosingIntros(() => done?.Invoke() == true || tbeManager.CurrentTurn > turn && IsPlayersTurnOpen(tbeManager), 200000), Describe(tbeManager));
	}

	// What the run stands at, for a wait that failed.
	public static string Describe(TurnBasedEncounterManager tbeManager) =>
		$"turn {tbeManager.CurrentTurn}, in turn {tbeManager.EntityInTurn?.Id}, player in turn {PlayerController.isInTurn}, waiting {Field<bool>(PlayerController, "isWaiting")}, "
		+ $"lock {GameFlowManager.Instance.InputLockLevel}, out of combat {tbeManager.IsOutOfCombat}, complete {Objectives.IsTranspositionComplete}, death {IsDeathPanelUp}, "
		+ $"room panel {UIManager.Instance.roomCompletionRewardPanel.IsUp}, closure {Field<GameObject>(UIManager.Instance.objectiveClosureMenu, "_menuPanel").activeSelf}, "
		+ "foes " + string.Join(", ", tbeManager.GetEnemyActors().Select(x => $"{x.Id} {x.GetAttribute("Hp").CurrentValue} {x.Position.x},{x.Position.y}"))
		+ $", player {Player.GetAttribute("Hp").CurrentValue} {Player.Position.x},{Player.Position.y}";

	public static bool IsDeathPanelUp => Field<int>(UIManager.Instance.deathPanel, "_lockId") >= 0;

	// The objective closure menu's completion panel up, its buttons clickable.
	public static bool IsObjectiveCompletionUp
	{
		get
		{
			ObjectiveClosureMenu closureMenu = UIManager.Instance.objectiveClosureMenu;
			ObjectiveClosurePanel completionPanel = Field<ObjectiveClosurePanel>(closureMenu, "_completionPanel");
			return Field<GameObject>(closureMenu, "_menuPanel").activeSelf && completionPanel.gameObject.activeSelf
				&& Field<CanvasGroup>(completionPanel, "_buttonPanelCg").blocksRaycasts;
		}
	}

	// Whether the room's fight is over: its foes dead, its kills the run's objective (unless the player chose to stay), or the
	// player brought down.
	private static bool IsTheFightOver(TurnBasedEncounterManager tbeManager) =>
		tbeManager.IsOutOfCombat || Objectives.IsTranspositionComplete && !Objectives.GameState.transpositionData.isMainObjectiveComplete || IsDeathPanelUp || Field<GameObject>(UIManager.Instance.objectiveClosureMenu, "_menuPanel").activeSelf;

	// One turn of the player's on a foe (one beside the player first, then the objective's, then a Wretch, then the nearest):
	// beside it with the instants of both skills kept, the auto-attack and Strike on it while it stands there and the turn is
	// open, then the end of the turn (where the instants spent have not ended it), until the next turn or the fight's end.
	public static void PlayATurn(TurnBasedEncounterManager tbeManager)
	{
		int turn = tbeManager.CurrentTurn;
		Func<bool> open = () => tbeManager.CurrentTurn == turn && IsPlayersTurnOpen(tbeManager) && !IsTheFightOver(tbeManager);
		TranspositionActor foe = tbeManager.GetEnemyActors().Where(x => !x.IsDead).OrderBy(x => Distance(x.Position, Player.Position) > 1)
			.ThenBy(x => !x.IsObjective).ThenBy(x => x.Id != "Wretch").ThenBy(x => Distance(x.Position, Player.Position)).First();
		WalkBeside(tbeManager, foe, 4);
		foreach (string skill in new[] { "Use skill 1", "Use skill 2" })
		{
			if (foe.IsDead || Distance(foe.Position, Player.Position) > 1 || !open())
				break;
			long hp = foe.GetAttribute("Hp").CurrentValue;
			Press(skill);
			PointAt(foe.Position);
			Press("Confirm");
			EngineLoop.RunUntil(() => (foe.IsDead || foe.GetAttribute("Hp").CurrentValue < hp)
				&& (IsPlayersTurnOpen(tbeManager) || tbeManager.CurrentTurn != turn || IsTheFightOver(tbeManager)), 2000);
		}
		if (open())
			EndTheTurn(tbeManager, () => IsTheFightOver(tbeManager));
	}

	// The room's fight played turn after turn until the room is cleared (its completion panel up) or its kills complete the
	// run's objective (its closure menu up, whatever foes are left; where the player stays, its stay button, and the fight goes
	// on); brought down, the player is brought back by the death panel's first ankh. Whether the objective is complete.
	public static bool FightTheRoom(TurnBasedEncounterManager tbeManager, bool stay = false)
	{
		for (int turn = 0; ; turn++)
		{
			Assert.True(RunClosingIntros(() => IsDeathPanelUp || UIManager.Instance.roomCompletionRewardPanel.IsUp || IsObjectiveCompletionUp
				|| Objectives.HasObjectiveFailed || IsPlayersTurnOpen(tbeManager) && !IsTheFightOver(tbeManager), 200000), Describe(tbeManager));
			Assert.False(Objectives.HasObjectiveFailed);
			if (IsDeathPanelUp)
			{
				UIManager.Instance.deathPanel.UseAnkh(0);
				Assert.True(EngineLoop.RunUntil(() => !IsDeathPanelUp, 200000));
			}
			else if (IsObjectiveCompletionUp && stay)
			{
				UIManager.Instance.objectiveClosureMenu.ButtonContinueTransposition();
				Assert.True(EngineLoop.RunUntil(() => !Field<GameObject>(UIManager.Instance.objectiveClosureMenu, "_menuPanel").activeSelf, 20000));
			}
			else if (UIManager.Instance.roomCompletionRewardPanel.IsUp || IsObjectiveCompletionUp)
				return IsObjectiveCompletionUp;
			else
			{
				Assert.True(turn < 50, "The room's foes outlasted 50 turns: " + string.Join(", ", tbeManager.GetEnemyActors().Select(x => x.Id + " " + x.GetAttribute("Hp").CurrentValue)));
				PlayATurn(tbeManager);
			}
		}
	}

	// The room's completion panel up with the card that the player picks dealt, that card picked, until the player can move on.
	public static void PickTheRoomsCard(int card = 0)
	{
		RoomCompletionRewardPanel panel = UIManager.Instance.roomCompletionRewardPanel;
		Assert.True(EngineLoop.RunUntil(() => panel.IsUp && Field<List<RoomCompletionPulseCard>>(panel, "_pulseCards")[card].gameObject.activeSelf, 20000));
		panel.ChooseCard(card);
		Assert.True(EngineLoop.RunUntil(() => !panel.IsUp && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
	}

	// A run's map won from its start room: room after room, through an exit into a room without a room event (the first of
	// each floor, where a boss objective's boss stands), the foes fought and each cleared room's card picked until the
	// objective is complete, then the objective closure menu's leave button, to the victory menu.
	public static VictoryMenu WinTheMap(TurnBasedEncounterManager tbeManager)
	{
		for (int rooms = 0; ; rooms++)
		{
			Assert.True(rooms < Map.GetMap().FinalFloor, "The objective was not complete on the final floor");
			LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
			if (FightTheRoom(tbeManager))
				break;
			PickTheRoomsCard();
		}
		UIManager.Instance.objectiveClosureMenu.ButtonEndTranspositionSuccess();
		return UIManager.Instance.victoryMenu;
	}

	// The victory menu's panel (the rewards', then the patient's story) up, with its proceed button faded in and clickable.
	public static bool IsProceedButtonUp(VictoryMenu victoryMenu, string panel)
	{
		CanvasGroup button = Field<CanvasGroup>(victoryMenu, "_buttonCg");
		return victoryMenu.IsVictoryMenuUp && Field<CanvasGroup>(victoryMenu, panel).gameObject.activeInHierarchy && button.alpha == 1f && button.interactable;
	}

	// The victory menu's panels, each one's proceed button clicked once it is up (on a won run's rewards, the patient's reward
	// items that it earns picked first, each toggle clicked on as the player picks them), then the Hub's start.
	public static void ProceedToTheHub(GameState gameState, bool success, params string[] panels)
	{
		VictoryMenu victoryMenu = UIManager.Instance.victoryMenu;
		foreach (string panel in panels)
		{
			if (panel == "_rewardCg" && success)
			{
				Assert.True(EngineLoop.RunUntil(() => victoryMenu.IsVictoryMenuUp && Field<CanvasGroup>(victoryMenu, panel).gameObject.activeInHierarchy
					&& Field<CanvasGroup>(victoryMenu, "_patientRewardCg").alpha > 0f, 20000));
				for (int i = 0; i < Field<int>(victoryMenu, "_earnedRewardCount"); i++)
					Field<List<UnityEngine.UI.Toggle>>(victoryMenu, "_rewardToggles")[i].isOn = true;
			}
			Assert.True(EngineLoop.RunUntil(() => IsProceedButtonUp(victoryMenu, panel), 20000), panel);
			Assert.Equal(success, gameState.transpositionData.success);
			victoryMenu.ProceedButton();
		}
		RunThroughTheHubsStart(gameState);
	}

	// A run won from its start room, through the victory menu's panels (the prowess earned first, where the map shows it), back
	// to the Hub.
	public static void WinTheRun(GameState gameState, TurnBasedEncounterManager tbeManager)
	{
		WinTheMap(tbeManager);
		MapInformationData map = gameState.transpositionData.patient.MapData;
		ProceedToTheHub(gameState, true, new[] { "_prowessCg", "_rewardCg", "_patientCg" }.Skip(map.hideProwess || map.disablePatientState ? 1 : 0).ToArray());
	}

	// Winning the first patient's map from the new game's Hub (its objective, two Wretches killed, completed through the
	// combat's own turns), until the victory menu's rewards panel is up.
	public static VictoryMenu WinTheFirstPatientsMap(GameState gameState)
	{
		VictoryMenu victoryMenu = WinTheMap(TransposeTheFirstPatient(gameState));
		Assert.True(EngineLoop.RunUntil(() => IsProceedButtonUp(victoryMenu, "_rewardCg"), 20000));
		return victoryMenu;
	}

	// The first patient won from the new game's Hub, and the return to the Hub played through to its next day.
	public static void WinTheFirstPatient(GameState gameState) => WinTheRun(gameState, TransposeTheFirstPatient(gameState));

	// A blow on the nearest foe that wakes the foes (struck once it stands beside the player), then the player's turns passed
	// until they bring the player down and the death panel shows.
	public static DeathPanel LetTheFoesBringThePlayerDown(TurnBasedEncounterManager tbeManager)
	{
		TranspositionActor foe = tbeManager.GetEnemyActors().OrderBy(x => Distance(x.Position, Player.Position)).First();
		long hp = foe.GetAttribute("Hp").CurrentValue;
		for (int turn = 0; !IsDeathPanelUp; turn++)
		{
			Assert.True(turn < 100, "The foes left the player up for 100 turns");
			if (foe.GetAttribute("Hp").CurrentValue == hp)
			{
				WalkBeside(tbeManager, foe, 2);
				Press("Use skill 1");
				PointAt(foe.Position);
				Press("Confirm");
				EngineLoop.RunUntil(() => foe.GetAttribute("Hp").CurrentValue < hp && IsPlayersTurnOpen(tbeManager), 2000);
			}
			EndTheTurn(tbeManager, () => IsDeathPanelUp);
		}
		return UIManager.Instance.deathPanel;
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
		ProceedToTheHub(gameState, false, "_rewardCg", "_patientCg");
	}
}
