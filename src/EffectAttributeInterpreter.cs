/*
 * Turns an effect's percentage-coded application attributes into an extra amount for a base
 * damage, damage-over-time, heal, shield or stat value. Each public method keeps the incoming
 * value as the pure amount and starts an accumulator at 0. It then checks its list of attributes
 * and, for each one whose condition holds, adds a share of the pure amount, so bonuses stack
 * additively and never compound. The result is only that accumulated extra, and it is 0 when the
 * caster is null or IsNoTransformEntity. The constructor's grid functions, stability manager and
 * debug flag are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Utility;
using Mitevel.Transposition;


/// <summary>
/// Utility class for interpreting custom effect attributes on damage/healing an others effects that are caused by a certain action
/// </summary>
public class EffectAttributeInterpreter
{
    /// <summary>
    /// Stores the collaborators used by the range, line-of-sight and instability checks. Nothing is
    /// validated here, so a null collaborator is only noticed when a check that uses it runs.
    /// </summary>
    public EffectAttributeInterpreter(GridFunctions gridFunctions, PatientStabilityManager patientStabilityManager, bool enableDebugLogs)
    {
        _gridFunctions = gridFunctions;
        _enableDebugLogs = enableDebugLogs;
        _patientStabilityManager = patientStabilityManager;
    }
    
    /// <summary>
    /// Answers the range query behind "Dmg mult if no foe within 1" and the line-of-sight test from
    /// the caster to the target.
    /// </summary>
    private GridFunctions _gridFunctions;
    /// <summary>
    /// Supplies CurrentInstabilitylevel for the per-instability-level bonuses in both the instant
    /// and the damage-over-time paths.
    /// </summary>
    private PatientStabilityManager _patientStabilityManager;
    /// <summary>
    /// When true, the checks write their running totals to WLog at the fundamental level.
    /// </summary>
    private bool _enableDebugLogs;


    /// <summary>
    /// Applies the attributes of an instant damage effect to it's damage
    /// </summary>
    /// <param name="damage">the pure damage value</param>
    /// <param name="param">the effect parameters</param>
    /// <param name="simulation">the simulated results per entity. If not null, will influence the calculation of some values that only appear after a successful simulation</param>
    /// <returns>the modified value after applying all relevant effect attributes</returns>
    public float ApplyInstantDamageEffectAttributes(float damage, EffectParameterWrapper param, Dictionary<EntityID, EffectsSimulationResult> simulation) 
    {
        // Without a usable caster there is no position, HP or AP to measure from, so no bonus is
        // computed and 0 is returned.
        if (param.caster == null || param.caster.IsNoTransformEntity)
            return 0;


        // pureDamage is the base every bonus scales from, and damage becomes the accumulator, so
        // the return value is only the extra. For example, base 100 with only Mult 150 returns 50,
        // not 150.
        var pureDamage = damage;
        damage = 0;

        // definitions
        var noOfTargets = param.action != null ? ReturnAffectedEntityCount(param.action.Caster, param.Effect, param.action.AffectedEntities) : 0;
        // noOfTargets is 0 when there is no action, which switches off both target-count bonuses.
        // When a skill simulation exists and its worst result gives the target a valid new
        // position, that position is used. The distance, melee and line-of-sight checks then judge
        // where the target would end up, not where it stands now.
        var targetPos = param.skillSimulationResult != null
            ? (param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition !=
               Position2D.invalid
                ? param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition
                : param.Target.Position)
            : param.Target.Position;

        // This is a Manhattan distance, so a caster at (0,0) and a target at (3,1) are 4 apart.
        var distance = GridUtility.GetManhattanDistance(param.caster.Position, targetPos);
        
        if (_enableDebugLogs)
                WLog.Log("Damage before effect attributes = " + damage, WLog.LogLevel.fundamental);


        //  "Dmg mult per extra foe hit"
        if (param.Effect.HasAttribute("Dmg mult per extra foe hit"))
        {
            // The attribute percent minus 100 gives the bonus for each target beyond the first.
            // For example, 120 with 3 affected targets adds 0.2 × 2 = 0.4 × pureDamage, and a
            // single target adds nothing.
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per extra foe hit") * 0.01f - 1;
            if (valueToEvaluate != 0 && noOfTargets > 1)
                damage += pureDamage * valueToEvaluate * (noOfTargets - 1);

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_EXTRA_FOE_HIT = " + damage, WLog.LogLevel.fundamental);
        }

        // "Dmg mult on single target",
        if (param.Effect.HasAttribute("Dmg mult on single target"))
        {
            // This applies only when exactly one entity is affected. A value of 150 adds 0.5 ×
            // pureDamage, and values below 100 lower the total because there is no clamp.
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult on single target") * 0.01f;
            if (valueToEvaluate != 1 && noOfTargets == 1)
                damage += pureDamage * (valueToEvaluate - 1);

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_ON_SINGLE_TARGET = " + damage, WLog.LogLevel.fundamental);
        }

        // "Dmg mult per missing hp",
        if (param.Effect.HasAttribute("Dmg mult per missing hp"))
        {
            // This attribute is scaled by 0.001, not 0.01. The caster's HP share comes from the
            // simulation's overridden Hp when one exists, and from the live percentage otherwise.
            // The float cast makes the Hp ratio a fraction. For example, 500 with the caster at
            // 40% adds 0.5 × 0.6 = 0.3 × pureDamage. Full HP adds nothing, and a stored value of
            // exactly 100 is skipped.
            int valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per missing hp");
            var evaluatedValue = valueToEvaluate * 0.001f;
            var currentCasterHpPercentage = simulation == null
                ? param.caster.CurrentHpPercentage
                : simulation.GetOrCreateEID(param.caster.EID).HasOverridenAttributes("Hp")
                    ? (float)simulation.GetOrCreateEID(param.caster.EID).GetOverridenAttribute("Hp").CurrentValue /
                      simulation.GetOrCreateEID(param.caster.EID).GetOverridenAttribute("Hp").MaxValue
                    : param.caster.CurrentHpPercentage;

            if (valueToEvaluate != 100 && currentCasterHpPercentage != 1)
                damage += pureDamage * evaluatedValue * (1 - currentCasterHpPercentage);


            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_ON_SINGLE_TARGET = " + damage, WLog.LogLevel.fundamental);
        }

        // "Dmg mult per inst cost"
        if (param.Effect.HasAttribute("Dmg mult per inst cost"))
        {
            // The bonus applies per AP of action cost above 2. For example, 125 on an action
            // costing 4 AP adds 0.25 × 2 = 0.5 × pureDamage. The clamp at 0 stops values under 100
            // from lowering the total, and without an action nothing is added.
            var dmgMultPerInstCostBeyond2 =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per inst cost") * 0.01f - 1;
            if (_enableDebugLogs)
                WLog.Log("dmgMultPerInstCostBeyond2 value = " + dmgMultPerInstCostBeyond2, WLog.LogLevel.fundamental);

            if (dmgMultPerInstCostBeyond2 != 0 && param.action != null && param.action.APCost > 2)
                damage += Mathf.Clamp(pureDamage * dmgMultPerInstCostBeyond2 * (param.action.APCost - 2), 0,
                    Int32.MaxValue);

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_INSTANT_COST_BEYOND_2 = " + damage, WLog.LogLevel.fundamental);
        }

        // "Dmg mult per dist",
        if (param.Effect.HasAttribute("Dmg mult per dist"))
        {
            float valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per dist") * 0.01f - 1;
            // The target must be at distance 2 or more, so adjacent targets get no distance bonus.
            if (valueToEvaluate != 0 && distance > 1)
            {
                // The total multiplier is capped by "Max dmg mult per dist". An absent attribute
                // reads as 100, so the cap is 1 and no bonus is added. E.g. 110 at distance 4 with
                // max 150 gives 1.3, so the bonus is 30.
                var multiplier = Mathf.Clamp(1 + valueToEvaluate * (distance - 1), 0, param.Effect.EffectApplicationAttributes.GetEffectAttribute("Max dmg mult per dist") * 0.01f);
                damage += pureDamage * (multiplier - 1);
            }

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_DISTANCE_BEYOND_1 = " + damage, WLog.LogLevel.fundamental);
        }

        // "Dmg mult if no foe within 1",
        if (param.Effect.HasAttribute("Dmg mult if no foe within 1"))
        {
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult if no foe within 1") * 0.01f;
            // This applies only when the range query around the caster's position returns exactly
            // one entity. It is not clamped, so values below 100 reduce damage.
            if (valueToEvaluate != 1 && _gridFunctions.ReturnEntitiesInRange(param.caster.Position, 1).Count == 1)
                damage += pureDamage * (valueToEvaluate - 1);

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_IF_NO_FOE_WITHIN_3_RANGE = " + damage, WLog.LogLevel.fundamental);
        }

        // "Dmg mult if out of los",
        if (param.Effect.HasAttribute("Dmg mult if out of los"))
        {
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult if out of los") * 0.01f;
            // Line of sight is tested from the caster to targetPos, which may be the simulated
            // position rather than the current one.
            if (valueToEvaluate != 1 && !_gridFunctions.HasClearLineOfSight(param.caster.Position, targetPos))
                damage += pureDamage * (valueToEvaluate - 1);

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_IF_OUT_OF_LOS = " + damage, WLog.LogLevel.fundamental);
        }

        // "Melee dmg mult"
        if (param.Effect.HasAttribute("Melee dmg mult"))
        {
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Melee dmg mult") * 0.01f ;
            
            // Distance 0 or 1 counts as melee. This is the exact complement of the distance
            // bonus's "distance > 1" condition, so the two never apply to the same hit.
            if (valueToEvaluate != 1 && distance <= 1)
                damage += pureDamage * (valueToEvaluate - 1);

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.MELEE_DAMAGE_MULTIPLIER = " + damage, WLog.LogLevel.fundamental);
        }


        // for each effect attribute in target state, check if attribute "bonus on modifier" that matches is in effect attributes
        var keysAttributes = param.Target.StatusComponent.EffectAttributes.Keys;
        // Each status key on the target can trigger two independent bonuses, "Damage mult on" and
        // "Auto-attack dmg mult on" followed by the key. A key counts only while the target's
        // attribute HasValue, for example a BoolEffectAttribute whose Value is true or an
        // IntEffectAttribute whose Value is nonzero.
        foreach (var key in keysAttributes)
        {
            var strToLookFor = "Damage mult on " + key;
            if (param.Effect.HasAttribute(strToLookFor))
            {
                var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f;
                var targetStateAtt = param.Target.StatusComponent.EffectAttributes[key];

                if (valueToEvaluate != 1 && targetStateAtt.HasValue()) 
                        damage += pureDamage * (valueToEvaluate - 1);
                        
                if (_enableDebugLogs)
                    WLog.Log($"EffectApplicationAttributes.{strToLookFor} = {damage}", WLog.LogLevel.fundamental);
            }

            // Both prefixes read the same target attribute, so one key can add two separate
            // bonuses. The shown code does not check the kind of action before adding this one.
            strToLookFor = "Auto-attack dmg mult on " + key;
            if (param.Effect.HasAttribute(strToLookFor))
            {
                var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f;
                var targetStateAtt = param.Target.StatusComponent.EffectAttributes[key];

                if (valueToEvaluate != 1 && targetStateAtt.HasValue())
                    damage += pureDamage * (valueToEvaluate - 1);

                if (_enableDebugLogs)
                    WLog.Log($"EffectApplicationAttributes.{strToLookFor} = {damage}", WLog.LogLevel.fundamental);
            }
        }

        // Dmg mult per skill usage
        if (param.Effect.HasAttribute("Dmg mult per skill usage"))
        {
            // The usage count is 0 without an action and is capped at 50. The total bonus is then
            // capped at the "Max dmg mult per skill usage" percent minus 100. For example, 105 per
            // use after 10 uses gives 0.5, and a maximum of 140 cuts that to 0.4 × pureDamage.
            var bonusPerSkillUsage =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per skill usage") * 0.01f - 1;
            var currentSkillUsage = param.action != null ? param.caster.StatusComponent.GetSkillUsageCount(param.action.Skill.UniqueId) : 0;
            currentSkillUsage = Mathf.Min(currentSkillUsage, 50);
            
            var finalBonus = Mathf.Min(bonusPerSkillUsage * currentSkillUsage,
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Max dmg mult per skill usage") * 0.01f - 1);

            if (bonusPerSkillUsage != 0 && currentSkillUsage != 0)
                damage += pureDamage *finalBonus;

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_SKILL_USAGE = " + damage + " with bonus of " + (1 + bonusPerSkillUsage * currentSkillUsage) + " due to " + currentSkillUsage + " uses",
                    WLog.LogLevel.fundamental);
        }

        // "Dmg mult per inst spent",
        if (param.Effect.HasAttribute("Dmg mult per inst spent"))
        {
            // For an impulse-tagged caster, AP spent this turn comes from the player entity's
            // controller. Any other caster is cast to TranspositionActor, so every untagged caster
            // must be one or the cast throws. The count is capped at 30.
            var bonusPerInstantSpent =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per inst spent") * 0.01f - 1;

            if (bonusPerInstantSpent != 0)
            {

                var bonusInstantsSpent = Mathf.Min(param.caster.Tags.HasFlag(TranspositionEntity.EntityTags.impulse) ?
                    (Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity()).Controller.ApSpentThisTurn :
                    ((TranspositionActor)param.caster).Controller.ApSpentThisTurn, 30);
                
                // If a skill simulation exists, add its AP cost while keeping the cap
                if (param.skillSimulationResult != null)
                    bonusInstantsSpent = Mathf.Min(bonusInstantsSpent + param.skillSimulationResult.SkillApCost, 30); 

                // For example, 110 with 5 AP spent and a simulated skill costing 3 gives 0.1 × 8 =
                // 0.8 × pureDamage. The clamp keeps this addition from ever being negative.
                damage += Mathf.Clamp(pureDamage * bonusPerInstantSpent * (bonusInstantsSpent), 0,
                    Int32.MaxValue);
            }

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_INSTANT_SPENT_THIS_TURN = " + damage + " with bonus of " + (1 + bonusPerInstantSpent * param.caster.StatusComponent.InstantsSpentThisTurn) + " due to " + param.caster.StatusComponent.InstantsSpentThisTurn + " instants spent",
                    WLog.LogLevel.fundamental);
        }

        // Dmg mult per instability lvl
        if (param.Effect.HasAttribute("Dmg mult per instability lvl"))
        {
            // The bonus scales with the current instability level. For example, 110 at level 3
            // adds 0.3 × pureDamage, and negative products are clamped to 0.
            var bonusPerInstabilityLevel =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per instability lvl") * 0.01f - 1;

            if (bonusPerInstabilityLevel != 0)
            {
                damage += Mathf.Clamp(pureDamage * bonusPerInstabilityLevel * _patientStabilityManager.CurrentInstabilitylevel, 0,
                    Int32.MaxValue);
            }

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_INSTABILITY_LEVEL = " + damage + " with bonus of " + (1 + bonusPerInstabilityLevel * _patientStabilityManager.CurrentInstabilitylevel) + " due to instability being at level " + _patientStabilityManager.CurrentInstabilitylevel,
                    WLog.LogLevel.fundamental);
        }

        // "Dmg mult per cd",
        if (param.Effect.HasAttribute("Dmg mult per cd"))
        {
           
            // The bonus applies per cooldown unit of the action's skill and requires an action.
            // For example, 105 on a skill with cooldown 4 adds 0.05 × 4 = 0.2 × pureDamage.
            var bonusPerCooldown =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per cd") * 0.01f - 1;

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_CD = " + param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per cd"), WLog.LogLevel.fundamental);

            if (bonusPerCooldown != 0 && param.action != null)
            {
                if (_enableDebugLogs)
                    WLog.Log("dmgPerCd: " + bonusPerCooldown, WLog.LogLevel.fundamental);
                if (_enableDebugLogs)
                    WLog.Log("param.action.Skill.Cooldown: " + param.action.Skill.Cooldown, WLog.LogLevel.fundamental);
                
                damage += Mathf.Clamp(pureDamage * bonusPerCooldown * (param.action.Skill.Cooldown ), 0, Int32.MaxValue);

            }

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_CD = " + damage + " with bonus of " + (1 + bonusPerCooldown * (param.action.Skill.Cooldown)) + " due to " + param.action.Skill.Cooldown + " cd",
                    WLog.LogLevel.fundamental);
        }
        
        // "Mult"
        if (param.Effect.HasAttribute("Mult"))
        {
            // Mult is a flat multiplier with no clamp: 130 adds 0.3 × pureDamage and 80 subtracts
            // 0.2 × pureDamage.
            var valueToEvaluate =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult") * 0.01f;
            if (valueToEvaluate != 1)
                damage += pureDamage * (valueToEvaluate - 1);

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.MULTIPLIER = " + damage, WLog.LogLevel.fundamental);
        }

        // "Damage mult if caster " + active effect.MethodName;
        var keysEffects = param.caster.StatusComponent.ActiveLastingEffects.Values;
        // For each lasting effect active on the caster, this looks for "Damage mult if caster"
        // followed by that effect's method name. Every matching package adds its bonus, so two
        // active packages with the same method name add it twice. Invisible and Concealed are
        // skipped here and are decided by the action's cast flags below.
        foreach (EffectPackage effectPackage in keysEffects)
        {
            if (effectPackage.Parameters.Effect.MethodName != "Invisible" &&
                effectPackage.Parameters.Effect.MethodName != "Concealed")
            {
                var strToLookFor = "Damage mult if caster " + effectPackage.Parameters.Effect.MethodName;
                
                if (param.Effect.HasAttribute(strToLookFor))
                {
                    var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f - 1;

                    // The clamp means these caster-state bonuses can only raise damage, never
                    // lower it.
                    if (valueToEvaluate != 0)
                        damage += Mathf.Clamp(pureDamage * valueToEvaluate, 0, Int32.MaxValue);
                    
                    if (_enableDebugLogs)
                        WLog.Log("EffectApplicationAttributes." + strToLookFor + " " + damage + " with bonus of " + (1 + valueToEvaluate) + " due to active effect " + effectPackage.Parameters.Effect.MethodName,
                            WLog.LogLevel.fundamental);
                }
            }
        }

        // "Damage mult if caster Concealed",
        // Check specifically for Concealed and Invisible of "cast while unaware" or "cast while invisible" respectively
        if (param.Effect.HasAttribute("Damage mult if caster Concealed") && param.action != null && param.action.CastWhileUnaware)
        {
            // Concealed applies when the action was cast while unaware. The Invisible branch is
            // reached only when this branch is not taken, so at most one of the two adds its
            // bonus. Neither is clamped, so values under 100 reduce damage.
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Damage mult if caster Concealed") * 0.01f;
            damage += pureDamage * (valueToEvaluate - 1);
        }
        else if(param.Effect.HasAttribute("Damage mult if caster Invisible") && param.action != null && param.action.CastWhileInvisible)
        {
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Damage mult if caster Invisible") * 0.01f;
            damage += pureDamage * (valueToEvaluate - 1);
        }

        if (_enableDebugLogs)
            WLog.Log("Final damage after effect attributes = " + damage, WLog.LogLevel.fundamental);
        
        
        // Returns the summed extra relative to pureDamage, or 0 when no condition held.
        return damage;
    }


    /// <summary>
    /// Applies the attributes of an instant heal effect to it's heal value
    /// </summary>
    /// <param name="heal">the pure heal value</param>
    /// <param name="param">they effect parameters</param>
    /// <returns>the modified value after applying all relevant effect attributes</returns>
    public float ApplyInstantHealEffectAttributes(float heal, EffectParameterWrapper param)
    {
        // This uses the same caster guard as the damage path, so 0 comes back instead of any heal
        // bonus.
        if (param.caster == null || param.caster.IsNoTransformEntity)
            return 0;

        // definitions
        var multiplier = 0f;

        // As in the damage path, only the extra over pureHeal is accumulated and returned.
        var pureHeal = heal;
        heal = 0;
        
        // "Heal mult per missing hp",
        if (param.Effect.HasAttribute("Heal mult per missing hp"))
        {
            // This uses the target's missing HP, not the caster's, with 0.001 scaling. For
            // example, 400 on a target at 25% HP adds 0.4 × 0.75 = 0.3 × pureHeal.
            int valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Heal mult per missing hp");
            multiplier = valueToEvaluate * 0.001f;
            if (valueToEvaluate != 100 && param.Target.CurrentHpPercentage != 1)
                heal += pureHeal * multiplier * (1 - param.Target.CurrentHpPercentage);
            
        }

        // for each effect attribute in target state, check if attribute "bonus on modifier" that matches is in effect attributes
        var keysAttributes = param.Target.StatusComponent.EffectAttributes.Keys;
        // "Heal mult on" followed by a target status key adds its bonus only while that status
        // HasValue on the target.
        foreach (var key in keysAttributes)
        {
            var strToLookFor = "Heal mult on " + key;
            if (param.Effect.HasAttribute(strToLookFor))
            {
                var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f;
                var targetStateAtt = param.Target.StatusComponent.EffectAttributes[key];

                if (valueToEvaluate != 1 && targetStateAtt.HasValue())
                    heal += pureHeal * (valueToEvaluate - 1);


                if (_enableDebugLogs)
                    WLog.Log($"EffectApplicationAttributes.{strToLookFor} = {heal}", WLog.LogLevel.fundamental);
            }
        }

        // "Heal mult if shielded",
        if (param.Effect.HasAttribute("Heal mult if shielded"))
        {
            // This checks the caster's Shield attribute, not the target's, and any positive
            // current value enables the bonus.
            multiplier =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Heal mult if shielded") *
                0.01f;
            if (multiplier != 1 && param.caster.GetAttribute("Shield").CurrentValue > 0)
                heal += pureHeal * (multiplier - 1);
        }

        // "Mult"
        if (param.Effect.HasAttribute("Mult"))
        {
            multiplier =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult") * 0.01f;
            if (multiplier != 1)
                heal += pureHeal * (multiplier - 1);
        }

        // Returns only the heal extra; there are no clamps here, so attributes under 100 can make
        // it negative.
        return heal;
    }


    /// <summary>
    /// takes the shield value of an entity and applies the associated effect attributes to it
    /// </summary>
    /// <param name="shield">the pure shild value</param>
    /// <param name="param">the effect parameters</param>
    /// <returns>the modified shield value after applying the associated effect attributes</returns>
    public float ApplyInstantShieldEffectAttributes(float shield, EffectParameterWrapper param)
    {
        // The shield path only looks at Mult and the per-status-key bonuses, and again returns
        // just the extra over pureShield.
        if (param.caster == null || param.caster.IsNoTransformEntity)
            return 0;


        // definitions
        var multiplier = 0f;
        var pureShield = shield;
        shield = 0;


        // "Mult"
        if (param.Effect.HasAttribute("Mult"))
        {
            multiplier =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult") * 0.01f;
            if (multiplier != 1)
                shield += pureShield * (multiplier - 1);
        }

        // for each effect attribute in target state, check if attribute "bonus on modifier" that matches is in effect attributes
        var keysAttributes = param.Target.StatusComponent.EffectAttributes.Keys;
        // This uses the "Shield mult on" prefix with the same HasValue test as the damage and heal
        // paths.
        foreach (var key in keysAttributes)
        {
            var strToLookFor = "Shield mult on " + key;
            if (param.Effect.HasAttribute(strToLookFor))
            {
                var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f;
                var targetStateAtt = param.Target.StatusComponent.EffectAttributes[key];

                if (valueToEvaluate != 1 && targetStateAtt.HasValue())
                    shield += pureShield * (valueToEvaluate - 1);


                if (_enableDebugLogs)
                    WLog.Log($"EffectApplicationAttributes.{strToLookFor} = {shield}", WLog.LogLevel.fundamental);
            }
        }


        // Returns the summed shield extra, or 0 when neither kind of attribute matched.
        return shield;
    }


    /// <summary>
    /// applies the attributes of a damage over time effect to it's damage value
    /// </summary>
    /// <param name="damage">the pure damage value</param>
    /// <param name="param">the effect parameters</param>
    /// <returns>the modified value after applying all relevant effect attributes</returns>
    public float ApplyDotEffectAttributes( float damage, EffectParameterWrapper param) 
    {
        // This path uses no target-count, distance or line-of-sight checks. Only the
        // per-status-key check below looks at a skill simulation.
        if (param.caster == null || param.caster.IsNoTransformEntity)
            return 0;

        // definitions
        var multiplier = 0f;

        var pureDamage = damage;
        damage = 0;

        // "Mult"
        if (param.Effect.HasAttribute("Mult"))
        {
            multiplier = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult") * 0.01f;
            if (multiplier != 1)
                damage += pureDamage * (multiplier - 1);
        }

        // (patient)ails mult "Dmg mult per dot",
        if (param.Effect.HasAttribute("Dmg mult per dot"))
        {
            // This counts the other ailments active on the target and leaves out the effect's own
            // kind, so an effect gets no bonus for its own ailment. For example, a Bleed effect on
            // a target with Poison, Bleed and Toxic counts 2, and 115 then adds 0.15 × 2 = 0.3 ×
            // pureDamage.
            var ailsCount = 0;
            if (param.Effect.MethodName != "Poison" && param.Target.StatusComponent.PoisonValue > 0)
                ailsCount++;
            if (param.Effect.MethodName != "Toxic" && param.Target.StatusComponent.ToxicValue > 0)
                ailsCount++;
            if (param.Effect.MethodName != "Bleed" && param.Target.StatusComponent.BleedValue > 0)
                ailsCount++;
            if (param.Effect.MethodName != "Fracture" && param.Target.StatusComponent.FractureValue > 0)
                ailsCount++;
            if (param.Effect.MethodName != "Oppress" && param.Target.StatusComponent.OppressValue > 0)
                ailsCount++;
            if (param.Effect.MethodName != "Hyper-empathy" && param.Target.StatusComponent.HyperEmpathyValue > 0)
                ailsCount++;


            multiplier = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per dot") * 0.01f;
            if (multiplier != 1 && ailsCount != 0)
                damage += pureDamage * (multiplier - 1) * ailsCount;
        }

        // "Dmg mult if no foe within 1",
        if (param.Effect.HasAttribute("Dmg mult if no foe within 1"))
        {
            multiplier = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult if no foe within 1") * 0.01f;
            // This uses the same range rule as the instant path: the query around the caster must
            // return exactly one entity.
            if (multiplier != 1 && _gridFunctions.ReturnEntitiesInRange(param.caster.Position, 1).Count == 1)
                damage += pureDamage * (multiplier - 1);
        }

        // "Dmg mult per missing hp",
        if (param.Effect.HasAttribute("Dmg mult per missing hp"))
        {
            // This uses the caster's live HP percentage, never a simulated override, with the same
            // 0.001 scaling and the same skip for a stored value of 100.
            var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per missing hp");
            var evaluatedValue = valueToEvaluate * 0.001f;
            if (valueToEvaluate != 100 && param.caster.CurrentHpPercentage != 1)
                damage += pureDamage * evaluatedValue * (1 - param.caster.CurrentHpPercentage);
        }


        // for each effect attribute in target state, check if attribute "bonus on modifier" that matches is in effect attributes
        var keysAttributes = param.Target.StatusComponent.EffectAttributes.Keys;
        foreach (var key in keysAttributes)
        {
            var strToLookFor = "Damage mult on " + key;
            if (param.Effect.HasAttribute(strToLookFor))
            {
                var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f;
                var targetStateAtt = param.Target.StatusComponent.EffectAttributes[key];
                if (valueToEvaluate != 1)
                {
                    // The key also counts when the worst simulated result shows it being applied
                    // to the target. A status that the same simulated skill would apply therefore
                    // boosts the damage before the status is actually present.
                    if (targetStateAtt.HasValue() ||
                        (param.skillSimulationResult != null &&
                         param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).AppliedEffect.ContainsKey(key)))
                        damage += pureDamage * (valueToEvaluate - 1);
                }

                if (_enableDebugLogs)
                    WLog.Log($"EffectApplicationAttributes.{strToLookFor} = {damage}", WLog.LogLevel.fundamental);
            }
        }
        
        // "Dmg mult per cd",
        if (param.Effect.HasAttribute("Dmg mult per cd"))
        {
            // The whole check, log included, is skipped when there is no action or the action has
            // no skill.
            if (param.action?.Skill != null)
            {
                var bonusPerCooldown =
                    param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per cd") * 0.01f - 1;

                if (bonusPerCooldown != 0)
                    damage += Mathf.Clamp(pureDamage * bonusPerCooldown * (param.action.Skill.Cooldown), 0, Int32.MaxValue);

                if (_enableDebugLogs)
                    WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_CD = " + damage + " with bonus of " + (1 + bonusPerCooldown * (param.action.Skill.Cooldown)) + " due to " + param.action.Skill.Cooldown + " cd",
                        WLog.LogLevel.fundamental);

            }
            
        }

        // "Dmg mult per instability lvl"
        if (param.Effect.HasAttribute("Dmg mult per instability lvl"))
        {
            // This uses the same instability-level formula and non-negative clamp as the instant
            // path.
            var bonusPerInstabilityLevel=
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Dmg mult per instability lvl") * 0.01f - 1;

            if (bonusPerInstabilityLevel != 0)
            { 
                damage += Mathf.Clamp(pureDamage * bonusPerInstabilityLevel * _patientStabilityManager.CurrentInstabilitylevel, 0,
                    Int32.MaxValue);
            }

            if (_enableDebugLogs)
                WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_INSTABILITY_LEVEL = " + damage + " with bonus of " + (1 + bonusPerInstabilityLevel * _patientStabilityManager.CurrentInstabilitylevel) + " due to instability being at level " + _patientStabilityManager.CurrentInstabilitylevel,
                    WLog.LogLevel.fundamental);
            
        }

        return damage;
    }


    /// <summary>
    /// checks a value that could be impacted by multiplicative stat buffs and applies the associated stat modifications
    /// </summary>
    /// <param name="value">the stat value to evaluate</param>
    /// <param name="param">the effect parameters</param>
    /// <returns>the modified stat value</returns>
    public float ApplyMultiplicativeStatBuffOrDebuffEffectAttributes( float value, EffectParameterWrapper param)
    {
        // Multiplicative stats use the same caster guard and likewise return only the change
        // relative to the pure value.
        if (param.caster == null || param.caster.IsNoTransformEntity)
            return 0;

        var multiplier = 0f;

        var pureValue = value;
        value = 0;


        // "Mult"
        if (param.Effect.HasAttribute("Mult"))
        {
            multiplier =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult") * 0.01f;
            // This scales the value's distance from 1, not the value itself, and only when the
            // value and the multiplier lie on the same side of 1. For example, 1.2 with Mult 150
            // becomes 1 + 0.2 × 1.5 = 1.3, adding 0.1. A value of 0.8 with Mult 50 adds 0.1,
            // easing the value to 0.9. A value of exactly 1 never changes.
            if (pureValue > 1 && multiplier > 1 || pureValue < 1 && multiplier < 1)
                value += 1 + (pureValue - 1) * multiplier - pureValue;
        }

        // "Mult if target is not caster",
        if (param.Effect.HasAttribute("Mult if target is not caster") && param.caster != param.Target)
        {
            // This uses the same scaling and same-side rule, but only when the target is not the
            // caster.
            multiplier =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult if target is not caster") * 0.01f;
            if (pureValue > 1 && multiplier > 1 || pureValue < 1 && multiplier < 1)
                value += 1 + (pureValue - 1) * multiplier - pureValue;
        }

        
        // for each effect attribute in target state, check if attribute "bonus on modifier" that matches is in effect attributes
        var keysAttributes = param.Target.StatusComponent.EffectAttributes.Keys;
        foreach (var key in keysAttributes)
        {
            var strToLookFor = "Mult on " + key;
            if (param.Effect.HasAttribute(strToLookFor))
            {
                var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f;
                var targetStateAtt = param.Target.StatusComponent.EffectAttributes[key];

                if (valueToEvaluate != 1)
                {
                    if (targetStateAtt.HasValue())
                    {
                        // Status-key bonuses obey the same same-side rule, so a multiplier can
                        // only scale a value in the direction it already deviates from 1.
                        if (pureValue > 1 && valueToEvaluate > 1 || pureValue < 1 && valueToEvaluate < 1)
                            value += 1 + (pureValue - 1) * valueToEvaluate - pureValue;
                    }
                }

                if (_enableDebugLogs)
                    WLog.Log($"EffectApplicationAttributes.{strToLookFor} = {value}", WLog.LogLevel.fundamental);
            }
        }

        // Returns the summed change, which is 0 when the value sits at 1 or no multiplier lies on
        // its side.
        return value;
    }


    /// <summary>
    /// checks a value that could be impacted by additive stat buffs and applies the associated stat modifications
    /// </summary>
    /// <param name="value">the stat value to evaluate</param>
    /// <param name="param">the effect parameters</param>
    /// <returns>the modified stat value</returns>
    public float ApplyAdditiveStatBuffOrDebuffEffectAttributes( float value, EffectParameterWrapper param)
    {
        if (param.caster == null || param.caster.IsNoTransformEntity)
            return 0;


        var multiplier = 0f;

        var pureValue = value;
        value = 0;


        // "Mult"
        if (param.Effect.HasAttribute("Mult"))
        {
            multiplier =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult") * 0.01f;
            // There is no check for 1 or for sign here: 130 on a value of 10 adds 3, and 70
            // subtracts 3.
            value += pureValue * (multiplier - 1);
        }

        // "Mult if target is not caster",
        if (param.Effect.HasAttribute("Mult if target is not caster") && param.caster != param.Target)
        {
            multiplier =
                param.Effect.EffectApplicationAttributes.GetEffectAttribute("Mult if target is not caster") * 0.01f;
            // This applies only when the target is not the caster and is added on top of any Mult
            // change.
            value += pureValue * (multiplier - 1);
        }

        
        // for each effect attribute in target state, check if attribute "bonus on modifier" that matches is in effect attributes
        var keysAttributes = param.Target.StatusComponent.EffectAttributes.Keys;
        foreach (var key in keysAttributes)
        {
            var strToLookFor = "Mult on " + key;
            if (param.Effect.HasAttribute(strToLookFor))
            {
                var valueToEvaluate = param.Effect.EffectApplicationAttributes.GetEffectAttribute(strToLookFor) * 0.01f;
                var targetStateAtt = param.Target.StatusComponent.EffectAttributes[key];

                if (valueToEvaluate != 1)
                {
                    // The status-key multiplier scales the pure value directly whenever the
                    // target's status HasValue.
                    if (targetStateAtt.HasValue())
                        value += pureValue * (valueToEvaluate - 1);
                }


                if (_enableDebugLogs)
                    WLog.Log($"EffectApplicationAttributes.{strToLookFor} = {value}", WLog.LogLevel.fundamental);
            }
        }

        return value;
    }

    
    /// <summary>
    /// Helper function to return a count of how many entities of an entity list will be affected by a <see cref="Effect"/>
    /// </summary>
    /// <param name="caster">the caster of the ability</param>
    /// <param name="effect">the effect to check</param>
    /// <param name="entitiesAndPos">a list of all entities to check for common iteration in methods that require it</param>
    private int ReturnAffectedEntityCount(TranspositionEntity caster, Effect effect, List<EntityAndPosition> entitiesAndPos)
    {
        // Counts the list entries that ActionInterpreter reports as affected by the effect for
        // this caster. An empty list gives 0, which disables both target-count damage bonuses.
        var ent = 0;
        foreach (var entPos in entitiesAndPos)
        {
            if (ActionInterpreter.IsEntityAffected(effect, entPos.entity, caster))
                ent++;
        }

        return ent;
    }
}
