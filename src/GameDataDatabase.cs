/*
 * Loads every kind of game content record from the save manager once at startup into id-keyed
 * dictionaries, then hands out copies of those records to the rest of the game. Awake finds the
 * GameDataSaveManager, fills all dictionaries in a fixed order, and only then initializes the
 * procedural generation asset with this database, the GameState and the AffixInterpreter. Most
 * single-item getters clone a stored prototype, so callers can change their copy without touching
 * the table; some throw on an unknown id while others return null. Batch getters copy whole
 * tables, though a few hand back the stored objects or dictionaries themselves. Entity affixes are
 * grouped by tier rather than by id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Tiles;

/// <summary>
/// Inherits from DontDestroyOnLoad with itself as the type argument, and Awake calls the inherited
/// DontDestroyObjectOnLoad before loading any data. Every dictionary below stays null until
/// PopulateDatabases runs. That is why the Exists helpers use null-conditional lookups and answer
/// false instead of throwing when called too early.
/// </summary>
public class GameDataDatabase : DontDestroyOnLoad<GameDataDatabase>
{
    /// <summary>
    /// Initialized at the end of Awake, after every dictionary is filled. It is handed this
    /// database plus whatever GameState and AffixInterpreter FindObjectOfType returns at that
    /// moment.
    /// </summary>
    public ProceduralGenerationScriptableObject proceduralGenerationSo;
    public BiomeScriptableObject biomeSo;
    /// <summary>
    /// Passed into the constructor of every TranspositionEntity and TranspositionActor built in
    /// PopulateEntityAndActorDatabase. Whatever is assigned here when Awake runs is what every
    /// stored entity and actor receives.
    /// </summary>
    public IconsScriptableObject iconsSo;

    #region Data stuctures fed by Procedural Generation

    /// <summary>
    /// Found in Awake and read by every populator through GetDataFromFile. It must be resolved
    /// before PopulateDatabases is called, or the first GetDataFromFile call dereferences null.
    /// </summary>
    private GameDataSaveManager _saveManager;

    /// <summary>
    /// Holds constructed Effect objects rather than the raw EffectData. Each one is built with a
    /// fixed target mask at load time, and GetEffectInstance returns clones of these.
    /// </summary>
    private Dictionary<string, Mitevel.Transposition.Effect> _effectDatabase;
    private Dictionary<string, AreaOfEffect> _aoeDatabase;
    private Dictionary<string, Mitevel.Transposition.Skill> _skillDatabase;
    /// <summary>
    /// Filled together with the actor table from one TranspositionEntityData source. Each record
    /// goes into exactly one of the two tables, depending on its entityType.
    /// </summary>
    private Dictionary<string, Mitevel.Transposition.TranspositionEntity> _entityDatabase;
    /// <summary>
    /// Actors are stored with their skills already cloned, configured for AI and sorted, so every
    /// clone taken from here starts with that skill order.
    /// </summary>
    private Dictionary<string, Mitevel.Transposition.TranspositionActor> _actorDatabase;
    /// <summary>
    /// Stores MapRoom objects constructed from MapRoomData, not the data itself.
    /// </summary>
    private Dictionary<string, MapRoom> _roomDatabase;
    /// <summary>
    /// From here down, most tables store the loaded objects exactly as GetDataFromFile returned
    /// them, without wrapping, and the getters clone from them.
    /// </summary>
    private Dictionary<string, Mitevel.Transposition.MapEditor.MapLayoutDataOld> _mapLayoutDatabase;
    private Dictionary<string, Mitevel.Transposition.EntityGroupData> _entityGroupDatabase;
    private Dictionary<string, EntityInteractionData> _entityInteractionDatabase;
    private Dictionary<string, SynapseData> _synapseDatabase;
    private Dictionary<string, GearData> _gearDatabase;
    private Dictionary<string, ProceduralRewardData> _rewardDatabase;
    private Dictionary<string, Patient> _patientDatabase;
    private Dictionary<string, SimpleItemizable> _itemDatabase;
    private Dictionary<string, AreaMap> _areaMapDatabase;
    private Dictionary<string, ItemAffix> _itemAffixDatabase;
    private Dictionary<string, ThoughtScene> _thoughtSceneDatabase;
    private Dictionary<string, Dialogue> _dialogueDatabase;
    private Dictionary<string, StorytellingEvent> _storytellingEventDatabase;
    private Dictionary<string, GameEvent> _gameEventDatabase;
    private Dictionary<string, TimeEvent> _timeEventDatabase;
    private Dictionary<string, TranspositionDialogue> _transpositionDialogueDatabase;
    private Dictionary<string, RoomAffixData> _roomAffixDatabase;
    private Dictionary<string, PatientAffixData> _patientAffixDatabase;
    private Dictionary<string, TileEffectData> _tileEffectDatabase;
    private Dictionary<string, Stunt> _stuntDatabase;
    private Dictionary<string, TranspositionMerchantTrade> _merchantTradeDatabase;
    private Dictionary<string, PatientThoughtTextList> _patientThoughtTextDatabase;
    private Dictionary<string, UnlockConditionData> _unlockConditionDatabase;
    private Dictionary<string, ObjectiveData> _objectiveDatabase;
    private Dictionary<string, Mitevel.Transposition.MapEditor.MindMapData> _mindMapDatabase;
    /// <summary>
    /// Holds map objectives keyed by id; it is filled by PopulateMapObjectiveDatabase and read by
    /// GetMapObjectiveData and GetAllMapObjectiveData.
    /// </summary>
    private Dictionary<string, MapObjectiveData> _mapObjectiveData;
    private Dictionary<string, TransposerLogData> _transposerLogDatabase;
    private Dictionary<string, UniqueItemData> _uniqueItemDatabase;
    private Dictionary<string, AttributeInfo> _attributeInfoDatabase;
    private Dictionary<string, EffectInfo> _effectInfoDatabase;
    private Dictionary<string, ExploreRoomEvent> _exploreRoomEventDatabase;
    private Dictionary<string, AreaEvent> _areaEventDatabase;
    private Dictionary<string, BroadcastMessageData> _broadcastMessageData;
    private Dictionary<string, GlossaryData> _glossaryData;
    /// <summary>
    /// Keyed by tier instead of by id, with one list per tier seeded up front. The same
    /// EntityAffixData object can sit in several lists at once, so a change made through one tier's
    /// list is visible in every other list that holds it.
    /// </summary>
    private Dictionary<Tier, List<EntityAffixData>> _entityAffixDatabase;

    #endregion

    /// <summary>
    /// Order matters here. The save manager must be found before populating, because every
    /// populator reads from it. The procedural generation asset is initialized last, so it receives
    /// this database with all tables already filled.
    /// </summary>
    private void Awake()
    {
        // FindObjectOfType returns the first active GameDataSaveManager in the loaded scenes, so
        // one must already exist when this Awake runs.
        _saveManager = FindObjectOfType<GameDataSaveManager>();

        DontDestroyObjectOnLoad();

        PopulateDatabases();

        proceduralGenerationSo.Initialize(this, FindObjectOfType<GameState>(), FindObjectOfType<AffixInterpreter>());
    }

    #region Instancers

    /// <summary>
    /// Uses the dictionary indexer, so an unknown id throws KeyNotFoundException instead of
    /// returning null. The clone keeps any changes the caller makes out of the stored effect.
    /// </summary>
    public Mitevel.Transposition.Effect GetEffectInstance(string id)
    {
        return _effectDatabase[id].Clone();
    }

    public AreaOfEffect GetAoeInstance(string id)
    {
        return _aoeDatabase[id].Clone();
    }

    public Mitevel.Transposition.Skill GetSkillInstance(string id)
    {
        return _skillDatabase[id].Clone();
    }

    /// <summary>
    /// The null-conditional lookup with the ?? fallback answers false both for an unknown id and
    /// for a call made before PopulateDatabases has created the table.
    /// </summary>
    public bool ExistsEntity(string id)
    {
        return _entityDatabase?.ContainsKey(id) ?? false;
    }

    /// <summary>
    /// Throws KeyNotFoundException for an id that is not an Entity-type record; actors live in a
    /// separate table and are not found here. GetEntityOrActorInstance searches both tables.
    /// </summary>
    public Mitevel.Transposition.TranspositionEntity GetEntityInstance(string id)
    {
        return _entityDatabase[id].Clone(false);
    }

    public bool ExistsActor(string id)
    {
        return _actorDatabase?.ContainsKey(id) ?? false;
    }

    /// <summary>
    /// A named id must exist in the actor table or the indexer throws. An empty or null id takes
    /// the random branch instead.
    /// </summary>
    public Mitevel.Transposition.TranspositionActor GetActorInstance(string id)
    {
        // In case of an empty string passed, we give a random actor except for player
        if (string.IsNullOrEmpty(id))
        {
            var allActors = _actorDatabase.Values.ToArray();
            // The integer overload of Unity's Random.Range includes its minimum and excludes its
            // maximum. With five actors the call picks index 1, 2, 3 or 4, and never index 0, the
            // first value in the dictionary's enumeration order.
            var playerActorIndex = Random.Range(1, allActors.Length);
            // Do not generate loot by default
            // And do not include skills by default (would need clone too, and generate costs each time)
            return allActors[playerActorIndex].Clone(false, false);
        }

        // Do not generate loot by default
        return _actorDatabase[id].Clone(false, false);
    }

    /// <summary>
    /// Checks the entity table first and the actor table second, so an id found in both would
    /// resolve to the entity. An unmatched id is logged as an error and returns null rather than
    /// throwing, unlike GetEntityInstance and GetActorInstance.
    /// </summary>
    public Mitevel.Transposition.TranspositionEntity GetEntityOrActorInstance(string id)
    {
        if (_entityDatabase.ContainsKey(id))
        {
            return _entityDatabase[id].Clone(false);
        }
        else if (_actorDatabase.ContainsKey(id))
        {
            // The actor comes back typed as its base TranspositionEntity. Callers that need actor
            // members must cast it.
            return _actorDatabase[id].Clone(false, false);
        }

        Debug.LogError("GetEntityOrActorInstance for id " + id + " - no match in any of the lists");
        return null;
    }

    /// <summary>
    /// Throws KeyNotFoundException on an unknown id. The room is cloned from the MapRoom built at
    /// load time.
    /// </summary>
    public MapRoom GetRoomInstance(string id)
    {
        return _roomDatabase[id].Clone();
    }

    /// <summary>
    /// Clone returns a wider type here, and the as cast gives null rather than an exception if the
    /// clone is not a SimpleItemizable. The indexer still throws for an unknown id.
    /// </summary>
    public SimpleItemizable GetItemInstance(string id)
    {
        return _itemDatabase[id].Clone() as SimpleItemizable;
    }

    /// <summary>
    /// Map layouts, entity groups and entity interactions are stored as loaded and cloned on every
    /// request. Each of these getters throws for an unknown id.
    /// </summary>
    public Mitevel.Transposition.MapEditor.MapLayoutDataOld GetMapLayoutInstance(string id)
    {
        return _mapLayoutDatabase[id].Clone() as Mitevel.Transposition.MapEditor.MapLayoutDataOld;
    }

    public Mitevel.Transposition.EntityGroupData GetEntityGroupInstance(string id)
    {
        return _entityGroupDatabase[id].Clone() as Mitevel.Transposition.EntityGroupData;
    }

    public EntityInteractionData GetEntityInteractionInstance(string id)
    {
        return _entityInteractionDatabase[id].Clone() as EntityInteractionData;
    }

    /// <summary>
    /// Safe to call before population; it returns false in that case, just like the other Exists
    /// helpers.
    /// </summary>
    public bool ExistsSynapse(string id)
    {
        return _synapseDatabase?.ContainsKey(id) ?? false;
    }

    /// <summary>
    /// Clones the stored SynapseData and wraps the copy in a new Synapse that also receives this
    /// database. Every call therefore yields an independent Synapse.
    /// </summary>
    public Synapse GetSynapseInstance(string id)
    {
        return new Synapse(_synapseDatabase[id].Clone() as SynapseData, this);
    }

    public bool ExistsGear(string id)
    {
        return _gearDatabase?.ContainsKey(id) ?? false;
    }

    /// <summary>
    /// Builds a Gear wrapper around a cloned GearData and this database. Use GetGearDataInstance
    /// when only the bare data copy is needed.
    /// </summary>
    public Gear GetGearInstance(string id)
    {
        return new Gear(_gearDatabase[id].Clone() as GearData, this);
    }

    public GearData GetGearDataInstance(string id)
    {
        return _gearDatabase[id].Clone() as GearData;
    }

    /// <summary>
    /// Unique item data is cloned like other records. An unknown id throws because the indexer is
    /// used without a ContainsKey check.
    /// </summary>
    public UniqueItemData GetUniqueItemDataInstance(string id)
    {
        return _uniqueItemDatabase[id].Clone() as UniqueItemData;
    }

    public ProceduralRewardData GetRewardInstance(string id)
    {
        return _rewardDatabase[id].Clone() as ProceduralRewardData;
    }

    /// <summary>
    /// From here on, most getters check ContainsKey first and return null for an unknown id.
    /// Callers must handle null instead of catching an exception.
    /// </summary>
    public Patient GetPatientInstance(string id)
    {
        if (!_patientDatabase.ContainsKey(id))
        {
            return null;
        }
        return _patientDatabase[id].Clone() as Patient;
    }

    public AreaMap GetAreaMapInstance(string id)
    {
        if (!_areaMapDatabase.ContainsKey(id))
        {
            return null;
        }
        return _areaMapDatabase[id].Clone() as AreaMap;
    }

    public bool ExistsAffix(string id)
    {
        return _itemAffixDatabase?.ContainsKey(id) ?? false;
    }

    /// <summary>
    /// Missing affix ids are reported through WLog as a warning at the fundamental level before
    /// null is returned, so a lookup failure shows in the log.
    /// </summary>
    public ItemAffix GetAffixInstance(string id)
    {
        if (!_itemAffixDatabase.ContainsKey(id))
        {
            WLog.LogWarning("Couldn't find affix instance for affix id " + id, WLog.LogLevel.fundamental);
            return null;
        }
        return _itemAffixDatabase[id].Clone() as ItemAffix;
    }

    public ThoughtScene GetThoughtSceneInstance(string id)
    {
        if (!_thoughtSceneDatabase.ContainsKey(id))
        {
            return null;
        }
        return _thoughtSceneDatabase[id].Clone() as ThoughtScene;
    }

    public Dialogue GetDialogueInstance(string id)
    {
        if (!_dialogueDatabase.ContainsKey(id))
        {
            return null;
        }
        return _dialogueDatabase[id].Clone() as Dialogue;
    }

    public StorytellingEvent GetStorytellingEventInstance(string id)
    {
        if (!_storytellingEventDatabase.ContainsKey(id))
        {
            return null;
        }
        return _storytellingEventDatabase[id].Clone() as StorytellingEvent;
    }

    public GameEvent GetGameEventInstance(string id)
    {
        if (!_gameEventDatabase.ContainsKey(id))
        {
            return null;
        }
        return _gameEventDatabase[id].Clone() as GameEvent;
    }

    /// <summary>
    /// A missing id logs the id being searched for through WLog and then returns null. A found
    /// dialogue is returned without logging.
    /// </summary>
    public TranspositionDialogue GetTranspositionDialogueInstance(string id)
    {
        if (!_transpositionDialogueDatabase.ContainsKey(id))
        {
            WLog.Log("Searching for dialogue " + id, WLog.LogLevel.fundamental);
            return null;
        }
        return _transpositionDialogueDatabase[id].Clone() as TranspositionDialogue;
    }

    public RoomAffixData GetRoomAffixInstance(string id)
    {
        if (!_roomAffixDatabase.ContainsKey(id))
        {
            return null;
        }
        return _roomAffixDatabase[id].Clone() as RoomAffixData;
    }

    public bool ExistsPatientAffix(string id)
    {
        return _patientAffixDatabase?.ContainsKey(id) ?? false;
    }

    public PatientAffixData GetPatientAffixInstance(string id)
    {
        if (!_patientAffixDatabase.ContainsKey(id))
        {
            return null;
        }
        return _patientAffixDatabase[id].Clone() as PatientAffixData;
    }

    public TileEffectData GetTileEffectDataInstance(string id)
    {
        if (!_tileEffectDatabase.ContainsKey(id))
        {
            return null;
        }
        return _tileEffectDatabase[id].Clone() as TileEffectData;
    }

    public Stunt GetStuntInstance(string id)
    {
        if (!_stuntDatabase.ContainsKey(id))
        {
            return null;
        }
        return _stuntDatabase[id].Clone() as Stunt;
    }

    /// <summary>
    /// Clones the stored trade. GetMerchantTrades, by contrast, returns the stored trade objects
    /// themselves.
    /// </summary>
    public TranspositionMerchantTrade GetMerchantTrade(string id)
    {
        if (!_merchantTradeDatabase.ContainsKey(id))
        {
            return null;
        }
        return _merchantTradeDatabase[id].Clone() as TranspositionMerchantTrade;
    }

    public PatientThoughtTextList GetPatientThoughtTextList(string id)
    {
        if (!_patientThoughtTextDatabase.ContainsKey(id))
        {
            return null;
        }
        return _patientThoughtTextDatabase[id].Clone() as PatientThoughtTextList;
    }

    public UnlockConditionData GetUnlockConditionData(string id)
    {
        if (!_unlockConditionDatabase.ContainsKey(id))
        {
            return null;
        }
        return _unlockConditionDatabase[id].Clone() as UnlockConditionData;
    }

    public ObjectiveData GetObjectiveData(string id)
    {
        if (!_objectiveDatabase.ContainsKey(id))
        {
            return null;
        }
        return _objectiveDatabase[id].Clone() as ObjectiveData;
    }

    /// <summary>
    /// Returns a clone, whereas GetMindMaps hands out the stored MindMapData objects directly.
    /// </summary>
    public Mitevel.Transposition.MapEditor.MindMapData GetMindMapData(string id)
    {
        if (!_mindMapDatabase.ContainsKey(id))
        {
            return null;
        }

        return _mindMapDatabase[id].Clone() as Mitevel.Transposition.MapEditor.MindMapData;
    }

    public MapObjectiveData GetMapObjectiveData(string id)
    {
        if (!_mapObjectiveData.ContainsKey(id))
        {
            return null;
        }

        return _mapObjectiveData[id].Clone() as MapObjectiveData;
    }

    public ExploreRoomEvent GetExploreRoomEvent(string id)
    {
        if (!_exploreRoomEventDatabase.ContainsKey(id))
        {
            return null;
        }

        return _exploreRoomEventDatabase[id].Clone() as ExploreRoomEvent;
    }

    public AreaEvent GetAreaEvent(string id)
    {
        if (!_areaEventDatabase.ContainsKey(id))
        {
            return null;
        }

        return _areaEventDatabase[id].Clone() as AreaEvent;
    }

    public BroadcastMessageData GetBroadcastMessage(string id)
    {
        if (!_broadcastMessageData.ContainsKey(id))
        {
            return null;
        }

        return _broadcastMessageData[id].Clone() as BroadcastMessageData;
    }

    public GlossaryData GetGlossaryData(string id)
    {
        if (!_glossaryData.ContainsKey(id))
        {
            return null;
        }

        return _glossaryData[id].Clone() as GlossaryData;
    }

    /// <summary>
    /// Unlike the Exists helpers, this has no null guard on the dictionary, so it needs
    /// PopulateDatabases to have run first.
    /// </summary>
    public bool HasAttributeInfo(string id)
    {
        return _attributeInfoDatabase.ContainsKey(id);
    }

    public AttributeInfo GetAttributeInfo(string id)
    {
        if (!_attributeInfoDatabase.ContainsKey(id))
        {
            return null;
        }
        return _attributeInfoDatabase[id].Clone() as AttributeInfo;
    }

    /// <summary>
    /// Like HasAttributeInfo, this dereferences the dictionary directly and needs the table to be
    /// populated.
    /// </summary>
    public bool HasEffectInfo(string id)
    {
        return _effectInfoDatabase.ContainsKey(id);
    }

    public EffectInfo GetEffectInfo(string id)
    {
        if (!_effectInfoDatabase.ContainsKey(id))
        {
            return null;
        }
        return _effectInfoDatabase[id].Clone() as EffectInfo;
    }

    #endregion

    #region Batch Getters

    /// <summary>
    /// Sizes the array from the table's count and fills it in the dictionary's enumeration order,
    /// cloning each value. An empty table yields a zero-length array, not null.
    /// </summary>
    public AreaOfEffect[] GetAoes()
    {
        AreaOfEffect[] output = new AreaOfEffect[_aoeDatabase.Values.Count];
        int count = 0;
        foreach (AreaOfEffect entity in _aoeDatabase.Values)
        {
            output[count] = entity.Clone();
            count++;
        }
        return output;
    }

    public Mitevel.Transposition.MapEditor.MapLayoutDataOld[] GetMapLayouts()
    {
        Mitevel.Transposition.MapEditor.MapLayoutDataOld[] output = new Mitevel.Transposition.MapEditor.MapLayoutDataOld[this._mapLayoutDatabase.Values.Count];
        int count = 0;
        foreach (Mitevel.Transposition.MapEditor.MapLayoutDataOld entity in this._mapLayoutDatabase.Values)
        {
            output[count] = entity.Clone() as Mitevel.Transposition.MapEditor.MapLayoutDataOld;
            count++;
        }
        return output;
    }

    public Mitevel.Transposition.EntityGroupData[] GetEntityGroups()
    {
        Mitevel.Transposition.EntityGroupData[] output = new Mitevel.Transposition.EntityGroupData[this._entityGroupDatabase.Values.Count];
        int count = 0;
        foreach (Mitevel.Transposition.EntityGroupData entityGroup in this._entityGroupDatabase.Values)
        {
            output[count] = entityGroup.Clone() as Mitevel.Transposition.EntityGroupData;
            count++;
        }
        return output;
    }

    public EntityInteractionData[] GetEntityInteractions()
    {
        EntityInteractionData[] output = new EntityInteractionData[_entityInteractionDatabase.Values.Count];
        int count = 0;
        foreach (EntityInteractionData entityInteraction in this._entityInteractionDatabase.Values)
        {
            output[count] = entityInteraction.Clone() as EntityInteractionData;
            count++;
        }
        return output;
    }

    /// <summary>
    /// Returns a new array of the current skill ids. Changing the array does not affect the skill
    /// table.
    /// </summary>
    public string[] GetSkillKeys()
    {
        return _skillDatabase.Keys.ToArray();
    }

    /// <summary>
    /// Clones every actor with the same two false arguments that GetActorInstance uses, so the
    /// batch copies match the single-item copies.
    /// </summary>
    public Mitevel.Transposition.TranspositionActor[] GetActors()
    {
        Mitevel.Transposition.TranspositionActor[] output = new Mitevel.Transposition.TranspositionActor[_actorDatabase.Values.Count];
        var count = 0;
        foreach (Mitevel.Transposition.TranspositionActor actor in this._actorDatabase.Values)
        {
            output[count] = actor.Clone(false, false);
            count++;
        }
        return output;
    }

    /// <summary>
    /// ToList copies the keys into a new list. Adding or removing ids in that list leaves the actor
    /// table unchanged.
    /// </summary>
    public List<string> GetActoryIds()
    {
        return _actorDatabase.Keys.ToList<string>();
    }

    public List<string> GetEntityIds()
    {
        return _entityDatabase.Keys.ToList<string>();
    }

    /// <summary>
    /// Each room is cloned, so the array can be changed without altering the stored rooms.
    /// </summary>
    public MapRoom[] GetRooms()
    {
        MapRoom[] output = new MapRoom[_roomDatabase.Values.Count];
        int count = 0;
        foreach (MapRoom room in this._roomDatabase.Values)
        {
            output[count] = room.Clone();
            count++;
        }
        return output;
    }

    /// <summary>
    /// Returns cloned SynapseData only, not Synapse wrappers. Callers needing wrappers go through
    /// GetSynapseInstance one id at a time.
    /// </summary>
    public SynapseData[] GetSynapses()
    {
        SynapseData[] output = new SynapseData[_synapseDatabase.Values.Count];
        int count = 0;
        foreach (SynapseData synapseData in this._synapseDatabase.Values)
        {
            output[count] = synapseData.Clone() as SynapseData;
            count++;
        }
        return output;
    }

    public GearData[] GetGear()
    {
        GearData[] output = new GearData[_gearDatabase.Values.Count];
        int count = 0;
        foreach (GearData gearData in this._gearDatabase.Values)
        {
            output[count] = gearData.Clone() as GearData;
            count++;
        }
        return output;
    }

    /// <summary>
    /// Clones every patient in enumeration order; an empty patient table gives a zero-length array.
    /// </summary>
    public Patient[] GetPatients()
    {
        Patient[] output = new Patient[_patientDatabase.Values.Count];
        int count = 0;
        foreach (Patient patient in _patientDatabase.Values)
        {
            output[count] = patient.Clone() as Patient;
            count++;
        }
        return output;
    }

    /// <summary>
    /// Scans the whole item table and keeps clones of the entries whose Type is currencyItem. If
    /// none match, the result is an empty list, not null. The ankh, neural key, fusion catalyst and
    /// evidence getters below follow the same pattern with a different type value.
    /// </summary>
    public List<SimpleItemizable> GetCurrencyItems()
    {
        List<SimpleItemizable> currencyItems = new List<SimpleItemizable>();
        foreach (SimpleItemizable value in _itemDatabase.Values)
        {
            if (value.Type == GenericItem.eItemType.currencyItem)
            {
                currencyItems.Add(value.Clone() as SimpleItemizable);
            }
        }
        return currencyItems;
    }

    public List<SimpleItemizable> GetAnkhItems()
    {
        List<SimpleItemizable> result = new List<SimpleItemizable>();
        foreach (SimpleItemizable value in _itemDatabase.Values)
        {
            if (value.Type == GenericItem.eItemType.ankh)
            {
                result.Add(value.Clone() as SimpleItemizable);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns ids rather than item copies. For each key, the lambda looks the item up again
    /// through the indexer to test its Type.
    /// </summary>
    public string[] GetAnkhTypes()
    {
        string[] result = _itemDatabase.Keys.Where(x => _itemDatabase[x].Type == GenericItem.eItemType.ankh).ToArray();
        return result;
    }

    public List<SimpleItemizable> GetNeuralKeyItems()
    {
        List<SimpleItemizable> result = new List<SimpleItemizable>();
        foreach (SimpleItemizable value in _itemDatabase.Values)
        {
            if (value.Type == GenericItem.eItemType.neuralKey)
            {
                result.Add(value.Clone() as SimpleItemizable);
            }
        }
        return result;
    }

    public List<SimpleItemizable> GetFusionCatalystItems()
    {
        List<SimpleItemizable> result = new List<SimpleItemizable>();
        foreach (SimpleItemizable value in _itemDatabase.Values)
        {
            if (value.Type == GenericItem.eItemType.fusionCatalyst)
            {
                result.Add(value.Clone() as SimpleItemizable);
            }
        }
        return result;
    }

    public List<SimpleItemizable> GetEvidenceItems()
    {
        List<SimpleItemizable> result = new List<SimpleItemizable>();
        foreach (SimpleItemizable value in _itemDatabase.Values)
        {
            if (value.Type == GenericItem.eItemType.evidence)
            {
                result.Add(value.Clone() as SimpleItemizable);
            }
        }
        return result;
    }

    /// <summary>
    /// FirstOrDefault takes the first ponderShard item in the dictionary's enumeration order, so
    /// with several such items only one is returned. With none, result is null, and the
    /// null-conditional call keeps the return value null.
    /// </summary>
    public SimpleItemizable GetPonderShardItem()
    {
        var result = _itemDatabase.Values.FirstOrDefault(x => x.Type == GenericItem.eItemType.ponderShard);
        return result?.Clone() as SimpleItemizable;
    }

    public AreaMap[] GetAreaMaps()
    {
        AreaMap[] output = new AreaMap[_areaMapDatabase.Values.Count];
        int count = 0;
        foreach (AreaMap areaMap in _areaMapDatabase.Values)
        {
            output[count] = areaMap.Clone() as AreaMap;
            count++;
        }
        return output;
    }

    public ExploreRoomEvent[] GetExploreRoomEvents()
    {
        ExploreRoomEvent[] output = new ExploreRoomEvent[_exploreRoomEventDatabase.Values.Count];
        int count = 0;
        foreach (ExploreRoomEvent exploreRoomEvent in _exploreRoomEventDatabase.Values)
        {
            output[count] = exploreRoomEvent.Clone() as ExploreRoomEvent;
            count++;
        }
        return output;
    }

    public AreaEvent[] GetAreaEvents()
    {
        AreaEvent[] output = new AreaEvent[_areaEventDatabase.Values.Count];
        int count = 0;
        foreach (AreaEvent areaEvent in _areaEventDatabase.Values)
        {
            output[count] = areaEvent.Clone() as AreaEvent;
            count++;
        }
        return output;
    }

    public BroadcastMessageData[] GetAllBroadcastMessages()
    {
        BroadcastMessageData[] output = new BroadcastMessageData[_broadcastMessageData.Values.Count];
        int count = 0;
        foreach (BroadcastMessageData em in _broadcastMessageData.Values)
        {
            output[count] = em.Clone() as BroadcastMessageData;
            count++;
        }
        return output;
    }

    public GlossaryData[] GetAllGlossaryData()
    {
        GlossaryData[] output = new GlossaryData[_glossaryData.Values.Count];
        int count = 0;
        foreach (GlossaryData lm in _glossaryData.Values)
        {
            output[count] = lm.Clone() as GlossaryData;
            count++;
        }
        return output;
    }

    /// <summary>
    /// An affix qualifies when its compatibleItemTypes value is negative or shares at least one bit
    /// with any of the three synapse flags. Example: a value carrying only effectSynapse passes
    /// through the second bit test. A value carrying only gearCoat fails every test and is left
    /// out. The qualifying affixes are cloned.
    /// </summary>
    public List<ItemAffix> GetSynapseAffixes()
    {
        List<ItemAffix> output = new List<ItemAffix>();
        foreach (ItemAffix affix in this._itemAffixDatabase.Values)
        {
            if ((affix.compatibleItemTypes < 0) ||
                ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.formSynapse) != 0) ||
                 ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.effectSynapse) != 0) ||
                  ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.efficiencySynapse) != 0))
            {

                output.Add(affix.Clone() as ItemAffix);
            }
        }
        return output;
    }

    /// <summary>
    /// Applies the same filter as GetSynapseAffixes but adds the stored ItemAffix objects
    /// themselves. Any change a caller makes to these affixes also changes what later lookups and
    /// clones return.
    /// </summary>
    public List<ItemAffix> GetSynapseAffixesWithoutCloning()
    {
        List<ItemAffix> output = new List<ItemAffix>();
        foreach (ItemAffix affix in this._itemAffixDatabase.Values)
        {
            if ((affix.compatibleItemTypes < 0) ||
                ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.formSynapse) != 0) ||
                 ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.effectSynapse) != 0) ||
                  ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.efficiencySynapse) != 0))
            {

                output.Add(affix);
            }
        }
        return output;
    }

    /// <summary>
    /// Same shape as the synapse filter, but it tests the gloves, coat and trinket flags. A
    /// negative value still counts as compatible, so such an affix appears in both the synapse and
    /// gear lists.
    /// </summary>
    public List<ItemAffix> GetGearAffixes()
    {
        List<ItemAffix> output = new List<ItemAffix>();
        foreach (ItemAffix affix in this._itemAffixDatabase.Values)
        {
            if ((affix.compatibleItemTypes < 0) ||
                ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearGloves) != 0) ||
                 ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearCoat) != 0) ||
                  ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearTrinket) != 0))
            {

                output.Add(affix.Clone() as ItemAffix);
            }
        }
        return output;
    }

    /// <summary>
    /// Returns the stored gear-compatible affixes without cloning, so they must be treated as
    /// read-only to keep the table unchanged.
    /// </summary>
    public List<ItemAffix> GetGearAffixesWithoutCloning()
    {
        List<ItemAffix> output = new List<ItemAffix>();
        foreach (ItemAffix affix in this._itemAffixDatabase.Values)
        {
            if ((affix.compatibleItemTypes < 0) ||
                ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearGloves) != 0) ||
                 ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearCoat) != 0) ||
                  ((affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearTrinket) != 0))
            {

                output.Add(affix);
            }
        }
        return output;
    }

    public ThoughtScene[] GetThoughtScenes()
    {
        ThoughtScene[] output = new ThoughtScene[_thoughtSceneDatabase.Values.Count];
        int count = 0;
        foreach (ThoughtScene thoughtScene in _thoughtSceneDatabase.Values)
        {
            output[count] = thoughtScene.Clone() as ThoughtScene;
            count++;
        }
        return output;
    }

    public Dialogue[] GetDialogues()
    {
        Dialogue[] output = new Dialogue[_dialogueDatabase.Values.Count];
        int count = 0;
        foreach (Dialogue dialogue in _dialogueDatabase.Values)
        {
            output[count] = dialogue.Clone() as Dialogue;
            count++;
        }
        return output;
    }

    public StorytellingEvent[] GetStorytellingEvents()
    {
        StorytellingEvent[] output = new StorytellingEvent[_storytellingEventDatabase.Values.Count];
        int count = 0;
        foreach (StorytellingEvent ste in _storytellingEventDatabase.Values)
        {
            output[count] = ste.Clone() as StorytellingEvent;
            count++;
        }
        return output;
    }

    /// <summary>
    /// The event, dialogue, affix, tile effect, unlock and objective getters from here on return
    /// new lists of clones in enumeration order. An empty table gives an empty list.
    /// </summary>
    public List<TimeEvent> GetTimeEvents()
    {
        var output = new List<TimeEvent>();
        foreach (TimeEvent ste in _timeEventDatabase.Values)
        {
            output.Add(ste.Clone() as TimeEvent);
        }
        return output;
    }

    public List<GameEvent> GetGameEvents()
    {
        var output = new List<GameEvent>();
        foreach (GameEvent ge in _gameEventDatabase.Values)
        {
            output.Add(ge.Clone() as GameEvent);
        }
        return output;
    }

    public List<TranspositionDialogue> GetTranspositionDialogues()
    {
        var output = new List<TranspositionDialogue>();
        foreach (var ge in _transpositionDialogueDatabase.Values)
        {
            output.Add(ge.Clone() as TranspositionDialogue);
        }
        return output;
    }

    public List<RoomAffixData> GetRoomAffixes()
    {
        List<RoomAffixData> output = new List<RoomAffixData>();

        foreach (RoomAffixData rad in _roomAffixDatabase.Values)
        {
            output.Add(rad.Clone() as RoomAffixData);
        }
        return output;
    }

    public List<PatientAffixData> GetPatientAffixes()
    {
        List<PatientAffixData> output = new List<PatientAffixData>();

        foreach (PatientAffixData pad in _patientAffixDatabase.Values)
        {
            output.Add(pad.Clone() as PatientAffixData);
        }
        return output;
    }

    public List<TileEffectData> GetTileEffects()
    {
        List<TileEffectData> output = new List<TileEffectData>();

        foreach (TileEffectData ted in _tileEffectDatabase.Values)
        {
            output.Add(ted.Clone() as TileEffectData);
        }
        return output;
    }

    public List<UnlockConditionData> GetUnlockConditions()
    {
        List<UnlockConditionData> output = new List<UnlockConditionData>();

        foreach (UnlockConditionData uc in _unlockConditionDatabase.Values)
        {
            output.Add(uc.Clone() as UnlockConditionData);
        }
        return output;
    }

    public List<ObjectiveData> GetAllObjectiveData()
    {
        List<ObjectiveData> output = new List<ObjectiveData>();

        foreach (ObjectiveData od in _objectiveDatabase.Values)
        {
            output.Add(od.Clone() as ObjectiveData);
        }
        return output;
    }

    public List<MapObjectiveData> GetAllMapObjectiveData()
    {
        List<MapObjectiveData> output = new List<MapObjectiveData>();

        foreach (MapObjectiveData emod in _mapObjectiveData.Values)
        {
            output.Add(emod.Clone() as MapObjectiveData);
        }

        return output;
    }

    /// <summary>
    /// ToList copies only the references, so the MindMapData objects in the list are the stored
    /// ones. Changing them alters what GetMindMapData later clones.
    /// </summary>
    public List<Mitevel.Transposition.MapEditor.MindMapData> GetMindMaps()
    {
        return _mindMapDatabase.Values.ToList();
    }

    /// <summary>
    /// Returns the stored trade objects in a new list without cloning, unlike GetMerchantTrade.
    /// </summary>
    public List<TranspositionMerchantTrade> GetMerchantTrades()
    {
        return _merchantTradeDatabase.Values.ToList();
    }

    /// <summary>
    /// Returns the internal tier table itself. Adding to or removing from its lists changes the
    /// database for every later caller.
    /// </summary>
    public Dictionary<Tier, List<EntityAffixData>> GetAllEntityAffixData()
    {
        return _entityAffixDatabase;
    }

    /// <summary>
    /// The stunt, transposer log, attribute info and effect info getters from here on return the
    /// live dictionaries. A later PopulateDatabases call swaps in new dictionaries, and references
    /// obtained earlier keep pointing at the old ones.
    /// </summary>
    public Dictionary<string, Stunt> GetAllStunts()
    {
        return _stuntDatabase;
    }

    public Dictionary<string, TransposerLogData> GetAllTransposerLogs()
    {
        return _transposerLogDatabase;
    }

    public Dictionary<string, AttributeInfo> GettAllAttributesInfo()
    {
        return _attributeInfoDatabase;
    }

    public Dictionary<string, EffectInfo> GettAllEffectsInfo()
    {
        return _effectInfoDatabase;
    }


    /// <summary>
    /// Returns a clone, unlike GetAllTransposerLogs, which exposes the stored entries.
    /// </summary>
    public TransposerLogData GetTransposerLogData(string logId)
    {
        if (!_transposerLogDatabase.ContainsKey(logId))
        {
            return null;
        }

        return _transposerLogDatabase[logId].Clone() as TransposerLogData;
    }

    #endregion


    #region Populators

    /// <summary>
    /// Public, so it can be called again after Awake. Each populator replaces its dictionary with a
    /// new one built from the data GetDataFromFile returns at that time. The skill table must be
    /// filled before the entity and actor tables, because actor construction looks up and clones
    /// skills by id.
    /// </summary>
    public void PopulateDatabases()
    {
        PopulateEffectDatabase(_saveManager.GetDataFromFile<Mitevel.Transposition.EffectData>());
        PopulateAoeDatabase(_saveManager.GetDataFromFile<AreaOfEffectData>());
        // Must stay ahead of PopulateEntityAndActorDatabase; moving it later would make every
        // actor skill lookup throw KeyNotFoundException.
        PopulateSkillDatabase(_saveManager.GetDataFromFile<Mitevel.Transposition.SkillData>());
        PopulateEntityAndActorDatabase(_saveManager.GetDataFromFile<Mitevel.Transposition.TranspositionEntityData>());
        PopulateRoomDatabase(_saveManager.GetDataFromFile<MapRoomData>());
        PopulateMapLayoutDatabase(_saveManager.GetDataFromFile<Mitevel.Transposition.MapEditor.MapLayoutDataOld>());

        PopulateEntityGroupDatabase(_saveManager.GetDataFromFile<Mitevel.Transposition.EntityGroupData>());
        PopulateEntityInteractionDatabase(_saveManager.GetDataFromFile<EntityInteractionData>());
        PopulateSynapseDatabase(_saveManager.GetDataFromFile<SynapseData>());
        PopulateGearDatabase(_saveManager.GetDataFromFile<GearData>());
        PopulateRewardDatabase(_saveManager.GetDataFromFile<ProceduralRewardData>());
        PopulatePatientDatabase(_saveManager.GetDataFromFile<Patient>());
        PopulateItemDatabase(_saveManager.GetDataFromFile<SimpleItemizable>());
        PopulateAttributeInfoDatabase(_saveManager.GetDataFromFile<AttributeInfo>());
        PopulateEffectInfoDatabase(_saveManager.GetDataFromFile<EffectInfo>());
        PopulateAreaMapDatabase(_saveManager.GetDataFromFile<AreaMap>());
        PopulateItemAffixDatabase(_saveManager.GetDataFromFile<ItemAffix>());
        PopulateThoughtSceneDatabase(_saveManager.GetDataFromFile<ThoughtScene>());
        PopulateDialogueDatabase(_saveManager.GetDataFromFile<Dialogue>());
        PopulateStorytellingEventDatabase(_saveManager.GetDataFromFile<StorytellingEvent>());
        PopulateGameEventDatabase(_saveManager.GetDataFromFile<GameEvent>());
        PopulateTimeEventDatabase(_saveManager.GetDataFromFile<TimeEvent>());
        PopulateTranspositionDialogueDatabase(_saveManager.GetDataFromFile<TranspositionDialogue>());
        PopulateEntityAffixDatabase(_saveManager.GetDataFromFile<EntityAffixData>());
        PopulateRoomAffixDatabase(_saveManager.GetDataFromFile<RoomAffixData>());
        PopulatePatientAffixDatabase(_saveManager.GetDataFromFile<PatientAffixData>());
        PopulateTileEffectDatabase(_saveManager.GetDataFromFile<TileEffectData>());
        PopulateStuntDatabase(_saveManager.GetDataFromFile<Stunt>());
        PopulateMerchantTradeDatabase(_saveManager.GetDataFromFile<TranspositionMerchantTrade>());
        PopulatePatientThoughtTextDatabase(_saveManager.GetDataFromFile<PatientThoughtTextList>());
        PopulateUnlockConditionDatabase(_saveManager.GetDataFromFile<UnlockConditionData>());
        PopulateObjectiveDatabase(_saveManager.GetDataFromFile<ObjectiveData>());
        PopulateMindMapDatabase(_saveManager.GetDataFromFile<Mitevel.Transposition.MapEditor.MindMapData>());
        PopulateMapObjectiveDatabase(_saveManager.GetDataFromFile<MapObjectiveData>());
        PopulateTranspositionLogDatabase(_saveManager.GetDataFromFile<TransposerLogData>());
        PopulateUniqueItemDatabase(_saveManager.GetDataFromFile<UniqueItemData>());
        PopulateExploreRoomEventDatabase(_saveManager.GetDataFromFile<ExploreRoomEvent>());
        PopulateAreaEventDatabase(_saveManager.GetDataFromFile<AreaEvent>());
        PopulateBroadcastMessageDatabase(_saveManager.GetDataFromFile<BroadcastMessageData>());
        PopulateGlossaryDataDatabase(_saveManager.GetDataFromFile<GlossaryData>());
    }

    /// <summary>
    /// Wraps each EffectData in an Effect whose target mask combines SELF, CASTER, ALLY and FOE.
    /// Every stored effect, and therefore every clone handed out, starts with all four target types
    /// set.
    /// </summary>
    private void PopulateEffectDatabase (Database<Mitevel.Transposition.EffectData> effectDb)
    {
        _effectDatabase = new Dictionary<string, Mitevel.Transposition.Effect>();
        foreach (var effectData in effectDb.GetValues())
        {
            // Dictionary.Add throws ArgumentException if two records share an Id. This holds for
            // every populator below, so ids must be unique within each data type.
            _effectDatabase.Add(
                effectData.Id,
                new Mitevel.Transposition.Effect(
                    effectData,
                    Mitevel.Transposition.EffectTargetType.SELF | Mitevel.Transposition.EffectTargetType.CASTER | Mitevel.Transposition.EffectTargetType.ALLY | Mitevel.Transposition.EffectTargetType.FOE
                )
            );
        }
    }

    private void PopulateAoeDatabase (Database<AreaOfEffectData> aoeDb)
    {
        _aoeDatabase = new Dictionary<string, AreaOfEffect>();
        foreach (var aoeData in aoeDb.GetValues())
        {
            _aoeDatabase.Add(
                aoeData.Id,
                new AreaOfEffect(
                    aoeData
                )
            );
        }
    }

    /// <summary>
    /// Each Skill receives this database at construction. Skill tables are complete before entities
    /// are built only because of the call order in PopulateDatabases.
    /// </summary>
    private void PopulateSkillDatabase (Database<Mitevel.Transposition.SkillData> skillDb)
    {
        _skillDatabase = new Dictionary<string, Mitevel.Transposition.Skill>();
        foreach (var skillData in skillDb.GetValues())
        {
            _skillDatabase.Add(
                skillData.Id,
                new Mitevel.Transposition.Skill(
                    skillData,
                    this
                )
            );
        }
    }

    /// <summary>
    /// Records with entityType Entity go to the entity table. Every other entityType value is built
    /// as an actor with its own skill list.
    /// </summary>
    private void PopulateEntityAndActorDatabase (Database<Mitevel.Transposition.TranspositionEntityData> entityDb)
    {
        _entityDatabase = new Dictionary<string, Mitevel.Transposition.TranspositionEntity>();
        _actorDatabase = new Dictionary<string, Mitevel.Transposition.TranspositionActor>();
        foreach (var entityData in entityDb.GetValues())
        {
            if (entityData.entityType == Mitevel.Transposition.TranspositionEntityData.EntityType.Entity)
            {
                _entityDatabase.Add(
                    entityData.Id,
                    new Mitevel.Transposition.TranspositionEntity(
                        entityData,
                        iconsSo
                    )
                );
            }
            else
            {
                List<Mitevel.Transposition.Skill> actorSkills = new List<Mitevel.Transposition.Skill>();
                // skills and aiBehaviorData.aiSkillCastingConditions are read in parallel by index
                // i. The conditions list therefore needs at least as many entries as the skills
                // list, and condition i applies to skill i.
                for(int i = 0; i < entityData.skills.Count; i++)
                {
                    // The skill is cloned before SetAIPriority and SetConditions are called. This
                    // keeps one actor's AI settings from being written into the shared skill
                    // prototype and leaking into other actors that use the same skill id.
                    actorSkills.Add(_skillDatabase[entityData.skills[i]].Clone());
                    actorSkills[i].SkillAIInformation.SetAIPriority(entityData.aiBehaviorData.aiSkillCastingConditions[i].skillPriority);
                    actorSkills[i].SkillAIInformation.SetConditions(entityData.aiBehaviorData.aiSkillCastingConditions[i]);
                }

                // OrderBy sorts ascending by AIPriority and keeps the original order for equal
                // priorities. Example: skills with priorities 3, 1, 1 become the second skill, the
                // third skill, then the first.
                actorSkills = actorSkills.OrderBy(s => s.SkillAIInformation.AIPriority).ToList();

                _actorDatabase.Add(
                    entityData.Id,
                    new Mitevel.Transposition.TranspositionActor(
                        entityData, 
                        actorSkills,
                        iconsSo,
                        false,
                        null
                    )
                );
            }
        }
    }

    private void PopulateRoomDatabase (Database<MapRoomData> roomDb)
    {
        _roomDatabase = new Dictionary<string, MapRoom>();
        foreach (var mapRoomData in roomDb.GetValues())
        {
            _roomDatabase.Add(
                mapRoomData.Id,
                new MapRoom(
                    mapRoomData
                )
            );
        }
    }

    /// <summary>
    /// Layouts, entity groups and entity interactions are stored exactly as loaded, with no wrapper
    /// object. Their getters clone these stored objects.
    /// </summary>
    private void PopulateMapLayoutDatabase (Database<Mitevel.Transposition.MapEditor.MapLayoutDataOld> mapLayoutDb)
    {
        _mapLayoutDatabase = new Dictionary<string, Mitevel.Transposition.MapEditor.MapLayoutDataOld>();
        foreach (var mapLayoutData in mapLayoutDb.GetValues())
        {
            _mapLayoutDatabase.Add(
                mapLayoutData.Id,
                mapLayoutData
            );
        }
    }

    private void PopulateEntityGroupDatabase (Database<Mitevel.Transposition.EntityGroupData> entityGroupDb)
    {
        _entityGroupDatabase = new Dictionary<string, Mitevel.Transposition.EntityGroupData>();
        foreach (var entityGroupData in entityGroupDb.GetValues())
        {
            _entityGroupDatabase.Add(
                entityGroupData.Id,
                entityGroupData
            );
        }
    }

    private void PopulateEntityInteractionDatabase (Database<EntityInteractionData> entityInteractionDb)
    {
        _entityInteractionDatabase = new Dictionary<string, EntityInteractionData>();
        foreach (var entityInteractionData in entityInteractionDb.GetValues())
        {
            _entityInteractionDatabase.Add(
                entityInteractionData.Id,
                entityInteractionData
            );
        }
    }

    /// <summary>
    /// Synapses are stored as raw SynapseData; the Synapse wrapper is only created per request in
    /// GetSynapseInstance.
    /// </summary>
    private void PopulateSynapseDatabase(Database<SynapseData> synapseDb)
    {
        _synapseDatabase = new Dictionary<string, SynapseData>();
        foreach (var synapseData in synapseDb.GetValues())
        {
            _synapseDatabase.Add(synapseData.Id, synapseData);
        }
    }

    private void PopulateGearDatabase(Database<GearData> gearDb)
    {
        _gearDatabase = new Dictionary<string, GearData>();
        foreach (var gearData in gearDb.GetValues())
        {
            _gearDatabase.Add(gearData.Id, gearData);
        }
    }

    private void PopulateRewardDatabase(Database<ProceduralRewardData> rewardDb)
    {
        _rewardDatabase = new Dictionary<string, ProceduralRewardData>();
        foreach (var reward in rewardDb.GetValues())
        {
            _rewardDatabase.Add(reward.Id, reward);
        }
    }

    /// <summary>
    /// Patients are stored as loaded; GetPatientInstance and GetPatients clone from these entries.
    /// </summary>
    private void PopulatePatientDatabase(Database<Patient> patientDb)
    {
        _patientDatabase = new Dictionary<string, Patient>();

        foreach (var patient in patientDb.GetValues())
        {
            _patientDatabase.Add(patient.Id, patient);
        }
    }

    /// <summary>
    /// This single table serves every item type. The currency, ankh, neural key, fusion catalyst,
    /// evidence and ponder shard getters all split it by each item's Type.
    /// </summary>
    private void PopulateItemDatabase(Database<SimpleItemizable> itemDb)
    {
        _itemDatabase = new Dictionary<string, SimpleItemizable>();

        foreach (var item in itemDb.GetValues())
        {
            _itemDatabase.Add(item.Id, item);
        }
    }

    private void PopulateAreaMapDatabase(Database<AreaMap> areaMapDb)
    {
        _areaMapDatabase = new Dictionary<string, AreaMap>();

        foreach (var area in areaMapDb.GetValues())
        {
            _areaMapDatabase.Add(area.Id, area);
        }
    }

    /// <summary>
    /// All item affixes share one table. The synapse and gear getters split them by
    /// compatibleItemTypes flags rather than by separate storage.
    /// </summary>
    private void PopulateItemAffixDatabase(Database<ItemAffix> itemAffixDb)
    {
        _itemAffixDatabase = new Dictionary<string, ItemAffix>();

        foreach (var itemAffix in itemAffixDb.GetValues())
        {
            _itemAffixDatabase.Add(itemAffix.Id, itemAffix);
        }
    }

    private void PopulateThoughtSceneDatabase(Database<ThoughtScene> thoughtSceneDb)
    {
        _thoughtSceneDatabase = new Dictionary<string, ThoughtScene>();

        foreach (var thoughtScene in thoughtSceneDb.GetValues())
        {
            _thoughtSceneDatabase.Add(thoughtScene.Id, thoughtScene);
        }
    }

    private void PopulateDialogueDatabase(Database<Dialogue> dialogueDb)
    {
        _dialogueDatabase = new Dictionary<string, Dialogue>();

        foreach (var dialogue in dialogueDb.GetValues())
        {
            _dialogueDatabase.Add(dialogue.Id, dialogue);
        }
    }

    private void PopulateStorytellingEventDatabase(Database<StorytellingEvent> steDb)
    {
        _storytellingEventDatabase = new Dictionary<string, StorytellingEvent>();

        foreach (StorytellingEvent ste in steDb.GetValues())
        {
            _storytellingEventDatabase.Add(ste.Id, ste);
        }
    }

    private void PopulateGameEventDatabase(Database<GameEvent> gameEventDb)
    {
        _gameEventDatabase = new Dictionary<string, GameEvent>();

        foreach (GameEvent ge in gameEventDb.GetValues())
        {
            _gameEventDatabase.Add(ge.Id, ge);
        }
    }

    private void PopulateTimeEventDatabase(Database<TimeEvent> timeEventDb)
    {
        _timeEventDatabase = new Dictionary<string, TimeEvent>();

        foreach (TimeEvent te in timeEventDb.GetValues())
        {
            _timeEventDatabase.Add(te.Id, te);
        }
    }

    private void PopulateTranspositionDialogueDatabase(Database<TranspositionDialogue> transpositionDialogueDb)
    {
        _transpositionDialogueDatabase = new Dictionary<string, TranspositionDialogue>();

        foreach (TranspositionDialogue td in transpositionDialogueDb.GetValues())
        {
            _transpositionDialogueDatabase.Add(td.Id, td);
        }
    }

    /// <summary>
    /// Every tier from T0 to T5 is seeded with an empty list first. This lets the loop add to any
    /// of these tiers without a key check and lets a tier with no affixes return an empty list.
    /// </summary>
    private void PopulateEntityAffixDatabase(Database<EntityAffixData> entityAffixDataDb)
    {
        this._entityAffixDatabase = new Dictionary<Tier, List<EntityAffixData>>
        {
            { Tier.T0, new List<EntityAffixData>() },
            { Tier.T1, new List<EntityAffixData>() },
            { Tier.T2, new List<EntityAffixData>() },
            { Tier.T3, new List<EntityAffixData>() },
            { Tier.T4, new List<EntityAffixData>() },
            { Tier.T5, new List<EntityAffixData>() }
        };

        foreach (var eadEntry in entityAffixDataDb.GetValues())
        {
            // An entry marked allTiers goes into all six lists regardless of its effectsPerTier
            // contents.
            if (eadEntry.allTiers)
            {
                foreach (Tier key in _entityAffixDatabase.Keys)
                {
                    _entityAffixDatabase[key].Add(eadEntry);
                }
            }
            else
            {
                // Otherwise the entry joins a tier's list only when that tier's effectId is
                // non-empty. Example: effects set for T1 and T3 only put the entry in exactly
                // those two lists. The indexer requires each pair.Key to be one of the six seeded
                // tiers.
                foreach (var pair in eadEntry.effectsPerTier)
                {
                    // only add tiers that have an effect set
                    if (!string.IsNullOrEmpty(pair.Value.effectId))
                    {
                        _entityAffixDatabase[pair.Key].Add(eadEntry);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Room affixes are stored as loaded and cloned on request by GetRoomAffixInstance and
    /// GetRoomAffixes.
    /// </summary>
    private void PopulateRoomAffixDatabase (Database<RoomAffixData> roomAffixDb)
    {
        _roomAffixDatabase = new Dictionary<string, RoomAffixData>();

        foreach (var roomAffixData in roomAffixDb.GetValues())
        {
            _roomAffixDatabase.Add(roomAffixData.Id, roomAffixData);
        }

    }

    private void PopulatePatientAffixDatabase(Database <PatientAffixData> patientAffixDb)
    {
        _patientAffixDatabase = new Dictionary<string, PatientAffixData>();

        foreach (var patientAffiData in patientAffixDb.GetValues())
        {
            _patientAffixDatabase.Add(patientAffiData.Id, patientAffiData);
        }
    }

    private void PopulateTileEffectDatabase(Database<TileEffectData> tileEffectDb)
    {
        _tileEffectDatabase = new Dictionary<string, TileEffectData>();

        foreach (var ted in tileEffectDb.GetValues())
        {
            _tileEffectDatabase.Add(ted.Id, ted);
        }
    }

    /// <summary>
    /// GetAllStunts exposes this exact dictionary, so entries added here are the ones callers of
    /// that method see.
    /// </summary>
    private void PopulateStuntDatabase(Database<Stunt> stuntDb)
    {
        _stuntDatabase = new Dictionary<string, Stunt>();

        foreach (var std in stuntDb.GetValues())
        {
            _stuntDatabase.Add(std.Id, std);
        }
    }

    /// <summary>
    /// These stored trades are cloned by GetMerchantTrade but returned directly by
    /// GetMerchantTrades.
    /// </summary>
    private void PopulateMerchantTradeDatabase(Database<TranspositionMerchantTrade> merchantTradeDb)
    {
        _merchantTradeDatabase = new Dictionary<string, TranspositionMerchantTrade>();

        foreach (var merchantTrade in merchantTradeDb.GetValues())
        {
            _merchantTradeDatabase.Add(merchantTrade.Id, merchantTrade);
        }
    }

    private void PopulatePatientThoughtTextDatabase(Database<PatientThoughtTextList> patientThoughtTextDb)
    {
        _patientThoughtTextDatabase = new Dictionary<string, PatientThoughtTextList>();

        foreach (var ptl in patientThoughtTextDb.GetValues())
        {
            _patientThoughtTextDatabase.Add(ptl.Id, ptl);
        }
    }

    private void PopulateUnlockConditionDatabase(Database<UnlockConditionData> unlockConditionDb)
    {
        _unlockConditionDatabase = new Dictionary<string, UnlockConditionData>();

        foreach (var uc in unlockConditionDb.GetValues())
        {
            _unlockConditionDatabase.Add(uc.Id, uc);
        }
    }

    private void PopulateObjectiveDatabase(Database<ObjectiveData> objectiveDb)
    {
        _objectiveDatabase = new Dictionary<string, ObjectiveData>();

        foreach (var obj in objectiveDb.GetValues())
        {
            _objectiveDatabase.Add(obj.Id, obj);
        }
    }

    /// <summary>
    /// GetMindMaps hands out these stored objects directly, so this table holds the only copy they
    /// share.
    /// </summary>
    private void PopulateMindMapDatabase(Database<Mitevel.Transposition.MapEditor.MindMapData> mindMapDb)
    {
        _mindMapDatabase = new Dictionary<string, Mitevel.Transposition.MapEditor.MindMapData>();

        foreach (var mindMap in mindMapDb.GetValues())
        {
            _mindMapDatabase.Add(mindMap.Id, mindMap);
        }
    }

    private void PopulateMapObjectiveDatabase(Database<MapObjectiveData> mapObjectiveDb)
    {
        _mapObjectiveData = new Dictionary<string, MapObjectiveData>();

        foreach (var emod in mapObjectiveDb.GetValues())
        {
            _mapObjectiveData.Add(emod.Id, emod);
        }
    }

    /// <summary>
    /// GetTransposerLogData clones from this table, while GetAllTransposerLogs exposes the table
    /// itself.
    /// </summary>
    private void PopulateTranspositionLogDatabase(Database<TransposerLogData> transpositionLogDataDb)
    {
        _transposerLogDatabase = new Dictionary<string, TransposerLogData>();

        foreach (var transpositionLogData in transpositionLogDataDb.GetValues())
        {
            _transposerLogDatabase.Add(transpositionLogData.Id, transpositionLogData);
        }
    }

    private void PopulateUniqueItemDatabase(Database<UniqueItemData> uniqueItemDataDb)
    {
        _uniqueItemDatabase = new Dictionary<string, UniqueItemData>();

        foreach (var uniqueItem in uniqueItemDataDb.GetValues())
        {
            _uniqueItemDatabase.Add(uniqueItem.Id, uniqueItem);
        }
    }

    /// <summary>
    /// Filled before anything in PopulateDatabases reads it; HasAttributeInfo and GetAttributeInfo
    /// assume it already exists.
    /// </summary>
    private void PopulateAttributeInfoDatabase(Database<AttributeInfo> attributeInfoDataDb)
    {
        _attributeInfoDatabase = new Dictionary<string, AttributeInfo>();

        foreach (var attributeInfo in attributeInfoDataDb.GetValues())
        {
            _attributeInfoDatabase.Add(attributeInfo.Id, attributeInfo);
        }
    }

    private void PopulateEffectInfoDatabase(Database<EffectInfo> effectInfoDataDb)
    {
        _effectInfoDatabase = new Dictionary<string, EffectInfo>();

        foreach (var effectInfo in effectInfoDataDb.GetValues())
        {
            _effectInfoDatabase.Add(effectInfo.Id, effectInfo);
        }
    }

    private void PopulateExploreRoomEventDatabase(Database<ExploreRoomEvent> exploreRoomEventDb)
    {
        _exploreRoomEventDatabase = new Dictionary<string, ExploreRoomEvent>();

        foreach (var em in exploreRoomEventDb.GetValues())
        {
            _exploreRoomEventDatabase.Add(em.Id, em);
        }
    }

    private void PopulateAreaEventDatabase(Database<AreaEvent> areaEventDb)
    {
        _areaEventDatabase = new Dictionary<string, AreaEvent>();

        foreach (var em in areaEventDb.GetValues())
        {
            _areaEventDatabase.Add(em.Id, em);
        }
    }

    private void PopulateBroadcastMessageDatabase(Database<BroadcastMessageData> broadcastMessageDb)
    {
        _broadcastMessageData = new Dictionary<string, BroadcastMessageData>();

        foreach (var bmd in broadcastMessageDb.GetValues())
        {
            _broadcastMessageData.Add(bmd.Id, bmd);
        }
    }

    /// <summary>
    /// Last table filled; by the time it is built, every other table exists, and Awake goes on to
    /// initialize procedural generation.
    /// </summary>
    private void PopulateGlossaryDataDatabase(Database<GlossaryData> database)
    {
        _glossaryData = new Dictionary<string, GlossaryData>();

        foreach (var glossaryEntry in database.GetValues())
        {
            _glossaryData.Add(glossaryEntry.Id, glossaryEntry);
        }
    }
    #endregion
}
