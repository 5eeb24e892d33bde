/*
 * Implements the Sanctify recipe, which copies the affixes of a donor gear item at index 1 onto a
 * unique item at index 0 as sanctified affixes. Any sanctified affixes the unique item already had
 * are replaced. The public IsCompatible only checks that the first item is unique. PreviewResult
 * and Cook use the private full check, which also requires a non-unique donor of the same type
 * with affix data and a quality value of at least 1. Costs depend on the donor's quality.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class AlterationRecipeSanctify : IAlterationRecipe
{
    public string GetRecipeId()
    {
        return "Sanctify";
    }

    public string GetIngredientsIconId()
    {
        return "Sanctify";
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated() { return false; }

    public (string name, string description) GetRecipeNameAndDescription()
    {
        return (Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_Sanctify"),
            Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_SanctifyDescription"));
    }

    /// <summary>
    /// The cost is the base 6250 when the donor is missing or has a quality value of 1 or less.
    /// Otherwise it is 6250 times 2 raised to that value, so a value of 2 gives 25000 and a value
    /// of 3 gives 50000.
    /// </summary>
    public int GetTokenCost(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null || gearItem.Count <= 1 || gearItem[1] == null || (int)gearItem[1].GetQuality() <= 1)
        {
            return 6250;
        }

        return 6250 * (int)Mathf.Pow(2, (int)gearItem[1].GetQuality());
    }

    /// <summary>
    /// The catalyst is chosen from the donor. A missing or low-quality donor is checked first and
    /// maps to the Still catalyst. RARE and EPIC each map to their own catalyst, and any other
    /// quality maps to the Voiceless catalyst.
    /// </summary>
    public Dictionary<string, int> GetRequiredConsumables(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null || gearItem.Count <= 1 || gearItem[1] == null || (int)gearItem[1].GetQuality() <= 1)
        {
            return new Dictionary<string, int> { { "Still catalyst", 1 } };
        }

        if (gearItem[1].GetQuality() == Quality.RARE)
        {
            return new Dictionary<string, int> { { "Silent catalyst", 1 } };
        }
        else if (gearItem[1].GetQuality() == Quality.EPIC)
        {
            return new Dictionary<string, int> { { "Whispering catalyst", 1 } };
        }

        return new Dictionary<string, int> { { "Voiceless catalyst", 1 } };
    }

    public bool IsCompatible(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return false;
        }

        if (gearItem[0].IsUnique() == false)
        {
            return false;
        }

        return true;
    }

    private bool IsCompatibleWithFullCheck(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return false;
        }

        if (gearItem[0].IsUnique() == false)
        {
            return false;
        }

        if (gearItem.Count <= 1 || gearItem[1] == null)
        {
            return false;
        }

        if (gearItem[1].IsUnique())
        {
            return false;
        }

        if (gearItem[1].StoredData.AffixData.NullOrEmpty())
        {
            return false;
        }

        if ((int)gearItem[1].GetQuality() < 1)
        {
            return false;
        }

        if (gearItem[0].StoredData.Type != gearItem[1].StoredData.Type)
        {
            return false;
        }

        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (IsCompatibleWithFullCheck(gearItem) == false)
        {
            return null;
        }

        // PreviewResult applies the change to the item that CloneGearItemIntoGenericItem returns,
        // not to the first input item.
        GenericItem clone = procGenSo.CloneGearItemIntoGenericItem(gearItem[0]);

        ((GearItem)clone.GetData()).StoredData.AffixData.RemoveAll(x => x.sanctified == true);

        // Earlier sanctified affixes are removed first, so repeating the recipe replaces them
        // instead of stacking them. Example: affixes X and sanctified Y, with donor affixes P and
        // Q, give X, P, Q, where P and Q are sanctified.
        foreach (var affixData in gearItem[1].StoredData.AffixData)
        {
            // The flag is set on the object that Clone returns, not on the element in the donor's
            // own list.
            AffixData newAffixData = affixData.Clone();
            newAffixData.sanctified = true;
            ((GearItem)clone.GetData()).StoredData.AffixData.Add(newAffixData);
        }

        return clone;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (IsCompatibleWithFullCheck(gearItem) == false)
        {
            return null;
        }

        // The same steps as PreviewResult, but applied to the first item's own affix list, so the
        // input item is changed before it is transformed.
        gearItem[0].StoredData.AffixData.RemoveAll(x => x.sanctified == true);

        foreach (var affixData in gearItem[1].StoredData.AffixData)
        {
            AffixData newAffixData = affixData.Clone();
            newAffixData.sanctified = true;
            gearItem[0].StoredData.AffixData.Add(newAffixData);
        }

        return procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);
    }
}
