/*
 * Defines a recipe that uses one Worm catalyst to give a single non-unique synapse one affix from
 * a two-entry worm list. A synapse without a worm affix gets a random one added on a clone; one
 * that already has a worm affix has it replaced by a random pick. The gate blocks the add path at
 * maximum quality and blocks replacing an engraved worm affix. PreviewResult and Cook run
 * identical code, each with its own draw.
 */
using System.Collections.Generic;
using Mitevel.Collections;

public class FusionRecipeSilenceWorm : IFusionRecipe
{
    /// <summary>
    /// Worm affix ids checked against AffixData to detect an existing worm affix, and drawn from at
    /// random for the result.
    /// </summary>
    private List<string> _wormAffixIds = new() { "WormChanceToSpawnHolyGround", "WormSkillMorePowerPer500HP" };
    public string GetRecipeId()
    {
        return "SilenceWorm";
    }

    public string GetIngredientsIconId()
    {
        return "Silence Worm";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_SilenceWorm"), LocUtility.Instance.GetLocStringText("fusionRecipe_SilenceWormDescription"));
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
            {"Worm catalyst", 1},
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
        // Once quality has reached the maximum, adding is refused; the synapse still qualifies if
        // it holds a worm affix, since that path only replaces.
        if ((int)synapses[0].GetQuality() >= (int)synapses[0].StoredData.MaximumQuality)
        {
            if (synapses[0].StoredData.AffixData is null || (
                synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _wormAffixIds.Contains(x.affixId)) is null
                ))
            {
                return false;
            }
        }
        // The first worm affix found decides the engraving check; if it is engraved, the replace
        // path is not allowed.
        if (synapses[0].StoredData.AffixData is not null)
        {
            AffixData existingAffix = synapses[0].StoredData.AffixData.Find(x => _wormAffixIds.Contains(x.affixId));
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
        // The add branch covers both a null AffixData and a list with no worm id; the replace
        // branch swaps the first worm id for a random pick from both ids, which can be unchanged.
        if (synapses[0].StoredData.AffixData is null || (
            synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _wormAffixIds.Contains(x.affixId)) is null
            ))
        {
            return procGenSo.CloneSynapseAndAddAffix(synapses[0], _wormAffixIds.GetRandom());
        }
        else
        {
            return procGenSo.CloneSynapseAndReplaceAffix(synapses[0], synapses[0].StoredData.AffixData.Find(x => _wormAffixIds.Contains(x.affixId)).affixId, _wormAffixIds.GetRandom());
        }
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        // Cook makes the same choice as PreviewResult, but its draw is independent, so the two
        // calls can end with different worm affixes.
        if (synapses[0].StoredData.AffixData is null || (
            synapses[0].StoredData.AffixData is not null && synapses[0].StoredData.AffixData.Find(x => _wormAffixIds.Contains(x.affixId)) is null
            ))
        {
            return procGenSo.CloneSynapseAndAddAffix(synapses[0], _wormAffixIds.GetRandom());
        }
        else
        {
            return procGenSo.CloneSynapseAndReplaceAffix(synapses[0], synapses[0].StoredData.AffixData.Find(x => _wormAffixIds.Contains(x.affixId)).affixId, _wormAffixIds.GetRandom());
        }
    }
}
