/*
 * Every test starts from the constructor, which drives a new game into the simulator's room until
 * the player's turn is open. It then takes the orchestrator's interpreter, attaches the recording
 * observer and sets the foe's Hp to 100 in both of its SetAttribute forms. Each test builds
 * effects with MakeEffect, applies them through InterpretEffect and, for lasting or ticking
 * effects, counts turns down with EndTurns. The observer must be attached before any effect is
 * applied for the miss test to see its notices. Dispose closes the game the constructor started.
 */
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// The effect rules through the EffectInterpreter of a run as the orchestrator builds it (constructed, then handed the
// run's managers), on the player and a foe of the simulator's room, with lasting effects counted down by the status
// component's turn flow.
public class EffectsTests : System.IDisposable
{
	private readonly GameStart _start = new GameStart();
	private readonly EffectInterpreter _interpreter;
	private readonly TranspositionActor _player;
	private readonly TranspositionActor _foe;
	/// <summary>
	/// Only sees notices sent after the constructor attaches it; the miss test reads what it
	/// recorded.
	/// </summary>
	private readonly RecordingObserver _observer = new RecordingObserver();

	private class RecordingObserver : ICallbackObserver
	{
		public readonly List<(string tag, object subject)> Received = new List<(string, object)>();

		public void Update(string tag, object subject, System.Action callback)
		{
			// Keeps tag and subject in arrival order; the callback is not stored.
			Received.Add((tag, subject));
		}
	}

