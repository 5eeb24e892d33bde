/*
 * Describes one patient affix: its type, its labelled values for each tier and the limits on when
 * it may be rolled. ChangeAffixType resets valuesPerTier to six tier lists, T0 to T5, and fills
 * each with the default values for that type, labelled by the string constants; GetAffixValue
 * later reads one value by label. Clone copies the tier lists and the incompatible-id list into
 * new containers through the JSON constructor. The parameterless constructor forces a reset so
 * valuesPerTier always ends up filled. ProcGenPatientAffixData pairs one affix definition with a
 * chosen tier.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

public class PatientAffixData : IGameData
{
    public enum PatientAffixType
    {
        allRoomsHaveAffix,
        increasedPowerLevel,
        moreRoomType,
        reputationMultiplier,
        moreRewardChoice,
        bossHasQualityLevel,
        bossRoomHasQualityLevel,
        increasedRarity,
        xpAndCurrencyMults,
        forcedRoomQuality,
        forcedMonsterFamily,
        nothing,
        extraFloors,
        noAwarenessGain,
        replaceEntities,
        // Single-use categories that PatientGenerator tests as bits; their bits lie above every
        // value listed before them.
        bonus = 1 << 4,
        malus = 1 << 5,
        curse = 1 << 6,
        ForceMaxedAffixInfusion = 1 << 7
    }
    /// <summary>
    /// These labels name values inside each tier list. GetAffixValue matches them as exact strings,
    /// so renaming a constant detaches data stored under the old label.
    /// </summary>
    public const string ROOM_AFFIX_ID = "affixId";
    public const string POWER_LEVEL_MULT = "powerLevelMult";
    public const string REPUTATION_MULT = "reputationMult";
    public const string XP_MULT = "xpMult";
    public const string CURRENCY_MULT = "currencyMult";
    public const string ONLY_ROOM_TYPE = "onlyRoomType";
    public const string ROOM_TYPE = "roomType";
    public const string REWARD_CHOICE = "rewardChoice";
    public const string REWARD_GAIN = "rewardGain";
    public const string QUALITY = "quality";
    public const string RARITY = "rarity";
    public const string MONSTER_FAMILY = "monsterFamily";
    public const string MIN_COUNT = "minCount";
    public const string MAX_COUNT = "maxCount";
    public const string REPLACE_PERCENT = "Replac epercent";
    public const string ENTITY_IDS = "Entity ids (comma separated)";

    public string Id { get; set; }
    public Tier minTier;
    public Quality minQuality;
    public Biome compatibleBiomes;
    public TranspositionObjective.ObjectiveType compatibleObjectiveTypes;
    public PatientAffixType affixType;
    public bool canBeRolledFor;
    /// <summary>
    /// When set, GetAffixValue reads T0 for every requested tier.
    /// </summary>
    public bool allTiersAtT0;

    /// <summary>
    /// ChangeAffixType rebuilds this with keys T0 to T5, each holding the same labels with separate
    /// value objects.
    /// </summary>
    public Dictionary<Tier, List<AffixValue>> valuesPerTier;
    public int rarity;

    public float difficultyMultiplier;

    public MapGraphicParametersOverride mapGraphicsOverride;

    public List<string> incompatibleAffixIds;

    public const string SPECIAL_AFFIX_HAUNTED = "Unique_PatientIsHaunted";

    /// <summary>
    /// The solo affix types, as a set: the members count up from 0, so membership is tested with
    /// Contains, not with bits.
    /// </summary>
    public static readonly HashSet<PatientAffixType> SOLO_TYPES = new HashSet<PatientAffixType> { PatientAffixType.forcedMonsterFamily, PatientAffixType.forcedRoomQuality, PatientAffixType.moreRoomType, PatientAffixType.bossRoomHasQualityLevel };


    /// <summary>
    /// Example: with allTiersAtT0 set, GetAffixValue(QUALITY, Tier.T3) searches the T0 list.
    /// List.Find returns the default of AffixValue when no label matches, and a tier missing from
    /// the dictionary throws KeyNotFoundException.
    /// </summary>
    public AffixValue GetAffixValue(string label, Tier tier = Tier.T0)
    {
        tier = allTiersAtT0 ? Tier.T0 : tier;
        return valuesPerTier[tier].Find(x => x.label == label);
    }

    /// <summary>
    /// With the same type and no forceReset, the method returns early and existing values survive;
    /// any other call discards all tier values, including edited ones.
    /// </summary>
    public void ChangeAffixType(PatientAffixType newAffixType, bool forceReset=false)
    {
        if (newAffixType == affixType && !forceReset)
        {
            return;
        }

        affixType = newAffixType;

        valuesPerTier = new Dictionary<Tier, List<AffixValue>>{ { Tier.T0, new List<AffixValue>() }, { Tier.T1, new List<AffixValue>() }, { Tier.T2, new List<AffixValue>() }, { Tier.T3, new List<AffixValue>() }, { Tier.T4, new List<AffixValue>() }, { Tier.T5, new List<AffixValue>() } };


        foreach (List<AffixValue> avs in valuesPerTier.Values)
        {
            // Types without a case (nothing, noAwarenessGain and the bit categories) leave every
            // tier list empty. Example: moreRewardChoice gives each tier two int values,
            // REWARD_CHOICE and REWARD_GAIN, both 0.
            switch (newAffixType)
            {
                case PatientAffixType.allRoomsHaveAffix:
                    avs.Add(new AffixValue(ROOM_AFFIX_ID, "", ValueType.stringType));
                    break;
                case PatientAffixType.increasedPowerLevel:
                    avs.Add(new AffixValue(POWER_LEVEL_MULT, 1.0f, ValueType.floatType));
                    break;
                case PatientAffixType.moreRoomType:
                    avs.Add(new AffixValue(ONLY_ROOM_TYPE, false, ValueType.boolType));
                    avs.Add(new AffixValue(ROOM_TYPE, 0, ValueType.intType));
                    break;
                case PatientAffixType.reputationMultiplier:
                    avs.Add(new AffixValue(REPUTATION_MULT, 1.0f, ValueType.floatType));
                    break;
                case PatientAffixType.moreRewardChoice:
                    avs.Add(new AffixValue(REWARD_CHOICE, 0, ValueType.intType));
                    avs.Add(new AffixValue(REWARD_GAIN, 0, ValueType.intType));
                    break;
                case PatientAffixType.bossHasQualityLevel:
                    avs.Add(new AffixValue(QUALITY, 0, ValueType.intType));
                    break;
                case PatientAffixType.bossRoomHasQualityLevel:
                    avs.Add(new AffixValue(QUALITY, 0, ValueType.intType));
                    break;
                case PatientAffixType.increasedRarity:
                    avs.Add(new AffixValue(RARITY, 0, ValueType.intType));
                    break;
                case PatientAffixType.xpAndCurrencyMults:
                    avs.Add(new AffixValue(XP_MULT, 1.0f, ValueType.floatType));
                    avs.Add(new AffixValue(CURRENCY_MULT, 1.0f, ValueType.floatType));
                    break;
                case PatientAffixType.forcedRoomQuality:
                    avs.Add(new AffixValue(QUALITY, 0, ValueType.intType));
                    break;
                case PatientAffixType.forcedMonsterFamily:
                    avs.Add(new AffixValue(MONSTER_FAMILY, 0, ValueType.intType));
                    break;
                case PatientAffixType.extraFloors:
                    avs.Add(new AffixValue(MIN_COUNT, 0, ValueType.intType));
                    avs.Add(new AffixValue(MAX_COUNT, 0, ValueType.intType));
                    break;
                case PatientAffixType.replaceEntities:
                    avs.Add(new AffixValue(REPLACE_PERCENT, 0.0f, ValueType.floatType));
                    avs.Add(new AffixValue(ENTITY_IDS, "", ValueType.stringType));
                    break;
            }
        }
    }

    /// <summary>
    /// Expects valuesPerTier to be set, since the loop enumerates it. Each AffixValue is copied
    /// with Clone(false), a null incompatibleAffixIds becomes an empty list, and
    /// mapGraphicsOverride is passed as the same reference.
    /// </summary>
    public IGameData Clone()
    {
        var valsPerTier = new Dictionary<Tier, List<AffixValue>>();
        foreach(Tier t in valuesPerTier.Keys)
        {
            var list = new List<AffixValue>();
            foreach (var aff in valuesPerTier[t])
                list.Add(aff.Clone(false));
            valsPerTier.Add(t, list);
        }

        List<string> incompIds = new List<string>();
        if(incompatibleAffixIds!=null)
            foreach (string id in incompatibleAffixIds)
                incompIds.Add(id);

        return new PatientAffixData(Id,minTier, minQuality, compatibleBiomes, compatibleObjectiveTypes, affixType, canBeRolledFor, allTiersAtT0, valsPerTier, rarity, difficultyMultiplier, mapGraphicsOverride, incompIds);
    }

    public PatientAffixData()
    {
        Id = "";
        minTier = Tier.T0;
        minQuality = Quality.NORMAL;
        compatibleBiomes = Biome.DesolateNightmares;
        // ~0 sets every bit, so the objective-type value starts with all bits on.
        compatibleObjectiveTypes = (TranspositionObjective.ObjectiveType)~0;
        affixType = PatientAffixType.allRoomsHaveAffix;
        canBeRolledFor = true;
        allTiersAtT0 = false;
        rarity=0;
        difficultyMultiplier = 1.0f;
        mapGraphicsOverride = null;

        incompatibleAffixIds = new List<string>();

        // affixType already equals allRoomsHaveAffix, so without forceReset the early return would
        // leave valuesPerTier null.
        ChangeAffixType(PatientAffixType.allRoomsHaveAffix,true);
    }
    /// <summary>
    /// Stores every argument as given; the lists and dictionary are not copied here.
    /// </summary>
    [JsonConstructor]
    public PatientAffixData(string Id, Tier minTier, Quality minQuality, Biome compatibleBiomes, TranspositionObjective.ObjectiveType compatibleObjectiveTypes, PatientAffixType affixType, bool canBeRolledFor, bool allTiersAtT0, Dictionary<Tier, List<AffixValue>> valuesPerTier, int rarity, float difficultyMultiplier, MapGraphicParametersOverride mapGraphicsOverride, List<string> incompatibleAffixIds)
    {
        this.Id = Id;
        this.minTier = minTier;
        this.minQuality = minQuality;
        this.compatibleBiomes = compatibleBiomes;
        this.compatibleObjectiveTypes = compatibleObjectiveTypes;
        this.affixType = affixType;
        this.canBeRolledFor = canBeRolledFor;
        this.allTiersAtT0 = allTiersAtT0;
        this.valuesPerTier = valuesPerTier;
        this.rarity = rarity;
        this.difficultyMultiplier = difficultyMultiplier;
        this.mapGraphicsOverride = mapGraphicsOverride;
        this.incompatibleAffixIds = incompatibleAffixIds;

    }
}

/// <summary>
/// Pairs one affix definition with the tier chosen for it; both fields keep exactly what the
/// constructor receives.
/// </summary>
[Serializable]
public class ProcGenPatientAffixData
{
    public PatientAffixData data;
    public Tier tier;

    public ProcGenPatientAffixData(PatientAffixData data, Tier tier)
    {
        this.data = data;
        this.tier = tier;
    }
}
