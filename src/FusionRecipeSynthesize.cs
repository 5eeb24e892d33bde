/*
 * Defines a recipe that fuses two identical non-unique synapses of the same tier into the synapse
 * named by the first one's TierFusionResultSynapse, costing shards but no consumables.
 * PreviewResult and Cook share the gate, draw a difficulty for the target's tier, and generate one
 * synapse constrained to that id at the lower of the two enhance levels. Both drop results at T5
 * or above. They differ on the damage-type affix: the preview sets a fixed value, while Cook
 * copies one input's damage type into both the affix and the effect modifier.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;

public class FusionRecipeSynthesize : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Synthesize";
    }

    public string GetIngredientsIconId()
    {
        return "Synthesize";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Synthesize"), LocUtility.Instance.GetLocStringText("fusionRecipe_SynthesizeDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return false;
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return null;
    }

    /// <summary>
    /// Cost is 10 * 2^(tier / 2), using integer division on the first synapse's tier cast to int,
    /// so a tier value of 3 gives 10 * 2 = 20; null or empty input returns the base 10.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
        {
            return 10;
        }
        var baseTierShardCost = 10;
        return baseTierShardCost * (int)Mathf.Pow(2, (int)synapses[0].StoredData.Tier / 2);
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 2)
        {
            return false;
        }

        Synapse synapseData = synapses[0].StoredData;
        // Modules at T4 or above cannot be fused further.
        if (synapseData.Tier >= Tier.T4)
        {
            return false;
        }

        // Without a fusion target id there is nothing to constrain generation to, so the pair is
        // rejected before the per-item checks.
        if (string.IsNullOrEmpty(synapseData.TierFusionResultSynapse))
        {
            return false;
        }

        foreach (SynapseItem item in synapses)
        {
            if (item.StoredData.IsUnique)
            {
                return false;
            }
        }

        // Matching tiers alone are not enough: both must also return the same data id, and
        // differing tiers fail outright.
        if (synapses[0].StoredData.Tier == synapses[1].StoredData.Tier)
        {
            return synapses[0].GetDataId() == synapses[1].GetDataId();
        }

        return false;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        // A difficulty level is drawn at random for the tier of the target synapse, and it is used
        // both to look up the reward tier and as the level passed to the generator.
        int resultRoomLvl = procGenSo.GetRandomTierDifficulty(procGenSo.GetTierOfSynapse(synapses[0].StoredData.TierFusionResultSynapse));
        // Starts at int.MaxValue so the first input always lowers it; with enhance levels 3 and 1
        // the result is generated at 1.
        int resultingEnhanceLevel = int.MaxValue;
        foreach (SynapseItem synapseItem in synapses)
        {
            if (synapseItem.StoredData.EnhanceLevel < resultingEnhanceLevel)
            {
                resultingEnhanceLevel = synapseItem.StoredData.EnhanceLevel;
            }
        }
        // The generated synapse is constrained to the target id and to the minimum enhance level
        // found above.
        List<GenericItem> item =
            procGenSo.GenerateItemRewards(procGenSo.GetTier(resultRoomLvl), resultRoomLvl, 1, 
            GenericItem.eItemType.synapse, -1, 0, 0f, null, null,
            constrainedGenerationParams: !string.IsNullOrEmpty(synapses[0].StoredData.TierFusionResultSynapse) ? new List<ConstrainedItemGenerationParams> {
                new(GenericItem.eItemType.synapse, synapses[0].StoredData.TierFusionResultSynapse, 0, resultingEnhanceLevel) } : null);
        // A result generated at T5 or above is discarded.
        if (((SynapseItem)item[0].GetData()).StoredData.Tier >= Tier.T5)
        {
            return null;
        }

        // The preview writes the fixed value 4 into the damage-type affix instead of copying an
        // input's value, and leaves the effect modifier as generated.
        if (((SynapseItem)item[0].GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType") is not null)
        {
            ((SynapseItem) item[0].GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = 4;
        }
        return item[0];
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        int resultRoomLvl = procGenSo.GetRandomTierDifficulty(procGenSo.GetTierOfSynapse(synapses[0].StoredData.TierFusionResultSynapse));
        int resultingEnhanceLevel = int.MaxValue;
        foreach (SynapseItem synapseItem in synapses)
        {
            if (synapseItem.StoredData.EnhanceLevel < resultingEnhanceLevel)
            {
                resultingEnhanceLevel = synapseItem.StoredData.EnhanceLevel;
            }
        }
        List<GenericItem> item =
            procGenSo.GenerateItemRewards(procGenSo.GetTier(resultRoomLvl), resultRoomLvl, 1,
            GenericItem.eItemType.synapse, -1, 0, 0f, null, null,
            constrainedGenerationParams: !string.IsNullOrEmpty(synapses[0].StoredData.TierFusionResultSynapse) ? new List<ConstrainedItemGenerationParams> {
                new(GenericItem.eItemType.synapse, synapses[0].StoredData.TierFusionResultSynapse, 0, resultingEnhanceLevel) } : null);
        // Cook applies the same T5 cut-off as the preview, so a pair whose target generates at T5
        // or above yields no item.
        if (((SynapseItem)item[0].GetData()).StoredData.Tier >= Tier.T5)
        {
            return null;
        }

        // Unlike the preview, the inputs are checked one by one and only those with a DamageType
        // affix contribute; with input damage types 1 and 3 the result takes one of the two at
        // random.
        if (((SynapseItem)item[0].GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType") is not null)
        {
            List<int> dmgTypeIndexesForExtraAffix = new List<int>();
            foreach (SynapseItem synapse in synapses)
            {
                if (synapse.StoredData?.AffixData?.Find(x => x.affixId == "DamageType") is not null)
                {
                    dmgTypeIndexesForExtraAffix.Add(synapse.StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue);
                }
            }
            // If neither input has a damage-type affix the generated value is kept; otherwise the
            // pick is written to the affix and to the effect's first "Dmg type" on-application
            // modifier so the two agree.
            if (dmgTypeIndexesForExtraAffix.Count > 0)
            {
                var rnd = dmgTypeIndexesForExtraAffix[Random.Range(0, dmgTypeIndexesForExtraAffix.Count)];
                ((SynapseItem)item[0].GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = rnd;

                ((SynapseItem) item[0].GetData()).StoredData.Effect.GetOnApplicationModifiers("Dmg type")[0].SetValue(rnd);
            }
        }
        return item[0];
    }
}
