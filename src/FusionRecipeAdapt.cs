/*
 * Fusion recipe that takes one non-unique synapse carrying a DamageType affix and returns a copy
 * with that affix switched to a different value. IsCompatible gates both PreviewResult and Cook,
 * and each of them works on a clone made by the procedural generation object rather than on the
 * input. The preview writes 4 into the affix in place of the outcome, while Cook picks the new
 * value at random and also pushes it into the effect's Dmg type modifier.
 */
using System;
using System.Collections.Generic;
using Mitevel.Collections;
using Mitevel.Patterns;
using Random = UnityEngine.Random;
public class FusionRecipeAdapt: IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Adapt";
    }

    public string GetIngredientsIconId()
    {
        return "Adapt";
    }

    public bool CanRewardCanBeRerolled()
    {
        return true;
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Adapt"), LocUtility.Instance.GetLocStringText("fusionRecipe_AdaptDescription"));
    }
    
    public bool IsPreviewObfuscated()
    {
        return true;
    }

    /// <summary>
    /// No consumables are named for this recipe, and callers get null rather than an empty
    /// dictionary.
    /// </summary>
    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {


        return null;
    }

    /// <summary>
    /// The cost doubles with each quality step: a quality that casts to 2 costs 5 * 2^2 = 20
    /// shards, and a null or empty list costs the base 5.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
            return 5;
        return 5 * UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Pow(2, (int)synapses[0].GetQuality()));
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 1)
            return false;


        if (synapses[0].StoredData.IsUnique)
            return false;

        if (synapses[0].StoredData.AffixData.NullOrEmpty())
            return false;
        var affix = synapses[0].StoredData?.AffixData?.Find((x) => x.affixId == "DamageType") ?? null;
        if(affix == null)
            return false;


        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        // Any input that IsCompatible rejects gives null.
        if (!IsCompatible(synapses))
            return null;

        var itemResult = procGenSo.CloneSynapseItemIntoGenericItem(synapses[0]);

        

        var affix = ((SynapseItem)itemResult.GetData()).StoredData?.AffixData?.Find((x) => x.affixId == "DamageType") ?? null;
        if (affix != null)
            ((SynapseItem)itemResult.GetData()).StoredData.AffixData.Find((x) => x.affixId == "DamageType").affixModifiers[0].chosenValue = 4;
       

        return itemResult;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;


        var itemResult = procGenSo.CloneSynapseItemIntoGenericItem(synapses[0]);


        var affix = ((SynapseItem)itemResult.GetData()).StoredData?.AffixData?.Find((x) => x.affixId == "DamageType") ?? null;
        if(affix != null) 
        {
            // Removing the current value leaves only the other choices. With 1 stored, the list
            // becomes {0, 2}, and Random.Range(0, 2) picks index 0 or 1. A stored value outside
            // 0..2 removes nothing, so all three values stay possible.
            List<int> list = new List<int> {0, 1, 2 };
            list.Remove(synapses[0].StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue);
            int damageValueFinal = list[Random.Range(0,list.Count)];
            ((SynapseItem)itemResult.GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = damageValueFinal;
            ((SynapseItem)itemResult.GetData()).StoredData.Effect.GetOnApplicationModifiers("Dmg type")[0].SetValue(damageValueFinal);
        }
            

        return itemResult;
    }
}
