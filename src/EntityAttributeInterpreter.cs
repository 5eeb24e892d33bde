/*
 * Converts a caster's attributes, and the player's attributes when the caster is a summon, into
 * extra amounts for hit damage, heals, shields, damage over time and stat buffs or debuffs. On the
 * main path each Apply method keeps the incoming amount as a base and starts a running total at
 * zero. For each attribute that is present and whose condition holds, it adds base times that
 * attribute's fraction, so the caller gets the summed bonus rather than a new total.
 * ApplySpecialHitDamageModifiers works differently and returns the resulting damage itself.
 * Percentage attributes are whole numbers where 100 means unchanged, so 130 becomes an extra 0.3
 * of base. The grid helper and the stability manager passed to the constructor are only read, and
 * the player is fetched from the shared accessor on every call that needs it.
 */
using UnityEngine;
using Core.Debug;
using Mitevel.Combat.Battle;
using Mitevel.Transposition;
using Mitevel.Utility;
using Mitevel.Basics;


/// <summary>
/// Keeps only the three constructor values between calls. Caster, target, action, effect and
/// simulation data are read fresh from the wrapper passed to each method, and the player from the
/// accessor.
/// </summary>
public class EntityAttributeInterpreter
{
    /// <summary>
    /// Used only by ApplyHitDamageModifiers, to list entities within one tile of the caster for the
    /// no-foe-nearby bonus.
    /// </summary>
    private GridFunctions _gridFunctions;
    /// <summary>
    /// Supplies the current instability level. The hit and damage-over-time paths add the action's
    /// instability cost to it before scaling the per-instability bonus.
    /// </summary>
    private PatientStabilityManager _patientStabilityManager;

    /// <summary>
    /// Gates every WLog call. Most logs report the factor just evaluated; only the final line of
    /// ApplyHitDamageModifiers reports the summed bonus.
    /// </summary>
    private bool _enableDebugLogs;

