/*
 * Defines a fusion recipe that needs no synapse, only 3 "Whispering catalyst" and no shards, and
 * produces a freshly generated synapse constrained to the data id "Shadow". PreviewResult and Cook
 * run the same steps independently. Each accepts only an empty input list, draws a difficulty from
 * tier T4, and asks the generator for a synapse with that constraint. Because each call generates
 * anew, the previewed item and the cooked item come from separate draws, and the reward cannot be
 * rerolled.
 */
using System.Collections.Generic;

public class FusionRecipeFromTheShadow : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "FromTheShadow";
    }

    /// <summary>
    /// The icon id is a spaced string, while GetRecipeId returns "FromTheShadow", so the two
    /// lookups use different keys.
    /// </summary>
    public string GetIngredientsIconId()
    {
        return "From the shadow";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_FromTheShadow"), LocUtility.Instance.GetLocStringText("fusionRecipe_FromTheShadowDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated()
    {
        return false;
    }

    /// <summary>
    /// The shard cost is zero for any input.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        // A new dictionary with the same single entry is built on each call.
        Dictionary<string, int> consumables = new();
        consumables.Add("Whispering catalyst", 3);
        return consumables;
    }

    /// <summary>
    /// Passes only an empty list; supplying any synapse makes the recipe unavailable.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 0)
        {
            return false;
        }

        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }

        // The tier is fixed at T4 whatever the inputs, and the difficulty is drawn at random
        // within it.
        int newItemDifficulty = procGenSo.GetRandomTierDifficulty(Tier.T4);

        // The constraint fixes the data id "Shadow" with the literal values 0 and -1. Only the
        // first returned item is used.
        List<GenericItem> newSynapseItem = procGenSo.GenerateItemRewards(procGenSo.GetTier(newItemDifficulty), newItemDifficulty, 1, GenericItem.eItemType.synapse, -1, 0, 0.0f, null, null, new List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, "Shadow", 0, -1) });

        // These nested if statements will ensure the procedural generation script won't throw a NRE
        AffixData? newItemDamageType = ((SynapseItem)newSynapseItem[0].GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType");
        if (newItemDamageType == null)
        {
            newItemDamageType = null;
        }
        if (newItemDamageType != null)
        {
            List<int> possibleOptions = new();
            foreach (SynapseItem synapse in synapses)
            {
                possibleOptions.Add(synapse.StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue);
            }

            // Randomly choose dmg type
            if (possibleOptions.Count > 0)
            {
                ((SynapseItem)newSynapseItem[0].GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = possibleOptions[UnityEngine.Random.Range(0, possibleOptions.Count)];
            }
        }

        return newSynapseItem[0];
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }

        // Cook repeats the generation from scratch with a new random difficulty, so its item is
        // not the one the preview returned.
        int newItemDifficulty = procGenSo.GetRandomTierDifficulty(Tier.T4);

        List<GenericItem> newSynapseItem = procGenSo.GenerateItemRewards(procGenSo.GetTier(newItemDifficulty), newItemDifficulty, 1, GenericItem.eItemType.synapse, -1, 0, 0.0f, null, null, new List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, "Shadow", 0, -1) });

        // These nested if statements will ensure the procedural generation script won't throw a NRE
        AffixData? newItemDamageType = ((SynapseItem)newSynapseItem[0].GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType");
        if (newItemDamageType == null)
        {
            newItemDamageType = null;
        }
        if (newItemDamageType != null)
        {
            List<int> possibleOptions = new();
            foreach (SynapseItem synapse in synapses)
            {
                possibleOptions.Add(synapse.StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue);
            }

            // Randomly choose dmg type
            if (possibleOptions.Count > 0)
            {
                ((SynapseItem)newSynapseItem[0].GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = possibleOptions[UnityEngine.Random.Range(0, possibleOptions.Count)];
            }
        }

        return newSynapseItem[0];
    }
}
