using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// One effect of an affix. ModifierType decides how the string fields and supportIntValues are
/// read, as the per-value comments show.
/// </summary>
public class AffixModifier
{
    public enum AffixModifierType
    {
        /// <summary>
        /// New values must be added at the end. Data that stores the enum as a number would
        /// otherwise load the wrong type.
        /// </summary>
        EffectModifierAddition, // string,string,float (targetValue,attribute,value)/string[] (targetValue,attribute[],value[])
        EffectModifierMultiplication, // string,string,float (targetValue,attribute,value)/string[] (targetValue,attribute[],value[])
        SynapseFormExtraEffectSlots, // int 
        SynapseDisciplineCostReductionForEffect, // float, string (value, effectName)
        SynapseSkillRange, // int (min,max)
        SynapseMinSkillCD, // int (min,max)
        SynapseMinSkillAwarenessOverride, // int
        SynapseSkillDisciplineMult, // float (min,max,whether to multiply/divide)
        SynapseSynapseDisciplineMult, // float (min,max)
        EffectAttributeModAdd, // string, float (attribute, value)
        EffectAttributeModMult, // string, float (attribute, value)
        SynapseEffectDuration, // int (min,max)
        SynapseFormEffectAttributeModMultPerEffect, // string,float (attribute, value)
        EffectModifierMultiplicationForFloatMults, // string,string,float (targetValue,attribute,value)
        EffectChangeOnApplicationDamageType,
        EffectAttributeWithSuffixModMult, //string, float, string ((affix Prefix Value) String set in formAffixes, Name of attribute that will change)
        SynapseDisciplineCostMultPerSlottedEffect, // float (min/max selection for mult. Mult usually between 0.1 and 10, 
        // dividing by slotted effects should scale from 0 to 1 per slotted effect, multiplying by 1 to 10 per
        SynapseEfficiencyMinusApPlusDoubleCD, // int (ap,cd)
        SynapseEfficiencyDisCostPerRange, // float (value) (-X is enabled with lower values, X otherwise)
        SynapseDiscCostReductionPerRange, // float (value) (-X is enabled with lower values, X otherwise)
        SynapseDiscCostReductionAtZeroRange, // float
        SynapseDiscCostReductionWithAoe, // float
        SynapseDiscCostReductionWithSingleTarget, // float
        SynapseAddedSkillRangeWithEffect, // float, string (value, attribute)
        GearAttributeAdd, // string,float (attribute,min,max)
        GearAttributeMult, // string,float (attribute,min,max)
        SummonSkillDuration, // int
        GearPassiveEffectAdd, // Passive effect, this class should be deprecated for summon mods 
        // ContainerNonFungible contains "name of passive effect" "chance to add on hit" "max stacks"
        SummonAddPassiveEffect, // ContainerNonFungible
        FormEffectAttributeWithSuffixModMult, // string,float,string (suffix,min,max)
        SynapseFormEffectAttributeWithSuffixModMultPerEffect, // string,float,string (suffix,min,max)
        SummonAttributeAdd, // string,float (attribute, value)
        SummonAttributeMult, // string,float (attribute, value)
        AutoAttackEffectAttributeModAdd, // string, float, string (targetValue, attribute, value)
        EffectAttributeWithSuffixModAdd, //string, float, string ((affix Prefix Value) String set in formAffixes, Name of attribute that will change)
        SynapseEfficiencyHpCost, // int
        SynapseEfficiencyInstabilityCost, // int
        SummonAddAutoCastOnSummoner, // N/A
        SummonAddDischargeApCost, // int 
        SynapseEfficiencyEffectAttributeAdd, // ContainerNonFungible{string,float} (targetAttribute+ moved, value)
        SynapseAddShadowChance, // int 
        SkillAttributeModAdd, // string, float (attribute, value)
        SkillAttributeModMult, // string, float (attribute, value)
        SkillAttributeWithSuffixModAdd, //string, float, string ((affix Prefix Value) String set in formAffixes, Name of attribute that will change)
        SkillAttributeWithSuffixModMult, //string, float, string ((affix Prefix Value) String set in formAffixes, Name of attribute that will change)
        TextOnly, //text affix that displays boolean (doesn't impact ANYTHING) triggered anywhere line: "TriggersOnRemoval" -> "Triggers when expired or manually removed"
        RollAffixFromList, // Id of effect, id of target affix pools
        GearAttributeAddWithSuffix, // string,float (Suffix,value)
        GearAttributeMultWithSuffix, // (Suffix,value)
        RollAffixFromListNonExclusive, //Does not roll unique and negative affixes
        SynapseAddMinSkillCD, // int (min,max)

    }

    public AffixModifierType ModifierType;

    public string stringValue;
    public string stringValue2;
    public string stringValue3;
    public List<int> supportIntValues;

    /// <summary>
    /// Copies the int list, so a clone's support values can change apart from the source. A null
    /// list stays null.
    /// </summary>
    public AffixModifier Clone()
    {
        List<int> intListClone = supportIntValues != null ? new List<int>() : null;
        if (intListClone != null)
        {
            foreach (int stuff in supportIntValues)
            {
                intListClone.Add(stuff);
            }
        }
        return new AffixModifier(ModifierType, stringValue, stringValue2, stringValue3, intListClone);
    }

    [JsonConstructor]
    public AffixModifier(AffixModifierType modifierType, string stringValue, string stringValue2,
        string stringValue3, List<int> supportIntValues)
    {
        ModifierType = modifierType;
        this.stringValue = stringValue;
        this.stringValue2 = stringValue2;
        this.stringValue3 = stringValue3;
        this.supportIntValues = supportIntValues;
    }

    /// <summary>
    /// supportIntValues starts as null, not empty. Readers must check for null.
    /// </summary>
    public AffixModifier(AffixModifierType modifierType)
    {
        ModifierType = modifierType;
        stringValue = "";
        stringValue2 = "";
        stringValue3 = "";
        supportIntValues = null;
    }

    public AffixModifier() 
    {
        ModifierType = AffixModifierType.EffectModifierAddition;
        stringValue = "";
        stringValue2 = "";
        stringValue3 = "";
        supportIntValues = null;
    }


}
