/*
 * Builds the MindMap for a run, either by converting the authored MindMapData entry named by
 * mapToInstantiate (GeneratePremadeMap) or by rolling one from a MapInformationData
 * (GenerateProceduralMap). Procedural generation first filters the database into per-tier and
 * per-type pools held in fields. It then builds a start room and, floor by floor, rolls each
 * room's layout, explore events, room affixes, memories, encounter group, entities, destructibles
 * and rewards, and links each floor's rooms to the next floor through exit flags. The helpers
 * share _mapInformationData, _mapGenerationStatus and the cached pools instead of taking them as
 * arguments, so Initialize must run first and each generation call overwrites the previous call's
 * state. GenerateExtraRoomContent and SpawnBadThoughts work on an existing room later and rebuild
 * some caches when they are null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.Transposition.MapEditor;
using Mitevel.Utility;

/// <summary>
/// Holds per-generation state in fields, so one instance generates one map at a time; the fields
/// describe whichever map was generated last.
/// </summary>
public class MapGenerationManager : MonoBehaviour
{
    #region Given as parameters

    /// <summary>
    /// Taken from the game database in Initialize; it supplies tier lookups from difficulty scores,
    /// item reward rolls, power levels and the chances used for loot, mimics and bonus events.
    /// </summary>
    private ProceduralGenerationScriptableObject _proceduralGenSo = null;
    /// <summary>
    /// Taken from the game database in Initialize; it gives biome data such as destructible,
    /// explosive, interactible, memory and bad-thought weights.
    /// </summary>
    private BiomeScriptableObject _biomeSo = null;
    /// <summary>
    /// GeneratePremadeMap reads the MindMapData and EntityInteractionData databases from it.
    /// </summary>
    private GameDataSaveManager _saveManager;
    private GameDataDatabase _gameDataDb;
    private GameState _gameState;
    private AffixInterpreter _affixInterpreter;
    /// <summary>
    /// Receives the main objective once a map is built; the procedural debug path skips this.
    /// </summary>
    private TranspositionObjectivesManager _objectiveManager;

    #endregion

    #region elements used during generation

    /// <summary>
    /// Recreated at the start of GenerateProceduralMap from the average difficulty score.
    /// DetermineRoomLayout records the layout ids per floor and room type in it and reads them back
    /// to avoid repeating the previous floor's layouts, and DetermineCombatRoomEncounter keeps its
    /// running combat encounter count and average difficulty in it.
    /// </summary>
    [SerializeField] private MapGenerationStatus _mapGenerationStatus;

    /// <summary>
    /// The input of the map being generated; several helpers read this field directly even when
    /// they also receive the same data as a parameter. GeneratePremadeMap sets it to null when no
    /// data is passed.
    /// </summary>
    [SerializeField] private MapInformationData _mapInformationData;

    /// <summary>
    /// When true, Initialize starts the ten-thousand-map debug routine right away.
    /// </summary>
    [Header("Log debug file (WILL CRASH THE GAME)")] [SerializeField]
    private bool _logDebugFile = false;

    /// <summary>
    /// Filled by ReturnRoomsPerType for the current biome and sub-biomes. DetermineRoomLayout
    /// removes entries from these lists in place when filtering by spawn point count, so the
    /// filtering persists for later rooms of the same type in the same map.
    /// </summary>
    private Dictionary<RoomType, List<SimplifiedRoom>> _roomsPerType;
    /// <summary>
    /// Entity groups keyed by tier and sorted by difficulty. The "other" dictionary holds monster
    /// groups from the biome's compatible sub-biomes that were not selected, and is the source for
    /// boss replacement and foreign entities.
    /// </summary>
    private Dictionary<Tier, List<EntityGroupData>> _monsterGroups, _otherSubBiomeMonsterGroups, _buffGroups, _rewardGroups;
    /// <summary>
    /// Interactions of type EFFECT and REWARD keyed by their tier; tiers without a matching
    /// interaction have no key.
    /// </summary>
    private Dictionary<Tier, List<EntityInteractionData>> _buffInteractions, _rewardInteractions;
    /// <summary>
    /// Explore room events for the current biome and tier, split into the Main, Generic and Bonus
    /// pools.
    /// </summary>
    private Dictionary<ExploreRoomEvent.EventType, List<ExploreRoomEvent>> _exploreRoomEvents;
    /// <summary>
    /// Entity affixes for the current map tier only, used for room passives, quality affixes and
    /// secondary objective chests.
    /// </summary>
    private List<EntityAffixData> _entityAffixDb = null;
    private List<RoomAffixData> _roomAffixDb = null;
    /// <summary>
    /// Unlock conditions allowed by the map tier and biome; these become the secondary objectives
    /// placed on locked chests.
    /// </summary>
    private List<UnlockConditionData> _compatibleUnlockConditions = null;
    /// <summary>
    /// Patient affixes paired with their tier; rebuilt at the start of both generation methods from
    /// the dictionary passed in.
    /// </summary>
    private List<ProcGenPatientAffixData> _patientAffixData = null;

    #endregion

    #region Init
    
    /// <summary>
    /// Stores the services used during generation; must run before either generation method because
    /// both dereference these fields.
    /// </summary>
    public void Initialize(GameDataSaveManager saveManager, GameDataDatabase gameDataDb, TranspositionObjectivesManager objectiveManager, GameState gameState, AffixInterpreter affixInterpreter)
    {
        _saveManager = saveManager;
        _gameDataDb = gameDataDb;
        _objectiveManager = objectiveManager;
        _gameState = gameState;
        _affixInterpreter = affixInterpreter;
        
        // Both scriptable objects come from the database instead of the inspector, so they are
        // available only after this call.
        _proceduralGenSo = _gameDataDb.proceduralGenerationSo;
        _biomeSo = _gameDataDb.biomeSo;
        
        // The debug routine runs here because it needs the database and scriptable objects
        // assigned just above.
        if (_logDebugFile)
        {
            DebugProcGen();
        }
    }

    #endregion
    
    /// <summary>
    /// Id of the MindMapData entry that GeneratePremadeMap loads; it must be set before that call.
    /// </summary>
    public string mapToInstantiate = "";

    /// <summary>
    /// Schedules DebugProcGenRoutine on the CoroutineManager singleton rather than on this
    /// component.
    /// </summary>
    public void DebugProcGen()
    {
        CoroutineManager.Instance.CallCoroutine(DebugProcGenRoutine());
    }

    /// <summary>
    /// Generates ten thousand random procedural maps one after another, timing each generation and
    /// logging the fastest, slowest and current durations.
    /// </summary>
    private IEnumerator DebugProcGenRoutine()
    {
        Stopwatch sw = new Stopwatch();
        // Starts at Int32.MaxValue so the first measured duration always replaces it.
        long shortestDuration = Int32.MaxValue;
        long longestDuration = 0;
        
        for (int i = 0; i < 10000; i++)
        {
            // The stopwatch is started here, stopped after generation and Reset at the end of the
            // iteration, so each reading covers one map only.
            sw.Start();
            // Splits the roll into thirds: above 0.66 gives LARGE, above 0.33 gives MEDIUM,
            // otherwise SMALL; for example a roll of 0.5 gives MEDIUM.
            float sizeRand = UnityEngine.Random.value;
            MapLayoutDataOld.MapSize mapSize = MapLayoutDataOld.MapSize.SMALL;
            if (sizeRand > 0.66f)
            {
                mapSize = MapLayoutDataOld.MapSize.LARGE;
            }
            else if (sizeRand > 0.33f)
            {
                mapSize = MapLayoutDataOld.MapSize.MEDIUM;
            }

            Biome biome = UnityEngine.Random.value > 0.5f ? Biome.DesolateNightmares : Biome.TwistedDream;
            // Starts with no sub-biome flag set; the loops below OR flags into it.
            SubBiome subBiome = 0;
            switch (biome)
            {
                case Biome.DesolateNightmares:

                    // j takes three doubling flag values, and each is OR-ed in with a 50% chance;
                    // if none was picked, the fallback below keeps the flag mask from staying
                    // empty.
                    for (int j = 1; j <= 4; j *= 2)
                    {
                        if (UnityEngine.Random.value < 0.5f)
                        {
                            subBiome |= (SubBiome)j;
                        }
                    }

                    if (subBiome == 0)
                    {
                        subBiome = SubBiome.DeadSlums;
                    }

                    break;
                case Biome.TwistedDream:
                    // Same scheme as above over the next three flag values for the other biome.
                    for (int j = 8; j <= 32; j *= 2)
                    {
                        if (UnityEngine.Random.value < 0.5f)
                        {
                            subBiome |= (SubBiome)j;
                        }
                    }

                    if (subBiome == 0)
                    {
                        subBiome = SubBiome.DerangedForest;
                    }

                    break;
            }

            // UnityEngine.Random.Range with ints excludes the upper bound, so the depth is 4 to 44
            // for one biome and 9 to 44 for the other.
            int mapStartDepth = 0;
            
            if (biome == Biome.DesolateNightmares )
            {
                mapStartDepth = UnityEngine.Random.Range(4, 45);
            }
                
            else if (biome == Biome.TwistedDream)
            {
                mapStartDepth = UnityEngine.Random.Range(9, 45);
            }
            
            // The tier comes from the rolled depth, and the objective is picked among the
            // objectives of that tier compatible with the biome.
            var mapTier = _proceduralGenSo.GetTier(mapStartDepth);
            var objective = DebugGenerateRandomMapObjective(mapTier, biome);
            // The objective decides the final sub-biome: boss and slumber objectives take the
            // boss's signature sub-biomes, KillEntities takes those of its first target, and other
            // objectives reroll a compatible set, replacing the random flags chosen above.
            switch (objective.objectiveType)
            {
                case TranspositionObjective.ObjectiveType.KillBossEntity:
                    subBiome = _gameDataDb.GetEntityOrActorInstance(objective.bossId).SignatureSubBiomes;
                    break;
                case TranspositionObjective.ObjectiveType.KillEntities:
                    subBiome = _gameDataDb.GetEntityOrActorInstance(objective.targetEntities.FirstOrDefault().Key).SignatureSubBiomes;
                    break;
                case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                    subBiome = _gameDataDb.GetEntityOrActorInstance(objective.bossId).SignatureSubBiomes;
                    break;
                default:
                    subBiome = _biomeSo.GetRandomCompatibleSubBiomes(biome);
                    break;
            }

            // At tier T0, GhostTown is swapped for DeadSlums.
            if (mapTier == Tier.T0 && subBiome == SubBiome.GhostTown)
            {
                subBiome = SubBiome.DeadSlums;
            }

            // Every faction flag listed is enabled and the rolled depth is passed for three of the
            // depth arguments.
            MapInformationData informationData = new MapInformationData(mapSize, biome, subBiome,
                Faction.other | Faction.scavengers | Faction.faceless | Faction.remnants | Faction.mushrooms | Faction.chimaera | Faction.constructs, mapStartDepth,
                mapStartDepth, mapStartDepth, null, "Test", 0, objective, 3f, 1f, 0f, true, true, new List<InsightThreshold>(), -1,
                false, false, false, false, false, false, false, null, 0, false, null, -1f, false, Position2D.invalid);

            WLog.LogWarning("About to generate map " + i + " with biome: " + biome + "; sub-biome: " + subBiome + "; mapTier: " + mapTier + "; objective type: " + objective.objectiveType + "; objective id: " + objective.objectiveDataId + "; size: " + mapSize, WLog.LogLevel.fundamental);
            // Passing debug as true skips SetMainObjective; the call still saves progression data
            // and records the chosen boss encounters.
            GenerateProceduralMap(informationData, null, true);
            sw.Stop();
            
            // Each new minimum or maximum is logged as soon as it is reached.
            if (sw.ElapsedMilliseconds < shortestDuration)
            {
                shortestDuration = sw.ElapsedMilliseconds;
                WLog.LogWarning("Shortest duration is now = " + shortestDuration + "ms", WLog.LogLevel.fundamental);
            }
            
            if (sw.ElapsedMilliseconds > longestDuration)
            {
                longestDuration = sw.ElapsedMilliseconds;
                WLog.LogWarning("Longest duration is now = " + longestDuration + "ms", WLog.LogLevel.fundamental);
            }
            
            WLog.LogWarning("Generation took " + sw.ElapsedMilliseconds + "ms", WLog.LogLevel.fundamental);
            sw.Reset();
            // Waits a hundredth of a second of real time between maps so frames can run;
            // WaitForSecondsRealtime ignores Time.timeScale.
            yield return new WaitForSecondsRealtime(0.01f);
        }
    }

    /// <summary>
    /// Builds a MapObjective from a random objective data entry matching both the tier and the
    /// biome flag, with empty strings for the remaining constructor arguments.
    /// </summary>
    public MapObjective DebugGenerateRandomMapObjective(Tier mapTier, Biome biome)
    {
        return new MapObjective(_gameDataDb.GetAllMapObjectiveData().Where(x => x.tier == mapTier && (x.compatibleBiomes & biome) != 0).ToArray().GetRandom(), "", "");
    }

    #region Premade Map Generation

    /// <summary>
    /// Converts the authored MindMapData selected by mapToInstantiate into a MindMap. A negative
    /// difficulty falls back to the asset's difficulty; mapInformationData, when given, overrides
    /// the biome and the objective and enables rewards and insight values; patientAffixes add room
    /// affixes to combat-like rooms.
    /// </summary>
    public MindMap GeneratePremadeMap(int difficulty = -1, MapInformationData mapInformationData = null, Dictionary<string, Tier> patientAffixes = null)
    {
        // The field is overwritten in both cases so helpers reading it never see the data of a
        // previously generated map.
        if (mapInformationData != null)
        {
            _mapInformationData = mapInformationData;
        }
        else
        {
            _mapInformationData = null;
        }
        var database = _saveManager.GetDataFromFile<MindMapData>();
        var interactionDatabase = _saveManager.GetDataFromFile<EntityInteractionData>();
        // The MindMapData entry is looked up by mapToInstantiate, so the caller has to set that
        // field first.
        var mindMapData = database.GetData(mapToInstantiate);
        // The biome comes from the given information data if present, otherwise from the asset.
        var biomeData = _biomeSo.GetBiomeData(mapInformationData != null ? _mapInformationData.biome : mindMapData.biome);
        _roomAffixDb = _gameDataDb.GetRoomAffixes();
        if (difficulty < 0)
        {
            difficulty = mindMapData.difficulty;
        }

        var mapLayout = new List<MapRoom>();
        var mapTier = _proceduralGenSo.GetTier(difficulty);
        // Maps authored room indices to their position in mapLayout, walking floors in order.
        // Example: floor 0 holds room 5 and floor 1 holds rooms 2 and 7, giving 5→0, 2→1, 7→2.
        // Dictionary.Add throws if an authored index appears twice.
        var roomIndexEqualities = new Dictionary<int, int>();
        int j = 0;
        for (int i = 0; i < mindMapData.floorCount; i++)
        {
            foreach (var index in mindMapData.roomsPerFloor[i])
            {
                roomIndexEqualities.Add(index, j);
                j++;
            }
        }
        
        // Rebuilt for every call so patient affixes from an earlier map are not reused.
        _patientAffixData = new List<ProcGenPatientAffixData>();

        if (patientAffixes != null)
        {
            foreach (string idAffix in patientAffixes.Keys)
            {
                PatientAffixData data = _gameDataDb.GetPatientAffixInstance(idAffix);
                _patientAffixData.Add(new ProcGenPatientAffixData(data, patientAffixes[idAffix]));
            }
        }

        // Reset before the floor loop adds each floor's minimum memory count; the information
        // data's objective takes precedence over the asset's.
        if (_mapInformationData?.mapObjective != null)
        {
            _mapInformationData.mapObjective.totalMemoryCountForAnyPath = 0;
        }
        else if (mindMapData != null)
        {
            mindMapData.mapObjective.totalMemoryCountForAnyPath = 0;
        }

        for (int k = 0; k < mindMapData.floorCount; k++)
        {
            // Tracks the smallest memory count among the rooms of this floor; the sum of these
            // minimums over all floors is the memory count guaranteed whichever room the player
            // takes on each floor.
            int floorMemoryMin = 999;
            foreach (var index in mindMapData.roomsPerFloor[k])
            {
                var mindMapRoomData = mindMapData.rooms[index];
                
                // A fresh room instance is built from the authored layout id, then given the
                // authored room type.
                var mapRoom = _gameDataDb.GetRoomInstance(mindMapRoomData.layoutId);
                mapRoom.SetRoomType(mindMapRoomData.roomType);

                int difficultyScore = 0;

                var uninstantiatedClassicEntities = new List<MinimalRoomEntityData>();
                var uninstantiatedDestructibles = new List<MinimalRoomEntityData>();

                if (mapRoom.TileEffectData == null)
                {
                    mapRoom.TileEffectData = new Dictionary<string, List<Position2D>>();
                }

                // Each authored tile can carry one entity and several tile effects. Entities get
                // their tile's position and are split into destructibles and regular entities;
                // tile effects are grouped by effect id with no position listed twice.
                if (mindMapRoomData.tileData != null)
                {
                    foreach (var position2D in mindMapRoomData.tileData.Keys)
                    {
                        MinimalRoomTileData room2d = mindMapRoomData.tileData[position2D];

                        if (room2d.heldEntity != null)
                        {
                            room2d.heldEntity.position = position2D;
                            if (room2d.heldEntity.isDestructible)
                            {
                                uninstantiatedDestructibles.Add(room2d.heldEntity);
                            }
                            else
                            {
                                uninstantiatedClassicEntities.Add(room2d.heldEntity);
                            }
                        }

                        if (room2d.heldTileEffects != null)
                        {
                            foreach (var tileEffect in room2d.heldTileEffects)
                            {
                                if (!string.IsNullOrEmpty(tileEffect))
                                {
                                    if (!mapRoom.TileEffectData.ContainsKey(tileEffect))
                                    {
                                        mapRoom.TileEffectData.Add(tileEffect, new List<Position2D>());
                                    }

                                    if (!mapRoom.TileEffectData[tileEffect].Contains(position2D))
                                    {
                                        mapRoom.TileEffectData[tileEffect].Add(position2D);
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Regular entities are created here; destructibles are handled later because
                // memories among them go to a separate list.
                var entities = GetEntitiesFromEntityData(uninstantiatedClassicEntities, interactionDatabase, difficulty, _mapInformationData);

                #region Handle patient affixes

                // Entity affixes keyed by tier, used to turn enemy room affixes into passive
                // effect ids.
                var entityAffixDb = _gameDataDb.GetAllEntityAffixData();
                var mapUsablePassives = new List<RoomAffixData>();
                var mapPassives = new List<string>();
                // Authored room affixes are resolved against the global room affix data; an
                // enemyAffix points through its "affixId" value to an entity affix whose effect id
                // becomes a passive for the room's entities.
                if (mindMapRoomData.roomAffixes != null)
                {
                    foreach (MinimalRoomAffixData minimalRoomAffixData in mindMapRoomData.roomAffixes)
                    {
                        var globalAffixData = _gameDataDb.GetRoomAffixInstance(minimalRoomAffixData.id);
                        if (globalAffixData != null)
                        {
                            mapUsablePassives.Add(_gameDataDb.GetRoomAffixInstance(minimalRoomAffixData.id));
                            if (globalAffixData.affixType == RoomAffixData.RoomAffixType.enemyAffix)
                            {
                                // Affixes flagged allTiersAtT0 read their values at T0 whatever
                                // the authored tier.
                                Tier compatibleTier = globalAffixData.allTiersAtT0 ? Tier.T0 : minimalRoomAffixData.tier;
                                string entityAffixId = (string) globalAffixData.valuesPerTier[compatibleTier].Find(x => x.label == "affixId").value;
                                WLog.Log("Searched affix id = " + entityAffixId + " at tier " + compatibleTier, WLog.LogLevel.fundamental);
                                // The entity affix list is chosen by the authored tier, while the
                                // affix id was read at compatibleTier.
                                var foundAffixData = entityAffixDb[minimalRoomAffixData.tier].Find(x => x.Id == entityAffixId);
                                WLog.Log("Found affix id = " + foundAffixData?.Id, WLog.LogLevel.fundamental);
                                string passiveId = foundAffixData.allTiers ? foundAffixData.effectsPerTier[Tier.T0].effectId : foundAffixData.effectsPerTier[minimalRoomAffixData.tier].effectId;
                                mapPassives.Add(passiveId);
                            }
                        }
                    }
                }

                // Patient affixes of type allRoomsHaveAffix only apply to these combat-like room
                // types.
                if (mindMapRoomData.roomType == RoomType.COMBAT || mindMapRoomData.roomType == RoomType.HORDE_COMBAT ||
                    mindMapRoomData.roomType == RoomType.ELITE_COMBAT || mindMapRoomData.roomType == RoomType.TRAVELLER ||
                    mindMapRoomData.roomType == RoomType.ARENA || mindMapRoomData.roomType == RoomType.BOSS)
                {
                    // moddedPatientData stays null when no patient affixes were passed, which
                    // skips the block.
                    List<ProcGenPatientAffixData> moddedPatientData = patientAffixes == null ? null :  _patientAffixData.FindAll(x => x.data.affixType == PatientAffixData.PatientAffixType.allRoomsHaveAffix);
                    if (moddedPatientData != null)
                    {
                        foreach (ProcGenPatientAffixData moddedPatientAffix in moddedPatientData)
                        {
                            var compatibleTier = moddedPatientAffix.data.allTiersAtT0 ? Tier.T0 : moddedPatientAffix.tier;
                            string roomAffixId = (string) moddedPatientAffix.data.valuesPerTier[compatibleTier].Find(x => x.label == "affixId").value;
                            RoomAffixData roomAffixData = _roomAffixDb.Find(x => x.Id == roomAffixId);
                            // The patient-induced room affix is kept only if its compatible room
                            // type flags include this room's type.
                            if ((roomAffixData.compatibleRoomTypes & mindMapRoomData.roomType) != 0)
                            {
                                // The flag is written on the RoomAffixData object found in
                                // _roomAffixDb.
                                roomAffixData.patientInduced = true;
                                mapUsablePassives.Add(roomAffixData);
                                // The effect id is resolved at T0 for all-tier affixes, otherwise
                                // at the patient affix tier; empty results are skipped below.
                                string foundAffixId = roomAffixData.allTiersAtT0 ? (string)roomAffixData.GetAffixValue("affixId", Tier.T0)?.value : (string) roomAffixData.GetAffixValue("affixId", compatibleTier)?.value;
                                var entityAffixData = entityAffixDb[roomAffixData.allTiersAtT0 ? Tier.T0 : compatibleTier].Find(x => x.Id == foundAffixId);
                                string passiveId = entityAffixData.allTiers ? entityAffixData.effectsPerTier[Tier.T0].effectId : entityAffixData.effectsPerTier[compatibleTier].effectId;
                                if (!string.IsNullOrEmpty(passiveId))
                                {
                                    mapPassives.Add(passiveId);
                                }
                            }
                        }
                    }
                }

#endregion

                // Room affixes are set before the entity loop because RoomAffixData is read
                // further down for player-afflicting effects.
                mapRoom.SetRoomAffixes(mapUsablePassives);

                
                // Every regular entity receives the passives collected from room and patient
                // affixes.
                foreach (var entity in entities)
                {
                    foreach (string mapPassive in mapPassives)
                    {
                        entity.PassiveEffects.Add(mapPassive);
                    }

                    // Entities with a minimum reward count get a reward rolled from their own
                    // reward table, but only when information data was passed.
                    if (entity.MinRewardCount > 0 && mapInformationData != null)
                    {
                        var reward = GenerateSpecificEntityReward(entity, entity.MinRewardCount, mapTier, mapInformationData,
                            mapInformationData.averageRewardScore, 0 );
                        entity.SetReward(reward);
                    }

                    // Entities with an unlock condition are marked locked and made invulnerable;
                    // the invulnerable passive is not added a second time.
                    if (entity.StatusComponent.UnlockCondition != null)
                    {
                        entity.PassiveEffects.Add("Locked_passive");

                        if (!entity.PassiveEffects.Contains("Invulnerable_passive"))
                        {
                            entity.PassiveEffects.Add("Invulnerable_passive");
                        }
                    }
                }

                // playerAfflictedBy affixes become lasting room effects using their "effectId"
                // value at the map tier.
                foreach (var passivelyPlayerAfflictingAffixData in mapRoom.RoomAffixData.FindAll(x => x.affixType == RoomAffixData.RoomAffixType.playerAfflictedBy))
                {
                    string effectId = (string)passivelyPlayerAfflictingAffixData.GetAffixValue("effectId", mapTier).value;
                    mapRoom.AddRoomLastingEffect(effectId);
                }

                // Counts the memories of this room, despite the name; the floor minimum is updated
                // from it below.
                int floorMemories = 0;

                var memories = new List<TranspositionEntity>();

                // Authored destructibles whose id contains "Memory_" become memories, which
                // SetupMemory creates at an invalid position so the authored position is applied
                // right after; the rest become destructibles and join the room's entities.
                foreach (var destructible in uninstantiatedDestructibles)
                {
                    if (destructible.entityId.Contains("Memory_"))
                    {
                        ++floorMemories;
                        var memory = SetupMemory(destructible.entityId, mapTier, mapInformationData, biomeData);
                        memory.SetPosition(destructible.position);
                        memories.Add(memory);
                    }
                    else
                    {
                        entities.Add(SetupDestructible(destructible.entityId, destructible.position, mapTier, difficulty, _mapInformationData, biomeData));
                    }
                }

                if (floorMemoryMin > floorMemories)
                {
                    floorMemoryMin = floorMemories;
                }
                
                // Reinforcements are authored separately and converted with the same power level
                // and interaction rules.
                var reinforcements = GetEntitiesFromEntityData(mindMapRoomData.reinforcementEntities, interactionDatabase, difficulty, _mapInformationData);

                // The SetReinforcements arguments depend on the room type; types not listed here
                // get no reinforcement call.
                switch (mindMapRoomData.roomType)
                {
                    case RoomType.STORY or RoomType.FINAL:
                        break;
                    case RoomType.ELITE_COMBAT:
                        mapRoom.SetReinforcements(reinforcements, 2, 2);
                        break;
                    case RoomType.HORDE_COMBAT:
                        mapRoom.SetReinforcements(reinforcements, 2, -1);
                        break;
                    case RoomType.COMBAT or RoomType.BOSS:
                        mapRoom.SetReinforcements(reinforcements, 2, 1);
                        break;
                }

                // The room difficulty score is the sum of the difficulty values of its entities,
                // including the destructibles added above, plus its reinforcements.
                foreach (var entity in entities)
                {
                    difficultyScore += entity.DifficultyValue;
                }

                foreach (var reinforcement in reinforcements)
                {
                    difficultyScore += reinforcement.DifficultyValue;
                }

                mapRoom.SetEntities(entities);
                mapRoom.SetMemories(memories);

                // The incoming exit is a random exit flag.
                mapRoom.SetIncomingExit(CollectionsUtility.GetRandomEnumFlagsValue<MapRoom.Exits>());

                var exits = 0;

                // Authored exit keys are MapRoom.Exits flag values and the stored values are
                // authored room indices, translated to layout indices; the keys are OR-ed into one
                // mask for SetRoomExits.
                foreach (int exit in mindMapRoomData.exits.Keys)
                {
                    var exitsIndex = mindMapRoomData.exits[exit];
                    mapRoom.OutgoingExits.Add((MapRoom.Exits)exit, roomIndexEqualities[exitsIndex]);
                    exits = exits | exit;
                }

                if (mindMapRoomData.forbiddenTileRaisingPositions != null)
                {
                    mapRoom.SetForbiddenTileRaisingPositions(mindMapRoomData.forbiddenTileRaisingPositions);
                }

                mapRoom.DifficultyScore = difficultyScore;
                mapRoom.SetRoomExits((MapRoom.Exits)exits);
                mapRoom.SetFloor(k);
                // The index is the room's position in mapLayout, which matches roomIndexEqualities
                // because both walk the floors in the same order.
                mapRoom.SetIndex(mapLayout.Count);
                mapRoom.SetOriginalIntId(index);
                mapRoom.SetNeuralPulseOverride(mindMapRoomData.neuralPulseOverrideIds);
                // Insight is min(3, floorCount - 2); for example 4 floors give 2 and 6 floors give
                // 3. Rooms keep their default insight when there is no information data or prowess
                // and patient state are hidden or disabled.
                if (_mapInformationData != null && !_mapInformationData.hideProwess && !_mapInformationData.disablePatientState)
                {
                    mapRoom.InsightValue = Mathf.Min(3, mindMapData.floorCount - 2);
                }
                mapLayout.Add(mapRoom);
            }

            // Adds this floor's minimum memory count to the objective's total, preferring the
            // information data's objective as above.
            if (_mapInformationData?.mapObjective != null)
            {
                mapInformationData.mapObjective.totalMemoryCountForAnyPath += floorMemoryMin;
            }
            else if (mindMapData != null)
            {
                mindMapData.mapObjective.totalMemoryCountForAnyPath += floorMemoryMin;
            }
        }

        // The main objective is taken from the information data if present, otherwise from the
        // asset; a corruption level above zero sets the second flag.
        _objectiveManager.SetMainObjective(_mapInformationData?.mapObjective ?? mindMapData.mapObjective, mindMapData.corruptionLevel > 0);

        // Floors are numbered from 0 here, so the last floor index is floorCount - 1.
        return new MindMap(mapLayout, 0, mindMapData.floorCount - 1, mapTier, _mapInformationData?.biome ?? mindMapData.biome, mindMapData.corruptionLevel);
    }

    /// <summary>
    /// takes a list of MinimalRoomEntityData (assigned to any map in a minimap) and returns an actual list of TranspositionEntities
    /// </summary>
    /// <param name="entityDataList"></param>
    /// <param name="interactionDatabase"></param>
    /// <returns></returns>
    private List<TranspositionEntity> GetEntitiesFromEntityData(List<MinimalRoomEntityData> entityDataList,
        Database<EntityInteractionData> interactionDatabase, int difficulty, MapInformationData mapInformationData)
    {
        // The returned list has one entity per input entry, in the same order.
        var entities = new List<TranspositionEntity>();
        foreach (var entityData in entityDataList)
        {
            TranspositionEntity entity = null;
            
            // The isActor flag decides which database factory creates the instance.
            if (entityData.isActor)
            {
                entity = _gameDataDb.GetActorInstance(entityData.entityId);
            }
            else
            {
                entity = _gameDataDb.GetEntityInstance(entityData.entityId);
            }

            // Unlock conditions are applied only to entities that also have an interaction id.
            if (!string.IsNullOrEmpty(entityData.interactionData))
            {
                EntityInteractionData interactionData = _gameDataDb.GetEntityInteractionInstance(entityData.interactionData);
                entity.SetNewInteraction(new EntityInteractionComponent(interactionData, _gameDataDb));
                if (!string.IsNullOrEmpty(entityData.unlockConditionId))
                {
                    entity.StatusComponent.SetUnlockCondition(new UnlockCondition(_gameDataDb.GetUnlockConditionData(entityData.unlockConditionId)));
                }

                // REWARD interactions get their items rolled now at NORMAL quality.
                if (interactionData.type == InteractionType.REWARD)
                {
                    var reward = GenerateRandomInteractionReward(interactionData.reward, mapInformationData, Quality.NORMAL);
                    entity.Interaction.SetReward(reward);
                }
            }
            else
            {
                // Entities without interaction data still get an empty interaction component, so
                // Interaction is not null at the next step.
                entity.SetNewInteraction(new EntityInteractionComponent());
            }
            
            // Links the interaction back to its owner entity.
            entity.Interaction.SetEntity(entity);

            entity.SetPosition(entityData.position);
            entity.SetQuality(entityData.quality);
            
            // The tier comes from the difficulty argument. The third argument is true only when
            // information data exists and has applyTierPowerLevel turned off.
            _proceduralGenSo.ApplyPowerLevelToEntity(entity, _proceduralGenSo.GetTier(difficulty), _mapInformationData?.applyTierPowerLevel == false, _gameState, _mapInformationData?.neuralActivityEnhanceLevel ?? 0);
            
            entities.Add(entity);
        }

        return entities;
    }

    #endregion

    #region Map generation

    /// <summary>
    /// Builds a procedural MindMap: floor 0 holds the start room and floors 1 to floorCount hold
    /// combat or boss rooms, each floor linked to the next by exits. Pass debug as true to skip
    /// registering the main objective.
    /// </summary>
    public MindMap GenerateProceduralMap(MapInformationData informationData, Dictionary<string, Tier> patientAffixes = null, bool debug = false)
    {
        _mapInformationData = informationData;

        // The neural enhance bonus rarity is added into the passed information data itself, so
        // later reward rolls for this map read the raised value.
        if ((_mapInformationData?.neuralActivityEnhanceLevel ?? 0) > 0)
        {
            var enhanceParams = _proceduralGenSo.GetNeuralEnhanceParams(_mapInformationData.neuralActivityEnhanceLevel);
            _mapInformationData.bonusItemRarity += enhanceParams.bonusRarity;
        }

        // The map tier and the generation status both come from the average difficulty score.
        var mapTier = _proceduralGenSo.GetTier(_mapInformationData.averageDifficultyScore);
        _mapGenerationStatus = new MapGenerationStatus(_mapInformationData.averageDifficultyScore);

        _patientAffixData = new List<ProcGenPatientAffixData>();

        if (patientAffixes != null)
        {
            foreach (string idAffix in patientAffixes.Keys)
            {
                PatientAffixData data = _gameDataDb.GetPatientAffixInstance(idAffix);
                _patientAffixData.Add(new ProcGenPatientAffixData(data, patientAffixes[idAffix]));
            }
        }
        
        // The floor count depends on the objective type and the player's added max instability.
        var floorCount = DetermineFloorCount(informationData.mapObjective);
        
        WLog.Log("Map floor count for objective type " + informationData.mapObjective.objectiveType + " = " + floorCount, WLog.LogLevel.fundamental);

        // For these objectives the memory target follows the floor count: with 5 floors,
        // ZeroInstability needs 4 and PreserveMemories needs 8.
        switch (_mapInformationData.mapObjective.objectiveType)
        {
            case TranspositionObjective.ObjectiveType.ZeroInstability:
                _mapInformationData.mapObjective.totalMemoryCountForAnyPath = floorCount - 1;
                break;
            case TranspositionObjective.ObjectiveType.PreserveMemories:
                _mapInformationData.mapObjective.totalMemoryCountForAnyPath = (floorCount - 1) * 2;
                break;
        }

        var biomeData = _biomeSo.GetBiomeData(_mapInformationData.biome);

        // These caches must be filled before the room loop, because the room helpers read them
        // through fields or arguments.
        _roomsPerType = ReturnRoomsPerType(informationData.biome, informationData.subBiomes);
        _monsterGroups = ReturnGroupsPerTier(informationData.biome, informationData.subBiomes, EntityGroupData.GroupType.MONSTERS);
        // XOR keeps the biome's compatible sub-biomes that were not selected: compatible A|B|C
        // with A selected gives B|C.
        _otherSubBiomeMonsterGroups = ReturnGroupsPerTier(informationData.biome, biomeData.compatibleSubBiomes ^ informationData.subBiomes, EntityGroupData.GroupType.MONSTERS);
        _buffGroups = ReturnGroupsPerTier(informationData.biome, informationData.subBiomes, EntityGroupData.GroupType.BUFF);
        _rewardGroups = ReturnGroupsPerTier(informationData.biome, informationData.subBiomes, EntityGroupData.GroupType.REWARDS);
        _buffInteractions = ReturnInteractionsPerTier(InteractionType.EFFECT);
        _rewardInteractions = ReturnInteractionsPerTier(InteractionType.REWARD);
        // Only the current map tier's entity affixes are kept.
        _entityAffixDb = _gameDataDb.GetAllEntityAffixData()[mapTier];
        _roomAffixDb = _gameDataDb.GetRoomAffixes();
        // Unlock conditions must have a minimum tier at or below the map tier and share a flag
        // with the biome.
        _compatibleUnlockConditions = _gameDataDb.GetUnlockConditions().Where(x => x.minTier <= mapTier && (x.compatibleBiomes & _mapInformationData.biome) != 0).ToList();
        _exploreRoomEvents = ReturnExploreRoomEvents(mapTier, informationData.biome);

        // Chance for a combat room to get a secondary objective chest: 0.8 without an initialized
        // game state or unlock data, otherwise the tier range's value once "Room secondary
        // objectives" is completed, else 0.
        float earlyPlayerGearFactor = _gameState.isInitialized && _gameState.progressionState.progressionUnlocks != null
            ? _gameState.progressionState.progressionUnlocks.HasCompleted("Room secondary objectives") 
                ? _proceduralGenSo.tierRanges[(int)mapTier / 2].changeToGetSecondaryObjectives : 0f : 0.8f;

        var floorInformation = new List<MapRoom>();
        // The start room uses a START layout on floor 0, has no entities, memories or explore
        // events, and only gets non-combat destructibles.
        MapRoom startRoom = DetermineRoomLayout(_roomsPerType[RoomType.START], 0, 0, RoomType.START, _mapGenerationStatus);
        var startRoomMemories = new List<TranspositionEntity>();
        startRoom.SetMemories(startRoomMemories);
        startRoom.SetEntities(new List<TranspositionEntity>());
        startRoom.SetRoomType(RoomType.START);
        startRoom.SetRoomDepth(0);
        startRoom.SetExploreRoomEvents(new List<ExploreRoomEvent>());
        GenerateDestructiblesAndInteractibles(startRoom, mapTier, _mapInformationData, MapRoom.CombatType.NON_COMBAT, biomeData);
        startRoom.SetFloor(0);
        floorInformation.Add(startRoom);
        var previousFloorInformation = new List<MapRoom>()
        {
            startRoom
        };

        // Floors start at 1 because the start room already fills floor 0.
        for (int i = 1; i <= floorCount; i++)
        {
            // The room count is the floor number plus one, capped at 4: floor 1 has 2 rooms, floor
            // 2 has 3 and floor 3 and later have 4.
            int numberOfRooms = Mathf.Clamp(i + 1, 1, 4); // Manage number of floors dynamically: from min 1 to max 4
            var currentFloorInformation = new List<MapRoom>();

            for (int j = 0; j < numberOfRooms; j++)
            {
                RoomType roomType = RoomType.COMBAT;
                Quality roomQuality = Quality.NORMAL;
                // On floors 1 and later the depth equals the room's position j within the floor.
                int roomDepth = DetermineRoomDepth(j, i);
                // Depth 0 rooms get no explore events; others roll a main event, depth generic
                // events and maybe a bonus event.
                var exploreRoomEvents = roomDepth > 0 ? RollExploreRoomEvents(mapTier, _mapInformationData.biome,
                    roomDepth, i, _mapInformationData?.neuralActivityEnhanceLevel ?? 0, _mapGenerationStatus, _exploreRoomEvents) : new List<ExploreRoomEvent>();

                MapRoom floorSegment = null;
                // determine room type
                List<RoomAffixData> mapUsablePassives = null;

                // Under a KillBossEntity objective, the first room of every floor becomes a boss
                // room.
                if (_mapInformationData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillBossEntity
                    && j == 0)
                {
                    roomType = RoomType.BOSS;
                    WLog.Log("About to find boss room type layout", WLog.LogLevel.verbose);
                    // DetermineTargetEncounter also records the chosen boss in the progression
                    // state.
                    var bossEncounter =
                        DetermineTargetEncounter(_mapInformationData, _monsterGroups, _patientAffixData);
                    // A boss actor with a dedicated room id uses that layout; otherwise the layout
                    // needs one fewer spawn point than the group size, because
                    // SetRoomEntitiesFromGroup puts the boss target on BossSpawnPoint when the
                    // layout defines one.
                    string roomLayoutId = _gameDataDb.GetActorInstance(bossEncounter.TargetId).DedicatedRoomId;
                    if (string.IsNullOrEmpty(roomLayoutId))
                    {
                        floorSegment = DetermineRoomLayout(_roomsPerType[roomType], bossEncounter.numberOfEntities - 1,
                            i, roomType, _mapGenerationStatus);
                    }
                    else
                    {
                        WLog.Log("Dedicated boss room = " + roomLayoutId, WLog.LogLevel.verbose);
                        floorSegment = _gameDataDb.GetRoomInstance(roomLayoutId);
                    }

                    // Room affixes are set before SetRoomPassiveEffects, which reads
                    // RoomAffixData.
                    mapUsablePassives = GenerateRoomAffixes(exploreRoomEvents, roomType, _roomAffixDb, _patientAffixData);

                    floorSegment.SetRoomType(roomType);
                    floorSegment.SetRoomQuality(roomQuality);
                    floorSegment.SetExploreRoomEvents(exploreRoomEvents);
                    floorSegment.SetRoomAffixes(mapUsablePassives);
                    floorSegment.SetRoomDepth(roomDepth);
                    SetRoomPassiveEffects(floorSegment, mapTier, _entityAffixDb);
                    // isBossGroup lets boss entities be placed past the spawn point count and
                    // skips the elite marking.
                    var entitiesInRoom = SetRoomEntitiesFromGroup(_mapInformationData, new List<EntityGroupData> { bossEncounter },
                        floorSegment, _mapInformationData.averageDifficultyScore, _mapInformationData.averageRewardScore, mapTier, true, _entityAffixDb, _patientAffixData, _monsterGroups, biomeData);
                    floorSegment.SetEntities(entitiesInRoom);
                    floorSegment.SetEntityGroupId(bossEncounter.Id);
                }
                else if (
                    _mapInformationData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType
                        .TransposeIntoSlumber
                    && j == 0)
                {
                    // TransposeIntoSlumber builds its first room on each floor the same way as the
                    // boss objective.
                    roomType = RoomType.BOSS;
                    var bossEncounter =
                        DetermineTargetEncounter(_mapInformationData, _monsterGroups, _patientAffixData);
                    string roomLayoutId = _gameDataDb.GetActorInstance(bossEncounter.TargetId).DedicatedRoomId;
                    if (string.IsNullOrEmpty(roomLayoutId))
                    {
                        floorSegment = DetermineRoomLayout(_roomsPerType[roomType], bossEncounter.numberOfEntities - 1,
                            i, roomType, _mapGenerationStatus);
                    }
                    else
                    {
                        floorSegment = _gameDataDb.GetRoomInstance(roomLayoutId);
                    }

                    mapUsablePassives = GenerateRoomAffixes(exploreRoomEvents, roomType, _roomAffixDb, _patientAffixData);

                    floorSegment.SetRoomType(roomType);
                    floorSegment.SetRoomQuality(roomQuality);
                    floorSegment.SetExploreRoomEvents(exploreRoomEvents);
                    floorSegment.SetRoomAffixes(mapUsablePassives);
                    floorSegment.SetRoomDepth(roomDepth);
                    SetRoomPassiveEffects(floorSegment, mapTier, _entityAffixDb);
                    var entitiesInRoom = SetRoomEntitiesFromGroup(_mapInformationData, new List<EntityGroupData> { bossEncounter },
                        floorSegment, _mapInformationData.averageDifficultyScore, _mapInformationData.averageRewardScore, mapTier, true, _entityAffixDb, _patientAffixData, _monsterGroups, biomeData);
                    floorSegment.SetEntities(entitiesInRoom);
                    floorSegment.SetEntityGroupId(bossEncounter.Id);
                }
                else
                {
                    // Regular combat rooms accept any layout of the COMBAT type, since the minimum
                    // slot count is 0.
                    floorSegment = DetermineRoomLayout(_roomsPerType[roomType], 0, i, roomType, _mapGenerationStatus);
                    mapUsablePassives = GenerateRoomAffixes(exploreRoomEvents, roomType, _roomAffixDb, _patientAffixData);
                    floorSegment.SetRoomType(roomType);
                    floorSegment.SetRoomQuality(roomQuality);
                    floorSegment.SetExploreRoomEvents(exploreRoomEvents);
                    floorSegment.SetRoomAffixes(mapUsablePassives);
                    floorSegment.SetRoomDepth(roomDepth);
                    SetRoomPassiveEffects(floorSegment, mapTier, _entityAffixDb);
                }

                // we determine memories first because they're dependent on those affixes.
                var exploreChestOrMimicsEvent = exploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.AddChestsOrMimics);
                // Rooms with a chests-or-mimics event get no memories.
                List<string> memoryIds = exploreChestOrMimicsEvent == null ? GenerateMemories(floorSegment, mapTier, roomType, _mapInformationData) : new();
                List<TranspositionEntity> memoriesInRoom = exploreChestOrMimicsEvent == null ? SetupMemories(memoryIds, mapTier, _mapInformationData, biomeData) : new();
                
                // Memories are set before the encounter is built so SetRoomEntitiesFromGroup and
                // the secondary objective code see them.
                floorSegment.SetMemories(memoriesInRoom);
                // ok now aside memories
                if (roomType == RoomType.COMBAT)
                {

                    // A containsMonsterFamilies affix narrows the allowed factions and writes the
                    // chosen families into the affix description.
                    var populationFamilies = HandleFamilyConstraintAffix(_mapInformationData.factionCompatibility, floorSegment, mapTier);
                    // The encounter group is a clone, so the events below can append entities to
                    // it without touching the database group.
                    var entityGroup = DetermineCombatRoomEncounter(mapTier, roomDepth, i, _mapInformationData,
                        _mapGenerationStatus, _monsterGroups, _otherSubBiomeMonsterGroups, _rewardInteractions, populationFamilies, exploreRoomEvents, _patientAffixData);
                    floorSegment.SetEntityGroupId(entityGroup.Id);
                    // Special encounter events append actors to the group, so this must run before
                    // SetRoomEntitiesFromGroup creates the entities.
                    var specialEncounters = exploreRoomEvents.Where(x => x.subType == ExploreRoomEvent.EventSubtype.AddSpecialEncounter).ToList();

                    if (!specialEncounters.NullOrEmpty())
                    {
                        ExploreRoomEventAddSpecialEncounter(floorSegment, entityGroup, specialEncounters, mapTier, biomeData);
                    }

                    // Dictionary.Add throws if two quality entity events carry the same quality
                    // value.
                    var additionQualityEntities = new Dictionary<Quality, int>();
                    var additionalQualityEntityEvents = exploreRoomEvents.FindAll(x => x.subType == ExploreRoomEvent.EventSubtype.AddQualityEntity);
                    if (!additionalQualityEntityEvents.NullOrEmpty())
                    {
                        foreach (ExploreRoomEvent qualityEntityEvent in additionalQualityEntityEvents)
                        {
                            additionQualityEntities.Add((Quality)qualityEntityEvent.intParam, 1);
                        }    
                    }

                    // setMemories true allows memory warden indices; the quality dictionary queues
                    // boosted actors for this room.
                    List<TranspositionEntity> entitiesInRoom = SetRoomEntitiesFromGroup(_mapInformationData, new List<EntityGroupData> { entityGroup },
                        floorSegment, _mapInformationData.averageDifficultyScore, _mapInformationData.averageRewardScore, mapTier, false, _entityAffixDb, _patientAffixData, _monsterGroups, biomeData, true, null, additionQualityEntities);

                    // Mimic-tagged entities after the first one are disguised: the second always,
                    // later ones with mimicChance, using the mimic id matching the map tier and T0
                    // for unknown tiers.
                    if (exploreChestOrMimicsEvent != null)
                    {
                        var mimicPool = entitiesInRoom.Where(x => (x.Tags & TranspositionEntity.EntityTags.mimic) != 0).ToList();
                        for (var m = 1; m < mimicPool.Count; m++)
                        {
                            if (m == 1 || UnityEngine.Random.value <= _proceduralGenSo.mimicChance)
                            {
                                var mimic = mimicPool[m];
                                switch (mapTier)
                                {
                                    case Tier.T0:
                                        mimic.StatusComponent.MimickedEntity = "Mimic_T0";
                                        break;
                                    case Tier.T1:
                                        mimic.StatusComponent.MimickedEntity = "Mimic_T1";
                                        break;
                                    case Tier.T2:
                                        mimic.StatusComponent.MimickedEntity = "Mimic_T2";
                                        break;
                                    case Tier.T3:
                                        mimic.StatusComponent.MimickedEntity = "Mimic_T3";
                                        break;
                                    case Tier.T4:
                                        mimic.StatusComponent.MimickedEntity = "Mimic_T4";
                                        break;
                                    default:
                                        mimic.StatusComponent.MimickedEntity = "Mimic_T0";
                                        break;
                                }
                            }
                        }
                    }

                    string logStr = "Actual entities after setup: ";

                    foreach (var entity in entitiesInRoom)
                    {
                        logStr += entity.Id + ",";
                    }

                    logStr = logStr.Remove(logStr.Length - 1); // remove last comma

                    WLog.Log(logStr, WLog.LogLevel.fundamental);
                    
                    // Handle starting synapses debuffs here rather than away from the map gen manager because we need to have the room info for menaces
                    HandleSpecialPatientAffixes(patientAffixes, floorSegment);

                    // The secondary objective roll is skipped when the room already has an
                    // AddSecondaryObjectives event, handled later by GenerateExtraRoomContent, or
                    // a chests-or-mimics event.
                    if (UnityEngine.Random.value <= earlyPlayerGearFactor)
                    {
                        var secondaryObjectiveExploreRoomEvents = exploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.AddSecondaryObjectives);
                        if (secondaryObjectiveExploreRoomEvents == null && exploreChestOrMimicsEvent == null)
                        {
                            var secondaryObjectivechestEntity = SetupRoomSecondaryObjective(floorSegment, mapTier, _compatibleUnlockConditions, _mapInformationData, _rewardInteractions, biomeData, _entityAffixDb, _patientAffixData, new List<string>());
                            if (secondaryObjectivechestEntity != null)
                            {
                                floorSegment.AddSecondaryObjectiveChestEntity(secondaryObjectivechestEntity);    
                            }
                        }
                    }

                    // Entities are set after the secondary objective chest has been created.
                    floorSegment.SetEntities(entitiesInRoom);

                    // Post-combat entities are the locked quality chests from an AddQualityEntity
                    // event.
                    var postCombatEntities = DeterminePostCombatEntities(mapTier, floorSegment, _mapInformationData, _rewardInteractions, biomeData);
                    floorSegment.SetPostCombatEntities(postCombatEntities);

                    // The room score starts from the group's difficulty and is multiplied by each
                    // affix's multiplier with truncation: 40 × 1.5 = 60, then × 1.2 = 72.
                    floorSegment.DifficultyScore = entityGroup.difficultyValue;

                    foreach (RoomAffixData roomAffix in mapUsablePassives)
                    {
                        floorSegment.DifficultyScore = (int)(floorSegment.DifficultyScore * roomAffix.difficultyMultiplier);
                    }
                }

                // The incoming exit is random; the route loop below picks outgoing exits different
                // from it.
                floorSegment.SetIncomingExit(CollectionsUtility.GetRandomEnumFlagsValue<MapRoom.Exits>());
                floorSegment.SetFloor(i);
                floorSegment.SetIndex(floorInformation.Count);
                floorSegment.InsightValue = 0;
                // Insight equals the room's position in the floor, from 0 to 3.
                switch (j)
                {
                    case 1:
                        floorSegment.InsightValue = 1;
                        break;
                    case 2:
                        floorSegment.InsightValue = 2;
                        break;
                    case 3:
                        floorSegment.InsightValue = 3;
                        break;
                }

                // Destructibles come last so affix-driven extras can avoid the positions of
                // entities already in the room; non-combat rooms stop after regular destructibles.
                GenerateDestructiblesAndInteractibles(floorSegment, mapTier, _mapInformationData, floorSegment.RoomCombatType, biomeData);
                currentFloorInformation.Add(floorSegment);
                floorInformation.Add(floorSegment);
            }


            // Links every room of the previous floor to rooms of this floor. The first and fourth
            // previous rooms get 2 routes, others 3. With 4 rooms on both floors: room 0 → 0,1;
            // room 1 → 0,1,2; room 2 → 0,2,3; room 3 → 0,3.
            for (int p = 0; p < previousFloorInformation.Count; p++)
            {
                int routesToGenerate = 3;
                if (p == 0 || p == 3)
                {
                    routesToGenerate = 2;
                }

                MapRoom previousRoom = previousFloorInformation[p];
                for (int q = 0; q < routesToGenerate; q++)
                {
                    MapRoom.Exits exits = CollectionsUtility.GetRandomEnumFlagsValue<MapRoom.Exits>();
                    // Dictionary keys cannot repeat, so the exit flag is doubled until it is
                    // unused and not the incoming exit, wrapping to RIGHT_EXIT after 16.
                    while (previousRoom.OutgoingExits.ContainsKey(exits) || previousRoom.IncomingExit == exits)
                    {
                        if (exits < (MapRoom.Exits)16)
                        {
                            exits = (MapRoom.Exits)((int)exits * 2);
                        }
                        else
                        {
                            exits = MapRoom.Exits.RIGHT_EXIT;
                        }
                    }

                    // Maps the route number to a room of this floor; see the example above.
                    int givenRoom = q;
                    if (p == 2 && q > 0)
                    {
                        givenRoom++;
                    }
                    else if (p == 3 && q > 0)
                    {
                        givenRoom = 3;
                    }
                    
                    // The stored value is the target room's global index in floorInformation, not
                    // its position within the floor.
                    previousRoom.OutgoingExits.Add(exits, currentFloorInformation[givenRoom].Index);
                }

                // The room's exit mask is rebuilt from all its outgoing exit keys.
                var allExits = (MapRoom.Exits)0;
                foreach (MapRoom.Exits e in previousRoom.OutgoingExits.Keys)
                {
                    allExits |= e;
                }

                previousRoom.SetRoomExits(allExits);
            }

            // The rooms of this floor become the sources for the next floor's routes.
            previousFloorInformation = currentFloorInformation;
        }

        // Debug generation leaves the objective manager untouched.
        if (!debug)
        {
            _objectiveManager.SetMainObjective(_mapInformationData.mapObjective, _mapInformationData.corruptionLevel > 0);
        }
        

        // Runs for debug maps too, after the boss encounters have been recorded during generation.
        _gameState.SaveProgressionData(false);

        // The last floor index is floorCount because floor 0 holds the start room.
        return new MindMap(floorInformation, 0, floorCount, mapTier, informationData.biome, informationData.corruptionLevel);
    }

    #region Setup

    /// <summary>
    /// Return a dictionary with a list of valid rooms per room type.
    /// </summary>
    /// <param name="biome">The procedural generation's current biome</param>
    /// <param name="subBiomes">The procedural generation's current sub-biomes</param>
    /// <returns></returns>
    private Dictionary<RoomType, List<SimplifiedRoom>> ReturnRoomsPerType(Biome biome, SubBiome subBiomes)
    {
        var roomTypes = CollectionsUtility.GetValues<RoomType>();
        var dictionary = new Dictionary<RoomType, List<SimplifiedRoom>>();
        // A room is kept when it shares a flag with the biome and supports every selected
        // sub-biome flag.
        var rooms = _gameDataDb.GetRooms().Where(x => (x.CompatibleBiomes & biome) != 0 && (subBiomes & x.CompatibleSubBiomes) == subBiomes).ToArray();

        foreach (var type in roomTypes)
        {
            if (!dictionary.ContainsKey(type))
            {
                dictionary.Add(type, new List<SimplifiedRoom>());
            }

            foreach (var room in rooms)
            {
                // CompatibleRoomTypes is a flag mask, so one layout can appear under several room
                // types.
                if ((room.CompatibleRoomTypes & type) != 0)
                {
                    dictionary[type].Add(new SimplifiedRoom(room.LayoutId, room.MonsterSpawnPoints.Length));
                }
            }
        }


        return dictionary;
    }
    
    /// <summary>
    /// Return a dictionary with a list of valid groups per tier sorted by difficulty.
    /// </summary>
    /// <param name="biome">The procedural generation's current biome</param>
    /// <param name="subBiomes">The procedural generation's current sub-biomes</param>
    /// <param name="type">The type of group to return</param>
    /// <returns></returns>
    private Dictionary<Tier, List<EntityGroupData>> ReturnGroupsPerTier(Biome biome, SubBiome subBiomes, EntityGroupData.GroupType type)
    {
        var tiers = CollectionsUtility.GetValues<Tier>();
        var dictionary = new Dictionary<Tier, List<EntityGroupData>>();
        // Keeps groups of the requested type that share a flag with the biome and whose sub-biomes
        // match the given set.
        var groups = _gameDataDb.GetEntityGroups().Where(x => (x.compatibleBiomes & biome) != 0 && Mitevel.Utility.GridUtility.Matches(x.compatibleSubBiomes, subBiomes) && x.groupType == type).ToArray();

        foreach (var tierIndex in tiers)
        {
            if (!dictionary.ContainsKey(tierIndex))
            {
                dictionary.Add(tierIndex, new List<EntityGroupData>());
            }
            
            foreach (var group in groups)
            {
                if (group.tier == tierIndex)
                {
                    dictionary[tierIndex].Add(group);
                }
            }
        }

        // Every tier gets a key, possibly with an empty list, and each list is sorted by ascending
        // difficulty value.
        for (var c = 0; c < tiers.Length; c++)
        {
            dictionary[tiers[c]] = dictionary[tiers[c]].OrderBy(x => x.difficultyValue).ToList();
        }

        return dictionary;
    }

    /// <summary>
    /// Groups interactions of one type by their tier; a tier is added only when an interaction of
    /// that type exists for it.
    /// </summary>
    private Dictionary<Tier, List<EntityInteractionData>> ReturnInteractionsPerTier(InteractionType type)
    {
        var dictionary = new Dictionary<Tier, List<EntityInteractionData>>();
        var interactions = _gameDataDb.GetEntityInteractions();

        foreach (EntityInteractionData entityInteractionData in interactions)
        {
            if (entityInteractionData.type == type)
            {
                // The key is created the first time an interaction of that tier shows up.
                if (!dictionary.ContainsKey(entityInteractionData.tier))
                {
                    dictionary.Add(entityInteractionData.tier, new List<EntityInteractionData>());
                }

                dictionary[entityInteractionData.tier].Add(entityInteractionData);
            }
        }

        return dictionary;
    }

    private Dictionary<ExploreRoomEvent.EventType, List<ExploreRoomEvent>> ReturnExploreRoomEvents(Tier tier, Biome biome)
    {
        var dictionary = new Dictionary<ExploreRoomEvent.EventType, List<ExploreRoomEvent>>();
        dictionary.Add(ExploreRoomEvent.EventType.Main, new List<ExploreRoomEvent>());
        dictionary.Add(ExploreRoomEvent.EventType.Generic, new List<ExploreRoomEvent>());
        dictionary.Add(ExploreRoomEvent.EventType.Bonus, new List<ExploreRoomEvent>());
        // Events must share a flag with the biome and have a minimum tier at or below the map
        // tier; events of a type other than the three keys are dropped.
        ExploreRoomEvent[] exploreRoomEvents = _gameDataDb.GetExploreRoomEvents().Where(x => (x.compatibleBiomes & biome) != 0 && (x.minTier <= tier)).ToArray();
        foreach (ExploreRoomEvent.EventType t in dictionary.Keys)
        {
            foreach (ExploreRoomEvent exploreRoomEvent in exploreRoomEvents)
            {
                if (exploreRoomEvent.type == t)
                {
                    dictionary[t].Add(exploreRoomEvent);
                }
            }
        }

        return dictionary;
    }
    #endregion

    #region Floor

    /// <summary>
    /// Determine floor count. It's currently determined using the objective type as follows:
    /// -Kill a Boss Entity: 4 floors.
    /// -Kill Entities: [the Target entity count] + 3.
    /// -Prevent Memories from getting destroyed: [the memory count] + 3.
    /// </summary>
    /// <param name="mapObjective"></param>
    /// <returns></returns>
    private int DetermineFloorCount(MapObjective mapObjective)
    {
        var floorCount = 0;
        switch (mapObjective.objectiveType)
        {
            case TranspositionObjective.ObjectiveType.KillBossEntity:
                // The player's added max instability adds floors in every case; for example
                // KillEntities with a target count of 2 and 1 added instability gives 2 + 3 + 1 =
                // 6 floors.
                floorCount = 4 + PlayerEntityAccessor.Instance.GetAddedMaxInstability();
                break;
            case TranspositionObjective.ObjectiveType.KillEntities:
                KeyValuePair<string, int> targetEntity = mapObjective.targetEntities.FirstOrDefault();
                floorCount = targetEntity.Value + 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability();
                break;
            case TranspositionObjective.ObjectiveType.PreserveMemories:
                KeyValuePair<string, int> memories = mapObjective.targetEntities.FirstOrDefault();
                floorCount = memories.Value + 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability();
                break;
            case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                floorCount = 4 + PlayerEntityAccessor.Instance.GetAddedMaxInstability();
                break;
            default:
                WLog.LogError("MapGenerationManager.DetermineFloorCount() unknown TranspositionObjective.ObjectiveType " + mapObjective.objectiveType, WLog.LogLevel.fundamental);
                break;
        }

        return floorCount;
    }
    /// <summary>
    /// A recursive method to build a map tree in a DFS-like pattern.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="mapLayoutDataOld"></param>
    /// <param name="parent"></param>
    /// <param name="exploredNodes"></param>
    /// <returns></returns>
    private Node ConvertMapLayoutNode(Position2D position, MapLayoutDataOld mapLayoutDataOld, Node parent, List<Position2D> exploredNodes)
    {
        var newNodeChildren = new List<Node>();
        MapLayoutNode currentNode = mapLayoutDataOld.nodes[position.x, position.y];
        var newNode = new Node();
        // The position is marked explored before recursing so links pointing back to it are not
        // followed again.
        exploredNodes.Add(position);
        newNode.parent = parent;
        // distanceToTarget counts the steps from the root node, which starts at 0.
        newNode.distanceToTarget = parent == null ? 0 : parent.distanceToTarget + 1;
        newNode.position = position;

        if ((currentNode.links & MapRoom.Exits.RIGHT_EXIT) != 0)
        {
            var newPosition = new Position2D(position.x + 1, position.y);
            // A neighbour becomes a child only if it is not the parent and has not been explored,
            // which keeps the result a tree even when the grid links form loops.
            if (parent == null || (newPosition != parent.position))
            {
                if (!exploredNodes.Contains(newPosition))
                {
                    newNodeChildren.Add(ConvertMapLayoutNode(newPosition, mapLayoutDataOld, newNode, exploredNodes));
                }
            }
        }

        if ((currentNode.links & MapRoom.Exits.TOP_EXIT) != 0)
        {
            var newPosition = new Position2D(position.x, position.y + 1);
            if (parent == null || (newPosition != parent.position))
            {
                if (!exploredNodes.Contains(newPosition))
                {
                    newNodeChildren.Add(ConvertMapLayoutNode(newPosition, mapLayoutDataOld, newNode, exploredNodes));
                }
            }
        }

        if ((currentNode.links & MapRoom.Exits.LEFT_EXIT) != 0)
        {
            var newPosition = new Position2D(position.x - 1, position.y);
            if (parent == null || (newPosition != parent.position))
            {
                if (!exploredNodes.Contains(newPosition))
                {
                    newNodeChildren.Add(ConvertMapLayoutNode(newPosition, mapLayoutDataOld, newNode, exploredNodes));
                }
            }
        }

        if ((currentNode.links & MapRoom.Exits.BOT_EXIT) != 0)
        {
            var newPosition = new Position2D(position.x, position.y - 1);
            if (parent == null || (newPosition != parent.position))
            {
                if (!exploredNodes.Contains(newPosition))
                {
                    newNodeChildren.Add(ConvertMapLayoutNode(newPosition, mapLayoutDataOld, newNode, exploredNodes));
                }
            }
        }

        newNode.children = newNodeChildren;
        return newNode;
    }


    /// <summary>
    /// Picks a random layout for the room type, avoiding layouts used for that room type on the
    /// previous floor, records the choice in the generation status and returns a new room instance.
    /// </summary>
    private MapRoom DetermineRoomLayout(List<SimplifiedRoom> compatibleLayouts, int minimumEntitySlotNumber, int floor, RoomType roomType, MapGenerationStatus mapGenerationStatus)
    {
        // The filter edits the passed list in place, so layouts with too few spawn points stay
        // removed from the cached list.
        for (int i = 0; i < compatibleLayouts.Count; i++)
        {
            if (compatibleLayouts[i].entitySlotNumber < minimumEntitySlotNumber)
            {
                compatibleLayouts.RemoveAt(i);
                i--;
            }
        }

        if (compatibleLayouts.Count <= 0)
        {
            WLog.LogError("No compatible room for parameters with minimum slot number = " + minimumEntitySlotNumber + "; roomType = " + roomType, WLog.LogLevel.fundamental);
        }
        
        var cycle = 0;
        var newLayoutId = "";

        // The start floor has no previous floor to compare against.
        var roomsOnFloor = floor > 0 ? mapGenerationStatus.floorRoomInfoPerType[floor - 1].GetRoomIds(roomType) : null;
        
        // Up to 50 random picks; a pick matching the previous floor is discarded, except on the
        // 50th attempt, which is kept whatever it is.
        while (cycle < 50 && string.IsNullOrEmpty(newLayoutId))
        {
            int rand = UnityEngine.Random.Range(0, compatibleLayouts.Count);
            newLayoutId = compatibleLayouts[rand].id;
            if (cycle < 49 && floor > 0 && roomsOnFloor != null && roomsOnFloor.Contains(newLayoutId))
            {
                newLayoutId = "";
            }

            cycle++;
        }
        
        // Recording the id lets the next floor's call avoid it.
        mapGenerationStatus.AddFloorRoomId(floor, roomType, newLayoutId);
        
        return _gameDataDb.GetRoomInstance(newLayoutId);
    }

    /// <summary>
    /// Returns 0 on floor 0 and otherwise the room's position within its floor.
    /// </summary>
    private int DetermineRoomDepth(int index, int floor)
    {
        if (floor == 0)
        {
            return 0;
        }

        return index;
    }

    /// <summary>
    /// Rolls one main event, depth generic events and maybe a bonus event for a room. Main events
    /// used on the previous floor, events locked by progression and some tier-specific subtypes are
    /// excluded from the main roll.
    /// </summary>
    private List<ExploreRoomEvent> RollExploreRoomEvents(Tier mapTier, Biome biome, int depth, int floor, int enhanceLevel,
        MapGenerationStatus generationStatus, Dictionary<ExploreRoomEvent.EventType, List<ExploreRoomEvent>> exploreRoomEventsDb)
    {
        var results = new List<ExploreRoomEvent>();

        // Starts the exclusion list with the previous floor's main events, so consecutive floors
        // get different main events when possible.
        var excludedValues = generationStatus.roomEventsPerFloor.ContainsKey(floor - 1)
            ? generationStatus.roomEventsPerFloor[floor - 1].Where(x => x.type == ExploreRoomEvent.EventType.Main).ToList()
            : new List<ExploreRoomEvent>();
        // Candidates must fit the map tier, the depth range and the neural enhance level, weighted
        // by rarity.
        Dictionary<ExploreRoomEvent, float> mainExploreRoomEvents = exploreRoomEventsDb[ExploreRoomEvent.EventType.Main].Where(x => x.minTier <= mapTier && x.minDepth <= depth && x.maxDepth >= depth && x.minEnhanceLevel <= enhanceLevel).ToDictionary(x => x, x => x.rarityWeight);
        var mainEventRoll = new RollWeights<ExploreRoomEvent>(mainExploreRoomEvents);

        #region Main Event Rolling Restrictions

        // Each progression milestone not yet completed hides the matching event subtype.
        if (_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Bad thoughts"))
        {
            excludedValues.AddRange(mainExploreRoomEvents.Keys.Where(x => x.subType == ExploreRoomEvent.EventSubtype.AddBadThoughts));
        }
        
        if (_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Mimics"))
        {
            excludedValues.AddRange(mainExploreRoomEvents.Keys.Where(x => x.subType == ExploreRoomEvent.EventSubtype.AddChestsOrMimics));
        }
        
        if (_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Room secondary objectives"))
        {
            excludedValues.AddRange(mainExploreRoomEvents.Keys.Where(x => x.subType == ExploreRoomEvent.EventSubtype.AddSecondaryObjectives));
        }
        
        if (_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Rare enemies"))
        {
            excludedValues.AddRange(mainExploreRoomEvents.Keys.Where(x => x.subType == ExploreRoomEvent.EventSubtype.AddQualityEntity));
        }

        // At T3 ChangeGroupTier events are excluded; DetermineCombatRoomEncounter caps the shifted
        // group tier at T3.
        if (mapTier == Tier.T3)
        {
            excludedValues.AddRange(mainExploreRoomEvents.Keys.Where(x =>
                x.subType == ExploreRoomEvent.EventSubtype.ChangeGroupTier));
        }

        // Matches DetermineCombatRoomEncounter, which applies boss replacement at T1 only in
        // DesolateNightmares and otherwise from T2.
        if (mapTier == Tier.T1 && biome != Biome.DesolateNightmares)
        {
            excludedValues.AddRange(mainExploreRoomEvents.Keys.Where(x =>
                x.subType == ExploreRoomEvent.EventSubtype.ReplaceGroupWithBoss));
        }

        #endregion

        ExploreRoomEvent mainEvent = null;

        // early guarantees
        if (depth == 1 && !_gameState.progressionState.completedFTUEEvents.Contains("Found unstable memory"))
        {
            // Depth-1 rooms get tutorial main events in a fixed order, one per room, until the
            // matching FTUE flag is recorded; the last three also need their feature unlocked.
            mainEvent = exploreRoomEventsDb[ExploreRoomEvent.EventType.Main].Find(x => x.Id == "Main_D1_SpecialEncounter_UnstableMemories_FTUE");
        }
        else if (depth == 1 && !_gameState.progressionState.completedFTUEEvents.Contains("Found bad thought"))
        {
            mainEvent = exploreRoomEventsDb[ExploreRoomEvent.EventType.Main].Find(x => x.Id == "Main_D1_BadThoughts");
        }
        else if (depth == 1 && !_gameState.progressionState.completedFTUEEvents.Contains("Found locked chest") && _gameState.progressionState.progressionUnlocks.HasCompleted("Room secondary objectives"))
        {
            mainEvent = exploreRoomEventsDb[ExploreRoomEvent.EventType.Main].Find(x => x.Id == "Main_D1-3_SecondaryObjectives_2");
        }
        else if (depth == 1 && !_gameState.progressionState.completedFTUEEvents.Contains("Rare enemy") && _gameState.progressionState.progressionUnlocks.HasCompleted("Rare enemies"))
        {
            mainEvent = exploreRoomEventsDb[ExploreRoomEvent.EventType.Main].Find(x => x.Id == "Main_D1_QualityEntity_Rare");
        }
        else if (depth == 1 && !_gameState.progressionState.completedFTUEEvents.Contains("Mimic") && _gameState.progressionState.progressionUnlocks.HasCompleted("Mimics"))
        {
            mainEvent = exploreRoomEventsDb[ExploreRoomEvent.EventType.Main].Find(x => x.Id == "Main_D1_Mimics");
        }
        else
        {
            // If the exclusions cover as many events as the pool holds, the roll ignores them
            // rather than run on an empty pool.
            mainEvent = excludedValues.Count < mainExploreRoomEvents.Count
                ? mainEventRoll.GetRollParameterized(excludedValues) : mainEventRoll.GetRoll();
        }

        results.Add(mainEvent);

        // The generic event count equals the depth: depth 2 gives two generic events.
        int genericCount = depth;

        // Chests-or-mimics rooms get no generic or bonus events.
        if (mainEvent.subType == ExploreRoomEvent.EventSubtype.AddChestsOrMimics)
        {
            return results;
        }
        
        Dictionary<ExploreRoomEvent, float> genericExploreRoomEvents = exploreRoomEventsDb[ExploreRoomEvent.EventType.Generic].Where(x => x.minTier <= mapTier && x.minDepth <= depth && x.maxDepth >= depth && x.minEnhanceLevel <= enhanceLevel).ToDictionary(x => x, x => x.rarityWeight);
        var genericEventRoll = new RollWeights<ExploreRoomEvent>(genericExploreRoomEvents);
        
        // Generic events marked incompatible with the main event are excluded before rolling.
        excludedValues.AddRange(genericExploreRoomEvents.Keys.Where(x => x.incompatibleWith.Contains(mainEvent.Id) && !excludedValues.Contains(x)));
        
        for (int i = 0; i < genericCount; i++)
        {
            // Each generic roll adds its own incompatibilities and, if not repeatable, its subtype
            // to the exclusions for later rolls.
            ExploreRoomEvent genericEvent = genericEventRoll.GetRollParameterized(excludedValues);
            // FTUE guarantees
            if (depth == 1 && !_gameState.progressionState.completedFTUEEvents.Contains("Entered transposition with enhance") && _mapInformationData.neuralActivityEnhanceLevel > 0)
            {
                // At depth 1 with neural enhance active, the tutorial generic event replaces every
                // generic roll until its FTUE flag is set.
                genericEvent = exploreRoomEventsDb[ExploreRoomEvent.EventType.Generic].Find(x => x.Id == "Generic_EmotionTumor_1");
            }
            
            results.Add(genericEvent);
            excludedValues.AddRange(genericExploreRoomEvents.Keys.Where(x => x.incompatibleWith.Contains(genericEvent.Id) && !excludedValues.Contains(x)));
            if (!genericEvent.canRepeat)
            {
                excludedValues.AddRange(genericExploreRoomEvents.Keys.Where(x =>
                    x.subType == genericEvent.subType && !excludedValues.Contains(x)));
            }
        }

        // One bonus event may be added, rolled from its own pool without the exclusion list.
        if (_proceduralGenSo.bonusExploreRoomEventProbability > 0 && UnityEngine.Random.value <= _proceduralGenSo.bonusExploreRoomEventProbability)
        {
            Dictionary<ExploreRoomEvent, float> bonusExploreRoomEvents = exploreRoomEventsDb[ExploreRoomEvent.EventType.Bonus].Where(x => x.minTier <= mapTier && x.minDepth <= depth && x.maxDepth >= depth && x.minEnhanceLevel <= enhanceLevel).ToDictionary(x => x, x => x.rarityWeight);
            var bonusEventRoll = new RollWeights<ExploreRoomEvent>(bonusExploreRoomEvents);
            ExploreRoomEvent bonusTransitionGenericEventRoll = bonusEventRoll.GetRoll();

            results.Add(bonusTransitionGenericEventRoll);
        }

       
        return results;
    }

    /// <summary>
    /// Gathers room affixes from two sources: patient affixes of type allRoomsHaveAffix for
    /// combat-like rooms, and AddRoomAffix explore events whose stringParam is the affix id.
    /// </summary>
    private List<RoomAffixData> GenerateRoomAffixes(List<ExploreRoomEvent> exploreRoomEvents, RoomType roomType, List<RoomAffixData> roomAffixDb, List<ProcGenPatientAffixData> patientAffixes)
    {
        var roomAffixes = new List<RoomAffixData>();

        if (roomType == RoomType.COMBAT ||
            roomType == RoomType.HORDE_COMBAT || roomType == RoomType.ELITE_COMBAT || roomType == RoomType.TRAVELLER ||
            roomType == RoomType.ARENA || roomType == RoomType.BOSS)
        {
            // Each patient affix names its room affix through the "affixId" value at T0 or at its
            // own tier.
            List<ProcGenPatientAffixData> moddedPatientData = patientAffixes == null ? null : patientAffixes.FindAll(x => x.data.affixType == PatientAffixData.PatientAffixType.allRoomsHaveAffix);
            if (moddedPatientData != null)
            {
                foreach (ProcGenPatientAffixData moddedPatientAffix in moddedPatientData)
                {
                    var compatibleTier = moddedPatientAffix.data.allTiersAtT0 ? Tier.T0 : moddedPatientAffix.tier;
                    string roomAffixId = (string) moddedPatientAffix.data.valuesPerTier[compatibleTier].Find(x => x.label == "affixId").value;
                    RoomAffixData roomAffixData = roomAffixDb.Find(x => x.Id == roomAffixId);
                    if ((roomAffixData.compatibleRoomTypes & roomType) != 0)
                    {
                        // The flag is written on the RoomAffixData instance stored in the passed
                        // list.
                        roomAffixData.patientInduced = true;
                        roomAffixes.Add(roomAffixData);
                    }
                }
            }
        }

        if (!exploreRoomEvents.NullOrEmpty())
        {
            // Room affix instances are fetched by the stringParam of each AddRoomAffix event.
            foreach (string roomAffixId in exploreRoomEvents.Where(x => x.subType == ExploreRoomEvent.EventSubtype.AddRoomAffix).Select(x => x.stringParam).ToList())
            {
                roomAffixes.Add(_gameDataDb.GetRoomAffixInstance(roomAffixId));
            }
        }

        return roomAffixes;
    }

    #endregion

    #region Groups

    /// <summary>
    /// Picks and customizes the combat group for a room: chooses the group tier and source pool
    /// from explore events, filters by room type, factions and floor, then applies mimic, objective
    /// target, foreign entity, duplication and patient replacement rules, and records the result in
    /// the generation status.
    /// </summary>
    private EntityGroupData DetermineCombatRoomEncounter(Tier mapTier, int depth, int floor, MapInformationData mapInformationData, MapGenerationStatus mapGenerationStatus, Dictionary<Tier, List<EntityGroupData>> subBiomeGroups, Dictionary<Tier, List<EntityGroupData>> otherSubBiomeGroups, Dictionary<Tier, List<EntityInteractionData>> rewardInteractions, Faction matchingFamilies, List<ExploreRoomEvent> exploreRoomEvents, List<ProcGenPatientAffixData> patientAffixes)
    {
        WLog.Log("Available families = " + matchingFamilies, WLog.LogLevel.verbose);
        Tier group = mapTier;
        RoomType roomTypeFilter = RoomType.COMBAT;
        // True reads the selected sub-biomes' groups; boss replacement switches to the other
        // sub-biomes' groups.
        bool filterChanger = true;
        var changeGroupTierEvent = exploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.ChangeGroupTier);
        if (changeGroupTierEvent != null)
        {
            // ChangeGroupTier moves the group tier by two enum steps per intParam unit, capped at
            // T3.
            group = group + changeGroupTierEvent.intParam * 2;
            if (group > Tier.T3)
            {
                group = Tier.T3;
            }
        }
        else if ((group >= Tier.T1 && mapInformationData?.biome == Biome.DesolateNightmares) || group >= Tier.T2)
        {
            // Boss replacement lowers the group tier by one step and filters for BOSS groups from
            // the other sub-biomes.
            var replaceWithBossEvent = exploreRoomEvents.Find(x =>
                x.subType == ExploreRoomEvent.EventSubtype.ReplaceGroupWithBoss);
            if (replaceWithBossEvent != null)
            {
                group--;
                roomTypeFilter = RoomType.BOSS;
                filterChanger = false;
            }
        }

        // Floors past 3 use floor-3 groups: floor 5 targets floor 3.
        int targetFloor = Mathf.Clamp(floor, 1, 3);

        var groups = (filterChanger ? subBiomeGroups[group].Where(x =>
        {
            if ((roomTypeFilter & x.compatibleRoomTypes) != 0)
            {
                // A zero faction mask allows every group; otherwise the group's factions must all
                // be in the mask. Groups with floor 0 fit any floor.
                if (matchingFamilies == 0 || (matchingFamilies & x.factions) == x.factions)
                {
                    return x.floor == targetFloor || x.floor == 0;
                }
            }

            return false;
        }) : otherSubBiomeGroups[group].Where(x =>
        {
            if ((roomTypeFilter & x.compatibleRoomTypes) != 0)
            {
                if (matchingFamilies == 0 || (matchingFamilies & x.factions) == x.factions)
                {
                    return x.floor == targetFloor || x.floor == 0;
                }
            }

            return false;
        })).ToList();

        // The first room of a floor prefers groups already containing the KillEntities target, if
        // one exists.
        if (depth == 0 &&
            mapInformationData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillEntities &&
            roomTypeFilter != RoomType.BOSS && groups.Find(x => x.entityIds.Contains(mapInformationData.mapObjective.targetEntities.First().Key)) != null)
        {
            groups = groups.Where(x => x.entityIds.Contains(mapInformationData.mapObjective.targetEntities.First().Key)).ToList();
        }

        // Groups made for the exact floor win over floor-0 groups when one exists, for regular
        // combat only.
        if (groups.Find(x => x.floor == targetFloor) != null && roomTypeFilter == RoomType.COMBAT)
        {
            groups = groups.Where(x => x.floor == targetFloor).ToList();
        }
        
        WLog.Log("filteredGroups count for params tier " + group + " roomTypeFilter " + roomTypeFilter + " targetFloor = " + targetFloor, WLog.LogLevel.fundamental);

        var groupIndex = UnityEngine.Random.Range(0, groups.Count);
        // The group is cloned so later edits do not change the cached group.
        var selectedGroup = (EntityGroupData)groups[groupIndex].Clone();

        var mimicEvent = exploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.AddChestsOrMimics);
        // A mimic event replaces the whole group with intParam mimic chests, each with a random
        // reward interaction, and returns before the status counters are updated.
        if (mimicEvent != null)
        {
            var ids = new List<string>();
            var interactionIds = new List<string>();
            var boolList = new List<bool>();
            
            for (int i = 0; i < mimicEvent.intParam; i++)
            {
                ids.Add("Chest_Mimic");
                boolList.Add(false);
                var rewardInteraction = GetRandomRewardInteraction(_mapInformationData, rewardInteractions, mapTier,
                    GenericItem.eItemType.undefined);
                interactionIds.Add(rewardInteraction.Id);
            }
            
            selectedGroup = new EntityGroupData("Mimics", EntityGroupData.GroupType.MONSTERS, (Biome)0, SubBiome.None,
                RoomType.none, mapTier, 0, ids.Count, ids, interactionIds, boolList);

            return selectedGroup;
        }
        
        // Memory curse group
        if (depth == 0 &&
            mapInformationData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillEntities &&
            roomTypeFilter != RoomType.BOSS && !selectedGroup.entityIds.Contains(mapInformationData.mapObjective.targetEntities.First().Key))
        {
            // If the first room's group lacks the KillEntities target, the target is appended as
            // an actor with no interaction.
            selectedGroup.entityIds.Add(mapInformationData.mapObjective.targetEntities.First().Key);
            selectedGroup.interactionIds.Add("");
            selectedGroup.isActor.Add(true);
            selectedGroup.numberOfEntities++;
        }

        // Odd group tiers are raised to the next even value before picking foreign entities.
        if ((int)group % 2 != 0)
        {
            group++;
        }

        var additionalGroupEvents = exploreRoomEvents.FindAll(x => x.subType == ExploreRoomEvent.EventSubtype.AddForeignEntities);
        if (!additionalGroupEvents.NullOrEmpty())
        {
            // Foreign entities come from other sub-biome groups usable in combat rooms at the
            // adjusted tier.
            var remainingGroups = otherSubBiomeGroups[group].Where(x => (x.compatibleRoomTypes & RoomType.COMBAT) != 0).ToList();
            foreach (var additionalGroupEvent in additionalGroupEvents)
            {
                
                for (int i = 0; i < additionalGroupEvent.intParam; i++)
                {
                    // Each added foreign entity copies one random slot of a random group, keeping
                    // its interaction and actor flag.
                    var randomGroup = remainingGroups.GetRandom();
                    var randSlot = UnityEngine.Random.Range(0, randomGroup.numberOfEntities);
                    selectedGroup.entityIds.Add(randomGroup.entityIds[randSlot]);
                    selectedGroup.interactionIds.Add(randomGroup.interactionIds[randSlot]);
                    selectedGroup.isActor.Add(randomGroup.isActor[randSlot]);
                    selectedGroup.numberOfEntities++;
                }
            }
        }
        
        var duplicateRandomGroups = exploreRoomEvents.FindAll(x => x.subType == ExploreRoomEvent.EventSubtype.DuplicateRandomEntity);
        if (!duplicateRandomGroups.NullOrEmpty())
        {
            foreach (var duplicateRandomGroup in duplicateRandomGroups)
            {
                for (int i = 0; i < duplicateRandomGroup.intParam; i++)
                {
                    // Duplication copies a random slot of the current group, which can include
                    // entities appended earlier.
                    var randSlot = UnityEngine.Random.Range(0, selectedGroup.numberOfEntities);
                    selectedGroup.entityIds.Add(selectedGroup.entityIds[randSlot]);
                    selectedGroup.interactionIds.Add(selectedGroup.interactionIds[randSlot]);
                    selectedGroup.isActor.Add(selectedGroup.isActor[randSlot]);
                    selectedGroup.numberOfEntities++;
                }
            }
        }

        // A replaceEntities patient affix swaps part of the group, except in boss replacement
        // rooms.
        var replaceEntitiesPatientData = patientAffixes.Find(x => x.data.affixType == PatientAffixData.PatientAffixType.replaceEntities);
        if (replaceEntitiesPatientData != null && roomTypeFilter != RoomType.BOSS)
        {
            var compatibleTier = replaceEntitiesPatientData.data.allTiersAtT0 ? Tier.T0 : replaceEntitiesPatientData.tier;
            // Both labels are matched verbatim against the affix data; the id list is split on
            // commas.
            var entityString = ((string)replaceEntitiesPatientData.data.valuesPerTier[compatibleTier].Find(x => x.label == "Entity ids (comma separated)").value).Split(',');
            float perc = (float)replaceEntitiesPatientData.data.valuesPerTier[compatibleTier].Find(x => x.label == "Replac epercent").value;
            // The count is rounded: 6 entities with 0.5 replace 3.
            int qty = Mathf.RoundToInt(selectedGroup.numberOfEntities * perc);
            var eligibleIndicesForReplacement = new List<int>();
            string associatedObjectiveEntity = mapInformationData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillEntities
                ? mapInformationData.mapObjective.targetEntities.FirstOrDefault().Key
                : "";
            // The KillEntities target is never eligible for replacement.
            for (int i = 0; i < selectedGroup.entityIds.Count; i++)
            {
                if (string.IsNullOrEmpty(associatedObjectiveEntity) || selectedGroup.entityIds[i] != associatedObjectiveEntity)
                {
                    eligibleIndicesForReplacement.Add(i);    
                }
            }

            var indexIndex = eligibleIndicesForReplacement[UnityEngine.Random.Range(0, eligibleIndicesForReplacement.Count)];
            
            // Replacement stops early when no eligible slot remains; replaced slots become actors
            // with no interaction.
            for (int i = 0; i < qty; i++)
            {
                selectedGroup.entityIds[indexIndex] = entityString.GetRandom();
                selectedGroup.isActor[indexIndex] = true;
                selectedGroup.interactionIds[indexIndex] = "";

                eligibleIndicesForReplacement.Remove(indexIndex);
                if (eligibleIndicesForReplacement.Count <= 0)
                {
                    break;
                }
                else
                {
                    indexIndex = eligibleIndicesForReplacement[UnityEngine.Random.Range(0, eligibleIndicesForReplacement.Count)];
                }
            }
        }

        // Updates the running average: 3 encounters totaling 30 difficulty give an average of 10.
        mapGenerationStatus.AddFloorEncounter(floor, RoomType.COMBAT, selectedGroup.Id);
        mapGenerationStatus.combatEncounters++;
        mapGenerationStatus.totalDifficultyScore += selectedGroup.difficultyValue;
        mapGenerationStatus.currentAvgDifficultyScore =
            mapGenerationStatus.totalDifficultyScore / mapGenerationStatus.combatEncounters;
        WLog.Log("Combat room encounter generation is " + selectedGroup.Id, WLog.LogLevel.verbose);
        return selectedGroup;
    }

    /// <summary>
    /// True when the tier's groups contain a group matching the room type and faction mask that
    /// includes the entity id.
    /// </summary>
    private bool IsThereACompatibleCombatEncounterContainingEntity(Tier mapTier, RoomType roomType, Dictionary<Tier, List<EntityGroupData>> groups, Faction matchingFamilies, string entityId)
    {
        return !groups[mapTier].Where(x =>
            {
                if ((roomType & x.compatibleRoomTypes) != 0)
                {
                    if (matchingFamilies == 0 || (matchingFamilies & x.factions) == x.factions)
                    {
                        return x.entityIds.Contains(entityId);
                    }
                }

                return false;
            }).ToList().NullOrEmpty();
    }

    /// <summary>
    /// Builds a one-chest reward group whose chest id follows the quality and whose interaction is
    /// rolled by weight, then returns a clone.
    /// </summary>
    private EntityGroupData DetermineRewardEncounter(MapInformationData mapInformationData, Dictionary<Tier, List<EntityInteractionData>> interactions, Tier mapTier, BiomeData biomeData, GenericItem.eItemType itemTypeConstraint, Quality quality)
    {
        var entityInteractionData = GetRandomRewardInteraction(mapInformationData, interactions, mapTier, itemTypeConstraint);
        var rewardGroup = new EntityGroupData("Chest", EntityGroupData.GroupType.REWARDS, 0, 0, 0,
            mapTier, 0, 1, new List<string>() { GetChestIdFromQuality(quality) }, new List<string>() { entityInteractionData.Id }, new List<bool>() { false }, 0);
        return (EntityGroupData)rewardGroup.Clone();
    }
    
    private EntityInteractionData GetRandomRewardInteraction(MapInformationData mapInformationData, Dictionary<Tier, List<EntityInteractionData>> interactions, Tier mapTier, GenericItem.eItemType itemTypeConstraint)
    {
        // Interactions must be rollable, have a positive weight and share a flag with the biome; a
        // constraint of zero or less allows every item type.
        Dictionary<EntityInteractionData, float> rewardPool = interactions[mapTier].Where(x => x.canRoll && x.rarityWeight > 0 && (x.compatibleBiomes & mapInformationData.biome) != 0 && (itemTypeConstraint <= 0 || (x.itemTypes & itemTypeConstraint) != 0)).ToDictionary(x => x, y => y.rarityWeight);
        var rewardRoll = new RollWeights<EntityInteractionData>(rewardPool);
        return rewardRoll.GetRoll();
    }

    private EntityGroupData DetermineTargetEncounter(MapInformationData mapInformationData, Dictionary<Tier, List<EntityGroupData>> groupsPerType, List<ProcGenPatientAffixData> patientAffixes)
    {
        // Boss groups come from the boss tier derived from the average difficulty.
        var mapTier = _proceduralGenSo.GetBossTier(mapInformationData.averageDifficultyScore);
        var targetBossGroups = new List<EntityGroupData>();
        if (mapInformationData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillBossEntity && !string.IsNullOrEmpty(mapInformationData.mapObjective.bossId))
        {
            // A KillBossEntity objective with a boss id looks for groups targeting that boss.
            targetBossGroups = groupsPerType[mapTier].Where(x => x.TargetId == mapInformationData.mapObjective.bossId)?.ToList();

            if (targetBossGroups.Count == 0)
            {
                // If no group targets that boss, a one-actor group with just the boss is built and
                // returned without being recorded as a previous encounter.
                return new EntityGroupData(mapInformationData.mapObjective.bossId, EntityGroupData.GroupType.MONSTERS, 0, 0, 0, mapTier, 0, 1, new List<string>() { mapInformationData.mapObjective.bossId }, new List<string>() { "" }, new List<bool>() { true }, 0, 0, 0, 0);
            }
        }

        if (targetBossGroups == null || targetBossGroups.Count == 0)
        {
            // Boss variety is off when a forcedMonsterFamily patient affix is present.
            bool bossVariety = patientAffixes.Find(x => x.data.affixType == PatientAffixData.PatientAffixType.forcedMonsterFamily) == null;

            foreach (EntityGroupData group in groupsPerType[mapTier])
            {
                // Candidates need factions inside the map's faction mask (or a zero mask) and an
                // unlocked target; with boss variety on, the last encountered boss is skipped.
                if (mapInformationData.factionCompatibility == 0
                    || (mapInformationData.factionCompatibility & group.factions) == group.factions)
                {
                    if (!_gameState.progressionState.IsEntityLocked(group.TargetId))
                    {
                        if (mapTier == Tier.T0_BOSS)
                        {
                            if (bossVariety)
                            {
                                if (!_gameState.progressionState.IsLastEncounteredBoss(group.TargetId))
                                {
                                    targetBossGroups.Add(group);
                                }
                            }
                            else
                            {
                                targetBossGroups.Add(group);
                            }
                        }
                        else
                        {
                            if (bossVariety)
                            {
                                if (!_gameState.progressionState.IsLastEncounteredBoss(group.TargetId))
                                {
                                    targetBossGroups.Add(group);
                                }
                            }
                            else
                            {
                                targetBossGroups.Add(group);
                            }
                        }    
                    }
                }
            }

            // If no candidate remains, the first group of the boss tier is used after a warning.
            if (targetBossGroups.Count == 0)
            {
                WLog.LogWarning("Couldn't find a maching boss encounter, verify the number of boss encounters in tier " + mapTier + " with faction compatibility " + mapInformationData.factionCompatibility + " vs the number of previously encountered bosses you're recording and faction compatibility", WLog.LogLevel.fundamental);                
                targetBossGroups.Add(groupsPerType[mapTier].First());
            }
        }

        var groupIndex = UnityEngine.Random.Range(0, targetBossGroups.Count);
        var selectedGroup = (EntityGroupData)targetBossGroups[groupIndex].Clone();
        // Records the chosen boss so the variety rule can skip it next time.
        _gameState.progressionState.AddPreviousBossEncounter(selectedGroup.TargetId);
        
        return (EntityGroupData)targetBossGroups[groupIndex].Clone();
    }

    /// <summary>
    /// Adds the entities listed by special encounter events: memories become room memories, the
    /// rest are appended to the combat group as actors.
    /// </summary>
    private void ExploreRoomEventAddSpecialEncounter(MapRoom room, EntityGroupData combatGroup, List<ExploreRoomEvent> specialEncounterRoomEvents, Tier mapTier, BiomeData biomeData)
    {
        var memoryIds = new List<string>();
        foreach (var exploreRoomEvent in specialEncounterRoomEvents)
        {
            foreach (string entityId in exploreRoomEvent.stringListParam)
            {
                string id = entityId;
                // Unstable memories get a random stage from 1 to 5; stage 1 keeps the listed id.
                if (id.Contains("Memory_Unstable"))
                {
                    int unstableMemoryStage = UnityEngine.Random.Range(1, 6); // unstable memories have 5 stages
                    if (unstableMemoryStage > 1)
                    {
                        id = "Memory_Unstable_" + unstableMemoryStage;
                    }
                }

                // The memory tag on the created instance decides whether the id is a memory or a
                // combat entity.
                if ((_gameDataDb.GetEntityOrActorInstance(id).Tags & TranspositionEntity.EntityTags.memory) != 0) // check if it's a memory
                {
                    memoryIds.Add(id);
                }
                else
                {
                    combatGroup.entityIds.Add(id);
                    combatGroup.interactionIds.Add("");
                    combatGroup.isActor.Add(true);
                    combatGroup.numberOfEntities++;
                }
            }
        }

        // The collected memories are passed to the room's SetMemories.
        var memories = SetupMemories(memoryIds, mapTier, _mapInformationData, biomeData);
        room.SetMemories(memories);
    }

    #endregion

    #region Entity creation

    private void GenerateDestructiblesAndInteractibles(MapRoom room, Tier mapTier, MapInformationData mapInformationData, MapRoom.CombatType combatType, BiomeData biomeData) // interactibles and destructibles are the same but use the difference spawn points
    {
        // First up, destructibles
        Dictionary<string, float> destructibles = _biomeSo.GetBiomeData(mapInformationData.biome).GetDestructibleWeights(mapTier, mapInformationData.subBiomes);
        
        // Regular destructibles can fill between zero and all destructible spawn points.
        GenericGenerateInteractibles(new Vector2Int(0, room.DestructibleSpawnPoints.Length),
            room.DestructibleSpawnPoints, destructibles, mapTier, mapInformationData, room, biomeData);
        
        // Non-combat rooms stop after regular destructibles.
        if (combatType == MapRoom.CombatType.NON_COMBAT)
        {
            return;
        }

        // Then time for the explosives
        Dictionary<string, float> explosives = _biomeSo.GetBiomeData(mapInformationData.biome).GetExplosiveWeights(mapTier);
            
        if (room.RoomType != RoomType.ARENA) // we don't want to spawn explosives in the arena (it could potentially undermine the challenge)
        {
            GenericGenerateInteractibles(_proceduralGenSo.numberOfExplosivesPerRoomRange,
                room.DestructibleExplosiveSpawnPoints, explosives, mapTier, mapInformationData, room, biomeData);
        }

        // And we end with interactibles
        Dictionary<string, float> interactables = _biomeSo.GetBiomeData(mapInformationData.biome).GetInteractibleWeights(mapTier);
        
        // Interactibles use their own spawn points and count range.
        GenericGenerateInteractibles(_proceduralGenSo.numberOfInteractiblesPerRoomRange,
            room.DestructibleInteractibleSpawnPoints, interactables, mapTier, mapInformationData, room, biomeData);
        
        // Affix-driven extras are placed after the regular ones and avoid occupied positions.
        RoomAffixData additionalDestructiblesAffix = room.RoomAffixData.Find(x => x.affixType == RoomAffixData.RoomAffixType.additionalDestructibles);
        if (additionalDestructiblesAffix != null)
        {
            GenericGenerateAffixInteractibles(additionalDestructiblesAffix, destructibles, mapTier, mapInformationData, room);
        }
        
        RoomAffixData additionalExplosivesAffix = room.RoomAffixData.Find(x => x.affixType == RoomAffixData.RoomAffixType.additionalExplosives);
        if (additionalExplosivesAffix != null)
        {
            GenericGenerateAffixInteractibles(additionalExplosivesAffix, explosives, mapTier, mapInformationData, room);
        }

        RoomAffixData additionalInteractiblesAffix = room.RoomAffixData.Find(x => x.affixType == RoomAffixData.RoomAffixType.additionalInteractibles);
        if (additionalInteractiblesAffix != null)
        {
            GenericGenerateAffixInteractibles(additionalInteractiblesAffix, interactables, mapTier, mapInformationData, room);
        }
    }

    /// <summary>
    /// Places a random number of weighted destructibles on distinct spawn points, adds them to the
    /// room and returns them. avoidDuplicates cycles through the pool; ignorePositioning places
    /// everything at Position2D.zero without clamping the count.
    /// </summary>
    private List<TranspositionEntity> GenericGenerateInteractibles(Vector2Int rangeCount, Position2D[] spawnPoints, Dictionary<string, float> probabilityDict, Tier maptier, MapInformationData mapInformationData, MapRoom room, BiomeData biomeData, bool avoidDuplicates = false, bool ignorePositioning = false)
    {
        // The count is drawn inclusively from the range and, when positioning, clamped to the
        // spawn point count so the distinct-index loop below can finish.
        int rndCount = ignorePositioning
            ? UnityEngine.Random.Range(rangeCount.x, rangeCount.y + 1)
            : Mathf.Clamp(UnityEngine.Random.Range(rangeCount.x, rangeCount.y + 1), 0, spawnPoints.Length);

        var oldPositionIndices = new List<int>();
        var interactibles = new List<TranspositionEntity>();

        var rolledList = new List<string>();
        var rollWeights = new RollWeights<string>(probabilityDict);
        

        for (int i = 0; i < rndCount; i++)
        {
            // With avoidDuplicates, ids already rolled are excluded until the whole pool has been
            // used, then the list resets: 3 ids give 3 different ids before any repeat.
            string id = avoidDuplicates ? rollWeights.GetRollParameterized(rolledList) : rollWeights.GetRoll();
            if (avoidDuplicates)
            {
                rolledList.Add(id);
                if (rolledList.Count >= probabilityDict.Count)
                {
                    rolledList.Clear();
                }
            }

            var index = 0;
            
            // Indices are rerolled until unused, so two entities never share a spawn point.
            if (ignorePositioning == false)
            {
                index = UnityEngine.Random.Range(0, spawnPoints.Length);
                while (oldPositionIndices.Contains(index))
                {
                    index = UnityEngine.Random.Range(0, spawnPoints.Length);
                }
                oldPositionIndices.Add(index);
            }
            
            // The map's average reward score drives the loot roll of destructibles.
            var entity = SetupDestructible(id,
                ignorePositioning ? Position2D.zero : spawnPoints[index], maptier,
                mapInformationData.averageRewardScore, mapInformationData, biomeData);
            room.AddEntity(entity);
            interactibles.Add(entity);

        }

        return interactibles;
    }

    /// <summary>
    /// Adds between the affix's min and max quantity of destructibles at random empty positions,
    /// avoiding entities, the player spawn and exit tiles.
    /// </summary>
    private void GenericGenerateAffixInteractibles(RoomAffixData roomAffix, Dictionary<string, float> probabilityDict, Tier mapTier,
        MapInformationData mapInformationData, MapRoom room)
    {
        // Handle room affix specifying destructibles
        var minQty = (int)(long)roomAffix.GetAffixValue("qty min", mapTier).value;
        // Affix values are stored as boxed long values, so they are unboxed as long before
        // narrowing to int.
        var maxQty = (int)(long)roomAffix.GetAffixValue("qty max", mapTier).value;
        int qty = UnityEngine.Random.Range(minQty, maxQty + 1);
        List<Position2D> occupiedSpots = new List<Position2D>();
        foreach (var entity in room.GetEntities())
        {
            occupiedSpots.Add(entity.Position);
        }
        occupiedSpots.Add(room.PlayerSpawnPoint);
        occupiedSpots.AddRange(room.GetAllExitTiles());

        // posCycle is not reset between items, so the 1000 retry budget covers the whole call.
        int posCycle = 0;
        for (int i = 0; i < qty; i++)
        {
            var entityData = _proceduralGenSo.RollWithProbability(probabilityDict);
            var pos = room.GetRandomEmptyPosWithNoMemoryOverlap();

            while (occupiedSpots.Contains(pos))
            {
                if (posCycle > 1000)
                {
                    WLog.LogWarning(
                        "Above 1000 iterations trying to fit additional affix destructibles in room with layout " +
                        room.LayoutId + ". Will not complete.", WLog.LogLevel.fundamental);
                    break;
                }

                pos = room.GetRandomEmptyPosWithNoMemoryOverlap();
                posCycle++;
            }

            // After too many retries, remaining items are not placed.
            if (posCycle > 1000)
            {
                break;
            }

            occupiedSpots.Add(pos);
            BiomeData biomeData = _biomeSo.GetBiomeData(mapInformationData.biome);
            TranspositionEntity entity = SetupDestructible(entityData, pos, mapTier,
                mapInformationData.averageRewardScore, mapInformationData, biomeData);
            room.AddEntity(entity);
        }
    }

    /// <summary>
    /// Return a destructible.
    /// </summary>
    /// <param name="mapTier">The tier of the entity</param>
    /// <param name="rewardScore"></param>
    /// <param name="entity">A TranspositionEntity automatically set up from an entity id. If the latter doesn't returns any,
    /// it will be null and we'll setup a TranspositionEntity ourselves.</param>
    /// <returns></returns>
    private TranspositionEntity SetupDestructible(string type, Position2D pos, Tier mapTier, int rewardScore,MapInformationData mapInformationData, BiomeData biomeData, TranspositionEntity entity = null)
    {
        // When an entity is passed in, it is decorated instead of creating a new instance.
        entity ??= _gameDataDb.GetEntityInstance(type);
        var destructibleData = biomeData.GetInteractibleData(type);
        // Types without interactible data in the biome get a plain kill interaction triggered by
        // interaction or death.
        if (string.IsNullOrEmpty(destructibleData.id))
        {
            entity.SetNewInteraction(new EntityInteractionComponent("interaction_break", InteractionTriggerConditions.interaction | InteractionTriggerConditions.death,
                true, true, 0, 0, true, new List<Effect>(), null, InteractionType.KILL));
            entity.Interaction.SetEntity(entity);
        }
        else
        {
            switch (destructibleData.interatibleType)
            {
                // Weak and high loot types roll one ankh-type item with their own chance;
                // otherwise they break without reward, triggered by interaction only.
                case InteractibleData.InteractibleType.WeakLootChance:
                    if (UnityEngine.Random.value <= _proceduralGenSo.crateLootLikeliness)
                    {
                        var reward = new Reward(
                            _proceduralGenSo.GenerateItemRewards(mapTier, rewardScore, 1, GenericItem.eItemType.ankh, -1, _mapInformationData?.neuralActivityEnhanceLevel ?? 0, mapInformationData?.bonusItemRarity ?? 1f),0, 0, 0);
                        entity.SetNewInteraction(new EntityInteractionComponent("interaction_break", InteractionTriggerConditions.interaction  | InteractionTriggerConditions.death,
                            true, true, 0, 0, true, new List<Effect>(), null, InteractionType.REWARD));
                        entity.Interaction.SetReward(reward);
                        entity.Interaction.SetEntity(entity);
                    }
                    else
                    {
                        entity.SetNewInteraction(new EntityInteractionComponent("interaction_break", InteractionTriggerConditions.interaction,
                            true, true, 0, 0, true, new List<Effect>(), null, InteractionType.KILL));
                        entity.Interaction.SetEntity(entity);
                    }
                    break;
                case InteractibleData.InteractibleType.HighLootChance:
                    if (UnityEngine.Random.value <= _proceduralGenSo.badThoughtLootLikeliness)
                    {
                        var reward = new Reward(
                            _proceduralGenSo.GenerateItemRewards(mapTier, rewardScore, 1, GenericItem.eItemType.ankh, -1, _mapInformationData?.neuralActivityEnhanceLevel ?? 0, mapInformationData?.bonusItemRarity ?? 1f),0, 0, 0);
                        entity.SetNewInteraction(new EntityInteractionComponent("interaction_break", InteractionTriggerConditions.interaction | InteractionTriggerConditions.death ,
                            true, true, 0, 0, true, new List<Effect>(), null, InteractionType.REWARD));
                        entity.Interaction.SetReward(reward);
                        entity.Interaction.SetEntity(entity);
                    }
                    else
                    {
                        entity.SetNewInteraction(new EntityInteractionComponent("interaction_break", InteractionTriggerConditions.interaction,
                            true, true, 0, 0, true, new List<Effect>(), null, InteractionType.KILL));
                        entity.Interaction.SetEntity(entity);
                    }
                    break;
                case InteractibleData.InteractibleType.DamageExplode:
                    var explodeSkill = _gameDataDb.GetSkillInstance(destructibleData.interactionString);
                    var tier = (int)mapTier;
                    // The multiplier grows with the tier value: a tier value of 4 gives round(130
                    // × 1.5) = 195.
                    var damageMultiplier = Mathf.RoundToInt(130 * (1 + tier / 8f));

                    // The same multiplier is set for both values of the second flag.
                    entity.SetAttribute("Damage multiplier", damageMultiplier, true, false, false);
                    entity.SetAttribute("Damage multiplier", damageMultiplier, false, false, false);
                    entity.SetNewInteraction(new EntityInteractionComponent("interaction_explode", InteractionTriggerConditions.interaction | InteractionTriggerConditions.death,
                        true, true, 0, 0, true, new List<Effect>(), explodeSkill, InteractionType.CAST));
                    entity.Interaction.SetEntity(entity);
                    break;
                case InteractibleData.InteractibleType.UtilityExplodeStayAlive:
                    // The entity name is inserted into a localized husk name used by the follow-up
                    // kill interaction.
                    string name = LocUtility.Instance.GetLocStringText("transformedEntityName_entityHusk").Replace("{entity}", entity.Name);
                    var killInteractionUtilityStayAlive = new EntityInteractionComponent("interaction_break", InteractionTriggerConditions.interaction, true, true, 0, 0,
                        true, null, null, InteractionType.KILL);
                    killInteractionUtilityStayAlive.SetEntity(entity);
                    var utilityExplodeSkillStayAlive = _gameDataDb.GetSkillInstance(destructibleData.interactionString);
                    // Interaction casts the skill first, then hands over to the kill interaction.
                    entity.SetNewInteraction(new EntityInteractionComponent("interaction_trigger", InteractionTriggerConditions.interaction, 
                        true, true, 0, 0, false, new List<Effect>(), utilityExplodeSkillStayAlive, InteractionType.CAST, "", killInteractionUtilityStayAlive, name));
                    entity.Interaction.SetEntity(entity);
                    break;
                case InteractibleData.InteractibleType.UtilityExplodeAndDie:
                    var utilityExplodeSkill = _gameDataDb.GetSkillInstance(destructibleData.interactionString);
                    entity.SetNewInteraction(new EntityInteractionComponent("interaction_trigger", InteractionTriggerConditions.interaction, 
                        true, true, 0, 0, true, new List<Effect>(), utilityExplodeSkill, InteractionType.CAST));
                    entity.Interaction.SetEntity(entity);
                    break;
                case InteractibleData.InteractibleType.InteractibleApplyEffect: // we apply the interaction itself as a skill (it should be a skill all along)
                    string name2 = LocUtility.Instance.GetLocStringText("transformedEntityName_entityHusk").Replace("{entity}", entity.Name);
                    var killInteraction2 = new EntityInteractionComponent("interaction_break", InteractionTriggerConditions.interaction, true, true, 0, 0,
                        true, null, null, InteractionType.KILL);
                    killInteraction2.SetEntity(entity);
                    var effects = new List<Effect>();

                    // interactionString holds semicolon-separated effect ids, each turned into an
                    // effect instance.
                    foreach (var effectId in destructibleData.interactionString.Split(';'))
                    {
                        effects.Add(_gameDataDb.GetEffectInstance(effectId));
                    }
                    
                    entity.SetNewInteraction(new EntityInteractionComponent("interaction_absorb", InteractionTriggerConditions.interaction, 
                        true, true, 0, 0, false, effects, null, InteractionType.EFFECT, "", killInteraction2, name2));
                    entity.Interaction.SetEntity(entity);
                    break;
            }
        }
        entity.SetTeam(2);
        entity.SetPosition(pos);
        return entity;
    }
    #endregion

    #region Old Memory setup
    /// <summary>
    /// Returns memory ids for a room. Depth 0 rooms follow the objective: a chance-based count, or
    /// 2 to 3 for PreserveMemories. Deeper rooms roll 0 to 2. Ids are drawn from the biome's tier
    /// weights with repetition.
    /// </summary>
    private List<string> GenerateMemories(MapRoom room, Tier mapTier, RoomType roomType, MapInformationData mapInformationData)
    {
        var memoryIds = new List<string>();
        BiomeData biomeData = _biomeSo.GetBiomeData(mapInformationData.biome);
        MemoryProbability probability = biomeData.GetMemoryProbability(roomType);
        int count = 0;
        if (room.RoomDepth == 0)
        {
            switch (mapInformationData.mapObjective.objectiveType)
            {
                case TranspositionObjective.ObjectiveType.KillBossEntity:
                case TranspositionObjective.ObjectiveType.KillEntities:
                case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                    // If the chance succeeds, the count is drawn inclusively from countRange;
                    // otherwise it is 0.
                    count = UnityEngine.Random.value <= probability.probability ? UnityEngine.Random.Range(probability.countRange.x, probability.countRange.y + 1) : 0;
                    break;
                case TranspositionObjective.ObjectiveType.PreserveMemories:
                    // Int Random.Range excludes the upper bound, so this gives 2 or 3.
                    count = UnityEngine.Random.Range(2, 4);                    

                    if (count < 2)
                    {
                        WLog.LogWarning("MapGenerationManager.GenerateMemories() memory count under 2 (" + count + "), review memory spawn points for room " + room.LayoutId, WLog.LogLevel.fundamental);
                    }
                    
                    break;
            }

            if (count == 0)
            {
                WLog.Log("Zero memories spawned on roomtype " + roomType + " with room layout " + room.LayoutId, WLog.LogLevel.fundamental);
                return memoryIds;
            }
        }
        else
        {
            count = UnityEngine.Random.Range(0, 3); // 0 - 2
        }

        Dictionary<string, float> memories = biomeData.GetMemoryWeights(mapTier);

        // Unstable memories are removed from the weights until "Unstable memories" is completed.
        if (_gameState?.progressionState?.progressionUnlocks != null &&
            !_gameState.progressionState.progressionUnlocks.HasCompleted("Unstable memories"))
        {
            foreach (var memoryString in memories.Keys.ToArray())
            {
                if (memoryString.Contains("Memory_Unstable"))
                {
                    memories.Remove(memoryString);
                }
            }
        }

        // Boss rooms cannot roll a dormant memory.
        if (roomType == RoomType.BOSS)
        {
            if (memories.ContainsKey("Memory_Dormant"))
            {
                memories.Remove("Memory_Dormant");
            }
        }

        for (int i = 0; i < count; i++)
        {
            string memory = _proceduralGenSo.RollWithProbability(memories);
            memoryIds.Add(memory);
        }

        return memoryIds;
    }

    /// <summary>
    /// Creates one memory entity per id, in the given order.
    /// </summary>
    private List<TranspositionEntity> SetupMemories(List<string> memoryIds, Tier mapTier,
        MapInformationData mapInformationData, BiomeData biomeData)
    {
        var entities = new List<TranspositionEntity>();

        foreach (string memoryId in memoryIds)
        {
            TranspositionEntity entity = SetupMemory(memoryId, mapTier, mapInformationData, biomeData);
            entities.Add(entity);
        }

        return entities;
    }

    private TranspositionEntity SetupMemory(string entityId, Tier mapTier, MapInformationData mapInformationData,
        BiomeData biomeData)
    {
        var memoryData = biomeData.GetMemoryData(entityId);
        // The biome's memory data decides whether the memory is an actor or an entity.
        TranspositionEntity entity = memoryData.isActor ? _gameDataDb.GetActorInstance(entityId) : _gameDataDb.GetEntityInstance(entityId);
        entity.AddTag(TranspositionEntity.EntityTags.memory);
        EntityInteractionComponent memoryReward = null;
        // The interaction uses "interaction_preserve" in every case listed; the type decides
        // whether it casts a skill, applies effects or only carries a reward.
        switch (memoryData.interatibleType)
        {
            case InteractibleData.InteractibleType.UtilityExplodeStayAlive:
                var utilityExplodeSkill = _gameDataDb.GetSkillInstance(memoryData.interactionString);
                memoryReward = new EntityInteractionComponent("interaction_preserve", InteractionTriggerConditions.interaction,
                    true, true, 1, 0, true, new List<Effect>(), utilityExplodeSkill, InteractionType.CAST, "", null, "", false);
                break;
            case InteractibleData.InteractibleType.InteractibleApplyEffect: // we apply the interaction itself as a skill (it should be a skill all along)
                var effects = new List<Effect>();

                foreach (var effectId in memoryData.interactionString.Split(';'))
                {
                    effects.Add(_gameDataDb.GetEffectInstance(effectId));
                }

                memoryReward = new EntityInteractionComponent("interaction_preserve", InteractionTriggerConditions.interaction,
                    true, true, 1, 0, true, effects, null, InteractionType.EFFECT, "", null, "", false);
                break;
            case InteractibleData.InteractibleType.LootShards:
            case InteractibleData.InteractibleType.CurrencyItem:
                memoryReward = new EntityInteractionComponent("interaction_preserve", InteractionTriggerConditions.interaction,
                    true, true, 1, 0, true, new List<Effect>(), null, InteractionType.EFFECT, "", null, "", false);
                break;
        }

        // A memory without a reward gets one currency item when information data exists.
        if (memoryReward.Reward == null && mapInformationData != null)
        {
            var reward = new Reward(
                _proceduralGenSo.GenerateItemRewards(mapTier, mapInformationData.averageRewardScore, 1,
                    GenericItem.eItemType.currencyItem, -1, _mapInformationData?.neuralActivityEnhanceLevel ?? 0, mapInformationData.bonusItemRarity),0, 0, 0);
            memoryReward.SetReward(reward);
        }

        entity.AddTag(TranspositionEntity.EntityTags.memory);
        // Memories start at an invalid position; callers place them afterward.
        entity.SetPosition(Position2D.invalid);
        entity.SetNewInteraction(memoryReward);
        memoryReward?.SetEntity(entity);
        entity.SetTeam(2);
        return entity;
    }
    #endregion
    
    
    #region Post combat

    /// <summary>
    /// Creates the locked quality chests of an AddQualityEntity event; without that event the list
    /// is empty.
    /// </summary>
    private List<TranspositionEntity> DeterminePostCombatEntities(Tier mapTier, MapRoom room, MapInformationData mapInformationData,
        Dictionary<Tier, List<EntityInteractionData>> interactions, BiomeData biomeData)
    {
        var lockedChests = new List<TranspositionEntity>();

        var qualityEvent = room.ExploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.AddQualityEntity);
        if (qualityEvent != null)
        {
            var quality = (Quality) qualityEvent.intParam;
            // The chest interaction is rolled among interactions giving synapse or gear items.
            var lockedChestGroup = DetermineRewardEncounter(mapInformationData, interactions, mapTier, biomeData, GenericItem.eItemType.synapse | GenericItem.eItemType.gear, quality);
            for (int i = 0; i < lockedChestGroup.numberOfEntities; i++)
            {
                var chestEntity = _gameDataDb.GetEntityInstance(GetChestIdFromQuality(quality));
                chestEntity.SetQuality((Quality) qualityEvent.intParam);

                if (lockedChestGroup.interactionIds.Count > i)
                {
                    if (!string.IsNullOrEmpty(lockedChestGroup.interactionIds?[i]))
                    {
                        EntityInteractionData interactionData =
                            _gameDataDb.GetEntityInteractionInstance(lockedChestGroup.interactionIds[i]);
                        // killOnInteract is set on the interaction data instance before it is
                        // wrapped.
                        interactionData.killOnInteract = true;
                        chestEntity.SetNewInteraction(new EntityInteractionComponent(interactionData, _gameDataDb));

                        if (interactionData.type == InteractionType.REWARD)
                        {
                            var reward = GenerateRandomInteractionReward(interactionData.reward,
                                mapInformationData, chestEntity.Quality);
                            chestEntity.Interaction.SetReward(reward);
                        }


                        chestEntity.Interaction.SetEntity(chestEntity);
                    }
                }

                if (chestEntity.PassiveEffects == null)
                {
                    chestEntity.PassiveEffects = new List<string>();
                }

                // The chests are invulnerable.
                chestEntity.PassiveEffects.Add("Invulnerable_passive");
                lockedChests.Add(chestEntity);
            }
        }

        return lockedChests;
    }

    #endregion

    #region Secondary Objectives

    /// <summary>
    /// Creates one locked chest whose unlock condition is a random eligible secondary objective, or
    /// returns null when none fits.
    /// </summary>
    TranspositionEntity SetupRoomSecondaryObjective(MapRoom room, Tier mapTier, List<UnlockConditionData> availableSecondaryObjectives, MapInformationData mapInformationData, Dictionary<Tier, List<EntityInteractionData>> interactions, BiomeData biomeData, List<EntityAffixData> entityAffixData, List<ProcGenPatientAffixData> patientAffixes, List<string> alreadyRolled)
    {
        // First calculate how many memories the room so far contains
        List<TranspositionEntity> warden = room.GetEntities()?.Where(e => e.PassiveEffects != null && e.PassiveEffects.Contains("Memory holder"))?.ToList();
        // Memory holders carried by entities count as memories for preserveXMemories objectives.
        int roomMemoryCount = warden != null ? warden.Count + room.GetMemories().Count : room.GetMemories().Count;
        
        // Filter available objectives
        var eligibleSecondaryObjectives = availableSecondaryObjectives.Where(x =>
        {
            // An objective needs a compatible room type, enough memories when it asks to preserve
            // some, and must not be in alreadyRolled.
            if ((x.compatibleRoomTypes & room.RoomType) != 0)
            {
                if (x.type != UnlockConditionData.UnlockConditionType.preserveXMemories || x.x <= roomMemoryCount)
                {
                    return alreadyRolled.Find(y => y == x.Id) == null;
                }
            }
            
            return false;
        }).ToList();

        // Rooms that already have conditional rewards exclude objectives already placed and those
        // declared incompatible with them.
        if (!room.ConditionalRewardTypes.NullOrEmpty())
        {
            var existingSecondaryObjectives = room.GetSecondaryObjectiveChests().Where(entity => entity.StatusComponent.UnlockCondition != null).Select(entity => entity.StatusComponent.UnlockCondition.unlockConditionData.Id).ToList();
            // Filter obtained objectives, we don't want to roll the same one
            eligibleSecondaryObjectives = eligibleSecondaryObjectives.Where(x => !existingSecondaryObjectives.Contains(x.Id) && !x.incompatibleUnlockObjectives.Any(id => existingSecondaryObjectives.Contains(id))).ToList();
        }

        if (eligibleSecondaryObjectives.NullOrEmpty())
        {
            return null;
        }

        int rollIndex = UnityEngine.Random.Range(0, eligibleSecondaryObjectives.Count);
        UnlockConditionData selectedSecondaryObjective = eligibleSecondaryObjectives[rollIndex];

        // The reward group is rolled first so its item types can be registered on the room.
        EntityGroupData rewardGroup = DetermineRewardEncounter(mapInformationData, interactions, mapTier, biomeData, GenericItem.eItemType.undefined, Quality.NORMAL);
        var interactionData = _gameDataDb.GetEntityInteractionInstance(rewardGroup.interactionIds[0]);
        var rewardData = _gameDataDb.GetRewardInstance(interactionData.reward);
        room.AddConditionalRewardType(GetCompatibleItemTypesFromReward(rewardData));
        // The chest goes through SetRoomEntitiesFromGroup with positionOnLockedChestSlots true,
        // which places it on a random locked chest spawn point; the first returned entity is used.
        TranspositionEntity newChestEntity = SetRoomEntitiesFromGroup(mapInformationData, new List<EntityGroupData>
                { rewardGroup },
            room, mapInformationData.averageDifficultyScore, mapInformationData.averageRewardScore, mapTier, false, entityAffixData, patientAffixes, _monsterGroups, biomeData, false, null, null, true)[0];

        newChestEntity.StatusComponent.SetUnlockCondition(new UnlockCondition(selectedSecondaryObjective));

        newChestEntity.PassiveEffects.Add("Invulnerable_passive");
        return newChestEntity;
    }
    #endregion

    #region Entity setup

    /// <summary>
    /// Set entities from a group. Returns a list of TranspositionEntities
    /// </summary>
    /// <param name="entityGroups"></param>
    /// <param name="room"></param>
    /// <param name="mapDifficulty"></param>
    /// <param name="mapReward"></param>
    /// <param name="mapTier"></param>
    /// <param name="isBossGroup"></param>
    /// <param name="entityAffixData"></param>
    /// <param name="monsterGroups"></param>
    /// <param name="biomeData"></param>
    /// <param name="extraRewardQtyFromAffix">int key represents the entity's index that will receive the extra reward, </param>
    /// <param name="qualityBoostedEntities"></param>
    /// <param name="positionOnLockedChestSlots"></param>
    /// <returns></returns>
    private List<TranspositionEntity> SetRoomEntitiesFromGroup(MapInformationData mapInformationData, List<EntityGroupData> entityGroups, MapRoom room, int mapDifficulty, int mapReward,
        Tier mapTier, bool isBossGroup, List<EntityAffixData> entityAffixData, List<ProcGenPatientAffixData> patientAffixes, Dictionary<Tier, List<EntityGroupData>> monsterGroups, BiomeData biomeData, bool setMemories = false, Dictionary<int, int> extraRewardQtyFromAffix = null, Dictionary<Quality, int> qualityBoostedEntities = null, bool positionOnLockedChestSlots = false)
    {
        // Entities are appended group by group, in slot order.
        var entityList = new List<TranspositionEntity>();
        
        var memoryGuardIndices = new List<int>();

        // Warden selection runs when memories are enabled, the "Memory wardens" milestone is
        // completed or there is no game or progression state, and a group contains an actor.
        if (setMemories && _gameState?.progressionState?.progressionUnlocks.HasCompleted("Memory wardens") != false &&  entityGroups.Find(x => x.isActor.Find(y => y) != false) != null)
        {
            // The warden count is drawn inclusively from the biome's range for this room type.
            var memoryWardenCount = _biomeSo.GetBiomeData(mapInformationData.biome).GetMemoryProbability(room.RoomType).memoryHoldingEntityCountRange;
            int memoryCarrier = UnityEngine.Random.Range(memoryWardenCount.x, memoryWardenCount.y + 1);
            int c = 0;
            int index = -1;
            // Up to 50 draws collect distinct slot indices from the first group's size; the
            // indices are matched against the slot index in every group.
            while (c < 50 && memoryGuardIndices.Count < memoryCarrier)
            {
                index = UnityEngine.Random.Range(0, entityGroups[0].numberOfEntities);
                if (!memoryGuardIndices.Contains(index))
                {
                    memoryGuardIndices.Add(index);
                }

                c++;
            }
        }
        
        // An allMobsDropRewards affix gives each actor a guaranteed reward.
        bool onDeathRewards = room.RoomAffixData.Find(x => x.affixType == RoomAffixData.RoomAffixType.allMobsDropRewards) != null;

        var qualityEntities = new Queue<TranspositionActor>();

        // Quality boosted actors come from a random QUALITY_COMBAT group of the tier and are
        // queued to replace regular actors below.
        if (!CollectionsUtility.NullOrEmpty(qualityBoostedEntities))
        {
            var qualityOnlyGroups = monsterGroups[mapTier].Where(x => x.compatibleRoomTypes == RoomType.QUALITY_COMBAT)
                .ToList();
            EntityGroupData correspondingGroup = qualityOnlyGroups.Count > 0 ? qualityOnlyGroups.GetRandom() : null;
            foreach (var quality in qualityBoostedEntities.Keys)
            {
                int qty = qualityBoostedEntities[quality];
                for (var i = 0; i < qty; i++)
                {
                    var entityId = correspondingGroup.entityIds.GetRandom();
                    var actorInstance = _gameDataDb.GetActorInstance(entityId);
                    actorInstance.SetQuality(quality);
                    qualityEntities.Enqueue(actorInstance);
                }
            }
        }

        // A copy of the spawn points is consumed as entities are placed.
        List<Position2D> allSpawnPoints = room.MonsterSpawnPoints.ToList();
        
        foreach (EntityGroupData group in entityGroups)
        {
            if (group != null)
            {
                for (int i = 0; i < group.numberOfEntities; i++)
                {
                    // Regular groups stop when spawn points run out; boss groups continue and
                    // place extras at an invalid position.
                    if (allSpawnPoints.Count == 0 && !isBossGroup)
                    {
                        WLog.LogWarning(room.LayoutId + " doesn't have enough creature slots to handle " + (i + 1) + " entities", WLog.LogLevel.fundamental);
                        break;
                    }

                    if (!group.isActor[i])
                    {
                        TranspositionEntity entity = _gameDataDb.GetEntityInstance(group.entityIds[i]);
                        
                        // Locked chest slots are chosen at random and can repeat.
                        if (positionOnLockedChestSlots)
                        {
                            int lockedChestSlot = UnityEngine.Random.Range(0, room.LockedChestSpawnPoints.Length);
                            entity.SetPosition(room.LockedChestSpawnPoints[lockedChestSlot]);
                        }
                        else if (CollectionsUtility.NullOrEmpty(allSpawnPoints))
                        {
                            entity.SetPosition(Position2D.invalid);
                        }
                        else
                        {
                            Position2D randomPos = allSpawnPoints.GetRandom();
                            entity.SetPosition(randomPos);
                            allSpawnPoints.Remove(randomPos);
                        }
                    
                        // Biome destructibles that are not memories get their destructible
                        // interaction set up on this instance.
                        if ((entity.Tags & TranspositionEntity.EntityTags.memory) == 0 && biomeData.destructibles.FindIndex(x => x.id == entity.Id) != -1)
                        {
                            SetupDestructible(entity.Id, entity.Position, mapTier, _mapInformationData?.averageRewardScore ?? 0,
                                _mapInformationData, biomeData, entity);
                        }

                        if (group.interactionIds.Count > i)
                        {
                            if (!string.IsNullOrEmpty(group.interactionIds?[i]))
                            {
                                EntityInteractionData interactionData =
                                    _gameDataDb.GetEntityInteractionInstance(group.interactionIds[i]);
                                entity.SetNewInteraction(new EntityInteractionComponent(interactionData, _gameDataDb));

                                if (interactionData.type == InteractionType.REWARD)
                                {
                                    var reward = GenerateRandomInteractionReward(interactionData.reward,
                                        mapInformationData, entity.Quality);
                                    entity.Interaction.SetReward(reward);
                                }
                                
                                entity.Interaction.SetEntity(entity);
                            }
                        }
                        
                        if (entity.PassiveEffects == null)
                        {
                            entity.PassiveEffects = new List<string>();
                        }
                        
                        // Entities whose on-death skill summons cannot hold a memory.
                        var entitySkill = string.IsNullOrEmpty(entity.OnDeathSkillId) ? null : _gameDataDb.GetSkillInstance(entity.OnDeathSkillId);
                        if (memoryGuardIndices.Contains(i) && (entitySkill == null || entitySkill.Effects.Find(x => x.MethodName == "Summoning" || x.MethodName == "Summon random") == null))
                        {
                            entity.PassiveEffects.Add("Memory holder");

                            if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0)
                            {
                                WLog.LogError("Trying to set a memory as memory warden", WLog.LogLevel.fundamental);
                            }
                        }
                        
                        _proceduralGenSo.ApplyPowerLevelToEntity(entity, mapTier, false, _gameState, _mapInformationData?.neuralActivityEnhanceLevel ?? 0);
                        entityList.Add(entity);
                    }
                    else
                    {
                        // A queued quality actor replaces this slot with 50% chance, or when the
                        // remaining slots are no more than the queue: with 4 slots and 1 queued,
                        // slot 3 leaves 0 remaining and dequeues.
                        TranspositionActor entity = qualityEntities.Count > 0 && (UnityEngine.Random.value >= 0.5f || group.numberOfEntities - 1 - i <= qualityEntities.Count)
                            ? qualityEntities.Dequeue()
                            : _gameDataDb.GetActorInstance(group.entityIds[i]);

                        // A valid BossSpawnPoint marks a preset room; the boss target or the arena
                        // target goes there.
                        if (room.BossSpawnPoint != Position2D.invalid && // boss spawn is set AKA preset room
                            ((isBossGroup && entity.Id == group.TargetId) ||
                             (room.RoomType == RoomType.ARENA && i == group.targetIndex)))
                        {
                            entity.SetPosition(room.BossSpawnPoint);
                        }
                        else if (CollectionsUtility.NullOrEmpty(allSpawnPoints))
                        {
                            entity.SetPosition(Position2D.invalid);
                        }
                        else
                        {
                            Position2D randomPos = allSpawnPoints.GetRandom();
                            entity.SetPosition(randomPos);
                            allSpawnPoints.Remove(randomPos);
                        }

                        // In arenas every actor is pacified and the target gets the ArenaUnpacify
                        // interaction, written into the group.
                        if (room.RoomType == RoomType.ARENA)
                        {
                            if (i == group.targetIndex)
                            {
                                group.interactionIds[i] = "ArenaUnpacify";
                            }
                            entity.PassiveEffects.Add("Pacified_passive");
                        }

                        if (group.interactionIds.Count > i)
                        {
                            if (!string.IsNullOrEmpty(group.interactionIds?[i]))
                            {
                                EntityInteractionData interactionData =
                                    _gameDataDb.GetEntityInteractionInstance(group.interactionIds[i]);
                                entity.SetNewInteraction(new EntityInteractionComponent(interactionData, _gameDataDb));

                                if (interactionData.type == InteractionType.REWARD)
                                {
                                    var reward = GenerateRandomInteractionReward(interactionData.reward,
                                        mapInformationData, Quality.NORMAL);
                                    entity.Interaction.SetReward(reward);
                                }

                                entity.Interaction.SetEntity(entity);
                            }
                        }

                        // Room passives from enemy affixes are added to every actor.
                        foreach (string passive in room.RoomEntityPassives)
                        {
                            entity.PassiveEffects.Add(passive);
                        }
                        
                        

                        // A bossHasQualityLevel patient affix sets the boss's quality and affixes.
                        if (isBossGroup && entity.Id == group.TargetId)
                        {
                            ProcGenPatientAffixData patientAffix = patientAffixes.Find(x => x.data.affixType == PatientAffixData.PatientAffixType.bossHasQualityLevel);
                            if (patientAffix != null)
                            {
                                SetEntityQualityAndQualityAffixes(entity, mapTier, entityAffixData,
                                    (Quality) (int)(long) patientAffix.data.GetAffixValue("quality", patientAffix.tier).value);
                            }
                        }
                        
                        int entityMinRewardCount = 1;

                        // Quality above normal adds quality affixes.
                        if ((int)entity.Quality > 0)
                        {
                            SetEntityQualityAndQualityAffixes(entity, mapTier, entityAffixData, entity.Quality);
                        }

                        if (extraRewardQtyFromAffix != null && extraRewardQtyFromAffix.ContainsKey(i))
                        {
                            entity.GuaranteedReward = true;
                        }
                        
                        float entityBonusRarity = 0;

                        if ((int) entity.Quality > 0)
                        {
                            // Quality multipliers scale XP and awareness with truncation.
                            var enemyQualityParams = _proceduralGenSo.GetEnemyQualityParams(entity.Quality);
                            entity.SetXpValue((int)(entity.XpValue * enemyQualityParams.xpMultiplier));
                            entity.SetAwarenessValue((int)(entity.AwarenessValue * enemyQualityParams.awarenessMultiplier));
                        }

                        // Odd tiers mark elite entities outside boss groups; the added reward
                        // count uses an int range that excludes its upper bound.
                        if (!isBossGroup && (int)entity.Tier % 2 != 0) // creature is elite
                        {
                            entity.SetIsElite(mapTier);
                            entity.SetAwarenessValue(100); // elites get a 100 awareness boost
                            entityMinRewardCount += UnityEngine.Random.Range(_proceduralGenSo.eliteEntityRewardCountRange
                                .x, _proceduralGenSo.eliteEntityRewardCountRange.y);
                        }

                        if ((_mapInformationData?.neuralActivityEnhanceLevel ?? 0) > 0)
                        {
                            var enhanceParams =  _proceduralGenSo.GetNeuralEnhanceParams(_mapInformationData.neuralActivityEnhanceLevel);
                            entity.SetXpValue((int)(entity.XpValue * enhanceParams.xpMult));
                        }
                        
                        // XP is multiplied step by step with truncation: 100 × 1.5 quality = 150,
                        // × 1.2 enhance = 180, × 2 tier = 360.
                        entity.SetXpValue((int)(entity.XpValue * _proceduralGenSo.tierRanges[(int)mapTier / 2].enemyXpMultiplier));

                        if (entity.PassiveEffects != null && entity.PassiveEffects.Contains("Rich"))
                        {
                            entity.GuaranteedReward = true;
                        }
                        
                        // Wardens must not be summoners or summon on death.
                        var entitySkill = string.IsNullOrEmpty(entity.OnDeathSkillId) ? null : _gameDataDb.GetSkillInstance(entity.OnDeathSkillId);
                        if (memoryGuardIndices.Contains(i) && (entity.Tags & TranspositionEntity.EntityTags.summoner) == 0 && (entitySkill == null || entitySkill.Effects.Find(x => x.MethodName == "Summoning" || x.MethodName == "Summon random") == null ))
                        {
                            entity.PassiveEffects.Add("Memory holder");

                            if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0)
                            {
                                WLog.LogError("Trying to set a memory as memory warden", WLog.LogLevel.fundamental);
                            }
                        }

                        if (onDeathRewards)
                        {
                            entity.GuaranteedReward = true;
                        }

                        // The entity's own minimum reward count wins when higher.
                        if (entity.MinRewardCount > entityMinRewardCount)
                        {
                            entityMinRewardCount = entity.MinRewardCount;
                        }

                        if (entityMinRewardCount > 0)
                        {
                            Reward entityReward = null;
                            // Entities without reward data get generic items; others roll from
                            // their own table.
                            if (CollectionsUtility.NullOrEmpty(entity.RewardData))
                            {
                                entityReward = new Reward(
                                    _proceduralGenSo.GenerateItemRewards(mapTier, mapReward, entityMinRewardCount,
                                        GenericItem.eItemType.synapse | GenericItem.eItemType.ankh |
                                        GenericItem.eItemType.gear, -1, _mapInformationData?.neuralActivityEnhanceLevel ?? 0, entityBonusRarity + mapInformationData.bonusItemRarity),0, 0, 0);
                            }
                            else
                            {
                                entityReward = GenerateSpecificEntityReward(entity, entityMinRewardCount, mapTier,
                                    mapInformationData, mapReward, entityBonusRarity);
                            }

                            entity.SetReward(entityReward);
                        }

                        // Power level is applied last, after all stat changes.
                        _proceduralGenSo.ApplyPowerLevelToEntity(entity, mapTier, false, _gameState, _mapInformationData?.neuralActivityEnhanceLevel ?? 0);
                        entityList.Add(entity);
                    }
                }
            }
        }

        return entityList;
    }

    /// <summary>
    /// Rolls rewardNumber entries from the entity's reward table: guaranteed drops first, then
    /// weighted picks that skip non-repeatable entries already rolled. Unique items keep ids and
    /// enhance levels; others become generated items.
    /// </summary>
    public Reward GenerateSpecificEntityReward(TranspositionEntity entity, int rewardNumber, Tier mapTier, MapInformationData mapInformationData, int mapReward, float extraRarityBonus)
    {
        var rewardPool = new Dictionary<EntityRewardData, float>();
        var guaranteedDropRewards = new List<EntityRewardData>();
        var rewardList = new List<EntityRewardData>();
        var uniqueDrops = new List<EntityRewardData>();

        // Entries whose minimum enhance exceeds the map's level are ignored.
        foreach (var rewardData in entity.RewardData)
        {
            if (rewardData.minEnhance <= mapInformationData.neuralActivityEnhanceLevel)
            {
                if (rewardData.guaranteedDrop)
                {
                    uniqueDrops.Add(rewardData);
                }
                else
                {
                    rewardPool.Add(rewardData, rewardData.weight);
                }
            }
        }
        var rewardRoll = new RollWeights<EntityRewardData>(rewardPool);

        // With 3 rewards and one guaranteed drop, the first pick is that drop and the next two are
        // weighted rolls.
        for (int i = 0; i < rewardNumber; i++)
        {
            EntityRewardData currentRoll;

            if (!CollectionsUtility.NullOrEmpty(uniqueDrops))
            {
                currentRoll = uniqueDrops.GetRandom();
                uniqueDrops.Remove(currentRoll);
            }
            else
            {
                currentRoll = rewardRoll.GetRollParameterized(guaranteedDropRewards);
            }
            
            rewardList.Add(currentRoll);

            if (!currentRoll.repeatable)
            {
                guaranteedDropRewards.Add(currentRoll);
            }
        }
        
        var rewardItems = new List<GenericItem>();
        var uniqueItemIds = new List<string>();
        var uniqueItemEnhances = new List<int>();

        foreach (var rewardData in rewardList)
        {
            if (rewardData.isUnique)
            {
                uniqueItemIds.Add(rewardData.id);
                // Unique item enhance is capped by the item's MaxEnhance.
                uniqueItemEnhances.Add(Mathf.Min(mapInformationData.neuralActivityEnhanceLevel, _gameDataDb.GetUniqueItemDataInstance(rewardData.id).MaxEnhance));
            }
            else
            {
                var interactionGenerationParams = new ConstrainedItemGenerationParams(rewardData.type, rewardData.id, rewardData.guaranteedQuality);
                // The quantity is drawn inclusively when the range's minimum is positive,
                // otherwise 1.
                int quantity = rewardData.quantityRange.x > 0 ? UnityEngine.Random.Range(rewardData.quantityRange.x, rewardData.quantityRange.y + 1) : 1;
                var items = _proceduralGenSo.GenerateItemRewards(mapTier, mapReward, quantity, rewardData.type, -1,
                    _mapInformationData?.neuralActivityEnhanceLevel ?? 0, extraRarityBonus + mapInformationData.bonusItemRarity, null, null, new List<ConstrainedItemGenerationParams> { interactionGenerationParams });
                rewardItems.AddRange(items);   
            }
        }

        var reward = new Reward(rewardItems, uniqueItemIds, uniqueItemEnhances);
        // Unique item data is initialized before the reward is returned.
        reward.InitializeUniqueItemData(_gameState.progressionState, _gameDataDb, _affixInterpreter, _proceduralGenSo);
        return reward;
    }
    
    #endregion
    
    #region Room trigger setup

    /// <summary>
    /// Turns enemyAffix room affixes into room passive effects and playerAfflictedBy affixes into
    /// lasting room effects.
    /// </summary>
    private void SetRoomPassiveEffects(MapRoom room, Tier mapTier, List<EntityAffixData> entityAffixData)
    {
        var roomEntityAffixes = room.RoomAffixData.FindAll(x => x.affixType == RoomAffixData.RoomAffixType.enemyAffix);
        if (roomEntityAffixes != null)
        {
            WLog.Log("About to add room passive effects", WLog.LogLevel.verbose);
            foreach (RoomAffixData entityRoomAffix in roomEntityAffixes)
            {
                // allTiersAtT0 affixes read their id at T0; the effect id is read at T0 for
                // all-tier entity affixes, otherwise at the map tier.
                Tier compatibleTier = entityRoomAffix.allTiersAtT0 ? Tier.T0 : mapTier;
                string entityAffixId = (string) entityRoomAffix.valuesPerTier[compatibleTier].Find(x => x.label == "affixId").value;
                var affixData = entityAffixData.Find(x => x.Id == entityAffixId);
                string passiveId = affixData.allTiers ? affixData.effectsPerTier[Tier.T0].effectId : affixData.effectsPerTier[mapTier].effectId;
                room.AddRoomPassiveEffect(passiveId);
                WLog.Log("Adding room passive effect: " + passiveId, WLog.LogLevel.verbose);
            }
        }
        
        foreach (var passivelyPlayerAfflictingAffixData in room.RoomAffixData.FindAll(x => x.affixType == RoomAffixData.RoomAffixType.playerAfflictedBy))
        {
            string effectId = (string)passivelyPlayerAfflictingAffixData.GetAffixValue("effectId", mapTier).value;
            room.AddRoomLastingEffect(effectId);
        }
    }

    #endregion

    /// <summary>
    /// Places entities on monster spawn points in order from a random offset of 0 to 9, wrapping
    /// around.
    /// </summary>
    public void PositionEntities(List<TranspositionEntity> entities, MapRoom room)
    {
        int start = UnityEngine.Random.Range(0, 10);

        for (int i = 0; i < entities.Count; i++)
        {
            // With 4 spawn points and offset 6, entity 0 goes to point 2 and entity 1 to point 3.
            int randomIndex = i + start;

            while (randomIndex >= room.MonsterSpawnPoints.Length)
            {
                randomIndex -= room.MonsterSpawnPoints.Length;
            }

            Position2D pos = room.MonsterSpawnPoints[randomIndex];
            entities[i].SetPosition(pos);
        }
    }

    /// <summary>
    /// Sets quality and adds the quality's affix count of random passives drawn from the tier list.
    /// </summary>
    private void SetEntityQualityAndQualityAffixes(TranspositionEntity entity, Tier tier, List<EntityAffixData> tierCompatibleAffixes, Quality quality)
    {
        int qualityAffixCount = _proceduralGenSo.GetEnemyQualityParams(quality).affixCount;
        entity.SetQuality(quality);
        int foundCount = 0;
        // cycle is shared by all affixes, giving 1000 tries for the whole call.
        int cycle = 0;
        for (int i = 0; i < qualityAffixCount; i++)
        {
            // No more affixes are added than the list holds.
            if (foundCount >= tierCompatibleAffixes.Count)
            {
                break;
            }

            EntityAffixData affixData = null;
            string toAdd = "";

            int rand = -1;
            // Draws repeat while the affix cannot be rolled, has an incompatible tag, lacks a
            // required tag or is already present.
            while (rand == -1 || entity.PassiveEffects.Contains(toAdd))
            {
                if (cycle > 1000)
                {
                    string positives = "";
                    foreach (var positive in entity.PassiveEffects)
                    {
                        positives += positive + "; ";
                    }
                    WLog.LogError("Couldn't find compatible affixes for tier " + tier + " " + quality + " " +
                                  entity.Id + " after 1000 iterations. It has the following passive effects:\n" + positives, WLog.LogLevel.fundamental);
                    break;
                }
                cycle++;
                rand = UnityEngine.Random.Range(0, tierCompatibleAffixes.Count);
                affixData = tierCompatibleAffixes[rand];
                toAdd = affixData.allTiers ? affixData.effectsPerTier[Tier.T0].effectId : affixData.effectsPerTier[tier].effectId;
            
                if (!affixData.canBeRolledFor || (affixData.incompatibleTags & entity.Tags) != 0 || (affixData.requiredTags & entity.Tags) != affixData.requiredTags)
                {
                    rand = -1;
                }
            }

            if (cycle > 1000)
            {
                break;
            }
            
            entity.PassiveEffects.Add(toAdd);
            foundCount++;
        }
    }

    /// <summary>
    /// Returns the faction mask for the encounter; a containsMonsterFamilies affix replaces it with
    /// random families and adds them to the affix description.
    /// </summary>
    private Faction HandleFamilyConstraintAffix(Faction monsterFactions, MapRoom room, Tier mapTier)
    {
        var affix = room.RoomAffixData.Find(x => x.affixType == RoomAffixData.RoomAffixType.containsMonsterFamilies);
        if (affix != null)
        {
            var factions = CollectionsUtility.GetValues<Faction>().ToList();
            var matchingFactions = new List<Faction>();
            // Candidates are factions other than "other" that are allowed by the mask, or all of
            // them when it is zero.
            for (int i = 0; i < factions.Count; i++)
            {
                var faction = factions[i];
                if (faction != Faction.other && ((monsterFactions == 0 || (monsterFactions & faction) != 0)))
                {
                    matchingFactions.Add(faction);
                    WLog.Log("Checking family " + faction, WLog.LogLevel.verbose);
                }
            }

            // Keeps only the "other" flag before adding rolled families.
            monsterFactions &= Faction.other; // remove encounter families
            
            WLog.Log("Monster factions = " + monsterFactions, WLog.LogLevel.verbose);
            int affixValue = (int)(long) affix.GetAffixValue("qty", mapTier).value;
            string factionString = "";
            // qty distinct families are picked, giving descriptions like " A, B or C".
            for (int i = 0; i < affixValue; i++)
            {
                WLog.Log("Matching factions count = " + matchingFactions.Count, WLog.LogLevel.verbose);
                int randIndex = UnityEngine.Random.Range(0, matchingFactions.Count);
                WLog.Log("Rand = " + randIndex, WLog.LogLevel.verbose);
                Faction faction = matchingFactions[randIndex];
                WLog.Log("Rolled family = "  + faction, WLog.LogLevel.verbose);
                monsterFactions |= faction;
                WLog.Log("Monster factions is now = " + monsterFactions, WLog.LogLevel.verbose);
                matchingFactions.RemoveAt(randIndex);

                if (string.IsNullOrEmpty(factionString))
                {
                    factionString += " " + DescriptionParser.GetMonsterFamilyLabel(faction);    
                }
                else if (i == affixValue - 1)
                {
                    factionString += " or " + DescriptionParser.GetMonsterFamilyLabel(faction);
                }
                else
                {
                    factionString += ", " + DescriptionParser.GetMonsterFamilyLabel(faction);
                }
            }

            // The affix description is modified on the affix object.
            affix.description += factionString;
            WLog.Log(affix.description, WLog.LogLevel.fundamental);
        }


        return monsterFactions;
    }

    /// <summary>
    /// Handles patient affixes that change the room grid; currently the haunted affix adds Glitch
    /// tiles.
    /// </summary>
    private void HandleSpecialPatientAffixes(Dictionary<string, Tier> patientAffixes, MapRoom room)
    {
        if (CollectionsUtility.NullOrEmpty(patientAffixes))
        {
            return;
        }

        if (patientAffixes.ContainsKey("Unique_PatientIsHaunted"))
        {
            float tilePercentage = 0.06f;
            // Glitch count is 6% of the tiles, rounded: a 10 × 12 grid gives 7.
            int positionCount = Mathf.RoundToInt((room.GetGrid().Width * room.GetGrid().Height) * tilePercentage);
            var glitchedPositions = new List<Position2D>();
            var tiles = room.GetGrid().GetMatrix().Cast<Tile>().ToArray();
            // Exit tiles and their neighbours cannot glitch.
            List<Position2D> exitTiles = room.GetAllExitTiles();
            var positionsToAvoid = new List<Position2D>();
            positionsToAvoid.AddRange(exitTiles);
            
            foreach (var exitTile in exitTiles)
            {
                List<Tile> adj = room.GetGrid().GetAdjacentTiles(exitTile);
                if (!CollectionsUtility.NullOrEmpty(adj))
                {
                    foreach (var tile in adj)
                    {
                        if (!positionsToAvoid.Contains(tile.Position))
                        {
                            positionsToAvoid.Add(tile.Position);
                        }
                    }
                }
            }

            // Glitched tiles are traversable and picked without repetition.
            var glitchableTiles = tiles.Where(x => x.Traversable && !positionsToAvoid.Contains(x.Position)).ToList();
            for (int i = 0; i < positionCount; i++)
            {
                if (glitchableTiles.Count <= 0)
                {
                    break;
                }

                var randomTile = glitchableTiles.GetRandom();
                glitchedPositions.Add(randomTile.Position);
                glitchableTiles.Remove(randomTile);
            }
            
            if (room.TileEffectData == null)
            {
                room.TileEffectData = new Dictionary<string, List<Position2D>>();
            }
            
            // Dictionary.Add throws if a Glitch entry already exists.
            room.TileEffectData.Add("Glitch", glitchedPositions);
        }
    }

    /// <summary>
    /// Adds secondary objective chests to a room that has an AddSecondaryObjectives event; it fills
    /// missing caches first so it works after a premade map or fresh instance.
    /// </summary>
    public void GenerateExtraRoomContent(MapRoom room, MapInformationData informationData, MindMap mindMap, Dictionary<string, Tier> patientAffixes)
    {
        // Each cache is rebuilt only when null.
        if (_compatibleUnlockConditions == null)
        {
            _compatibleUnlockConditions = _gameDataDb.GetUnlockConditions().Where(x => x.minTier <= mindMap.MapTier && (x.compatibleBiomes & _mapInformationData.biome) != 0)
                .ToList();    
        }

        if (_rewardInteractions == null)
        {
            _rewardInteractions = ReturnInteractionsPerTier(InteractionType.REWARD);
        }

        if (_entityAffixDb == null)
        {
            _entityAffixDb = _gameDataDb.GetAllEntityAffixData()[mindMap.MapTier];
        }

        if (_patientAffixData == null)
        {
            _patientAffixData = new List<ProcGenPatientAffixData>();

            if (patientAffixes != null)
            {
                foreach (string idAffix in patientAffixes.Keys)
                {
                    PatientAffixData data = _gameDataDb.GetPatientAffixInstance(idAffix);
                    _patientAffixData.Add(new ProcGenPatientAffixData(data, patientAffixes[idAffix]));
                }
            }
        }
        
        // The event's intParam sets how many chests are tried.
        var secondaryObjectiveEvent = room.ExploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.AddSecondaryObjectives);
        if (secondaryObjectiveEvent != null && _gameState.isInitialized && _gameState.progressionState.progressionUnlocks.HasCompleted("Room secondary objectives"))
        {
            // Already placed objectives are excluded from later rolls.
            var existingSecondaryObjectives = room.GetSecondaryObjectiveChests().Select(entity => entity.StatusComponent.UnlockCondition.unlockConditionData.Id).ToList();
            for (int i = 0; i < secondaryObjectiveEvent.intParam; i++)
            {
                var secondaryObjectivechestEntity = SetupRoomSecondaryObjective(room, mindMap.MapTier, _compatibleUnlockConditions, informationData, _rewardInteractions, _biomeSo.GetBiomeData(informationData.biome), _entityAffixDb, _patientAffixData, existingSecondaryObjectives);
                if (secondaryObjectivechestEntity != null)
                {
                    room.AddSecondaryObjectiveChestEntity(secondaryObjectivechestEntity);    
                    // Each new objective is added so the next roll avoids it.
                    existingSecondaryObjectives.Add(secondaryObjectivechestEntity.StatusComponent.UnlockCondition.unlockConditionData.Id);
                }
            }
        }
    }

    /// <summary>
    /// Spawns exactly count bad thoughts from the biome weights, cycling through the pool, at
    /// Position2D.zero; returns null without information data.
    /// </summary>
    public List<TranspositionEntity> SpawnBadThoughts(MapRoom room, MapInformationData informationData, MindMap mindMap, int count)
    {
        if (informationData == null)
        {
            return null;
        }
        
        var biomeData = _biomeSo.GetBiomeData(informationData.biome);
        Dictionary<string, float> destructibles = biomeData.GetBadThoughtWeights(mindMap.MapTier);

        return GenericGenerateInteractibles(new Vector2Int(count, count), new[] { Position2D.zero },
            destructibles, mindMap.MapTier, informationData, room, biomeData, true, true);
    }

    /// <summary>
    /// Rolls items for a reward id: value is the middle of its tier range, the count is drawn
    /// inclusively, and item types come from the reward flags.
    /// </summary>
    private Reward GenerateRandomInteractionReward(string rewardId, MapInformationData mapInformationData, Quality entityQuality)
    {
        var rewardData = _gameDataDb.GetRewardInstance(rewardId);
        var tierValueRange = _proceduralGenSo.GetTierValueRange(rewardData.tier);
        // A tier range of (10, 20) gives a value of 15.
        int averageTierValue = (tierValueRange.x + tierValueRange.y) / 2;
        var typeToProbabilityDict = GetItemTypeProbabilityFromReward(rewardData);
        GenericItem.eItemType compatibleItemTypes = GetCompatibleItemTypesFromReward(rewardData);
        List<ConstrainedItemGenerationParams> constrainedParams = null;
        // Above-normal entity quality forces that quality on the items.
        if ((int)entityQuality > 0)
        {
            constrainedParams = new List<ConstrainedItemGenerationParams>();
            constrainedParams.Add(new ConstrainedItemGenerationParams(GenericItem.eItemType.undefined, "", (int)entityQuality));
        }
        var items = _proceduralGenSo.GenerateItemRewards(rewardData.tier, averageTierValue, UnityEngine.Random.Range(rewardData.minRewardQuantity, rewardData.maxRewardQuantity + 1), compatibleItemTypes, -1, _mapInformationData?.neuralActivityEnhanceLevel ?? 0, mapInformationData.bonusItemRarity, null, typeToProbabilityDict, constrainedParams);
        foreach (var item in items)
        {
            WLog.Log("Chest reward = " + item.GetDataId(), WLog.LogLevel.verbose);
        }
        
        return new Reward(items);
    }

    /// <summary>
    /// Each reward flag adds its item type with weight 1, so types are equally likely.
    /// </summary>
    private Dictionary<GenericItem.eItemType, float> GetItemTypeProbabilityFromReward(ProceduralRewardData proceduralRewardData)
    {
        var dic = new Dictionary<GenericItem.eItemType, float>();
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.SYNAPSE) != 0)
        {
            dic.Add(GenericItem.eItemType.synapse, 1);
        }
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.GEAR_ITEM) != 0)
        {
            dic.Add(GenericItem.eItemType.gear, 1);
        }

        if ((proceduralRewardData.rewardType & ePotentialRewardType.ANKH) != 0)
        {
            dic.Add(GenericItem.eItemType.ankh, 1);
        }
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.CURRENCY_ITEM) != 0)
        {
            dic.Add(GenericItem.eItemType.currencyItem, 1);
        }
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.PONDER_SHARD) != 0)
        {
            dic.Add(GenericItem.eItemType.ponderShard, 1);
        }
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.NEURAL_KEY) != 0)
        {
            dic.Add(GenericItem.eItemType.neuralKey, 1);
        }
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.FUSION_CATALYST) != 0)
        {
            dic.Add(GenericItem.eItemType.fusionCatalyst, 1);
        }

        if ((proceduralRewardData.rewardType & ePotentialRewardType.EVIDENCE) != 0)
        {
            dic.Add(GenericItem.eItemType.evidence, 1);
        }

        return dic;
    }

    /// <summary>
    /// Combines the reward flags into an item type mask.
    /// </summary>
    private GenericItem.eItemType GetCompatibleItemTypesFromReward(ProceduralRewardData proceduralRewardData)
    {
        GenericItem.eItemType returnedType = 0;

        if ((proceduralRewardData.rewardType & ePotentialRewardType.SYNAPSE) != 0)
        {
            returnedType |= GenericItem.eItemType.synapse;
        }

        if ((proceduralRewardData.rewardType & ePotentialRewardType.GEAR_ITEM) != 0)
        {
            returnedType |= GenericItem.eItemType.gear;
        }

        if ((proceduralRewardData.rewardType & ePotentialRewardType.ANKH) != 0)
        {
            returnedType |= GenericItem.eItemType.ankh;
        }
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.CURRENCY_ITEM) != 0)
        {
            returnedType |= GenericItem.eItemType.currencyItem;
        }
        
        if ((proceduralRewardData.rewardType & ePotentialRewardType.PONDER_SHARD) != 0)
        {
            returnedType |= GenericItem.eItemType.ponderShard;
        }

        if ((proceduralRewardData.rewardType & ePotentialRewardType.NEURAL_KEY) != 0)
        {
            returnedType |= GenericItem.eItemType.neuralKey;
        }

        if ((proceduralRewardData.rewardType & ePotentialRewardType.FUSION_CATALYST) != 0)
        {
            returnedType |= GenericItem.eItemType.fusionCatalyst;
        }

        if ((proceduralRewardData.rewardType & ePotentialRewardType.EVIDENCE) != 0)
        {
            returnedType |= GenericItem.eItemType.evidence;
        }

        return returnedType;
    }

    /// <summary>
    /// Maps quality to a chest id; unlisted qualities fall back to the normal chest.
    /// </summary>
    private string GetChestIdFromQuality(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL or Quality.UNCOMMON:
                return "Chest_Normal";
            case Quality.RARE:
                return "Chest_Rare";
            case Quality.EPIC:
                return "Chest_Epic";
            case Quality.LEGENDARY:
                return "Chest_Legendary";
            default:
                return "Chest_Normal";
        }
    }

    #endregion
}
