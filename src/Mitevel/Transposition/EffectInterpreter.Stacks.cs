using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Patterns;
using Mitevel.TurnBasedEncounter;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// The stacking effects: each application adds its stacks (or, with a negative "Stacks", takes
    /// them off: a "remove stack" or "stack reset" effect carries -1 or a large negative), never past
    /// the effect's cap, and the stack count sets the stat bonus the effect gives per stack. Removing
    /// the effect takes every stack and its bonus away.
    /// </summary>
    public partial class EffectInterpreter
    {
        /// <summary>
        /// The stat that effect power is counted in (100 is neutral), which the attribute
        /// interpreters read.
        /// </summary>
        private const string EFFECT_POWER = "Effect power multiplier";

        /// <summary>
        /// The cap of the stacking effects that have none of their own.
        /// </summary>
        private const int UNCAPPED_STACKS = 999;

        #region Combat stacks
        /// <summary>
        /// Each stack of violence adds VIOLENCE_DMG_PER_STACK damage and VIOLENCE_HIT_RES_PER_STACK
        /// hit resistance.
        /// </summary>
        private void ViolenceApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, VIOLENCE, StackDelta(param.Effect), VIOLENCE_SURROGATE_MAX_STACKS);
            SetAdditiveModifier(param.Target, "Damage multiplier", VIOLENCE, stacks * VIOLENCE_DMG_PER_STACK);
            SetAdditiveModifier(param.Target, "Damage reduction", VIOLENCE, (long)Math.Round(stacks * VIOLENCE_HIT_RES_PER_STACK));
        }

        private void ViolenceRemoval(EffectParameterWrapper param) { ClearStacks(param, VIOLENCE, "Damage multiplier", "Damage reduction"); }

        private void DistressApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, DISTRESS, StackDelta(param.Effect), DISTRESS_MAX_STACKS);
            SetAdditiveModifier(param.Target, "Damage reduction", DISTRESS, stacks * DISTRESS_DMG_REDUCTION_PER_STACK);
        }

        private void DistressRemoval(EffectParameterWrapper param) { ClearStacks(param, DISTRESS, "Damage reduction"); }

        private void MasochismApplication(EffectParameterWrapper param) { PowerStacks(param, MASOCHISM, MASOCHISM_MAX_STACKS, MASOCHISM_POWER_PER_STACK); }
        private void MasochismRemoval(EffectParameterWrapper param) { ClearStacks(param, MASOCHISM, EFFECT_POWER); }

        /// <summary>
        /// Each instant left unspent at the end of a turn is abandoned for a stack of power.
        /// </summary>
        private void AbandonApplication(EffectParameterWrapper param)
        {
            long delta = StackDelta(param.Effect);
            if (delta > 0 && param.Target is TranspositionActor actor)
            {
                actor.UpdateAP(TranspositionActor.APUpdateType.REMOVE_ALL, (int)delta);
                CallbackNotify(AudioVisualEventOrchestrator.AP_BURN, actor, null);
            }
            PowerStacks(param, ABANDON, ABANDON_MAX_STACKS, ABANDON_POWER_PER_STACK);
        }

        private void AbandonRemoval(EffectParameterWrapper param) { ClearStacks(param, ABANDON, EFFECT_POWER); }

        /// <summary>
        /// Maturity grows by a stack at each turn.
        /// </summary>
        private void MaturityApplication(EffectParameterWrapper param) { PowerStacks(param, MATURITY, MATURITY_MAX_STACKS, MATURITY_POWER_PER_STACK); }
        private void MaturityRemoval(EffectParameterWrapper param) { ClearStacks(param, MATURITY, EFFECT_POWER); }

        private void MaturityTick(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, MATURITY, 1, MATURITY_MAX_STACKS);
            SetAdditiveModifier(param.Target, EFFECT_POWER, MATURITY, stacks * MATURITY_POWER_PER_STACK);
            CallbackNotify(AudioVisualEventOrchestrator.EFFECT_TICK, param, null);
        }

        private void GraceApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, GRACE, StackDelta(param.Effect), GRACE_MAX_STACKS);
            SetAdditiveModifier(param.Target, "Ranged dmg mult", GRACE, stacks * GRACE_RANGED_DMG_PER_STACK);
        }

        private void GraceRemoval(EffectParameterWrapper param) { ClearStacks(param, GRACE, "Ranged dmg mult"); }

        /// <summary>
        /// Overcharge stacks count as AP for casting (see TranspositionActor); they carry no stat.
        /// </summary>
        private void OverchargeApplication(EffectParameterWrapper param) { AddStacks(param, OVERCHARGE, StackDelta(param.Effect), OVERCHARGE_MAX_STACKS); }
        private void OverchargeRemoval(EffectParameterWrapper param) { ClearStacks(param, OVERCHARGE); }

        private void LimitlessApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, LIMITLESS, StackDelta(param.Effect), LIMITLESS_MAX_STACKS);
            SetAdditiveModifier(param.Target, "Damage multiplier", LIMITLESS, stacks * LIMITLESS_DMG_PER_STACK);
        }

        private void LimitlessRemoval(EffectParameterWrapper param) { ClearStacks(param, LIMITLESS, "Damage multiplier"); }

        private void FrenzyApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, FRENZY, StackDelta(param.Effect), FRENZY_MAX_STACKS);
            SetAdditiveModifier(param.Target, "Damage multiplier", FRENZY, stacks * FRENZY_DMG_PER_STACK);
        }

        private void FrenzyRemoval(EffectParameterWrapper param) { ClearStacks(param, FRENZY, "Damage multiplier"); }

        /// <summary>
        /// Each stack of the choir adds SILENT_CHOIR_RES_PER_STACK hit resistance and
        /// SILENT_CHOIR_DMG_PER_STACK damage.
        /// </summary>
        private void SilentChoirApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, SILENT_CHOIR, StackDelta(param.Effect), SILENT_CHOIR_MAX_STACKS);
            SetAdditiveModifier(param.Target, "Damage reduction", SILENT_CHOIR, stacks * SILENT_CHOIR_RES_PER_STACK);
            SetAdditiveModifier(param.Target, "Damage multiplier", SILENT_CHOIR, stacks * SILENT_CHOIR_DMG_PER_STACK);
        }

        private void SilentChoirRemoval(EffectParameterWrapper param) { ClearStacks(param, SILENT_CHOIR, "Damage reduction", "Damage multiplier"); }

        /// <summary>
        /// A focused listener grows by a stack at each turn, and its duration modifiers count once
        /// per stack.
        /// </summary>
        private void FocusedListenerApplication(EffectParameterWrapper param)
        {
            AddStacks(param, FOCUSED_LISTENER, StackDelta(param.Effect), UNCAPPED_STACKS);
            ScaleDurationModifiersByStacks(param, FOCUSED_LISTENER);
        }

        private void FocusedListenerRemoval(EffectParameterWrapper param) { ClearStacks(param, FOCUSED_LISTENER); RemoveDurationStatModifiers(param); }

        private void FocusedListenerTick(EffectParameterWrapper param)
        {
            AddStacks(param, FOCUSED_LISTENER, 1, UNCAPPED_STACKS);
            ScaleDurationModifiersByStacks(param, FOCUSED_LISTENER);
        }

        /// <summary>
        /// Each stack of an antagonism adds ANTAGONISM_BUFF_PER_STACK percent to the damage of its
        /// type (see ComputeDamage).
        /// </summary>
        private void PainAntagonismApplication(EffectParameterWrapper param) { TypedAntagonism(param, PAIN_ANTAGONISM); }
        private void PainAntagonismRemoval(EffectParameterWrapper param) { ClearStacks(param, PAIN_ANTAGONISM); }
        private void FearAntagonismApplication(EffectParameterWrapper param) { TypedAntagonism(param, FEAR_ANTAGONISM); }
        private void FearAntagonismRemoval(EffectParameterWrapper param) { ClearStacks(param, FEAR_ANTAGONISM); }
        private void GriefAntagonismApplication(EffectParameterWrapper param) { TypedAntagonism(param, GRIEF_ANTAGONISM); }
        private void GriefAntagonismRemoval(EffectParameterWrapper param) { ClearStacks(param, GRIEF_ANTAGONISM); }

        private void TypedAntagonism(EffectParameterWrapper param, string key)
        {
            IntEffectAttribute counter = Counter(param.Target, key);
            long delta = StackDelta(param.Effect);
            if (delta > 0)
            {
                for (int i = 0; i < delta; i++)
                    counter.AddSource(key, ANTAGONISM_BUFF_PER_STACK, IntEffectAttribute.CalculationMethod.ADD, ANTAGONISM_MAX_STACKS);
            }
            else if (delta < 0)
                counter.RemoveSourceStacks(key, (int)Math.Min(-delta, ANTAGONISM_MAX_STACKS + 1), IntEffectAttribute.CalculationMethod.ADD);
        }
        #endregion

        #region Growth and decay
        /// <summary>
        /// Each stack of growth adds GROWTH_FLAT_HP_BOOST max Hp; allies grow at most
        /// GROWTH_MAX_STACKS_ALLIES stacks, enemies GROWTH_MAX_STACKS_ENEMIES.
        /// </summary>
        private void GrowthApplication(EffectParameterWrapper param)
        {
            int cap = param.Target.Team == EntityTeams.PLAYER ? GROWTH_MAX_STACKS_ALLIES : GROWTH_MAX_STACKS_ENEMIES;
            int stacks = AddStacks(param, SWELL, StackDelta(param.Effect), cap);
            SetAdditiveModifier(param.Target, "Hp", SWELL, stacks * GROWTH_FLAT_HP_BOOST);
        }

        private void GrowthRemoval(EffectParameterWrapper param) { ClearStacks(param, SWELL, "Hp"); }

        /// <summary>
        /// Each stack of defilement takes DEFILE_HP_REDUCTION of the max Hp away.
        /// </summary>
        private void DefileApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, DEFILE, StackDelta(param.Effect), DEFILE_MAX_STACKS);
            SetMultiplicativeModifier(param.Target, "Hp", DEFILE, 1f - stacks * DEFILE_HP_REDUCTION);
            param.Target.SetCurrentHpPercentage();
        }

        private void DefileRemoval(EffectParameterWrapper param) { ClearStacks(param, DEFILE, "Hp"); }

        /// <summary>
        /// Each stack of brittleness lowers the hit resistance by BRITTLE_RES_REDUCTION.
        /// </summary>
        private void BrittleApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, BRITTLE, StackDelta(param.Effect), BRITTLE_MAX_STACKS);
            SetAdditiveModifier(param.Target, "Damage reduction", BRITTLE, stacks * BRITTLE_RES_REDUCTION);
        }

        private void BrittleRemoval(EffectParameterWrapper param) { ClearStacks(param, BRITTLE, "Damage reduction"); }

        /// <summary>
        /// Each stack of hope adds HOPE_POWER_PER_STACK power and HOPE_HP_MULT_PER_STACK of max Hp.
        /// </summary>
        private void HopeApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, HOPE, StackDelta(param.Effect), UNCAPPED_STACKS);
            SetAdditiveModifier(param.Target, EFFECT_POWER, HOPE, stacks * HOPE_POWER_PER_STACK);
            SetMultiplicativeModifier(param.Target, "Hp", HOPE, 1f + stacks * HOPE_HP_MULT_PER_STACK);
        }

        private void HopeRemoval(EffectParameterWrapper param) { ClearStacks(param, HOPE, EFFECT_POWER, "Hp"); }

        private void PatienceHPApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, PATIENCE_HP, StackDelta(param.Effect), UNCAPPED_STACKS);
            SetAdditiveModifier(param.Target, "Hp", PATIENCE_HP, stacks * PATIENCE_HP_BUFF_PER_STACK);
        }

        private void PatienceHPRemoval(EffectParameterWrapper param) { ClearStacks(param, PATIENCE_HP, "Hp"); }
        private void PatiencePowerApplication(EffectParameterWrapper param) { PowerStacks(param, PATIENCE_POWER, UNCAPPED_STACKS, PATIENCE_POWER_BUFF_PER_STACK); }
        private void PatiencePowerRemoval(EffectParameterWrapper param) { ClearStacks(param, PATIENCE_POWER, EFFECT_POWER); }

        /// <summary>
        /// Darkness builds power (INNER_DARKNESS_EFFECT_POWER_PER_STACK a stack) until it consumes
        /// its host: at DARKNESS_DEATH_THRESHOLD stacks, or DARKNESS_SUMMON_DEATH_THRESHOLD for a
        /// summon, it dies.
        /// </summary>
        private void DarknessApplication(EffectParameterWrapper param)
        {
            int stacks = AddStacks(param, DARKNESS, StackDelta(param.Effect), UNCAPPED_STACKS);
            SetAdditiveModifier(param.Target, EFFECT_POWER, DARKNESS, stacks * INNER_DARKNESS_EFFECT_POWER_PER_STACK);
            int threshold = param.Target.StatusComponent.SummonedValue ? DARKNESS_SUMMON_DEATH_THRESHOLD : DARKNESS_DEATH_THRESHOLD;
            if (stacks >= threshold && !param.Target.IsDead)
                DealUnalteredDamage(param.Target.GetAttribute("Hp").CurrentValue, param.Target);
        }

        private void DarknessRemoval(EffectParameterWrapper param) { ClearStacks(param, DARKNESS, EFFECT_POWER); }

        /// <summary>
        /// A resurrection leaves a stack of sickness; the stacks make the next one cost awareness.
        /// </summary>
        private void ResurrectionSicknessApplication(EffectParameterWrapper param) { AddStacks(param, RESURRECTION_SICKNESS, StackDelta(param.Effect), UNCAPPED_STACKS); }
        private void ResurrectionSicknessRemoval(EffectParameterWrapper param) { ClearStacks(param, RESURRECTION_SICKNESS); }

        /// <summary>
        /// A haunted entity suffers its duration modifiers once per stack.
        /// </summary>
        private void HauntedApplication(EffectParameterWrapper param)
        {
            AddStacks(param, HAUNTED, StackDelta(param.Effect), UNCAPPED_STACKS);
            ScaleDurationModifiersByStacks(param, HAUNTED);
        }

        private void HauntedRemoval(EffectParameterWrapper param) { ClearStacks(param, HAUNTED); RemoveDurationStatModifiers(param); }

        /// <summary>
        /// Magnify widens the entity's areas by a tile a stack; allies reach
        /// MAGNIFY_MAX_STACKS_ALLIES, others MAGNIFY_MAX_STACKS.
        /// </summary>
        private void MagnifyApplication(EffectParameterWrapper param)
        {
            AddStacks(param, MAGNIFY, StackDelta(param.Effect), param.Target.Team == EntityTeams.PLAYER ? MAGNIFY_MAX_STACKS_ALLIES : MAGNIFY_MAX_STACKS);
        }

        private void MagnifyRemoval(EffectParameterWrapper param) { ClearStacks(param, MAGNIFY); }
        #endregion

        #region Instability and infection
        /// <summary>
        /// Each stack of instability adds INSTABILITY_DEFENSE_BUFF hit resistance and
        /// INSTABILITY_OFFENSE_BUFF damage; at no stack the instability ends.
        /// </summary>
        private void InstabilityApplication(EffectParameterWrapper param) { ChangeInstability(param, StackDelta(param.Effect)); }
        private void InstabilityRemoval(EffectParameterWrapper param) { ClearStacks(param, INSTABILITY, "Damage reduction", "Damage multiplier"); }
        private void AddInstabilityStackApplication(EffectParameterWrapper param) { ChangeInstability(param, Math.Abs(StackDelta(param.Effect))); }
        private void RemoveInstabilityStackApplication(EffectParameterWrapper param) { ChangeInstability(param, -Math.Abs(StackDelta(param.Effect))); }

        private void ChangeInstability(EffectParameterWrapper param, long delta)
        {
            int stacks = AddStacks(param, INSTABILITY, delta, UNCAPPED_STACKS);
            SetAdditiveModifier(param.Target, "Damage reduction", INSTABILITY, stacks * INSTABILITY_DEFENSE_BUFF);
            SetAdditiveModifier(param.Target, "Damage multiplier", INSTABILITY, stacks * INSTABILITY_OFFENSE_BUFF);
            if (stacks == 0 && HasLastingEffect(param.Target, INSTABILITY))
                param.Target.StatusComponent.RemoveAnyEffect(INSTABILITY, false, false, true);
        }

        /// <summary>
        /// An infected entity spreads the infection around it whenever it takes damage, through the
        /// AUTO_CAST_ON_DMG_INFECT skill.
        /// </summary>
        private void InfectApplication(EffectParameterWrapper param)
        {
            AddStacks(param, INFECT, StackDelta(param.Effect), UNCAPPED_STACKS);
            param.Target.StatusComponent.AddAutoCastOnDamageTaken(AUTO_CAST_ON_DMG_INFECT);
        }

        private void InfectRemoval(EffectParameterWrapper param)
        {
            ClearStacks(param, INFECT);
            param.Target.StatusComponent.RemoveAutoCastOnDamageTaken(AUTO_CAST_ON_DMG_INFECT);
        }

        /// <summary>
        /// Plunders the target: its buffs (Defense effects that are neither passive nor from an aura)
        /// leave it and go to the caster.
        /// </summary>
        private void DespoilApplication(EffectParameterWrapper param)
        {
            List<EffectPackage> buffs = param.Target.StatusComponent.ActiveLastingEffects.Values.Where(x =>
                x.Parameters.Effect.EffectAlignment == EffectAlignment.Defense && !x.Parameters.Effect.IsPassive && !x.Parameters.Effect.IsFromAura).ToList();
            foreach (EffectPackage buff in buffs)
            {
                Effect stolen = buff.Parameters.Effect.Clone();
                if (param.Target.StatusComponent.RemoveLastingEffect(buff.Parameters.Effect.Tag) && param.caster != null && param.caster != param.Target && !param.caster.IsNoTransformEntity)
                    InterpretEffect(stolen, param.caster, param.caster);
            }
        }
        #endregion

        #region Counted summons
        /// <summary>
        /// Counts the summons an entity keeps; a summon's death takes one off.
        /// </summary>
        private void SummonerApplication(EffectParameterWrapper param) { AddStacks(param, SUMMONER, StackDelta(param.Effect), UNCAPPED_STACKS); }
        private void SummonerRemoval(EffectParameterWrapper param) { ClearStacks(param, SUMMONER); }

        /// <summary>
        /// Counts the impulses an entity keeps, at most its "Max demolitionist stacks".
        /// </summary>
        private void DemolitionistApplication(EffectParameterWrapper param)
        {
            AddStacks(param, DEMOLITIONIST, StackDelta(param.Effect), (int)(param.Target.TryGetAttribute("Max demolitionist stacks")?.CurrentValue ?? 10));
        }

        private void DemolitionistRemoval(EffectParameterWrapper param) { ClearStacks(param, DEMOLITIONIST); }
        #endregion

        #region Stack helpers
        /// <summary>
        /// The stacks an application adds: its "Stacks" modifier, or one named after its method, or 1.
        /// </summary>
        private static long StackDelta(Effect effect)
        {
            Modifier modifier = FindModifier(effect, "Stacks") ?? FindModifier(effect, effect.MethodName);
            return modifier == null || ValueOf(modifier) is string ? 1 : ToLong(ValueOf(modifier));
        }

        /// <summary>
        /// Adds (or with a negative delta removes) single stacks of the counter under its own key, up
        /// to the cap; returns the count.
        /// </summary>
        private static int AddStacks(EffectParameterWrapper param, string key, long delta, int cap)
        {
            IntEffectAttribute counter = Counter(param.Target, key);
            if (delta > 0)
            {
                long toAdd = Math.Min(delta, Math.Max(0, cap - counter.GetSourceStackCount(key)));
                for (int i = 0; i < toAdd; i++)
                    counter.AddSource(key, 1, IntEffectAttribute.CalculationMethod.ADD, cap);
            }
            else if (delta < 0)
                counter.RemoveSourceStacks(key, (int)Math.Min(-delta, int.MaxValue), IntEffectAttribute.CalculationMethod.ADD);
            return counter.GetSourceStackCount(key);
        }

        private static void ClearStacks(EffectParameterWrapper param, string key, params string[] bonusAttributes)
        {
            Counter(param.Target, key).RemoveSource(key, IntEffectAttribute.CalculationMethod.ADD);
            foreach (string attribute in bonusAttributes)
                RemoveModifiers(param.Target, attribute, key);
        }

        private void PowerStacks(EffectParameterWrapper param, string key, int cap, int powerPerStack)
        {
            int stacks = AddStacks(param, key, StackDelta(param.Effect), cap);
            SetAdditiveModifier(param.Target, EFFECT_POWER, key, stacks * powerPerStack);
        }

        private void ScaleDurationModifiersByStacks(EffectParameterWrapper param, string key)
        {
            int stacks = Counter(param.Target, key).GetSourceStackCount(key);
            foreach (IGrouping<string, Modifier> group in NumericDurationGroups(param.Effect))
            {
                if (ValueOf(group.First()) is float)
                    SetMultiplicativeModifier(param.Target, group.Key, param.Effect.Tag, 1f + stacks * group.Sum(x => ToFloat(ValueOf(x)) - 1f));
                else
                    SetAdditiveModifier(param.Target, group.Key, param.Effect.Tag, stacks * group.Sum(x => ToLong(ValueOf(x))));
            }
        }
        #endregion
    }
}
