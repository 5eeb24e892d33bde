/*
 * Builds the affix list for a synapse or gear item from a pool of ItemAffix definitions, where T
 * is that item family's tag enum. Once the pool is assigned, InitializeBaseAffixes maps each tag
 * to its base affix ids. GenerateItemAffixes then emits those base affixes for every tag bit set
 * on the item, followed by (int)quality weighted draws from affixes that pass IsAffixCompatible.
 * The other classes are serializable tuning records.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Mitevel.Collections;

public class ItemTypeAffixInformation<T> where T : Enum
{
    ProceduralGenerationScriptableObject _proceduralGenerationSo;

    public List<ItemAffix> itemTypeAffixes;
    // Base affixes are useful to be able to generate decent but not amazing items, all of the same level
    // Base affixes are hardcoded to be the first ones on each generation
    public Dictionary<T, List<string>> baseAffixesPerTag;
    /// <summary>
    /// Filled from Enum.GetValues, which orders values numerically. Index i is paired with flag bit
    /// 2^i, so the bits of itemTags, baseAffixTo and baseGearAffixTo must follow that order.
    /// </summary>
    public T[] itemTypeTags;


    public void InitializeBaseAffixes(GameDataDatabase gameDataDb)
    {
        // Rebuilt from scratch on each call, and itemTypeAffixes must already be set.
        baseAffixesPerTag = new Dictionary<T, List<string>>();
        itemTypeTags = (T[])Enum.GetValues(typeof(T));

        for (int i = 0; i < itemTypeTags.Length; i++)
        {
            T tag = itemTypeTags[i];
            List<string> baseAffixesForTag = new List<string>();
            int tagValue = (int)Mathf.Pow(2, i);

            foreach (ItemAffix affix in itemTypeAffixes)
            {
                // The runtime type of T picks which mask to read, and for any other enum every tag
                // gets an empty list. Example: baseAffixTo = 5 (0b101) matches i = 0 and i = 2, so
                // the affix joins the first and third tags' lists.
                if (tag.GetType() == typeof(ItemAffix.SynapseTags) && ((int)affix.baseAffixTo & tagValue) != 0)
                {
                    baseAffixesForTag.Add(affix.Id);
                }
                else if (tag.GetType() == typeof(GearTags) && ((int)affix.baseGearAffixTo & tagValue) != 0)
                {
                    baseAffixesForTag.Add(affix.Id);
                }
            }

            // Add throws if two names of T share a numeric value, because GetValues then yields
            // that value twice.
            baseAffixesPerTag.Add(tag, baseAffixesForTag);
        }
    }

    public void SetItemTypeAffixes(List<ItemAffix> affixes) { itemTypeAffixes = affixes; }

    /// <summary>
    /// Example: itemTags = 6 (0b110) emits the base affixes of the tags at indices 1 and 2 first. A
    /// quality whose numeric value is 3 then adds three rolled affixes after them.
    /// </summary>
    public List<ItemAffix> GenerateItemAffixes(GameDataDatabase gameDataDb, Quality quality, int subType, int itemTags,
                                                GenericItem.eItemType itemType, string effectMethod, Tier tier)
    {
        List<ItemAffix> generatedAffixes = new List<ItemAffix>();
        List<string> previouslyRolled = new List<string>();

        // Filter the valid affixes
        Dictionary<string, float> validAffixWeights = new Dictionary<string, float>();
        // The rarity of each compatible affix becomes its weight under its Id. Two compatible
        // affixes that share an Id make Add throw.
        itemTypeAffixes.FindAll(a => IsAffixCompatible(a, quality, subType, tier, itemType, itemTags, effectMethod)).ToList()
            .ForEach(x => validAffixWeights.Add(x.Id, x.rarity));

        RollWeights<string> affixesRollWeights = new RollWeights<string>(validAffixWeights);

        // Base affix rolling
        if (itemTags > 0)
        {
            // Zero or negative itemTags skips base affixes. The i to 2^i pairing must match the
            // one InitializeBaseAffixes used.
            for (int i = 0; i < itemTypeTags.Length; i++)
            {
                T currentTag = itemTypeTags[i];
                int currentTagValue = (int)Mathf.Pow(2, i);
                
                if ((currentTagValue & itemTags) != 0)
                {
                    // Base affixes skip IsAffixCompatible and previouslyRolled, so they are added
                    // even when an earlier base affix lists them as incompatible. Their exclusions
                    // only reach the rolls below.
                    foreach (string affixId in baseAffixesPerTag[currentTag])
                    {
                        ItemAffix affix = gameDataDb.GetAffixInstance(affixId);
                        generatedAffixes.Add(affix);

                        // Prevent generating the same base affix
                        if (!affix.canRollMultipleTimes)
                        {
                            previouslyRolled.Add(affixId);
                        }

                        // Prevent generating incompatible affixes
                        if (affix.incompatibleAffixes is not null)
                        {
                            foreach (string incompatibleAffixId in affix.incompatibleAffixes)
                            {
                                previouslyRolled.Add(incompatibleAffixId);
                            }
                        }
                    }
                }
            }
        }

        // Proc gen rolls
        int affixesCount = (int)quality;
        // previouslyRolled grows inside this loop, so each roll receives the ids from the base
        // affixes and from every earlier roll.
        for (int i = 0; i < affixesCount; i++)
        {
            string rolledId = affixesRollWeights.GetRollParameterized(previouslyRolled, null, 0);
            ItemAffix affix = gameDataDb.GetAffixInstance(rolledId);
            generatedAffixes.Add(affix);

            // Prevent generating the same affix
            if (!affix.canRollMultipleTimes)
            {
                previouslyRolled.Add(rolledId);
            }

            // Prevent generating incompatible affixes
            if (affix.incompatibleAffixes is not null)
            {
                foreach (string incompatibleAffixId in affix.incompatibleAffixes)
                {
                    previouslyRolled.Add(incompatibleAffixId);
                }
            }
        }
        return generatedAffixes;
    }

    /// <summary>
    /// Rebuilds the weight table on each call and adds no base affixes. Nothing here appends the
    /// rolled id or its incompatible ids to alreadyRolled, so callers making repeated draws must do
    /// that themselves.
    /// </summary>
    public ItemAffix RollOneAffix(GameDataDatabase gameDataDb, Quality quality, int subType, int itemTags, GenericItem.eItemType itemType, string effectMethod, Tier tier,
        List<string> alreadyRolled)
    {
        // Filter the valid affixes
        Dictionary<string, float> validAffixWeights = new Dictionary<string, float>();
        itemTypeAffixes.FindAll(a => IsAffixCompatible(a, quality, subType, tier, itemType, itemTags, effectMethod)).ToList()
            .ForEach(x => validAffixWeights.Add(x.Id, x.rarity));
        RollWeights<string> affixesRollWeights = new RollWeights<string>(validAffixWeights);

        string rolledId = affixesRollWeights.GetRollParameterized(alreadyRolled, null, 0);

        return gameDataDb.GetAffixInstance(rolledId);
    }

    /// <summary>
    /// The first failing check returns false. Quality is compared by enum order, and only the first
    /// affixTiers entry's minTier is checked. A negative compatibleItemTypes skips the type,
    /// subtype and tag checks, as do item types other than synapse and gear.
    /// </summary>
    private bool IsAffixCompatible(ItemAffix affix, Quality quality, int subType, Tier tier, GenericItem.eItemType itemType, int itemTags, string effectMethod)
    {
        // Affix disabled
        if (!affix.canRoll)
        {
            return false;
        }

        if (affix.minimumQuality > quality)
        {
            return false;
        }

        if (!affix.affixTiers.NullOrEmpty() && affix.affixTiers[0].minTier > tier)
        {
            return false;
        }

        if (affix.compatibleItemTypes >= 0)
        {
            switch (itemType)
            {
                case GenericItem.eItemType.synapse:
                    // && binds tighter than ||, so each line is a separate subType test. Example:
                    // subType 1 on an affix without the effectSynapse bit fails. A subType outside
                    // 0 to 2 is judged by the tag check alone.
                    if (subType == 0 && (affix.compatibleItemTypes & ItemAffix.AffixItemTypes.formSynapse) == 0 ||
                        subType == 1 && (affix.compatibleItemTypes & ItemAffix.AffixItemTypes.effectSynapse) == 0 ||
                        subType == 2 && (affix.compatibleItemTypes & ItemAffix.AffixItemTypes.efficiencySynapse) == 0 ||
                        !IsAffixCompatibleWithSynapseTags(affix, (ItemAffix.SynapseTags)itemTags))
                    {
                        return false;
                    }
                    break;
                case GenericItem.eItemType.gear:
                    if (subType == 0 && (affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearGloves) == 0 ||
                        subType == 1 && (affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearCoat) == 0 ||
                        subType == 2 && (affix.compatibleItemTypes & ItemAffix.AffixItemTypes.gearTrinket) == 0 ||
                        !IsAffixCompatibleWithGearTags(affix, (GearTags)itemTags))
                    {
                        return false;
                    }
                    break;
            }
        }

        // Both method checks are skipped when effectMethod is null or empty. A null or empty
        // compatible list accepts any method.
        if (!string.IsNullOrEmpty(effectMethod) && affix.incompatibleEffectMethods is not null &&
            affix.incompatibleEffectMethods.Contains(effectMethod))
        {
                return false;
        }

        if (!string.IsNullOrEmpty(effectMethod) && !affix.compatibleEffectMethods.NullOrEmpty() &&
            !affix.compatibleEffectMethods.Contains(effectMethod))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The affix is compatible if it has no specified compatible synapse tags or any of them overlaps with the synapse tags used for the check,
    /// and if it has no specified incompatible synapse tags or none of them overlaps with the synapse tags used for the check.
    /// </summary>
    private bool IsAffixCompatibleWithSynapseTags(ItemAffix affix, ItemAffix.SynapseTags synapseTags)
    {
        // A negative mask lifts that side's restriction, but 0 does not. A compatible mask of 0
        // never overlaps, so the affix fails, while an incompatible mask of 0 always passes.
        // Example: compatible 0b011 against tags 0b100 gives 0, so false.
        return (affix.compatibleSynapseTags < 0 ||
                (affix.compatibleSynapseTags & synapseTags) != 0) && // If there is any overlap
               (affix.incompatibleSynapseTags < 0 || (affix.incompatibleSynapseTags & synapseTags) == 0);
    }

    private bool IsAffixCompatibleWithGearTags(ItemAffix affix, GearTags gearTags)
    {
        // Same rule applied to the gear masks. With itemTags 0, any non-negative
        // compatibleGearTags fails.
        return (affix.compatibleGearTags < 0 ||
                (affix.compatibleGearTags & gearTags) != 0) && // If there is any overlap
               (affix.incompatibleGearTags < 0 || (affix.incompatibleGearTags & gearTags) == 0);
    }
    
    /// <summary>
    /// itemTypeAffixes stays null until SetItemTypeAffixes runs or the field is assigned directly.
    /// </summary>
    public ItemTypeAffixInformation(ProceduralGenerationScriptableObject procGenSo)
    {
        _proceduralGenerationSo = procGenSo;
    }
}

[System.Serializable]
public class ConstrainedItemGenerationParams
{
    /// <summary>
    /// Newtonsoft builds instances through this constructor. The parameterless constructor leaves
    /// itemQuality and enhanceLvl at 0 rather than -1.
    /// </summary>
    [JsonConstructor]
    public ConstrainedItemGenerationParams(GenericItem.eItemType type, string itemId, int itemQuality = -1, int enhanceLvl = -1)
    {
        this.type = type;
        this.itemId = itemId;
        this.itemQuality = itemQuality;
        this.enhanceLvl = enhanceLvl;
    }

    public ConstrainedItemGenerationParams() { }

    public GenericItem.eItemType type;

    public string itemId;
    public int itemQuality;
    public int enhanceLvl;

    /// <summary>
    /// Every field is a value type or a string, so the copy shares no mutable state with the
    /// source.
    /// </summary>
    public ConstrainedItemGenerationParams Clone()
    {
        return new ConstrainedItemGenerationParams(type, itemId, itemQuality, enhanceLvl);
    }
}

[System.Serializable]
public class TierInformation
{
    public Vector2Int valueRange;
    public Vector2Int goldRewardrange;
    public Vector2Int xpRewardRange;
    public float averageMobRewardPerCombatRoom; // The average amount of mobs rewarding any currency, not relevant for mobs rewarding items
    public float knowledgeShardsPerInsight;
    public float enemyDropRatePerInsight; // Value for easier balancing
    public float bossDropRatePerInsight; // Value for easier balancing
    public float changeToGetSecondaryObjectives;
    public float awarenessGainMultiplier;
    public float enemyXpMultiplier;
    public float enemyHpMultiplier;
    public float enemyDmgMultiplier;
    public float enemyHealingMultiplier;
    public Quality maximumQuality;
    public Sprite patientUiTierImg;
}

[Serializable]
public class PatientQualityGameplayValues
{
    public float roomQualityProbabilityFactor;
    public float currencyRewardMultiplier;
    public float xpRewardMultiplier;
    public float powerLevelMultiplier;
    public float difficultyMultiplier;
    public float rewardRarityBonus;
}

[System.Serializable]
public class RoomTypeWeight
{
    public RoomType type;
    public float weight;
}

[System.Serializable]
public class NeuralActivityEnhancerParams
{
    [Header("Entity stat mults")]
    public float hpMult;
    public float damageMult;
    public float healMult;
    public float damageTypeResMult;
    [Header("Entity stat mults")]
    public float allyHpMult;
    public float allyDamageMult;
    public float allyHealMult;
    public float allyDamageTypeResMult;
    [Header("Reward mults")]
    public float xpMult;
    public float currencyMult;
    public float knowledgeShardsMult;
    public float bonusRarity;
    [Header("Enhanced item values")]
    public float mult;
    public float gearMult;
    [Header("Drop chances")]
    public float[] chanceToDropEnhancedItems;
}

[System.Serializable]
public class EnemyQualityParameters
{
    public Quality quality;
    public float hpMultiplier;
    public float dmgAndHealMultiplier;
    public int affixCount;
    public float xpMultiplier;
    public float awarenessMultiplier;
    public int additionalRewardCount;
    public float bonusRewardRarity;
}
