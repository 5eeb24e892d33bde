/*
 * Mirrors IAlterationRecipe for SynapseItem lists: cost comes in shards through GetShardCost,
 * compatibility and consumables depend on the given synapses, and PreviewResult stands apart from
 * Cook, both taking a ProceduralGenerationScriptableObject.
 */
using System.Collections.Generic;
using static SynapseItem;
using UnityEngine;
using UnityEngine.AddressableAssets;

public interface IFusionRecipe
{
    string GetRecipeId();
    (string name, string description) GetRecipeNameAndDescription();
    int GetShardCost(List<SynapseItem> synapses);
    string GetIngredientsIconId();
    Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses);
    bool IsCompatible(List<SynapseItem> synapses);
    bool IsPreviewObfuscated();
    bool CanRewardCanBeRerolled();
    GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses);
    GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses);

}
