/*
 * Defines a fusion recipe that takes one non-unique synapse that has affixes and rerolls those
 * affixes through the procedural generator. It costs one Still catalyst plus a shard price that
 * doubles with each quality step. PreviewResult and Cook use the same gate and the same reroll,
 * then copy the input's damage-type affix value onto the result. Only Cook also writes that value
 * into the effect's "Dmg type" on-application modifier. Each call rerolls on its own, so the
 * preview and the cooked item come from separate rerolls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class FusionRecipeQuantumShift : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "QuantumShift";
    }

    public string GetIngredientsIconId()
    {
        return "Quantum shift";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_QuantumShift"), LocUtility.Instance.GetLocStringText("fusionRecipe_QuantumShiftDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return true;
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return new Dictionary<string, int>
        {
            {"Still catalyst", 1},
        };
    }

    /// <summary>
    /// Shard cost is 10 times 2 raised to the first synapse's quality cast to int, so quality 2
    /// gives 10 * 4 = 40; a null or empty list returns the base 10 instead of indexing into it.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
        {
            return 10;
        }
        var baseTierShardCost = 10;
        return baseTierShardCost * (int)Mathf.Pow(2, (int)synapses[0].GetQuality());
    }

    /// <summary>
    /// Passes only a single synapse that is not unique and whose AffixData is neither null nor
    /// empty, so there are affixes for the generator to reroll.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 1)
        {
            return false;
        }

        Synapse synapseData = synapses[0].StoredData;
        if (synapseData.IsUnique)
        {
            return false;
        }
        if (synapseData.AffixData.NullOrEmpty())
        {
            return false;
        }

        return true;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        GenericItem rerolledSynapse = procGenSo.RerollSynapseAffixes(synapses[0]);
        // The damage type is restored only when the rerolled result has a DamageType affix; the
        // null-conditional chain skips this when StoredData or AffixData is null.
        if (((SynapseItem)rerolledSynapse.GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType") is not null)
        {
            List<int> dmgTypeIndexesForExtraAffix = new List<int>();
            foreach (SynapseItem synapse in synapses)
            {
                dmgTypeIndexesForExtraAffix.Add(synapse.StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue);
            }
            // The gate allows exactly one input, so this list holds one value and the random pick
            // always returns the input's own damage type, which the reroll therefore keeps.
            var rnd = dmgTypeIndexesForExtraAffix[Random.Range(0, dmgTypeIndexesForExtraAffix.Count)];
            ((SynapseItem)rerolledSynapse.GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = rnd;
        }
        return rerolledSynapse;
    }
    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }
        GenericItem rerolledSynapse = procGenSo.RerollSynapseAffixes(synapses[0]);
        if (((SynapseItem)rerolledSynapse.GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType") is not null)
        {
            List<int> dmgTypeIndexesForExtraAffix = new List<int>();
            foreach (SynapseItem synapse in synapses)
            {
                dmgTypeIndexesForExtraAffix.Add(synapse.StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue);
            }
            // Same restore as PreviewResult, but the chosen value is also set on the first "Dmg
            // type" on-application modifier of the effect, so effect and affix agree; the preview
            // leaves the effect as rerolled.
            var rnd = dmgTypeIndexesForExtraAffix[Random.Range(0, dmgTypeIndexesForExtraAffix.Count)];
            ((SynapseItem)rerolledSynapse.GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = rnd;

            ((SynapseItem)rerolledSynapse.GetData()).StoredData.Effect.GetOnApplicationModifiers("Dmg type")[0].SetValue(rnd);
        }
        return rerolledSynapse;
    }
}
