/*
 * Turns authored tuning for procedural generation (tier value ranges, drop and quality chances,
 * room type weights, enemy quality and neural enhance parameters) into results: tiers for
 * difficulty values, attribute modifiers on spawned actors, rolled qualities and enhance levels,
 * and finished item rewards. Initialize has to run before the item methods, since it stores the
 * database, game state and affix interpreter and builds the item generator, the synapse and gear
 * affix pools and the code-defined lookup tables. The item editing methods work on a clone of the
 * source and re-apply affixes to it through the interpreter. The rolls made here draw from
 * UnityEngine.Random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using Mitevel.Patterns;
using System.Linq;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Transposition;
using Mitevel.Utility;
using Debug = UnityEngine.Debug;

/// <summary>
/// Exposes the asset in Unity's Create menu; the public fields are edited in the inspector, while
/// the private dictionaries and helpers are built at runtime, either by Initialize or lazily on
/// first use.
/// </summary>
[CreateAssetMenu(menuName = "Scriptable objects/Procedural generation SO")]
public class ProceduralGenerationScriptableObject : ScriptableObject
{
    #region  Range values

    [Header("Tier information")]
    public TierInformation[] tierRanges = new TierInformation[6];

    [Header("Floor count per size")]
    public Vector2Int[] mapSizeFloorCountRange = {
        new Vector2Int(3, 4),
        new Vector2Int(5, 7),
        new Vector2Int(8, 11)
    };

    [Header("Encounter generation margins")]
    [Range(0f, 0.5f)]
    public float difficultyMargin = 0.1f;
    [Range(0f, 0.5f)]
    public float rewardMargin = 0.1f;

    [Header("Elite entity")]
    public Vector2Int eliteEntityRewardCountRange;
    public float eliteEntityXpMult;
    public float eliteEntityAwarenessMult;

    [Header("S, M, L reward spawn chances")]
    public float[] rewardSizeSpawnChance;

    [Header("Patient generation values")]
    public float patientItemRewardRarityMultiplier;
    public float xpMultiplierOnFailure;

    [Header("Item reward generation")]
    public Vector2Int ankhLootQtyRange = new Vector2Int(1,3);
    public Vector2Int catalystLootQtyRange = new Vector2Int(1,3);
    [Header("Item quality")]
    public float legendaryItemDropChance;
    public float epicItemDropChance;
    public float rareItemDropChance;
    public float uncommonItemDropChance;
    [Range(0f, 1f)]
    public float qualityProbabiltyFactorReductionPerTier;
    /// <summary>
    /// In RandomAffixTierRoll each affix tier index is this many times less likely than the one
    /// before it, so values above 1 favour index 0 and a value of 1 spreads the odds evenly.
    /// </summary>
    public float affixTierProbabilityFactor;

    [Header("Map generation parameters")]
    public float bonusExploreRoomEventProbability = 0.2f;

    [Header("Room type generation")]
    public List<RoomTypeWeight> roomTypeWeights;
    /// <summary>
    /// Lazy cache of roomTypeWeights keyed by type, built once by GetRoomTypeWeights with the first
    /// entry winning on duplicate types; edits to the list made after it is built are not seen
    /// while it is set.
    /// </summary>
    Dictionary<RoomType, float> _roomTypeWeightsDict;
    /// <summary>
    /// Weighted roller built from that cache by RollForRoomType and rebuilt only when it is null or
    /// holds no weights.
    /// </summary>
    RollWeights<RoomType> _roomTypeRollWeights;

    public List<EnemyQualityParameters> enemyQualityParameters;
    /// <summary>
    /// Lazy cache of enemyQualityParameters keyed by quality, built by GetEnemyQualityParams with
    /// the first entry per quality kept.
    /// </summary>
    Dictionary<Quality, EnemyQualityParameters> _enemyQualityParametersDict;

    public float crateLootLikeliness;
    public float badThoughtLootLikeliness;
    public float mimicChance;

    public Vector2Int numberOfDestructiblesPerRoomRange;
    public Vector2Int numberOfExplosivesPerRoomRange;
    public Vector2Int numberOfInteractiblesPerRoomRange;

    /// <summary>
    /// Entry n-1 holds the parameters for enhance level n. The last entry is also the base that
    /// GetNeuralEnhanceParams extends for every level past the list, so the list must not be empty
    /// when such a level is requested.
    /// </summary>
    public List<NeuralActivityEnhancerParams> neuralActivityEnhancerParams;
    /// <summary>
    /// Caps the length of chanceToDropEnhancedItems for extrapolated levels, and with it the
    /// highest level GenerateEnhanceLevel can return from such a table.
    /// </summary>
    public int maximumItemEnhanceLvl = 5;
    /// <summary>
    /// Per-level growth past the authored list. The hp, damage and heal fields, and their ally
    /// versions, are raised to the power of the extra levels, so 1 means no growth. The resistance
    /// and reward fields are added once per extra level, so 0 means no growth.
    /// </summary>
    public NeuralActivityEnhancerParams neuralActivityInfiniteIncrease;

    public PatientQualityGameplayValues[] patientQualityGameplay;

    #endregion


    #region Retrieving values

    /// <summary>
    /// Reads the authored list where it has an entry and extrapolates from its last entry beyond
    /// it. For allies the ally multipliers are returned in the ordinary hpMult, damageMult,
    /// healMult and damageTypeResMult fields, so callers read the same fields on either side.
    /// </summary>
    public NeuralActivityEnhancerParams GetNeuralEnhanceParams(int enhanceLvl, bool isAlly = false)
    {
        // Levels from 1 up to the list count read the authored entry, with ally multipliers copied
        // in for allies. Level 0 or below would index out of range, so callers must pass at least 1.
        if(enhanceLvl <= neuralActivityEnhancerParams.Count)
        {
            var authored = neuralActivityEnhancerParams[enhanceLvl - 1];
            if(!isAlly)
            {
                return authored;
            }
            // A new object is built so the authored entry is left as it is; the reward fields and
            // chanceToDropEnhancedItems are carried over from that entry unchanged.
            var allyParams = new NeuralActivityEnhancerParams();
            allyParams.hpMult = authored.allyHpMult;
            allyParams.damageMult = authored.allyDamageMult;
            allyParams.healMult = authored.allyHealMult;
            allyParams.damageTypeResMult = authored.allyDamageTypeResMult;
            allyParams.xpMult = authored.xpMult;
            allyParams.currencyMult = authored.currencyMult;
            allyParams.knowledgeShardsMult = authored.knowledgeShardsMult;
            allyParams.bonusRarity = authored.bonusRarity;
            allyParams.mult = authored.mult;
            allyParams.gearMult = authored.gearMult;
            allyParams.chanceToDropEnhancedItems = authored.chanceToDropEnhancedItems;
            return allyParams;
        }

        // Past the list the last authored entry is the base, and leftoverLevels below is at least
        // 1.
        var paramArrayMax = neuralActivityEnhancerParams[neuralActivityEnhancerParams.Count - 1];
        var outParams = new NeuralActivityEnhancerParams();

        int leftoverLevels = enhanceLvl - neuralActivityEnhancerParams.Count;

        if(isAlly)
        {
            // Combat multipliers compound: a last-entry allyHpMult of 2, an increase of 1.1 and
            // two leftover levels give 2 * 1.1^2 = 2.42.
            outParams.hpMult = paramArrayMax.allyHpMult * Mathf.Pow(neuralActivityInfiniteIncrease.allyHpMult, leftoverLevels);
            outParams.damageMult = paramArrayMax.allyDamageMult * Mathf.Pow(neuralActivityInfiniteIncrease.allyDamageMult, leftoverLevels);
            outParams.healMult = paramArrayMax.allyHealMult * Mathf.Pow(neuralActivityInfiniteIncrease.allyHealMult, leftoverLevels);
            // Resistance grows linearly instead: the base plus the increase times the leftover
            // levels, e.g. 1.2 + 0.05 * 2 = 1.3.
            outParams.damageTypeResMult = paramArrayMax.allyDamageTypeResMult + neuralActivityInfiniteIncrease.allyDamageTypeResMult * leftoverLevels;
        }
        else
        {
            // Same formulas applied to the non-ally fields.
            outParams.hpMult = paramArrayMax.hpMult * Mathf.Pow(neuralActivityInfiniteIncrease.hpMult, leftoverLevels);
            outParams.damageMult = paramArrayMax.damageMult * Mathf.Pow(neuralActivityInfiniteIncrease.damageMult, leftoverLevels);
            outParams.healMult = paramArrayMax.healMult * Mathf.Pow(neuralActivityInfiniteIncrease.healMult, leftoverLevels);
            outParams.damageTypeResMult = paramArrayMax.damageTypeResMult + neuralActivityInfiniteIncrease.damageTypeResMult * leftoverLevels;
        }

        // Reward multipliers grow linearly on both sides, e.g. an xpMult of 1.5 + 0.25 * 3 = 2.25
        // at three levels past the list.
        outParams.xpMult = paramArrayMax.xpMult + neuralActivityInfiniteIncrease.xpMult * leftoverLevels;
        outParams.currencyMult = paramArrayMax.currencyMult + neuralActivityInfiniteIncrease.currencyMult * leftoverLevels;
        outParams.knowledgeShardsMult = paramArrayMax.knowledgeShardsMult + neuralActivityInfiniteIncrease.knowledgeShardsMult * leftoverLevels;
        outParams.bonusRarity = paramArrayMax.bonusRarity + neuralActivityInfiniteIncrease.bonusRarity * leftoverLevels;

        outParams.mult = paramArrayMax.mult + neuralActivityInfiniteIncrease.mult * leftoverLevels;
        outParams.gearMult = paramArrayMax.gearMult + neuralActivityInfiniteIncrease.gearMult * leftoverLevels;


        // One slot per enhance level, from 1 up to the cap: level 8 with maximumItemEnhanceLvl 5
        // gives 5 slots. The authored path above returns the entry's own table instead.
        outParams.chanceToDropEnhancedItems = new float[Mathf.Min(enhanceLvl, maximumItemEnhanceLvl)];

        float startingChance = 0.1f; // corresponds to the chance of getting the lowest enhanced item
        float chanceIncrement = 0.1f; //amount added for every enhance level greater than the starting one
        // Filled from the top, so the highest slot gets the starting chance and each slot below it
        // one increment more, capped at 1: five slots give [0.5, 0.4, 0.3, 0.2, 0.1]. Read
        // highest-first by GenerateEnhanceLevel, that is a 0.1 chance for each of levels 1 to 5
        // and 0.5 for no enhancement.
        for(int i = outParams.chanceToDropEnhancedItems.Length - 1; i >= 0; i--)
        {
            outParams.chanceToDropEnhancedItems[i] = Mathf.Min(startingChance + (outParams.chanceToDropEnhancedItems.Length - 1 - i) * chanceIncrement, 1f);
        }

        return outParams;
    }
    /// <summary>
    /// Maps a difficulty value to the regular (even) tier of the entry whose inclusive valueRange
    /// contains it, e.g. 30 inside entry 1 gives (Tier)2. Positive values below the first range
    /// return T0, and values above the sixth range return T5, without a search. A value that
    /// neither check nor any range catches, such as one in a gap between ranges, logs an error and
    /// falls back to T0.
    /// </summary>
    public Tier GetTier(int value)
    {
        if(value > 0 && value < tierRanges[0].valueRange.x)
        {
            return Tier.T0;
        }
        else if(value > tierRanges[5].valueRange.y)
        {
            return Tier.T5;
        }

        for(int i = 0, l = tierRanges.Length; i < l; i++)
        {
            if(value >= tierRanges[i].valueRange.x && value <= tierRanges[i].valueRange.y)
            {
                return (Tier)(i * 2);
            }
        }
        WLog.LogError("Error: no tier found for value " + value.ToString());
        return Tier.T0;
    }

    /// <summary>
    /// Like GetTier but returns the odd boss tier 2i+1 of the matching entry, e.g. a value inside
    /// entry 2 gives (Tier)5. It has no below-range or above-range shortcuts, so any value outside
    /// every range logs an error and returns T0.
    /// </summary>
    public Tier GetBossTier(int value)
    {
        for(int i = 0, l = tierRanges.Length; i < l; i++)
        {
            if(value >= tierRanges[i].valueRange.x && value <= tierRanges[i].valueRange.y)
            {
                return (Tier)(i * 2 + 1);
            }
        }
        WLog.LogError("Error: no boss tier found for value " + value.ToString());
        return Tier.T0;
    }

    /// <summary>
    /// Regular and boss tiers share an entry: (Tier)2 and (Tier)3 both read tierRanges[1].
    /// </summary>
    public Vector2Int GetPatientGoldRewardrange(Tier tier)
    {
        int tierInt = (int)tier / 2;
        return tierRanges[tierInt].goldRewardrange;
    }

    /// <summary>
    /// Same tier-to-entry mapping as the gold range.
    /// </summary>
    public Vector2Int GetPatientXpRewardRange(Tier tier)
    {
        int tierInt = (int)tier / 2;
        return tierRanges[tierInt].xpRewardRange;
    }

    /// <summary>
    /// The call order matters: PopulateItemsPerTierDicts creates the two affix information objects
    /// that InitializeBaseAffixes then fills, so swapping those calls would use null objects.
    /// Calling it again rebuilds the generator, the pools and the tables it creates, from the
    /// database given.
    /// </summary>
    public void Initialize(GameDataDatabase gameDataDb, GameState gameState, AffixInterpreter affixInterpreter)
    {
        _affixInterpreter = affixInterpreter;
        _itemGenerator = new ProceduralItemGenerator();
        _itemGenerator.Initialize(gameDataDb);
        _gameDataDatabase = gameDataDb;
        _gameState = gameState;
        PopulateItemsPerTierDicts(gameDataDb);
        InitializeBaseAffixes(gameDataDb);
        InitializeMerchantEntities();
        InitializeRewardCountPerObjectiveType();
        InitializeFormSummonSynapseList();
    }

    /// <summary>
    /// Builds the synapse and gear affix pools from the database's affix lists; each pool is given
    /// a reference to this asset.
    /// </summary>
    private void PopulateItemsPerTierDicts(GameDataDatabase gameDataDb)
    {
        _synapseAffixInformation = new ItemTypeAffixInformation<ItemAffix.SynapseTags>(this);

        _synapseAffixInformation.SetItemTypeAffixes(gameDataDb.GetSynapseAffixes());

        _gearAffixInformation = new ItemTypeAffixInformation<GearTags>(this);

        _gearAffixInformation.SetItemTypeAffixes(gameDataDb.GetGearAffixes());
    }

    private Dictionary<RoomType, float> _merchantSpawnChancePerRoomType;

    void InitializeMerchantEntities()
    {
        // Merchant spawn chances are fixed in code, not authored. A room type missing from this
        // table makes GetMerchantSpawnChance throw.
        _merchantSpawnChancePerRoomType = new Dictionary<RoomType, float>(){
            {RoomType.START, 0.05f},
            {RoomType.NEUTRAL, 0f},
            {RoomType.COMBAT, 0.25f},
            {RoomType.ELITE_COMBAT, 0.5f},
            {RoomType.HORDE_COMBAT, 0.4f},
            {RoomType.ARENA, 0.75f},
            {RoomType.CHEST, 0.05f},
            {RoomType.TRAVELLER, 0f},
            {RoomType.BOSS, 0.33f},
        };
    }

    Dictionary<TranspositionObjective.ObjectiveType, Vector2Int> _rewardCountPerObjectiveType;

    void InitializeRewardCountPerObjectiveType()
    {
        // Each listed objective type gets the same 1 to 5 reward count range; an unlisted type
        // makes GetRewardCount throw.
        _rewardCountPerObjectiveType = new Dictionary<TranspositionObjective.ObjectiveType, Vector2Int>(){
            {TranspositionObjective.ObjectiveType.KillBossEntity, new Vector2Int(1,5)},
            {TranspositionObjective.ObjectiveType.KillEntities, new Vector2Int(1,5)},
            {TranspositionObjective.ObjectiveType.PreserveMemories, new Vector2Int(1,5)},
            {TranspositionObjective.ObjectiveType.ZeroInstability, new Vector2Int(1,5)},
            {TranspositionObjective.ObjectiveType.TransposeIntoSlumber, new Vector2Int(1,5)},
        };
    }

    List<TypedItemId> _summonFormIds;

    void InitializeFormSummonSynapseList()
    {
        // Synapse ids that GenerateItemRewards adds to its exclusions until the "Summon forms"
        // progression unlock is completed.
        _summonFormIds = new List<TypedItemId>
        {
            new TypedItemId(GenericItem.eItemType.synapse, "Rod"),
            new TypedItemId(GenericItem.eItemType.synapse, "Grunt"),
            new TypedItemId(GenericItem.eItemType.synapse, "Ranger"),
            new TypedItemId(GenericItem.eItemType.synapse, "Hoplite"),
            new TypedItemId(GenericItem.eItemType.synapse, "Sniper"),
            new TypedItemId(GenericItem.eItemType.synapse, "Monolith"),
            new TypedItemId(GenericItem.eItemType.synapse, "Pillar")
        };
    }

    ItemTypeAffixInformation<ItemAffix.SynapseTags> _synapseAffixInformation;
    ItemTypeAffixInformation<GearTags> _gearAffixInformation;

    /// <summary>
    /// Relies on PopulateItemsPerTierDicts having created both objects first.
    /// </summary>
    void InitializeBaseAffixes(GameDataDatabase gameDataDb)
    {
        _synapseAffixInformation.InitializeBaseAffixes(gameDataDb);
        _gearAffixInformation.InitializeBaseAffixes(gameDataDb);
    }

    AffixInterpreter _affixInterpreter;
    ProceduralItemGenerator _itemGenerator;

    GameDataDatabase _gameDataDatabase;
    /// <summary>
    /// Read with null-conditional access: while it is null, or has no progression unlocks, the
    /// "Summon forms" and "Rare items" gates count as completed.
    /// </summary>
    GameState _gameState;

    #endregion

    #region high level methods

    /// <summary>
    /// Scales a spawned actor to the map's power level with attribute modifiers named "PowerLevel"
    /// and "Quality". Tier multipliers come from the map tier's entry, unique patients drop them to
    /// 1, neural enhancement multiplies on top, and before the first map is finished the damage
    /// multiplier is overridden. Hp and shield are scaled for every actor that passes the filters;
    /// damage, DoT, healing, shielding, resistances and quality are scaled only when the entity
    /// IsControlled.
    /// </summary>
    public void ApplyPowerLevelToEntity(Mitevel.Transposition.TranspositionEntity entity, Tier mapTier, bool isUniquePatient, GameState gameState, int neuralActivityEnhanceLevel)
    {
        // Exact type check, so subclasses of TranspositionActor are skipped as well.
        if(entity.GetType() != typeof(TranspositionActor))
        {
            return;
        }

        // The player, and team 0 entities whose id contains "Automaton_" or "Totem_", keep their
        // base values.
        if (entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()
        || ((entity.Team == 0 && (entity.Id.Contains("Automaton_") || entity.Id.Contains("Totem_")))))
        {
            return;
        }

        var hpAttribute = entity.StatusComponent.Attributes["Hp"];
        var shieldAttribute = entity.StatusComponent.Attributes["Shield"];

        // Both tiers of a pair share one entry: mapTier (Tier)5 reads tierRanges[2].
        TierInformation factorValues = tierRanges[(int)mapTier / 2];

        float hpMultiplier = factorValues.enemyHpMultiplier;
        float dmgMultiplier = factorValues.enemyDmgMultiplier;
        float healingMultiplier = factorValues.enemyHealingMultiplier;
        // The tier table has no resistance factor, so resistance changes only through neural
        // enhancement.
        float resistanceMultiplier = 1f;

        if(isUniquePatient)
        {
            // Unique patients ignore the tier scaling but still receive neural enhancement and the
            // first-map damage override below.
            hpMultiplier = 1;
            dmgMultiplier = 1;
            healingMultiplier = 1;
            resistanceMultiplier = 1;
        }

        if(neuralActivityEnhanceLevel > 0)
        {
            // Team 0 entities get the ally multipliers. The factors stack on the tier ones: a tier
            // hp of 2 with an enhance hpMult of 1.5 gives 3.
            var na_params = GetNeuralEnhanceParams(neuralActivityEnhanceLevel, entity.Team == 0);
            var enemyNaHpMult = na_params.hpMult;
            var enemyNaDamageMult = na_params.damageMult;
            var enemyNahealmult = na_params.healMult;
            var enemyNaResMult = na_params.damageTypeResMult;
            hpMultiplier *= enemyNaHpMult;
            dmgMultiplier *= enemyNaDamageMult;
            healingMultiplier *= enemyNahealmult;
            resistanceMultiplier *= enemyNaResMult;
        }

        if(gameState.isInitialized
        && !gameState.progressionState.hasFinishedFirstMap)
        {
            // This is an assignment, not a factor: until the first map is finished, damage is 0.7
            // whatever the tier, patient flag or enhance level, for team 0 as well. It applies
            // only once gameState reports it is initialized.
            dmgMultiplier = 0.7f;
        }

        // A multiplier of exactly 1 adds no modifier.
        if (hpMultiplier != 1)
        {
            hpAttribute.AddMultiplicativeModifier("PowerLevel", hpMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
        }

        // Shield is scaled by the healing multiplier whenever the shield maximum is above 0, even
        // when that multiplier is 1.
        if (shieldAttribute.MaxValue > 0)
        {
            shieldAttribute.AddMultiplicativeModifier("PowerLevel", healingMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
        }

        if(entity.IsControlled)
        {
            var damageMultiplierAttribute = entity.StatusComponent.Attributes["Damage multiplier"];
            var healingMultiplierAttribute = entity.StatusComponent.Attributes["Healing multiplier"];
            var shieldMultiplierAttribute = entity.StatusComponent.Attributes["Shielding multiplier"];
            var dotMultiplierAttribute = entity.StatusComponent.Attributes["DoT multiplier"];

            if(dmgMultiplier != 1)
            {
                damageMultiplierAttribute.AddMultiplicativeModifier("PowerLevel", dmgMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                dotMultiplierAttribute.AddMultiplicativeModifier("PowerLevel", dmgMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
            }
            if(healingMultiplier != 1)
            {
                healingMultiplierAttribute.AddMultiplicativeModifier("PowerLevel", healingMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                shieldMultiplierAttribute.AddMultiplicativeModifier("PowerLevel", healingMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
            }

            if(resistanceMultiplier != 1)
            {
                var painResist = entity.StatusComponent.Attributes["Pain res"];
                var fearResist = entity.StatusComponent.Attributes["Fear res"];
                var griefResist = entity.StatusComponent.Attributes["Grief res"];

                // Only the part of a resistance above 100 is scaled, and it is applied as an
                // additive difference: a current value of 140 with resistanceMultiplier 1.5 gives
                // round(40 * 1.5 - 40) = +20, so 160. Values of 100 or less are left alone.
                if(painResist.CurrentValue > 100)
                {
                    var diffResist = Mathf.RoundToInt((painResist.CurrentValue - 100) * resistanceMultiplier - (painResist.CurrentValue - 100));
                    painResist.AddAdditiveModifier("PowerLevel", diffResist, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                }

                if(fearResist.CurrentValue > 100)
                {
                    var diffResist = Mathf.RoundToInt((fearResist.CurrentValue - 100) * resistanceMultiplier - (fearResist.CurrentValue - 100));
                    fearResist.AddAdditiveModifier("PowerLevel", diffResist, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                }

                if(griefResist.CurrentValue > 100)
                {
                    var diffResist = Mathf.RoundToInt((griefResist.CurrentValue - 100) * resistanceMultiplier - (griefResist.CurrentValue - 100));
                    griefResist.AddAdditiveModifier("PowerLevel", diffResist, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                }
            }

            // Qualities above NORMAL add a second set of modifiers named "Quality", with one
            // factor driving damage, DoT, healing and shielding. A quality missing from
            // enemyQualityParameters throws inside GetEnemyQualityParams.
            if(entity.Quality > Quality.NORMAL)
            {
                var enemyQualityParams = GetEnemyQualityParams(entity.Quality);
                hpAttribute.AddMultiplicativeModifier("Quality", enemyQualityParams.hpMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                damageMultiplierAttribute.AddMultiplicativeModifier("Quality", enemyQualityParams.dmgAndHealMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                dotMultiplierAttribute.AddMultiplicativeModifier("Quality", enemyQualityParams.dmgAndHealMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                healingMultiplierAttribute.AddMultiplicativeModifier("Quality", enemyQualityParams.dmgAndHealMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
                shieldMultiplierAttribute.AddMultiplicativeModifier("Quality", enemyQualityParams.dmgAndHealMultiplier, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.STACK);
            }
        }
    }

    /// <summary>
    /// Builds the new item from a Clone() of the gear's stored data, then RestoreSavedData rebuilds
    /// its state through the database and the affix interpreter.
    /// </summary>
    public GenericItem CloneGearItemIntoGenericItem(GearItem gearItem)
    {
        var newItem = new GenericItem(gearItem.StoredData.Clone(), _gameDataDatabase);
        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);
        return newItem;
    }

    /// <summary>
    /// Unlike the clone, this wraps the existing gear item object itself as a gear GenericItem with
    /// the same item id.
    /// </summary>
    public GenericItem TransformGearItemIntoGenericItem(GearItem gearItem)
    {
        var newItem = new GenericItem(GenericItem.eItemType.gear, gearItem.ItemId, gearItem);
        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);
        return newItem;
    }

    /// <summary>
    /// Uses the synapse's stored data object directly rather than a Clone(), so the result is built
    /// on the data the source holds.
    /// </summary>
    public GenericItem TransformSynapseItemIntoGenericItem(SynapseItem synapseItem)
    {
        var newItem = new GenericItem(synapseItem.StoredData, _gameDataDatabase);
        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);
        return newItem;
    }

    /// <summary>
    /// Reads the tier from the database's synapse instance for the id.
    /// </summary>
    public Tier GetTierOfSynapse(string synapseId)
    {
        return _gameDataDatabase.GetSynapseInstance(synapseId).Tier;
    }

    /// <summary>
    /// Copies the synapse through a Clone() of its stored data, then blanks the composing skill id
    /// and name on the copy. Each synapse editing method below starts here, so its result starts
    /// without those values.
    /// </summary>
    public GenericItem CloneSynapseItemIntoGenericItem(SynapseItem synapse)
    {
        var newItem = new GenericItem(synapse.StoredData.Clone(), _gameDataDatabase);
        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);

        ((SynapseItem)newItem.GetData()).SetComposingSkillId(string.Empty);
        ((SynapseItem)newItem.GetData()).SetComposingSkillName(string.Empty);

        return newItem;
    }

    public void ChangeSynapseItemQuality(GenericItem item, Quality newQuality)
    {
        // Items that are not synapses are ignored, with no error.
        if(item.ItemType != GenericItem.eItemType.synapse) return;
        ((SynapseItem)item.GetData()).StoredData.UpdateQuality(newQuality, _gameDataDatabase);
    }

    /// <summary>
    /// Built once on the first call, with a duplicate type keeping its first weight. The cached
    /// dictionary itself is returned, so a caller's edits to it change what later calls return.
    /// </summary>
    public Dictionary<RoomType, float> GetRoomTypeWeights()
    {
        if(_roomTypeWeightsDict == null)
        {
            _roomTypeWeightsDict = new Dictionary<RoomType, float>();
            foreach(var roomTypeWeight in roomTypeWeights)
            {
                if(!_roomTypeWeightsDict.ContainsKey(roomTypeWeight.type))
                {
                    _roomTypeWeightsDict.Add(roomTypeWeight.type, roomTypeWeight.weight);
                }
            }
        }

        return _roomTypeWeightsDict;
    }

    /// <summary>
    /// Rolls a room type by weight, skipping excludedTypes and adjusting weights by rollModifiers,
    /// with luckyCount 0. The roller is created once and rebuilt only when it has no weights.
    /// </summary>
    public RoomType RollForRoomType(List<RoomType> excludedTypes, Dictionary<RoomType, float> rollModifiers)
    {
        if(_roomTypeRollWeights == null || _roomTypeRollWeights.GetWeightsDict().NullOrEmpty())
        {
            _roomTypeRollWeights = new RollWeights<RoomType>(GetRoomTypeWeights());
        }

        return _roomTypeRollWeights.GetRollParameterized(excludedValues: excludedTypes, weightModifiers: rollModifiers, luckyCount: 0);
    }

    /// <summary>
    /// Built once from enemyQualityParameters with the first entry per quality kept; a quality with
    /// no entry throws KeyNotFoundException.
    /// </summary>
    public EnemyQualityParameters GetEnemyQualityParams(Quality quality)
    {
        if(_enemyQualityParametersDict == null)
        {
            _enemyQualityParametersDict = new Dictionary<Quality, EnemyQualityParameters>();
            foreach(var qualityParam in enemyQualityParameters)
            {
                if(!_enemyQualityParametersDict.ContainsKey(qualityParam.quality))
                {
                    _enemyQualityParametersDict.Add(qualityParam.quality, qualityParam);
                }
            }
        }
        return _enemyQualityParametersDict[quality];
    }

    /// <summary>
    /// Rebuilds gear at a new enhance level while keeping its affixes. The copy's main and regular
    /// affix lists are cleared and the level is set. Each affix, read from the untouched source, is
    /// then interpreted again with overrideAffixTier set to its original tier, main affixes first.
    /// Because the level is set first, the affixes are applied to an item that already carries the
    /// new level.
    /// </summary>
    public GenericItem GenerateEnhancedGear(GearItem item, int enhanceLevel)
    {
        if(item == null) return null;

        var newItem = CloneGearItemIntoGenericItem(item);

        ((Gear)newItem.GetItemizable()).MainAffixData?.Clear();
        ((Gear)newItem.GetItemizable()).AffixData?.Clear();

        ((Gear)newItem.GetItemizable()).UpdateEnhanceLevel(enhanceLevel);

        if(!item.StoredData.MainAffixData.NullOrEmpty())
        {
            foreach(var m_affix in item.StoredData.MainAffixData)
            {
                var realAffix = _gameDataDatabase.GetAffixInstance(m_affix.affixId);
                _affixInterpreter.InterpretGearAffixOnGeneration(((Gear)newItem.GetItemizable()), realAffix, ((Gear)newItem.GetItemizable()).Tier + 2, true, this, _gameDataDatabase, overrideAffixTier: m_affix.affixTier);
            }
        }

        if(!item.StoredData.AffixData.NullOrEmpty())
        {
            foreach(var affix in item.StoredData.AffixData)
            {
                var realAffix = _gameDataDatabase.GetAffixInstance(affix.affixId);
                _affixInterpreter.InterpretGearAffixOnGeneration(((Gear)newItem.GetItemizable()), realAffix, ((Gear)newItem.GetItemizable()).Tier + 2, false, this, _gameDataDatabase, overrideAffixTier: affix.affixTier);
            }
        }

        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);
        return newItem;
    }

    /// <summary>
    /// Same approach for synapses, which have no main affixes. The engraved flag of each source
    /// affix is recorded in order and written back by index after RestoreSavedData, so engraved
    /// affixes stay engraved on the result, provided the rebuilt list keeps the source order.
    /// </summary>
    public GenericItem GenerateEnhancedSynapse(SynapseItem item, int enhanceLevel)
    {
        if(item == null) return null;

        var newItem = CloneSynapseItemIntoGenericItem(item);

        ((Synapse)newItem.GetItemizable()).AffixData?.Clear();

        ((Synapse)newItem.GetItemizable()).UpdateEnhanceLevel(enhanceLevel);

        var engravedOnFirstPass = new List<bool>();
        if(!item.StoredData.AffixData.NullOrEmpty())
        {
            for(int i = 0; i < item.StoredData.AffixData.Count; i++)
            {
                engravedOnFirstPass.Add(item.StoredData.AffixData[i].engraved);
                var realAffix = _gameDataDatabase.GetAffixInstance(item.StoredData.AffixData[i].affixId);

                _affixInterpreter.InterpretSynapseAffixOnGeneration(((Synapse)newItem.GetItemizable()), realAffix, ((Synapse)newItem.GetItemizable()).Tier + 2, false, this, overrideAffixTier: item.StoredData.AffixData[i].affixTier);
            }
        }

        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);

        if(!item.StoredData.AffixData.NullOrEmpty())
        {
            var newSynapseItemData = (SynapseItem)newItem.GetData();
            for(int i = 0; i < newSynapseItemData.StoredData.AffixData.Count; i++)
            {
                // Entries beyond the recorded flags keep whatever the rebuild gave them.
                if(engravedOnFirstPass.Count <= i) break;

                newSynapseItemData.StoredData.AffixData[i].engraved = engravedOnFirstPass[i];
            }
        }

        return newItem;
    }

    /// <summary>
    /// Re-applies the gear's affixes to a copy. With keepEngraved only the non-engraved affixes are
    /// removed and interpreted again from their ids; without it, all of them are. The same affix
    /// ids come back, but with no overrideAffixTier, unlike the enhance methods. When
    /// includingMainAffixes is set, the main affixes are all cleared and re-interpreted, whatever
    /// their engraving.
    /// </summary>
    public GenericItem RerollGearAffixes(GearItem item, bool includingMainAffixes = true, bool keepEngraved = true)
    {
        if(item == null) return null;

        var newItem = CloneGearItemIntoGenericItem(item);

        if(((Gear)newItem.GetItemizable()).AffixData != null)
        {
            if(!keepEngraved)
            {
                ((Gear)newItem.GetItemizable()).AffixData.Clear();
            }
            else
            {
                ((Gear)newItem.GetItemizable()).AffixData.RemoveAll(x=>!x.engraved);
            }

            // Iterates the source item's list, not the copy's, so the removals above do not
            // disturb the loop. The non-short-circuit | gives the same result as || here: true for
            // every affix without keepEngraved and for the non-engraved ones with it, matching
            // exactly what was removed.
            foreach(var affix in ((Gear)item.GetItemizable()).AffixData)
            {
                if(!affix.engraved | !keepEngraved)
                {
                    var realAffix = _gameDataDatabase.GetAffixInstance(affix.affixId);
                    _affixInterpreter.InterpretGearAffixOnGeneration(((Gear)newItem.GetItemizable()), realAffix, ((Gear)newItem.GetItemizable()).Tier + 2, false, this, _gameDataDatabase);
                }
            }
        }

        if(includingMainAffixes && ((Gear)item.GetItemizable()).MainAffixData != null)
        {
            ((Gear)newItem.GetItemizable()).MainAffixData?.Clear();
            foreach(var m_affix in ((Gear)item.GetItemizable()).MainAffixData)
            {
                var realAffix = _gameDataDatabase.GetAffixInstance(m_affix.affixId);
                _affixInterpreter.InterpretGearAffixOnGeneration(((Gear)newItem.GetItemizable()), realAffix, ((Gear)newItem.GetItemizable()).Tier + 2, true, this, _gameDataDatabase);
            }
        }

        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);

        return newItem;
    }

    /// <summary>
    /// Synapse version of RerollGearAffixes, without main affixes: engraved affixes stay on the
    /// copy when keepEngraved is set, and the rest are interpreted again from their ids.
    /// </summary>
    public GenericItem RerollSynapseAffixes(SynapseItem item, bool keepEngraved = true)
    {
        if(item == null) return null;

        var newItem = CloneSynapseItemIntoGenericItem(item);
        if(!keepEngraved)
        {
            ((Synapse)newItem.GetItemizable()).AffixData.Clear();
        }
        else
        {
            ((Synapse)newItem.GetItemizable()).AffixData.RemoveAll(x=>!x.engraved);
        }

        foreach(var affix in ((Synapse)item.GetItemizable()).AffixData)
        {
            if(!affix.engraved | !keepEngraved)
            {
                var realAffix = _gameDataDatabase.GetAffixInstance(affix.affixId);
                _affixInterpreter.InterpretSynapseAffixOnGeneration(((Synapse)newItem.GetItemizable()), realAffix, ((Synapse)newItem.GetItemizable()).Tier + 2, false, this);
            }
        }

        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);


        return newItem;
    }

    /// <summary>
    /// Keeps what the base synapse's copy carries except its affixes, which are replaced by the
    /// unique item's, each at its original affix tier. A null for either argument returns null.
    /// </summary>
    public GenericItem GenerateNewUniqueItemWithAffixTransfer(SynapseItem uniqueItem, SynapseItem baseItemToTransferTo)
    {
        if(uniqueItem == null || baseItemToTransferTo == null) return null;

        var newItem = CloneSynapseItemIntoGenericItem(baseItemToTransferTo);

        ((Synapse)newItem.GetItemizable()).AffixData.Clear();

        foreach(var affix in ((Synapse)uniqueItem.GetItemizable()).AffixData)
        {
            var realAffix = _gameDataDatabase.GetAffixInstance(affix.affixId);
            _affixInterpreter.InterpretSynapseAffixOnGeneration(((Synapse)newItem.GetItemizable()), realAffix, ((Synapse)newItem.GetItemizable()).Tier + 2, false, this, overrideAffixTier: affix.affixTier);
        }

        newItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);

        return newItem;
    }

    /// <summary>
    /// Adds one affix to a copy, optionally raising its quality by one step first. With no affixId,
    /// an affix is rolled from the synapse pool, excluding the ids already on the item that cannot
    /// roll multiple times and every id that those affixes list as incompatible.
    /// </summary>
    public GenericItem CloneSynapseAndAddAffix(SynapseItem item, string affixId, bool updateQuality = true)
    {
        if(item == null) return null;
        var newItem = CloneSynapseItemIntoGenericItem(item);

        if(updateQuality)
        {
            ((SynapseItem)newItem.GetData()).StoredData.UpdateQuality(item.GetQuality()+1, _gameDataDatabase);
        }

        ItemAffix itemAffix = null;

        if(string.IsNullOrEmpty(affixId))
        {
            List<string> idsToExclude = new List<string>();

            if(!item.StoredData.AffixData.NullOrEmpty())
            {
                foreach(var affix in item.StoredData.AffixData)
                {
                    var realAffix = _gameDataDatabase.GetAffixInstance(affix.affixId);
                    if(!idsToExclude.Contains(affix.affixId) && !realAffix.canRollMultipleTimes)
                    {
                        idsToExclude.Add(affix.affixId);
                    }
                    if(!realAffix.incompatibleAffixes.NullOrEmpty())
                    {
                        foreach(var idToExclude in realAffix.incompatibleAffixes)
                        {
                            if(!idsToExclude.Contains(idToExclude))
                            {
                                idsToExclude.Add(idToExclude);
                            }
                        }
                    }
                }
            }
            // Rolled against the source's quality, type, tags, effect method name (empty when
            // there is no effect) and tier.
            itemAffix = _synapseAffixInformation.RollOneAffix(_gameDataDatabase, item.GetQuality(),
                (int)item.StoredData.Type, (int)item.StoredData.SynapseTags, GenericItem.eItemType.synapse, item.StoredData.Effect?.MethodName ?? "",
                item.StoredData.Tier, idsToExclude);
        }
        else
        {
            // An explicit id is used as given, without the exclusion checks.
            itemAffix = _gameDataDatabase.GetAffixInstance(affixId);
        }

        // Interpreted at the synapse's Tier + 2, like the other synapse methods.
        _affixInterpreter.InterpretSynapseAffixOnGeneration(((Synapse)newItem.GetItemizable()), itemAffix, ((Synapse)newItem.GetItemizable()).Tier + 2, false, this);
        return newItem;
    }

    /// <summary>
    /// Removes every affix entry with affixIdToReplace, duplicates included, then interprets the
    /// new affix once. If the old id is absent nothing is removed and the new affix is still added.
    /// </summary>
    public GenericItem CloneSynapseAndReplaceAffix(SynapseItem item, string affixIdToReplace, string newAffixId)
    {
        if(item == null) return null;
        var newItem = CloneSynapseItemIntoGenericItem(item);

        ((SynapseItem)newItem.GetData()).StoredData.AffixData.RemoveAll(x=>x.affixId == affixIdToReplace);

        var itemAffix = _gameDataDatabase.GetAffixInstance(newAffixId);

        _affixInterpreter.InterpretSynapseAffixOnGeneration(((Synapse)newItem.GetItemizable()), itemAffix, ((Synapse)newItem.GetItemizable()).Tier + 2, false, this);
        return newItem;
    }

    /// <summary>
    /// Builds reward items for a tier: constrained item ids come first, then ids drawn by the item
    /// generator, and each becomes a GenericItem with a rolled or constrained quality, enhance
    /// level, affixes and quantity. The result can be shorter than the id list, since types without
    /// a case below add nothing.
    /// </summary>
    public List<GenericItem> GenerateItemRewards(Tier tier, int rewardValue, int quantity, GenericItem.eItemType typeConstraint, int subTypeConstraint = -1, int enhanceLevel = 0,
        float bonusRarityMultiplier = 0f, List<TypedItemId> excludedItemIds = null, Dictionary<GenericItem.eItemType, float> typeWeightMultipliers = null,
        List<ConstrainedItemGenerationParams> constrainedGenerationParams = null, bool noDuplicateItems = false, bool guaranteeEnhance = false, int qualityConstraint = -1, string uniqueItemId = "")
    {
        var generatedItemIds = new List<TypedItemId>();
        int globalFungibleQty = -1;

        // For a fungible type constraint, quantity becomes the stack size of a single draw:
        // quantity 5 draws one id, and the fungible cases below give that stack 5.
        if(GenericItem.IsFungibleType(typeConstraint))
        {
            globalFungibleQty = quantity;
            quantity = 1;
        }
        // Only constrained params with an item id add an entry, yet constrainedGenerationParams[i]
        // is later read against the i-th entry of the combined list. With params [{itemId A}, {no
        // id, quality 2}] the list is [A, first drawn item], so quality 2 applies to that drawn
        // item.
        if(constrainedGenerationParams?.Count > 0)
        {
            foreach(var constrainedParam in constrainedGenerationParams)
            {
                if(!string.IsNullOrEmpty(constrainedParam.itemId))
                {
                    generatedItemIds.Add(new TypedItemId(constrainedParam.type, constrainedParam.itemId));
                }
            }

            // The forced ids count against the requested quantity.
            quantity -= generatedItemIds.Count;
        }

        // Until "Summon forms" is completed the summon form synapses are excluded; when the caller
        // passes excludedItemIds, that list itself is extended.
        if(_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Summon forms"))
        {
            if(excludedItemIds == null)
            {
                excludedItemIds = new List<TypedItemId>();
            }

            excludedItemIds.AddRange(_summonFormIds);
        }

        var drawnIds = _itemGenerator.GenerateItems(tier, quantity, typeConstraint, subTypeConstraint, excludedItemIds, typeWeightMultipliers, noDuplicateItems);

        generatedItemIds.AddRange(drawnIds);

        // There is no table when enhanceLevel is 0 or less, so GenerateEnhanceLevel returns 0 for
        // every item.
        var enhanceChances = enhanceLevel <= 0 ? null : GetNeuralEnhanceParams(enhanceLevel).chanceToDropEnhancedItems;

        var generatedItems = new List<GenericItem>();

        for(int i = 0; i < generatedItemIds.Count; i++)
        {
            var drawnItemId = generatedItemIds[i];

            switch(drawnItemId.type)
            {
                case GenericItem.eItemType.synapse:
                    var synapse = _gameDataDatabase.GetSynapseInstance(drawnItemId.id);
                    // Lower tier synapses get extra rarity: 2 to the power of half the tier gap,
                    // using integer division. Reward tier 6 with synapse tier 2 gives (2 - 6) / 2
                    // = -2, so 0.25; a gap of one gives 2^0 = 1; the same or a higher tier gives
                    // 0.
                    float synapseTierDiffRarityMultiplier = (int)synapse.Tier >= (int)tier ? 0 : Mathf.Pow(2, ((int)synapse.Tier - (int)tier)/2);
                    // Without a constrained quality at this index, the quality is rolled, or
                    // qualityConstraint is clamped to the synapse's maximum.
                    if(constrainedGenerationParams == null || constrainedGenerationParams.Count <= i || constrainedGenerationParams[i].itemQuality < 0)
                    {
                        if(qualityConstraint == -1)
                        {
                            var quality = GenerateItemQuality(tier, 1f + bonusRarityMultiplier + synapseTierDiffRarityMultiplier, synapse.MaximumQuality);
                            synapse.UpdateQuality(quality, _gameDataDatabase);
                        }
                        else
                        {
                            if(qualityConstraint > (int)synapse.MaximumQuality)
                            {
                                synapse.UpdateQuality(synapse.MaximumQuality, _gameDataDatabase);
                            }
                            else
                            {
                                synapse.UpdateQuality((Quality)qualityConstraint, _gameDataDatabase);
                            }
                        }
                    }
                    else if(_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Rare items"))
                    {
                        synapse.UpdateQuality(Quality.NORMAL, _gameDataDatabase);
                    }
                    else
                    {
                        var quality = (Quality)Mathf.Min(constrainedGenerationParams[i].itemQuality, (int)synapse.MaximumQuality);
                        synapse.UpdateQuality(quality, _gameDataDatabase);
                    }

                    // A constrained enhance level of 0 or more wins; otherwise guaranteeEnhance
                    // gives enhanceLevel itself, and without it the level is rolled from the
                    // table.
                    if(constrainedGenerationParams != null
                    && constrainedGenerationParams.Count > i
                    && constrainedGenerationParams[i].enhanceLvl >= 0)
                    {
                        synapse.UpdateEnhanceLevel(constrainedGenerationParams[i].enhanceLvl);
                    }
                    else
                    {
                        synapse.UpdateEnhanceLevel(guaranteeEnhance ? enhanceLevel : GenerateEnhanceLevel(enhanceChances));
                    }

                    // Affixes are chosen for the reward tier but interpreted at the synapse's own
                    // Tier + 2.
                    var generatedSynapseAffixes = _synapseAffixInformation.GenerateItemAffixes(_gameDataDatabase, synapse.Quality,
                        (int)synapse.Type, (int)synapse.SynapseTags, GenericItem.eItemType.synapse, synapse.Effect?.MethodName, tier);
                    for(int iAffix = 0, lAffix = generatedSynapseAffixes.Count; iAffix < lAffix; iAffix++)
                    {
                        var itemAffix = generatedSynapseAffixes[iAffix];
                        _affixInterpreter.InterpretSynapseAffixOnGeneration(synapse, itemAffix, synapse.Tier + 2, false, this);
                    }

                    var item = new GenericItem(synapse, _gameDataDatabase);
                    generatedItems.Add(item);
                    break;
                case GenericItem.eItemType.currencyItem:
                    var cItem = _gameDataDatabase.GetItemInstance(drawnItemId.id);
                    var cGenericItem = new GenericItem(cItem, _gameDataDatabase);
                    generatedItems.Add(cGenericItem);
                    break;
                case GenericItem.eItemType.ankh:
                    var aItem = _gameDataDatabase.GetItemInstance(drawnItemId.id);
                    // The int overload of Random.Range excludes its maximum, hence the + 1: a
                    // range of (1,3) gives 1 to 3.
                    int ankhQty = globalFungibleQty > 0 ? globalFungibleQty : UnityEngine.Random.Range(ankhLootQtyRange.x, ankhLootQtyRange.y + 1);
                    var aGenericItem = new GenericItem(aItem, _gameDataDatabase, ankhQty);
                    generatedItems.Add(aGenericItem);
                    break;
                case GenericItem.eItemType.ponderShard:
                    // The drawn id is not used; the database's ponder shard item is created, with
                    // a quantity of 1 unless a fungible quantity was given.
                    var pItem = _gameDataDatabase.GetPonderShardItem();
                    var pGenericItem = new GenericItem(pItem, _gameDataDatabase, globalFungibleQty > 0 ? globalFungibleQty : 1);
                    generatedItems.Add(pGenericItem);
                    break;
                case GenericItem.eItemType.neuralKey:
                case GenericItem.eItemType.evidence:
                    var msItem = _gameDataDatabase.GetItemInstance(drawnItemId.id);
                    var msGenericItem = new GenericItem(msItem, _gameDataDatabase);
                    generatedItems.Add(msGenericItem);
                    break;
                case GenericItem.eItemType.fusionCatalyst:
                    var cmItem = _gameDataDatabase.GetItemInstance(drawnItemId.id);
                    int cmQty = 0;

                    // For catalysts the fungible quantity comes first, then 1 for qualities above
                    // NORMAL, otherwise a random count from the inclusive catalystLootQtyRange.
                    if(globalFungibleQty > 0)
                    {
                        cmQty = globalFungibleQty;
                    }
                    else if(cmItem.Quality > Quality.NORMAL)
                    {
                        cmQty = 1;
                    }
                    else
                    {
                        cmQty = UnityEngine.Random.Range(catalystLootQtyRange.x, catalystLootQtyRange.y + 1);
                    }
                    var cmGenericItem = new GenericItem(cmItem, _gameDataDatabase, cmQty);
                    generatedItems.Add(cmGenericItem);
                    break;
                case GenericItem.eItemType.misc:
                    var miscItem = _gameDataDatabase.GetItemInstance(drawnItemId.id);
                    var miscGenericItem = new GenericItem(miscItem, _gameDataDatabase);
                    generatedItems.Add(miscGenericItem);
                    break;
                case GenericItem.eItemType.gear:
                    var gear = _gameDataDatabase.GetGearInstance(drawnItemId.id);
                    // Same tier gap bonus as for synapses.
                    float gearTierDiffRarityMultiplier = (int)gear.Tier >= (int)tier ? 0 : Mathf.Pow(2, ((int)gear.Tier - (int)tier)/2);
                    if(constrainedGenerationParams == null || constrainedGenerationParams.Count <= i || constrainedGenerationParams[i].itemQuality < 0)
                    {
                        if(qualityConstraint == -1)
                        {
                            var quality = GenerateItemQuality(tier, 1f + bonusRarityMultiplier + gearTierDiffRarityMultiplier, gear.MaximumQuality);
                            gear.UpdateQuality(quality, _gameDataDatabase);
                        }
                        else
                        {
                            if(qualityConstraint > (int)gear.MaximumQuality)
                            {
                                gear.UpdateQuality(gear.MaximumQuality, _gameDataDatabase);
                            }
                            else
                            {
                                gear.UpdateQuality((Quality)qualityConstraint, _gameDataDatabase);
                            }
                        }
                    }
                    else if(_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Rare items"))
                    {
                        gear.UpdateQuality(Quality.NORMAL, _gameDataDatabase);
                    }
                    else
                    {
                        gear.UpdateQuality((Quality)constrainedGenerationParams[i].itemQuality, _gameDataDatabase);
                    }

                    if(constrainedGenerationParams != null
                    && constrainedGenerationParams.Count > i
                    && constrainedGenerationParams[i].enhanceLvl >= 0)
                    {
                        gear.UpdateEnhanceLevel(constrainedGenerationParams[i].enhanceLvl);
                    }
                    else
                    {
                        gear.UpdateEnhanceLevel(guaranteeEnhance ? enhanceLevel : GenerateEnhanceLevel(enhanceChances));
                    }

                    // Main affixes come from the gear data's mainAffixIds, with empty ids skipped,
                    // and are interpreted at the reward tier rather than the gear's Tier + 2.
                    // uniqueItemId is passed to every gear affix interpretation.
                    var gearData = _gameDataDatabase.GetGearDataInstance(drawnItemId.id);

                    if(gearData.mainAffixIds != null)
                    {
                        var mainAffixes = new List<ItemAffix>();
                        foreach(var id in gearData.mainAffixIds)
                        {
                            if(!string.IsNullOrEmpty(id))
                                mainAffixes.Add(_gameDataDatabase.GetAffixInstance(id));
                        }

                        foreach(var mAffix in mainAffixes)
                        {
                            Debug.Log(mAffix.Id);
                            _affixInterpreter.InterpretGearAffixOnGeneration(gear, mAffix, tier, true, this, _gameDataDatabase, uniqueItemId);
                        }
                    }

                    // Regular affixes are then rolled from the gear pool, keyed by the glove auto
                    // attack effect's method name when there is one.
                    var generatedGearAffixes = _gearAffixInformation.GenerateItemAffixes(_gameDataDatabase, gear.Quality,
                        (int)gear.Type, (int)gear.Tags, GenericItem.eItemType.gear, gear.GloveAutoAttackEffect?.MethodName, tier);
                    for(int iAffix = 0, lAffix = generatedGearAffixes.Count; iAffix < lAffix; iAffix++)
                    {
                        var itemAffix = generatedGearAffixes[iAffix];
                        _affixInterpreter.InterpretGearAffixOnGeneration(gear, itemAffix, gear.Tier + 2, false, this, _gameDataDatabase, uniqueItemId);
                    }

                    var gearItem = new GenericItem(gear, _gameDataDatabase);

                    generatedItems.Add(gearItem);
                    break;
            }
        }

        return generatedItems;
    }

    /// <summary>
    /// Before "Rare items" is completed every item is NORMAL. Otherwise one roll is compared
    /// against each drop chance times rarityMultiplier, rarest first, so each chance acts as the
    /// odds of that quality or better. With legendary 0.01, epic 0.05 and a multiplier of 2, a roll
    /// of 0.07 misses 0.02 but passes 0.10, giving EPIC. A pick above the cap returns the cap
    /// instead.
    /// </summary>
    Quality GenerateItemQuality(Tier tier, float rarityMultiplier, Quality maximumQuality)
    {
        if(_gameState?.progressionState?.progressionUnlocks != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Rare items"))
        {
            return Quality.NORMAL;
        }

        float roll = UnityEngine.Random.value;

        // The tier entry's maximum can lower the item's cap but never raise it.
        var maximumQualityOnTier = tierRanges[Mathf.RoundToInt((int)tier / 2)].maximumQuality;

        if((int)maximumQuality > (int)maximumQualityOnTier)
        {
            maximumQuality = maximumQualityOnTier;
        }

        if(roll <= legendaryItemDropChance * rarityMultiplier)
        {
            if(Quality.LEGENDARY <= maximumQuality)
            {
                return Quality.LEGENDARY;
            }
            else
            {
                return maximumQuality;
            }
        }
        else if(roll <= epicItemDropChance * rarityMultiplier)
        {
            if(Quality.EPIC <= maximumQuality){
                return Quality.EPIC;
            }
            else
            {
                return maximumQuality;
            }
        }
        else if(roll <= rareItemDropChance * rarityMultiplier)
        {
            if(Quality.RARE <= maximumQuality){
                return Quality.RARE;
            }
            else
            {
                return maximumQuality;
            }
        }
        else if(roll <= uncommonItemDropChance * rarityMultiplier)
        {
            if(Quality.UNCOMMON <= maximumQuality){
                return Quality.UNCOMMON;
            }
            else
            {
                return maximumQuality;
            }
        }
        else
        {
            return Quality.NORMAL;
        }
    }

    /// <summary>
    /// Index i of the table stands for enhance level i + 1, and levels are checked from the highest
    /// down, so the first chance the roll is at or below wins; chances of 0 or less are skipped. A
    /// null or empty table gives 0, as does a roll above every chance.
    /// </summary>
    public int GenerateEnhanceLevel(float[] enhanceLevelChances)
    {
        float roll = UnityEngine.Random.value;

        if(enhanceLevelChances.NullOrEmpty())
        {
            return 0;
        }

        //Checking in priority for the highest level chances
        for(int i = enhanceLevelChances.Length - 1; i >= 0; i--)
        {
            var chance = enhanceLevelChances[i];
            //If a chance is >0 and we rolled below it, it is the new enhance level
            if(chance > 0f)
            {
                if(roll <= chance)
                {
                    return i + 1;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Picks an index from 0 to numberOfItems - 1, where each index is probabiltyFactor times less
    /// likely than the one before and u0 is the chance of index 0. The chances are summed in order
    /// and the first index whose running total reaches the roll is returned. If float rounding
    /// leaves the total short of the roll, the last index is returned. With numberOfItems of 0 or
    /// less the loop never runs and -1 is returned after an error log.
    /// </summary>
    public int RandomRoll(float probabiltyFactor, int numberOfItems)
    {
        float roll = UnityEngine.Random.value;
        float u0 = Mathf.Pow(probabiltyFactor, numberOfItems - 1) / Utility.SumOfAllPowersUpTo(probabiltyFactor, numberOfItems);

        var cumulativeProbability = 0f;
        for(int iRarity = 0; iRarity < numberOfItems; iRarity++)
        {
            cumulativeProbability += u0 / Mathf.Pow(probabiltyFactor, iRarity);
            if(roll <= cumulativeProbability)
            {
                return iRarity;
            }
            else if(iRarity == numberOfItems - 1)
            {
                WLog.Log("Rolled the extremely unlikely value " + roll.ToString() + ", that's worth the max!");
                return iRarity;
            }
        }
        WLog.LogError("RandomRoll() didn't return with a roll of " + roll.ToString() + ", this shouldn't be possible");
        return -1;
    }

    /// <summary>
    /// Returns the chance of each index as fractions summing to 1: a factor of 2 with three items
    /// gives denom = 1 + 2 + 4 = 7, u0 = 4/7 and the list [4/7, 2/7, 1/7]. A factor of 1 gives an
    /// even split.
    /// </summary>
    public List<float> GetPercentProbabilities(float probabilityFactor, int numberOfItems)
    {
        var probabiltyList = new List<float>();
        var denom = 0f;
        for(int iRarity = 0; iRarity < numberOfItems; iRarity++)
        {
            denom += Mathf.Pow(probabilityFactor, iRarity);
        }

        var u0 = Mathf.Pow(probabilityFactor, numberOfItems - 1) / denom;
        probabiltyList.Add(u0);

        for(int iRarity = 1; iRarity < numberOfItems; iRarity++)
        {
            probabiltyList.Add(u0 / Mathf.Pow(probabilityFactor, iRarity));
        }
        return probabiltyList;
    }

    /// <summary>
    /// Affix tier indices are rolled with affixTierProbabilityFactor.
    /// </summary>
    public int RandomAffixTierRoll(int numberOfItems)
    {
        return RandomRoll(affixTierProbabilityFactor, numberOfItems);
    }

    /// <summary>
    /// Weighted pick of a key: the roll lies between 0.000001 and the total weight, and keys are
    /// walked in dictionary order until the running total reaches it. With {A: 1, B: 3}, a roll of
    /// 2.5 passes A's total of 1 and stops at B's total of 4. Null or empty input logs an error and
    /// returns default.
    /// </summary>
    public T RollWithProbability<T>(Dictionary<T, float> dict)
    {
        if(dict == null || dict.Keys.Count == 0)
        {
            WLog.LogError("Calling RollWithProbability with null or empty dict");
            return default;
        }

        var maxWeight = 0f;
        foreach(var weight in dict.Values)
        {
            maxWeight += weight;
        }

        var roll = Random.Range(0.000001f, maxWeight);
        // A roll of 0 would pick a leading zero-weight key, since 0 <= 0, so such a roll is drawn
        // again.
        while(roll <= 0)
        {
            roll = Random.Range(0.000001f, maxWeight);
        }

        var cumulativeWeight = 0f;
        foreach(var x in dict.Keys)
        {
            var weight = dict[x];
            cumulativeWeight += weight;
            if(roll <= cumulativeWeight)
            {
                return x;
            }
        }
        WLog.LogError("Didn't manage to roll anything with a roll of " + roll.ToString() + " against a total of " + maxWeight.ToString());

        return default;
    }

    public float GetMerchantSpawnChance(RoomType roomType)
    {
        // Needs Initialize; room types outside the table throw.
        return _merchantSpawnChancePerRoomType[roomType];
    }

    #endregion

    public Vector2Int GetRewardCount(TranspositionObjective.ObjectiveType objectiveType)
    {
        // Needs Initialize; objective types outside the table throw.
        return _rewardCountPerObjectiveType[objectiveType];
    }

    public Vector2Int GetTierValueRange(Tier tier)
    {
        // This entry is shared by tiers 2i and 2i+1.
        var tierInt = (int)tier / 2;
        return tierRanges[tierInt].valueRange;
    }

    public int GetRandomTierDifficulty(Tier tier)
    {
        var tierInt = (int)tier / 2;
        var tierRange = tierRanges[tierInt].valueRange;
        // The + 1 makes valueRange.y reachable, since the int overload of Random.Range excludes
        // its maximum.
        return Random.Range(tierRange.x, tierRange.y + 1);
    }

    /// <summary>
    /// Scales a base value by quality, by 1, 1.8, 3, 5 and 8 from NORMAL to LEGENDARY, then rounds:
    /// base 7 at UNCOMMON gives 12.6, so 13. Any other quality returns the base. Mathf.RoundToInt
    /// rounds exact halves to the even integer.
    /// </summary>
    public static int GetQualityValue(int baseValue, Quality quality)
    {
        switch(quality)
        {
            case Quality.NORMAL:
                return baseValue;
            case Quality.UNCOMMON:
                return Mathf.RoundToInt(baseValue * 1.8f);
            case Quality.RARE:
                return Mathf.RoundToInt(baseValue * 3f);
            case Quality.EPIC:
                return Mathf.RoundToInt(baseValue * 5f);
            case Quality.LEGENDARY:
                return Mathf.RoundToInt(baseValue * 8f);
            default:
                return baseValue;
        }
    }
}
