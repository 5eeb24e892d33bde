using System;
using System.Collections.Generic;
using Mitevel.Patterns;
using Mitevel.Utility;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Damage, healing and shielding: the hits, the lifesteal and sacrifice variants, shields and
    /// barriers, and what a hit sets off on the entity it strikes (thorns, vengeance, death).
    /// </summary>
    public partial class EffectInterpreter
    {
        /// <summary>
        /// The actions that already paid their once-per-cast price (Blood burst's Hp, Shield bash's
        /// shield), so an area cast pays it once and not once per target.
        /// </summary>
        private SkillAction _bloodBurstPaidAction;
        private SkillAction _shieldBashPaidAction;

        #region Hits
        /// <summary>
        /// Deals the "Hp" range as a hit of the "Dmg type", split over "Count" hits when the effect
        /// has one.
        /// </summary>
        private void InstantDamage(EffectParameterWrapper param)
        {
            List<Modifier> hpModifiers = param.Effect.GetOnApplicationModifiers("Hp");
            long count = Math.Max(1, FindLong(param.Effect, "Count", 1));
            DealHitDamage(param, best => RollValue(hpModifiers, best) / count, GetDamageType(param.Effect), (int)count);
        }

        /// <summary>
        /// A hit like InstantDamage whose third "Hp" modifier is the share, in percent, of the damage
        /// dealt that heals the caster.
        /// </summary>
        private void InstantLifesteal(EffectParameterWrapper param)
        {
            List<Modifier> hpModifiers = param.Effect.GetOnApplicationModifiers("Hp");
            long stolenPercent = hpModifiers.Count > 2 ? ToLong(ValueOf(hpModifiers[2])) : 100;
            long dealt = DealHitDamage(param, best => RollValue(hpModifiers.GetRange(0, Math.Min(2, hpModifiers.Count)), best), GetDamageType(param.Effect), 1);
            if (param.skillSimulationResult == null && dealt > 0 && param.caster != null && !param.caster.IsNoTransformEntity)
                HealEntity(param, param.caster, dealt * stolenPercent / 100);
        }

        /// <summary>
        /// Deals "Hp percent" of the caster's max Hp, and the caster pays BLOOD_BURST_HP_SAC percent
        /// of its current Hp once per cast (never its last point).
        /// </summary>
        private void BloodBurstApplication(EffectParameterWrapper param)
        {
            long percent = FindLong(param.Effect, "Hp percent", 0);
            long casterMaxHp = param.caster?.TryGetAttribute("Hp")?.MaxValue ?? 0;
            DealHitDamage(param, best => casterMaxHp * percent / 100, GetDamageType(param.Effect), 1);

            if (param.skillSimulationResult != null || param.caster == null || param.caster.IsNoTransformEntity)
                return;
            if (param.action != null && param.action == _bloodBurstPaidAction)
                return;
            _bloodBurstPaidAction = param.action;
            Attribute casterHp = param.caster.GetAttribute("Hp");
            long sacrifice = Math.Min(casterHp.CurrentValue * BLOOD_BURST_HP_SAC / 100, casterHp.CurrentValue - 1);
            if (sacrifice > 0)
                DealUnalteredDamage(sacrifice, param.caster);
        }

        /// <summary>
        /// Deals "Hp percent" of the caster's current shield, which loses SHIELD_BASH_SAC percent of
        /// it once per cast.
        /// </summary>
        private void ShieldBashApplication(EffectParameterWrapper param)
        {
            long percent = FindLong(param.Effect, "Hp percent", 0);
            Attribute casterShield = param.caster?.TryGetAttribute("Shield");
            long shield = casterShield?.CurrentValue ?? 0;
            DealHitDamage(param, best => shield * percent / 100, GetDamageType(param.Effect), 1);

            if (param.skillSimulationResult != null || casterShield == null || shield <= 0)
                return;
            if (param.action != null && param.action == _shieldBashPaidAction)
                return;
            _shieldBashPaidAction = param.action;
            casterShield.CurrentValue -= shield * SHIELD_BASH_SAC / 100;
        }

        /// <summary>
        /// Makes the target's poison burst: the "Hp" damage plus every tick its poison has left, at
        /// once, and the poison is gone.
        /// </summary>
        private void ExplodePoisonApplication(EffectParameterWrapper param)
        {
            Effect poison = param.Target.StatusComponent.GetAppliedLastingEffect(POISON);
            long remainingPoison = poison == null ? 0 : param.Target.StatusComponent.PoisonValue * Math.Max(1, poison.Duration);
            List<Modifier> hpModifiers = param.Effect.GetOnApplicationModifiers("Hp");
            DealHitDamage(param, best => RollValue(hpModifiers, best) + remainingPoison, GetDamageType(param.Effect), 1);
            if (param.skillSimulationResult == null && !param.Target.IsDead)
                param.Target.StatusComponent.RemoveAnyEffect(POISON);
        }
        #endregion

        #region Healing and shields
        /// <summary>
        /// Heals the "Hp" range, raised by the caster's and the effect's healing bonuses.
        /// </summary>
        private void InstantHeal(EffectParameterWrapper param)
        {
            List<Modifier> hpModifiers = param.Effect.GetOnApplicationModifiers("Hp");
            if (param.skillSimulationResult != null)
            {
                SimulateHeal(param, ComputeHeal(param, RollValue(hpModifiers, false)), ComputeHeal(param, RollValue(hpModifiers, true)));
                return;
            }
            long heal = ComputeHeal(param, RollValue(hpModifiers));
            HealEntity(param, param.Target, heal);

            if (param.Effect.HasAttribute(EffectApplicationAttributes.HEAL_GIVES_SHIELD))
                GrantShield(param.caster, param.Target, heal * (param.Effect.EffectApplicationAttributes.GetEffectAttribute(EffectApplicationAttributes.HEAL_GIVES_SHIELD) - 100) / 100);
        }

        /// <summary>
        /// Adds the "Shield" range to the target's shield, raised by the shielding bonuses. The shield
        /// outlives the effect: removal takes back only what the effect gave and has not been
        /// struck off since.
        /// </summary>
        private void ShieldApplication(EffectParameterWrapper param)
        {
            List<Modifier> shieldModifiers = param.Effect.GetDurationModifiers("Shield");
            if (shieldModifiers.Count == 0)
                shieldModifiers = param.Effect.GetOnApplicationModifiers("Shield");
            if (param.skillSimulationResult != null)
            {
                SimulateShield(param, ComputeShield(param, RollValue(shieldModifiers, false)), ComputeShield(param, RollValue(shieldModifiers, true)), false);
                return;
            }

            long shield = ComputeShield(param, RollValue(shieldModifiers));
            AddShield(param, shield);
            if (param.Effect.Duration != 0)
                Counter(param.Target, SHIELD).AddSource(param.Effect.Tag, shield, IntEffectAttribute.CalculationMethod.ADD, 1);

            if (param.Effect.HasAttribute(EffectApplicationAttributes.SHIELD_YOURSELF_SHIELD_ALLIES) && param.caster == param.Target)
            {
                long allyShield = shield * (param.Effect.EffectApplicationAttributes.GetEffectAttribute(EffectApplicationAttributes.SHIELD_YOURSELF_SHIELD_ALLIES) - 100) / 100;
                foreach (TranspositionEntity ally in GetEntitiesInRange(param.Target.Position, 1, false))
                {
                    if (ally != param.Target && ally.Team == param.Target.Team)
                        ally.GetAttribute("Shield").CurrentValue += allyShield;
                }
            }
        }

        private void ShieldRemoval(EffectParameterWrapper param)
        {
            IntEffectAttribute given = Counter(param.Target, SHIELD);
            long left = given.GetSourceValue(param.Effect.Tag);
            given.RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.ADD);
            Attribute shield = param.Target.TryGetAttribute("Shield");
            if (shield != null && left > 0)
                shield.CurrentValue = Math.Max(0, shield.CurrentValue - left);
        }

        /// <summary>
        /// A barrier soaks hits before the shield does, up to its "Shield" value, and is gone when
        /// the effect ends.
        /// </summary>
        private void BarrierApplication(EffectParameterWrapper param)
        {
            long barrier = ComputeShield(param, SumLong(param.Effect.GetDurationModifiers("Shield")));
            if (param.skillSimulationResult != null)
            {
                SimulateShield(param, barrier, barrier, true);
                return;
            }
            Counter(param.Target, "Barrier").AddSource(param.Effect.Tag, barrier, IntEffectAttribute.CalculationMethod.ADD, 1);
        }

        private void BarrierRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, "Barrier").RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.ADD);
        }
        #endregion

        #region Damage core
        /// <summary>
        /// Deals a hit whose base the function gives (per end of the range while previewing), count
        /// times. Returns the damage dealt.
        /// </summary>
        private long DealHitDamage(EffectParameterWrapper param, Func<bool?, long> baseDamage, DamageType type, int count)
        {
            if (param.skillSimulationResult != null)
            {
                SimulateDamage(param, ComputeDamage(param, baseDamage(false), type, true, false) * count,
                    ComputeDamage(param, baseDamage(true), type, true, true) * count, type);
                return 0;
            }

            long dealt = 0;
            for (int i = 0; i < count && !param.Target.IsDead; i++)
                dealt += ApplyDamage(param, ComputeDamage(param, baseDamage(null), type, true, null), type, true);
            return dealt;
        }

        /// <summary>
        /// Deals a tick of an affliction or a ground: no hit bonus, but the DoT bonuses, the
        /// affliction resistance and the tick multiplier apply.
        /// </summary>
        private long DealTickDamage(EffectParameterWrapper param, long baseDamage, DamageType type)
        {
            float multiplier = param.multiplier == 0 ? 1f : param.multiplier;
            if (param.skillSimulationResult != null)
            {
                long simulated = (long)(ComputeDamage(param, baseDamage, type, false, false) * multiplier);
                SimulateDamage(param, simulated, simulated, type);
                return 0;
            }
            long damage = (long)(ComputeDamage(param, baseDamage, type, false, null) * multiplier);
            long dealt = ApplyDamage(param, damage, type, false);
            if (dealt > 0)
                CallbackNotify(AudioVisualEventOrchestrator.EFFECT_TICK, param, null);
            return dealt;
        }

        /// <summary>
        /// The damage a base value comes to against the target: the caster's power and output
        /// multipliers raise it, then the target's resistances lower it. The resistance of a type is
        /// multiplied with the hit (or affliction) resistance, counted at most RESISTANCE_LIMIT, and
        /// the damage never falls under DMG_REDUCTION_LIMIT of itself. An invulnerable or impervious
        /// target takes none, nor does one inside a force field from a hit cast from outside it; any
        /// other hit deals at least 1.
        /// </summary>
        private long ComputeDamage(EffectParameterWrapper param, long baseDamage, DamageType type, bool isHit, bool? best)
        {
            TranspositionEntity target = param.Target;
            if (baseDamage <= 0)
                return 0;
            if (target.StatusComponent.InvulnerableValue || target.StatusComponent.ImperviousValue)
                return 0;
            if (isHit && target.StatusComponent.ForcefieldValue && !(param.caster?.StatusComponent.ForcefieldValue ?? false))
                return 0;

            float damage = baseDamage;
            Dictionary<EntityID, EffectsSimulationResult> simulation = param.skillSimulationResult == null ? null
                : best == true ? param.skillSimulationResult.BestResult : param.skillSimulationResult.WorstResult;
            if (HasRealCaster(param))
            {
                if (isHit)
                {
                    damage += _entityAttributeInterpreter.ApplyHitDamageModifiers(baseDamage, param);
                    damage += _effectAttributeInterpreter.ApplyInstantDamageEffectAttributes(baseDamage, param, simulation);
                    damage += _skillAttributeInterpreter.ApplyInstantDamageEffectAttributes(baseDamage, param, simulation);
                    damage = _entityAttributeInterpreter.ApplySpecialHitDamageModifiers(damage, param);
                }
                else
                {
                    damage += _entityAttributeInterpreter.ApplyAllyDotModifiers(baseDamage, param);
                    damage += _effectAttributeInterpreter.ApplyDotEffectAttributes(baseDamage, param);
                    damage += _skillAttributeInterpreter.ApplyDotEffectAttributes(baseDamage, param);
                }
            }

            TranspositionEntity caster = param.caster;
            if (caster != null && !caster.IsNoTransformEntity)
            {
                damage *= Ratio(caster, isHit ? "Damage multiplier" : "DoT multiplier");
                string typeMultiplier = DamageTypeAttribute(type, " dmg mult");
                if (typeMultiplier != null)
                    damage *= Ratio(caster, typeMultiplier);
                damage *= 1f + GetAntagonismValue(caster, type) * 0.01f;
                if (isHit && IsSupercharged(param, best == null))
                    damage *= 2f;
            }

            float typeResistance = Ratio(target, type == DamageType.unknown ? null : DamageTypeAttribute(type, " res") ?? "Pure res");
            float resistance = type == DamageType.pure ? 1f : Ratio(target, isHit ? "Damage reduction" : "Affliction res");
            if (isHit && resistance > 1f && param.Effect.HasAttribute(EffectApplicationAttributes.IGNORES_DAMAGE_REDUCTION))
            {
                float ignored = (param.Effect.EffectApplicationAttributes.GetEffectAttribute(EffectApplicationAttributes.IGNORES_DAMAGE_REDUCTION) - 100) * 0.01f;
                resistance = 1f + (resistance - 1f) * Mathf.Clamp01(1f - ignored);
            }
            float totalResistance = Mathf.Min(typeResistance * resistance, RESISTANCE_LIMIT);
            damage *= Mathf.Max(2f - totalResistance, DMG_REDUCTION_LIMIT);

            long result = (long)Math.Round(damage);
            return isHit ? Math.Max(1, result) : Math.Max(0, result);
        }

        /// <summary>
        /// Takes the damage off the target: a share goes to whoever protects it, innocence and a
        /// shriek store theirs, then barriers, shield and Hp take the rest in that order. Returns the
        /// damage the target took.
        /// </summary>
        private long ApplyDamage(EffectParameterWrapper param, long damage, DamageType type, bool isHit)
        {
            TranspositionEntity target = param.Target;
            // A target down at 0 Hp (the player, until the death panel brings it back) takes no more: it is brought down once.
            if (damage <= 0 || target.IsDead || target.GetAttribute("Hp").CurrentValue <= 0)
                return 0;

            damage = RedirectDamage(param, damage, type, "Flesh bond protected");
            damage = RedirectDamage(param, damage, type, "Bodyguard");
            damage = AbsorbWithInnocence(target, damage);
            StoreShriekDamage(target, damage);

            long remaining = damage;
            bool hitBarrier = false;
            bool hitShield = false;
            IntEffectAttribute barrier = Counter(target, "Barrier");
            if (barrier.Value > 0)
            {
                long absorbed = Math.Min(barrier.Value, remaining);
                ConsumeSources(barrier, absorbed);
                remaining -= absorbed;
                hitBarrier = true;
            }
            Attribute shield = target.TryGetAttribute("Shield");
            if (remaining > 0 && shield != null && shield.CurrentValue > 0)
            {
                long absorbed = Math.Min(shield.CurrentValue, remaining);
                shield.CurrentValue -= absorbed;
                ConsumeSources(Counter(target, SHIELD), absorbed);
                remaining -= absorbed;
                hitShield = true;
            }
            target.GetAttribute("Hp").CurrentValue -= remaining;

            CallbackNotify(AudioVisualEventOrchestrator.APPLY_DAMAGE, new DamageParameterWrapper(param.Effect, target, damage, type, hitShield, hitBarrier, false), null);

            TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
            if (player != null && param.caster != null && param.caster.EID == player.EID && target.Team != player.Team)
                _gameState.transpositionData?.damageDealtThisTurn?.Add((int)Math.Min(int.MaxValue, damage));
            if (player != null && target.EID == player.EID)
                Notify(ObserverEvent.EIRIS_DAMAGE_TAKEN, target);

            if (isHit)
                ReactToHit(param, damage, type);
            StoreAnalysisDamage(param.caster, damage);

            ResolveLethalDamage(target, param.caster);
            return damage;
        }

        /// <summary>
        /// A source with the given key on the target takes its share (the source value, in
        /// percent) of the damage onto the entity whose EID the source names.
        /// </summary>
        private long RedirectDamage(EffectParameterWrapper param, long damage, DamageType type, string key)
        {
            IntEffectAttribute link = Counter(param.Target, key);
            if (link.Value <= 0)
                return damage;
            foreach (KeyValuePair<string, EffectStacks> source in link.Sources)
            {
                TranspositionEntity protector = GetEntity(source.Key);
                if (protector == null || protector.IsDead || protector == param.Target)
                    continue;
                long share = damage * Math.Min(100, source.Value.CurrentTotalValue) / 100;
                if (share <= 0)
                    continue;
                EffectParameterWrapper redirected = new EffectParameterWrapper(param.Effect, param.caster, protector, param.action);
                ApplyDamage(redirected, share, type, false);
                return damage - share;
            }
            return damage;
        }

        /// <summary>
        /// What a hit sets off on the entity it struck: thorns on a melee attacker, vengeance on any
        /// attacker, the skills cast when damage is taken, and the AP a marked target gives back.
        /// </summary>
        private void ReactToHit(EffectParameterWrapper param, long damage, DamageType type)
        {
            TranspositionEntity target = param.Target;
            TranspositionEntity attacker = param.caster;
            if (attacker == null || attacker == target || attacker.IsNoTransformEntity || attacker.IsDead)
            {
                CastSkillsOnDamageTaken(target);
                return;
            }

            bool isMelee = GridUtility.GetManhattanDistance(attacker.Position, target.Position) == 1;
            if (target.StatusComponent.ThornValue > 0 && isMelee)
            {
                long thorns = (long)(target.StatusComponent.ThornValue * Ratio(target, EffectApplicationAttributes.THORN_DAMAGE_MULTIPLIER));
                DealReactionDamage(target, attacker, thorns, (DamageType)Mathf.Clamp(target.StatusComponent.ThornDamageType, 0, 4), THORNED);
            }
            if (target.StatusComponent.VengefulValue > 0)
                DealReactionDamage(target, attacker, target.StatusComponent.VengefulValue, DamageType.pain, VENGEFUL);
            ShareWithHyperEmpathicVictims(target, damage);

            if (target.StatusComponent.MarkValue && param.Effect.HasAttribute(EffectApplicationAttributes.DAMAGING_MARKED_TARGETS_RESTORE_AP))
                RestoreApGeneric(param.Effect.EffectApplicationAttributes.GetEffectAttribute(EffectApplicationAttributes.DAMAGING_MARKED_TARGETS_RESTORE_AP) - 100, attacker);

            if (attacker.StatusComponent.HasOnHitEffect && !param.Effect.IsOnHit)
                ApplyOnHitEffects(attacker, target, param.action, damage, type);

            CastSkillsOnDamageTaken(target);
        }

        /// <summary>
        /// The victims of an entity's hyper-empathy feel the hits it takes: each takes its
        /// hyper-empathy value from that entity, in percent of the hit, as fear damage.
        /// </summary>
        private void ShareWithHyperEmpathicVictims(TranspositionEntity struck, long damage)
        {
            foreach (EntityID victimId in struck.StatusComponent.HyperEmpathyTargets.ToArray())
            {
                TranspositionEntity victim = _turnBasedEncounterManager.GetEntity(victimId);
                if (victim == null || victim.IsDead || victim == struck)
                    continue;
                long share = damage * victim.StatusComponent.GetHyperEmpathyValueFrom(struck.EID.ToString()) / 100;
                DealReactionDamage(struck, victim, share, DamageType.fear, HYPEREMPATHY);
            }
        }

        /// <summary>
        /// Damage that an entity sends back or out (shown as the reflection reflectMethod names, if
        /// any): resisted as a tick, and it sets nothing off in turn.
        /// </summary>
        private void DealReactionDamage(TranspositionEntity source, TranspositionEntity victim, long value, DamageType type, string reflectMethod)
        {
            if (value <= 0)
                return;
            Effect reaction = GenericClonedDamageEffect;
            EffectParameterWrapper param = new EffectParameterWrapper(reaction, source, victim);
            long damage = ComputeDamage(param, value, type, false, null);
            if (reflectMethod != null)
                CallbackNotify(AudioVisualEventOrchestrator.EFFECT_REFLECT, new EntityAndEffectMethod(source, reflectMethod), null);
            ApplyDamage(param, damage, type, false);
        }

        /// <summary>
        /// An entity at 0 Hp dies, unless something keeps it standing: the undying and undead stay at
        /// 1 Hp, tenacity does so once, and rebirth brings it back at its "Hp percent".
        /// </summary>
        private void ResolveLethalDamage(TranspositionEntity target, TranspositionEntity killer)
        {
            Attribute hp = target.GetAttribute("Hp");
            if (hp.CurrentValue > 0 || target.IsDead)
                return;

            EntityStatusComponent status = target.StatusComponent;
            if (status.Undying || status.UndeathValue)
            {
                hp.CurrentValue = 1;
                return;
            }
            if (status.TenaciousValue)
            {
                hp.CurrentValue = 1;
                status.RemoveAnyEffect(TENACIOUS, false, false, true);
                return;
            }
            if (status.RebirthValue)
            {
                Effect rebirth = status.GetAppliedLastingEffect(REBIRTH);
                long percent = rebirth == null ? 100 : FindLong(rebirth, "Hp percent", 100);
                hp.CurrentValue = Math.Max(1, hp.MaxValue * percent / 100);
                status.RemoveAnyEffect(REBIRTH);
                return;
            }

            hp.CurrentValue = 0;
            _deathManager.KillEntity(target, false);
        }

        /// <summary>
        /// Consumes amount from the sources of a pool, the oldest first.
        /// </summary>
        private static void ConsumeSources(IntEffectAttribute pool, long amount)
        {
            foreach (string key in new List<string>(pool.Sources.Keys))
            {
                if (amount <= 0)
                    break;
                long value = pool.GetSourceValue(key);
                long taken = Math.Min(value, amount);
                amount -= taken;
                pool.RemoveSource(key, IntEffectAttribute.CalculationMethod.ADD);
                if (value - taken > 0)
                    pool.AddSource(key, value - taken, IntEffectAttribute.CalculationMethod.ADD, 1);
            }
        }

        private bool IsSupercharged(EffectParameterWrapper param, bool spend)
        {
            if (param.action != null && param.action == _superchargedAction)
                return true;
            if (!param.caster.StatusComponent.NextMoveDealsDoubleDamage)
                return false;
            if (spend)
            {
                _superchargedAction = param.action;
                param.caster.StatusComponent.RemoveAnyEffect(NEXT_MOVE_DEALS_DOUBLE, false, false, true);
            }
            return true;
        }

        private static long GetAntagonismValue(TranspositionEntity caster, DamageType type)
        {
            switch (type)
            {
                case DamageType.pain: return caster.StatusComponent.PainAntagonismValue;
                case DamageType.fear: return caster.StatusComponent.FearAntagonismValue;
                case DamageType.grief: return caster.StatusComponent.GriefAntagonismValue;
                default: return 0;
            }
        }

        /// <summary>
        /// "Pain" + suffix and so on for the three typed damages, null for pure and unknown damage.
        /// </summary>
        private static string DamageTypeAttribute(DamageType type, string suffix)
        {
            switch (type)
            {
                case DamageType.pain: return "Pain" + suffix;
                case DamageType.fear: return "Fear" + suffix;
                case DamageType.grief: return "Grief" + suffix;
                default: return null;
            }
        }

        /// <summary>
        /// Damage or healing counted in percent of a target's max Hp hits bosses and elites less.
        /// </summary>
        private static float PercentScaling(TranspositionEntity target, bool isDamage)
        {
            if ((int)target.Tier % 2 != 0)
                return isDamage ? BOSS_PERCENT_DMG_SCALING : BOSS_PERCENT_HEALING_SCALING;
            if (target.IsElite)
                return isDamage ? ELITE_PERCENT_DMG_SCALING : ELITE_PERCENT_HEALING_SCALING;
            return 1f;
        }
        #endregion

        #region Healing core
        /// <summary>
        /// Only a caster that stands in the world (not a default caster) brings its power bonuses;
        /// the attribute interpreters give a casterless value back whole rather than as a bonus.
        /// </summary>
        private static bool HasRealCaster(EffectParameterWrapper param)
        {
            return param.caster != null && !param.caster.IsNoTransformEntity;
        }

        private long ComputeHeal(EffectParameterWrapper param, long baseHeal)
        {
            float heal = baseHeal;
            if (HasRealCaster(param))
            {
                heal += _entityAttributeInterpreter.ApplyAllyInstantHealModifiers(baseHeal, param);
                heal += _effectAttributeInterpreter.ApplyInstantHealEffectAttributes(baseHeal, param);
                heal += _skillAttributeInterpreter.ApplyInstantHealEffectAttributes(baseHeal, param);
            }
            if (param.caster != null && !param.caster.IsNoTransformEntity)
                heal *= Ratio(param.caster, "Healing multiplier");
            return Math.Max(0, (long)Math.Round(heal));
        }

        private long ComputeShield(EffectParameterWrapper param, long baseShield)
        {
            float shield = baseShield;
            if (HasRealCaster(param))
            {
                shield += _entityAttributeInterpreter.ApplyAllyInstantShieldModifiers(baseShield, param);
                shield += _effectAttributeInterpreter.ApplyInstantShieldEffectAttributes(baseShield, param);
                shield += _skillAttributeInterpreter.ApplyInstantShieldEffectAttributes(baseShield, param);
            }
            if (param.caster != null && !param.caster.IsNoTransformEntity)
                shield *= Ratio(param.caster, "Shielding multiplier");
            return Math.Max(0, (long)Math.Round(shield));
        }

        /// <summary>
        /// Raises Hp up to the max; the dead are not healed. Returns what was healed.
        /// </summary>
        private long HealEntity(EffectParameterWrapper param, TranspositionEntity entity, long heal)
        {
            if (entity == null || entity.IsDead || heal <= 0)
                return 0;
            Attribute hp = entity.GetAttribute("Hp");
            long healed = Math.Min(heal, Math.Max(0, hp.MaxValue - hp.CurrentValue));
            hp.CurrentValue += healed;
            CallbackNotify(AudioVisualEventOrchestrator.APPLY_HEAL,
                new GenericEffectParameterWrapper(GenericEffectParameterWrapper.EffectWrapperType.heal, param?.Effect ?? _genericHealEffect, entity, healed), null);
            return healed;
        }

        /// <summary>
        /// A shield an effect grants besides its own work: the generic shield effect, for that
        /// amount, so that it shows as a shield.
        /// </summary>
        private void GrantShield(TranspositionEntity caster, TranspositionEntity target, long amount)
        {
            if (amount <= 0 || target == null)
                return;
            Effect shield = _genericShieldEffect.Clone();
            shield.OverrideDurationModifiers(new[] { new Modifier("Shield", amount) });
            InterpretEffect(shield, caster, target, false, false);
        }

        private void AddShield(EffectParameterWrapper param, long shield)
        {
            if (shield <= 0 || param.Target.IsDead)
                return;
            GetOrAddAttribute(param.Target, "Shield").CurrentValue += shield;
        }
        #endregion

        #region Previews
        private void SimulateDamage(EffectParameterWrapper param, long worstDamage, long bestDamage, DamageType type)
        {
            SimulateDamageOn(param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID), param.Target, worstDamage, type);
            SimulateDamageOn(param.skillSimulationResult.BestResult.GetOrCreateEID(param.Target.EID), param.Target, bestDamage, type);
        }

        private static void SimulateDamageOn(EffectsSimulationResult result, TranspositionEntity target, long damage, DamageType type)
        {
            if (target.StatusComponent.InvulnerableValue || target.StatusComponent.ImperviousValue)
            {
                result.nullifyDamage = true;
                return;
            }
            DamageType shownType = type == DamageType.unknown ? DamageType.pure : type;
            result.DmgReceived[shownType] = (result.DmgReceived.ContainsKey(shownType) ? result.DmgReceived[shownType] : 0) + damage;

            Attribute shield = result.GetOverridenAttribute("Shield") ?? target.GetAttribute("Shield").CloneFromBaseValueAndKeepModifiers();
            Attribute hp = result.GetOverridenAttribute("Hp") ?? target.GetAttribute("Hp").CloneFromBaseValueAndKeepModifiers();
            long absorbed = Math.Min(shield.CurrentValue, damage);
            shield.CurrentValue -= absorbed;
            hp.CurrentValue -= damage - absorbed;
            result.AddOverridenAttribute("Shield", shield);
            result.AddOverridenAttribute("Hp", hp);
            result.IsDead = hp.CurrentValue <= 0 && !target.StatusComponent.Undying && !target.StatusComponent.UndeathValue;
        }

        private void SimulateHeal(EffectParameterWrapper param, long worstHeal, long bestHeal)
        {
            SimulateHealOn(param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID), param.Target, worstHeal);
            SimulateHealOn(param.skillSimulationResult.BestResult.GetOrCreateEID(param.Target.EID), param.Target, bestHeal);
        }

        private static void SimulateHealOn(EffectsSimulationResult result, TranspositionEntity target, long heal)
        {
            Attribute hp = result.GetOverridenAttribute("Hp") ?? target.GetAttribute("Hp").CloneFromBaseValueAndKeepModifiers();
            long healed = Math.Min(heal, Math.Max(0, hp.MaxValue - hp.CurrentValue));
            hp.CurrentValue += healed;
            result.HealedFor += healed;
            result.AddOverridenAttribute("Hp", hp);
        }

        private void SimulateShield(EffectParameterWrapper param, long worstShield, long bestShield, bool isBarrier)
        {
            EffectsSimulationResult worst = param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID);
            EffectsSimulationResult best = param.skillSimulationResult.BestResult.GetOrCreateEID(param.Target.EID);
            if (isBarrier)
            {
                worst.BarrierFor += worstShield;
                best.BarrierFor += bestShield;
                return;
            }
            SimulateShieldOn(worst, param.Target, worstShield);
            SimulateShieldOn(best, param.Target, bestShield);
        }

        private static void SimulateShieldOn(EffectsSimulationResult result, TranspositionEntity target, long shield)
        {
            Attribute current = result.GetOverridenAttribute("Shield") ?? target.GetAttribute("Shield").CloneFromBaseValueAndKeepModifiers();
            current.CurrentValue += shield;
            result.ShieldedFor += shield;
            result.AddOverridenAttribute("Shield", current);
        }
        #endregion
    }
}
