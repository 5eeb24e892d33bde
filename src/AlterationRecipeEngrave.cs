/*
 * Implements the Engrave recipe for the gear item at index 0 of the list. It reports its ids,
 * localized texts, a fixed catalyst cost and a token cost that scales with quality, and it decides
 * whether an item is eligible. PreviewResult and Cook both use IsCompatibleWithoutModifierCheck,
 * so they accept any non-unique item that has affix data. IsCompatible also requires a visible
 * affix that is not yet engraved. Cook returns the transformed item with its affix list reordered
 * so that engraved affixes come first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class AlterationRecipeEngrave : IAlterationRecipe
{
    public string GetRecipeId()
    {
        return "Engrave";
    }

    public string GetIngredientsIconId()
    {
        return "Engrave";
    }

    public (string name, string description) GetRecipeNameAndDescription()
    {
        return (Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_Engrave"),
            Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_EngraveDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated() { return true; }

    public Dictionary<string, int> GetRequiredConsumables(List<GearItem> gearItem)
    {
        return new Dictionary<string, int> { { "Still catalyst", 3 } };
    }

    /// <summary>
    /// Cost doubles with each quality step: 1250 times 2 raised to the quality's integer value, so
    /// a value of 2 gives 5000. With no usable item the cost falls back to the base 1250.
    /// </summary>
    public int GetTokenCost(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return 1250;
        }

        return 1250 * (int)Mathf.Pow(2, (int)gearItem[0].GetQuality());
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

        // Set only by an affix that is both shown in the tooltip and not engraved, so an item
        // whose visible affixes are all engraved is rejected.
        bool hasAnyAffixes = false;

        foreach (var affix in gearItem[0].StoredData.AffixData)
        {
            if (affix.engraved == false && affix.displaysInTooltip == true)
            {
                hasAnyAffixes = true;
            }
        }

        if (hasAnyAffixes == false)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The same checks as IsCompatible, without the scan for a visible, non-engraved affix.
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

        if (IsCompatibleWithoutModifierCheck(gearItem) == false)
        {
            return null;
        }

        GenericItem clone = procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);

        return clone;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (IsCompatibleWithoutModifierCheck(gearItem) == false)
        {
            return null;
        }

        GenericItem clone = procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);
        
        GearItem cloneData = (GearItem)clone.GetData();
        
        // Two stable sorts. The first orders affixes by the first modifier's type value, or by
        // affix id length when an affix has no modifiers. The second has a key of false for
        // engraved affixes, so it moves them ahead while keeping the first order inside each
        // group. Example: non-engraved type 1 followed by engraved type 3 becomes engraved 3, then
        // 1.
        cloneData.StoredData.AffixData = cloneData.StoredData.AffixData.OrderBy(x => x.affixModifiers.NullOrEmpty() == false ? (int)x.affixModifiers[0].aMod.ModifierType : x.affixId.Length).OrderBy(x => x.engraved == false).ToList();
        
        return clone;
    }
}
