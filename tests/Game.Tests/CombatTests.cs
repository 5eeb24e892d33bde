using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Tiles;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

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

	private static long Ap(TranspositionActor actor) => actor.GetAttribute("Available instants").CurrentValue;

	// From the start to the simulator's first turn: a new game's Hub, then the skill menu's simulator,
	// whose room is in combat from the start. The first sight of each enemy shows its intro panel,
	// which the player closes.
	private TurnBasedEncounterManager StartARun()
	{
		_start.NewGameToHub(_start.ToMainMenu());

		UnityEngine.Object.FindObjectOfType<SkillSubMenu>(true).EnterSimulator();
		return ToThePlayersFirstTurn();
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
		Assert.True(WalkTo(tbeManager, destination));
		Assert.True(Ap(Player) < apBeforeMove);

		// The first skill (the auto-attack), cast on the foe: its damage lands and its AP are spent.
		long foeHp = foe.GetAttribute("Hp").CurrentValue;
		long apBeforeCast = Ap(Player);
		Press("Use skill 1");
		PointAt(foe.Position);
		Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => (foe.IsDead || foe.GetAttribute("Hp").CurrentValue < foeHp) && IsPlayersTurnOpen(tbeManager), 20000));
		Assert.True(Ap(Player) < apBeforeCast);

		// Ending the turn hands it to the enemies, who act in turn and hand it back.
		int turn = tbeManager.CurrentTurn;
		List<TranspositionActor> enemies = tbeManager.GetEnemyActors();
		Press("End turn");
		Assert.True(EngineLoop.RunUntil(() => tbeManager.EntityInTurn != Player, 20000));
		Assert.True(EngineLoop.RunUntil(() => tbeManager.CurrentTurn == turn + 1 && IsPlayersTurnOpen(tbeManager), 200000));
		Assert.Contains(enemies, x => x.Controller.ApSpentThisTurn > 0);
	}

	// The patients menu's transpose button on a patient that the Hub's day pass generates: the new game's first day offers
	// the first patient alone; back from its run (its segment skipped, then the victory menu), the return's day pass generates
	// patients. SceneLoader loads the Transposition scene, whose orchestrator generates the patient's map: a start room
	// on floor 0, then floors of up to four rooms, each room leading into the next floor through the exits the generator
	// gives it. The player walks onto an exit of the start room and leaves it for a combat room, whose encounter starts.
	[Fact]
	public void ThePatientsMenusTransposeReachesAGeneratedMapsEncounter()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		Assert.Equal(PatientGenerator.FIRST_PATIENT_ID, UnityEngine.Object.FindObjectOfType<PatientsMenu>(true).GetPatient(0).Id);
		HubFlow.FirstRunSkippedBackToTheHub(gameState, _ => { });
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		Assert.False(patientsMenu.GetPatient(0).IsUnique);
		Patient patient = patientsMenu.GetPatient(0);
		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.Same(patient, gameState.transpositionData.patient);
		// The new game's one initial build was picked on the way: its skill stands in the first slot after the auto-attack's.
		Assert.Contains(gameState.characterState.skillInventory.ItemList, x => x.StoredData.Id == "Strike" && x.equippedSlot == 1);
		MindMap map = Field<MindMap>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), "_mindMap");
		MapRoom startRoom = map.GetStartRoom();
		Assert.Equal(RoomType.START, startRoom.RoomType);
		Assert.True(tbeManager.IsOutOfCombat);
		for (int floor = 1; floor <= map.FinalFloor; floor++)
			Assert.Equal(Math.Min(floor + 1, 4), map.GetRooms().Count(x => x.Floor == floor));
		foreach (MapRoom room in map.GetRooms().Where(x => x.Floor < map.FinalFloor))
		{
			Assert.NotEmpty(room.OutgoingExits);
			Assert.All(room.OutgoingExits, x => Assert.Equal(room.Floor + 1, map.GetRoom(x.Value).Floor));
			Assert.All(room.OutgoingExits.Keys, x => Assert.NotEmpty(room.GetExitTiles(x)));
			Assert.Equal(room.RoomExits, room.OutgoingExits.Keys.Aggregate((MapRoom.Exits)0, (a, b) => a | b));
		}
		Assert.All(map.GetRooms().Where(x => x.Floor > 0), x => Assert.Contains(x.GetEntities(), e => e.IsControlled));

		LeaveTheRoom(tbeManager);
		Assert.NotEmpty(tbeManager.GetEnemyActors());
	}

	// Two awareness gains in a row, as two kills bring when the second falls while the first gain still plays: the awareness
	// widget plays one after the other and ends on the player's count.
	[Fact]
	public void TwoAwarenessGainsInARowBothReachTheAwarenessWidget()
	{
		StartARun();
		DeathManager deathManager = Orchestrators<DeathManager>("_deathManager");
		for (int i = 0; i < 2; i++)
		{
			Player.AddToAwarenessGauge(100);
			deathManager.CallbackNotify(AudioVisualEventOrchestrator.AWARENESS_CHANGE, Player, null);
		}
		TMPro.TextMeshProUGUI count = Field<TMPro.TextMeshProUGUI>(UIManager.Instance.AwarenessWidget, "_currentAwarenessText");
		Assert.True(EngineLoop.RunUntil(() => count.text == Player.Awareness.ToString(), 20000));
	}

	// The cursor over a foe lights it as hovered; a hit on it flashes it, and once the flash is over the foe, the cursor still
	// on it, is lit as hovered again.
	[Fact]
	public void AHoveredFoeIsLitAsHoveredAgainOnceAHitsFlashIsOver()
	{
		TranspositionActor foe = StartARun().GetEnemyActors().First();
		EntityHighlightManager highlights = Orchestrators<EntityHighlightManager>("_entityHighlightManager");
		PointAt(foe.Position);
		Assert.True(highlights.HasActiveHighlight(foe.EID, EntityHighlightManager.HighlightType.AiHover));

		EffectData hit = new EffectData { Id = EffectInterpreter.INSTANT_DAMAGE, methodName = EffectInterpreter.INSTANT_DAMAGE, effectType = EffectType.Instant };
		hit.onApplicationModifiers.Add(new ModifierData("Hp", 1));
		Assert.True(Orchestrators<EffectInterpreter>("_effectInterpreter").InterpretEffect(new Effect(hit, EffectTargetType.FOE), Player, foe));
		Assert.True(EngineLoop.RunUntil(() => highlights.HasActiveHighlight(foe.EID, EntityHighlightManager.HighlightType.TakeDamage), 600));
		Assert.True(EngineLoop.RunUntil(() => !highlights.HasActiveHighlight(foe.EID, EntityHighlightManager.HighlightType.TakeDamage), 600));
		Assert.True(highlights.HasActiveHighlight(foe.EID, EntityHighlightManager.HighlightType.AiHover));
	}

	// A foe pushed one tile stops on it: the tile's effects that only take on an entity stopping there take on the foe.
	[Fact]
	public void AFoePushedOneTileTakesTheEffectsOfTheTileItStopsOn()
	{
		TurnBasedEncounterManager tbeManager = StartARun();
		EffectInterpreter interpreter = Orchestrators<EffectInterpreter>("_effectInterpreter");
		GameDataDatabase gameDataDb = Orchestrators<GameDataDatabase>("_gameDataDatabase");
		TranspositionActor foe = tbeManager.GetEnemyActors().OrderBy(x => x.Position.y).First();
		// The player stands left of the foe, so the push takes it one tile to the right.
		Assert.True(foe.Position.x > Player.Position.x && Math.Abs(foe.Position.x - Player.Position.x) > Math.Abs(foe.Position.y - Player.Position.y));
		Position2D landing = new Position2D(foe.Position.x + 1, foe.Position.y);
		Orchestrators<GridManager>("_gridManager").GetTile(landing).AppliedEffects.Add(new TileEffect("Stopping ground", "Stopping ground", Player, gameDataDb.GetEffectInstance("Poison 3"),
			TileEffect.ConsumeType.none, EffectTargetType.FOE, -1, false, false, true, false, 0, false, true, null, null, null));

		interpreter.InterpretEffect(gameDataDb.GetEffectInstance("Push 1"), Player, foe);
		Assert.Equal(landing, foe.Position);
		Assert.True(EngineLoop.RunUntil(() => foe.StatusComponent.PoisonValue > 0, 2000));
	}

	// An entity driven into a tile another entity holds strikes it once at that last stop, and takes the recoil once.
	[Fact]
	public void AnEntityDrivenIntoAnOccupiedTileStrikesItOnce()
	{
		TurnBasedEncounterManager tbeManager = StartARun();
		EffectInterpreter interpreter = Orchestrators<EffectInterpreter>("_effectInterpreter");
		GameDataDatabase gameDataDb = Orchestrators<GameDataDatabase>("_gameDataDatabase");
		List<TranspositionActor> foes = tbeManager.GetEnemyActors().OrderBy(x => x.Position.y).ToList();
		TranspositionActor struck = foes[0];
		TranspositionActor mover = foes[1];
		Assert.Equal(struck.Position.x, mover.Position.x);
		struck.SetAttribute("Hp", 100, true);
		struck.SetAttribute("Hp", 100, false);
		interpreter.InterpretEffect(gameDataDb.GetEffectInstance("Impact damage"), Player, struck);
		long oneImpact = 100 - struck.GetAttribute("Hp").CurrentValue;
		Assert.True(oneImpact > 0);

		bool done = false;
		Orchestrators<EntityMovementManager>("_movementManager").MoveEntityInAStraightLine(IsometricWorldManager.Instance.GetEntityTransform(mover.EID), mover,
			struck.Position, () => done = true, false, Player, new EffectParameterWrapper(gameDataDb.GetEffectInstance("Push 1"), Player, mover));
		Assert.True(EngineLoop.RunUntil(() => done, 2000));
		Assert.Equal(100 - 2 * oneImpact, struck.GetAttribute("Hp").CurrentValue);
	}

	// Detection is the room's: a foe that no ally is near dying leaves the player, whom another foe stands near, detected.
	[Fact]
	public void AFoeFarFromTheAlliesDyingLeavesThePlayerDetectedByAnother()
	{
		TurnBasedEncounterManager tbeManager = StartARun();
		List<TranspositionActor> foes = tbeManager.GetEnemyActors().OrderBy(x => x.Position.y).ToList();
		int range = TranspositionPatientState.Instance.BaseDetectionRange;
		Position2D near = new Position2D(foes[0].Position.x - range + 1, foes[0].Position.y);
		Assert.True(Distance(near, foes[1].Position) > range);
		Assert.True(WalkTo(tbeManager, near));
		Assert.True(Field<bool>(TranspositionPatientState.Instance, "_isAllyInAnEnemyDetectionRange"));

		Effect lethal = new Effect(new EffectData { methodName = EffectInterpreter.INSTANT_DAMAGE, effectType = EffectType.Instant,
			onApplicationModifiers = { new ModifierData("Hp", 500), new ModifierData("Hp", 500), new ModifierData("Dmg type", (long)DamageType.pure) } }, EffectTargetType.FOE);
		Orchestrators<EffectInterpreter>("_effectInterpreter").InterpretEffect(lethal, Player, foes[1]);
		Assert.True(EngineLoop.RunUntil(() => tbeManager.IsActorDead(foes[1].EID), 20000));
		Assert.True(Field<bool>(TranspositionPatientState.Instance, "_isAllyInAnEnemyDetectionRange"));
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