	// A new game's Hub, then the skill menu's simulator, to the player's first open turn.
	public EffectsTests()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		Object.FindObjectOfType<SkillSubMenu>(true).EnterSimulator();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = Object.FindObjectOfType<TranspositionOrchestrator>();
		// The null-conditional keeps the wait going until the orchestrator has built its encounter
		// manager.
		Assert.True(RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));

		_interpreter = Field<EffectInterpreter>(orchestrator, "_effectInterpreter");
		_interpreter.Attach(_observer);
		_player = Player;
		_foe = orchestrator.TBEManager.GetEnemyActors().First();
		// The foe stands the tests' hits and ticks.
		_foe.SetAttribute("Hp", 100, true);
		_foe.SetAttribute("Hp", 100, false);
	}

	public void Dispose()
	{
		_start.Dispose();
	}

	/// <summary>
	/// Bucket 0 fills the on-application modifiers, 1 the duration modifiers and any other value
	/// the on-tick ones, so (2, "Hp", 7) adds a tick of 7. The target type covers foe, ally and
	/// self, so each caster and target pairing in these tests is affected.
	/// </summary>
	private static Effect MakeEffect(string method, EffectType type, int duration, params (int bucket, string attribute, object value)[] modifiers)
	{
		EffectData data = new EffectData { Id = method, methodName = method, effectType = type, duration = duration, ticksWithTurns = true };
		foreach ((int bucket, string attribute, object value) in modifiers)
		{
			List<ModifierData> list = bucket == 0 ? data.onApplicationModifiers : bucket == 1 ? data.durationModifiers : data.onTickModifiers;
			list.Add(new ModifierData(attribute, value));
		}
		return new Effect(data, EffectTargetType.FOE | EffectTargetType.ALLY | EffectTargetType.SELF);
	}

	private static long Hp(TranspositionEntity entity) => entity.GetAttribute("Hp").CurrentValue;

	/// <summary>
	/// Counts the entity's effects down one turn per loop without running the encounter's turn
	/// flow.
	/// </summary>
	private void EndTurns(TranspositionEntity entity, int turns)
	{
		for (int i = 0; i < turns; i++)
			entity.StatusComponent.DecreaseTurnsBy(1, false);
	}

	[Fact]
	public void HitsGoThroughShieldAndResistanceAndHealsStopAtTheMax()
	{
		Effect painHit = MakeEffect(EffectInterpreter.INSTANT_DAMAGE, EffectType.Instant, 0, (0, "Hp", 40), (0, "Dmg type", (long)DamageType.pain));
		// 150 pain resistance halves pain damage; the shield takes the first 10.
		_foe.SetAttribute("Pain res", 150, true);
		_foe.SetAttribute("Pain res", 150, false);
		_foe.GetAttribute("Shield").CurrentValue = 10;

		// Worked through: 40 pain damage is halved to 20, the shield absorbs 10 and drops to 0,
		// and the remaining 10 takes Hp from 100 to 90.
		Assert.True(_interpreter.InterpretEffect(painHit, _player, _foe));
		Assert.Equal(0, _foe.GetAttribute("Shield").CurrentValue);
		Assert.Equal(90, Hp(_foe));

		Effect heal = MakeEffect(EffectInterpreter.INSTANT_HEAL, EffectType.Instant, 0, (0, "Hp", 25), (0, "Hp", 25));
		// From 90, a 25 heal would pass 100; the assertion shows the result stops at the maximum.
		_interpreter.InterpretEffect(heal, _player, _foe);
		Assert.Equal(100, Hp(_foe));
	}

	[Fact]
	public void LethalDamageKillsUnlessTheEntityCannotDie()
	{
		Effect hit = MakeEffect(EffectInterpreter.INSTANT_DAMAGE, EffectType.Instant, 0, (0, "Hp", 500), (0, "Dmg type", (long)DamageType.pure));
		_player.StatusComponent.Undying = true;
		// 500 pure damage far exceeds the player's Hp, yet Undying leaves her at 1 and alive.
		_interpreter.InterpretEffect(hit, _foe, _player);
		Assert.Equal(1, Hp(_player));
		Assert.False(_player.IsDead);

		// A clone is applied rather than the same Effect instance.
		_interpreter.InterpretEffect(hit.Clone(), _player, _foe);
		Assert.True(_foe.IsDead);
		// The dead take no further effect.
		Assert.False(_interpreter.InterpretEffect(hit.Clone(), _player, _foe));
	}

	[Fact]
	public void ABuffLastsItsDurationThenItsStatComesBack()
	{
		Effect damageUp = MakeEffect(EffectInterpreter.DAMAGE_UP, EffectType.Lasting, 2, (1, "Damage multiplier", 1.5));
		_interpreter.InterpretEffect(damageUp, _player, _player);
		// The 1.5 multiplier reads as 150, so this attribute is held in hundredths with 100 as its
		// base.
		Assert.Equal(150, _player.GetAttribute("Damage multiplier").CurrentValue);

		EndTurns(_player, 1);
		Assert.Equal(150, _player.GetAttribute("Damage multiplier").CurrentValue);
		// With duration 2, the first turn leaves the buff at 150; the second removes it, restoring
		// 100 and emptying the lasting effects.
		EndTurns(_player, 1);
		Assert.Equal(100, _player.GetAttribute("Damage multiplier").CurrentValue);
		Assert.Empty(_player.StatusComponent.ActiveLastingEffects);
	}

	[Fact]
	public void AnAfflictionTicksEachTurnUntilItEnds()
	{
		Effect poison = MakeEffect(EffectInterpreter.POISON, EffectType.Ticking, 2, (2, "Hp", 7), (2, "Hp", 7));
		_interpreter.InterpretEffect(poison, _player, _foe);
		// Applying poison sets its value to 7 but deals nothing yet; damage comes only at turn
		// ends.
		Assert.Equal(7, _foe.StatusComponent.PoisonValue);
		Assert.Equal(100, Hp(_foe));

		EndTurns(_foe, 1);
		Assert.Equal(93, Hp(_foe));
		EndTurns(_foe, 1);
		Assert.Equal(86, Hp(_foe));
		// Two ticks take Hp 100 to 93 to 86, and the poison is spent; the third turn end leaves Hp
		// at 86.
		Assert.Equal(0, _foe.StatusComponent.PoisonValue);
		EndTurns(_foe, 1);
		Assert.Equal(86, Hp(_foe));
	}

	[Fact]
	public void StacksStopAtTheirCapAndARemovalStackTakesOneOff()
	{
		Effect distress = MakeEffect(EffectInterpreter.DISTRESS, EffectType.Lasting, -1);
		// Two applications past the cap show that extra stacks are dropped.
		for (int i = 0; i < EffectInterpreter.DISTRESS_MAX_STACKS + 2; i++)
			_interpreter.InterpretEffect(distress.Clone(), _player, _foe);
		Assert.Equal(EffectInterpreter.DISTRESS_MAX_STACKS, _foe.StatusComponent.DistressValue);
		// Each stack adds its reduction on top of the base 100.
		Assert.Equal(100 + EffectInterpreter.DISTRESS_MAX_STACKS * EffectInterpreter.DISTRESS_DMG_REDUCTION_PER_STACK, _foe.GetAttribute("Damage reduction").CurrentValue);

		// An instant Distress with a Stacks modifier of -1 removes a single stack instead of
		// adding one.
		Effect removeStack = MakeEffect(EffectInterpreter.DISTRESS, EffectType.Instant, 0, (0, "Stacks", -1));
		_interpreter.InterpretEffect(removeStack, _player, _foe);
		Assert.Equal(EffectInterpreter.DISTRESS_MAX_STACKS - 1, _foe.StatusComponent.DistressValue);
	}

	// A spawn beside the player takes her aura, but not the foe's, whose range the spawn is out of, and loses it with hers.
	[Fact]
	public void ASpawnTakesOnlyTheAurasWhoseHolderIsInRange()
	{
		Effect playersAura = MakeEffect(EffectInterpreter.AURA_RESISTANCES_UP, EffectType.Lasting, -1, (1, "Effect aura", "Shield 10"), (1, "Range", 1L));
		_interpreter.InterpretEffect(playersAura, _player, _player);
		_interpreter.InterpretEffect(MakeEffect(EffectInterpreter.AURA_DAMAGE_UP, EffectType.Lasting, -1, (1, "Effect aura", "Damage up 50"), (1, "Range", 1L)), _foe, _foe);
		GridFunctions grid = Orchestrators<GridFunctions>("_gridFunctions");
		// The tile must be empty, walkable, beside the player and more than one tile from the foe,
		// so only the player's range-1 aura reaches it.
		Position2D tile = grid.ReturnTilesInRange(_player.Position, 1, false, 1, false, emptyTilesOnly: true)
			.First(x => grid.GetTilePublic(x).IsWalkable(false, false, true) && Distance(x, _foe.Position) > 1);

		EntitySpawner spawner = Orchestrators<EntitySpawner>("_entitySpawner");
		TranspositionEntity spawned = spawner.SummonSpecialEntity("Husk", 1, true, tile);
		Assert.True(RunClosingIntros(() => !spawner.IsSpawningEntity, 20000));
		List<string> auraEffects = spawned.StatusComponent.ActiveLastingEffects.Values
			.Where(x => x.Parameters.Effect.IsFromAura).Select(x => x.Parameters.Effect.MethodName).ToList();
		// The player's aura names "Shield 10", so a single Shield effect marked as from an aura is
		// expected.
		Assert.Equal(new[] { EffectInterpreter.SHIELD }, auraEffects);

		// The player's aura ends: the spawn loses what it gave.
		_player.StatusComponent.RemoveLastingEffect(playersAura.Tag, true);
		Assert.DoesNotContain(spawned.StatusComponent.ActiveLastingEffects.Values, x => x.Parameters.Effect.IsFromAura);
	}

	[Fact]
	public void AnUnknownOrResistedEffectFailsAndIsShownAsAMiss()
	{
		Effect unknown = MakeEffect("No such effect", EffectType.Instant, 0);
		// A method name the interpreter does not know returns false and is reported as a FAILED
		// miss.
		Assert.False(_interpreter.InterpretEffect(unknown, _player, _foe));
		Assert.Contains(_observer.Received, x => x.tag == AudioVisualEventOrchestrator.EFFECT_MISS
			&& ((FailedEffectInformation)x.subject).missType == FailedEffectInformation.MissType.FAILED);

		// Unyielding on the foe for two turns makes the stun below come back as RESISTED, with the
		// stun value left false.
		_interpreter.InterpretEffect(MakeEffect(EffectInterpreter.UNYIELDING, EffectType.Lasting, 2), _foe, _foe);
		Effect stun = MakeEffect(EffectInterpreter.STUN, EffectType.Lasting, 1);
		Assert.False(_interpreter.InterpretEffect(stun, _player, _foe));
		Assert.False(_foe.StatusComponent.StunValue);
		Assert.Contains(_observer.Received, x => x.tag == AudioVisualEventOrchestrator.EFFECT_MISS
			&& ((FailedEffectInformation)x.subject).missType == FailedEffectInformation.MissType.RESISTED);
	}
}
