/*
 * Works out how much a skill's application attributes add to a base amount of damage, healing,
 * shield, damage over time or a stat change. Each public entry point returns 0 when the action has
 * no skill. Otherwise it sums the contributions of the private helpers. Every helper works from
 * the same untouched input, so the bonuses add up instead of compounding. The returned value is
 * the extra amount alone, not the input plus the extra. Attributes are percentages: a helper
 * multiplies the attribute by 0.01 to get a factor, contributes input times (factor minus 1), and
 * returns 0 when the skill lacks its attribute.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Tiles;
using Mitevel.Transposition;

public class SkillAttributeInterpreter
{
    private GridFunctions _gridFunctions;
    private PatientStabilityManager _patientStabilityManager;
    /// <summary>
    /// Gates every WLog call in this class.
    /// </summary>
    private bool _enableDebugLogs;

    /// <summary>
    /// Example: input 100, with only "Power mult on single target" at 150 and one affected entity,
    /// returns 50, which is the bonus rather than 150.
    /// </summary>
    public float ApplyInstantDamageEffectAttributes(float damage, EffectParameterWrapper param, Dictionary<EntityID, EffectsSimulationResult> simulation)
    {
        // This guard is what lets the helpers read param.action.Skill without their own null
        // checks.
        var skill = param.action?.Skill;
        if (skill == null)
        {
            return 0;
        }

        // skill power mult on target status effect
        float input = damage;
        damage = 0;
        damage += ApplyAttributeMorePowerOnSingleTarget(input, param);
        damage += ApplyAttributeMorePowerPerExtraTargetHit(input, param);
        damage += ApplyAttributeMultiplierOn(input, param);
        damage += ApplyAttributeMorePowerPer500HP(input, param);
        damage += ApplyAttributeMorePowerPerAlertOrUnyieldingTurnLeft(input, param);
        damage += ApplyAttributeMorePowerPerTileMovedTo(input, param);
        damage += ApplyAttributeMorePowerIfAwakened(input, param);
        return damage;
    }

    public float ApplyInstantHealEffectAttributes(float heal, EffectParameterWrapper param)
    {
        var skill = param.action?.Skill;
        if (skill == null)
        {
            return 0;
        }

        // skill power mult on target status effect
        float input = heal;
        heal = 0;
        heal += ApplyAttributeMorePowerOnSingleTarget(input, param);
        heal += ApplyAttributeMorePowerPerExtraTargetHit(input, param);
        heal += ApplyAttributeMultiplierOn(input, param);
        heal += ApplyAttributeMorePowerPer500HP(input, param);
        heal += ApplyAttributeMorePowerPerAlertOrUnyieldingTurnLeft(input, param);
        heal += ApplyAttributeMorePowerPerTileMovedTo(input, param);
        heal += ApplyAttributeMorePowerIfAwakened(input, param);
        return heal;
    }
    public float ApplyInstantShieldEffectAttributes(float shield, EffectParameterWrapper param)
    {
        var skill = param.action?.Skill;
        if (skill == null)
        {
            return 0;
        }

        // skill power mult on target status effect
        float input = shield;
        shield = 0;
        shield += ApplyAttributeMorePowerOnSingleTarget(input, param);
        shield += ApplyAttributeMorePowerPerExtraTargetHit(input, param);
        shield += ApplyAttributeMultiplierOn(input, param);
        shield += ApplyAttributeMorePowerPer500HP(input, param);
        shield += ApplyAttributeMorePowerPerAlertOrUnyieldingTurnLeft(input, param);
        shield += ApplyAttributeMorePowerPerTileMovedTo(input, param);
        shield += ApplyAttributeMorePowerIfAwakened(input, param);
        return shield;
    }

    public float ApplyDotEffectAttributes(float damage, EffectParameterWrapper param)
    {
        var skill = param.action?.Skill;
        if (skill == null)
        {
            return 0;
        }

        // skill power mult on target status effect
        float input = damage;
        damage = 0;
        damage += ApplyAttributeMorePowerOnSingleTarget(input, param);
        damage += ApplyAttributeMorePowerPerExtraTargetHit(input, param);
        damage += ApplyAttributeMultiplierOn(input, param);
        damage += ApplyAttributeMorePowerPer500HP(input, param);
        damage += ApplyAttributeMorePowerPerAlertOrUnyieldingTurnLeft(input, param);
        damage += ApplyAttributeMorePowerPerTileMovedTo(input, param);
        damage += ApplyAttributeMorePowerIfAwakened(input, param);
        return damage;
    }
    /// <summary>
    /// Takes the stat multiplier itself and returns the bonus to its deviation from 1. It is the
    /// only path that passes true to ApplyAttributeMultiplierOn, which selects that helper's
    /// sign-aware branch.
    /// </summary>
    public float ApplyMultiplicativeStatBuffOrDebuffEffectAttributes(float value, EffectParameterWrapper param)
    {
        var skill = param.action?.Skill;
        if (skill == null)
        {
            return 0;
        }

        // normalize
        if (value > 1f)
        {
            // Normalizing turns the multiplier into its deviation: 1.2 becomes 0.2 and 0.8 becomes
            // -0.2, so a debuff carries a negative input through the helpers.
            value -= 1f;
        }
        else if (value < 1f)
        {
            value -= 1f;
        }

        // skill power mult on target status effect
        float input = value;
        value = 0;
        value += ApplyAttributeMorePowerOnSingleTarget(input, param);
        value += ApplyAttributeMorePowerPerExtraTargetHit(input, param);
        value += ApplyAttributeMultiplierOn(input, param, true);
        value += ApplyAttributeMorePowerPer500HP(input, param);
        value += ApplyAttributeMorePowerPerAlertOrUnyieldingTurnLeft(input, param);
        value += ApplyAttributeMorePowerPerTileMovedTo(input, param);
        value += ApplyAttributeMorePowerIfAwakened(input, param);
        return value;
    }

    /// <summary>
    /// Additive values are not normalized. The "Mult on" loop is written inline without the sign
    /// check, so each matching effect adds input times (factor minus 1).
    /// </summary>
    public float ApplyAdditiveStatBuffOrDebuffEffectAttributes(float value, EffectParameterWrapper param)
    {
        var skill = param.action?.Skill;
        if (skill == null)
        {
            return 0;
        }

        // skill power mult on target status effect
        float input = value;
        value = 0;
        //apply mult on foreach status effect
        foreach (string effect in param.Target.StatusComponent.EffectAttributes.Keys)
        {
            string key = "Mult on " + effect;
            if (param.action.Skill.HasAttribute(key))
            {
                float multFactor = param.action.Skill.SkillApplicationAttributes.GetSkillAttribute(key) * .01f;
                IEffectAttribute targetEffectAttribute = param.Target.StatusComponent.EffectAttributes[effect];
                if (multFactor != 1 && targetEffectAttribute.HasValue())
                {
                    value += input * (multFactor - 1);
                }
                if (_enableDebugLogs) WLog.Log("SkillApplicationAttributes." + key + " = " + value, WLog.LogLevel.fundamental);
            }
        }
        value += ApplyAttributeMorePowerOnSingleTarget(input, param);
        value += ApplyAttributeMorePowerPerExtraTargetHit(input, param);
        value += ApplyAttributeMorePowerPer500HP(input, param);
        value += ApplyAttributeMorePowerPerAlertOrUnyieldingTurnLeft(input, param);
        value += ApplyAttributeMorePowerPerTileMovedTo(input, param);
        value += ApplyAttributeMorePowerIfAwakened(input, param);
        return value;
    }
    /// <summary>
    /// Sums one contribution for each status effect on the target whose "Mult on &lt;effect&gt;"
    /// attribute the skill carries. An effect counts only while the target's attribute HasValue,
    /// and several matching effects add up.
    /// </summary>
    private float ApplyAttributeMultiplierOn(float value, EffectParameterWrapper param, bool isMultiplicativeBuffOrDebuff = false)
    {
        float input = value;
        value = 0;
        //apply mult on foreach status effect
        foreach (string effect in param.Target.StatusComponent.EffectAttributes.Keys)
        {
            string key = "Mult on " + effect;
            if (param.action.Skill.HasAttribute(key))
            {
                float multFactor = param.action.Skill.SkillApplicationAttributes.GetSkillAttribute(key) * .01f;
                IEffectAttribute targetEffectAttribute = param.Target.StatusComponent.EffectAttributes[effect];
                // A factor of exactly 1 (attribute 100) would add nothing, so it is skipped.
                if (multFactor != 1 && targetEffectAttribute.HasValue())
                {
                    if (isMultiplicativeBuffOrDebuff && (input > 0 && multFactor > 1 || input < 0 && multFactor < 1))
                    {
                        // if same sign,
                        value += input * multFactor - input;
                    }
                    else
                    {
                        // Example: input 0.2 with "Mult on <effect>" at 150, on a target that has
                        // that effect, gives 0.2 × 0.5 = 0.1.
                        value += input * (multFactor - 1);
                    }
                }
                if (_enableDebugLogs) WLog.Log("SkillApplicationAttributes." + key + " = " + value, WLog.LogLevel.fundamental);
            }
        }
        return value;
    }

    /// <summary>
    /// Scales by the number of affected entities beyond the first; with one target or none it gives
    /// 0.
    /// </summary>
    private float ApplyAttributeMorePowerPerExtraTargetHit(float value, EffectParameterWrapper param)
    {
        if (!param.action.Skill.HasAttribute("Power mult per target hit"))
        {
            return 0;
        }
        float input = value;
        value = 0;
        //apply mult per extra foe target hit
        long targetCount = param.action != null ? param.action.AffectedEntities.Count : 0;
        Position2D targetPosition;

        if (param.skillSimulationResult == null)
        {
            targetPosition = param.Target.Position;
        }
        else if (param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition != Position2D.invalid)
        {
            targetPosition = param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition;
        }
        else
        {
            targetPosition = param.Target.Position;
        }
        if (_enableDebugLogs) WLog.Log("Damage before effect attributes = " + value, WLog.LogLevel.fundamental);

        // The factor already has 1 taken off, so attribute 120 gives 0.2. Example: input 100 with
        // 3 affected entities adds 100 × 0.2 × 2 = 40.
        float multFactor = param.action.Skill.SkillApplicationAttributes.GetSkillAttribute("Power mult per target hit") * 0.01f - 1;
        if (multFactor != 0 && targetCount > 1)
        {
            value += input * multFactor * (targetCount - 1);
        }
        if (_enableDebugLogs) WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_PER_EXTRA_FOE_HIT = " + value, WLog.LogLevel.fundamental);

        return value;
    }

    /// <summary>
    /// Applies only when exactly one entity is affected. With input 100, attribute 150 adds 50 and
    /// attribute 80 gives -20.
    /// </summary>
    private float ApplyAttributeMorePowerOnSingleTarget(float value, EffectParameterWrapper param)
    {
        if (!param.action.Skill.HasAttribute("Power mult on single target"))
        {
            return 0;
        }
        float input = value;
        value = 0;
        long targetCount = param.action != null ? param.action.AffectedEntities.Count : 0;
        Position2D targetPosition;

        if (param.skillSimulationResult == null)
        {
            targetPosition = param.Target.Position;
        }
        else if (param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition != Position2D.invalid)
        {
            targetPosition = param.skillSimulationResult.WorstResult.GetOrCreateEID(param.Target.EID).NewPosition;
        }
        else
        {
            targetPosition = param.Target.Position;
        }
        float multFactor = param.action.Skill.SkillApplicationAttributes.GetSkillAttribute("Power mult on single target") * 0.01f;
        if (multFactor != 1 && targetCount == 1)
        {
            value += input * (multFactor - 1);
        }
        if (_enableDebugLogs) WLog.Log("EffectApplicationAttributes.DAMAGE_MULTIPLIER_ON_SINGLE_TARGET = " + value, WLog.LogLevel.fundamental);
        return value;
    }

    /// <summary>
    /// Example: attribute 105 and 4 tiles moved this turn give input × 0.05 × 4, which is 20 on an
    /// input of 100; tiles beyond 10 count as 10.
    /// </summary>
    private float ApplyAttributeMorePowerPerTileMovedTo(float value, EffectParameterWrapper param)
    {
        if (!param.action.Skill.HasAttribute("Skill power mult per tile moved to"))
        {
            return 0;
        }
        value *= (param.action.Skill.SkillApplicationAttributes.GetSkillAttribute("Skill power mult per tile moved to") * 0.01f - 1)
            * Mathf.Min(param.caster.StatusComponent.TilesMovedToThisTurn, 10); // max 11.x
        return value;
    }

    private float ApplyAttributeMorePowerPer500HP(float value, EffectParameterWrapper param)
    {
        if (!param.action.Skill.HasAttribute("Skill power mult per 500 hp"))
        {
            return 0;
        }
        float input = value;
        // Counts one step for each full 500 of the caster's maximum Hp: 1740 gives 3, and below
        // 500 the bonus is 0.
        long extraHp = Mathf.FloorToInt(param.caster.GetAttribute("Hp").MaxValue / 500f); 
        // Example: attribute 110 with 3 steps on input 100 gives 100 × 0.1 × 3 = 30.
        value = input * (param.action.Skill.SkillApplicationAttributes.GetSkillAttribute("Skill power mult per 500 hp") * 0.01f - 1)
            * extraHp;
        return value;
    }

    private float ApplyAttributeMorePowerPerAlertOrUnyieldingTurnLeft(float value, EffectParameterWrapper param)
    {
        if (!param.action.Skill.HasAttribute("Skill power mult per alert or unyielding turns"))
        {
            return 0;
        }
        float input = value;
        // Uses the larger Duration of the Alert and Unyielding lasting effects. Each counts only
        // when its status flag is set and the matching lasting effect is active; otherwise turns
        // stay 0, and so does the bonus.
        long turnLeft = 0;
        if (param.Target.StatusComponent.AlertValue && param.Target.StatusComponent.ActiveLastingEffects.ContainsKey("temp_Alert"))
        {
            // Example: Alert with Duration 2 and Unyielding with Duration 3 give 3 turns, so
            // attribute 110 on input 100 adds 30.
            turnLeft = (long)Mathf.Max(turnLeft, param.Target.StatusComponent.ActiveLastingEffects["temp_Alert"].Parameters.Effect.Duration);
        }
        if (param.Target.StatusComponent.UnyieldingValue && param.Target.StatusComponent.ActiveLastingEffects.ContainsKey("temp_Unyielding"))
        {
            turnLeft = (long)Mathf.Max(turnLeft, param.Target.StatusComponent.ActiveLastingEffects["temp_Unyielding"].Parameters.Effect.Duration);
        }
        // The attribute is a percentage, so an attribute of 110 gives 0.1 per turn.
        value = input * (param.action.Skill.SkillApplicationAttributes.GetSkillAttribute("Skill power mult per alert or unyielding turns") * .01f - 1)
            * turnLeft;
        return value;
    }
    private float ApplyAttributeMorePowerIfAwakened(float value, EffectParameterWrapper param)
    {
        // Counts as awakened only when the action has a nonzero AwarenessCost. Example: attribute
        // 130 adds 0.3 × input.
        if (!param.action.Skill.HasAttribute("Skill power mult if awakened") || param.action.AwarenessCost == 0)
        {
            return 0;
        }
        value *= param.action.Skill.SkillApplicationAttributes.GetSkillAttribute("Skill power mult if awakened") * .01f - 1;
        return value;
    }

    /// <summary>
    /// The three arguments are stored as given; none is checked for null.
    /// </summary>
    public SkillAttributeInterpreter(GridFunctions gridFunctions, PatientStabilityManager patientStabilityManager, bool enableDebugLogs)
    {
        _gridFunctions = gridFunctions;
        _patientStabilityManager = patientStabilityManager;
        _enableDebugLogs = enableDebugLogs;
    }
}
