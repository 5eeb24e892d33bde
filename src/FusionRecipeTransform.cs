/*
 * Describes a fusion recipe that takes no synapses and, for three Still catalyst and no shards,
 * yields one fusion catalyst item constrained to the id Silent catalyst. IsCompatible gates both
 * PreviewResult and Cook, which make the same generation call, so the preview shows the same kind
 * of item that cooking returns.
 */
using System.Collections.Generic;
using Mitevel.Patterns;

public class FusionRecipeTransform : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Transform";
    }

    public string GetIngredientsIconId()
    {
        return "Transform";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (Singleton<LocUtility>.Instance.GetLocStringText("fusionRecipe_Transform"), Singleton<LocUtility>.Instance.GetLocStringText("fusionRecipe_TransformDescription"));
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
    /// Ignores the synapses: the recipe costs no shards, so the recipe item hides its shard cost
    /// text.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        var consumables = new Dictionary<string, int>();
        consumables.Add("Still catalyst", 3);
        return consumables;
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        // Only an empty selection qualifies, so placing any synapse makes the recipe incompatible.
        if (synapses.Count != 0)
            return false;

        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;

        // Requests a single reward of tier T0, constrained to a fusion catalyst with id Silent
        // catalyst, and returns element 0 of the generated list.
        return procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.fusionCatalyst, -1, 0, 0f, null, null,
            new List<ConstrainedItemGenerationParams>() { new ConstrainedItemGenerationParams(GenericItem.eItemType.fusionCatalyst, "Silent catalyst", 0, -1) },
            false, false, -1, "")[0];
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;

        return procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.fusionCatalyst, -1, 0, 0f, null, null,
            new List<ConstrainedItemGenerationParams>() { new ConstrainedItemGenerationParams(GenericItem.eItemType.fusionCatalyst, "Silent catalyst", 0, -1) },
            false, false, -1, "")[0];
    }
}
