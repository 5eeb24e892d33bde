/*
 * Implements the Refine recipe, which rerolls the affixes of a non-unique gear item at index 0. It
 * costs one catalyst and a token cost of 1250, doubled per quality value. PreviewResult returns
 * the rerolled item without touching the input. Cook rerolls again and copies the new affix and
 * main affix lists into the input before transforming it, so the committed result comes from its
 * own reroll, not from the preview.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class AlterationRecipeRefine : IAlterationRecipe
{
    public string GetRecipeId()
    {
        return "Refine";
    }

    public string GetIngredientsIconId()
    {
        return "Refine";
    }

    public (string name, string description) GetRecipeNameAndDescription()
    {
        return (Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_Refine"),
            Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_RefineDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return true;
    }

    public bool IsPreviewObfuscated() { return true; }

    public Dictionary<string, int> GetRequiredConsumables(List<GearItem> gearItem)
    {
        return new Dictionary<string, int> { { "Still catalyst", 1 } };
    }

    public int GetTokenCost(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return 1250;
        }

        // Example: a quality value of 3 gives 1250 × 8 = 10000.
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

        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (IsCompatible(gearItem) == false)
        {
            return null;
        }

        GenericItem clone = procGenSo.RerollGearAffixes(gearItem[0], true, true);

        return clone;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (IsCompatible(gearItem) == false)
        {
            return null;
        }

        GenericItem clone = procGenSo.RerollGearAffixes(gearItem[0], true, true);

        // The main affix data is copied along with the regular affixes, so both come from the same
        // reroll.
        gearItem[0].StoredData.AffixData = ((GearItem)clone.GetData()).StoredData.AffixData;
        gearItem[0].StoredData.MainAffixData = ((GearItem)clone.GetData()).StoredData.MainAffixData;

        return procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);
    }
}
