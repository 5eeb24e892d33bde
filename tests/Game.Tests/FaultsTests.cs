/*
 * Checks single pieces of game logic outside a full run: the JSON save round trip, opposite map
 * exits, a wildcard protect-memories objective, and the instability manager's rise, floor and max.
 * The two object-heavy tests build only the components they need and wire them in the order the
 * scene's orchestrator uses. They clear EngineLoop before and after, in finally, so objects and
 * singletons do not leak into other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.Utility;
using UnityEngine;
using Xunit;

public class FaultsTests
{
	[Fact]
	public void ASaveWrittenByTheGameIsReadBack()
	{
		// The calls GameState makes: the file name alone, which is runtime data in the save folder,
		// read back through the serializer's Int64 converter.
		string fileName = "faults_" + Guid.NewGuid().ToString("N") + ".json";
		// Every field gets a value other than its default, so a field dropped in the round trip
		// fails its assert instead of passing on a zero.
		GearData gear = new GearData { Id = "Gloves of test", type = GearType.Trinket, Quality = Quality.RARE, Value = 42, gloveAutoAttackRange = 3 };
		try
		{
			new JsonSerializer().SerializeToJson(gear, fileName);
			GearData read = new JsonSerializer().DeserializeFromJson<GearData>(fileName);

			Assert.Equal("Gloves of test", read.Id);
			Assert.Equal(GearType.Trinket, read.type);
			Assert.Equal(Quality.RARE, read.Quality);
			Assert.Equal(42, read.Value);
			Assert.Equal(3, read.gloveAutoAttackRange);
		}
		finally
		{
			// The file is removed from the persistent data path even when an assert fails, because
			// SerializeToJson took only the file name.
			File.Delete(Path.Combine(Application.persistentDataPath, fileName));
		}
	}

	[Fact]
	public void LeavingThroughAnExitEntersTheNextRoomByTheOppositeOne()
	{
		Assert.Equal(MapRoom.Exits.LEFT_EXIT, GridUtility.OppositeExit(MapRoom.Exits.RIGHT_EXIT));
		// Exits are flags, and the opposite is taken bit by bit: TOP|RIGHT becomes BOT|LEFT.
		Assert.Equal(MapRoom.Exits.BOT_EXIT | MapRoom.Exits.LEFT_EXIT, GridUtility.OppositeExit(MapRoom.Exits.TOP_EXIT | MapRoom.Exits.RIGHT_EXIT));
	}

	[Fact]
	public void AWildcardProtectObjectiveCountsEveryMemory()
	{
		EngineLoop.Clear();
		try
		{
			GameState gameState = new GameObject("Game state").AddComponent<GameState>();
			gameState.transpositionData = new TranspositionData();
			TranspositionObjectivesManager objectives = new TranspositionObjectivesManager();
			// Only the game state is passed; the other dependencies stay null for this objective
			// check.
			objectives.Initialize(null, null, gameState, null, null, null, null);
			ProtectMemoriesObjective objective = new ProtectMemoriesObjective(
				new Dictionary<string, int> { { TranspositionObjectiveTargetEntityState.WILDCARD_IDENTIFIER, 2 } }, "", false, objectives);

			objective.OnEntityInteraction(Memory("Memory of a beach"));
			// One memory of the two required leaves the transposition incomplete; the second
			// completes it.
			Assert.False(objectives.IsTranspositionComplete);
			objective.OnEntityInteraction(Memory("Memory of a storm"));
			Assert.True(objectives.IsTranspositionComplete);
		}
		finally
		{
			EngineLoop.Clear();
		}
	}

	// A memory's interaction, as PatientMemoryManager gives one to each memory it places.
	private static EntityInteractionComponent Memory(string id)
	{
		// The entity is tagged memory, and the interaction is bound to it with SetEntity, so the
		// objective receives a memory through the interaction.
		TranspositionEntity memory = new TranspositionEntity(new TranspositionEntityData { Id = id }, null);
		memory.AddTag(TranspositionEntity.EntityTags.memory);
		EntityInteractionComponent interaction = new EntityInteractionComponent("interaction_preserve", InteractionTriggerConditions.interaction,
			true, true, 1, 0, true, new List<Effect>(), null, InteractionType.EFFECT);
		interaction.SetEntity(memory);
		return interaction;
	}

	private class RecordingObserver : IObserver
	{
		public readonly List<(string tag, object subject)> Received = new List<(string, object)>();

		/// <summary>
		/// Keeps every notification in order, so the test can read the latest one at the end of the
		/// list.
		/// </summary>
		public void ReceiveNotification(string tag, object subject) => Received.Add((tag, subject));
	}

	[Fact]
	public void InstabilityRisesFallsToItsPermanentFloorAndFailsTheObjectivePastTheMax()
	{
		EngineLoop.Clear();
		try
		{
			TranspositionActor player = new TranspositionActor(new TranspositionEntityData(), new List<Skill>(), null, false, null);
			// The player entity is registered on the accessor singleton before any manager is
			// created.
			Singleton<PlayerEntityAccessor>.Instance.SetPlayerEntity(player);
			GameState gameState = new GameObject("Game state").AddComponent<GameState>();
			gameState.isInitialized = true;
			gameState.transpositionData = new TranspositionData { patient = new Patient { MapData = new MapInformationData { disablePatientState = true } } };
			TurnBasedEncounterManager tbeManager = new TurnBasedEncounterManager();

			// The transposition scene's manager and the instability levels its inspector holds.
			PatientStabilityManager stability = new GameObject("Patient stability").AddComponent<PatientStabilityManager>();
			List<InstabilityLevelParameters> levels = new List<InstabilityLevelParameters>();
			// One level per instability value from 0 to MAX_INSTABILITY, with the threshold 10 -
			// 2*level: 10, 8, 6 and so on.
			for (int level = 0; level <= PatientStabilityManager.MAX_INSTABILITY; level++)
				levels.Add(new InstabilityLevelParameters { unawareAPThreshold = 10 - 2 * level });
			// The levels are set by reflection because the manager reads them from a private,
			// inspector-filled field.
			typeof(PatientStabilityManager).GetField("_instabilityLevelParameters", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(stability, levels);

			// Initialized as the orchestrator initializes them.
			TranspositionObjectivesManager objectives = new TranspositionObjectivesManager();
			// The objectives manager is initialized first, because stability.Initialize receives
			// it; tileRaising is created before that call and initialized after it.
			objectives.Initialize(null, tbeManager, gameState, null, null, null, stability);
			TileRaisingManager tileRaising = new GameObject("Tile raising").AddComponent<TileRaisingManager>();
			stability.Initialize(null, new GameObject("Thoughts").AddComponent<PatientThoughtTextManager>(), null, null,
				new GameObject("Post process").AddComponent<PostProcessManager>(), null, null, tbeManager, null, null, tileRaising,
				new GameObject("Patient state").AddComponent<PatientStateWidget>(), null, null, objectives, gameState,
				new GameObject("Combat log").AddComponent<CombatLog>());
			tileRaising.Initialize(null, stability, tbeManager, null, null);
			// A 1x1 grid is enough for the patient state here.
			TranspositionPatientState.Instance.Initialize(tbeManager, stability, gameState, null, null, new GridManager(new TileGrid(1, 1)));
			RecordingObserver observer = new RecordingObserver();
			stability.Attach(observer);

			// Going one room deeper raises it for good; a killed memory raises it for now.
			stability.RaiseInstabilityBy(1, true);
			stability.RaiseInstabilityBy(1);
			// One permanent rise plus one temporary rise gives level 2, and level 2's threshold 10
			// - 4 = 6 reaches the patient state.
			Assert.Equal(2, stability.CurrentInstabilitylevel);
			Assert.Equal(6, TranspositionPatientState.Instance.UnawareApThreshold);

			// Preserved memories lower it, but not below what was raised for good.
			stability.LowerInstabilityBy(5);
			// Lowering by 5 from 2 stops at the permanent level 1, and the last notification
			// carries the new level.
			Assert.Equal(1, stability.CurrentInstabilitylevel);
			Assert.Equal(1, stability.CurrentPermanentInstabilitylevel);
			Assert.Equal(("Instability down", (object)1), observer.Received[observer.Received.Count - 1]);

			// From 1, +2 gives 3, which is not yet beyond the max; +1 more gives 4, which is.
			stability.RaiseInstabilityBy(2);
			Assert.False(stability.IsBeyondMaxInstabilityLevel);
			stability.RaiseInstabilityBy(1);
			Assert.True(stability.IsBeyondMaxInstabilityLevel);
			// The objective failure shows only after frames have run, so two are stepped before
			// the check.
			EngineLoop.RunFrames(2);
			Assert.True(objectives.HasObjectiveFailed);
		}
		finally
		{
			EngineLoop.Clear();
		}
	}
}
