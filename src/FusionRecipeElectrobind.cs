/*
 * Defines a fusion recipe that combines two matching synapses into one generated synapse of the
 * next quality. IsCompatible guards both PreviewResult and Cook. Each of those then draws a random
 * difficulty from the first input's tier and takes the lowest enhance level of the pair. It then
 * asks the generator for a synapse constrained to the shared data id and the quality plus one. The
 * two methods differ in how they fill the result's DamageType affix, and only Cook can unlock an
 * achievement.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;

public class FusionRecipeElectrobind : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Electrobind";
    }

    public string GetIngredientsIconId()
    {
        return "Electrobind";
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Electrobind"), LocUtility.Instance.GetLocStringText("fusionRecipe_ElectrobindDescription"));
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    /// <summary>
    /// Cost is 10 times two raised to the first synapse's quality as int, so a quality casting to 2
    /// costs 40. With no synapse given, the cost is 10.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
        {
            return 10;
        }
        else
        {
            return 10 * (int)Mathf.Pow(2.0f, (int)synapses[0].GetQuality());
        }
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return null;
    }

    /// <summary>
    /// Needs exactly two synapses, neither unique, with the same quality and the same data id. The
    /// first must also sit below its MaximumQuality. Only the first input is checked against that
    /// cap.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 2)
        {
            return false;
        }

        foreach (SynapseItem synapse in synapses)
        {
            if (synapse.StoredData.IsUnique)
            {
                return false;
            }
        }

        if (synapses[0].StoredData.MaximumQuality <= synapses[0].GetQuality())
        {
            return false;
        }

        // Differing qualities fall through to false; equal qualities leave the decision to the
        // data ids.
        if (synapses[0].GetQuality() == synapses[1].GetQuality())
        {
            return synapses[0].GetDataId() == synapses[1].GetDataId();
        }

        return false;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }

        // Difficulty comes from the first input's tier only.
        int newItemDifficulty = procGenSo.GetRandomTierDifficulty(synapses[0].StoredData.Tier);

        // Starting at int.MaxValue lets the first synapse always set the value, which ends as the
        // lowest EnhanceLevel. For example, inputs at levels 3 and 1 give 1.
        int newItemEnhanceLoopLimit = int.MaxValue;
        foreach (SynapseItem synapse in synapses)
        {
            if (synapse.StoredData.EnhanceLevel < newItemEnhanceLoopLimit)
            {
                newItemEnhanceLoopLimit = synapse.StoredData.EnhanceLevel;
            }
        }

        // The constraint carries the first input's data id, its quality as int plus one, and the
        // lowest enhance level. When the data id is null or empty, no constraint list is passed.
        // Only the first returned item is used.
        List<GenericItem> newSynapseItem = procGenSo.GenerateItemRewards(procGenSo.GetTier(newItemDifficulty), newItemDifficulty, 1, GenericItem.eItemType.synapse, -1, 0, 0.0f, null, null, (!string.IsNullOrEmpty(synapses[0].GetDataId())) ? new List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, synapses[0].GetDataId(), ((int)synapses[0].GetQuality()) + 1, newItemEnhanceLoopLimit) } : null);

        // These nested if statements will ensure the procedural generation script won't throw a NRE
        AffixData? newItemDamageType = ((SynapseItem)newSynapseItem[0].GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType");
        if (newItemDamageType == null)
        {
            newItemDamageType = null;
        }
        // The preview writes the fixed value 4 into the DamageType affix's first modifier. The
        // effect's modifier is left alone.
        if (newItemDamageType != null)
        {
            ((SynapseItem)newSynapseItem[0].GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = 4;
        }

        return newSynapseItem[0];
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }

        int newItemDifficulty = procGenSo.GetRandomTierDifficulty(synapses[0].StoredData.Tier);

        int newItemEnhanceLoopLimit = int.MaxValue;
        foreach (SynapseItem synapse in synapses)
        {
            if (synapse.StoredData.EnhanceLevel < newItemEnhanceLoopLimit)
            {
                newItemEnhanceLoopLimit = synapse.StoredData.EnhanceLevel;
            }
        }

        List<GenericItem> newSynapseItem = procGenSo.GenerateItemRewards(procGenSo.GetTier(newItemDifficulty), newItemDifficulty, 1, GenericItem.eItemType.synapse, -1, 0, 0.0f, null, null, (!string.IsNullOrEmpty(synapses[0].GetDataId())) ? new List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, synapses[0].GetDataId(), ((int)synapses[0].GetQuality()) + 1, newItemEnhanceLoopLimit) } : null);

        AffixData? newItemDamageType = ((SynapseItem)newSynapseItem[0].GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType");
        if (newItemDamageType == null)
        {
            newItemDamageType = null;
        }
        if (newItemDamageType != null)
        {
            // Holds one DamageType value per input, so it has two entries because IsCompatible
            // demands a pair.
            List<int> possibleOptions = new();
            foreach (SynapseItem synapse in synapses)
            {
                possibleOptions.Add(synapse.StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue);
            }

            // The integer overload of Random.Range excludes its upper bound, so this yields 0 or 1
            // and picks either input's value with equal chance.
            int rand = UnityEngine.Random.Range(0, possibleOptions.Count);

            // Randomly choose everything from here on
            ((SynapseItem)newSynapseItem[0].GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = possibleOptions[rand];
            ((SynapseItem)newSynapseItem[0].GetData()).StoredData.Effect.GetOnApplicationModifiers("Dmg type")[0].SetValue(possibleOptions[rand]);
        }

        // The result's quality is the input's int quality plus one. When that equals 4,
        // SteamManager unlocks CRAFT_LEGEND, which happens only in Cook, never in a preview.
        if (((int)synapses[0].GetQuality()) + 1 == 4)
        {
            SteamManager.UnlockAchievement("CRAFT_LEGEND");
        }

        return newSynapseItem[0];
    }
}
