/*
 * Implements the Enhance recipe, which raises the enhance level of the gear item at index 0 by
 * one. Its token and catalyst costs grow linearly with the current level. IsCompatible rejects
 * unique items and items already at the maximum level, which it reads from the shared
 * ProcGenSoSingleton asset. PreviewResult only builds the enhanced item, while Cook also writes
 * that item's affix lists back into the input and raises the input's level.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class AlterationRecipeEnhance : IAlterationRecipe
{
    public string GetRecipeId()
    {
        return "Enhance";
    }

    public string GetIngredientsIconId()
    {
        return "Enhance";
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated() { return false; }

    public (string name, string description) GetRecipeNameAndDescription()
    {
        return (Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_Enhance"),
            Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_EnhanceDescription"));
    }

    /// <summary>
    /// The cost is 2000 per level after the increment: level 0 costs 2000 and level 2 costs 6000.
    /// </summary>
    public int GetTokenCost(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return 2000;
        }

        return 2000 * (gearItem[0].StoredData.EnhanceLevel + 1);
    }

    public Dictionary<string, int> GetRequiredConsumables(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return new Dictionary<string, int> { { "Silent catalyst", 1 } };
        }

        // The catalyst count equals the target level, so enhancing from level 2 needs 3.
        return new Dictionary<string, int> { { "Silent catalyst", gearItem[0].StoredData.EnhanceLevel + 1 } };
    }

    public bool IsCompatible(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return false;
        }

        if (gearItem[0].StoredData.EnhanceLevel >= Singleton<ProcGenSoSingleton>.Instance.progGenSo.maximumItemEnhanceLvl)
        {
            return false;
        }

        if (gearItem[0].IsUnique())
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

        GenericItem clone = procGenSo.GenerateEnhancedGear(gearItem[0], gearItem[0].StoredData.EnhanceLevel + 1);

        return clone;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (IsCompatible(gearItem) == false)
        {
            return null;
        }

        GenericItem clone = procGenSo.GenerateEnhancedGear(gearItem[0], gearItem[0].StoredData.EnhanceLevel + 1);

        // The input item itself is changed. Both affix lists are replaced by those of the
        // generated item, then the level is raised through its Gear itemizable. The returned item
        // is built from the updated input.
        gearItem[0].StoredData.AffixData = ((GearItem)clone.GetData()).StoredData.AffixData;
        gearItem[0].StoredData.MainAffixData = ((GearItem)clone.GetData()).StoredData.MainAffixData;
        ((Gear)gearItem[0].GetItemizable()).UpdateEnhanceLevel(gearItem[0].StoredData.EnhanceLevel + 1);

        return procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);
    }
}
