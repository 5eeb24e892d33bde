using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class FusionRecipeTransmute : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Transmute";
    }

    public string GetIngredientsIconId()
    {
        return "Transmute";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (Singleton<LocUtility>.Instance.GetLocStringText("fusionRecipe_Transmute"), Singleton<LocUtility>.Instance.GetLocStringText("fusionRecipe_TransmuteDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        var consumables = new Dictionary<string, int>();
        consumables.Add("Still catalyst", 1);
        return consumables;
    }

    public int GetShardCost(List<SynapseItem> synapses)
    {
        // A null or empty selection falls back to the base of 20 shards. This happens when the
        // recipe item first shows its costs.
        if (synapses.NullOrEmpty())
            return 20;

        // Integer division halves the tier before the power, so the cost doubles every two tiers:
        // a tier value of 3 gives 20 * 2^1 = 40, and a value of 4 gives 20 * 2^2 = 80.
        return 20 * (int)Mathf.Pow(2, ((int)synapses[0].StoredData.Tier / 2));
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 3)
            return false;

        // Rejects the selection once the first synapse's current quality has reached its stored
        // maximum.
        if (synapses[0].StoredData.MaximumQuality <= synapses[0].GetQuality())
            return false;

        if (synapses[0].StoredData.Quality == Quality.LEGENDARY)
            return false;

        foreach (var synapse in synapses)
        {
            if (synapse.StoredData.IsUnique)
                return false;
        }

        return synapses[0].StoredData.Quality == synapses[1].StoredData.Quality &&
               synapses[1].StoredData.Quality == synapses[2].StoredData.Quality &&
               synapses[0].GetDataId() == synapses[1].GetDataId() &&
               synapses[1].GetDataId() == synapses[2].GetDataId();
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;

        return procGenSo.CloneSynapseAndAddAffix(synapses[0], "", true);
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;

        return procGenSo.CloneSynapseAndAddAffix(synapses[0], "", true);
    }
}
