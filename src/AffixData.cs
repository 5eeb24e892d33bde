/*
 * Holds one affix as it was rolled onto an item: its id, tier, display and state flags, and the
 * modifiers with the values chosen for them. Clone builds an independent copy by cloning each
 * modifier entry into a new list and passing everything through the same constructor that Json.NET
 * uses to deserialize the affix.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class AffixData
{
    public string affixId;
    public bool appliesOnSkillCrafting;
    public bool displaysInTooltip;
    public int affixTier;
    public bool isAwarenessAffix;
    public bool isNegativeAffix;
    public bool isUniqueItemAffix;
    public bool enhanced;
    public bool engraved;
    public bool sanctified;
    public List<AffixModifierAndChosenValue> affixModifiers;

    /// <summary>
    /// Each modifier entry is cloned rather than shared, so changing a chosenValue on the copy
    /// leaves the source affix untouched.
    /// </summary>
    public AffixData Clone()
    {
        List<AffixModifierAndChosenValue> cloneMods = new List<AffixModifierAndChosenValue>();
        foreach (AffixModifierAndChosenValue aff in affixModifiers)
        {
            cloneMods.Add(aff.Clone());
        }

        return new AffixData(affixId, displaysInTooltip, appliesOnSkillCrafting, affixTier, cloneMods, isAwarenessAffix, isNegativeAffix, isUniqueItemAffix,enhanced, engraved, sanctified);
    }

    /// <summary>
    /// Json.NET binds JSON keys to these parameters by name, and Clone passes its arguments in this
    /// exact order, where displaysInTooltip comes before appliesOnSkillCrafting.
    /// </summary>
    [JsonConstructor]
    public AffixData(string affixId, bool displaysInTooltip, bool appliesOnSkillCrafting, int affixTier, List<AffixModifierAndChosenValue> affixModifiers, bool isAwarenessAffix, bool isNegativeAffix, bool isUniqueItemAffix, bool enhanced, bool engraved, bool sanctified)
    {
        this.affixId = affixId;
        this.displaysInTooltip = displaysInTooltip;
        this.appliesOnSkillCrafting = appliesOnSkillCrafting;
        this.affixTier = affixTier;
        this.affixModifiers = affixModifiers;
        this.isAwarenessAffix = isAwarenessAffix;
        this.isNegativeAffix = isNegativeAffix; 
        this.enhanced = enhanced;
        this.isUniqueItemAffix = isUniqueItemAffix;
        this.engraved = engraved;
        this.sanctified = sanctified;
    }
}
