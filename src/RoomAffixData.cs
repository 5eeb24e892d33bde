/*
 * Defines a room affix: its type, its roll settings, the room types it suits and a set of labelled
 * values for each tier. ChangeAffixType builds the value lists for each tier, adding for each type
 * the labels named by the string constants. GetAffixValue reads one label back for a tier, and
 * Clone deep-copies the lists. The parameterless constructor ends by forcing ChangeAffixType, so
 * an instance made with it has value lists for T0 through T5.
 */
using System;
using System.Collections.Generic;

public class RoomAffixData : IGameData
{
    /// <summary>
    /// These are label keys for AffixValue entries. ChangeAffixType adds entries under these exact
    /// strings and GetAffixValue matches them with ==, so renaming one changes which stored values
    /// are found.
    /// </summary>
    public const string AFFIX_ID = "affixId";
    public const string ENTITY_ID = "entityId";
    public const string EFFECT_ID = "effectId";
    public const string TILE_EFFECT_ID = "tileEffectId";
    public const string QUANTITY = "qty";
    public const string REWARD_QUANTITY = "reward qty";
    public const string QUANTITY_MIN = "qty min";
    public const string QUANTITY_MAX = "qty max";
    public const string QUALITY = "quality";
    public const string ENTITY_FAMILIES = "families";
    public const string DURATION = "duration";
    public const string IS_ACTOR = "is actor";
    
    /// <summary>
    /// The solo affix types, as a set: RoomAffixType has no Flags attribute and its values are
    /// sequential, so membership is tested with Contains, not with bits.
    /// </summary>
    public static readonly HashSet<RoomAffixType> SOLO_TYPES = new HashSet<RoomAffixType> { RoomAffixType.additionalEntities,
        RoomAffixType.additionalEntitiesWithReward,
        RoomAffixType.containsQualityEnemies,
        RoomAffixType.hasExtraReinforcements,
        RoomAffixType.additionalInteractibles };
        
    public string description;

    public Tier minTier;
    public Quality minQuality;

    /// <summary>
    /// Explicit numbers fix each member's integer value, so inserting a member does not renumber
    /// the others.
    /// </summary>
    public enum RoomAffixType
    {
        enemyAffix = 0,
        additionalEntities = 1,
        additionalEntitiesWithReward = 2,
        additionalDestructibles = 3,
        containsQualityEnemies = 4,
        containsMonsterFamilies = 5,
        containsManyTileEffects = 6,
        containsTreasureChests = 7,
        hasExtraReinforcements = 8,
        playerAfflictedBy = 9,
        allMobsDropRewards = 10,
        enemiesStartBattleWithEffect = 11,
        enormous = 12,
        closingTileEffects = 13,
        expandingTileEffects = 14,
        additionalExplosives = 15,
        additionalInteractibles = 16,
    }
    /// <summary>
    /// Assigning this field directly leaves valuesPerTier unchanged. ChangeAffixType updates both
    /// together.
    /// </summary>
    public RoomAffixType affixType;
    public bool canBeRolledFor;
    /// <summary>
    /// When this is true, GetAffixValue reads the T0 list for every tier.
    /// </summary>
    public bool allTiersAtT0;

    /// <summary>
    /// One list per tier, each holding its own AffixValue instances, so editing a value for one
    /// tier leaves the other tiers unchanged.
    /// </summary>
    public Dictionary<Tier, List<AffixValue>> valuesPerTier;

    public RoomType compatibleRoomTypes; // Initialized ALL on empty creation, after load, among combat, hordecombat, eliteCombat, traveller, boss
    public int rarity;
    public float difficultyMultiplier;
    public bool patientInduced; //If this affix can appear on the Pendleby Induced Patient special room
    public List<string> incompatibleAffixIds;

    public string Id { get; set; }

