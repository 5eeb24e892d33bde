using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Patterns;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Stat buffs and debuffs (modifiers of the target's stats under the effect's tag), the stances
    /// that are sets of them, AP and awareness gains, and cooldown effects.
    /// </summary>
    public partial class EffectInterpreter
    {
        #region Buffs and debuffs
        /// <summary>
        /// Each duration modifier multiplies the stat it names (a ratio around 1, as "Damage
        /// multiplier" 1.25), made stronger by the caster's, the effect's and the skill's power.
        /// </summary>
        private void BuffOrDebuffMultiplierApplication(EffectParameterWrapper param)
        {
            if (RecordOnlyWhenSimulating(param))
                return;
            foreach (IGrouping<string, Modifier> group in NumericDurationGroups(param.Effect))
            {
                float value = 1f + group.Sum(x => ToFloat(ValueOf(x)) - 1f);
                float scaled = value;
                if (HasRealCaster(param))
                {
                    scaled += _entityAttributeInterpreter.ApplyMultiplicativeStatBuffOrDebuffModifiers(value, param);
                    scaled += _effectAttributeInterpreter.ApplyMultiplicativeStatBuffOrDebuffEffectAttributes(value, param);
                    scaled += _skillAttributeInterpreter.ApplyMultiplicativeStatBuffOrDebuffEffectAttributes(value, param);
                }
                SetMultiplicativeModifier(param.Target, group.Key, param.Effect.Tag, Mathf.Max(0f, scaled));
            }
        }

        private void BuffOrDebuffMultiplierRemoval(EffectParameterWrapper param)
        {
            RemoveDurationStatModifiers(param);
        }

        /// <summary>
        /// Each duration modifier adds its points to the stat it names (as "Damage reduction" 15),
        /// made stronger by the caster's, the effect's and the skill's power.
        /// </summary>
        private void BuffOrDebuffAdditiveApplication(EffectParameterWrapper param)
        {
            if (RecordOnlyWhenSimulating(param))
                return;
            foreach (IGrouping<string, Modifier> group in NumericDurationGroups(param.Effect))
            {
                float value = group.Sum(x => ToFloat(ValueOf(x)));
                float scaled = value;
                if (HasRealCaster(param))
                {
                    scaled += _entityAttributeInterpreter.ApplyAdditiveStatBuffOrDebuffModifiers(value, param);
                    scaled += _effectAttributeInterpreter.ApplyAdditiveStatBuffOrDebuffEffectAttributes(value, param);
                    scaled += _skillAttributeInterpreter.ApplyAdditiveStatBuffOrDebuffEffectAttributes(value, param);
                }
                SetAdditiveModifier(param.Target, group.Key, param.Effect.Tag, (long)Math.Round(scaled));
            }
        }

        private void BuffOrDebuffAdditiveRemoval(EffectParameterWrapper param)
        {
            RemoveDurationStatModifiers(param);
        }

        /// <summary>
        /// Haste and slow add their "Move speed" (the power bonuses leave movement alone).
        /// </summary>
        private void HasteApplication(EffectParameterWrapper param) { BuffOrDebuffAdditiveApplication(param); }
        private void HasteRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }

        /// <summary>
        /// A slow never takes a unit's movement below nothing.
        /// </summary>
        private void SlowApplication(EffectParameterWrapper param)
        {
            BuffOrDebuffAdditiveApplication(param);
            Attribute moveSpeed = param.Target.TryGetAttribute("Move speed");
            if (moveSpeed != null && moveSpeed.CurrentValue < 0)
                moveSpeed.CurrentValue = 0;
        }

        private void SlowRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }

        /// <summary>
        /// The stances are sets of stat changes held in their duration modifiers: ratios multiply,
        /// whole numbers add (Berzerk: more damage, less reduction; Trance: more DoT, less reduction;
        /// Avatar: more healing and shielding; Shelter: more reduction and shielding, less damage).
        /// </summary>
        private void BerzerkApplication(EffectParameterWrapper param) { StanceApplication(param); }
        private void BerzerkRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }
        private void TranceApplication(EffectParameterWrapper param) { StanceApplication(param); }
        private void TranceRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }
        private void AvatarApplication(EffectParameterWrapper param) { StanceApplication(param); }
        private void AvatarRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }
        private void ShelterApplication(EffectParameterWrapper param) { StanceApplication(param); }
        private void ShelterRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }

        /// <summary>
        /// A panicked entity loses its composure: its stat changes apply and its pending cast is
        /// broken off.
        /// </summary>
        private void PanickedApplication(EffectParameterWrapper param) { StanceApplication(param); Interrupt(param.Target, EffectInterruptType.all); }
        private void PanickedRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }

        /// <summary>
        /// Apotheosis lowers skill costs by one (see TranspositionCalculations) besides its stats.
        /// </summary>
        private void ApotheosisApplication(EffectParameterWrapper param) { FlagApplication(param, APOTHEOSIS); ApplyDurationStatModifiers(param, true); }
        private void ApotheosisRemoval(EffectParameterWrapper param) { FlagRemoval(param, APOTHEOSIS); }

        private void StanceApplication(EffectParameterWrapper param)
        {
            if (!RecordOnlyWhenSimulating(param))
                ApplyDurationStatModifiers(param, true);
        }

        private bool RecordOnlyWhenSimulating(EffectParameterWrapper param)
        {
            if (param.skillSimulationResult == null)
                return false;
            param.skillSimulationResult.ApplyEffect(param.Target.EID, param.Effect.MethodName);
            return true;
        }

        private static IEnumerable<IGrouping<string, Modifier>> NumericDurationGroups(Effect effect)
        {
            if (effect.DurationModifiers == null)
                return Enumerable.Empty<IGrouping<string, Modifier>>();
            return effect.DurationModifiers.Where(x => !(ValueOf(x) is string)).GroupBy(x => x.ModifiedAttribute);
        }
        #endregion

        #region Action points and awareness
        /// <summary>
        /// Gives back its "Available instants" AP; "Restore ap on " + a status adds the attribute's
        /// extra when the target has that status.
        /// </summary>
        private void RestoreApApplication(EffectParameterWrapper param)
        {
            int restored = (int)SumLong(param.Effect.GetOnApplicationModifiers(TranspositionActor.AVAILABLE_INSTANTS));
            foreach (KeyValuePair<string, IEffectAttribute> status in param.Target.StatusComponent.EffectAttributes)
            {
                string key = EffectApplicationAttributes.RESTORE_AP_ON + status.Key;
                if (param.Effect.HasAttribute(key) && status.Value.HasValue())
                    restored += param.Effect.EffectApplicationAttributes.GetEffectAttribute(key) - 100;
            }
            RestoreApGeneric(restored, param.Target);
        }

        /// <summary>
        /// Gives back the AP the cast cost plus the first "Available instants", at most the second.
        /// </summary>
        private void RestoreApCostPlusApplication(EffectParameterWrapper param)
        {
            List<Modifier> values = param.Effect.GetOnApplicationModifiers(TranspositionActor.AVAILABLE_INSTANTS);
            long plus = values.Count > 0 ? ToLong(ValueOf(values[0])) : 0;
            long restored = (param.action?.APCost ?? 0) + plus;
            if (values.Count > 1)
                restored = Math.Min(restored, ToLong(ValueOf(values[1])));
            RestoreApGeneric((int)restored, param.Target);
        }

        /// <summary>
        /// Charges its "Charged instants": unspent AP set aside, which become available again at the
        /// next turn.
        /// </summary>
        private void Charge(EffectParameterWrapper param)
        {
            if (!(param.Target is TranspositionActor actor))
                return;
            long max = actor.GetAttribute(TranspositionActor.AVAILABLE_INSTANTS).MaxValue;
            long available = actor.GetAttribute(TranspositionActor.AVAILABLE_INSTANTS).CurrentValue;
            long charged = actor.GetAttribute(TranspositionActor.CHARGED_INSTANTS).CurrentValue;
            long used = actor.GetAttribute(TranspositionActor.USED_INSTANTS).CurrentValue;
            long toCharge = Math.Min(SumLong(param.Effect.GetOnApplicationModifiers(TranspositionActor.CHARGED_INSTANTS)), Math.Max(0, max - available - charged - used));
            if (toCharge <= 0)
                return;
            actor.SetAttribute(TranspositionActor.CHARGED_INSTANTS, charged + toCharge, false);
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_AP, actor, null);
        }

        /// <summary>
        /// Rhythm raises the max AP by its "Available instants" while it lasts.
        /// </summary>
        private void RhytmicApplication(EffectParameterWrapper param)
        {
            long bonus = SumLong(param.Effect.GetDurationModifiers(TranspositionActor.AVAILABLE_INSTANTS));
            Counter(param.Target, RHYTMIC).AddSource(param.Effect.Tag, bonus, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
            SetAdditiveModifier(param.Target, TranspositionActor.AVAILABLE_INSTANTS, param.Effect.Tag, bonus);
        }

        private void RhytmicRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, RHYTMIC).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
            RemoveModifiers(param.Target, TranspositionActor.AVAILABLE_INSTANTS, param.Effect.Tag);
        }

        /// <summary>
        /// An awake entity gets its on-tick "Available instants" back at each of its turns.
        /// </summary>
        private void AwakeApplication(EffectParameterWrapper param)
        {
            Counter(param.Target, AWAKE).AddSource(param.Effect.Tag, SumLong(param.Effect.GetOnTickModifiers(TranspositionActor.AVAILABLE_INSTANTS)), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void AwakeRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, AWAKE).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        private void AwakeTick(EffectParameterWrapper param)
        {
            RestoreApGeneric((int)Counter(param.Target, AWAKE).GetSourceValue(param.Effect.Tag), param.Target);
            CallbackNotify(AudioVisualEventOrchestrator.EFFECT_TICK, param, null);
        }

        /// <summary>
        /// A power-hungry entity holds its "Power hungry" value as added effect power.
        /// </summary>
        private void PowerHungryApplication(EffectParameterWrapper param)
        {
            long power = FindLong(param.Effect, POWER_HUNGRY, 0);
            Counter(param.Target, POWER_HUNGRY).AddSource(param.Effect.Tag, power, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
            SetAdditiveModifier(param.Target, EFFECT_POWER, param.Effect.Tag, power);
        }

        private void PowerHungryRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, POWER_HUNGRY).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
            RemoveModifiers(param.Target, EFFECT_POWER, param.Effect.Tag);
        }

        /// <summary>
        /// Fills the awareness gauge by its "Awareness" points (CLARITY_AWARENESS_FILLING_VALUE
        /// without one).
        /// </summary>
        private void AddAwarenessApplication(EffectParameterWrapper param)
        {
            if (!(param.Target is TranspositionActor actor))
                return;
            actor.AddToAwarenessGauge((int)FindLong(param.Effect, "Awareness", CLARITY_AWARENESS_FILLING_VALUE));
            CallbackNotify(AudioVisualEventOrchestrator.AWARENESS_CHANGE, actor, null);
        }
        #endregion

        #region Cooldowns and skill uses
        /// <summary>
        /// Shortens every cooldown by "Reduce cds" (and by one more on a lucky roll). A skill brought
        /// to zero may shield the target, and enough of them give AP back, as the effect's
        /// attributes say.
        /// </summary>
        private void ReduceCooldownsApplication(EffectParameterWrapper param)
        {
            List<Skill> skills = param.Target.GetSkills();
            if (skills == null)
                return;
            EffectApplicationAttributes attributes = param.Effect.EffectApplicationAttributes;
            int turns = (int)FindLong(param.Effect, REDUCE_COOLDOWNS, 1);
            int reachedZero = 0;
            foreach (Skill skill in skills)
            {
                if (skill.CurrentCooldown <= 0)
                    continue;
                int reduction = turns;
                if (param.Effect.HasAttribute(EffectApplicationAttributes.CHANCE_TO_REDUCE_CD_ONE_MORE)
                    && UnityEngine.Random.Range(0, 100) < attributes.GetEffectAttribute(EffectApplicationAttributes.CHANCE_TO_REDUCE_CD_ONE_MORE) - 100)
                    reduction++;
                skill.DecreaseCooldownBy(reduction);
                if (skill.CurrentCooldown <= 0)
                    reachedZero++;
            }

            if (reachedZero > 0 && param.Effect.HasAttribute(EffectApplicationAttributes.REDUCING_CD_TO_ZERO_GRANTS_SHIELD))
                GrantShield(param.caster, param.Target, reachedZero * (long)(attributes.GetEffectAttribute(EffectApplicationAttributes.REDUCING_CD_TO_ZERO_GRANTS_SHIELD) - 100));
            if (param.Effect.HasAttribute(EffectApplicationAttributes.REFUND_AP_IF_AT_LEAST_X_CD_REACH_ZERO)
                && reachedZero >= attributes.GetEffectAttribute(EffectApplicationAttributes.REFUND_AP_IF_AT_LEAST_X_CD_REACH_ZERO) - 100)
                RestoreApGeneric(param.action?.APCost ?? 1, param.caster);
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_PLAYER_SKILL, param.Target, null);
        }

        /// <summary>
        /// Ends the cooldown of the skill the "Skill" modifier names.
        /// </summary>
        private void ResetCdForSpecificApplication(EffectParameterWrapper param)
        {
            string skillId = FirstString(param.Effect.GetOnApplicationModifiers("Skill"));
            foreach (Skill skill in param.Target.GetSkills()?.Where(x => x.Id == skillId || (skillId != null && x.Id.Contains(skillId))) ?? Enumerable.Empty<Skill>())
                skill.DecreaseCooldownTo(0);
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_PLAYER_SKILL, param.Target, null);
        }

        /// <summary>
        /// Every skill may be used again this turn as if it had not been.
        /// </summary>
        private void ResetSkillUseApplication(EffectParameterWrapper param)
        {
            if (param.Target is TranspositionActor actor)
                actor.ResetNumberOfSkillUsesPerTurn();
            param.Target.StatusComponent.ResetSkillUsageCount();
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_PLAYER_SKILL, param.Target, null);
        }

        /// <summary>
        /// Shortens every timed lasting effect of the target by "Abbreviate" turns (1 without one).
        /// </summary>
        private void AbbreviateApplication(EffectParameterWrapper param)
        {
            param.Target.StatusComponent.DecreaseLastingEffectDurBy((int)Math.Max(1, FindLong(param.Effect, ABBREVIATE, 1)));
        }

        /// <summary>
        /// Removes the lasting effect the "Effect" modifier names, even one held from an aura.
        /// </summary>
        private void RemoveSpecificEffectApplication(EffectParameterWrapper param)
        {
            string methodName = FirstString(param.Effect.GetOnApplicationModifiers("Effect"));
            if (string.IsNullOrEmpty(methodName))
                return;
            if (param.skillSimulationResult != null)
                param.skillSimulationResult.RemoveEffect(param.Target.EID, methodName);
            else
                param.Target.StatusComponent.RemoveAnyEffect(methodName, false, false, true);
        }
        #endregion
    }
}
