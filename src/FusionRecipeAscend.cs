/*
 * Fusion recipe that takes no synapses and three Voiceless catalyst consumables, at no shard cost,
 * and produces one newly generated synapse. PreviewResult and Cook run the same steps: they get a
 * tier difficulty from GetRandomTierDifficulty starting at Tier.T4, then ask GenerateItemRewards
 * for a single synapse constrained to the Apotheosis id, and return the first entry of the list.
 */
using System.Collections.Generic;
using Mitevel.Collections;
using Mitevel.Patterns;
public class FusionRecipeAscend : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Ascend";
    }

    public string GetIngredientsIconId()
    {
        return "Ascend";
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Ascend"), LocUtility.Instance.GetLocStringText("fusionRecipe_AscendDescription"));
    }

    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    public bool IsPreviewObfuscated()
    {
        return false;
    }

    /// <summary>
    /// A new dictionary is built on each call, so a caller can change it without affecting later
    /// calls.
    /// </summary>
    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        Dictionary<string, int> requiredPerCook = new Dictionary<string, int>();
        requiredPerCook.Add("Voiceless catalyst", 3);
        return requiredPerCook;
    }

    /// <summary>
    /// The recipe is compatible only with an empty selection; supplying any synapse makes it
    /// unavailable.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 0)
            return false;



        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;

        int tierIndex = procGenSo.GetRandomTierDifficulty(Tier.T4);

        return procGenSo.GenerateItemRewards(procGenSo.GetTier(tierIndex), tierIndex, 1, GenericItem.eItemType.synapse, -1, 0, 0f, null, null, new List<ConstrainedItemGenerationParams>
        {
            new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse,"Apotheosis",0,-1)
        })[0];

    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {

       

        if (!IsCompatible(synapses))
            return null;

        int tierIndex = procGenSo.GetRandomTierDifficulty(Tier.T4);

        return procGenSo.GenerateItemRewards(procGenSo.GetTier(tierIndex), tierIndex, 1, GenericItem.eItemType.synapse, -1, 0, 0f, null, null, new List<ConstrainedItemGenerationParams>
        {
            new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse,"Apotheosis",0,-1)
        })[0];

    }
}