    /// <summary>
    /// Example: with allTiersAtT0 true, a request for Tier.T3 reads the T0 list. Throws
    /// KeyNotFoundException if the chosen tier has no list.
    /// </summary>
    public AffixValue GetAffixValue(string label, Tier tier)
    {
        tier = this.allTiersAtT0 ? Tier.T0 : tier;
        // Find returns the first entry whose label is equal by ordinal comparison, or null if none
        // matches.
        return this.valuesPerTier[tier].Find(x => x.label == label);
    }

    public void ChangeAffixType(RoomAffixType newAffixType, bool forceReset = false)
    {
        // Without forceReset, choosing the current type keeps the existing values. Any other call
        // discards all values entered before.
        if (newAffixType == affixType && !forceReset) return;
        
        affixType = newAffixType;
        // Builds six fresh lists, T0 through T5, and replaces the old dictionary entirely.
        valuesPerTier = new Dictionary<Tier, List<AffixValue>>
        {
            { Tier.T0, new List<AffixValue>() },
            { Tier.T1, new List<AffixValue>() },
            { Tier.T2, new List<AffixValue>() },
            { Tier.T3, new List<AffixValue>() },
            { Tier.T4, new List<AffixValue>() },
            { Tier.T5, new List<AffixValue>() }
        };

        foreach (List<AffixValue> values in valuesPerTier.Values)
        {
            // The switch runs once per tier, so every tier gets the same template as separate
            // objects, with default values of empty string, 0, or true for IS_ACTOR.
            // allMobsDropRewards and enormous match no case, so their lists stay empty.
            switch (newAffixType)
            {
                case RoomAffixType.enemyAffix:
                    values.Add(new AffixValue(AFFIX_ID, "", ValueType.stringType));
                    break;
                case RoomAffixType.additionalEntities:
                    values.Add(new AffixValue(ENTITY_ID, "", ValueType.stringType));
                    values.Add(new AffixValue(QUANTITY, 0, ValueType.intType));
                    values.Add(new AffixValue(IS_ACTOR, true, ValueType.boolType));
                    break;
                case RoomAffixType.additionalEntitiesWithReward:
                    values.Add(new AffixValue(ENTITY_ID, "", ValueType.stringType));
                    values.Add(new AffixValue(QUANTITY, 0, ValueType.intType));
                    values.Add(new AffixValue(REWARD_QUANTITY, 0, ValueType.intType));
                    values.Add(new AffixValue(IS_ACTOR, true, ValueType.boolType));
                    break;
                // These three types fall through to share the same minimum and maximum quantity
                // pair.
                case RoomAffixType.additionalExplosives:
                case RoomAffixType.additionalInteractibles:
                case RoomAffixType.additionalDestructibles:
                    values.Add(new AffixValue(QUANTITY_MIN, 0, ValueType.intType));
                    values.Add(new AffixValue(QUANTITY_MAX, 0, ValueType.intType));
                    break;
                case RoomAffixType.containsQualityEnemies:
                    values.Add(new AffixValue(QUANTITY, 0, ValueType.intType));
                    values.Add(new AffixValue(QUALITY, 0, ValueType.intType));
                    break;
                case RoomAffixType.containsMonsterFamilies:
                    values.Add(new AffixValue(QUANTITY, 0, ValueType.intType));
                    break;
                case RoomAffixType.containsManyTileEffects:
                    values.Add(new AffixValue(TILE_EFFECT_ID, "", ValueType.stringType));
                    break;
                case RoomAffixType.containsTreasureChests:
                    values.Add(new AffixValue(QUANTITY_MIN, 0, ValueType.intType));
                    values.Add(new AffixValue(QUANTITY_MAX, 0, ValueType.intType));
                    break;
                case RoomAffixType.hasExtraReinforcements:
                    values.Add(new AffixValue(QUANTITY, 0, ValueType.intType));
                    break;
                case RoomAffixType.playerAfflictedBy:
                    values.Add(new AffixValue(EFFECT_ID, "", ValueType.stringType));
                    break;
                case RoomAffixType.enemiesStartBattleWithEffect:
                    values.Add(new AffixValue(EFFECT_ID, "", ValueType.stringType));
                    break;
                case RoomAffixType.closingTileEffects:
                    values.Add(new AffixValue(TILE_EFFECT_ID, "", ValueType.stringType));
                    values.Add(new AffixValue(DURATION, 0, ValueType.intType));
                    break;
                case RoomAffixType.expandingTileEffects:
                    values.Add(new AffixValue(TILE_EFFECT_ID, "", ValueType.stringType));
                    values.Add(new AffixValue(DURATION, 0, ValueType.intType));
                    break;
            }
        }
    }

