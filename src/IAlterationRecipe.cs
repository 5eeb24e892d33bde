/*
 * Contract for a recipe that takes a list of GearItem and yields a GenericItem: it reports token
 * cost, required consumables and compatibility for the given gear, and offers PreviewResult
 * separately from Cook.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public interface IAlterationRecipe
{
    string GetRecipeId();
    (string name, string description) GetRecipeNameAndDescription();
    int GetTokenCost(List<GearItem> gear);
    string GetIngredientsIconId();
    Dictionary<string, int> GetRequiredConsumables(List<GearItem> gear);
    bool IsPreviewObfuscated();
    bool IsCompatible(List<GearItem> gear);
    bool CanRewardCanBeRerolled();
    GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gear);
    GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<GearItem> gear);

}
