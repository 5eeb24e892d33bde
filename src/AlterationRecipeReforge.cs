/*
 * Implements the Reforge recipe, which regenerates the gear item at index 0 from its tier at a
 * newly drawn difficulty. It keeps the item's enhance level and carries engraved affixes over.
 * Normal-quality and unique items are rejected. PreviewResult only returns a freshly generated
 * item. Cook generates again, overwrites the input's affix lists with the new ones, then swaps the
 * engraved affixes back in before transforming the input.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class AlterationRecipeReforge : IAlterationRecipe
{
    public string GetRecipeId()
    {
        return "Reforge";
    }

    public string GetIngredientsIconId()
    {
        return "Reforge";
    }

    public bool CanRewardCanBeRerolled()
    {
        return true;
    }

    public bool IsPreviewObfuscated() { return true; }

    public (string name, string description) GetRecipeNameAndDescription()
    {
        return (Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_Reforge"),
            Singleton<LocUtility>.Instance.GetLocStringText("alterationRecipe_ReforgeDescription"));
    }

    public Dictionary<string, int> GetRequiredConsumables(List<GearItem> gearItem)
    {
        return new Dictionary<string, int> { { "Still catalyst", 1 } };
    }

    public int GetTokenCost(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return 625;
        }

        // Half the Refine scale: 625 times 2 raised to the quality value, so a value of 2 gives
        // 2500.
        return 625 * (int)Mathf.Pow(2, (int)gearItem[0].GetQuality());
    }

    public bool IsCompatible(List<GearItem> gearItem)
    {
        if (gearItem.NullOrEmpty() || gearItem[0] == null)
        {
            return false;
        }

        if (gearItem[0].GetQuality() == Quality.NORMAL || gearItem[0].IsUnique())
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

        int newDifficulty = procGenSo.GetRandomTierDifficulty(gearItem[0].StoredData.Tier);

        // Requests one gear reward at the item's tier and enhance level and takes element 0. When
        // the item has a data id, a single-entry list built from that id, its quality and its
        // enhance level is passed as the last argument; otherwise null is passed.
        GenericItem clone = procGenSo.GenerateItemRewards(gearItem[0].StoredData.Tier, newDifficulty, 1
          , GenericItem.eItemType.gear, -1, gearItem[0].StoredData.EnhanceLevel, 0, null, null
          , !string.IsNullOrEmpty(gearItem[0].GetDataId()) ? new() { new(GenericItem.eItemType.gear, gearItem[0].GetDataId(), (int)gearItem[0].GetQuality(), gearItem[0].StoredData.EnhanceLevel) } : null)[0];

        return clone;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gearItem)
    {
        if (IsCompatible(gearItem) == false)
        {
            return null;
        }

        // Engraved affixes are collected before the reroll, because the assignment below replaces
        // the list that holds them.
        List<AffixData> engravedModifiers = new();

        foreach (var affixData in gearItem[0].StoredData.AffixData)
        {
            if (affixData.engraved)
            {
                engravedModifiers.Add(affixData);
            }
        }

        int newDifficulty = procGenSo.GetRandomTierDifficulty(gearItem[0].StoredData.Tier);

        GenericItem clone = procGenSo.GenerateItemRewards(gearItem[0].StoredData.Tier, newDifficulty, 1
          , GenericItem.eItemType.gear, -1, gearItem[0].StoredData.EnhanceLevel, 0, null, null
          , !string.IsNullOrEmpty(gearItem[0].GetDataId()) ? new() { new(GenericItem.eItemType.gear, gearItem[0].GetDataId(), (int)gearItem[0].GetQuality(), gearItem[0].StoredData.EnhanceLevel) } : null)[0];

        gearItem[0].StoredData.AffixData = ((GearItem)clone.GetData()).StoredData.AffixData;
        gearItem[0].StoredData.MainAffixData = ((GearItem)clone.GetData()).StoredData.MainAffixData;

        if (engravedModifiers.Count > 0)
        {
            for (int i = 0; i < engravedModifiers.Count; i++)
            {
                // Each engraved affix displaces one visible affix in the new roll: one with the
                // same id if present, otherwise the first visible one. The affix count therefore
                // stays the same whenever a visible affix exists. Example: engraved A with a new
                // roll of A, B, C gives B, C, A; a new roll of B, C, D gives C, D, A.
                var nonEngravedAffix = gearItem[0].StoredData.AffixData.Find(x => x.displaysInTooltip == true && x.affixId == engravedModifiers[i].affixId);

                if (nonEngravedAffix != null)
                {
                    gearItem[0].StoredData.AffixData.Remove(nonEngravedAffix);
                }
                else
                {
                    // If no visible affix remains, Find returns null and this call removes nothing
                    // unless the list holds a null entry.
                    gearItem[0].StoredData.AffixData.Remove(gearItem[0].StoredData.AffixData.Find(x => x.displaysInTooltip == true));
                }               
            }

            // Engraved affixes are appended only after all removals, so the Find lookups above see
            // only the new roll.
            foreach (var engravedAffix in engravedModifiers)
            {
                gearItem[0].StoredData.AffixData.Add(engravedAffix);
            }
        }

        return procGenSo.TransformGearItemIntoGenericItem(gearItem[0]);
    }
}
