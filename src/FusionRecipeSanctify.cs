/*
 * Defines a recipe costing one Voiceless catalyst and no shards, whose gate accepts only a pair
 * made of one unique and one non-unique synapse.
 */
using System.Collections.Generic;

public class FusionRecipeSanctify : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Sanctify";
    }

    public string GetIngredientsIconId()
    {
        return "Sanctify";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Sanctify"), LocUtility.Instance.GetLocStringText("fusionRecipe_SanctifyDescription"));
    }

    public bool IsPreviewObfuscated()
    {
        return false;
    }
    public bool CanRewardCanBeRerolled()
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
            {"Voiceless catalyst", 1},
        };
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 2)
        {
            return false;
        }
        // Rejecting both-unique and neither-unique pairs works as an exclusive-or: the pair passes
        // only when exactly one of the two is unique, in either order, and a list of any other
        // length has already failed.
        if (synapses[0].IsUnique() && synapses[1].IsUnique() || !synapses[0].IsUnique() && !synapses[1].IsUnique())
        {
            return false;
        }
        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        return null;
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        return null;
    }
}
