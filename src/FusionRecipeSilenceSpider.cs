/*
 * Defines a recipe that spends one Spider catalyst to put a spider affix, drawn from a fixed list
 * of seven ids, on one non-unique synapse. If the synapse already has a spider affix that affix is
 * replaced through the generator; if not, a new one is added to a clone. The gate blocks adding at
 * maximum quality and blocks replacing an engraved affix. PreviewResult and Cook share the same
 * branching, but each makes its own random pick.
 */
using System.Collections.Generic;
using Mitevel.Collections;

public class FusionRecipeSilenceSpider : IFusionRecipe
{
    /// <summary>
    /// Pool of spider affix ids used both to detect an existing spider affix and as the source of
    /// the random draw.
    /// </summary>
    private List<string> _spiderAffixIds = new()
    {
        "SpiderMorePowerOnBleed",
        "SpiderMorePowerOnFracture",
        "SpiderMorePowerOnHyperEmpathy",
        "SpiderMorePowerOnOppress",
        "SpiderMorePowerOnToxic",
        "SpiderMorePowerOnPoison",
        "SpiderTickOnApplicationDmgMult"
    };
    public string GetRecipeId()
    {
        return "SilenceSpider";
    }

    public string GetIngredientsIconId()
    {
        return "Silence Spider";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_SilenceSpider"), LocUtility.Instance.GetLocStringText("fusionRecipe_SilenceSpiderDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return true;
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
        return new Dictionary<string, int>
        {
            {"Spider catalyst", 1},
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
        // A synapse at or past its maximum quality cannot take an added affix, so it is accepted
        // only when a spider affix is already present and the call will be a replacement.
        if ((int)synapses[0].GetQuality() >= (int)synapses[0].StoredData.MaximumQuality)
        {
            if (synapses[0].StoredData.AffixData is null || (
                synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _spiderAffixIds.Contains(x.affixId)) is null
                ))
            {
                return false;
            }
        }

        // If the first spider affix found is engraved the recipe is refused, which keeps engraved
        // affixes from being replaced.
        if (synapses[0].StoredData.AffixData is not null)
        {
            AffixData existingAffix = synapses[0].StoredData.AffixData.Find(x => _spiderAffixIds.Contains(x.affixId));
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
        // Add when AffixData is null or has no spider id; otherwise pass the existing spider id to
        // the replace call along with a random id from the full pool, which may match the current
        // one.
        if (synapses[0].StoredData.AffixData is null || (
            synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _spiderAffixIds.Contains(x.affixId)) is null
            ))
        {
            return procGenSo.CloneSynapseAndAddAffix(synapses[0], _spiderAffixIds.GetRandom());
        }
        else
        {
            return procGenSo.CloneSynapseAndReplaceAffix(synapses[0], synapses[0].StoredData.AffixData.Find(x => _spiderAffixIds.Contains(x.affixId)).affixId, _spiderAffixIds.GetRandom());
        }
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        // Repeats PreviewResult's logic, so the cooked result is a new clone with its own random
        // affix id rather than the previewed item.
        if (synapses[0].StoredData.AffixData is null || (
            synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _spiderAffixIds.Contains(x.affixId)) is null
            ))
        {
            return procGenSo.CloneSynapseAndAddAffix(synapses[0], _spiderAffixIds.GetRandom());
        }
        else
        {
            return procGenSo.CloneSynapseAndReplaceAffix(synapses[0], synapses[0].StoredData.AffixData.Find(x => _spiderAffixIds.Contains(x.affixId)).affixId, _spiderAffixIds.GetRandom());
        }
    }
}
