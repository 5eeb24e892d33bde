/*
 * Defines a recipe that takes no synapses and, for one Silent catalyst, produces a generated
 * fusion catalyst constrained to "Still catalyst". PreviewResult and Cook make identical generator
 * calls and return the first generated item. There is no shard cost and no reroll option.
 */
using System.Collections.Generic;

public class FusionRecipeReverseTransform : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "ReverseTransform";
    }

    public string GetIngredientsIconId()
    {
        return "ReverseTransform";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_ReverseTransform"), LocUtility.Instance.GetLocStringText("fusionRecipe_ReverseTransformDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated()
    {
        return false;
    }

    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return new Dictionary<string, int>
        {
            {"Silent catalyst", 1},
        };
    }

    /// <summary>
    /// The gate is the reverse of the usual check: it passes only for an empty list, so placing any
    /// synapse makes the recipe unavailable.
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
        // Requests catalyst rewards at Tier.T0 with a single constraint naming "Still catalyst"
        // and takes element 0; Cook repeats the same call, so each call creates its own item
        // rather than reusing the preview.
        return procGenSo.GenerateItemRewards(Tier.T0, 0, 3, GenericItem.eItemType.fusionCatalyst, -1, 0, 0f, null, null,
        constrainedGenerationParams: new List<ConstrainedItemGenerationParams>
        {
            new(GenericItem.eItemType.fusionCatalyst, "Still catalyst", 0)
        })[0];
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        return procGenSo.GenerateItemRewards(Tier.T0, 0, 3, GenericItem.eItemType.fusionCatalyst, -1, 0, 0f, null, null,
        constrainedGenerationParams: new List<ConstrainedItemGenerationParams>
        {
            new(GenericItem.eItemType.fusionCatalyst, "Still catalyst", 0)
        })[0];
    }
}
