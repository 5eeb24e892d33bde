/*
 * Defines a fusion recipe that, for 1 "Whispering catalyst" and no shards, returns a clone of one
 * synapse with an "AddedShadowChance" affix added. IsCompatible is the only gate for both
 * PreviewResult and Cook, and both make the same CloneSynapseAndAddAffix call.
 */
using System.Collections.Generic;

public class FusionRecipeIntoTheShadow : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "IntoTheShadow";
    }

    public string GetIngredientsIconId()
    {
        return "Into the shadow";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_IntoTheShadow"), LocUtility.Instance.GetLocStringText("fusionRecipe_IntoTheShadowDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        Dictionary<string, int> consumables = new();
        consumables.Add("Whispering catalyst", 1);
        return consumables;
    }

    /// <summary>
    /// Requires exactly one synapse that is not LEGENDARY, is below its own MaximumQuality, lacks
    /// an affix with id AddedShadowChance, and is not unique. A null affix list counts as lacking
    /// that affix.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 1)
        {
            return false;
        }

        if (synapses[0].GetQuality() == Quality.LEGENDARY)
        {
            return false;
        }

        if (synapses[0].StoredData.MaximumQuality <= synapses[0].GetQuality())
        {
            return false;
        }

        if (synapses[0].StoredData.AffixData != null)
        {
            if (synapses[0].StoredData.AffixData.Find(x => x.affixId == "AddedShadowChance") != null)
            {
                return false;
            }
        }

        if (synapses[0].IsUnique())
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

        // The true flag is passed straight through to CloneSynapseAndAddAffix. Preview and Cook
        // each build their own clone.
        return procGenSo.CloneSynapseAndAddAffix(synapses[0], "AddedShadowChance", true);
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }

        return procGenSo.CloneSynapseAndAddAffix(synapses[0], "AddedShadowChance", true);
    }
}
