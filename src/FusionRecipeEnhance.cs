/*
 * Defines a fusion recipe that raises one synapse's enhance level by one. IsCompatible checks the
 * level against maximumItemEnhanceLvl on the generator held by the ProcGenSoSingleton singleton.
 * PreviewResult and Cook each call GenerateEnhancedSynapse and copy the source's DamageType value
 * onto the result. Shard and catalyst costs both grow linearly with the current level, and the
 * result may be rerolled.
 */
using System.Collections.Generic;
using Mitevel.Collections;
using Mitevel.Patterns;

public class FusionRecipeEnhance : IFusionRecipe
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
        return true;
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Enhance"), LocUtility.Instance.GetLocStringText("fusionRecipe_EnhanceDescription"));
    }

    public bool IsPreviewObfuscated()
    {
        return false;
    }

    /// <summary>
    /// Cost is 50 times one more than the current enhance level: level 0 costs 50 and level 3 costs
    /// 200.
    /// </summary>
    public int GetShardCost(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
        {
            return 50;
        }
        else
        {
            return 50 * (synapses[0].StoredData.EnhanceLevel + 1);
        }
    }

    /// <summary>
    /// A single synapse needs EnhanceLevel + 1 "Silent catalyst". An empty list, or more than one
    /// synapse, is quoted at 1.
    /// </summary>
    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty() || synapses.Count > 1)
        {
            Dictionary<string, int> catalysts = new();
            catalysts.Add("Silent catalyst", 1);
            return catalysts;
        }
        else
        {
            Dictionary<string, int> catalysts = new();
            catalysts.Add("Silent catalyst", synapses[0].StoredData.EnhanceLevel + 1);
            return catalysts;
        }
    }

    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.NullOrEmpty())
        {
            return false;
        }

        // A level equal to or above the maximum is rejected. With a maximum of 5, level 4 can go
        // to 5 but level 5 cannot be enhanced.
        if (synapses.Count > 1 || (synapses[0].StoredData.EnhanceLevel >= Singleton<ProcGenSoSingleton>.Instance.progGenSo.maximumItemEnhanceLvl))
        {
            return false;
        }


        if (synapses[0].IsUnique())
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

        // Asks the generator for the same synapse one enhance level higher.
        var _enhancedSynapse = procGenSo.GenerateEnhancedSynapse(synapses[0], synapses[0].StoredData.EnhanceLevel + 1);
        AffixData? newItemDamageType = ((SynapseItem)_enhancedSynapse.GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType");
        if (newItemDamageType == null)
        {
            newItemDamageType = null;
        }
        // The source's chosen DamageType value is written both to the affix modifier and to the
        // effect's "Dmg type" on-application modifier, so the two agree.
        if (newItemDamageType != null)
        {
            var _damageType = synapses[0].StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue;
            ((SynapseItem)_enhancedSynapse.GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = _damageType;
            ((SynapseItem)_enhancedSynapse.GetData()).StoredData.Effect.GetOnApplicationModifiers("Dmg type")[0].SetValue(_damageType);
        }
        return _enhancedSynapse;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }

        // Cook builds its own enhanced synapse with a separate generator call rather than reusing
        // the preview's item.
        var _enhancedSynapse = procGenSo.GenerateEnhancedSynapse(synapses[0], synapses[0].StoredData.EnhanceLevel + 1);
        AffixData? newItemDamageType = ((SynapseItem)_enhancedSynapse.GetData()).StoredData?.AffixData?.Find(x => x.affixId == "DamageType");
        if (newItemDamageType == null)
        {
            newItemDamageType = null;
        }
        if (newItemDamageType != null)
        {
            var _damageType = synapses[0].StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue;
            ((SynapseItem)_enhancedSynapse.GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = _damageType;
            ((SynapseItem)_enhancedSynapse.GetData()).StoredData.Effect.GetOnApplicationModifiers("Dmg type")[0].SetValue(_damageType);
        }
        return _enhancedSynapse;
    }
}
