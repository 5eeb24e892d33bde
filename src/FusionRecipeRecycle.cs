/*
 * Defines a recipe that turns any non-empty set of non-unique synapses into one stack of
 * "Knowledge shard" misc items, with no consumables and no shard cost. PreviewResult and Cook both
 * pass the compatibility gate and then call the same helper. That helper generates one shard item
 * and overwrites its count with a value summed over the inputs.
 */
using System.Collections.Generic;
using UnityEngine;

public class FusionRecipeRecycle : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Recycle";
    }

    public string GetIngredientsIconId()
    {
        return "Recycle";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Recycle"), LocUtility.Instance.GetLocStringText("fusionRecipe_RecycleDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated()
    {
        return false;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return null;
    }

    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    /// <summary>
    /// Rejects an empty list and any list containing a unique synapse; no upper limit is placed on
    /// how many synapses are recycled.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count == 0)
        {
            return false;
        }
        foreach (SynapseItem synapse in synapses)
        {
            Synapse synapseData = synapse.StoredData;
            if (synapseData.IsUnique)
            {
                return false;
            }
        }
        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        return ReturnRecycleComponents(procGenSo, synapses);
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        return ReturnRecycleComponents(procGenSo, synapses);
    }

    /// <summary>
    /// Asks the generator for one misc item constrained to "Knowledge shard" and then replaces its
    /// Count, so whatever count generation chose is discarded.
    /// </summary>
    GenericItem ReturnRecycleComponents(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        List<GenericItem> item = procGenSo.GenerateItemRewards(procGenSo.GetTier(1), 1, 1, GenericItem.eItemType.misc, -1, 0, 0f, null, null,
            constrainedGenerationParams: new List<ConstrainedItemGenerationParams>
        {
            new(GenericItem.eItemType.misc, "Knowledge shard", 0)
        });

        int result = 0;
        foreach (SynapseItem synapse in synapses)
        {
            // Each synapse adds 5 * (tier / 2 + 1) * 2^quality * (enhance level + 1), with integer
            // division on the tier; a tier value of 3, quality 1 and enhance level 2 gives 5 * 2 *
            // 2 * 3 = 60.
            result += 5 * ((int) synapse.StoredData.Tier / 2 + 1) * (int) Mathf.Pow(2, (int) synapse.GetQuality()) * (synapse.StoredData.EnhanceLevel + 1);
        }
        item[0].Count = result;
        return item[0];
    }
}
