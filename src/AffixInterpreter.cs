/*
 * Rolls item affixes and applies them to synapses and gear, and replays the rolls stored on a
 * synapse when a skill is shaped. At generation time a value is rolled for each modifier of an
 * affix, possibly raised by the item's enhance level, written at once onto the synapse or glove
 * effect, and recorded as an AffixData entry with the chosen tier and values. At shaping time the
 * two InterpretXOnNeuralShaping methods read those recorded values back and fold them into
 * SkillData. So a generation call must have run and filled AffixData before shaping can find
 * anything. Gear list-roll affixes recurse into the gear generation method to roll the affixes
 * they name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Logging;
using Mitevel.Transposition;

/// <summary>
/// Holds no fields, so each method works only on the objects passed to it.
/// </summary>
public class AffixInterpreter : MonoBehaviour
{
    /// <summary>
    /// Rolls one affix for a synapse. It changes the synapse's cost multiplier, rolls and enhances
    /// one value per modifier, and applies each value through ApplyAffixModToSynapse. It then
    /// appends an AffixData entry whose flags tell whether the affix touches only activation and
    /// whether it may change the discipline cost. Passing overrideAffixTier of 0 or more skips the
    /// random tier choice.
    /// </summary>
    public void InterpretSynapseAffixOnGeneration(Synapse synapse, ItemAffix affix, Tier tier, bool isAwarenessAffix, ProceduralGenerationScriptableObject procGenSo, int overrideAffixTier = -1)
    {
		// Verbose log of which affix is being applied to which synapse.
		WLog.Log($"Interpreting affix {affix.Id} on synapse {synapse.Id}", WLog.LogLevel.verbose);

		// A multiplier of zero is treated as unset and becomes 1 before scaling. For example, 0
		// becomes 1, then times a disciplineMultiplier of 1.2 gives 1.2, instead of staying 0 for
		// ever.
		if (synapse.CostMultiplier == 0f) synapse.CostMultiplier = 1f;
        synapse.CostMultiplier *= affix.disciplineMultiplier;

        // Keeps the tiers whose minTier does not exceed the item tier, comparing with the Tier
        // type's own ordering.
        List<AffixTier> eligibleAffixTiers = affix.affixTiers.Where(x => x.minTier <= tier).ToList();
        // Unity's integer Random.Range excludes its upper bound, so this draws an index from 0 to
        // eligible count minus 1. That index is then read from the full affixTiers list, not from
        // the filtered one.
        int chosenAffixTier = overrideAffixTier > -1 ? overrideAffixTier : UnityEngine.Random.Range(0, eligibleAffixTiers.Count);
        // One Range per modifier; the loop below indexes this list in step with affixModifiers, so
        // it needs at least as many entries.
        List<Range> chosenRanges = affix.affixTiers[chosenAffixTier].valueRanges;

        // Creates the record list the first time a synapse receives an affix.
        if (synapse.AffixData == null) synapse.AffixData = new List<AffixData>();

        // The loop count comes from the modifiers, not from the ranges.
        int chosenRangesCount = affix.affixModifiers.Count;

        List<AffixModifierAndChosenValue> affixModifierAndChosenValues = new List<AffixModifierAndChosenValue>();
        // Starts true and is cleared by any modifier that changes the effect itself (see the
        // switch at the end of the loop).
        bool affixAffectsSynapseActivationOnly = true;
        // Set by modifiers that InterpretSynapseAffixOnNeuralShaping later turns into cost, range
        // or cooldown changes.
        bool affixMightAffectCost = false;

        // Enhance parameters are fetched only for enhanced synapses and stay null otherwise; the
        // loop reads them only under the same EnhanceLevel > 0 test.
        NeuralActivityEnhancerParams neuralEnhancerParams = synapse.EnhanceLevel > 0 ? procGenSo.GetNeuralEnhanceParams(synapse.EnhanceLevel, false) : null;

        for (int chosenRangeIndex = 0; chosenRangeIndex < chosenRangesCount; chosenRangeIndex++)
        {
            AffixModifier affixMod = affix.affixModifiers[chosenRangeIndex];

            Range chosenRange = chosenRanges[chosenRangeIndex];
            // Adding 1 makes the max inclusive for the integer overload, so a range of 5..10 can
            // yield 10.
            int chosenValue = UnityEngine.Random.Range(chosenRange.min, chosenRange.max + 1);

            if (synapse.EnhanceLevel > 0)
            {
                // On an enhanced synapse the roll is replaced by a value derived from the range
                // bounds and the enhance multiplier.
                switch (affix.enhanceMethod)
                {
                    case ItemAffix.EnhanceMethod.None:
                        break;
                    case ItemAffix.EnhanceMethod.MaxRangeAndMult:
                        // Values of 100 or more are treated as percentages above 100, so only the
                        // part over 100 is scaled.
                        if (chosenValue >= 100f)
                        {
                            // Example: max 130, mult 1.5 gives 100 + 30 × 1.5 = 145.
                            chosenValue = Mathf.RoundToInt(100f + (chosenRange.max - 100f) * neuralEnhancerParams.mult);
                        }
                        else
                        {
                            // Below 100 the whole max is scaled, e.g. max 20 with mult 1.5 gives
                            // 30.
                            chosenValue = Mathf.RoundToInt(chosenRange.max * neuralEnhancerParams.mult);
                        }
                        break;
                    // Scales the distance of min below 100, pushing the value lower. Example: min
                    // 80, mult 1.5 gives 100 − 20 × 1.5 = 70.
                    case ItemAffix.EnhanceMethod.MinRangeAndDivide:
                        chosenValue = Mathf.RoundToInt(100f - ((100f - (chosenRange.min)) * neuralEnhancerParams.mult));
                        break;
                    // On synapses this method uses the same max-based formulas as MaxRangeAndMult
                    // above.
                    case ItemAffix.EnhanceMethod.Mult:
                        if (chosenValue >= 100f)
                        {
                            chosenValue = Mathf.RoundToInt(100f + (chosenRange.max - 100f) * neuralEnhancerParams.mult);
                        }
                        else
                        {
                            chosenValue = Mathf.RoundToInt(chosenRange.max * neuralEnhancerParams.mult);
                        }
                        break;
                    // Goes one step past the top of the range, e.g. max 3 becomes 4, whatever was
                    // rolled.
                    case ItemAffix.EnhanceMethod.MaxRangeAndAddOne:
                        chosenValue = chosenRange.max + 1;
                        break;
                }
            }

            // The final, possibly enhanced, value is what gets stored, so shaping later replays
            // exactly what was applied here.
            affixModifierAndChosenValues.Add(new(affixMod, chosenValue));

            // Applies immediately. The recorded value below is also used again at shaping time, by
            // different modifier types.
            ApplyAffixModToSynapse(synapse, affixMod, chosenValue);

            // Sorts the modifier into the two flags. Types not listed leave both flags as they
            // are.
            switch (affixMod.ModifierType)
            {
                case AffixModifier.AffixModifierType.EffectModifierAddition:
                    // Effect modifier edits change the effect, not just how the synapse activates.
                    affixAffectsSynapseActivationOnly = false;
                    break;
                case AffixModifier.AffixModifierType.EffectModifierMultiplication:
                    affixAffectsSynapseActivationOnly = false;
                    break;
                case AffixModifier.AffixModifierType.EffectModifierMultiplicationForFloatMults:
                    affixAffectsSynapseActivationOnly = false;
                    break;
                case AffixModifier.AffixModifierType.SynapseDisciplineCostReductionForEffect:
                    // This and the cost-flag cases below it are the types the shaping pass turns
                    // into skill cost, range or cooldown changes.
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseSkillRange:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseAddedSkillRangeWithEffect:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseMinSkillCD:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseAddMinSkillCD:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseMinSkillAwarenessOverride:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseSkillDisciplineMult:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseDiscCostReductionPerRange:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseDiscCostReductionAtZeroRange:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithSingleTarget:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithAoe:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseDisciplineCostMultPerSlottedEffect:
                    affixMightAffectCost = true;
                    break;
                case AffixModifier.AffixModifierType.SynapseSynapseDisciplineMult:
                    // Changes the synapse's own Cost during generation, so it clears the
                    // activation-only flag rather than setting the cost flag.
                    affixAffectsSynapseActivationOnly = false;
                    break;
                case AffixModifier.AffixModifierType.EffectChangeOnApplicationDamageType:
                    affixAffectsSynapseActivationOnly = false;
                    break;
                default:
                    break;
            }
        }

        // Records the affix id, both flags, the tier index, the rolled values and whether
        // enhancement applies, followed by fixed false values for the remaining constructor slots.
        synapse.AffixData.Add(new AffixData(affix.Id, affixAffectsSynapseActivationOnly, affixMightAffectCost, chosenAffixTier, affixModifierAndChosenValues, isAwarenessAffix
            , affix.isNegative, false, affix.enhanceMethod != ItemAffix.EnhanceMethod.None, false, false));
    }

    /// <summary>
    /// Writes one rolled value straight onto the synapse or its effect, choosing the target by
    /// modifier type. For effect modifiers, supportIntValues[0] picks the modifier bucket (see
    /// ReturnProperModifiers) and supportIntValues[1] picks the index inside it. Types with no case
    /// here change nothing.
    /// </summary>
    public void ApplyAffixModToSynapse(Synapse synapse, AffixModifier affixMod, int chosenValue)
    {
        switch (affixMod.ModifierType)
        {
            case AffixModifier.AffixModifierType.EffectModifierAddition:
                var modifiers = ReturnProperModifiers(affixMod.supportIntValues[0], synapse.Effect);
                
                // An index past the end of the bucket is skipped silently instead of throwing.
                if (modifiers.Length > affixMod.supportIntValues[1])
                {
                    var modifier = modifiers[affixMod.supportIntValues[1]];

                    // The boxed value is checked for its exact runtime type so the addition keeps
                    // long, int or float arithmetic.
                    if (modifier.Value.GetType() == typeof(long))
                        modifier.SetValue((long)modifier.Value + chosenValue);
                    else if (modifier.Value.GetType() == typeof(int))
                        modifier.SetValue((int)modifier.Value + chosenValue);
                    else
                        modifier.SetValue((float)modifier.Value + chosenValue);

                    // Marks the modifier as changed from its base value.
                    modifier.SetValueModified();
                }

                break;
            case AffixModifier.AffixModifierType.EffectModifierMultiplication:
                var modifiers2 = ReturnProperModifiers(affixMod.supportIntValues[0], synapse.Effect);

                if (modifiers2.Length > affixMod.supportIntValues[1])
                {
                    var modifier = modifiers2[affixMod.supportIntValues[1]];

                    // chosenValue is a percentage: 125 turns an int 40 into RoundToInt(40 × 1.25)
                    // = 50.
                    if (modifier.Value.GetType() == typeof(long))
                        modifier.SetValue(Mathf.RoundToInt((long)modifier.Value * (chosenValue * 0.01f)));
                    else if (modifier.Value.GetType() == typeof(int))
                        modifier.SetValue(Mathf.RoundToInt((int)modifier.Value * (chosenValue * 0.01f)));
                    else if((float)modifier.Value >= 1f)
                        modifier.SetValue((float)modifier.Value * (chosenValue * 0.01f));
                    else
                        modifier.SetValue(1f - (1f - (float)modifier.Value) * (chosenValue * 0.01f));

                    modifier.SetValueModified();
                }

                break;
            case AffixModifier.AffixModifierType.EffectModifierMultiplicationForFloatMults:
                var modifiers3 = ReturnProperModifiers(affixMod.supportIntValues[0], synapse.Effect);

                // Unlike the two cases above, this touches every modifier in the bucket, but only
                // float ones.
                foreach (var mod in modifiers3)
                {
                    if (!(mod.Value.GetType() == typeof(long)) && !(mod.Value.GetType() == typeof(int)))
                    {
                        // An increase (over 100) is not applied to a multiplier below 1.
                        if (!((chosenValue > 100) && ((float)mod.Value < 1f)))
                        {
                            // A decrease (under 100) is not applied to a multiplier above 1. When
                            // either test fails, the modifier is left unchanged.
                            if (!((chosenValue < 100) && ((float)mod.Value > 1f)))
                            {
                                // Scales the distance from 1. Example: 1.4 at 150 becomes 1 + 0.4
                                // × 1.5 = 1.6. A value of exactly 1 stays 1.
                                mod.SetValue(1f + (((float)mod.Value - 1f) * (chosenValue * 0.01f)));
                                mod.SetValueModified();
                            }
                        }
                    }
                }

                break;
            case AffixModifier.AffixModifierType.SynapseFormExtraEffectSlots:
                synapse.EffectSlotNumber += chosenValue;
                break;
            case AffixModifier.AffixModifierType.SynapseAddMinSkillCD:
                // Adds the roll to the current no-awareness minimum cooldown and passes the sum to
                // the synapse's update method.
                synapse.UpdateMinCooldownIfNoAwareness(synapse.MinimumCooldownIfNoAwareness + chosenValue);
                break;
            case AffixModifier.AffixModifierType.SynapseSynapseDisciplineMult:
                // Percentage multiply of the synapse cost, e.g. 80 turns a cost of 10 into 8.
                synapse.Cost *= chosenValue * 0.01f;
                break;
            case AffixModifier.AffixModifierType.SynapseEfficiencyMinusApPlusDoubleCD:
                // Example: InstantCost 5 with a roll of 2 becomes 3 and Cooldown rises by 4. The
                // clamp keeps the cost between 1 and 8 even when the roll exceeds it.
                synapse.InstantCost = Mathf.Clamp(synapse.InstantCost - chosenValue, 1, 8);
                synapse.Cooldown = synapse.Cooldown + chosenValue * 2;
                break;
            case AffixModifier.AffixModifierType.SynapseEfficiencyHpCost:
                // The instant cost is replaced completely by a max-HP cost of the rolled amount.
                synapse.InstantCost = 0;
                synapse.MaxHpCost = chosenValue;
                break;
            case AffixModifier.AffixModifierType.SynapseEfficiencyInstabilityCost:
                // The instant cost is replaced completely by an instability cost of the rolled
                // amount.
                synapse.InstantCost = 0;
                synapse.InstabilityCost = chosenValue;
                break;
            case AffixModifier.AffixModifierType.EffectAttributeModAdd:
                // The third argument is true for the Add variants and false for the Mult variants.
                synapse.Effect.EffectApplicationAttributes.AddToAttribute(affixMod.stringValue, chosenValue, true);
                break;
            case AffixModifier.AffixModifierType.EffectAttributeModMult:
                synapse.Effect.EffectApplicationAttributes.AddToAttribute(affixMod.stringValue, chosenValue, false);
                break;
            case AffixModifier.AffixModifierType.EffectAttributeWithSuffixModAdd:
                // The attribute key is stringValue followed by stringValue2.
                synapse.Effect.EffectApplicationAttributes.AddToAttribute(affixMod.stringValue + affixMod.stringValue2, chosenValue, true);
                break;
            case AffixModifier.AffixModifierType.EffectAttributeWithSuffixModMult:
                synapse.Effect.EffectApplicationAttributes.AddToAttribute(affixMod.stringValue + affixMod.stringValue2, chosenValue, false);
                break;
            case AffixModifier.AffixModifierType.SynapseEffectDuration:
                synapse.Effect.IncreaseDurationBy(chosenValue);
                break;
            case AffixModifier.AffixModifierType.EffectChangeOnApplicationDamageType:
                // Takes the first on-application modifier that the effect returns for "Dmg type";
                // an empty result would throw here.
                var modifier2 = synapse.Effect.GetOnApplicationModifiers("Dmg type")[0];
                modifier2.SetValue(chosenValue);
                modifier2.SetValueModified();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Replays every recorded affix value of one synapse onto the SkillData being built, in the
    /// order the affixes and modifiers were stored. Most cost changes are percentage multiplies
    /// rounded at each step, so the order of affixes can shift the result by a point.
    /// effectSynapses is expected to line up index for index with skillData.effectData.
    /// </summary>
    public void InterpretSynapseAffixOnNeuralShaping(SkillData skillData, Synapse synapse, Synapse formSynapse, Synapse efficiencySynapse, List<Synapse> effectSynapses)
    {
        foreach (var affixData in synapse.AffixData)
        {
            foreach (AffixModifierAndChosenValue aModAndValue in affixData.affixModifiers)
            {
                switch (aModAndValue.aMod.ModifierType)
                {
                    case AffixModifier.AffixModifierType.SynapseSkillRange:
                        // Range is added only when the AoE does not follow orientation.
                        if (skillData.doesAoeFollowOrientation == false)
                            skillData.range += aModAndValue.chosenValue;
                        break;
                    case AffixModifier.AffixModifierType.SynapseAddedSkillRangeWithEffect:
                        // Adds range once if any effect synapse's method name equals stringValue.
                        var relevantSynapse = effectSynapses.Find(x => x.Effect.MethodName == aModAndValue.aMod.stringValue);
                        if (relevantSynapse != null) skillData.range += aModAndValue.chosenValue;
                        break;
                    case AffixModifier.AffixModifierType.SynapseMinSkillCD:
                        // Acts as a floor: a cooldown of 2 with a roll of 3 becomes 3, while a
                        // cooldown of 5 stays 5.
                        if (skillData.cooldown < aModAndValue.chosenValue) skillData.cooldown = aModAndValue.chosenValue;
                        break;
                    case AffixModifier.AffixModifierType.SynapseDisciplineCostReductionForEffect:
                        // The inner break stops after the first matching effect, so the reduction
                        // applies once even if several effects match.
                        foreach (var effectSynapse in effectSynapses)
                        {
                            if (effectSynapse.Effect.MethodName == aModAndValue.aMod.stringValue)
                            {
                                // Example: cost 50 at 80 becomes RoundToInt(40.0) = 40.
                                skillData.disciplineCost = Mathf.RoundToInt(skillData.disciplineCost * (aModAndValue.chosenValue * 0.01f));
                                break;
                            }
                        }
                        break;
                    case AffixModifier.AffixModifierType.SynapseAddShadowChance:
                        skillData.shadowChance += aModAndValue.chosenValue;
                        break;
                    case AffixModifier.AffixModifierType.SynapseSkillDisciplineMult:
                        skillData.disciplineCost = Mathf.RoundToInt(skillData.disciplineCost * (aModAndValue.chosenValue * 0.01f));
                        break;
                    case AffixModifier.AffixModifierType.SynapseDiscCostReductionPerRange:
                        // The range counted is the AoE's longest axis when it follows orientation,
                        // otherwise the form synapse's Range.
                        int totalRange = formSynapse.DoesFollowAoeOrientation ? formSynapse.AoE.LongestAxis : formSynapse.Range;

                        // Compounds once per range step, rounding each time. Example: cost 100 at
                        // 90 over range 3 goes 90, 81, then 72.9 which rounds to 73. A range of 0
                        // leaves the cost untouched.
                        for (int i = 0; i < totalRange; i++)
                        {
                            skillData.disciplineCost = Mathf.RoundToInt(skillData.disciplineCost * (aModAndValue.chosenValue * 0.01f));
                        }

                        break;
                    case AffixModifier.AffixModifierType.SynapseDiscCostReductionAtZeroRange:
                        // Applies only to forms with a Range of exactly 0.
                        if (formSynapse.Range == 0)
                        {
                            skillData.disciplineCost = Mathf.RoundToInt(skillData.disciplineCost * (aModAndValue.chosenValue * 0.01f));
                        }

                        break;
                    case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithSingleTarget:
                        // Single target is taken to mean the form's AoE reports IsAoe false.
                        if (!formSynapse.AoE.IsAoe)
                        {
                            skillData.disciplineCost = Mathf.RoundToInt(skillData.disciplineCost * (aModAndValue.chosenValue * 0.01f));
                        }
                        break;
                    case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithAoe:
                        if (formSynapse.AoE.IsAoe)
                        {
                            skillData.disciplineCost = Mathf.RoundToInt(skillData.disciplineCost * (aModAndValue.chosenValue * 0.01f));
                        }
                        break;
                    case AffixModifier.AffixModifierType.SynapseDisciplineCostMultPerSlottedEffect:
                        // Compounds once per slotted effect, e.g. 100 at 90 with two effects gives
                        // 90 then 81.
                        for (int i = 0; i < effectSynapses.Count; i++) skillData.disciplineCost = Mathf.RoundToInt(skillData.disciplineCost * (aModAndValue.chosenValue * 0.01f));
                        break;
                    case AffixModifier.AffixModifierType.SynapseFormEffectAttributeModMultPerEffect:
                        // i indexes both effectSynapses and skillData.effectData, so effectData
                        // needs at least as many entries.
                        for (int i = 0; i < effectSynapses.Count; i++)
                        {
                            var effectSynapse = effectSynapses[i];

                            if (effectSynapse.Effect.MethodName == aModAndValue.aMod.stringValue)
                            {
                                var effectData = skillData.effectData[i];

                                // The effectId check guards against the two lists being out of
                                // step; mismatched pairs are skipped.
                                if (effectData.effectId == effectSynapse.Effect.Name)
                                {
                                    if (effectData.effectAttributes.ContainsKey(aModAndValue.aMod.stringValue2))
                                    {
                                        // An existing attribute is scaled by the percentage, e.g.
                                        // 40 at 150 becomes 60.
                                        effectData.effectAttributes[aModAndValue.aMod.stringValue2] = Mathf.RoundToInt(effectData.effectAttributes[aModAndValue.aMod.stringValue2] *
                                            (aModAndValue.chosenValue * 0.01f));
                                    }
                                    else
                                    {
                                        // A missing attribute is created with the raw roll, not
                                        // with a scaled base.
                                        effectData.effectAttributes.Add(aModAndValue.aMod.stringValue2, aModAndValue.chosenValue);
                                    }
                                }
                            }
                        }
                        break;
                    case AffixModifier.AffixModifierType.SynapseFormEffectAttributeWithSuffixModMultPerEffect:
                        for (int i = 0; i < effectSynapses.Count; i++)
                        {
                            var effectSynapse = effectSynapses[i];

                            // Here stringValue3 is both the effect's method name to match and the
                            // prefix of the key.
                            if (effectSynapse.Effect.MethodName == aModAndValue.aMod.stringValue3)
                            {
                                var effectData = skillData.effectData[i];

                                if (effectData.effectId == effectSynapse.Effect.Name)
                                {
                                    // The key is stringValue3 + stringValue + stringValue2.
                                    if (effectData.effectAttributes.ContainsKey(aModAndValue.aMod.stringValue3 + aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2))
                                    {
                                        effectData.effectAttributes[aModAndValue.aMod.stringValue3 + aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2] =
                                            Mathf.RoundToInt(effectData.effectAttributes[aModAndValue.aMod.stringValue3 + aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2] *
                                            (aModAndValue.chosenValue * 0.01f));
                                    }
                                    else
                                    {
                                        effectData.effectAttributes.Add(aModAndValue.aMod.stringValue3 + aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2, aModAndValue.chosenValue);
                                    }
                                }
                            }
                        }
                        break;
                    case AffixModifier.AffixModifierType.FormEffectAttributeWithSuffixModMult:
                        for (int i = 0; i < effectSynapses.Count; i++)
                        {
                            var effectSynapse = effectSynapses[i];
                            var effectData = skillData.effectData[i];

                            if (effectData.effectId == effectSynapse.Effect.Name)
                            {
                                // The three filters let damage multipliers reach only effects
                                // tagged as instant damage or damage over time, heal multipliers
                                // only instant heal or heal over time, and shield multipliers only
                                // shield effects. A prefix not listed here reaches every effect.
                                if (aModAndValue.aMod.stringValue == "Damage mult on " && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.InstantDamage)) && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.Dot)))
                                    continue;
                                if (aModAndValue.aMod.stringValue == "Heal mult on " && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.InstantHeal)) && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.Hot)))
                                    continue;
                                if (aModAndValue.aMod.stringValue == "Shield mult on " && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.Shield)))
                                    continue;

                                // The key is stringValue + stringValue2. It is scaled by the
                                // percentage if present and set to the raw roll otherwise.
                                if (effectData.effectAttributes.ContainsKey(aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2))
                                {
                                    effectData.effectAttributes[aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2] = Mathf.RoundToInt(effectData.effectAttributes[aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2] *
                                        (aModAndValue.chosenValue * 0.01f));
                                }
                                else
                                {
                                    effectData.effectAttributes.Add(aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2, aModAndValue.chosenValue);
                                }
                            }
                        }
                        break;
                    case AffixModifier.AffixModifierType.SynapseEfficiencyEffectAttributeAdd:
                        for (int i = 0; i < effectSynapses.Count; i++)
                        {
                            var effectSynapse = effectSynapses[i];
                            var effectData = skillData.effectData[i];

                            if (effectData.effectId == effectSynapse.Effect.Name)
                            {
                                // Same tag filters as above, but this case adds instead of
                                // multiplying.
                                if (aModAndValue.aMod.stringValue == "Damage mult on " && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.InstantDamage)) && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.Dot)))
                                    continue;
                                if (aModAndValue.aMod.stringValue == "Heal mult on " && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.InstantHeal)) && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.Hot)))
                                    continue;
                                if (aModAndValue.aMod.stringValue == "Shield mult on " && !(effectSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.Shield)))
                                    continue;

                                // The key is stringValue alone, unlike the suffix cases.
                                if (effectData.effectAttributes.ContainsKey(aModAndValue.aMod.stringValue))
                                {
                                    effectData.effectAttributes[aModAndValue.aMod.stringValue] = Mathf.RoundToInt(effectData.effectAttributes[aModAndValue.aMod.stringValue] +
                                        aModAndValue.chosenValue);
                                }
                                else
                                {
                                    effectData.effectAttributes.Add(aModAndValue.aMod.stringValue, aModAndValue.chosenValue);
                                }
                            }
                        }
                        break;
                    case AffixModifier.AffixModifierType.SkillAttributeModAdd:
                        // Adds the roll to an existing skill attribute, or creates it with the
                        // roll as its value.
                        if (skillData.skillAttributes.ContainsKey(aModAndValue.aMod.stringValue))
                        {
                            skillData.skillAttributes[aModAndValue.aMod.stringValue] = Mathf.RoundToInt(skillData.skillAttributes[aModAndValue.aMod.stringValue] + 
                                aModAndValue.chosenValue);
                        }
                        else
                        {
                            skillData.skillAttributes.Add(aModAndValue.aMod.stringValue, aModAndValue.chosenValue);
                        }
                        break;
                    case AffixModifier.AffixModifierType.SkillAttributeModMult:
                        if (skillData.skillAttributes.ContainsKey(aModAndValue.aMod.stringValue))
                        {
                            // Scales an existing attribute by the percentage; a missing one is
                            // stored as the raw roll.
                            skillData.skillAttributes[aModAndValue.aMod.stringValue] = Mathf.RoundToInt(skillData.skillAttributes[aModAndValue.aMod.stringValue] *
                                (aModAndValue.chosenValue * 0.01f));
                        }
                        else
                        {
                            skillData.skillAttributes.Add(aModAndValue.aMod.stringValue, aModAndValue.chosenValue);
                        }
                        break;
                    case AffixModifier.AffixModifierType.SkillAttributeWithSuffixModAdd:
                        if (skillData.skillAttributes.ContainsKey(aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2))
                        {
                            skillData.skillAttributes[aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2] += aModAndValue.chosenValue;
                        }
                        else
                        {
                            // A missing suffixed attribute starts from a base of 100, so a roll of
                            // 20 stores 120.
                            skillData.skillAttributes.Add(aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2, 100 + aModAndValue.chosenValue);
                        }
                        break;
                    case AffixModifier.AffixModifierType.SkillAttributeWithSuffixModMult:
                        if (skillData.skillAttributes.ContainsKey(aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2))
                        {
                            skillData.skillAttributes[aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2] = Mathf.RoundToInt(skillData.skillAttributes[aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2] *
                                (aModAndValue.chosenValue * 0.01f));
                        }
                        else
                        {
                            // A missing suffixed attribute stores RoundToInt(100 × roll%), in
                            // effect the roll itself: 130 stores 130. An existing 120 at 150
                            // becomes 180.
                            skillData.skillAttributes.Add(aModAndValue.aMod.stringValue + aModAndValue.aMod.stringValue2, Mathf.RoundToInt(100 * (aModAndValue.chosenValue * 0.01f)));
                        }
                        break;
                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Replays recorded affix values onto skillData.skillCustomSummonParameters, creating each
    /// override collection on first use. Types not handled here, including the listed gear and form
    /// ones, change nothing in this pass.
    /// </summary>
    public void InterpretSummonAffixOnNeuralShaping(SkillData skillData, Synapse synapse, Synapse formSynapse, Synapse efficiencySynapse, List<Synapse> effectSynapses)
    {
        foreach (var affixData in synapse.AffixData)
        {
            foreach (AffixModifierAndChosenValue aModAndValue in affixData.affixModifiers)
            {
                switch (aModAndValue.aMod.ModifierType)
                {
                    case AffixModifier.AffixModifierType.SummonSkillDuration:
                        // Adds to the summon duration override, so several affixes stack.
                        skillData.skillCustomSummonParameters.summonDurationOverride += aModAndValue.chosenValue;
                        break;
                    case AffixModifier.AffixModifierType.SummonAddDischargeApCost:
                        skillData.skillCustomSummonParameters.summonSkillApCostOverride += aModAndValue.chosenValue;

                        // Keeps the discharge AP cost at least 1, e.g. an override of 2 with a
                        // roll of −3 becomes 1.
                        if (skillData.skillCustomSummonParameters.summonSkillApCostOverride <= 0)
                            skillData.skillCustomSummonParameters.summonSkillApCostOverride = 1;

                        break;
                    case AffixModifier.AffixModifierType.SummonAddPassiveEffect:
                        // The ??= creates the list only when it is still null.
                        skillData.skillCustomSummonParameters.summonPassiveEffectsOverride ??= new List<string>();
                        skillData.skillCustomSummonParameters.summonPassiveEffectsOverride.Add(aModAndValue.aMod.stringValue);
                        break;
                    case AffixModifier.AffixModifierType.SummonAttributeAdd:
                        skillData.skillCustomSummonParameters.summonAddAttributes ??= new Dictionary<string, int>();
                        // Dictionary.Add throws if the same attribute name is added a second time
                        // for this skill.
                        skillData.skillCustomSummonParameters.summonAddAttributes.Add(aModAndValue.aMod.stringValue, aModAndValue.chosenValue);
                        break;
                    case AffixModifier.AffixModifierType.SummonAttributeMult:
                        skillData.skillCustomSummonParameters.summonMultAttributes ??= new Dictionary<string, int>();
                        // Stores the raw percentage; interpreting it as a multiplier is left to
                        // whatever reads summonMultAttributes.
                        skillData.skillCustomSummonParameters.summonMultAttributes.Add(aModAndValue.aMod.stringValue, aModAndValue.chosenValue);
                        break;
                    case AffixModifier.AffixModifierType.SummonAddAutoCastOnSummoner:
                        skillData.skillCustomSummonParameters.summonAutoCastSkillsOnSummoner ??= new List<string>();
                        skillData.skillCustomSummonParameters.summonAutoCastSkillsOnSummoner.Add(aModAndValue.aMod.stringValue);
                        break;
                    case AffixModifier.AffixModifierType.GearPassiveEffectAdd:
                        break;
                    case AffixModifier.AffixModifierType.FormEffectAttributeWithSuffixModMult:
                        break;
                    case AffixModifier.AffixModifierType.SynapseFormEffectAttributeWithSuffixModMultPerEffect:
                        break;
                    default:
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Rolls one affix for gear and records it on the main or the regular affix list according to
    /// isMainAffixes. The flow matches the synapse version, with gearMult for enhancement and a
    /// value-type test from IsAffixMult. The differences are that only gloves receive direct
    /// effects (through ApplyAffixModToGear) and that list-roll modifiers recurse to roll other
    /// affixes. uniqueItemId, when given, pins list-roll counts to values stored for that unique
    /// item.
    /// </summary>
    public void InterpretGearAffixOnGeneration(Gear gear, ItemAffix affix, Tier tier, bool isMainAffixes, ProceduralGenerationScriptableObject procGenSo, 
        GameDataDatabase gameDataDatabase, string uniqueItemId = "", int overrideAffixTier = -1)
    {
        List<AffixTier> eligibleAffixTiers = affix.affixTiers.Where(x => x.minTier <= tier).ToList();

        // Same tier pick as for synapses: a random index below the eligible count, read from the
        // full tier list.
        int chosenAffixTier = overrideAffixTier > -1 ? overrideAffixTier : UnityEngine.Random.Range(0, eligibleAffixTiers.Count);
        List<Range> chosenRanges = affix.affixTiers[chosenAffixTier].valueRanges;

        // Only the target list is created here; the final Add also branches on isMainAffixes.
        if (isMainAffixes)
        {
            if (gear.MainAffixData == null) gear.MainAffixData = new List<AffixData>();
        }
        else
        {
            if (gear.AffixData == null) gear.AffixData = new List<AffixData>();
        }

        int chosenRangesCount = affix.affixModifiers.Count;

        List<AffixModifierAndChosenValue> affixModifierAndChosenValues = new List<AffixModifierAndChosenValue>();
        bool affixAffectsSynapseActivationOnly = true;

        // Null unless the gear is enhanced; used only under the matching EnhanceLevel check.
        NeuralActivityEnhancerParams neuralEnhancerParams = gear.EnhanceLevel > 0 ? procGenSo.GetNeuralEnhanceParams(gear.EnhanceLevel, false) : null;

        for (int chosenRangeIndex = 0; chosenRangeIndex < chosenRangesCount; chosenRangeIndex++)
        {
            AffixModifier affixMod = affix.affixModifiers[chosenRangeIndex];

            Range chosenRange = chosenRanges[chosenRangeIndex];
            int chosenValue = UnityEngine.Random.Range(chosenRange.min, chosenRange.max + 1);

            if (gear.EnhanceLevel > 0)
            {
                // Percentage-style types are enhanced around 100; flat types are scaled whole.
                bool isAffixValueMult = IsAffixMult(affixMod.ModifierType);

                switch (affix.enhanceMethod)
                {
                    case ItemAffix.EnhanceMethod.None:
                        break;
                    case ItemAffix.EnhanceMethod.MaxRangeAndMult:
                        // Example with gearMult 1.5: a percentage affix with max 130 gives 145; a
                        // flat affix with max 20 gives 30.
                        chosenValue = isAffixValueMult ? Mathf.RoundToInt(100f + (chosenRange.max - 100) * neuralEnhancerParams.gearMult) : 
                            Mathf.RoundToInt(chosenRange.max * neuralEnhancerParams.gearMult);
                        break;
                    case ItemAffix.EnhanceMethod.MinRangeAndDivide:
                        // Example: min 80 with gearMult 1.5 gives 70.
                        chosenValue = Mathf.RoundToInt(100f - ((100f - (chosenRange.min)) * neuralEnhancerParams.gearMult));
                        break;
                    case ItemAffix.EnhanceMethod.Mult:
                        // Unlike the synapse path, this scales the rolled value rather than the
                        // max. Example with gearMult 1.5: a percentage roll of 120 gives 130; a
                        // flat roll of 10 gives 15.
                        chosenValue = isAffixValueMult ? Mathf.RoundToInt(100f + (chosenValue - 100) * neuralEnhancerParams.gearMult) : 
                            Mathf.RoundToInt(chosenValue * neuralEnhancerParams.gearMult);
                        break;
                    case ItemAffix.EnhanceMethod.MaxRangeAndAddOne:
                        chosenValue = chosenRange.max + 1;
                        break;
                }
            }

            // The rolled value is used as a count of affixes to draw from the ';'-separated id
            // list in stringValue.
            if (affixMod.ModifierType == AffixModifier.AffixModifierType.RollAffixFromList)
            {
                // For a unique item, the count stored for this affix and modifier index replaces
                // the roll. The main-affix data is searched first, then the regular data; if
                // neither has the affix id, the roll stands.
                if (!string.IsNullOrEmpty(uniqueItemId))
                {
                    var uniqueGearData = (UniqueGearData)gameDataDatabase.GetUniqueItemDataInstance(uniqueItemId);
                    var uniqueMainAffixData = uniqueGearData.GetMainAffixData(gear.EnhanceLevel);
                    var uniqueAffixData = uniqueGearData.GetAffixData(gear.EnhanceLevel);
                    var uniqueAffix = uniqueMainAffixData.Find(x => x.affixId == affix.Id);

                    if (uniqueAffix != null)
                    {
                        chosenValue = uniqueAffix.affixModifiers[chosenRangeIndex].chosenValue;
                    }
                    else
                    {
                        uniqueAffix = uniqueAffixData.Find(x => x.affixId == affix.Id);
                        if (uniqueAffix != null) chosenValue = uniqueAffix.affixModifiers[chosenRangeIndex].chosenValue;
                    }
                }

                var chosenAffixes = affixMod.stringValue.Split(';');
                // Never draws more than the list holds: a count of 5 over 3 ids draws 3.
                var chosenAffixCount = Mathf.Min(chosenValue, chosenAffixes.Length);

                // A count of zero or less ends the call without recording anything for this affix.
                if (chosenAffixCount <= 0)
                    return;

                // Sorting by a random key per entry shuffles the list, so the picks are different
                // positions of the list. Each pick is rolled and recorded by a recursive call with
                // no unique id, so its own values are random.
                foreach (var chosenAffix in chosenAffixes.OrderBy(x => UnityEngine.Random.Range(0, 100)).Take(chosenAffixCount).ToList())
                {
                    var affixInstance = gameDataDatabase.GetAffixInstance(chosenAffix);
                    InterpretGearAffixOnGeneration(gear, affixInstance, tier, isMainAffixes, procGenSo, gameDataDatabase, "");
                }

                // Returns right away, so the list-roll affix itself adds no AffixData entry; the
                // nested calls record what they rolled.
                return;
            }
            else if (affixMod.ModifierType == AffixModifier.AffixModifierType.RollAffixFromListNonExclusive)
            {
                if (!string.IsNullOrEmpty(uniqueItemId))
                {
                    var uniqueGearData = (UniqueGearData)gameDataDatabase.GetUniqueItemDataInstance(uniqueItemId);
                    var uniqueMainAffixData = uniqueGearData.GetMainAffixData(gear.EnhanceLevel);
                    var uniqueAffixData = uniqueGearData.GetAffixData(gear.EnhanceLevel);
                    var uniqueAffix = uniqueMainAffixData.Find(x => x.affixId == affix.Id);

                    if (uniqueAffix != null)
                    {
                        chosenValue = uniqueAffix.affixModifiers[chosenRangeIndex].chosenValue;
                    }
                    else
                    {
                        uniqueAffix = uniqueAffixData.Find(x => x.affixId == affix.Id);
                        if (uniqueAffix != null) chosenValue = uniqueAffix.affixModifiers[chosenRangeIndex].chosenValue;
                    }
                }

                var chosenAffixes = affixMod.stringValue.Split(';');
                var chosenAffixCount = Mathf.Min(chosenValue, chosenAffixes.Length);

                if (chosenAffixCount <= 0)
                    return;

                for (int i = 0; i < chosenAffixCount; i++)
                {
                    // No entry is removed between picks, unlike the shuffled variant above.
                    var affixInstance = gameDataDatabase.GetAffixInstance(chosenAffixes.GetRandom());
                    InterpretGearAffixOnGeneration(gear, affixInstance, tier, isMainAffixes, procGenSo, gameDataDatabase, "");
                }

                return;
            }

            // Only ordinary modifiers reach this point; both list-roll types have returned.
            affixModifierAndChosenValues.Add(new (affixMod, chosenValue));

            // Has an effect only on gloves; other gear just keeps the recorded values.
            ApplyAffixModToGear(gear, affixMod, chosenValue);

            switch (affixMod.ModifierType)
            {
                // Only these three types clear the activation-only flag for gear. The cost flag is
                // always false for gear.
                case AffixModifier.AffixModifierType.EffectModifierAddition:
                case AffixModifier.AffixModifierType.EffectModifierMultiplication:
                case AffixModifier.AffixModifierType.EffectModifierMultiplicationForFloatMults:
                    affixAffectsSynapseActivationOnly = false;
                    break;
                default:
                    break;
            }
        }

        // Records the same fields as the synapse path, with the awareness flag fixed to false.
        if (isMainAffixes)
            gear.MainAffixData.Add(new AffixData(affix.Id, affixAffectsSynapseActivationOnly, false, chosenAffixTier, affixModifierAndChosenValues, false
                , affix.isNegative, false, affix.enhanceMethod != ItemAffix.EnhanceMethod.None, false, false));
        else
            gear.AffixData.Add(new AffixData(affix.Id, affixAffectsSynapseActivationOnly, false, chosenAffixTier, affixModifierAndChosenValues, false
                , affix.isNegative, false, affix.enhanceMethod != ItemAffix.EnhanceMethod.None, false, false));
    }
    /// <summary>
    /// Applies effect modifier edits to a glove's auto-attack effect. Other gear types and other
    /// modifier types change nothing. The bucket and index come from supportIntValues as in
    /// ApplyAffixModToSynapse.
    /// </summary>
    public void ApplyAffixModToGear(Gear gear, AffixModifier affixMod, int chosenValue)
    {
        if(gear.Type != GearType.Gloves)
            return;

        switch (affixMod.ModifierType)
        {
            case AffixModifier.AffixModifierType.EffectModifierAddition:
                var modifiers = ReturnProperModifiers(affixMod.supportIntValues[0], gear.GloveAutoAttackEffect);

                if (modifiers.Length > affixMod.supportIntValues[1])
                {
                    var modifier = modifiers[affixMod.supportIntValues[1]];

                    // Pattern matching unboxes to long or int; any other value is cast to float.
                    if (modifier.Value is long l) modifier.SetValue(l + chosenValue);
                    else if (modifier.Value is int i) modifier.SetValue(i + chosenValue);
                    else modifier.SetValue((float)modifier.Value + chosenValue);

                    modifier.SetValueModified();
                }

                break;
            case AffixModifier.AffixModifierType.EffectModifierMultiplication:
                var modifiers2 = ReturnProperModifiers(affixMod.supportIntValues[0], gear.GloveAutoAttackEffect);

                if (modifiers2.Length > affixMod.supportIntValues[1])
                {
                    var modifier = modifiers2[affixMod.supportIntValues[1]];

                    // Percentage multiply, e.g. an int 40 at 125 becomes 50.
                    if (modifier.Value is long l) modifier.SetValue(Mathf.RoundToInt(l * (chosenValue * 0.01f)));
                    else if (modifier.Value is int i) modifier.SetValue(Mathf.RoundToInt(i * (chosenValue * 0.01f)));
                    else modifier.SetValue((float)modifier.Value * (chosenValue * 0.01f));

                    modifier.SetValueModified();
                }

                break;
            case AffixModifier.AffixModifierType.EffectModifierMultiplicationForFloatMults:
                var modifiers3 = ReturnProperModifiers(affixMod.supportIntValues[0], gear.GloveAutoAttackEffect);

                foreach (var mod in modifiers3)
                {
                    // Same rule as the synapse version: only float multipliers, scaling their
                    // distance from 1 and skipping increases below 1 and decreases above 1.
                    if (!(mod.Value is long) && !(mod.Value is int))
                    {
                        if (!((chosenValue > 100) && ((float)mod.Value < 1f)))
                        {
                            if (!((chosenValue < 100) && ((float)mod.Value > 1f)))
                            {
                                mod.SetValue(1f + ((float)mod.Value - 1f) * (chosenValue * 0.01f));
                                mod.SetValueModified();
                            }
                        }
                    }
                }

                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Maps a bucket index to one of the effect's modifier arrays: 0 on application, 1 duration, 2
    /// on ending. Any other value, negative ones included, selects the on-tick modifiers. The array
    /// itself is returned, not a copy.
    /// </summary>
    private Modifier[] ReturnProperModifiers(int bucketIndex, Effect effect)
    {
        Modifier[] modifiersPointer = null;

        if (bucketIndex == 0)
        {
            modifiersPointer = effect.OnApplicationModifiers;
        }
        else if (bucketIndex == 1)
        {
            modifiersPointer = effect.DurationModifiers;
        }
        else if (bucketIndex == 2)
        {
            modifiersPointer = effect.OnEndingModifiers;
        }
        else
        {
            modifiersPointer = effect.OnTickModifiers;
        }

        return modifiersPointer;
    }

    /// <summary>
    /// Reports whether a modifier type's values are percentages centred on 100, so that gear
    /// enhancement scales only the part above or below 100.
    /// </summary>
    public static bool IsAffixMult(AffixModifier.AffixModifierType modifierType)
    {
        bool result = false;

        switch (modifierType)
        {
            case AffixModifier.AffixModifierType.EffectModifierMultiplication:
            case AffixModifier.AffixModifierType.SynapseSkillDisciplineMult:
            case AffixModifier.AffixModifierType.SynapseSynapseDisciplineMult:
            case AffixModifier.AffixModifierType.EffectAttributeModMult:
            case AffixModifier.AffixModifierType.SynapseFormEffectAttributeModMultPerEffect:
            case AffixModifier.AffixModifierType.EffectModifierMultiplicationForFloatMults:
            case AffixModifier.AffixModifierType.EffectAttributeWithSuffixModMult:
            case AffixModifier.AffixModifierType.GearAttributeMult:
            case AffixModifier.AffixModifierType.FormEffectAttributeWithSuffixModMult:
            case AffixModifier.AffixModifierType.SynapseFormEffectAttributeWithSuffixModMultPerEffect:
            case AffixModifier.AffixModifierType.SummonAttributeMult:
            case AffixModifier.AffixModifierType.GearAttributeMultWithSuffix:
                result = true;
                break;
            default:
                break;
        }

        return result;
    }

    /// <summary>
    /// Walks the sorted keys in ascending order and returns the largest key not above
    /// targetPowerLevel. It returns 0 when the target is below every key or the dictionary is
    /// empty. Example: keys 10, 20, 30 give 20 for a target of 25, 30 for 30, and 0 for 5.
    /// </summary>
    private int ReturnChosenPowerLevel(int targetPowerLevel, SortedDictionary<int, List<Range>> modRangesPerPowerLevel)
    {
        int chosenPowerLevel = 0;

        foreach (var key in modRangesPerPowerLevel.Keys)
        {
            // The keys ascend, so the first key above the target ends the search.
            if (targetPowerLevel < key)
            {
                break;
            }
            else if (targetPowerLevel == key)
            {
                chosenPowerLevel = key;
                break;
            }
            else
            {
                // Remembers the latest key below the target as the fallback in case no exact match
                // follows.
                chosenPowerLevel = key;
            }
        }

        return chosenPowerLevel;
    }
}
