/*
 * Defines the serializable record for a patient and the smaller records it carries: story text,
 * portrait graphics, unlock conditions and in-run events. Newtonsoft.Json builds instances through
 * the constructors marked JsonConstructor. Code can also use the short constructor, which creates
 * a fresh Guid id, or the parameterless one, which fills placeholder values. Clone rebuilds a
 * Patient through the full constructor and calls Clone on the nested records. It copies arrays,
 * lists and the affix dictionary into new containers, so a copy's collections can change without
 * touching the source. Affix ids in Affixes are resolved on demand into PatientAffixData objects
 * through a GameDataDatabase and cached in a property that JSON skips.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Basics;

[Serializable]
public class Patient : IGameData
{
    // ---- IMPORTANT: If you change or add any member variable, be sure to update the Clone() function! ----- \\

    public string Id { get; set; }
    public string Name { get; set; }
    public string GenNameSubject { get; set; }
    public string GenNameAdjective { get; set; }
    public string Trivia { get; set; }
    public bool IsMale { get; set; }
    public bool IsOld { get; set; }
    public string[] CompatibleAreas { get; set; }
    public float SpawnRate { get; set; }
    public Position2D StaysForRange { get; set; }
    public List<PatientUnlockCondition> UnlockConditions { get; set; }
    public bool MustBeAlone { get; set; }
    public bool DoesComeBackAfterFailure { get; set; }
    public bool IsUnique { get; set; }
    public bool IsMainStoryline { get; set; }
    public Quality Quality { get; set; }
    public string AssociatedEvent { get; set; }
    public string PreTranspoEvent { get; set; }
    public List<InTranspoEvent> InTranspoEvents { get; set; }
    public string PatientManifestationId { get; set; }
    /// <summary>
    /// Keys are affix ids and values are the tier of each affix; GetAffixData resolves only the
    /// keys.
    /// </summary>
    public Dictionary<string, Tier> Affixes { get; set; }
    /// <summary>
    /// Holds the resolved affixes in the key order of Affixes. JsonIgnore keeps the list out of
    /// saved data, and the JSON constructor sets it to null, so it is rebuilt on first use after
    /// loading or cloning.
    /// </summary>
    [JsonIgnore] private List<PatientAffixData> AffixData { get; set; }

    public int MinNeuralEnhance { get; set; }

    public PatientGraphics PatientGraphics { get; set; }
    public PatientStory PatientStory { get; set; }

    public MapInformationData MapData { get; set; }
    public string PremadeMapIdOverride { get; set; }
    public string ProceduralRewardIdOverride { get; set; }

    public List<ConstrainedItemGenerationParams> ItemGenerationConstraints { get; set; }

    /// <summary>
    /// Set by LockPatient and by the constructors; Clone carries the flag over to the copy.
    /// </summary>
    public bool Locked { get; set; }

    public bool DebugHidden { get; set; }

    public void LockPatient()
    {
        Locked = true;
    }

    /// <summary>
    /// Builds the list again when the cache is null or its count differs from Affixes; otherwise it
    /// returns the same list instance. Only the counts are compared, so a change of keys that keeps
    /// the count returns the list already built. Example: a patient from the parameterless
    /// constructor has an empty cache and no affixes, 0 equals 0, so no lookup runs.
    /// </summary>
    public List<PatientAffixData> GetAffixData(GameDataDatabase gameDataDb)
    {
        if (AffixData == null || AffixData.Count != Affixes.Count)
        {
            AffixData = new List<PatientAffixData>();
            foreach (var id in Affixes.Keys)
            {
                // Entries follow the enumeration order of the dictionary keys, one database lookup
                // per affix id.
                AffixData.Add(gameDataDb.GetPatientAffixInstance(id));
            }
            return AffixData;
        }
        return AffixData;
    }


    /// <summary>
    /// Every container in the copy is new, but single reference properties such as StaysForRange
    /// and Quality are passed along as they are. PatientGraphics, PatientStory and MapData are
    /// cloned through their own Clone methods.
    /// </summary>
    public IGameData Clone()
    {
        // A null CompatibleAreas stays null in the copy, whereas a null list below becomes an
        // empty list.
        string[] areas = null;
        if (CompatibleAreas != null)
        {
            areas = new string[CompatibleAreas.Length];
            for (int k = 0; k < CompatibleAreas.Length; k++)
            {
                areas[k] = CompatibleAreas[k];
            }
        }
        // A null InTranspoEvents yields an empty list, and each event is copied with
        // InTranspoEvent.Clone.
        List<InTranspoEvent> iTE = new List<InTranspoEvent>();
        if (InTranspoEvents != null)
        {
            for (int k = 0; k < InTranspoEvents.Count; k++)
            {
                iTE.Add(InTranspoEvents[k].Clone());
            }
        }
        // Entries are copied key by key into a new dictionary; Tier values go in as stored. A null
        // Affixes gives the copy an empty dictionary.
        Dictionary<string, Tier> dict = new Dictionary<string, Tier>();

        if (Affixes != null)
        {
            foreach (string key in Affixes.Keys)
            {
                dict.Add(key, Affixes[key]);
            }
        }

        var uconditions = new List<PatientUnlockCondition>();
        if (UnlockConditions != null)
        {
            for (int k = 0; k < UnlockConditions.Count; k++)
            {
                uconditions.Add(UnlockConditions[k].Clone());
            }
        }
        // Both constructors below leave ItemGenerationConstraints null, yet a clone of such a
        // patient holds an empty list instead.
        var iGenConstraints = new List<ConstrainedItemGenerationParams>();
        if (ItemGenerationConstraints != null)
        {
            for (int k = 0; k < ItemGenerationConstraints.Count; k++)
            {
                iGenConstraints.Add(ItemGenerationConstraints[k].Clone());
            }
        }

        // --- IMPORTANT: If you change or add any member variable to the Patients class,
        // -- be sure to update this line with the corresponding properties. --- \\
        return new Patient(Id, Name, GenNameSubject, GenNameAdjective, Trivia, IsMale, IsOld,areas, SpawnRate, StaysForRange, uconditions,
            MustBeAlone, DoesComeBackAfterFailure, PatientGraphics.Clone(), PatientStory.Clone(), MapData.Clone(), PremadeMapIdOverride, ProceduralRewardIdOverride, iGenConstraints, Locked, IsUnique, IsMainStoryline, Quality,
            AssociatedEvent, PreTranspoEvent, iTE, PatientManifestationId, dict, DebugHidden, MinNeuralEnhance);

    }

    /// <summary>
    /// Serves both Newtonsoft.Json and Clone; parameter names match the property names so the
    /// deserializer can bind them. Each argument is stored as given without copying, and the affix
    /// cache is cleared so GetAffixData rebuilds it from the new Affixes.
    /// </summary>
    [JsonConstructor]
    public Patient(string id, string name, string genNameSubject, string genNameAdjective, string trivia, bool isMale, bool isOld, string[] compatibleAreas, float spawnRate, Position2D staysForRange, List<PatientUnlockCondition> unlockConditions,
        bool mustBeAlone, bool doesComeBackAfterFailure, PatientGraphics patientGraphics, PatientStory patientStory, MapInformationData mapData, string premadeMapIdOverride, string proceduralRewardIdOverride, List<ConstrainedItemGenerationParams> itemGenerationConstraints, bool locked,
        bool isUnique, bool isMainStoryline, Quality quality, string associatedEvent, string preTranspoEvent, List<InTranspoEvent> inTranspoEvents, string patientManifestationId, Dictionary<string, Tier> affixes, bool debugHidden, int minNeuralEnhance)
    {
        Id = id;
        Name = name;
        GenNameSubject = genNameSubject;
        GenNameAdjective = genNameAdjective;
        Trivia = trivia;
        IsMale = isMale;
        IsOld = isOld;
        CompatibleAreas = compatibleAreas;
        SpawnRate = spawnRate;
        StaysForRange = staysForRange;
        UnlockConditions = unlockConditions;
        MustBeAlone = mustBeAlone;
        DoesComeBackAfterFailure = doesComeBackAfterFailure;
        PatientGraphics = patientGraphics;
        PatientStory = patientStory;
        MapData = mapData;
        PremadeMapIdOverride = premadeMapIdOverride;
        ProceduralRewardIdOverride= proceduralRewardIdOverride;
        Locked = locked;
        IsUnique = isUnique;
        IsMainStoryline = isMainStoryline;
        Quality = quality;
        AssociatedEvent = associatedEvent;
        PreTranspoEvent = preTranspoEvent;
        InTranspoEvents = inTranspoEvents;
        ItemGenerationConstraints = itemGenerationConstraints;
        PatientManifestationId = patientManifestationId;
        Affixes = affixes;
        AffixData = null;
        DebugHidden = debugHidden;
        MinNeuralEnhance = minNeuralEnhance;
    }

    /// <summary>
    /// Custom constructor
    /// </summary>
    public Patient(string name, string genNameSubject, string genNameAdjective, string trivia, bool isMale, bool isOld, Quality quality, PatientGraphics patientGraphics,
        PatientStory patientStory, MapInformationData mapData, Dictionary<string,Tier> affixes, int minNeuralEnhance, string proceduralRewardIdOverride="")
    {
        // A new Guid gives every patient built here its own id, unlike the fixed placeholder id of
        // the parameterless constructor.
        Id = Guid.NewGuid().ToString();
        Name = name;
        GenNameSubject = genNameSubject;
        GenNameAdjective = genNameAdjective;
        Trivia = trivia;
        IsMale = isMale;
        IsOld = isOld;
        Quality = quality;
        PatientGraphics = patientGraphics;
        PatientStory = patientStory;
        MapData = mapData;
        PremadeMapIdOverride = "";
        Affixes = affixes;
        ProceduralRewardIdOverride = proceduralRewardIdOverride;

        Locked = false;
        IsUnique = false;

        IsMainStoryline = false;
        AssociatedEvent = "";
        PreTranspoEvent = "";
        // CompatibleAreas, UnlockConditions and AffixData are never assigned here and stay null;
        // SpawnRate is 0 and StaysForRange keeps its type's default.
        InTranspoEvents = new List<InTranspoEvent>();
       
        ItemGenerationConstraints = null;

        PatientManifestationId = "";

        DebugHidden = false;

        MinNeuralEnhance = minNeuralEnhance;
    }

    /// <summary>
    /// Default constructor 
    /// </summary>
    public Patient()
    {
        // Every patient built this way shares the same placeholder id and names.
        Id = "NullPatient";
        Name = "NullPatient";
        GenNameSubject = "NullPatient";
        GenNameAdjective = "NullPatient";
        Trivia = "";
        IsMale = false;
        IsOld = false;
        CompatibleAreas = new string[] { };
        SpawnRate = 0;
        StaysForRange = Position2D.zero;
        UnlockConditions = new List<PatientUnlockCondition>();
        MustBeAlone = false;
        Quality = Quality.NORMAL;
        DoesComeBackAfterFailure = false;
        PatientGraphics = new PatientGraphics();
        PatientStory = new PatientStory();
        MapData = new MapInformationData();
        PremadeMapIdOverride = "";
        ProceduralRewardIdOverride = "";
        Locked = false;
        IsUnique = false;
        IsMainStoryline = false;
        AssociatedEvent = "";
        PreTranspoEvent = "";
        InTranspoEvents = new List<InTranspoEvent>();
        ItemGenerationConstraints = null;

        PatientManifestationId = "";
        Affixes = new Dictionary<string, Tier>();
        // With an empty cache and empty Affixes, the first GetAffixData call finds equal counts
        // and returns this list without a database lookup.
        AffixData = new List<PatientAffixData>();

        DebugHidden = false;

        MinNeuralEnhance = 0;
    }
}

/// <summary>
/// Holds the narrative lines of a patient; Patient.Clone copies it through Clone.
/// </summary>
[Serializable]
public class PatientStory
{
    // ---- IMPORTANT: If you change or add any member variable, be sure to update the Clone() function! ----- \\

    public string[] StoryText { get; set; }
    public string SuccessLine { get; set; }
    public string DefeatLine { get; set; }
    public string SumUpDialogueLine { get; set; }
    /// <summary>
    /// A public field, not a property; Newtonsoft.Json serializes it and binds it through the
    /// constructor parameter of the same name.
    /// </summary>
    public bool hasBeenRead;

    public PatientStory Clone()
    {
        string[] text = null;
        if (StoryText != null)
        {
            text = new string[StoryText.Length];
            for (int k = 0; k < text.Length; k++)
            {
                // The new array keeps copies apart; string.Clone hands back the same immutable
                // string instance.
                text[k] = (string)StoryText[k].Clone();
            }
        }

        return new PatientStory(text, SuccessLine, DefeatLine, SumUpDialogueLine, hasBeenRead);
    }

    /// <summary>
    /// Custom constructor
    /// </summary>
    [JsonConstructor]
    public PatientStory(string[] storyText, string successLine, string defeatLine, string sumUpDialogueLine, bool hasBeenRead = false)
    {
        StoryText = storyText;
        SuccessLine = successLine;
        DefeatLine = defeatLine;
        SumUpDialogueLine = sumUpDialogueLine;
        this.hasBeenRead = hasBeenRead;
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    public PatientStory()
    {
        // Clone keeps a null StoryText as null.
        StoryText = null;
        SuccessLine = "";
        DefeatLine = "";
        SumUpDialogueLine = "";
        hasBeenRead = false;
    }
}

[Serializable]
public class PatientGraphics
{
    // ---- IMPORTANT: If you change or add any member variable, be sure to update the Clone() function! ----- \\

    public int PortraitIndex { get; set; }
    public int PortraitVariantIndex { get; set; }
    /// <summary>
    /// Clone copies this through SerializableColor.Clone, not by reference.
    /// </summary>
    public SerializableColor ColorShift { get; set; }
    public eType Type { get; set; }
    public int SilhouettteIndex { get; set; }

    /// <summary>
    /// Kept out of JSON and not passed by Clone, so a copy starts with no sprite.
    /// </summary>
    [JsonIgnore]
    public Sprite Portrait { get; set; }

    public PatientGraphics Clone()
    {
        return new PatientGraphics(PortraitIndex, PortraitVariantIndex, ColorShift.Clone(), Type, SilhouettteIndex);
    }

    /// <summary>
    /// Custom constructor 
    /// </summary>
    [JsonConstructor]
    public PatientGraphics(int portraitIndex, int portraitVariantIndex, SerializableColor colorShift, eType type, int silhouettteIndex)
    {
        PortraitIndex = portraitIndex;
        PortraitVariantIndex = portraitVariantIndex;
        ColorShift = colorShift;
        Type = type;
        SilhouettteIndex = silhouettteIndex;
    }
    /// <summary>
    /// Default constructor 
    /// </summary>
    public PatientGraphics()
    {
        // Both index values start at -1 here, while the variant index starts at 0.
        PortraitIndex = -1;
        PortraitVariantIndex = 0;
        ColorShift = new SerializableColor();
        Type = eType.youngMan;
        SilhouettteIndex = -1;
    }

    public enum eType
    {
        youngMan,
        youngWoman,
        oldMan,
        oldWoman,
        silentMan,
        silentWoman,
    }
}

/// <summary>
/// Pairs an unlock condition type with one int and one string value; Clone copies all three fields.
/// </summary>
[Serializable]
public class PatientUnlockCondition
{
    // ---- IMPORTANT: If you change or add any member variable, be sure to update the Clone() function! ----- \\

    public enum PatientUnlockConditionType
    {
        patientComplete,
        eventComplete,
        areaReputation,
        areaEventInProgress,
        engineeringPerkUnlocked,
    }

    public PatientUnlockConditionType type;
    public int intValue;
    public string stringValue;

    public PatientUnlockCondition Clone()
    {
        return new PatientUnlockCondition(type, intValue,stringValue);
    }

    [JsonConstructor]
    public PatientUnlockCondition(PatientUnlockConditionType type, int intValue, string stringValue)
    {
        this.type = type;
        this.intValue = intValue;
        this.stringValue = stringValue;
    }
}

[Serializable]
public class InTranspoEvent
{
    public enum eCondition
    {
        onStartRoom,
        onEndRoom,
        afterBoss,
        onRoom,
        facingEntity,
        roomType,
        onTurnStartInRoom,
        onEnemyTurnInRoom,
        onFinalDeath,
        postNeuralPulseInRoom,
        onTurnEnd
    }

    /// <summary>
    /// Public fields that Newtonsoft.Json serializes directly and binds through the constructor by
    /// name.
    /// </summary>
    public eCondition eventCondition;
    public int conditionRoomIndex;
    public int turnNumber;
    public string conditionEntityId;
    public RoomType conditionRoomType;
    public bool beforeRoomFadeIn;
    public string dependencyEvent;
    public string eventId;

    public InTranspoEvent Clone()
    {
        // Arguments follow the constructor order, where eventId comes before beforeRoomFadeIn and
        // dependencyEvent, not the field order. A positional call that follows the field order
        // would put values in the wrong parameters.
        return new InTranspoEvent(eventCondition, conditionRoomIndex, turnNumber ,conditionEntityId, conditionRoomType, eventId, beforeRoomFadeIn, dependencyEvent);
    }

    [JsonConstructor]
    public InTranspoEvent(eCondition eventCondition, int conditionRoomIndex, int turnNumber, string conditionEntityId, RoomType conditionRoomType, string eventId, bool beforeRoomFadeIn, string dependencyEvent)
    {
        this.eventCondition = eventCondition;
        this.conditionRoomIndex = conditionRoomIndex;
        this.turnNumber = turnNumber;
        this.conditionEntityId = conditionEntityId;
        this.conditionRoomType = conditionRoomType;
        this.eventId = eventId;
        this.beforeRoomFadeIn = beforeRoomFadeIn;
        this.dependencyEvent = dependencyEvent;
    }
}
