/*
 * Builds the grey roll-range suffix for item tooltips, showing the span an item affix can give an
 * effect's numbers. ParseEffectAltInfos maps the effect's method to the modifier list, attribute
 * and affix id that scale it, then calls the local AppendAffixRollRange. That function reads base
 * values from the database's unmodified copy of the effect, finds the item's matching affix, and
 * multiplies the base by the affix tier's percentage range, enhanced when enhanceLevel is
 * positive. It writes into the enclosing modifiers and result variables through the closure.
 */
using System.Collections.Generic;
using System.Linq;
using Mitevel.Collections;
using Mitevel.Patterns;
using Mitevel.Transposition;

public partial class DescriptionParser
{
    /// <summary>
    /// Returns "" for effects whose method is not listed in the switch below, or when no matching
    /// affix is found on the item.
    /// </summary>
    internal string ParseEffectAltInfos(Effect effect, List<AffixData> affixData, Tier itemTier, int enhanceLevel,
        GameDataDatabase gameDataDatabase, GenericItem.eItemType itemType)
    {
        string result = "";

        List<Modifier> modifiers = null;
        // Looked up by effect.Name rather than MethodName, so the base values come from the
        // database's copy of the effect before any affix scaling.
        var originalEffect = gameDataDatabase.GetEffectInstance(effect.Name);
        // An enhance level of 0 or less leaves enhanceParams null, and the raw tier ranges are
        // then used unchanged.
        var enhanceParams = enhanceLevel <= 0
            ? null
            : Singleton<ProcGenSoSingleton>.Instance.GetNeuralActivityEnhancerParams(enhanceLevel);

        // modifierType selects on-application (0), duration (1) or on-tick (2) modifiers. invert
        // uses 1 minus the value, abs drops the sign, baseValueMult scales the base, and
        // baseValueInt casts Value to long instead of float.
        void AppendAffixRollRange(int modifierType, string modifierAttributeName, string baseAffixName, bool abs, bool invert,
            float baseValueMult, bool baseValueInt)
        {
            // Every call in this method passes 0, 1 or 2, so modifiers is always set to the list
            // chosen here before it is read.
            switch (modifierType)
            {
                case 0:
                    modifiers = originalEffect.GetOnApplicationModifiers(modifierAttributeName);
                    break;
                case 1:
                    modifiers = originalEffect.GetDurationModifiers(modifierAttributeName);
                    break;
                case 2:
                    modifiers = originalEffect.GetOnTickModifiers(modifierAttributeName);
                    break;
            }

            // Exactly one modifier gives a single range; an empty list adds nothing.
            if (modifiers.Count == 1)
            {
                // Example for "Damage up": a value of 1.2 with invert and a multiplier of 100
                // gives (1 - 1.2) * 100 = -20, which abs turns into 20.
                var baseValue = baseValueInt
                    ? (invert ? 1f - (long) modifiers[0].Value : (long) modifiers[0].Value) * baseValueMult
                    : (invert ? 1f - (float) modifiers[0].Value : (float) modifiers[0].Value) * baseValueMult;

                if (abs)
                {
                    baseValue = UnityEngine.Mathf.Abs(baseValue);
                }

                if (!affixData.NullOrEmpty())
                {
                    AffixData modifierAffix = null;
                    // The item's affix is found by id equal to baseAffixName; when none matches,
                    // only a console log is written.
                    modifierAffix = affixData.Find(x => x.affixId == baseAffixName);
                    if (modifierAffix != null)
                    {
                        ItemAffix itemAffix =
                            gameDataDatabase.GetAffixInstance(modifierAffix.affixId);
                        // Counts the tiers whose minTier is at most two enum steps above the
                        // item's tier, capped by the total number of tiers, and shows that count
                        // as the maximum.
                        int maxAffixTier = UnityEngine.Mathf.Min(itemAffix.affixTiers.Count,
                            itemAffix.affixTiers.Where(x => x.minTier <= itemTier + 2).ToList().Count);

                        // Uses the first value range of the rolled tier. With enhancement,
                        // GetEnhancedRange widens it using gearMult for gear and mult for every
                        // other item type.
                        var enhanceRange = enhanceParams == null ? (itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].min, itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].max) : AffixDescriptionParser.GetEnhancedRange(
                            itemAffix.enhanceMethod,
                            itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].min,
                            itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].max,
                            itemType == GenericItem.eItemType.gear ? enhanceParams.gearMult : enhanceParams.mult);
                        // Ranges are percentages of the base. Example: base 50 with a tier range
                        // of 80 to 120 gives 40 to 60.
                        var from = baseValue * enhanceRange.Item1 * 0.01f;
                        var to = baseValue * enhanceRange.Item2 * 0.01f;
                        // For DebuffMultiplier with a base below 1 the span is taken on 1 - base
                        // instead, flooring the low end and ceiling the high end. A base of 0.5
                        // with 80 to 120 gives roughly 40 to 60.
                        if (baseAffixName == "DebuffMultiplier" && baseValue < 1)
                        {
                            from = UnityEngine.Mathf.Abs(UnityEngine.Mathf.FloorToInt((1f - baseValue) * (enhanceRange.Item1 * 0.01f) * 100f));
                            to = UnityEngine.Mathf.Abs(UnityEngine.Mathf.CeilToInt((1f - baseValue) * (enhanceRange.Item2 * 0.01f) * 100f));
                        }
                        // The tier is shown 1-based, for example "(Tier 2/4: 40-60)" on a new line
                        // inside a fixed grey color tag, with both ends rounded.
                        result += "\n<color=#A6A6A6>(Tier " + (modifierAffix.affixTier + 1) + "/" + maxAffixTier + ": " + UnityEngine.Mathf.RoundToInt(from) + "-" +
                                  UnityEngine.Mathf.RoundToInt(to) + ")</color>";
                    }
                    else
                    {
                        UnityEngine.Debug.Log("AffixData not found for " + baseAffixName);
                    }
                }
            }
            // twin values
            else if (modifiers.Count >= 2)
            {
                // With two or more modifiers only the first two are used, each paired with the
                // matching value range of the tier (index 0 and 1). The tier must define both
                // ranges.
                var baseValue1 = baseValueInt
                    ? (invert ? 1f - (long) modifiers[0].Value : (long) modifiers[0].Value) * baseValueMult
                    : (invert ? 1f - (float) modifiers[0].Value : (float) modifiers[0].Value) * baseValueMult;
                var baseValue2 = baseValueInt
                    ? (invert ? 1f - (long) modifiers[1].Value : (long) modifiers[1].Value) * baseValueMult
                    : (invert ? 1f - (float) modifiers[1].Value : (float) modifiers[1].Value) * baseValueMult;

                if (abs)
                {
                    baseValue1 = UnityEngine.Mathf.Abs(baseValue1);
                    baseValue2 = UnityEngine.Mathf.Abs(baseValue2);
                }

                if (!affixData.NullOrEmpty())
                {
                    AffixData modifierAffix = null;
                    modifierAffix = affixData.Find(x => x.affixId == baseAffixName);
                    if (modifierAffix != null)
                    {
                        ItemAffix itemAffix =
                            gameDataDatabase.GetAffixInstance(modifierAffix.affixId);
                        int maxAffixTier = UnityEngine.Mathf.Min(itemAffix.affixTiers.Count,
                            itemAffix.affixTiers.Where(x => x.minTier <= itemTier + 2).ToList().Count);

                        // In this two-value branch both enhanced ranges use enhanceParams.mult,
                        // whatever the item type.
                        var enhanceRange1 = enhanceParams == null ? (itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].min, itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].max) :  AffixDescriptionParser.GetEnhancedRange(
                            itemAffix.enhanceMethod,
                            itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].min,
                            itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[0].max,
                            enhanceParams.mult);
                        var enhanceRange2 = enhanceParams == null ? (itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[1].min, itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[1].max) : AffixDescriptionParser.GetEnhancedRange(
                            itemAffix.enhanceMethod,
                            itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[1].min,
                            itemAffix.affixTiers[modifierAffix.affixTier].valueRanges[1].max,
                            enhanceParams.mult);
                        var from1 = baseValue1 * enhanceRange1.Item1 * 0.01f;
                        var to1 = baseValue1 * enhanceRange1.Item2 * 0.01f;
                        var from2 = baseValue2 * enhanceRange2.Item1 * 0.01f;
                        var to2 = baseValue2 * enhanceRange2.Item2 * 0.01f;
                        // Output form is "(Tier t/max: [a-b] - [c-d])", with every end rounded to
                        // a whole number.
                        result += "\n<color=#A6A6A6>(Tier " + (modifierAffix.affixTier + 1) + "/" + maxAffixTier + ": [" + UnityEngine.Mathf.RoundToInt(from1) + "-" +
                                  UnityEngine.Mathf.RoundToInt(to1) + "] - [" + UnityEngine.Mathf.RoundToInt(from2) + "-" +
                                  UnityEngine.Mathf.RoundToInt(to2) + "])</color>";
                    }
                    else
                    {UnityEngine.Debug.Log("AffixData not found for " + baseAffixName);}
                }
            }
        }

        // Maps each effect method to its modifier source, attribute name and scaling affix id;
        // methods not listed add nothing.
        switch (effect.MethodName)
        {
            case "Instant damage":
            case "Instant lifesteal":
                // Damage-dealing instants scale their flat "Hp" application values by the
                // DamageMultiplier affix.
                AppendAffixRollRange(0, "Hp", "DamageMultiplier", false, false, 1f, true);
                break;

            case "Instant heal":
                AppendAffixRollRange(0, "Hp", "HealMultiplier", false, false, 1f, true);
                break;

            case "Regen":
                // Regen scales its per-tick "Hp" by the HotMultiplier affix, while the
                // damage-over-time effects below use DotMultiplier.
                AppendAffixRollRange(2, "Hp", "HotMultiplier", false, false, 1f, true);
                break;
            
            case "Fracture":
            case "Bleed":
            case "Toxic":
            case "Poison":
            case "Oppress":
                AppendAffixRollRange(2, "Hp", "DotMultiplier", false, false, 1f, true);
                break;
            case "Hyper-empathy":
                AppendAffixRollRange(2, "Hp percent", "DotMultiplier", false, false, 1f, true);
                break;
            
            case "Damage up":
                // Buff multipliers are inverted and multiplied by 100, turning a factor of 1.25
                // into a base of 25 before the affix range is applied.
                AppendAffixRollRange(1, "Damage multiplier", "BuffMultiplier", true, true, 100f, false);
                break;

            case "Damage down":
                // Debuffs pass the raw factor, so the DebuffMultiplier branch inside
                // AppendAffixRollRange handles bases below 1.
                AppendAffixRollRange(1, "Damage multiplier", "DebuffMultiplier", true, false, 1f, false);
                break;
            
            case "Damage reduction up":
                // With invert and a multiplier of 1, an additive reduction of 15 becomes 1 - 15 =
                // -14, and abs makes it 14.
                AppendAffixRollRange(1, "Damage reduction", "BuffMultiplier", true, true, 1f, false);
                break;

            case "Damage reduction down":
                AppendAffixRollRange(1, "Damage reduction", "DebuffMultiplier", true, false, 1f, false);
                break;
            
            case "DoT up":
                AppendAffixRollRange(1, "DoT multiplier", "BuffMultiplier", true, true, 100f, false);
                break;
            
            case "DoT down":
                AppendAffixRollRange(1, "DoT multiplier", "DebuffMultiplier", true, false, 1f, false);
                break;
            
            case "DoT res up":
                AppendAffixRollRange(1, "Affliction res", "BuffMultiplier", true, true, 1f, false);
                break;

            case "DoT res down":
                AppendAffixRollRange(1, "Affliction res", "DebuffMultiplier", true, false, 1f, false);
                break;

            case "Shield":
                // Shield and Barrier both scale the same "Shield" duration modifier by
                // ShieldMultiplier.
                AppendAffixRollRange(1, "Shield", "ShieldMultiplier", false, false, 1f, true);
                break;

            case "Barrier":
                AppendAffixRollRange(1, "Shield", "ShieldMultiplier", false, false, 1f, true);
                break;
            
            case "Thorned":
                AppendAffixRollRange(1, "Thorned", "ThornsMultiplier", false, false, 1f, true);
                break;

            case "Healing down":
                AppendAffixRollRange(1, "Healing multiplier", "DebuffMultiplier", true, false, 1f, false);
                break;

            case "Blood burst":
            case "Shield bash":
                AppendAffixRollRange(0, "Hp percent", "DamageMultiplier", false, false, 1f, true);
                break;
            
            case "Shriek":
                // Shriek and Analysis scale their "Hp percent" duration value by
                // TriggersOnRemovalMultiplier.
                AppendAffixRollRange(1, "Hp percent", "TriggersOnRemovalMultiplier", false, false, 1f, true);
                break;
            
            case "Analysis":
                AppendAffixRollRange(1, "Hp percent", "TriggersOnRemovalMultiplier", false, false, 1f, true);
                break;

            case "Berzerk":
                // Berzerk and Trance show only their damage or DoT gain, using the same settings
                // as "Damage up".
                AppendAffixRollRange(1, "Damage multiplier", "BuffMultiplier", true, true, 100f, false);
                break;
            
            case "Trance":
                AppendAffixRollRange(1, "DoT multiplier", "BuffMultiplier", true, true, 100f, false);
                break;
        }

        return result;
    }
}
