/*
 * Defines a fusion recipe that takes one non-unique synapse with affixes, charges 3 "Still
 * catalyst" plus shards, and returns a clone whose affix list is reordered with engraved affixes
 * first. IsCompatible requires a visible affix that is not engraved. The private
 * IsCompatibleWithoutModifierCheck used by PreviewResult and Cook needs only a non-empty affix
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;

public class FusionRecipeEngrave : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Engrave";
    }

    public string GetIngredientsIconId()
    {
        return "Engrave";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Engrave"), LocUtility.Instance.GetLocStringText("fusionRecipe_EngraveDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    /// <summary>
    /// A new dictionary is built on every call, and its content does not depend on the synapses
    /// passed in.
    /// </summary>
    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        Dictionary<string, int> consumables = new();
        consumables.Add("Still catalyst", 3);
        return consumables;
    }

    /// <summary>
    /// Cost is 10 times two raised to the first synapse's quality as int, so quality 1 costs 20.
    /// With no synapse given, the cost is 10.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
        {
            return 10;
        }
        else
        {
            return 10 * (int)Mathf.Pow(2.0f, (int)synapses[0].GetQuality());
        }
    }

    /// <summary>
    /// Accepts exactly one non-unique synapse whose affix list is non-empty and holds at least one
    /// tooltip-visible affix that is not engraved. The loop stops at the first match.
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

        bool hasNonEngravedAffix = false;

        foreach (AffixData affix in synapses[0].StoredData.AffixData)
        {
            if (!affix.engraved && affix.displaysInTooltip)
            {
                hasNonEngravedAffix = true;
                break;
            }
        }

        return hasNonEngravedAffix;
    }

    private bool IsCompatibleWithoutModifierCheck(List<SynapseItem> synapses)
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

        // The preview is an unsorted clone of the input.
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
        // The two OrderBy passes rely on LINQ's stable sort: the last pass puts engraved affixes
        // first, and each group keeps the order from the first key. That key is the id length when
        // there are no modifiers, else the first modifier's ModifierType.
        newSynapse.StoredData.AffixData = newSynapse.StoredData.AffixData.OrderBy(x => x.affixModifiers.NullOrEmpty() ? x.affixId.Length : (int)x.affixModifiers[0].aMod.ModifierType).OrderBy(x => !x.engraved).ToList();
        return newItem;
    }
}
