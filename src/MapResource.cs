/*
 * Data types describing area events and their effects, built from JSON with Json.NET. Each class
 * has a constructor marked [JsonConstructor], which Json.NET calls with values matched to JSON
 * properties by name, and a parameterless constructor that sets defaults for new data. Clone
 * methods give each copy its own collections: a null list or dictionary in the source becomes an
 * empty one in the copy, and nested objects are copied through their own Clone. AreaEvent is the
 * root; its AreaEventAction list carries optional patient and shop override parameters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using Range = Mitevel.Basics.Position2D;

/// <summary>
/// Game data record for one area event; Clone returns the copy typed as IGameData.
/// </summary>
public class AreaEvent : IGameData
{
    /// <summary>
    /// Json.NET writes enums as integers unless a string converter is applied, so inserting or
    /// reordering members changes what stored numbers mean.
    /// </summary>
    public enum MapVisualFeedback
    {
        Generic,
        Haunting,
        SilenceGeneric,
        SilentSpider,
        SilentWorm,
        SilentRaven,
        Voiceless
    }

    public string Id { get; set; }

    public string name;
    public string desc;
    public float rarityWeight;
    public Range durationRange;
    public int cooldown;
    public EventDependencyParams dependencyParams;
    public MapVisualFeedback mapVisualFeedbackType;
    public AreaEditorialOverride areaEditorialOverride;
    public List<AreaEventAction> eventActions;
    /// <summary>
    /// Scalars are assigned directly. dependencyParams and areaEditorialOverride are cloned and
    /// stay null when null. A null eventActions list becomes empty, and null entries stay null.
    /// </summary>
    public IGameData Clone()
    {
        AreaEvent clone = new AreaEvent();
        clone.Id = Id;
        clone.name = name;
        clone.desc = desc;
        clone.rarityWeight = rarityWeight;
        clone.durationRange = durationRange;
        clone.cooldown = cooldown;
        clone.dependencyParams = dependencyParams?.Clone();
        clone.mapVisualFeedbackType = mapVisualFeedbackType;
        clone.areaEditorialOverride = areaEditorialOverride?.Clone();
        List<AreaEventAction> newEventActions = new List<AreaEventAction>();
        if (eventActions != null)
        {
            foreach (AreaEventAction action in eventActions)
            {
                newEventActions.Add(action?.Clone());
            }
        }
        clone.eventActions = newEventActions;
        return clone;
    }

    /// <summary>
    /// Json.NET binds the JSON "id" property to this parameter by name, ignoring case, and the
    /// value goes to the Id property.
    /// </summary>
    [JsonConstructor]
    public AreaEvent(
        string id,
        string name,
        string desc,
        float rarityWeight,
        Range durationRange,
        int cooldown,
        EventDependencyParams dependencyParams,
        MapVisualFeedback mapVisualFeedbackType,
        AreaEditorialOverride areaEditorialOverride,
        List<AreaEventAction> eventActions)
    {
        this.Id = id;
        this.name = name;
        this.desc = desc;
        this.rarityWeight = rarityWeight;
        this.durationRange = durationRange;
        this.cooldown = cooldown;
        this.dependencyParams = dependencyParams;
        this.mapVisualFeedbackType = mapVisualFeedbackType;
        this.areaEditorialOverride = areaEditorialOverride;
        this.eventActions = eventActions;
    }

    /// <summary>
    /// Defaults for a new event: weight 1, duration range (3, 4), cooldown 2, Generic feedback, and
    /// empty nested objects and list instead of null.
    /// </summary>
    public AreaEvent()
    {
        this.Id = "";
        this.name = "";
        this.desc = "";
        this.rarityWeight = 1f;
        this.durationRange = new Range(3, 4);
        this.cooldown = 2;
        this.dependencyParams = new EventDependencyParams();
        this.mapVisualFeedbackType = MapVisualFeedback.Generic;
        this.areaEditorialOverride = new AreaEditorialOverride();
        this.eventActions = new List<AreaEventAction>();
    }
}

[Serializable]
public class AreaEventAction
{
    public PatientGenerationOverrideParams patientGenerationOverrideParams;
    public ShopGenerationOverrideParams shopGenerationOverrideParams;

    /// <summary>
    /// Either override may be null and stays null in the copy.
    /// </summary>
    public AreaEventAction Clone()
    {
        return new AreaEventAction(patientGenerationOverrideParams?.Clone(), shopGenerationOverrideParams?.Clone());
    }

    [JsonConstructor]
    public AreaEventAction(PatientGenerationOverrideParams patientGenerationOverrideParams, ShopGenerationOverrideParams shopGenerationOverrideParams)
    {
        this.patientGenerationOverrideParams = patientGenerationOverrideParams;
        this.shopGenerationOverrideParams = shopGenerationOverrideParams;
    }

    /// <summary>
    /// An action with neither override set.
    /// </summary>
    public AreaEventAction()
    {
        this.patientGenerationOverrideParams = null;
        this.shopGenerationOverrideParams = null;
    }
}

[Serializable]
public class ShopGenerationOverrideParams
{
    public int forcedEnhancement;
    public int forcedQuality;
    public bool replaceByCatalysts;
    public bool sellForShards;

    public ShopGenerationOverrideParams Clone()
    {
        return new ShopGenerationOverrideParams(forcedEnhancement, forcedQuality, replaceByCatalysts, sellForShards);
    }

    [JsonConstructor]
    public ShopGenerationOverrideParams(int forcedEnhancement, int forceQuality, bool replaceByCatalysts, bool sellInShards)
    {
        this.forcedEnhancement = forcedEnhancement;
        this.forcedQuality = forceQuality;
        this.replaceByCatalysts = replaceByCatalysts;
        this.sellForShards = sellInShards;
    }

    /// <summary>
    /// Defaults: both forced values -1 and both flags false.
    /// </summary>
    public ShopGenerationOverrideParams()
    {
        this.forcedEnhancement = -1;
        this.forcedQuality = -1;
        this.replaceByCatalysts = false;
        this.sellForShards = false;
    }
}

[Serializable]
public class PatientGenerationOverrideParams
{
    /// <summary>
    /// This field has no JSON constructor parameter, so Json.NET sets it directly on the public
    /// field after construction.
    /// </summary>
    public string uniquePatientId;
    public int replaceCount;
    public int addCount;
    public int forcedQuality;
    public int forcedBiome;
    public List<MapObjective> forcedObjectiveOptions;
    public int forcedTier;
    public int minNeuralActivityEnhanceOverride;
    public Reward rewardOverride;
    public float xpMultiplier;
    public float currencyMultiplier;
    public Dictionary<string, Tier> addedPatientAffixes;
    public List<string> editorialNameOptions;
    public List<string> editorialSubjectOptions;
    public List<string> editorialAdjectiveOptions;
    public List<PatientStory> editorialStoryOptions;
    public List<PatientGraphics> patientGraphicsOptions;

    /// <summary>
    /// Each collection field becomes a new instance, empty when the source is null. Objectives,
    /// stories and graphics are copied through their Clone without a null check, so their entries
    /// must be non-null. Affix entries are re-added key by key, and string lists are copied item by
    /// item.
    /// </summary>
    public PatientGenerationOverrideParams Clone()
    {
        PatientGenerationOverrideParams clone = new PatientGenerationOverrideParams();
        clone.uniquePatientId = uniquePatientId;
        clone.replaceCount = replaceCount;
        clone.addCount = addCount;
        clone.forcedQuality = forcedQuality;
        clone.forcedBiome = forcedBiome;
        List<MapObjective> newForcedObjectiveOptions = new List<MapObjective>();
        if (forcedObjectiveOptions != null)
        {
            foreach (MapObjective objective in forcedObjectiveOptions)
            {
                newForcedObjectiveOptions.Add(objective.Clone());
            }
        }
        clone.forcedObjectiveOptions = newForcedObjectiveOptions;
        clone.forcedTier = forcedTier;
        clone.minNeuralActivityEnhanceOverride = minNeuralActivityEnhanceOverride;
        clone.rewardOverride = rewardOverride?.Clone();
        clone.xpMultiplier = xpMultiplier;
        clone.currencyMultiplier = currencyMultiplier;
        Dictionary<string, Tier> newAddedPatientAffixes = new Dictionary<string, Tier>();
        if (addedPatientAffixes != null)
        {
            foreach (string key in addedPatientAffixes.Keys)
            {
                newAddedPatientAffixes.Add(key, addedPatientAffixes[key]);
            }
        }
        clone.addedPatientAffixes = newAddedPatientAffixes;
        List<string> newEditorialNameOptions = new List<string>();
        if (editorialNameOptions != null)
        {
            foreach (string name in editorialNameOptions)
            {
                newEditorialNameOptions.Add(name);
            }
        }
        clone.editorialNameOptions = newEditorialNameOptions;
        List<string> newEditorialSubjectOptions = new List<string>();
        if (editorialSubjectOptions != null)
        {
            foreach (string name in editorialSubjectOptions)
            {
                newEditorialSubjectOptions.Add(name);
            }
        }
        clone.editorialSubjectOptions = newEditorialSubjectOptions;
        List<string> newEditorialAdjectiveOptions = new List<string>();
        if (editorialAdjectiveOptions != null)
        {
            foreach (string name in editorialAdjectiveOptions)
            {
                newEditorialAdjectiveOptions.Add(name);
            }
        }
        clone.editorialAdjectiveOptions = newEditorialAdjectiveOptions;
        List<PatientStory> newEditorialStoryOptions = new List<PatientStory>();
        if (editorialStoryOptions != null)
        {
            foreach (PatientStory story in editorialStoryOptions)
            {
                newEditorialStoryOptions.Add(story.Clone());
            }
        }
        clone.editorialStoryOptions = newEditorialStoryOptions;
        List<PatientGraphics> newPatientGraphicsOptions = new List<PatientGraphics>();
        if (patientGraphicsOptions != null)
        {
            foreach (PatientGraphics graphics in patientGraphicsOptions)
            {
                newPatientGraphicsOptions.Add(graphics.Clone());
            }
        }
        clone.patientGraphicsOptions = newPatientGraphicsOptions;
        return clone;
    }

    /// <summary>
    /// The parameter order differs from the field order; Json.NET binds parameters by name, so
    /// order does not matter.
    /// </summary>
    [JsonConstructor]
    public PatientGenerationOverrideParams(
        int replaceCount,
        int addCount,
        int forcedQuality,
        int forcedBiome,
        List<MapObjective> forcedObjectiveOptions,
        int forcedTier,
        int minNeuralActivityEnhanceOverride,
        Reward rewardOverride,
        float xpMultiplier,
        float currencyMultiplier,
        Dictionary<string, Tier> addedPatientAffixes,
        List<string> editorialSubjectOptions,
        List<string> editorialAdjectiveOptions,
        List<PatientStory> editorialStoryOptions,
        List<PatientGraphics> patientGraphicsOptions,
        List<string> editorialNameOptions)
    {
        this.replaceCount = replaceCount;
        this.addCount = addCount;
        this.forcedQuality = forcedQuality;
        this.forcedBiome = forcedBiome;
        this.forcedObjectiveOptions = forcedObjectiveOptions;
        this.forcedTier = forcedTier;
        this.minNeuralActivityEnhanceOverride = minNeuralActivityEnhanceOverride;
        this.rewardOverride = rewardOverride;
        this.xpMultiplier = xpMultiplier;
        this.currencyMultiplier = currencyMultiplier;
        this.addedPatientAffixes = addedPatientAffixes;
        this.editorialSubjectOptions = editorialSubjectOptions;
        this.editorialAdjectiveOptions = editorialAdjectiveOptions;
        this.editorialStoryOptions = editorialStoryOptions;
        this.patientGraphicsOptions = patientGraphicsOptions;
        this.editorialNameOptions = editorialNameOptions;
    }

    /// <summary>
    /// Defaults: counts and the enhance override 0, forced values and multipliers -1, collections
    /// and reward null. Cloning such an instance gives empty collections in place of the nulls.
    /// </summary>
    public PatientGenerationOverrideParams()
    {
        this.replaceCount = 0;
        this.addCount = 0;
        this.forcedQuality = -1;
        this.forcedBiome = -1;
        this.forcedObjectiveOptions = null;
        this.forcedTier = -1;
        this.minNeuralActivityEnhanceOverride = 0;
        this.rewardOverride = null;
        this.xpMultiplier = -1f;
        this.currencyMultiplier = -1f;
        this.addedPatientAffixes = null;
        this.editorialSubjectOptions = null;
        this.editorialAdjectiveOptions = null;
        editorialStoryOptions = null;
        patientGraphicsOptions = null;
        editorialNameOptions = null;
    }
}

[Serializable]
public class AreaLink
{
    /// <summary>
    /// The only field that == compares.
    /// </summary>
    public string targetArea;
    public string unlockGameEventId;

    [JsonConstructor]
    public AreaLink(string targetArea, string unlockGameEventId)
    {
        this.targetArea = targetArea;
        this.unlockGameEventId = unlockGameEventId;
    }

    /// <summary>
    /// Link without an unlock event id; unlockGameEventId becomes an empty string.
    /// </summary>
    public AreaLink(string targetArea)
    {
        this.targetArea = targetArea;
        this.unlockGameEventId = "";
    }

    public AreaLink Clone()
    {
        return new AreaLink(targetArea, unlockGameEventId);
    }

    /// <summary>
    /// True when both are the same object, or both are non-null with equal targetArea, whatever
    /// their unlockGameEventId. null == null is true, and a link == null is false.
    /// </summary>
    public static bool operator ==(AreaLink a, AreaLink b)
    {
        return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.targetArea == b.targetArea);
    }

    public static bool operator !=(AreaLink a, AreaLink b)
    {
        return !(a == b);
    }
    /// <summary>
    /// Equals and GetHashCode keep reference semantics, unlike ==. Two separate links to the same
    /// area are == but not Equals, so List.Contains and dictionary keys treat them as different.
    /// </summary>
    public override bool Equals(System.Object obj)
    {
        return base.Equals(obj);
    }
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}

[Serializable]
public class AreaEditorialOverride
{
    public SerializableColor areaLightColorOverride;
    public float areaLightIntensityOverride;
    public string musicOverride;

    /// <summary>
    /// A null color stays null in the copy; intensity and music are passed through unchanged.
    /// </summary>
    public AreaEditorialOverride Clone()
    {
        return new AreaEditorialOverride(areaLightColorOverride?.Clone(), areaLightIntensityOverride, musicOverride);
    }

    [JsonConstructor]
    public AreaEditorialOverride(SerializableColor areaLightColorOverride, float areaLightIntensityOverride, string musicOverride)
    {
        this.areaLightColorOverride = areaLightColorOverride;
        this.areaLightIntensityOverride = areaLightIntensityOverride;
        this.musicOverride = musicOverride;
    }

    /// <summary>
    /// Defaults: no color, intensity 0, no music.
    /// </summary>
    public AreaEditorialOverride()
    {
        this.areaLightColorOverride = null;
        this.areaLightIntensityOverride = 0f;
        this.musicOverride = null;
    }
}

[Serializable]
public class EventDependencyParams
{
    public List<string> compatibleAreas;
    public List<string> dependencyEvents;
    public List<string> dependencyObjectives;

    /// <summary>
    /// Each list is copied item by item into a new list, and a null list becomes empty. A clone of
    /// a default instance therefore holds three empty lists, not nulls.
    /// </summary>
    public EventDependencyParams Clone()
    {
        List<string> newCompatibleAreas = new List<string>();
        if (compatibleAreas != null)
        {
            foreach (string name in compatibleAreas)
            {
                newCompatibleAreas.Add(name);
            }
        }
        List<string> newDependencyEvents = new List<string>();
        if (dependencyEvents != null)
        {
            foreach (string name in dependencyEvents)
            {
                newDependencyEvents.Add(name);
            }
        }
        List<string> newDependencyObjectives = new List<string>();
        if (dependencyObjectives != null)
        {
            foreach (string name in dependencyObjectives)
            {
                newDependencyObjectives.Add(name);
            }
        }
        return new EventDependencyParams(newCompatibleAreas, newDependencyEvents, newDependencyObjectives);
    }

    [JsonConstructor]
    public EventDependencyParams(List<string> compatibleAreas, List<string> dependencyEvents, List<string> dependencyObjectives)
    {
        this.compatibleAreas = compatibleAreas;
        this.dependencyEvents = dependencyEvents;
        this.dependencyObjectives = dependencyObjectives;
    }

    /// <summary>
    /// All three lists start null.
    /// </summary>
    public EventDependencyParams()
    {
        this.compatibleAreas = null;
        this.dependencyEvents = null;
        this.dependencyObjectives = null;
    }
}
