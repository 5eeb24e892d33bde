using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Patterns;
using Mitevel.Utility;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// The six afflictions (damage over time held per caster), regeneration, the effects that clear
    /// others away, and the stored-damage effects (shriek, analysis, innocence).
    /// </summary>
    public partial class EffectInterpreter
    {
        /// <summary>
        /// The stat debuffs Fortify clears.
        /// </summary>
        private static readonly string[] STAT_DEBUFFS =
        {
            DAMAGE_DOWN, DAMAGE_REDUCTION_DOWN, DOT_DOWN, DOT_RES_DOWN, HEALING_DOWN, MOVESPEED_DOWN, BRITTLE, DEFILE
        };

        /// <summary>
        /// Stack limit for the affliction that stacks by nature (Toxic).
        /// </summary>
        private const int NATURAL_AFFLICTION_STACK_LIMIT = 99;

        #region Afflictions
        private void PoisonApplication(EffectParameterWrapper param) { AfflictionApplication(param, "Hp"); }
        private void PoisonRemoval(EffectParameterWrapper param) { AfflictionRemoval(param); }
        private void PoisonTick(EffectParameterWrapper param) { AfflictionTick(param, "Hp", DamageType.grief); }

        private void ToxicApplication(EffectParameterWrapper param) { AfflictionApplication(param, "Hp"); }
        private void ToxicRemoval(EffectParameterWrapper param) { AfflictionRemoval(param); }
        private void ToxicTick(EffectParameterWrapper param) { AfflictionTick(param, "Hp", DamageType.grief); }

        private void BleedApplication(EffectParameterWrapper param) { AfflictionApplication(param, "Hp"); }
        private void BleedRemoval(EffectParameterWrapper param) { AfflictionRemoval(param); }
        private void BleedTick(EffectParameterWrapper param) { AfflictionTick(param, "Hp", DamageType.pain); }

        private void FractureApplication(EffectParameterWrapper param) { AfflictionApplication(param, "Hp"); }
        private void FractureRemoval(EffectParameterWrapper param) { AfflictionRemoval(param); }
        private void FractureTick(EffectParameterWrapper param) { AfflictionTick(param, "Hp", DamageType.pain); }

        /// <summary>
        /// Oppress also marks its victim on the caster, whose death frees the victim.
        /// </summary>
        private void OppressApplication(EffectParameterWrapper param)
        {
            AfflictionApplication(param, "Hp");
            if (param.skillSimulationResult == null && param.caster != null && !param.caster.StatusComponent.OppressTargets.Contains(param.Target.EID))
                param.caster.StatusComponent.OppressTargets.Add(param.Target.EID);
        }

        private void OppressRemoval(EffectParameterWrapper param)
        {
            AfflictionRemoval(param);
            param.caster?.StatusComponent.OppressTargets.Remove(param.Target.EID);
        }

        /// <summary>
        /// An oppressed entity that spends AP beyond its max suffers more: each such AP multiplies
        /// the tick by OPPRESS_MULT_PER_AP_BEYOND_MAX, for at most OPPRESS_MULT_MAX_AP_SCALING_COUNT
        /// of them.
        /// </summary>
        private void OppressTick(EffectParameterWrapper param)
        {
            long maxAp = param.Target.TryGetAttribute(TranspositionActor.AVAILABLE_INSTANTS)?.MaxValue ?? 0;
            int beyond = Mathf.Clamp(param.Target.StatusComponent.InstantsSpentThisTurn - (int)maxAp, 0, OPPRESS_MULT_MAX_AP_SCALING_COUNT);
            float saved = param.multiplier;
            param.multiplier = (saved == 0 ? 100f : saved) * Mathf.Pow(OPPRESS_MULT_PER_AP_BEYOND_MAX, beyond);
            AfflictionTick(param, "Hp", DamageType.fear);
            param.multiplier = saved;
        }

        /// <summary>
        /// Hyper-empathy ticks in percent of the victim's max Hp ("Hp percent"), each tick at most
        /// HYPEREMPATHY_CAP, and marks the victim on the caster.
        /// </summary>
        private void HyperempathyApplication(EffectParameterWrapper param)
        {
            AfflictionApplication(param, "Hp percent");
            if (param.skillSimulationResult == null && param.caster != null && !param.caster.StatusComponent.HyperEmpathyTargets.Contains(param.Target.EID))
                param.caster.StatusComponent.HyperEmpathyTargets.Add(param.Target.EID);
        }

        private void HyperempathyRemoval(EffectParameterWrapper param)
        {
            AfflictionRemoval(param);
            param.caster?.StatusComponent.HyperEmpathyTargets.Remove(param.Target.EID);
        }

        private void HyperempathyTick(EffectParameterWrapper param)
        {
            AfflictionTick(param, "Hp percent", DamageType.fear);
        }

        /// <summary>
        /// An affliction is held per caster (the source is the caster's EID): the rolled tick value
        /// is one stack, Toxic stacks by nature and the others as far as the caster side's "Effect
        /// stacks" allow, keeping the strongest.
        /// </summary>
        private void AfflictionApplication(EffectParameterWrapper param, string tickAttribute)
        {
            List<Modifier> tickModifiers = param.Effect.GetOnTickModifiers(tickAttribute);
            string method = param.Effect.MethodName;
            if (param.skillSimulationResult != null)
            {
                param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).ApplyEffect(method, RollValue(tickModifiers, false));
                param.skillSimulationResult.BestResult.GetOrCreateEID(param.Target.EID).ApplyEffect(method, RollValue(tickModifiers, true));
                return;
            }

            // Under the caster side's "Maximum afflictions", a target holding that many kinds loses
            // the same one (to be replaced) or its oldest first.
            long maxAfflictions = param.caster?.TryGetAttribute("Maximum afflictions")?.CurrentValue ?? 0;
            if (maxAfflictions > 0 && param.Target.StatusComponent.GetUniqueAfflictionCount() >= maxAfflictions)
                param.Target.StatusComponent.RemoveSameOrOldestAffliction(method);

            bool stacksNaturally = Effect.IsNaturallyStackingAffliction(method);
            int limit = stacksNaturally ? NATURAL_AFFLICTION_STACK_LIMIT : StackLimit(param.Target, method, 1);
            Counter(param.Target, method).AddSource(AfflictionSource(param), RollValue(tickModifiers), AfflictionCalculation(method), limit);
        }

        private void AfflictionRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, param.Effect.MethodName).RemoveSource(AfflictionSource(param), AfflictionCalculation(param.Effect.MethodName));
        }

        /// <summary>
        /// One tick: what this caster's stacks hold (or, previewing, the effect's own range), scaled
        /// by the tick multiplier, which counts in percent of one tick (its sign only marks the
        /// early removal tick). Percent afflictions are counted on the victim's max Hp.
        /// </summary>
        private void AfflictionTick(EffectParameterWrapper param, string tickAttribute, DamageType type)
        {
            long value = param.skillSimulationResult != null
                ? RollValue(param.Effect.GetOnTickModifiers(tickAttribute), false)
                : Counter(param.Target, param.Effect.MethodName).GetSourceValue(AfflictionSource(param));
            if (value <= 0)
                return;

            if (tickAttribute == "Hp percent")
            {
                value = (long)(param.Target.GetAttribute("Hp").MaxValue * value * 0.01f * PercentScaling(param.Target, true));
                value = (long)Mathf.Min(value, HYPEREMPATHY_CAP);
            }

            float saved = param.multiplier;
            param.multiplier = saved == 0 ? 1f : Math.Abs(saved) * 0.01f;
            DealTickDamage(param, value, type);
            param.multiplier = saved;
        }

        private static string AfflictionSource(EffectParameterWrapper param)
        {
            return param.caster != null ? param.caster.EID.ToString() : param.Effect.Tag;
        }

        private static IntEffectAttribute.CalculationMethod AfflictionCalculation(string method)
        {
            return Effect.IsNaturallyStackingAffliction(method) ? IntEffectAttribute.CalculationMethod.ADD : IntEffectAttribute.CalculationMethod.HIGHEST_VALUE;
        }
        #endregion

        #region Regeneration
        /// <summary>
        /// Heals the summed on-tick "Hp" each turn while it lasts.
        /// </summary>
        private void RegenApplication(EffectParameterWrapper param)
        {
            long heal = SumLong(param.Effect.GetOnTickModifiers("Hp"));
            if (param.skillSimulationResult != null)
            {
                param.skillSimulationResult.ApplyEffect(param.Target.EID, REGEN, heal, heal);
                return;
            }
            Counter(param.Target, REGEN).AddSource(param.Effect.Tag, heal, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void RegenRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, REGEN).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        private void RegenTick(EffectParameterWrapper param)
        {
            long heal = Counter(param.Target, REGEN).GetSourceValue(param.Effect.Tag);
            if (param.skillSimulationResult != null)
            {
                SimulateHeal(param, heal, heal);
                return;
            }
            if (HealEntity(param, param.Target, ComputeHeal(param, heal)) > 0)
                CallbackNotify(AudioVisualEventOrchestrator.EFFECT_TICK, param, null);
        }
        #endregion

        #region Clearing
        /// <summary>
        /// Clears poison, toxin and infection.
        /// </summary>
        private void DecontaminateApplication(EffectParameterWrapper param)
        {
            RemoveMatchingEffects(param, x => x == POISON || x == TOXIC || x == INFECT);
        }

        /// <summary>
        /// Clears the disables.
        /// </summary>
        private void RecuperateApplication(EffectParameterWrapper param)
        {
            RemoveMatchingEffects(param, Effect.IsDisable);
        }

        /// <summary>
        /// Clears the afflictions.
        /// </summary>
        private void TherapyApplication(EffectParameterWrapper param)
        {
            RemoveMatchingEffects(param, Effect.IsAffliction);
        }

        /// <summary>
        /// Clears the stat debuffs.
        /// </summary>
        private void FortifyApplication(EffectParameterWrapper param)
        {
            RemoveMatchingEffects(param, x => STAT_DEBUFFS.Contains(x));
        }

        /// <summary>
        /// Clears every negative effect; per cleared effect the target may be shielded, and its
        /// cooldowns or AP given back, as the effect's attributes say.
        /// </summary>
        private void CleanseApplication(EffectParameterWrapper param)
        {
            int cleared = RemoveMatchingEffects(param, Effect.IsNegativeEffect);
            if (cleared == 0 || param.skillSimulationResult != null)
                return;

            EffectApplicationAttributes attributes = param.Effect.EffectApplicationAttributes;
            if (param.Effect.HasAttribute(EffectApplicationAttributes.SHIELD_FOR_EACH_CLEANSE))
                GrantShield(param.caster, param.Target, cleared * (long)(attributes.GetEffectAttribute(EffectApplicationAttributes.SHIELD_FOR_EACH_CLEANSE) - 100));
            if (param.Effect.HasAttribute(EffectApplicationAttributes.REDUCE_CD_IF_CLEANSED))
                param.Target.GetSkills()?.ForEach(x => x.DecreaseCooldownBy(attributes.GetEffectAttribute(EffectApplicationAttributes.REDUCE_CD_IF_CLEANSED) - 100));
            if (param.Effect.HasAttribute(EffectApplicationAttributes.RESTORE_AP_IF_CLEANSED))
                RestoreApGeneric(attributes.GetEffectAttribute(EffectApplicationAttributes.RESTORE_AP_IF_CLEANSED) - 100, param.Target);
        }

        /// <summary>
        /// Removes every lasting effect whose method matches, but passives and what an aura keeps on
        /// the target; returns how many went. While previewing they are listed as removed instead.
        /// </summary>
        private int RemoveMatchingEffects(EffectParameterWrapper param, Func<string, bool> matches)
        {
            List<EffectPackage> packages = param.Target.StatusComponent.ActiveLastingEffects.Values
                .Where(x => matches(x.Parameters.Effect.MethodName) && !x.Parameters.Effect.IsPassive && !x.Parameters.Effect.IsFromAura).ToList();
            if (param.skillSimulationResult != null)
            {
                foreach (EffectPackage package in packages)
                    param.skillSimulationResult.RemoveEffect(param.Target.EID, package.Parameters.Effect.MethodName);
                return packages.Count;
            }

            int removed = 0;
            foreach (EffectPackage package in packages)
            {
                if (param.Target.StatusComponent.RemoveLastingEffect(package.Parameters.Effect.Tag))
                    removed++;
            }
            return removed;
        }

        /// <summary>
        /// Sheds the afflictions and heals the "Hp".
        /// </summary>
        private void ShedSkinApplication(EffectParameterWrapper param)
        {
            RemoveMatchingEffects(param, Effect.IsAffliction);
            HealEntity(param, param.Target, ComputeHeal(param, SumLong(param.Effect.GetOnApplicationModifiers("Hp"))));
        }
        #endregion

        #region Stored damage
        /// <summary>
        /// While shrieking, the entity stores the damage it takes, at most SHRIEK_DMG_STORAGE_CAP_PER_LVL
        /// per tier level; each turn it lets out its "Hp percent" of the store onto every foe within
        /// two tiles, as damage of the effect's type.
        /// </summary>
        private void ShriekApplication(EffectParameterWrapper param)
        {
            Counter(param.Target, SHRIEK).AddSource(param.Effect.Tag, SumLong(param.Effect.GetDurationModifiers("Hp percent")), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void ShriekRemoval(EffectParameterWrapper param)
        {
            ReleaseShriek(param);
            Counter(param.Target, SHRIEK).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
            param.Target.StatusComponent.ShriekDamageValue = 0;
        }

        private void ShriekTick(EffectParameterWrapper param)
        {
            ReleaseShriek(param);
        }

        private void ReleaseShriek(EffectParameterWrapper param)
        {
            EntityStatusComponent status = param.Target.StatusComponent;
            long released = status.ShriekDamageValue * status.ShriekValue / 100;
            status.ShriekDamageValue = 0;
            if (released <= 0 || param.Target.IsDead)
                return;

            Effect shriekDamage = new Effect(EffectType.Instant, EffectAlignment.Offense, SHRIEK_DMG_ID, INSTANT_DAMAGE, EffectTargetType.FOE,
                new[] { new Modifier("Hp", released), new Modifier("Dmg type", (long)GetDamageType(param.Effect)) }, 0, false, false,
                new Modifier[0], new Modifier[0], new Modifier[0], new EffectApplicationAttributes(), "", false);
            foreach (TranspositionEntity foe in GetEntitiesInRange(param.Target.Position, 2, false))
            {
                if (foe != param.Target && foe.Team != param.Target.Team)
                    InterpretEffect(shriekDamage.Clone(), param.Target, foe);
            }
        }

        private static void StoreShriekDamage(TranspositionEntity target, long damage)
        {
            EntityStatusComponent status = target.StatusComponent;
            if (status.ShriekValue <= 0)
                return;
            long cap = SHRIEK_DMG_STORAGE_CAP_PER_LVL * ((int)target.Tier / 2 + 1);
            status.ShriekDamageValue = Math.Min(cap, status.ShriekDamageValue + damage);
        }

        /// <summary>
        /// While analysing, the entity keeps its "Hp percent" of the damage it deals, and each turn
        /// heals itself by what was kept.
        /// </summary>
        private void AnalysisApplication(EffectParameterWrapper param)
        {
            Counter(param.Target, ANALYSIS).AddSource(param.Effect.Tag, SumLong(param.Effect.GetDurationModifiers("Hp percent")), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void AnalysisRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, ANALYSIS).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
            param.Target.StatusComponent.AnalysisDamageValue = 0;
        }

        private void AnalysisTick(EffectParameterWrapper param)
        {
            long kept = param.Target.StatusComponent.AnalysisDamageValue;
            param.Target.StatusComponent.AnalysisDamageValue = 0;
            if (HealEntity(param, param.Target, kept) > 0)
                CallbackNotify(AudioVisualEventOrchestrator.EFFECT_TICK, param, null);
        }

        private static void StoreAnalysisDamage(TranspositionEntity dealer, long damage)
        {
            if (dealer == null || dealer.StatusComponent.AnalysisValue <= 0)
                return;
            dealer.StatusComponent.AnalysisDamageValue += damage * dealer.StatusComponent.AnalysisValue / 100;
        }

        /// <summary>
        /// Innocence spares the entity INNOCENCE_DAMAGE_ABSORPTION of every hit until it has spared
        /// INNOCENCE_MAX_HP_CAP percent of its max Hp.
        /// </summary>
        private void InnocenceApplication(EffectParameterWrapper param)
        {
            Flag(param.Target, INNOCENCE).AddSource(param.Effect.Tag);
        }

        private void InnocenceRemoval(EffectParameterWrapper param)
        {
            Flag(param.Target, INNOCENCE).RemoveSource(param.Effect.Tag);
            if (!param.Target.StatusComponent.InnocenceValue)
                param.Target.StatusComponent.InnocenceDamageValue = 0;
        }

        private static long AbsorbWithInnocence(TranspositionEntity target, long damage)
        {
            EntityStatusComponent status = target.StatusComponent;
            if (!status.InnocenceValue)
                return damage;
            long cap = (long)(target.GetAttribute("Hp").MaxValue * INNOCENCE_MAX_HP_CAP * 0.01f);
            long absorbed = Math.Min((long)(damage * INNOCENCE_DAMAGE_ABSORPTION), Math.Max(0, cap - status.InnocenceDamageValue));
            status.InnocenceDamageValue += absorbed;
            return damage - absorbed;
        }
        #endregion
    }
}
