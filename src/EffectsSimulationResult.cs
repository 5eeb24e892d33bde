/*
 * Collects what simulating a set of effects on one entity produced: damage by type, heal, shield
 * and barrier amounts, effects applied, removed or resisted, attribute overrides and a possible
 * new position. The constructor fills every collection, so callers can read and add without null
 * checks. It also seeds DmgReceived with fear, pain, grief and pure at 0, so each of those keys
 * can be incremented directly. ApplyEffect and RemoveEffect keep AppliedEffect and RemovedEffect
 * apart: a name moves from one to the other rather than sitting in both.
 */
using System.Collections.Generic;
using Attribute = Mitevel.Attribute;
using Mitevel.Transposition;
using Mitevel.Basics;

public class EffectsSimulationResult
{
    public Dictionary<Mitevel.Transposition.DamageType, long> DmgReceived;
    public long HealedFor;
    public long ShieldedFor;
    public long BarrierFor;
    public Dictionary<string, Mitevel.Transposition.EffectPackage> AppliedLastingEffect;
    public long AdditionalShriekDamageValue { get; internal set; }
    public Dictionary<string, IEffectAttribute> EffectAttributes;
    public Dictionary<string, (long value1, long value2)> AppliedEffect;
    public List<string> RemovedEffect;
    public List<string> ResistedEffect;
    public Dictionary<string, Attribute> OverridenAttributes;
    public bool IsDead;
    public bool nullifyDamage, hasReflected, isInterrupted;
    public int OppressTicksThisTurn;
    public Position2D NewPosition;

    public bool HasEffectAttributes(string effect)
    {
        return EffectAttributes.ContainsKey(effect);
    }

    /// <summary>
    /// The entry must be absent or an IntEffectAttribute; any other IEffectAttribute stored under
    /// the same name makes the cast throw. Sources added here are combined with HIGHEST_VALUE.
    /// </summary>
    public void AddOrSetIntEffectAttributes(string effect, string tag, long value, int stackLimit)
    {
        if (!EffectAttributes.ContainsKey(effect))
        {
            EffectAttributes.Add(effect, new IntEffectAttribute());
        }
        ((IntEffectAttribute)EffectAttributes[effect]).AddSource(tag, value, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, stackLimit);
    }

    /// <summary>
    /// Unlike AddOrSetIntEffectAttributes, this replaces the whole attribute object and drops any
    /// sources already stored.
    /// </summary>
    public void AddOrSetEffectAttributes(string effect, IEffectAttribute effectAttribute)
    {
        if (!EffectAttributes.ContainsKey(effect))
        {
            EffectAttributes.Add(effect, effectAttribute);
            return;
        }
        EffectAttributes[effect] = effectAttribute;
    }

    /// <summary>
    /// Applying an effect again overwrites its two values rather than adding to them, and it
    /// cancels an earlier removal in the same result.
    /// </summary>
    public void ApplyEffect(string effect, long value1 = 0, long value2 = 0)
    {
        if (RemovedEffect.Contains(effect))
        {
            RemovedEffect.Remove(effect);
        }
        if (!AppliedEffect.ContainsKey(effect))
        {
            AppliedEffect.Add(effect, (value1, value2));
        }
        else
        {
            AppliedEffect[effect] = (value1, value2);
        }
    }

    public void RemoveEffect(string effect)
    {
        if (AppliedEffect.ContainsKey(effect))
        {
            AppliedEffect.Remove(effect);
        }
        // The name is recorded as removed even if it was never applied, and it is recorded only
        // once.
        if (!RemovedEffect.Contains(effect))
        {
            RemovedEffect.Add(effect);
        }
    }

    public bool HasOverridenAttributes(string attribute)
    {
        return OverridenAttributes.ContainsKey(attribute);
    }

    public Attribute GetOverridenAttribute(string attribute)
    {
        if (OverridenAttributes.ContainsKey(attribute))
        {
            return OverridenAttributes[attribute];
        }
        // Callers get null for an attribute with no override, so they should check
        // HasOverridenAttributes or the result.
        return null;
    }

    public void AddOverridenAttribute(string attributeKey, Attribute attribute)
    {
        if (!OverridenAttributes.ContainsKey(attributeKey))
        {
            OverridenAttributes.Add(attributeKey, attribute);
        }
        else
        {
            OverridenAttributes[attributeKey] = attribute;
        }
    }

    public override string ToString()
    {
        // Lists damage, healing, shield, barrier, resisted effects and overrides only; applied and
        // removed effects, position and flags are left out.
        string str = $"Damage received:\n";
        foreach (var kvp in DmgReceived)
        {
            str += $"{kvp.Key}: {kvp.Value}\n";
        }
        str += $"Healed for: {HealedFor.ToString()}\n";
        str += $"Shielded for: {ShieldedFor.ToString()}\n";
        str += $"Barrier for: {BarrierFor.ToString()}\n";
        str += $"Resisted effects:\n";
        foreach (string s in ResistedEffect) {
            str += $"{s}\n";
        }
        str += $"Overriden attributes:\n";
        foreach (var kvp in OverridenAttributes)
        {
            str += $"{kvp.Key} {kvp.Value}\n";
        }
        return str;
    }

    public EffectsSimulationResult()
    {
        DmgReceived = new Dictionary<DamageType, long>
        {
            { DamageType.fear, 0 },
            { DamageType.pain, 0 },
            { DamageType.grief, 0 },
            { DamageType.pure, 0 }
        };
        AppliedLastingEffect = new Dictionary<string, EffectPackage>();
        EffectAttributes = new Dictionary<string, IEffectAttribute>();
        AppliedEffect = new Dictionary<string, (long value1, long value2)>();
        RemovedEffect = new List<string>();
        ResistedEffect = new List<string>();
        OverridenAttributes = new Dictionary<string, Attribute>();
        // Position2D.invalid means the entity did not move; readers compare NewPosition against it
        // before using it.
        NewPosition = Position2D.invalid;
    }
}
