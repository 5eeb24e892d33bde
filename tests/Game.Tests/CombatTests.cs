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

// A run as the program joins it: a new game reaches the Hub, the patients menu's transpose or the
// skill simulator's loads the Transposition scene, whose orchestrator builds the encounter; the
// player's inputs go through the input manager to the combat's input interpreter.
public class CombatTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	private static TranspositionActor Player => Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();

	private static PlayerEntityController PlayerController => (PlayerEntityController)Player.Controller;

	private static long Ap(TranspositionActor actor) => actor.GetAttribute("Available instants").CurrentValue;

	private static bool IsPlayersTurnOpen(TurnBasedEncounterManager tbeManager) =>
		tbeManager.EntityInTurn == Player && PlayerController.isInTurn && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED;

	// From the start to the simulator's first turn: a new game's Hub, then the skill menu's simulator,
	// whose room is in combat from the start. The first sight of each enemy shows its intro panel,
	// which the player closes.
	private TurnBasedEncounterManager StartARun()
	{
		_start.NewGameToHub(_start.ToMainMenu());

		UnityEngine.Object.FindObjectOfType<SkillSubMenu>(true).EnterSimulator();
		return RunToThePlayersFirstTurn();
	}

	// From the Transposition scene's load to the encounter's first open turn of the player's, closing each enemy's intro panel.
	private static TurnBasedEncounterManager RunToThePlayersFirstTurn()
	{
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(EngineLoop.RunUntil(() =>
		{
			if (UIManager.Instance.enemyIntroPanel.IsUp)
				UIManager.Instance.enemyIntroPanel.CloseButton();
			return orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager);
		}, 200000));
		return orchestrator.TBEManager;
	}

	// Runs until the player can act again; the controller takes a few frames after an action ends.
	private static void RunUntilPlayersTurnIsOpen(TurnBasedEncounterManager tbeManager, Func<bool> done)
	{
		Assert.True(EngineLoop.RunUntil(() => done() && IsPlayersTurnOpen(tbeManager), 20000));
		EngineLoop.RunFrames(60);
	}

	// An input as the player gives it: the control that the action is bound to is pressed for a frame.
	private static void Press(string action)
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
	private static void PointAt(Position2D tile)
	{
		Vector3 world = IsometricWorldManager.Instance.CoordinatesToIsometricPos(tile.x, tile.y, 1);
		Mouse.current.position.Set(Camera.main.WorldToScreenPoint(world));
		EngineLoop.RunFrames(5);
	}

	[Fact]
	public void APlayersTurnMovesCastsThenTheEnemiesActAndHandTheTurnBack()
	{
		TurnBasedEncounterManager tbeManager = StartARun();
		Assert.False(tbeManager.IsOutOfCombat);
		TranspositionActor foe = tbeManager.GetEnemyActors().First();

		// A move to the free tile beside the foe nearest to the player, confirmed twice (the first
		// confirmation only previews it, with double click to move on): it spends its AP and the
		// player stands there.
		Position2D start = Player.Position;
		Position2D destination = new[] { new Position2D(foe.Position.x - 1, foe.Position.y), new Position2D(foe.Position.x, foe.Position.y - 1),
				new Position2D(foe.Position.x, foe.Position.y + 1), new Position2D(foe.Position.x + 1, foe.Position.y) }
			.Where(x => x.x >= 0 && x.y >= 0 && tbeManager.GetAllEntities().All(e => e.Position != x))
			.OrderBy(x => Math.Abs(x.x - start.x) + Math.Abs(x.y - start.y)).First();
		long apBeforeMove = Ap(Player);
		PointAt(destination);
		Press("Confirm");
		if (Player.Position == start && PlayerController.RaycastedMovementTile == destination)
			Press("Confirm");
		RunUntilPlayersTurnIsOpen(tbeManager, () => Player.Position == destination);
		Assert.True(Ap(Player) < apBeforeMove);

		// The first skill (the auto-attack), cast on the foe: its damage lands and its AP are spent.
		long foeHp = foe.GetAttribute("Hp").CurrentValue;
		long apBeforeCast = Ap(Player);
		Press("Use skill 1");
		PointAt(foe.Position);
		Press("Confirm");
		RunUntilPlayersTurnIsOpen(tbeManager, () => foe.IsDead || foe.GetAttribute("Hp").CurrentValue < foeHp);
		Assert.True(Ap(Player) < apBeforeCast);

		// Ending the turn hands it to the enemies, who act in turn and hand it back.
		int turn = tbeManager.CurrentTurn;
		List<TranspositionActor> enemies = tbeManager.GetEnemyActors();
		Press("End turn");
		Assert.True(EngineLoop.RunUntil(() => tbeManager.EntityInTurn != Player, 20000));
		Assert.True(EngineLoop.RunUntil(() => tbeManager.CurrentTurn == turn + 1 && IsPlayersTurnOpen(tbeManager), 200000));
		Assert.Contains(enemies, x => x.Controller.ApSpentThisTurn > 0);
	}

	// The patients menu's transpose button on the new game's first patient (the header's patients toggle, the patient's
	// toggle, then the button): SceneLoader loads the Transposition scene, whose orchestrator builds the patient's map from
	// the run's data (the first patient's premade map, one combat room) and starts its encounter, the player's turn open.
	[Fact]
	public void ThePatientsMenusTransposeReachesARunningEncounter()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		menuHeader.SwapToMenu((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		Assert.Equal(PatientGenerator.FIRST_PATIENT_ID, patientsMenu.GetPatient(0).Id);
		patientsMenu.TogglePatientIndex(0);
		patientsMenu.TransposeButton();

		TurnBasedEncounterManager tbeManager = RunToThePlayersFirstTurn();
		Assert.False(tbeManager.IsOutOfCombat);
		Assert.NotEmpty(tbeManager.GetEnemyActors());
		Assert.Equal(PatientGenerator.FIRST_PATIENT_ID, UnityEngine.Object.FindObjectOfType<GameState>().transpositionData.patient.Id);
	}

	[Fact]
	public void AnEffectTakesOnTheSidesItsTargetTypeNames()
	{
		TranspositionActor caster = Actor(0);
		TranspositionActor ally = Actor(0);
		TranspositionActor foe = Actor(1);
		Effect onFoes = new Effect(new EffectData { methodName = EffectInterpreter.INSTANT_DAMAGE }, EffectTargetType.FOE);
		Effect onSelf = new Effect(new EffectData { methodName = EffectInterpreter.SHIELD }, EffectTargetType.CASTER);

		Assert.True(ActionInterpreter.IsEntityAffected(onFoes, foe, caster));
		Assert.False(ActionInterpreter.IsEntityAffected(onFoes, ally, caster));
		Assert.False(ActionInterpreter.IsEntityAffected(onFoes, caster, caster));
		Assert.True(ActionInterpreter.IsEntityAffected(onSelf, caster, caster));
		Assert.False(ActionInterpreter.IsEntityAffected(onSelf, ally, caster));
	}

	private static TranspositionActor Actor(int team)
	{
		TranspositionActor actor = new TranspositionActor(new TranspositionEntityData(), new List<Skill>(), null, false, null);
		actor.SetTeam(team);
		return actor;
	}
}