    public IGameData Clone()
    {
        // Throws if valuesPerTier is null. Each AffixValue is cloned without reset, so its value
        // carries over.
        Dictionary<Tier, List<AffixValue>> clonedValues = new Dictionary<Tier, List<AffixValue>>();
        foreach (Tier tier in this.valuesPerTier.Keys)
        {
            List<AffixValue> values = new List<AffixValue>();
            foreach (AffixValue value in this.valuesPerTier[tier])
            {
                values.Add(value.Clone());
            }
            clonedValues.Add(tier, values);
        }
        
        // A null incompatibleAffixIds on the source becomes an empty list on the copy.
        List<string> clonedIntterdictedAffixIds = new List<string>();
        if (this.incompatibleAffixIds != null)
        {
            foreach (string affixId in this.incompatibleAffixIds)
            {
                clonedIntterdictedAffixIds.Add(affixId);
            }
        }
        
        // Passes the copied dictionary and list through the JSON constructor, which stores them as
        // given.
        return new RoomAffixData(
            this.Id, 
            this.description, 
            this.minTier, 
            this.minQuality, 
            this.affixType, 
            this.canBeRolledFor, 
            this.allTiersAtT0, 
            clonedValues, 
            this.compatibleRoomTypes, 
            this.rarity, 
            this.difficultyMultiplier, 
            clonedIntterdictedAffixIds,
            this.patientInduced);
    }

    public RoomAffixData()
    {
        Id = "";
        description = "";
        minTier = Tier.T0;
        minQuality = Quality.NORMAL;
        affixType = RoomAffixType.enemyAffix;
        canBeRolledFor = true;
        allTiersAtT0 = false;
        compatibleRoomTypes = RoomType.COMBAT | RoomType.HORDE_COMBAT | RoomType.ELITE_COMBAT | RoomType.TRAVELLER | RoomType.BOSS;
        rarity = 0;
        // 1 is the neutral multiplier.
        difficultyMultiplier = 1f;
        incompatibleAffixIds = new List<string>();
        this.patientInduced = false;
        // forceReset is required here. affixType is already enemyAffix, so without it the early
        // return would leave valuesPerTier null.
        ChangeAffixType(RoomAffixType.enemyAffix, true);
    }

    /// <summary>
    /// Newtonsoft.Json calls this when deserializing, matching parameters to JSON properties by
    /// name. Arguments are stored by reference without checks, so a null valuesPerTier stays null.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public RoomAffixData(string Id, string description, Tier minTier, Quality minQuality, RoomAffixType affixType, bool canBeRolledFor, bool allTiersAtT0, Dictionary<Tier, List<AffixValue>> valuesPerTier, RoomType compatibleRoomTypes, int rarity, float difficultyMultiplier, List<string> incompatibleAffixIds, bool patientInduced)
    {
        this.Id = Id;
        this.description = description; 
        this.minTier = minTier;
        this.minQuality = minQuality;
        this.affixType = affixType;
        this.canBeRolledFor = canBeRolledFor;
        this.allTiersAtT0 = allTiersAtT0;
        this.valuesPerTier = valuesPerTier;
        this.compatibleRoomTypes = compatibleRoomTypes;
        this.rarity = rarity;
        this.difficultyMultiplier = difficultyMultiplier;
        this.incompatibleAffixIds = incompatibleAffixIds;
        this.patientInduced = patientInduced;
    }
}
