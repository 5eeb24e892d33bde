/*
 * Offers an alteration that applies to one gear item, the first entry of the list passed in. The
 * item must not be unique and must carry affixes. For full compatibility it also needs at least
 * one engraved affix that shows in the tooltip. The token cost doubles with each quality step.
 * Preview and cooking both check only the looser rule, without the engraved-affix scan, and both
 * return the same conversion of the gear item into a generic item through the procedural
 * generation object.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class AlterationRecipeEfface : IAlterationRecipe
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
        return (Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_Efface"), Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_EffaceDescription"));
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
    /// Returns null rather than an empty dictionary, so callers reading required consumables must
    /// handle null.
    /// </summary>
    public Dictionary<string, int> GetRequiredConsumables(List<GearItem> gearItem)
    {
        return null;
    }


    public int GetTokenCost(List<GearItem> gearItem)
    {
        // Only the first list entry is priced, and a missing item still gets the base price of
        // 500.
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return 500;
        }
        // The quality enum is cast to its integer value and used as a power of two, so a quality
        // whose value is 3 costs 500 * 8 = 4000.
        return 500 * (int)Mathf.Pow(2, (int)gearItem[0].GetQuality());
    }

    public bool IsCompatible(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return false;
        }
        if (gearItem[0].StoredData.IsUnique)
        {
            return false;
        }
        if (gearItem[0].StoredData.AffixData.NullOrEmpty())
        {
            return false;
        }
        // The scan stops at the first affix that is both engraved and shown in the tooltip; a
        // hidden engraved affix does not count.
        bool found = false;
        foreach(AffixData data in gearItem[0].StoredData.AffixData)
        {
            if (data.engraved && data.displaysInTooltip)
            {
                found = true;
                break;
            }
        }
        return found;
    }

    /// <summary>
    /// Applies the same three checks as IsCompatible but skips the affix scan, so an item with no
    /// engraved affix still passes.
    /// </summary>
    public bool IsCompatibleWithoutModifierCheck(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return false;
        }
        if (gearItem[0].StoredData.IsUnique)
        {
            return false;
        }
        if (gearItem[0].StoredData.AffixData.NullOrEmpty())
        {
            return false;
        }
        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        // Uses the looser check, so a preview can be produced for an item that IsCompatible would
        // reject.
        if (!IsCompatibleWithoutModifierCheck(gearItem))
        {
            return null;
        }
        return procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (!IsCompatibleWithoutModifierCheck(gearItem))
        {
            return null;
        }
        return procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);
    }
}
