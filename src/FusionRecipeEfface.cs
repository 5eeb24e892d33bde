/*
 * Defines a fusion recipe that takes one non-unique synapse with affixes and returns a clone whose
 * affix list is reordered. IsCompatible also requires a visible engraved affix. PreviewResult and
 * Cook gate only on the looser IsCompatibleWithoutModifierCheck. The shard cost doubles with each
 * quality step, and no consumables dictionary is returned.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;

public class FusionRecipeEfface : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Efface";
    }

    public string GetIngredientsIconId()
    {
        return "Efface";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Efface"), LocUtility.Instance.GetLocStringText("fusionRecipe_EffaceDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return null;
    }

    /// <summary>
    /// Cost is 5 times two raised to the first synapse's quality cast to int. A quality that casts
    /// to 3 costs 5 * 8 = 40, and with no synapse given the base 5 is returned.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
        {
            return 5;
        }
        else
        {
            return 5 * (int)Mathf.Pow(2.0f, (int)synapses[0].GetQuality());
        }
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    /// <summary>
    /// Accepts exactly one synapse that is not unique, has a non-empty affix list, and has at least
    /// one affix that is both engraved and shown in the tooltip. The scan stops at the first such
    /// affix.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty() || synapses.Count > 1)
        {
            return false;
        }

        if (synapses[0].StoredData.IsUnique)
        {
            return false;
        }

        if (synapses[0].StoredData.AffixData.NullOrEmpty())
        {
            return false;
        }

        bool hasEngravedAffix = false;

        foreach (AffixData affix in synapses[0].StoredData.AffixData)
        {
            if (affix.engraved && affix.displaysInTooltip)
            {
                hasEngravedAffix = true;
                break;
            }
        }

        return hasEngravedAffix;
    }

    /// <summary>
    /// Same gate as IsCompatible without the engraved-affix scan, so any single non-unique synapse
    /// with affixes passes.
    /// </summary>
    public bool IsCompatibleWithoutModifierCheck(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty() || synapses.Count > 1)
        {
            return false;
        }

        if (synapses[0].StoredData.IsUnique)
        {
            return false;
        }

        if (synapses[0].StoredData.AffixData.NullOrEmpty())
        {
            return false;
        }

        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatibleWithoutModifierCheck(synapses))
        {
            return null;
        }

        // The preview is a plain clone with the affix order untouched; only Cook sorts.
        return procGenSo.CloneSynapseItemIntoGenericItem(synapses[0]);
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatibleWithoutModifierCheck(synapses))
        {
            return null;
        }

        GenericItem newItem = procGenSo.CloneSynapseItemIntoGenericItem(synapses[0]);
        SynapseItem newSynapse = (SynapseItem)newItem.GetData();
        // LINQ OrderBy is a stable sort, so the second pass groups engraved affixes (key false)
        // first while keeping the first pass's order inside each group. The first key is the id
        // length for affixes without modifiers, otherwise the first modifier's ModifierType as
        // int. For example, engraved A (type 3), plain B (type 1) and engraved C (no modifiers, id
        // length 5) become B, A, C after the first pass and A, C, B after the second.
        newSynapse.StoredData.AffixData = newSynapse.StoredData.AffixData.OrderBy(x => x.affixModifiers.NullOrEmpty() ? x.affixId.Length : (int)x.affixModifiers[0].aMod.ModifierType).OrderBy(x => !x.engraved).ToList();
        return newItem;
    }
}