    /// <summary>
    /// Returns only the bonus to add to a hit. Each bonus is a multiple of the original damage, not
    /// of the running total, so bonuses stack additively. Example: base 100 with Effect power
    /// multiplier 120 against an adjacent target with Melee dmg mult 110 gives 20 plus 10, so 30 is
    /// returned. With no caster, or a caster that has no transform, it returns 0.
    /// </summary>
    public float ApplyHitDamageModifiers(float damage, EffectParameterWrapper param)
    {
        // check if caster is null
        if (param.caster == null || param.caster.IsNoTransformEntity)
        {
            return 0;
        }

        // Needed further down to tell summons from the player, and to read the player-owned summon
        // and auto-attack attributes.
        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // Every bonus below is based on baseDmg. damage is reset so that the method returns the
        // sum of bonuses, not base plus bonuses.
        var baseDmg = damage;
        damage = 0;

        // power increase
        var powerIncrease = (param.caster.TryGetAttribute("Effect power multiplier")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // A missing attribute falls back to 0 through the null-coalescing operator, and a value of
        // exactly 100 also gives 0, so both skip the bonus. A value below 100 gives a negative
        // fraction, which lowers damage.
        if (powerIncrease != 0)
        {
            damage += baseDmg * powerIncrease;
        }

        // melee hit bonus
        var meleeHitMult = (param.caster.TryGetAttribute("Melee dmg mult")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // If a skill simulation is attached, distance is measured to where the target ends up in
        // the worst simulated result. The current position is used when there is no simulation or
        // when that new position is Position2D.invalid.
        var targetPosition = param.skillSimulationResult == null ? param.Target.Position : param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition == Position2D.invalid ? param.Target.Position : param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition;
        // This single Manhattan distance drives the melee, ranged and per-distance checks below. A
        // distance of 0, such as a self-target, qualifies for none of them.
        var manhattanDist = GridUtility.GetManhattanDistance(param.caster.Position, targetPosition);
        // Melee means a Manhattan distance of exactly one tile, so a diagonal neighbour at
        // distance 2 counts as ranged.
        if (meleeHitMult != 0 && manhattanDist == 1)
        {
            damage += baseDmg * meleeHitMult;
        }

        if (_enableDebugLogs)
            WLog.Log($"Melee dmg mult: {meleeHitMult}", WLog.LogLevel.fundamental);

        // ranged hit bonus
        var rangedHitMult = (param.caster.TryGetAttribute("Ranged dmg mult")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // Ranged and melee bonuses can never both apply, because one tests a distance of exactly 1
        // and the other a distance above 1.
        if (rangedHitMult != 0 && manhattanDist > 1)
        {
            damage += baseDmg * rangedHitMult;
        }

        if (_enableDebugLogs)
            WLog.Log($"Ranged dmg mult: {rangedHitMult}", WLog.LogLevel.fundamental);

        // area hit bonus
        var areaHitMult = (param.caster.TryGetAttribute("Area dmg mult")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // Without an action the hit is treated as single-target, which turns off the area,
        // extra-foe and three-target bonuses. With an action the count is the whole
        // AffectedEntities list.
        var numOfTargetedFoes = param.action == null ? 1 : param.action.AffectedEntities.Count;
        // The area bonus is flat: two targets and ten targets add the same base times fraction.
        if (areaHitMult != 0 && numOfTargetedFoes > 1)
        {
            damage += baseDmg * areaHitMult;
        }

        if (_enableDebugLogs)
            WLog.Log($"Area dmg mult: {areaHitMult}", WLog.LogLevel.fundamental);

        var extraHitMult = (param.caster.TryGetAttribute("Dmg mult per extra foe hit")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // Scales with the targets beyond the first. Example: attribute 105 with 4 targets gives
        // 0.05 times 3, adding 15 to a base of 100.
        if (extraHitMult != 0 && numOfTargetedFoes > 1)
        {
            // count extra number of foes
            damage += baseDmg * extraHitMult * (numOfTargetedFoes - 1);
        }

        // The logged value is the effective multiplier, 1 plus the summed extra fraction, not the
        // amount added.
        if (_enableDebugLogs)
            WLog.Log($"Dmg mult per extra foe hit: {1 + extraHitMult * (numOfTargetedFoes - 1)}", WLog.LogLevel.fundamental);

        // more power per entity affected
        var morePowerPerEntityAffected = (param.caster.TryGetAttribute("More power per entity affected")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // Unlike the extra-foe bonus, this counts every target, the first included. Example: 110
        // with 3 targets adds 0.1 times 3, so 30 on a base of 100.
        if (morePowerPerEntityAffected != 0)
        {
            damage += baseDmg * morePowerPerEntityAffected * numOfTargetedFoes;
            if (_enableDebugLogs)
                WLog.Log($"morePowerPerEntityAffected: {1 + morePowerPerEntityAffected * numOfTargetedFoes}", WLog.LogLevel.fundamental);
        }

        // all modifier
        // distance
        var dmgMultPerDist = (param.caster.TryGetAttribute("Dmg mult per dist")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // Only the tiles beyond the first count. The cap comes from Max dmg mult per dist, which
        // is read with GetAttribute rather than TryGetAttribute whenever this branch runs.
        if (dmgMultPerDist != 0 && manhattanDist > 1)
        {
            // Example: attribute 110 at distance 4 gives 1 + 0.1 times 3 = 1.3. With a max of 125
            // the clamp yields 1.25, so 25 percent of base is added. The lower clamp of 0 stops a
            // negative per-distance value from removing more than the base.
            var totalMult = Mathf.Clamp(1 + dmgMultPerDist * (manhattanDist - 1), 0, (param.caster.GetAttribute("Max dmg mult per dist").CurrentValue * 0.01f));
            damage += baseDmg * (totalMult - 1);

            if (_enableDebugLogs)
                WLog.Log($"Dmg mult per dist beyond 1: {totalMult}", WLog.LogLevel.fundamental);
        }


        // no foe nearby - also checks for enemies of other factions
        var dmgMultNoFoeWithin1 = (param.caster.TryGetAttribute("Dmg mult if no foe within 1")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // The range query runs only when the attribute is present and not 100.
        if (dmgMultNoFoeWithin1 != 0)
        {
            var reach1Entities = _gridFunctions.ReturnEntitiesInRange(param.caster.Position, 1, false);
            // The bonus applies only when the range-1 query returns exactly one entity. Any
            // additional entity the query returns cancels it.
            if (reach1Entities.Count == 1)
            {
                damage += baseDmg * dmgMultNoFoeWithin1;
            }
        }

        if (_enableDebugLogs)
            WLog.Log($"Dmg mult if no foe within 3 range: {dmgMultNoFoeWithin1}", WLog.LogLevel.fundamental);

        // dmg vs poison
        var dmgMultVsPoison = (param.caster.TryGetAttribute("Dmg mult on poisoned")?.CurrentValue * 0.01f - 1f) ?? 0f;
        // The target's Poison entry is read by key and cast to IntEffectAttribute on every call,
        // whatever the multiplier. The target's status must therefore hold an entry of that type
        // under that key.
        var poisonAttribute = (IntEffectAttribute)param.Target.StatusComponent.EffectAttributes["Poison"];
        // Any non-zero poison value qualifies. The bonus does not grow with the amount of poison.
        if (dmgMultVsPoison != 0 && poisonAttribute.Value != 0)
        {
            damage += baseDmg * dmgMultVsPoison;
        }

        if (_enableDebugLogs)
            WLog.Log($"Dmg mult on poisoned: {dmgMultVsPoison}", WLog.LogLevel.fundamental);

        // ensure not an invisible-type effect
        foreach (var effect in param.caster.StatusComponent.ActiveLastingEffects.Values)
        {
            // Invisible and Concealed are skipped here because their multipliers are handled after
            // the loop. Those multipliers are tied to the action's CastWhileUnaware and
            // CastWhileInvisible flags rather than to active effects.
            if (effect.Parameters.Effect.MethodName == "Invisible"
            ||       effect.Parameters.Effect.MethodName == "Concealed")
            {
                continue;
            }

            // The attribute name is built from the effect's method name, so each kind of active
            // effect can carry its own multiplier. Every entry in ActiveLastingEffects is looked
            // up, so two entries with the same method name add the same bonus twice.
            var dmgMultWhileUnderEffect = "Dmg mult while under " + effect.Parameters.Effect.MethodName;
            var dmgMultWhileUnder = param.caster.TryGetAttribute(dmgMultWhileUnderEffect);

            // Stored as a raw percentage, so 100 is neutral and skipped, while 150 adds half of
            // base.
            if (dmgMultWhileUnder != null && dmgMultWhileUnder.CurrentValue != 100)
            {
                damage += baseDmg * (dmgMultWhileUnder.CurrentValue * 0.01f - 1);

                if (_enableDebugLogs)
                    WLog.Log($"{dmgMultWhileUnderEffect} = {(dmgMultWhileUnder.CurrentValue * 0.01f)}", WLog.LogLevel.fundamental);
            }
        }

        // A missing attribute makes this null, and the next line replaces null with a neutral 1.
        var dmgMultWhileConcealed = ((float?)param.caster.TryGetAttribute("Dmg mult while under Concealed")?.CurrentValue ?? null) * 0.01f;
        dmgMultWhileConcealed = dmgMultWhileConcealed == null ? 1 : dmgMultWhileConcealed;
        var dmgMultWhileInvisible = ((float?)param.caster.TryGetAttribute("Dmg mult while under Invisible")?.CurrentValue ?? null) * 0.01f;
        dmgMultWhileInvisible = dmgMultWhileInvisible == null ? 1 : dmgMultWhileInvisible;
        // Concealed is checked first. When an action has both flags set and the Concealed
        // multiplier is not 100, only the Concealed bonus applies. If Concealed is neutral, the
        // Invisible check still runs.
        if (dmgMultWhileConcealed != 1 && param.action != null && param.action.CastWhileUnaware)
        {
            damage += baseDmg * (dmgMultWhileConcealed.Value - 1);
        }
        else if (dmgMultWhileInvisible != 1 && param.action != null && param.action.CastWhileInvisible)
        {
            damage += baseDmg * (dmgMultWhileInvisible.Value - 1);
        }


        // power per hp lost
        var powerPerMissingHpBonus = (param.caster.TryGetAttribute("Power per 100 hp missing")?.CurrentValue * 0.01f) ?? 0f;
        // The fraction is applied per 500 missing hp, and nothing is added below 500 missing.
        // Example: attribute 10 with 1000 hp missing gives 0.1 times 2, adding 20 percent of base.
        if (powerPerMissingHpBonus != 0 && param.caster.GetAttribute("Hp").CurrentValue < param.caster.GetAttribute("Hp").MaxValue)
        {
            var hpAttr = param.caster.GetAttribute("Hp");
            var missingHp = hpAttr.MaxValue - hpAttr.CurrentValue;
            if (missingHp >= 500)
            {
                damage += baseDmg * (powerPerMissingHpBonus * (missingHp / 500));
            }
        }

        // power per ap
        var powerPerApBonus = (param.caster.TryGetAttribute("Effect power per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        // On this path the attribute's fraction is multiplied by the action's AP cost with no
        // further scaling. Example: 10 with a 3 AP action adds 0.3 of base.
        if (powerPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            damage += baseDmg * (powerPerApBonus * apCostOfCurrentAction);
        }

        // power toa 3s
        var powerTo3s = (param.caster.TryGetAttribute("More power if at least 3 target")?.CurrentValue * 0.01f) ?? 0f;
        // Recomputes the same count as numOfTargetedFoes. An absent action counts as one target
        // and so never reaches the threshold of three.
        var targetCount = param.action == null ? 1 : param.action.AffectedEntities.Count;
        if (powerTo3s != 0 && targetCount >= 3)
        {
            damage += baseDmg * powerTo3s;
        }

        // avyn vs status
        var avynVsStatusMult = ((float?)param.caster.TryGetAttribute("Dmg mult with " + param.Effect.MethodName)?.CurrentValue ?? null) * 0.01f;
        // The attribute name is built from the effect this hit belongs to, so the bonus depends on
        // which effect is being applied. A missing attribute becomes a neutral 1.
        avynVsStatusMult = avynVsStatusMult == null ? 1 : avynVsStatusMult;
        if (avynVsStatusMult != 1)
        {
            damage += baseDmg * (avynVsStatusMult.Value - 1);
        }

        // dmg per instability
        float dmgPerInstabilityValue = ((float?)param.caster.TryGetAttribute("Dmg per instability")?.CurrentValue ?? null) ?? 0;
        // The action's own instability cost is added to the current level, so the bonus already
        // counts the instability this cast brings. Example: 5 per instability at level 2 with a
        // cost of 2 gives 5 times 4 times 0.01, a fifth of base.
        var instabilityLevel = _patientStabilityManager.CurrentInstabilitylevel + (param.action != null ? param.action.InstabilityCost : 0);
        if (dmgPerInstabilityValue != 0 && instabilityLevel > 0)
        {
            var bonusPerInstability = dmgPerInstabilityValue * instabilityLevel * 0.01f;
            damage += baseDmg * bonusPerInstability;
        }


        // dmg per ap spent
        var dmgPerApBonus = (param.caster.TryGetAttribute("Dmg per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        // Uses the same scaling as Effect power per ap cost but reads a separate attribute, so
        // both can add for the same action.
        if (dmgPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            damage += baseDmg * (dmgPerApBonus * apCostOfCurrentAction);
        }



        // ==============ENTITY DEPENDENT attributes============
        if (param.caster.EID != player.EID)
        {
            // summon dmg per mark
            if (param.Target.StatusComponent.MarkValue)
            {
                // These bonuses apply only when the caster is not the player, and they read the
                // player's attributes as whole percentages, not the caster's. Example: 20 adds a
                // fifth of base against a marked target.
                long? summonPowerBonus = player.TryGetAttribute("Summon power on marked")?.CurrentValue ?? 0;
                if (summonPowerBonus != 0)
                {
                    damage += baseDmg * (int)summonPowerBonus * 0.01f;
                }
            }

            // dmg per summoner
            long numOfOtherSummons = player.StatusComponent.SummonerValue - 1;
            // SummonerValue minus one is taken as the number of other summons. With SummonerValue
            // 3 and attribute 10 the bonus is 0.1 times 2 of base; a SummonerValue of 1 or less
            // adds nothing.
            long? summonPowerPerOtherSummon = player.TryGetAttribute("Summon power per other summon")?.CurrentValue ?? 0;
            if (numOfOtherSummons > 0 && summonPowerPerOtherSummon != 0)
            {
                damage += baseDmg * (int)summonPowerPerOtherSummon * 0.01f * (int)numOfOtherSummons;
            }
        }

        //hit power per disc cost
        if (param.action != null && param.action.Skill != null)
        {
            // This auto-attack bonus is flat: it adds a share of the player's max hp regardless of
            // base damage. Example: max hp 800 and attribute 5 adds 40. TryGetAttribute confirms
            // the attribute before GetAttribute reads it.
            if (param.caster.EID == player.EID && param.action.Skill.Id == "Auto-attack" && player.TryGetAttribute("AA more dmg per hp") != null)
            {
                damage += player.GetAttribute("Hp").MaxValue * player.GetAttribute("AA more dmg per hp").CurrentValue * 0.01f;
            }
            // Scales with the skill's discipline cost in hundreds. Example: attribute 20 with cost
            // 200 adds 0.2 times 2 of base.
            long? effectPowerPerDisciplineCost = param.caster.TryGetAttribute("More power per skill disc cost")?.CurrentValue ?? 0;
            if (effectPowerPerDisciplineCost != 0)
            {
                damage += baseDmg * (int)effectPowerPerDisciplineCost * 0.01f * (param.action.Skill.DisciplineCost / 100);
            }
        }

        if (_enableDebugLogs)
            WLog.Log($"Final damage after player attributes: {damage}", WLog.LogLevel.fundamental);

        return damage;
    }

    /// <summary>
    /// Unlike the other methods, this returns the full resulting damage, because its rules replace
    /// damage instead of adding to it. Example: base 40 at distance 3 with Ranged dmg is halved
    /// gives 20. With no caster, or a caster that has no transform, the input comes back as it was.
    /// </summary>
    public float ApplySpecialHitDamageModifiers(float damage, EffectParameterWrapper param)
    {
        // check if caster is null
        if (param.caster == null || param.caster.IsNoTransformEntity)
        {
            return damage;
        }

        // melee dmg is 1
        bool meleeDmgIs1 = (param.caster.TryGetAttribute("Melee dmg is 1")?.CurrentValue ?? 0) > 0;
        // Each rule attribute works as an on/off flag: any positive value turns it on, and a
        // missing attribute counts as off.
        bool shootingDmgHalved = (param.caster.TryGetAttribute("Ranged dmg is halved")?.CurrentValue ?? 0) > 0;
        bool hitDmgIs1 = (param.caster.TryGetAttribute("Hit dmg is 1")?.CurrentValue ?? 0) > 0;

        // Resolves the target position the same way as the hit bonus path, preferring the worst
        // simulated position when it is valid.
        var targetPosition = param.skillSimulationResult == null ? param.Target.Position : param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition == Position2D.invalid ? param.Target.Position : param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition;
        var manhattanDist = GridUtility.GetManhattanDistance(param.caster.Position, targetPosition);

        // hit dmg is 1
        if (hitDmgIs1) return 1;
        // Order matters. Hit dmg is 1 wins over the other rules, and melee damage of 1 is checked
        // before ranged halving, although the two distance tests cannot both hold.
        if (meleeDmgIs1 && manhattanDist == 1) return 1;
        if (shootingDmgHalved && manhattanDist > 1) return damage * 0.5f;

        return damage;
    }

    /// <summary>
    /// Returns a heal bonus built as a base-proportional sum, like hit damage, with the player's
    /// summon attributes added when the caster is a summon. Distance, area, poison, effect-state,
    /// instability and per-AP damage bonuses are not part of it.
    /// </summary>
    public float ApplyAllyInstantHealModifiers(float heal, EffectParameterWrapper param)
    {
        // check if caster is null
        if (param.caster == null || param.caster.IsNoTransformEntity)
        {
            return heal;
        }

        // Reset so that only the summed bonus is returned on this path.
        var baseHeal = heal;
        heal = 0;

        // Holds the full AffectedEntities count, the first target included, or 1 when there is no
        // action.
        long numOfExtraTargets = param.action == null ? 1 : param.action.AffectedEntities.Count;
        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // power increase
        var powerIncrease = (param.caster.TryGetAttribute("Effect power multiplier")?.CurrentValue * 0.01f - 1f) ?? 0f;
        if (powerIncrease != 0)
        {
            heal += baseHeal * powerIncrease;
        }

        // summon damage bonus
        if (param.caster.EID != player.EID)
        {
            // summon dmg per mark
            if (param.Target.StatusComponent.MarkValue)
            {
                long? summonPowerBonus = player.TryGetAttribute("Summon power on marked")?.CurrentValue ?? 0;
                if (summonPowerBonus != 0)
                {
                    heal += baseHeal * (int)summonPowerBonus * 0.01f;
                }
            }

            // dmg per summoner
            long numOfOtherSummons = player.StatusComponent.SummonerValue - 1;
            long? summonPowerPerOtherSummon = player.TryGetAttribute("Summon power per other summon")?.CurrentValue ?? 0;
            if (numOfOtherSummons > 0 && summonPowerPerOtherSummon != 0)
            {
                heal += baseHeal * (int)summonPowerPerOtherSummon * 0.01f * (int)numOfOtherSummons;
            }
        }

        // power per hp missing (500 hp based)
        var powerPerMissingHpBonus = (param.caster.TryGetAttribute("Power per 100 hp missing")?.CurrentValue * 0.01f) ?? 0f;
        // Uses the same 500-missing-hp steps as the hit path.
        if (powerPerMissingHpBonus != 0 && param.caster.GetAttribute("Hp").CurrentValue < param.caster.GetAttribute("Hp").MaxValue)
        {
            var hpAttr = param.caster.GetAttribute("Hp");
            var missingHp = hpAttr.MaxValue - hpAttr.CurrentValue;
            if (missingHp >= 500)
            {
                heal += baseHeal * (powerPerMissingHpBonus * (missingHp / 500));
            }
        }

        // power per ap
        var powerPerApBonus = (param.caster.TryGetAttribute("Effect power per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        // Here the fraction gets a further 0.01 scaling before it is multiplied by the AP cost.
        // Example: 50 with a 2 AP action adds 0.5 times 0.01 times 2, one percent of base.
        if (powerPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            heal += baseHeal * (powerPerApBonus * 0.01f * apCostOfCurrentAction);
        }

        // power toa 3s
        var powerTo3s = (param.caster.TryGetAttribute("More power if at least 3 target")?.CurrentValue * 0.01f) ?? 0f;
        // Unlike the hit path, a null action skips this bonus outright instead of counting as one
        // target.
        if (powerTo3s != 0 && param.action != null && param.action.AffectedEntities.Count >= 3)
        {
            heal += baseHeal * powerTo3s;
        }

        // avyn vs status
        var avynVsStatusMult = ((float?)param.caster.TryGetAttribute("Dmg mult with " + param.Effect.MethodName)?.CurrentValue ?? null) * 0.01f;
        // Reads the same Dmg mult with attribute as hits, so one attribute affects both damage and
        // healing from the same effect.
        avynVsStatusMult = avynVsStatusMult == null ? 1 : avynVsStatusMult;
        if (avynVsStatusMult != 1)
        {
            heal += baseHeal * (avynVsStatusMult.Value - 1);
        }

        // power per extra target
        var numOfTargetedFriendlies = numOfExtraTargets;
        // Counts every affected entity. Example: 110 with 2 allies adds 0.2 of base.
        var morePowerPerEntityAffected = (param.caster.TryGetAttribute("More power per entity affected")?.CurrentValue * 0.01f - 1f) ?? 0f;
        if (morePowerPerEntityAffected != 0)
        {
            heal += baseHeal * morePowerPerEntityAffected * numOfTargetedFriendlies;
            if (_enableDebugLogs)
                WLog.Log($"morePowerPerEntityAffected: {1 + morePowerPerEntityAffected * numOfTargetedFriendlies}", WLog.LogLevel.fundamental);
        }

        //hit power per disc cost
        if (param.action != null && param.action.Skill != null)
        {
            long? effectPowerPerDisciplineCost = param.caster.TryGetAttribute("More power per skill disc cost")?.CurrentValue ?? 0;
            if (effectPowerPerDisciplineCost != 0)
            {
                // Uses discipline cost in hundreds, as on the hit path; cost 300 with attribute 10
                // adds 0.3 of base.
                heal += baseHeal * (int)effectPowerPerDisciplineCost * 0.01f * (param.action.Skill.DisciplineCost / 100);
            }
        }

        return heal;
    }

    /// <summary>
    /// Returns a shield bonus that mirrors the heal bonus, with one extra step for summons casting
    /// on a marked target when the shield effect itself carries ShieldMult on Mark.
    /// </summary>
    public float ApplyAllyInstantShieldModifiers(float shield, EffectParameterWrapper param)
    {
        // check if caster is null
        if (param.caster == null || param.caster.IsNoTransformEntity)
        {
            return shield;
        }

        var baseShield = shield;
        shield = 0;

        long numOfExtraTargets = param.action == null ? 1 : param.action.AffectedEntities.Count;
        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // power increase
        var powerIncrease = (param.caster.TryGetAttribute("Effect power multiplier")?.CurrentValue * 0.01f - 1f) ?? 0f;
        if (powerIncrease != 0)
        {
            shield += baseShield * powerIncrease;
        }

        // summon damage bonus
        if (param.caster.EID != player.EID)
        {
            // summon dmg per mark
            if (param.Target.StatusComponent.MarkValue)
            {
                long? summonPowerBonus = player.TryGetAttribute("Summon power on marked")?.CurrentValue ?? 0;
                if (summonPowerBonus != 0)
                {
                    shield += baseShield * (int)summonPowerBonus * 0.01f;
                }

                // shield multiplier if target is marked
                if (param.Effect.HasAttribute("ShieldMult on Mark"))
                {
                    // Read from the effect's own application attributes, not from the caster. It
                    // sits inside the mark check, so unmarked targets never get it. Example: 150
                    // adds half of base.
                    var shieldMultOnMark = param.Effect.EffectApplicationAttributes.GetEffectAttribute("ShieldMult on Mark") * 0.01f;
                    shield += baseShield * (shieldMultOnMark - 1);
                }
            }

            // dmg per summoner
            long numOfOtherSummons = player.StatusComponent.SummonerValue - 1;
            long? summonPowerPerOtherSummon = player.TryGetAttribute("Summon power per other summon")?.CurrentValue ?? 0;
            if (numOfOtherSummons > 0 && summonPowerPerOtherSummon != 0)
            {
                shield += baseShield * (int)summonPowerPerOtherSummon * 0.01f * (int)numOfOtherSummons;
            }
        }

        // power per hp missing (500 hp based)
        var powerPerMissingHpBonus = (param.caster.TryGetAttribute("Power per 100 hp missing")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerMissingHpBonus != 0 && param.caster.GetAttribute("Hp").CurrentValue < param.caster.GetAttribute("Hp").MaxValue)
        {
            var hpAttr = param.caster.GetAttribute("Hp");
            var missingHp = hpAttr.MaxValue - hpAttr.CurrentValue;
            if (missingHp >= 500)
            {
                shield += baseShield * (powerPerMissingHpBonus * (missingHp / 500));
            }
        }

        // power per ap
        var powerPerApBonus = (param.caster.TryGetAttribute("Effect power per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            // Same extra 0.01 scaling of the AP fraction as the heal path.
            shield += baseShield * (powerPerApBonus * 0.01f * apCostOfCurrentAction);
        }

        // power toa 3s
        var powerTo3s = (param.caster.TryGetAttribute("More power if at least 3 target")?.CurrentValue * 0.01f) ?? 0f;
        // A null action skips this bonus, as in the heal path.
        if (powerTo3s != 0 && param.action != null && param.action.AffectedEntities.Count >= 3)
        {
            shield += baseShield * powerTo3s;
        }

        // avyn vs status
        var avynVsStatusMult = ((float?)param.caster.TryGetAttribute("Dmg mult with " + param.Effect.MethodName)?.CurrentValue ?? null) * 0.01f;
        avynVsStatusMult = avynVsStatusMult == null ? 1 : avynVsStatusMult;
        if (avynVsStatusMult != 1)
        {
            shield += baseShield * (avynVsStatusMult.Value - 1);
        }

        // power per extra target
        var numOfTargetedFriendlies = numOfExtraTargets;
        var morePowerPerEntityAffected = (param.caster.TryGetAttribute("More power per entity affected")?.CurrentValue * 0.01f - 1f) ?? 0f;
        if (morePowerPerEntityAffected != 0)
        {
            shield += baseShield * morePowerPerEntityAffected * numOfTargetedFriendlies;
            if (_enableDebugLogs)
                WLog.Log($"morePowerPerEntityAffected: {1 + morePowerPerEntityAffected * numOfTargetedFriendlies}", WLog.LogLevel.fundamental);
        }

        //hit power per disc cost
        if (param.action != null && param.action.Skill != null)
        {
            long? effectPowerPerDisciplineCost = param.caster.TryGetAttribute("More power per skill disc cost")?.CurrentValue ?? 0;
            if (effectPowerPerDisciplineCost != 0)
            {
                shield += baseShield * (int)effectPowerPerDisciplineCost * 0.01f * (param.action.Skill.DisciplineCost / 100);
            }
        }

        return shield;
    }

    /// <summary>
    /// Returns a damage-over-time bonus as a base-proportional sum. It combines the heal-style
    /// bonuses with the hit path's per-AP damage, instability, and Concealed or Invisible bonuses,
    /// plus a per-stack bonus. Distance, area, poison and active-effect bonuses are absent.
    /// </summary>
    public float ApplyAllyDotModifiers(float damage, EffectParameterWrapper param)
    {
        // check if caster is null
        if (param.caster == null || param.caster.IsNoTransformEntity)
        {
            return damage;
        }

        var baseDmg = damage;
        damage = 0;

        // Holds the full affected count, or 1 without an action, and feeds the per-entity bonus
        // near the end.
        long numOfExtraTargets = param.action == null ? 1 : param.action.AffectedEntities.Count;
        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // power increase
        var powerIncrease = (param.caster.TryGetAttribute("Effect power multiplier")?.CurrentValue * 0.01f - 1f) ?? 0f;
        if (powerIncrease != 0)
        {
            damage += baseDmg * powerIncrease;
        }

        // summon damage bonus
        if (param.caster.EID != player.EID)
        {
            // summon dmg per mark
            if (param.Target.StatusComponent.MarkValue)
            {
                long? summonPowerBonus = player.TryGetAttribute("Summon power on marked")?.CurrentValue ?? 0;
                if (summonPowerBonus != 0)
                {
                    damage += baseDmg * (int)summonPowerBonus * 0.01f;
                }
            }

            // dmg per summoner
            long numOfOtherSummons = player.StatusComponent.SummonerValue - 1;
            long? summonPowerPerOtherSummon = player.TryGetAttribute("Summon power per other summon")?.CurrentValue ?? 0;
            if (numOfOtherSummons > 0 && summonPowerPerOtherSummon != 0)
            {
                damage += baseDmg * (int)summonPowerPerOtherSummon * 0.01f * (int)numOfOtherSummons;
            }
        }

        // power per hp missing (500 hp based)
        var powerPerMissingHpBonus = (param.caster.TryGetAttribute("Power per 100 hp missing")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerMissingHpBonus != 0 && param.caster.GetAttribute("Hp").CurrentValue < param.caster.GetAttribute("Hp").MaxValue)
        {
            var hpAttr = param.caster.GetAttribute("Hp");
            var missingHp = hpAttr.MaxValue - hpAttr.CurrentValue;
            if (missingHp >= 500)
            {
                damage += baseDmg * (powerPerMissingHpBonus * (missingHp / 500));
            }
        }

        // power per ap
        var powerPerApBonus = (param.caster.TryGetAttribute("Effect power per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            // Scaled by a further 0.01, like the heal path. The per-AP damage bonus below is not
            // scaled this way.
            damage += baseDmg * (powerPerApBonus * 0.01f * apCostOfCurrentAction);
        }

        // power toa 3s
        var powerTo3s = (param.caster.TryGetAttribute("More power if at least 3 target")?.CurrentValue * 0.01f) ?? 0f;
        if (powerTo3s != 0 && param.action != null && param.action.AffectedEntities.Count >= 3)
        {
            damage += baseDmg * powerTo3s;
        }

        // dmg per ap spent
        var dmgPerApBonus = (param.caster.TryGetAttribute("Dmg per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        if (dmgPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            damage += baseDmg * (dmgPerApBonus * apCostOfCurrentAction);
        }

        // dmg per instability
        float dmgPerInstabilityValue = ((float?)param.caster.TryGetAttribute("Dmg per instability")?.CurrentValue ?? null) ?? 0;
        // Uses the same current level plus action cost as the hit path.
        var instabilityLevel = _patientStabilityManager.CurrentInstabilitylevel + (param.action != null ? param.action.InstabilityCost : 0);
        if (dmgPerInstabilityValue != 0 && instabilityLevel > 0)
        {
            var bonusPerInstability = dmgPerInstabilityValue * instabilityLevel * 0.01f;
            damage += baseDmg * bonusPerInstability;
        }

        // ensure not an invisible-type effect
        var dmgMultWhileConcealed = ((float?)param.caster.TryGetAttribute("Dmg mult while under Concealed")?.CurrentValue ?? null) * 0.01f;
        dmgMultWhileConcealed = dmgMultWhileConcealed == null ? 1 : dmgMultWhileConcealed;
        var dmgMultWhileInvisible = ((float?)param.caster.TryGetAttribute("Dmg mult while under Invisible")?.CurrentValue ?? null) * 0.01f;
        dmgMultWhileInvisible = dmgMultWhileInvisible == null ? 1 : dmgMultWhileInvisible;

        // Concealed again takes precedence over Invisible when both flags are set.
        if (dmgMultWhileConcealed != 1 && param.action != null && param.action.CastWhileUnaware)
        {
            damage += baseDmg * (dmgMultWhileConcealed.Value - 1);
        }
        else if (dmgMultWhileInvisible != 1 && param.action != null && param.action.CastWhileInvisible)
        {
            damage += baseDmg * (dmgMultWhileInvisible.Value - 1);
        }


        // dot mult per stacks of the dot
        var dotMult = ((float?)param.caster.TryGetAttribute("Dot mult per dot stack")?.CurrentValue ?? null) ?? 0;
        // Looks up the target's entry under this effect's own method name, guarded by ContainsKey,
        // so stacks of the same damage-over-time effect raise it. Example: attribute 10 with 3
        // stacks adds 0.1 times 3 of base.
        if (dotMult != 0 && param.Target.StatusComponent.EffectAttributes.ContainsKey(param.Effect.MethodName))
        {
            var attribute = (IntEffectAttribute)param.Target.StatusComponent.EffectAttributes[param.Effect.MethodName];

            var totalStack = attribute.GetAllStackCount();
            // No stacks means no bonus, even when the entry exists.
            if (totalStack != 0)
            {
                damage += baseDmg * (dotMult * totalStack * 0.01f);
            }
        }

        // power per extra target
        var numOfTargetedFriendlies = numOfExtraTargets;
        var morePowerPerEntityAffected = (param.caster.TryGetAttribute("More power per entity affected")?.CurrentValue * 0.01f - 1f) ?? 0f;
        if (morePowerPerEntityAffected != 0)
        {
            damage += baseDmg * morePowerPerEntityAffected * numOfTargetedFriendlies;
            if (_enableDebugLogs)
                WLog.Log($"morePowerPerEntityAffected: {1 + morePowerPerEntityAffected * numOfTargetedFriendlies}", WLog.LogLevel.fundamental);
        }

        //hit power per disc cost
        if (param.action != null && param.action.Skill != null)
        {
            long? effectPowerPerDisciplineCost = param.caster.TryGetAttribute("More power per skill disc cost")?.CurrentValue ?? 0;
            if (effectPowerPerDisciplineCost != 0)
            {
                damage += baseDmg * (int)effectPowerPerDisciplineCost * 0.01f * (param.action.Skill.DisciplineCost / 100);
            }
        }

        return damage;
    }

    /// <summary>
    /// Handles buffs and debuffs given as factors around 1. Each bonus stretches the factor's
    /// distance from 1, and the method returns the summed change. Example: a 1.2 buff with Effect
    /// power multiplier 150 becomes 1 + 0.2 times 1.5 = 1.3, adding 0.1; a 0.8 debuff becomes 0.7,
    /// adding -0.1. A missing caster returns 0.
    /// </summary>
    public float ApplyMultiplicativeStatBuffOrDebuffModifiers(float value, EffectParameterWrapper param)
    {
        // check if caster is null
        if (param.caster == null || param.caster.IsNoTransformEntity)
        {
            return 0;
        }

        // Mspd up and Mspd down always receive 0 from this method, so they keep their base factor.
        if (param.Effect.MethodName == "Mspd up" || param.Effect.MethodName == "Mspd down")
        {
            return 0;
        }

        var baseVal = value;
        value = 0;

        // power increase
        var powerIncrease = (param.caster.TryGetAttribute("Effect power multiplier")?.CurrentValue * 0.01f - 1f) ?? 0f;

        if (powerIncrease != 0)
        {
            // Buffs above 1 move further up, and everything else moves further down. A factor of
            // exactly 1 gains nothing either way, because its distance from 1 is zero.
            if (baseVal > 1)
            {
                value += (1f + (baseVal - 1f) * (1f + powerIncrease)) - baseVal;
            }
            else
            {
                value += (1f - (1f - baseVal) * (1f + powerIncrease)) - baseVal;
            }
        }

        // Fetched only after the early exits, then used to tell summons from the player and to
        // read the summon attributes.
        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // summon damage bonus
        if (param.caster.EID != player.EID)
        {
            // summon dmg per mark
            if (param.Target.StatusComponent.MarkValue)
            {
                long? summonPowerBonus = player.TryGetAttribute("Summon power on marked")?.CurrentValue ?? 0;
                if (summonPowerBonus != 0)
                {
                    if (baseVal > 1)
                    {
                        // The player's mark bonus stretches the buff the same way. Example:
                        // attribute 20 turns a 1.5 factor into 1.6, adding 0.1.
                        value += (1f + (baseVal - 1f) * (1f + (int)summonPowerBonus * 0.01f)) - baseVal;
                    }
                    else
                    {
                        value += (1f - (1f - baseVal) * (1f + (int)summonPowerBonus * 0.01f)) - baseVal;
                    }
                }
            }

            // dmg per summoner
            long numOfOtherSummons = player.StatusComponent.SummonerValue - 1;
            long? summonPowerPerOtherSummon = player.TryGetAttribute("Summon power per other summon")?.CurrentValue ?? 0;
            if (numOfOtherSummons > 0 && summonPowerPerOtherSummon != 0)
            {
                if (baseVal > 1)
                {
                    value += (1f + (baseVal - 1f) * (1f + (int)summonPowerPerOtherSummon * 0.01f * (int)numOfOtherSummons)) - baseVal;
                }
                else
                {
                    value += (1f - (1f - baseVal) * (1f + (int)summonPowerPerOtherSummon * 0.01f * (int)numOfOtherSummons)) - baseVal;
                }
            }
        }

        // power per hp missing (500 hp based)
        var powerPerMissingHpBonus = (param.caster.TryGetAttribute("Power per 100 hp missing")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerMissingHpBonus != 0 && param.caster.GetAttribute("Hp").CurrentValue < param.caster.GetAttribute("Hp").MaxValue)
        {
            var hpAttr = param.caster.GetAttribute("Hp");
            var missingHp = hpAttr.MaxValue - hpAttr.CurrentValue;
            if (missingHp >= 500)
            {
                if (baseVal > 1)
                {
                    // Uses the same 500-missing-hp steps as elsewhere. Example: 10 with 1000
                    // missing stretches the distance by 1.2.
                    value += (1f + (baseVal - 1f) * (1f + (powerPerMissingHpBonus * (missingHp / 500)))) - baseVal;
                }
                else
                {
                    value += (1f - (1f - baseVal) * (1f + (powerPerMissingHpBonus * (missingHp / 500)))) - baseVal;
                }
            }
        }

        // power per ap
        var powerPerApBonus = (param.caster.TryGetAttribute("Effect power per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            if (baseVal > 1)
            {
                // Like the heal path, the AP fraction is scaled by a further 0.01 before it
                // stretches the distance.
                value += (1f + (baseVal - 1f) * (1f + powerPerApBonus * 0.01f * apCostOfCurrentAction)) - baseVal;
            }
            else
            {
                value += (1f - (1f - baseVal) * (1f + powerPerApBonus * 0.01f * apCostOfCurrentAction)) - baseVal;
            }
        }

        // avyn vs status
        var avynVsStatusMult = ((float?)param.caster.TryGetAttribute("Dmg mult with " + param.Effect.MethodName)?.CurrentValue ?? null) * 0.01f;
        avynVsStatusMult = avynVsStatusMult == null ? 1 : avynVsStatusMult;
        if (avynVsStatusMult != 1)
        {
            if (baseVal > 1)
            {
                // Here the multiplier scales the distance from 1 directly instead of through 1
                // plus a fraction. 100 is neutral, and 200 doubles the distance.
                value += (1f + (baseVal - 1f) * avynVsStatusMult.Value) - baseVal;
            }
            else
            {
                value += (1f - (1f - baseVal) * avynVsStatusMult.Value) - baseVal;
            }
        }

        // power toa 3s
        var powerTo3s = (param.caster.TryGetAttribute("More power if at least 3 target")?.CurrentValue * 0.01f) ?? 0f;
        if (powerTo3s != 0 && param.action != null && param.action.AffectedEntities.Count >= 3)
        {

            if (baseVal > 1)
            {
                // In this method the three-target bonus is also scaled by 0.01 times the action's
                // AP cost. Example: 20 with a 3 AP action stretches the distance by 1.006.
                value += (1f + (baseVal - 1f) * (1f + powerTo3s * 0.01f * param.action.APCost)) - baseVal;
            }
            else
            {
                value += (1f - (1f - baseVal) * (1f + powerTo3s * 0.01f * param.action.APCost)) - baseVal;
            }
        }

        // power per extra target
        var moreBuffPowerOnMultiTarget = (param.caster.TryGetAttribute("More power per entity affected")?.CurrentValue - 100);
        // Subtracting 100 before scaling gives the same fraction as in the other methods. A
        // missing attribute leaves null and falls back to 0.
        var morePowerPerEntityAffected = (moreBuffPowerOnMultiTarget * 0.01f) ?? 0f;
        if (morePowerPerEntityAffected != 0)
        {
            // Counts every affected entity, or 1 without an action.
            long numOfTargetedFriendlies = param.action == null ? 1 : param.action.AffectedEntities.Count;

            if (baseVal > 1)
            {
                value += (1f + (baseVal - 1f) * (1f + morePowerPerEntityAffected * numOfTargetedFriendlies)) - baseVal;
            }
            else
            {
                value += (1f - (1f - baseVal) * (1f + morePowerPerEntityAffected * numOfTargetedFriendlies)) - baseVal;
            }
        }

        //hit power per disc cost
        if (param.action != null && param.action.Skill != null)
        {
            long? effectPowerPerDisciplineCost = param.caster.TryGetAttribute("More power per skill disc cost")?.CurrentValue ?? 0;
            if (effectPowerPerDisciplineCost != 0)
            {
                if (baseVal > 1)
                {
                    // DisciplineCost is cast to long before dividing by 100, so only whole
                    // hundreds count: 250 counts as 2.
                    value += (1f + (baseVal - 1) * (1f + (int)effectPowerPerDisciplineCost * 0.01f * ((long)param.action.Skill.DisciplineCost / 100))) - baseVal;
                }
                else
                {
                    value += (1f - (1f - baseVal) * (1f + (int)effectPowerPerDisciplineCost * 0.01f * ((long)param.action.Skill.DisciplineCost / 100))) - baseVal;
                }
            }
        }

        return value;
    }

    /// <summary>
    /// Handles flat buff amounts. Every bonus is base times its fraction, as in the heal path, and
    /// the summed bonus is returned. Mspd effects and a missing caster get 0.
    /// </summary>
    public float ApplyAdditiveStatBuffOrDebuffModifiers(float value, EffectParameterWrapper param)
    {
        // check if caster is null
        if (param.caster == null || param.caster.IsNoTransformEntity)
        {
            return 0;
        }

        if (param.Effect.MethodName == "Mspd up" || param.Effect.MethodName == "Mspd down")
        {
            return 0;
        }

        var baseVal = value;
        value = 0;

        // power increase
        var powerIncrease = (param.caster.TryGetAttribute("Effect power multiplier")?.CurrentValue * 0.01f - 1f) ?? 0f;

        if (powerIncrease != 0)
        {
            // Example: base 10 with Effect power multiplier 130 adds 3.
            value += baseVal * powerIncrease;
        }

        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // summon damage bonus
        if (param.caster.EID != player.EID)
        {
            // summon dmg per mark
            if (param.Target.StatusComponent.MarkValue)
            {
                long? summonPowerBonus = player.TryGetAttribute("Summon power on marked")?.CurrentValue ?? 0;
                if (summonPowerBonus != 0)
                {
                    value += baseVal * (int)summonPowerBonus * 0.01f;
                }
            }

            // dmg per summoner
            long numOfOtherSummons = player.StatusComponent.SummonerValue - 1;
            long? summonPowerPerOtherSummon = player.TryGetAttribute("Summon power per other summon")?.CurrentValue ?? 0;
            if (numOfOtherSummons > 0 && summonPowerPerOtherSummon != 0)
            {
                value += baseVal * (int)summonPowerPerOtherSummon * 0.01f * (int)numOfOtherSummons;
            }
        }

        // power per hp missing (500 hp based)
        var powerPerMissingHpBonus = (param.caster.TryGetAttribute("Power per 100 hp missing")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerMissingHpBonus != 0 && param.caster.GetAttribute("Hp").CurrentValue < param.caster.GetAttribute("Hp").MaxValue)
        {
            var hpAttr = param.caster.GetAttribute("Hp");
            var missingHp = hpAttr.MaxValue - hpAttr.CurrentValue;
            if (missingHp >= 500)
            {
                value += baseVal * (powerPerMissingHpBonus * (missingHp / 500));
            }
        }

        // power per ap
        var powerPerApBonus = (param.caster.TryGetAttribute("Effect power per ap cost")?.CurrentValue * 0.01f) ?? 0f;
        if (powerPerApBonus != 0 && param.action != null)
        {
            var apCostOfCurrentAction = param.action.APCost;
            // Same extra 0.01 scaling of the AP fraction as the heal path.
            value += baseVal * (powerPerApBonus * 0.01f * apCostOfCurrentAction);
        }

        // power toa 3s
        var powerTo3s = (param.caster.TryGetAttribute("More power if at least 3 target")?.CurrentValue * 0.01f) ?? 0f;
        if (powerTo3s != 0 && param.action != null && param.action.AffectedEntities.Count >= 3)
        {
            // A null action or fewer than three affected entities skips this bonus.
            value += baseVal * powerTo3s;
        }

        // avyn vs status
        var avynVsStatusMult = ((float?)param.caster.TryGetAttribute("Dmg mult with " + param.Effect.MethodName)?.CurrentValue ?? null) * 0.01f;
        avynVsStatusMult = avynVsStatusMult == null ? 1 : avynVsStatusMult;
        if (avynVsStatusMult != 1)
        {
            value += baseVal * (avynVsStatusMult.Value - 1);
        }

        // power per extra target
        var morePowerPerEntityAffected = (param.caster.TryGetAttribute("More power per entity affected")?.CurrentValue * 0.01f - 1f) ?? 0f;
        if (morePowerPerEntityAffected != 0)
        {
            // Counts every affected entity, the first included. Example: 110 with 3 allies adds
            // 0.3 of base.
            long numOfTargetedFriendlies = param.action == null ? 1 : param.action.AffectedEntities.Count;
            value += baseVal * morePowerPerEntityAffected * numOfTargetedFriendlies;
            if (_enableDebugLogs)
                WLog.Log($"morePowerPerEntityAffected: {1 + morePowerPerEntityAffected * numOfTargetedFriendlies}", WLog.LogLevel.fundamental);
        }

        //hit power per disc cost
        if (param.action != null && param.action.Skill != null)
        {
            long? effectPowerPerDisciplineCost = param.caster.TryGetAttribute("More power per skill disc cost")?.CurrentValue ?? 0;
            if (effectPowerPerDisciplineCost != 0)
            {
                value += baseVal * (int)effectPowerPerDisciplineCost * 0.01f * (param.action.Skill.DisciplineCost / 100);
            }
        }

        return value;
    }

    /// <summary>
    /// Only stores the collaborators and the logging flag; no other setup happens. The grid helper
    /// and the stability manager are dereferenced only in the bonuses that read them.
    /// </summary>
    public EntityAttributeInterpreter(GridFunctions gridFunctions, PatientStabilityManager patientStabilityManager, bool enableDebugLogs)
    {
        _gridFunctions = gridFunctions;
        _enableDebugLogs = enableDebugLogs;
        _patientStabilityManager = patientStabilityManager;
    }
}
