using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Utility;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// The effects that hand something on: skills cast at an effect's end, on damage or on death,
    /// effects carried by every hit, auras around their holder, and the bonds between two entities.
    /// </summary>
    public partial class EffectInterpreter
    {
        /// <summary>
        /// The afflictions a hit can bring, read from the damage of one type: an on-hit affliction
        /// without its own tick value ticks for this share of the hit.
        /// </summary>
        private static readonly Dictionary<string, (DamageType type, float share)> ON_HIT_AFFLICTION_SHARES = new Dictionary<string, (DamageType, float)>
        {
            { BLEED, (DamageType.pain, BLEED_FROM_PAIN_DMG_MULT) },
            { FRACTURE, (DamageType.pain, FRAGILIZE_FROM_PAIN_DMG_MULT) },
            { OPPRESS, (DamageType.fear, OPPRESS_FROM_FEAR_DMG_MULT) },
            { POISON, (DamageType.grief, POISON_FROM_GRIEF_DMG_MULT) },
            { TOXIC, (DamageType.grief, TOXIC_FROM_GRIEF_DMG_MULT) }
        };

        #region Casting skills
        /// <summary>
        /// Holds the "Cast skill" ending modifiers (or the time bomb's own skill) to cast from the
        /// target when the effect runs out; cleared earlier, nothing is cast.
        /// </summary>
        private void CastSkillOnEndApplication(EffectParameterWrapper param)
        {
            foreach (string skillId in TriggeredSkillIds(param.Effect, param.Effect.GetOnEndingModifiers("Cast skill")))
                Strings(param.Target, CAST_SKILL_ON_ENDING).AddSource(param.Effect.Tag + skillId, skillId);
        }

        private void CastSkillOnEndRemoval(EffectParameterWrapper param)
        {
            List<string> skillIds = TriggeredSkillIds(param.Effect, param.Effect.GetOnEndingModifiers("Cast skill"));
            foreach (string skillId in skillIds)
                Strings(param.Target, CAST_SKILL_ON_ENDING).RemoveSource(param.Effect.Tag + skillId);
            if (param.Effect.Duration != 0 || param.Target.IsDead)
                return;
            foreach (string skillId in skillIds)
                CastSkill(skillId, param.Target, param.Target.Position, false);
        }

        /// <summary>
        /// Holds the skills the target casts whenever it takes damage.
        /// </summary>
        private void CastWhenDamageTakenApplication(EffectParameterWrapper param)
        {
            foreach (string skillId in TriggeredSkillIds(param.Effect, param.Effect.GetDurationModifiers("Cast skill")))
                Strings(param.Target, CAST_WHEN_DAMAGE_TAKEN).AddSource(param.Effect.Tag + skillId, skillId);
        }

        private void CastWhenDamageTakenRemoval(EffectParameterWrapper param)
        {
            foreach (string skillId in TriggeredSkillIds(param.Effect, param.Effect.GetDurationModifiers("Cast skill")))
                Strings(param.Target, CAST_WHEN_DAMAGE_TAKEN).RemoveSource(param.Effect.Tag + skillId);
        }

        /// <summary>
        /// Holds the skill the target casts on its death (DeathManager casts it).
        /// </summary>
        private void AddOnDeathApplication(EffectParameterWrapper param)
        {
            foreach (string skillId in TriggeredSkillIds(param.Effect, param.Effect.GetDurationModifiers("Cast skill")))
                Strings(param.Target, "Cast skill on death").AddSource(param.Effect.Tag + skillId, skillId);
        }

        private void AddOnDeathRemoval(EffectParameterWrapper param)
        {
            foreach (string skillId in TriggeredSkillIds(param.Effect, param.Effect.GetDurationModifiers("Cast skill")))
                Strings(param.Target, "Cast skill on death").RemoveSource(param.Effect.Tag + skillId);
        }

        /// <summary>
        /// The skills an effect triggers: the given modifiers, else its "Cast skill" modifiers
        /// anywhere, else the skill of the effect's own method name (the time bombs and the on-death
        /// keywords name theirs).
        /// </summary>
        private static List<string> TriggeredSkillIds(Effect effect, List<Modifier> modifiers)
        {
            List<string> ids = modifiers.Select(x => ValueOf(x) as string).Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (ids.Count == 0)
            {
                Modifier any = FindModifier(effect, "Cast skill") ?? effect.GetOnEndingModifiers("Cast skill").FirstOrDefault();
                if (any != null && ValueOf(any) is string id)
                    ids.Add(id);
            }
            if (ids.Count == 0)
                ids.Add(effect.MethodName);
            return ids;
        }

        /// <summary>
        /// The skills a damaged entity casts: those its effects hold and its auto casts.
        /// </summary>
        private void CastSkillsOnDamageTaken(TranspositionEntity target)
        {
            if (target.IsDead)
                return;
            List<string> skillIds = target.StatusComponent.CastWhenDamageTakenValue.ToList();
            skillIds.AddRange(target.StatusComponent.AutoCastOnDamageTaken);
            foreach (string skillId in skillIds)
                CastSkill(skillId, target, target.Position, true);
        }

        /// <summary>
        /// Builds the skill's action from the entity at a position and has it executed, as an
        /// on-death style cast that costs nothing.
        /// </summary>
        private void CastSkill(string skillId, TranspositionEntity caster, Position2D position, bool autoCast)
        {
            if (string.IsNullOrEmpty(skillId))
                return;
            if (!_gameDb.GetSkillKeys().Contains(skillId))
            {
                WLog.LogError("No skill " + skillId + " to cast from an effect", WLog.LogLevel.fundamental);
                return;
            }
            Skill skill = _gameDb.GetSkillInstance(skillId);
            if (_actionBuilder.ReturnAction(caster, 99, caster.Position, position, skill, true, false, autoCast) is SkillAction action)
                _actionInterpreter.ExecuteAction(action, 0);
        }
        #endregion

        #region On hit
        /// <summary>
        /// Every hit of the target carries one more effect: the "Effect" modifier names it, or the
        /// keyword without its " on hit".
        /// </summary>
        private void ApplyEffectOnHitApplication(EffectParameterWrapper param)
        {
            Strings(param.Target, "On hit effects").AddSource(param.Effect.Tag, OnHitEffectId(param.Effect));
            param.Target.StatusComponent.HasOnHitEffect = true;
        }

        private void ApplyEffectOnHitRemoval(EffectParameterWrapper param)
        {
            StringEffectAttribute onHit = Strings(param.Target, "On hit effects");
            onHit.RemoveSource(param.Effect.Tag);
            param.Target.StatusComponent.HasOnHitEffect = onHit.HasValue();
        }

        private static string OnHitEffectId(Effect effect)
        {
            string id = FirstString(effect.GetDurationModifiers("Effect")) ?? FirstString(effect.GetOnApplicationModifiers("Effect"));
            if (!string.IsNullOrEmpty(id))
                return id;
            if (effect.MethodName == INTOXICATE_ON_HIT)
                return TOXIC;
            if (effect.MethodName == SLOW_ON_HIT)
                return MOVESPEED_DOWN;
            if (effect.MethodName == DAMAGE_ON_HIT)
                return INSTANT_DAMAGE;
            if (effect.MethodName == PUSH_ON_HIT)
                return PUSH_EDITORIAL;
            return effect.MethodName.Replace(" on hit", "");
        }

        /// <summary>
        /// Applies the attacker's on-hit effects to the entity it hit; an affliction without a tick
        /// value of its own ticks for its share of the hit's damage of its type.
        /// </summary>
        private void ApplyOnHitEffects(TranspositionEntity attacker, TranspositionEntity target, SkillAction action, long damage, DamageType type)
        {
            foreach (string effectId in attacker.StatusComponent.OnHitEffects)
            {
                if (target.IsDead)
                    return;
                Effect onHit = TryGetEffectInstance(effectId);
                if (onHit == null)
                    continue;
                onHit.SetIsOnHit(true);
                if (ON_HIT_AFFLICTION_SHARES.TryGetValue(onHit.MethodName, out (DamageType type, float share) derived) && derived.type == type
                    && SumLong(onHit.GetOnTickModifiers("Hp")) <= 0)
                {
                    long tick = Math.Max(1, (long)(damage * derived.share));
                    onHit.OverrideOnTickModifiers(new[] { new Modifier("Hp", tick), new Modifier("Hp", tick) });
                }
                InterpretEffect(onHit, attacker, target, false, false, action);
            }
        }
        #endregion

        #region Auras
        /// <summary>
        /// An aura gives its effect (the "Effect aura" modifier, or the one the keyword names) to
        /// every entity it concerns within its "Range" of the holder; the holder keeps it listed as
        /// "effect;range" for the entities that come close later.
        /// </summary>
        private void EffectAuraApplication(EffectParameterWrapper param)
        {
            string effectId = AuraEffectId(param.Effect);
            int range = (int)FindLong(param.Effect, "Range", 1);
            Strings(param.Target, "Effect aura").AddSource(param.Effect.Tag, effectId + ";" + range);
            foreach (TranspositionEntity entity in GetEntitiesInRange(param.Target.Position, range, false))
                GiveAuraEffect(effectId, param.Target, entity);
        }

        private void EffectAuraRemoval(EffectParameterWrapper param)
        {
            string effectId = AuraEffectId(param.Effect);
            Strings(param.Target, "Effect aura").RemoveSource(param.Effect.Tag);
            Effect auraEffect = TryGetEffectInstance(effectId);
            if (auraEffect == null)
                return;
            foreach (TranspositionEntity entity in _turnBasedEncounterManager.GetAllEntities())
            {
                EffectPackage held = entity.StatusComponent.ActiveLastingEffects.Values.FirstOrDefault(x =>
                    x.Parameters.Effect.IsFromAura && x.Parameters.Effect.MethodName == auraEffect.MethodName && x.Parameters.caster == param.Target);
                if (held != null)
                    entity.StatusComponent.RemoveLastingEffect(held.Parameters.Effect.Tag, false, true);
            }
        }

        private void GiveAuraEffect(string effectId, TranspositionEntity holder, TranspositionEntity entity)
        {
            Effect auraEffect = TryGetEffectInstance(effectId);
            if (auraEffect == null || entity.IsDead || !ActionInterpreter.IsEntityAffected(auraEffect, entity, holder))
                return;
            auraEffect.SetIsAura(true);
            auraEffect.SetDuration(-1);
            InterpretEffect(auraEffect, holder, entity, false, true);
        }

        private static string AuraEffectId(Effect effect)
        {
            string id = FirstString(effect.GetDurationModifiers("Effect aura")) ?? FirstString(effect.GetOnApplicationModifiers("Effect aura"));
            if (!string.IsNullOrEmpty(id))
                return id;
            string named = effect.MethodName.Replace("Effect aura ", "");
            return char.ToUpper(named[0]) + named.Substring(1);
        }
        #endregion

        #region Bonds
        /// <summary>
        /// The caster protects the target: its "Flesh bond" share (all of it by default) of the
        /// damage the target takes goes to the caster, who is marked as its protector.
        /// </summary>
        private void FleshBondApplication(EffectParameterWrapper param) { BindProtector(param.caster, param.Target, FindLong(param.Effect, FLESH_BOND, 100)); }
        private void FleshBondRemoval(EffectParameterWrapper param) { UnbindProtector(param.caster, param.Target); }

        /// <summary>
        /// The same bond seen from the protector's side: the target protects the caster.
        /// </summary>
        private void FleshBondProtectorApplication(EffectParameterWrapper param) { BindProtector(param.Target, param.caster, FindLong(param.Effect, FLESH_BOND, 100)); }
        private void FleshBondProtectorRemoval(EffectParameterWrapper param) { UnbindProtector(param.Target, param.caster); }

        private static void BindProtector(TranspositionEntity protector, TranspositionEntity protectedEntity, long share)
        {
            if (protector == null || protectedEntity == null || protector == protectedEntity)
                return;
            Counter(protectedEntity, "Flesh bond protected").AddSource(protector.EID.ToString(), share, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
            Strings(protector, FLESH_BOND_PROTECTOR).AddSource(protectedEntity.EID.ToString(), protectedEntity.EID.ToString());
        }

        private static void UnbindProtector(TranspositionEntity protector, TranspositionEntity protectedEntity)
        {
            if (protector == null || protectedEntity == null)
                return;
            Counter(protectedEntity, "Flesh bond protected").RemoveSource(protector.EID.ToString(), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
            Strings(protector, FLESH_BOND_PROTECTOR).RemoveSource(protectedEntity.EID.ToString());
        }

        /// <summary>
        /// A bodyguard (the caster) takes its "Bodyguard" share (half by default) of the damage the
        /// guarded target takes.
        /// </summary>
        private void BodyguardApplication(EffectParameterWrapper param)
        {
            if (param.caster == null || param.caster == param.Target)
                return;
            Counter(param.Target, BODYGUARD).AddSource(param.caster.EID.ToString(), FindLong(param.Effect, BODYGUARD, 50), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void BodyguardRemoval(EffectParameterWrapper param)
        {
            if (param.caster != null)
                Counter(param.Target, BODYGUARD).RemoveSource(param.caster.EID.ToString(), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        /// <summary>
        /// A soul-bound entity is tied to its binder (the caster) and falls with it.
        /// </summary>
        private void SoulBoundApplication(EffectParameterWrapper param)
        {
            Strings(param.Target, SOUL_BOUND).AddSource(param.Effect.Tag, param.caster.EID.ToString());
        }

        private void SoulBoundRemoval(EffectParameterWrapper param)
        {
            Strings(param.Target, SOUL_BOUND).RemoveSource(param.Effect.Tag);
            if (param.caster != null && param.caster.IsDead && !param.Target.IsDead && param.Effect.Duration != 0)
                DealUnalteredDamage(param.Target.GetAttribute("Hp").CurrentValue, param.Target);
        }

        /// <summary>
        /// A soul-screened entity is shielded by its binder: hostile effects miss it (see IsResisted)
        /// for as long as the screen holds.
        /// </summary>
        private void SoulScreenedApplication(EffectParameterWrapper param)
        {
            Strings(param.Target, SOUL_SCREENING).AddSource(param.Effect.Tag, param.caster.EID.ToString());
        }

        private void SoulScreenedRemoval(EffectParameterWrapper param)
        {
            Strings(param.Target, SOUL_SCREENING).RemoveSource(param.Effect.Tag);
        }

        /// <summary>
        /// A sanity-bonded entity is held by the patient's mind: the player's side leaves it be while
        /// the bond's "Sanity bond" value holds.
        /// </summary>
        private void SanityBondApplication(EffectParameterWrapper param)
        {
            Counter(param.Target, SANITY_BOND).AddSource(param.Effect.Tag, Math.Max(1, FindLong(param.Effect, SANITY_BOND, 1)), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void SanityBondRemoval(EffectParameterWrapper param) { ValueRemoval(param, SANITY_BOND); }
        #endregion
    }
}
