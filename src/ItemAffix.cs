/*
 * Defines an affix template: which item kinds, synapse tags, gear tags and effect methods it may
 * roll on, plus its rarity, minimum quality, modifiers and per-tier value ranges. The matching
 * methods combine flag enums bitwise. MatchesSynapseType and MatchesGearType test the item kind
 * against compatibleItemTypes, while IsSynapseCompatible and IsGearCompatible test an item's tags
 * against the compatible and incompatible masks, with the effect method lists checked first for
 * effect synapses. Clone deep-copies the modifier and tier lists and rebuilds the rest through the
 * JSON constructor.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Mitevel.Attributes;
using Mitevel.Collections;
[Serializable]
public class ItemAffix : IGameData
{
    /// <summary>
    /// Each member is a single bit, so an affix can list several item kinds at once; for example,
    /// formSynapse | gearCoat is 1 + 16 = 17.
    /// </summary>
    [Flags]public enum AffixItemTypes { formSynapse = 1 << 0, effectSynapse = 1 << 1, efficiencySynapse = 1 << 2, gearGloves = 1 << 3, gearCoat = 1 << 4, gearTrinket = 1 << 5 }

    /// <summary>
    /// Each tag is a separate bit, so a synapse's tags and an affix's masks can be compared with
    /// bitwise AND.
    /// </summary>
    [Flags] public enum SynapseTags
    {
        InstantDamage = 1 << 0,
        Dot = 1 << 1,
        InstantHeal = 1 << 2,
        Hot = 1 << 3,
        Shield = 1 << 4,
        Sot = 1 << 5,
        StatBuff = 1 << 6,
        StatDebuff = 1 << 7,
        PositiveLasting = 1 << 8,
        NegativeLasting = 1 << 9,
        Teleport = 1 << 10,
        Disable = 1 << 11,
        Repeatable = 1 << 12,
        InstantGain = 1 << 13,
        Targeted = 1 << 14,
        Dash = 1 << 15,
        Movement = 1 << 16,
        Aoe = 1 << 17,
        Inner = 1 << 18,
        Inline = 1 << 19,
        SummonTotem = 1 << 20,
        SummonAutomaton = 1 << 21,
        SummonEffect = 1 << 22,
        Thorns = 1 << 23,
        TriggersOnRemoval = 1 << 24,
        SummonImpulse = 1 << 25,
        SummonTileEffect = 1 << 26
    }
    [Flags] public enum SkillIconTags
    {
        Damage = 1 << 0,
        Debuff = 1 << 1,
        Support = 1 << 2,
        Utility = 1 << 3,
        Buff = 1 << 4
    }
    public enum EnhanceMethod { None, MaxRangeAndMult, MinRangeAndDivide, Mult, MaxRangeAndAddOne }

    public string Id { get; set; }

    public string descriptionOverride;
    public bool isNegative;
    public AffixItemTypes compatibleItemTypes;
    public bool canRoll;
    public bool canRollMultipleTimes;
    public Quality minimumQuality;
    public float rarity;
    public List<AffixModifier> affixModifiers;
    public List<AffixTier> affixTiers;
    public EnhanceMethod enhanceMethod;
    public float disciplineMultiplier;
    public SynapseTags compatibleSynapseTags;
    public SynapseTags incompatibleSynapseTags;
    public SynapseTags baseAffixTo;
    public GearTags compatibleGearTags;
    public GearTags incompatibleGearTags;
    public GearTags baseGearAffixTo;
    public List<string> incompatibleAffixes;
    public List<string> incompatibleEffectMethods;
    public List<string> compatibleEffectMethods;


    /// <summary>
    /// For EFFECT synapses the effect-method test decides first: a failed test rejects outright,
    /// and a non-empty whitelist that passed accepts without checking tags. Otherwise the tag rule
    /// applies: a mask with every bit set (-1) matches an untagged synapse, and in all other cases
    /// at least one tag must hit compatibleSynapseTags and none may hit incompatibleSynapseTags.
    /// For example, with compatible Dot|Hot and incompatible Aoe, tags Dot pass, Dot|Aoe fail, and
    /// 0 fails because 0 AND anything is 0.
    /// </summary>
    public bool IsSynapseCompatible(SynapseType type, SynapseTags tags, string effectMethod)
    {
        if (type == SynapseType.EFFECT)
        {
            if (!IsEffectMethodCompatible(effectMethod))
            {
                return false;
            }
            else
            {
                if (!compatibleEffectMethods.NullOrEmpty())
                {
                    return true;
                }
            }
        }
        return (compatibleSynapseTags == (SynapseTags)(-1) && tags == 0) || ((compatibleSynapseTags & tags) != 0 && (incompatibleSynapseTags & tags) == 0);
    }

    /// <summary>
    /// A null or empty list imposes no condition. A non-empty compatibleEffectMethods acts as a
    /// whitelist and a non-empty incompatibleEffectMethods as a blacklist, and both must be
    /// satisfied.
    /// </summary>
    public bool IsEffectMethodCompatible(string effectMethod)
    {
        if (!compatibleEffectMethods.NullOrEmpty() && !compatibleEffectMethods.Contains(effectMethod))
        {
            return false;
        }
        
        if (!incompatibleEffectMethods.NullOrEmpty() && incompatibleEffectMethods.Contains(effectMethod))
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Only FORM, EFFECT and EFFICIENCY are recognised, and any other synapse type returns false;
    /// HasFlag is true when the tested bit is set in compatibleItemTypes.
    /// </summary>
    public bool MatchesSynapseType(SynapseType synapseType)
    {
        if (synapseType == SynapseType.FORM && compatibleItemTypes.HasFlag(AffixItemTypes.formSynapse)) return true; 
        if (synapseType == SynapseType.EFFECT && compatibleItemTypes.HasFlag(AffixItemTypes.effectSynapse)) return true;
        if (synapseType == SynapseType.EFFICIENCY && compatibleItemTypes.HasFlag(AffixItemTypes.efficiencySynapse)) return true;
        return false;
    }

    /// <summary>
    /// Uses the same rule as the synapse tag test: a mask with all bits set matches untagged gear,
    /// and otherwise the tags must overlap the compatible mask and miss the incompatible one.
    /// </summary>
    public bool IsGearCompatible(GearTags tags)
    {
        return (compatibleGearTags == (GearTags)(-1) && tags == 0) || ((compatibleGearTags & tags) != 0 && (incompatibleGearTags & tags) == 0);
    }
    
    public bool MatchesGearType(GearType gearType)
    {
        if (gearType == GearType.Gloves && compatibleItemTypes.HasFlag(AffixItemTypes.gearGloves)) return true;
        if (gearType == GearType.Coat && compatibleItemTypes.HasFlag(AffixItemTypes.gearCoat)) return true;
        if (gearType == GearType.Trinket && compatibleItemTypes.HasFlag(AffixItemTypes.gearTrinket)) return true;
        return false;
    }

    /// <summary>
    /// Modifiers and tiers get new lists of cloned entries, and a null affixTiers becomes an empty
    /// list; the remaining values are passed straight to the constructor.
    /// </summary>
    public IGameData Clone() 
    {
        List<AffixModifier> affixModsCopy = new List<AffixModifier>();
        foreach (var affixMod in affixModifiers)
        {
            affixModsCopy.Add(affixMod.Clone());
        }
        List<AffixTier> affixTierClone = new List<AffixTier>();
        if (affixTiers != null)
        {
            foreach (AffixTier aff in affixTiers)
            {
                affixTierClone.Add(aff.Clone());
            }
        }
        
        return new ItemAffix(Id, descriptionOverride, isNegative, compatibleItemTypes, canRoll, canRollMultipleTimes, minimumQuality, rarity, affixModsCopy, affixTierClone, disciplineMultiplier, compatibleSynapseTags, incompatibleSynapseTags, baseAffixTo, compatibleGearTags, incompatibleGearTags, baseGearAffixTo, incompatibleAffixes, incompatibleEffectMethods, compatibleEffectMethods, enhanceMethod);
    }

    /// <summary>
    /// Json.NET binds JSON keys to these parameters by name, so renaming a parameter changes which
    /// JSON key fills it.
    /// </summary>
    [JsonConstructor]
    public ItemAffix(string Id, string descriptionOverride, bool isNegative, AffixItemTypes compatibleItemTypes, bool canRoll, bool canRollMultipleTimes, Quality minimumQuality, float rarity, List<AffixModifier> affixModifiers, List<AffixTier> affixTiers, float disciplineMultiplier, SynapseTags compatibleSynapseTags, SynapseTags incompatibleSynapseTags, SynapseTags baseAffixTo, GearTags compatibleGearTags, GearTags incompatibleGearTags, GearTags baseGearAffixTo, List<string> incompatibleAffixes, List<string> incompatibleEffectMethods, List<string> compatibleEffectMethods, EnhanceMethod enhanceMethod)
    {
        this.Id = Id; 
        this.descriptionOverride = descriptionOverride;
        this.isNegative = isNegative;
        this.compatibleItemTypes = compatibleItemTypes;
        this.canRoll = canRoll; 
        this.canRollMultipleTimes = canRollMultipleTimes; 
        this.minimumQuality = minimumQuality;
        this.rarity = rarity;
        this.affixModifiers = affixModifiers;
        this.affixTiers = affixTiers;
        this.disciplineMultiplier = disciplineMultiplier;
        this.compatibleSynapseTags = compatibleSynapseTags;
        this.incompatibleSynapseTags = incompatibleSynapseTags;
        this.baseAffixTo = baseAffixTo;
        this.compatibleGearTags = compatibleGearTags;
        this.incompatibleGearTags = incompatibleGearTags;
        this.incompatibleAffixes = incompatibleAffixes;
        this.baseGearAffixTo = baseGearAffixTo;
        this.incompatibleEffectMethods = incompatibleEffectMethods;
        this.compatibleEffectMethods = compatibleEffectMethods;
        this.enhanceMethod = enhanceMethod;
    }

    /// <summary>
    /// With these defaults a new affix can roll on effect synapses tagged InstantDamage from NORMAL
    /// quality, with a discipline multiplier of 1, no enhance method, and empty lists instead of
    /// nulls.
    /// </summary>
    public ItemAffix() 
    {
        Id = "";
        descriptionOverride = "";
        isNegative = false;
        compatibleItemTypes = AffixItemTypes.effectSynapse;
        canRoll = true;
        canRollMultipleTimes = false;
        minimumQuality = Quality.NORMAL;
        rarity = 0;
        affixModifiers = new List<AffixModifier>();
        affixTiers = new List<AffixTier>();
        disciplineMultiplier = 1;
        compatibleSynapseTags = SynapseTags.InstantDamage;
        incompatibleSynapseTags = 0;
        baseAffixTo = 0;
        compatibleGearTags = 0;
        incompatibleGearTags = 0;
        baseGearAffixTo = 0;
        incompatibleAffixes = new List<string>();
        incompatibleEffectMethods = new List<string>();
        compatibleEffectMethods = new List<string>();
        enhanceMethod = EnhanceMethod.None;

    }
}
