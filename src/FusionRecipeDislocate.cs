/*
 * Fusion recipe that regenerates a single non-unique synapse above NORMAL quality into a new one
 * of the same tier and enhance level. It costs one Still catalyst plus shards that double with
 * each quality step. When the input has a data id, generation is constrained to that id and
 * quality; otherwise no constraint list is passed. Cook carries the input's engraved affixes over
 * to the result, each one replacing a generated affix, while PreviewResult shows the regenerated
 * item with its DamageType value forced to 4.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;
public class FusionRecipeDislocate : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Dislocate";
    }

    public string GetIngredientsIconId()
    {
        return "Dislocate";
    }

    public bool CanRewardCanBeRerolled()
    {
        return true;
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Dislocate"), LocUtility.Instance.GetLocStringText("fusionRecipe_DislocateDescription"));
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        Dictionary<string, int> requiredPerCook = new Dictionary<string, int>();
        requiredPerCook.Add("Still catalyst", 1);
        return requiredPerCook;
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    /// <summary>
    /// For example, a quality that casts to 1 gives 10 * 2^1 = 20 shards, and with no synapse the
    /// base 10 is charged.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
            return 10;
        return 10 * UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Pow(2, (int)synapses[0].GetQuality()));
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
            return false;


        // NORMAL quality cannot be regenerated.
        if (synapses.Count != 1 || synapses[0].GetQuality() == Quality.NORMAL)
            return false;

        // Because the count is already fixed at one, this loop checks only that single synapse.
        foreach (var synapse in synapses)
        {
            if (synapse.StoredData.IsUnique)
                return false;
        }

        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;

        int outputTierDifficulty = procGenSo.GetRandomTierDifficulty(synapses[0].StoredData.Tier);
        var result = procGenSo.GenerateItemRewards(synapses[0].StoredData.Tier, outputTierDifficulty, 1, GenericItem.eItemType.synapse, -1, synapses[0].StoredData.EnhanceLevel, 0f, null, null, !string.IsNullOrEmpty(synapses[0].GetDataId()) ? new List<ConstrainedItemGenerationParams>() {new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, synapses[0].GetDataId(), (int)synapses[0].GetQuality(), synapses[0].StoredData.EnhanceLevel) } : null);
        var affix = ((SynapseItem)result[0].GetData()).StoredData?.AffixData?.Find((x) => x.affixId == "DamageType") ?? null;
        // The preview writes 4 into the first DamageType modifier instead of showing the rolled
        // value.
        if(affix != null)
            ((SynapseItem)result[0].GetData()).StoredData.AffixData.Find((x) => x.affixId == "DamageType").affixModifiers[0].chosenValue = 4;


        return result[0];
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
            return null;

        //Applies previous engraved modifiers 
        List<AffixData> engravedModifiers = new List<AffixData>();
        // Engraved affixes are gathered from the input before generation, because the result comes
        // from a fresh generation.
        foreach (var synapseAffix in synapses[0].StoredData.AffixData)
        {
            if(synapseAffix.engraved) 
                engravedModifiers.Add(synapseAffix);
        }
        
        
        int outputTierDifficulty = procGenSo.GetRandomTierDifficulty(synapses[0].StoredData.Tier);
        // The generation arguments match those in PreviewResult; the two methods differ in what is
        // done to the result afterwards.
        var result = procGenSo.GenerateItemRewards(synapses[0].StoredData.Tier, outputTierDifficulty, 1, GenericItem.eItemType.synapse, -1, synapses[0].StoredData.EnhanceLevel, 0f, null, null,!string.IsNullOrEmpty(synapses[0].GetDataId()) ? new List<ConstrainedItemGenerationParams>() {new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, synapses[0].GetDataId(), (int)synapses[0].GetQuality(), synapses[0].StoredData.EnhanceLevel) } : null);
        if (engravedModifiers.Count > 0)
        {
            SynapseItem generated = (SynapseItem)result[0].GetData();

            // Each engraved affix frees one displayed slot. For example, with engraved A and B
            // over generated X, A, Y: A is removed, then X is removed as the first displayed
            // affix, and appending gives Y, A, B. If no displayed affix remains, Find returns null
            // and List.Remove(null) just returns false.
            for (int i = 0; i < engravedModifiers.Count; i++)
            {
                //We look for the same affix as given before cooking;
                AffixData foundAffix = generated.StoredData.AffixData.Find((x) => x.displaysInTooltip && x.affixId == engravedModifiers[i].affixId);
                
                //If the item has the same affix, we remove it
                if (foundAffix != null)
                    generated.StoredData.AffixData.Remove(foundAffix);
                //If the item doesn't have the same affix, we remove the first displayed one
                else 
                    generated.StoredData.AffixData.Remove(generated.StoredData.AffixData.Find((x) => x.displaysInTooltip));
                
            }
            //We add the previous modifier
            foreach (var affix in engravedModifiers)
            {
                generated.StoredData.AffixData.Add(affix);
            }
        }

        return result[0];
    }
}
