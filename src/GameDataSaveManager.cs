/*
 * Persists each kind of game data as a JSON file chosen by its element type, through a single
 * instance that survives scene loads. Callers call GetDataFromFile or SaveDataToFile with a type
 * argument; both go through ReturnFileName, which builds the type-to-file table on first use and
 * then looks up the file name. Both then pass that name to one shared JsonSerializer. A type must
 * have an entry in the table before it can be loaded or saved.
 */
#define ENABLE_LOGS
using System;
using System.Collections.Generic;
using EvrorioLib;
using UnityEngine;
using Mitevel.Transposition.MapEditor;

public class GameDataSaveManager : DontDestroyOnLoad<GameDataSaveManager>
{
    /// <summary>
    /// Public so other code can refer to the version file by name; the same constant is mapped to
    /// MitevelVersion below.
    /// </summary>
    public const string VERSION_FILE = "Version.json";
    /// <summary>
    /// Stays null until the first load or save, when ReturnFileName fills it, so lookups do not
    /// depend on Awake or on any other setup call having run first.
    /// </summary>
    private Dictionary<Type, string> _filesPerDataType;
    /// <summary>
    /// One serializer instance handles every load and save.
    /// </summary>
    private JsonSerializer _jsonSerializer = new JsonSerializer();
    #region unity message
    private void Awake()
    {
        // Awake is the only Unity message handled, and it only calls the base class's
        // DontDestroyObjectOnLoad.
        DontDestroyObjectOnLoad();
    }
    #endregion
    #region save or load data from file
    private void InitializeDict()
    {
        // Each type may appear only once as a key, because the collection initializer calls Add,
        // and Add throws on a duplicate key. The table is built on the first lookup, so a
        // duplicate would fail at that first load or save.
        _filesPerDataType = new Dictionary<Type, string>
        {
            { typeof(TransposerLogData), "TransposerLogEntry_database.json" },
            { typeof(Mitevel.Transposition.TranspositionEntityData), "Entity_database.json" },
            { typeof(Mitevel.Transposition.SkillData), "Skill_database.json" },
            { typeof(Mitevel.Transposition.EffectData), "Effect_database.json" },
            { typeof(AreaOfEffectData), "AOE_database.json" },
            { typeof(MapRoomData), "Room_database.json" },
            { typeof(Mitevel.Transposition.MapEditor.MindMapData), "Map_database.json" },
            { typeof(EntityInteractionData), "Interaction_database.json" },
            { typeof(Mitevel.Transposition.EntityGroupData), "EntityGroup_database.json" },
            { typeof(SynapseData), "Synapse_database.json" },
            { typeof(GearData), "Gear_database.json" },
            { typeof(ProceduralRewardData), "Reward_database.json" }, // it says procedural, but this includes all rewards
            { typeof(Patient), "Patient_database.json" },
            { typeof(SerializableProgressionTree), "ProgressionTree_database.json" },
            { typeof(SimpleItemizable), "Item_database.json" },
            { typeof(AreaMap), "Area_map_database.json" },
            { typeof(ItemAffix), "ItemAffix_database.json" },
            { typeof(ThoughtScene), "ThoughtScene_database.json" },
            { typeof(Dialogue), "Dialogue_database.json" },
            { typeof(StorytellingEvent), "Storytelling_event_database.json" },
            { typeof(GameEvent), "Game_event_database.json" },
            { typeof(TimeEvent), "Time_event_database.json" },
            { typeof(TranspositionDialogue), "Transposition_dialogue_database.json" },
            { typeof(InitialBuild), "Initial_builds_database.json" },
            { typeof(EntityAffixData), "EntityAffix_database.json" },
            { typeof(RoomAffixData), "RoomAffix_database.json" },
            { typeof(PatientAffixData), "PatientAffix_database.json" },
            { typeof(Mitevel.Tiles.TileEffectData), "TileEffect_database.json" },
            { typeof(Stunt), "Stunt_database.json" },
            { typeof(TranspositionMerchantTrade), "MerchantTrade_database.json" },
            { typeof(PatientThoughtTextList), "PatientThoughtText_database.json" },
            { typeof(UnlockConditionData), "UnlockCondition_database.json" },
            { typeof(ObjectiveData), "Objective_database.json" },
            { typeof(MapObjectiveData), "MapObjective_database.json" },
            { typeof(UniqueItemData), "UniqueItem_database.json" },
            { typeof(AttributeInfo), "AttributesInfo_database.json" },
            { typeof(EffectInfo), "EffectsInfo_database.json" },
            { typeof(ExploreRoomEvent), "ExploreRoomEvent_database.json" },
            { typeof(AreaEvent), "AreaEvent_database.json" },
            { typeof(BroadcastMessageData), "BroadcastMessage_database.json" },
            { typeof(GlossaryData), "Glossary_database.json" },
            { typeof(MitevelVersion), VERSION_FILE },
            { typeof(MapLayoutDataOld), "MapLayout_database.json" }
        };
    }

    /// <summary>
    /// Use this method to return a database of a specific type *from json*
    /// </summary>
    public Database<T> GetDataFromFile<T>() where T : IGameData, new()
    {
        // For example, GetDataFromFile<SkillData>() resolves to "Skill_database.json" and reads
        // that file back as a Database<SkillData>.
        string fileName = ReturnFileName<T>();
        Database<T> data = _jsonSerializer.DeserializeFromJson<Database<T>>(fileName, false);
        return data;
    }

    /// <summary>
    /// Use this method to save a specific database to its corresponding file as specified in GameDataSaveManager._filesPerDataType
    /// </summary>
    public void SaveDataToFile<T>(Database<T> database) where T : IGameData, new()
    {
        // The target file comes from the same table as for loading, so a type saved here is read
        // back from the same file by GetDataFromFile.
        string path = ReturnFileName<T>();
        _jsonSerializer.SerializeToJson(database, path, false, true);
        RefreshAssets();
    }
    
    private string ReturnFileName<T>()
    {
        // Lazy initialization: the first caller of either public method builds the table.
        if (_filesPerDataType == null) InitializeDict();
        Type type = typeof(T);
        // An unmapped type is logged but not returned early from, so the indexer below still runs
        // and throws KeyNotFoundException after the error is logged.
        if (!_filesPerDataType.ContainsKey(type))
        {
            WLog.LogError("Error: unhandled data type " + type + " in " + nameof(GameDataSaveManager), WLog.LogLevel.fundamental); 
        }
        // The dictionary key is the exact type argument, so a derived type of a mapped class does
        // not match its base class's entry.
        return _filesPerDataType[type];
    }

    private void RefreshAssets()
    {
    }
    #endregion
}
