/*
 * Defines a recipe that, for one Raven catalyst, gives a single non-unique synapse one affix from
 * a fixed raven list. It either adds that affix or swaps out the raven affix the synapse already
 * has. The gate and both result methods test the same condition, whether AffixData holds any id
 * from the list, to choose between the generator's add and replace calls. PreviewResult and Cook
 * run the same code with separate random draws.
 */
using System.Collections.Generic;
using Mitevel.Collections;

public class FusionRecipeSilenceRaven : IFusionRecipe
{
    /// <summary>
    /// Candidate affix ids; a synapse counts as having a raven affix when any entry in its
    /// AffixData has one of these ids.
    /// </summary>
    private List<string> _ravenAffixIds = new() { "RavenMorePowerPerAlertOrUnyieldingTurnLeft", "RavenMorePowerPerTileMovedTo" };

    public string GetRecipeId()
    {
        return "SilenceRaven";
    }

    public string GetIngredientsIconId()
    {
        return "Silence Raven";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_SilenceRaven"), LocUtility.Instance.GetLocStringText("fusionRecipe_SilenceRavenDescription"));
    }
    public bool IsPreviewObfuscated()
    {
        return true;
    }
    public bool CanRewardCanBeRerolled()
    {
        return true;
    }
    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return new Dictionary<string, int>
        {
            {"Raven catalyst", 1},
        };
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 1)
        {
            return false;
        }
        if (synapses[0].IsUnique())
        {
            return false;
        }
        // At or above maximum quality the add path is refused, so such a synapse passes only if it
        // already carries a raven affix to replace.
        if ((int)synapses[0].GetQuality() >= (int)synapses[0].StoredData.MaximumQuality)
        {
            if (synapses[0].StoredData.AffixData is null || (
                synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _ravenAffixIds.Contains(x.affixId)) is null
                ))
            {
                return false;
            }
        }
        // An engraved raven affix blocks the recipe, because the replace path would otherwise swap
        // it out; only the first matching affix is checked.
        if (synapses[0].StoredData.AffixData is not null)
        {
            AffixData existingAffix = synapses[0].StoredData.AffixData.Find(x => _ravenAffixIds.Contains(x.affixId));
            if (existingAffix is not null && existingAffix.engraved)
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
        // With no AffixData or no raven affix, a random raven id is added to a clone; otherwise
        // the first raven affix found is replaced by a draw from the whole list, which can return
        // the same id.
        if (synapses[0].StoredData.AffixData is null || (
            synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _ravenAffixIds.Contains(x.affixId)) is null
            ))
        {
            return procGenSo.CloneSynapseAndAddAffix(synapses[0], _ravenAffixIds.GetRandom());
        }
        else
        {
            return procGenSo.CloneSynapseAndReplaceAffix(synapses[0], synapses[0].StoredData.AffixData.Find(x => _ravenAffixIds.Contains(x.affixId)).affixId, _ravenAffixIds.GetRandom());
        }
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        // Same branch as PreviewResult with a fresh random draw, so the cooked affix need not
        // match the one previewed.
        if (synapses[0].StoredData.AffixData is null || (
            synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _ravenAffixIds.Contains(x.affixId)) is null
            ))
        {
            return procGenSo.CloneSynapseAndAddAffix(synapses[0], _ravenAffixIds.GetRandom());
        }
        else
        {
            return procGenSo.CloneSynapseAndReplaceAffix(synapses[0], synapses[0].StoredData.AffixData.Find(x => _ravenAffixIds.Contains(x.affixId)).affixId, _ravenAffixIds.GetRandom());
        }
    }
}
