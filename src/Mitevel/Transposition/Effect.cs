/*
 * Holds one runtime instance of an effect: its identity, duration, four modifier arrays and
 * application attributes, plus static name checks that sort a method name into groups such as
 * disable, affliction or negative. Instances are built from an EffectData template through the
 * data constructor, or from explicit values. Each constructor except the empty one takes a fresh
 * Id from a static counter shared by all instances. Tag is derived from Duration and MethodName,
 * and only SetDuration and the constructors recompute it. MultiplyModifierBy and GetModifier
 * address the four modifier arrays by bucket numbers 0 to 3. Clone deep-copies the modifiers and
 * attributes into a new instance with a new Id.
 */
using System;
using System.Collections.Generic;
using Mitevel.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Contains only the instance details of the effect and the methods to work with it at runtime.
    /// </summary>
    [System.Serializable]
    public class Effect
    {
        /// <summary>
        /// Tag prefixes: a Duration of -1 selects PERMA, any other value selects TEMP, and the
        /// method name is appended, so Duration 3 with MethodName "Stun" gives "temp_Stun".
        /// </summary>
        public const string TEMP = "temp_";
        public const string PERMA = "perma_";
        public const string TILE = "tile_";
        /// <summary>
        /// Shared by every Effect; each non-empty constructor assigns its current value to Id and
        /// then increments it, so ids rise in construction order and a clone receives a new one.
        /// </summary>
        protected static int currentId = 0;

        #region Properties
        public EffectType EffectType { get; protected set; }
        public EffectAlignment EffectAlignment { get; protected set; }
        public int Id { get; protected set; }
        public string Name { get; protected set; }
        public string MethodName { get; protected set; }
        public string Tag { get; protected set; }
        /// <summary>
        /// A value of -1 marks the effect as permanent for tagging; DecreaseDurationBy and
        /// IncreaseDurationBy change it without clamping and leave Tag unchanged.
        /// </summary>
        public int Duration { get; protected set; }
        public bool TicksWithTurns { get; protected set; }
        public bool CountsdownAtTurnStart { get; protected set; }
        public string ApplicationVfxOverride { get; protected set; }
        public bool IsPassive { get; protected set; }
        public bool IsOnHit { get; protected set; }
        public bool PierceReflection { get; protected set; }
        public bool IsFromAura { get; protected set; }
        public EffectTargetType TargetType { get; protected set; }

        /// <summary>
        /// How the effect will affect the tile casted on.
        /// </summary>
        public Modifier[] OnApplicationModifiers { get; protected set; }

        /// <summary>
        /// The effect value will change depending on these modifiers.
        /// </summary>
        public Modifier[] OnEndingModifiers { get; protected set; }

        /// <summary>
        /// How the effect changes during its duration
        /// </summary>
        public Modifier[] DurationModifiers { get; protected set; }

        /// <summary>
        /// How the effect will work when it ticks.
        /// </summary>
        public Modifier[] OnTickModifiers { get; protected set; }

        /// <summary>
        /// Integer attributes keyed by the EffectApplicationAttributes constants; HasAttribute and
        /// Clone read them.
        /// </summary>
        public EffectApplicationAttributes EffectApplicationAttributes { get; protected set; }
        #endregion

        #region Methods

        public void SetTargetType(EffectTargetType type)
        {
            TargetType = type;
        }
        public void DecreaseDurationBy(int value)
        {
            Duration -= value;
        }
        public void IncreaseDurationBy(int value)
        {
            Duration += value;
        }
        /// <summary>
        /// Unlike the increase and decrease methods, this recomputes Tag, so setting 5 and then -1
        /// turns "temp_Root" into "perma_Root", and it replaces any tile tag set by SetTagToTile.
        /// </summary>
        public void SetDuration(int value)
        {
            Duration = value;
            Tag = Duration == -1 ? PERMA : TEMP;
            Tag += MethodName;
        }

        public void SetVfxOverride(string vfxOverride)
        {
            ApplicationVfxOverride = vfxOverride;
        }
        public void SetIsPassive(bool isPassive)
        {
            IsPassive = isPassive;
        }
        public void SetIsOnHit(bool isOnHit)
        { IsOnHit = isOnHit; }
        public void SetPierceReflection(bool pierceReflection)
        {
            PierceReflection = pierceReflection;
        }
        public void SetIsAura(bool isFromAura)
        {
            IsFromAura = isFromAura;
        }

        /// <summary>
        /// True whenever the key is present, whatever its value; a null dictionary counts as having
        /// no attributes.
        /// </summary>
        public bool HasAttribute(string attributeId)
        {
            if (EffectApplicationAttributes.effectAttributes == null)
                return false;
            return this.EffectApplicationAttributes.effectAttributes.ContainsKey(attributeId);
        }
        /// <summary>
        /// Exact, case-sensitive comparisons on MethodName, so a name with different capitalisation
        /// is not resisted.
        /// </summary>
        public bool ResistedByUnyielding()
        {
            if (MethodName == "Push pull" || MethodName == "Stun" || MethodName == "Root") return true; return false;
        }
        public bool ResistedByAlert()
        {
            if (MethodName == "Disarm" || MethodName == "Silence" || MethodName == "Daze" || MethodName == "Numb" || MethodName == "Dormant") return true;
            return false;
        }
        /// <summary>
        /// Static, so callers can test a method name without an Effect instance; IsSilenceable uses
        /// it to exempt hit-damage names.
        /// </summary>
        public static bool DealsHitDamage(string methodName)
        {
            if (methodName == "Instant damage" || methodName == "Instant lifesteal" || methodName == "Explode poison"
                || methodName == "Blood burst" || methodName == "Shield bash") return true; return false;
        }
        /// <summary>
        /// Returns a new list that is empty when the array is null or no modifier targets the
        /// attribute; the entries are the live Modifier objects, so changing one changes this
        /// effect.
        /// </summary>
        public List<Modifier> GetOnApplicationModifiers(string attribute)
        {
            List<Modifier> toReturn = new List<Modifier>();
            if (OnApplicationModifiers != null)
                foreach (var mod in OnApplicationModifiers)
                {
                    if (mod.ModifiedAttribute == attribute)
                    {
                        toReturn.Add(mod);
                    }
                }
            return toReturn;
        }
        /// <summary>
        /// Same filtering as GetOnApplicationModifiers, applied to DurationModifiers.
        /// </summary>
        public List<Modifier> GetDurationModifiers(string attribute)
        {
            List<Modifier> toReturn = new List<Modifier>();
            if (DurationModifiers != null)
                foreach (var mod in DurationModifiers)
                {
                    if (mod.ModifiedAttribute == attribute)
                    {
                        toReturn.Add(mod);
                    }
                }
            return toReturn;
        }
        /// <summary>
        /// Same filtering, applied to OnEndingModifiers.
        /// </summary>
        public List<Modifier> GetOnEndingModifiers(string attribute)
        {
            List<Modifier> toReturn = new List<Modifier>();
            if (OnEndingModifiers != null)
                foreach (var mod in OnEndingModifiers)
                {
                    if (mod.ModifiedAttribute == attribute)
                    {
                        toReturn.Add(mod);
                    }
                }
            return toReturn;
        }
        /// <summary>
        /// Same filtering, applied to OnTickModifiers.
        /// </summary>
        public List<Modifier> GetOnTickModifiers(string attribute)
        {
            List<Modifier> toReturn = new List<Modifier>();
            if (OnTickModifiers != null)
                foreach (var mod in OnTickModifiers)
                {
                    if (mod.ModifiedAttribute == attribute)
                        toReturn.Add(mod);
                }
            return toReturn;
        }

        /// <summary>
        /// Assumes DurationModifiers holds at least one entry, since it reads index 0 without a
        /// check.
        /// </summary>
        public string GetFirstDurationModifierAttribute()
        {
            return DurationModifiers[0].ModifiedAttribute;
        }
        /// <summary>
        /// Stores the given array itself rather than a copy, so later edits to that array also show
        /// up on this effect.
        /// </summary>
        public void OverrideOnEndModifiers(Modifier[] mods)
        {
            OnEndingModifiers = mods;
        }
        public void OverrideOnTickModifiers(Modifier[] mods)
        {
            OnTickModifiers = mods;
        }
        public void OverrideDurationModifiers(Modifier[] mods)
        {
            DurationModifiers = mods;
        }
        public void OverrideApplicationModifiers(Modifier[] mods)
        {
            OnApplicationModifiers = mods;
        }

        /// <summary>
        /// index.x selects the bucket (0 application, 1 duration, 2 ending, 3 tick) and index.y the
        /// position within it; any other bucket or an out-of-range position does nothing.
        /// </summary>
        public void MultiplyModifierBy(float value, Vector2Int index)
        {
            Modifier[] modList = null;
            switch (index.x)
            {
                case 0:
                    modList = OnApplicationModifiers; break;
                case 1:
                    modList = DurationModifiers; break;
                case 2:
                    modList = OnEndingModifiers; break;
                case 3:
                    modList = OnTickModifiers; break;
            }
            if (CollectionsUtility.NullOrEmpty(modList) || index.y < 0 || index.y >= modList.Length) return;
            Modifier current = modList[index.y];
            // == int or long, as in, on the mod text
            if (current.Value.GetType() == typeof(int) || current.Value.GetType() == typeof(Int64))
            {
                // Integer values scale directly and are truncated toward zero: 10 with value 1.5
                // becomes 15, and 7 with 1.5 becomes 10.
                current.SetValue((Int64)(Convert.ToInt64(current.Value) * value));
            }
            // == percent
            if (current.Value.GetType() == typeof(float))
            {
                float CurrentFloat = ((float)current.Value);
                // Floats are treated as multipliers around 1, so only their distance from 1 is
                // scaled: 1.2 with value 2 becomes 1.4, and 0.8 with value 2 becomes 0.6.
                if (CurrentFloat > 1f)
                {
                    current.SetValue(1f + ((CurrentFloat - 1f) * value));
                }
                else
                {
                    current.SetValue(1 - ((1f - CurrentFloat) * value));
                }
            }
            // Runs for every valid bucket and index, even when the value was neither an integer
            // nor a float.
            current.SetValueModified();
        }
        /// <summary>
        /// Returns the live modifier, or null for a bucket outside 0 to 3, a null array, or a
        /// position at or past its end.
        /// </summary>
        public Modifier GetModifier(Vector2Int bucketAndIndex)
        {
            Modifier[] modList = null;
            switch (bucketAndIndex.x)
            {
                case 0:
                    modList = OnApplicationModifiers; break;
                case 1:
                    modList = DurationModifiers; break;
                case 2:
                    modList = OnEndingModifiers; break;
                case 3:
                    modList = OnTickModifiers; break;
                default:
                    return null;
            }
            if (modList == null || modList.Length <= bucketAndIndex.y)
                return null;
            return modList[bucketAndIndex.y];
        }
        /// <summary>
        /// Produces "tile_perma_" plus the method name regardless of Duration; a later SetDuration
        /// overwrites it.
        /// </summary>
        public void SetTagToTile()
        {
            Tag = "tile_perma_" + MethodName;
        }
        public bool IsMovementEffect()
        {
            if(MethodName == "Teleport" || MethodName == "Dash" || MethodName == "Teleport to center")
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Afflictions also count as negative effects in IsNegativeEffect and are exempted in
        /// IsSilenceable.
        /// </summary>
        public static bool IsAffliction(string methodName)
        {
            if (methodName == "Poison"
            || methodName == "Toxic"
            || methodName == "Fracture"
            || methodName == "Bleed"
            || methodName == "Oppress"
                || methodName == "Hyper-empathy") return true; return false;
        }
        public static bool IsNegativeEffect(string methodName)
        {
            if (IsAffliction(methodName) || methodName == "Damage down" || methodName == "Damage reduction down" || methodName == "DoT down" || methodName == "DoT res down" || methodName == "Healing down"
                || methodName == "Stun" || methodName == "Disarm" || methodName == "Silence" || methodName == "Numb" || methodName == "Shriek" || methodName == "Daze" || methodName == "Mspd down"
            || methodName == "Infect") return true; return false;
        }
        /// <summary>
        /// Shares several names with IsNegativeEffect, but also covers Root, Slumber and Dormant,
        /// which that list does not include.
        /// </summary>
        public static bool IsDisable(string methodName)
        {
            if (methodName == "Stun" || methodName == "Disarm" || methodName == "Silence" || methodName == "Numb" || methodName == "Root" || methodName == "Slumber"
            || methodName == "Dormant" || methodName == "Daze") return true; return false;
        }
        /// <summary>
        /// Checks run in order and any match returns false: "Charge", hit-damage names, afflictions
        /// and the listed movement and utility names; every other name, "Stun" included, returns
        /// true.
        /// </summary>
        public static bool IsSilenceable(string methodName)
        {
            if (methodName == "Charge") return false;
            else if (DealsHitDamage(methodName)) return false;
            else if (IsAffliction(methodName)) return false;
            else if (methodName == "Recuperate" || methodName == "Cleanse" || methodName == "Push pull"
                || methodName == "Dash" || methodName == "Teleport to center") return false;
            return true;
        }
        /// <summary>
        /// Only "Toxic" qualifies.
        /// </summary>
        public static bool IsNaturallyStackingAffliction(string methodName)
        {
            if (methodName == "Toxic") return true;
            return false;
        }

        /// <summary>
        /// Requires all four modifier arrays and the attributes dictionary to be non-null. Each
        /// modifier is cloned, and the tag-taking constructor is used, so the current Tag (a tile
        /// tag, for example) carries over instead of being recomputed; Id is new.
        /// </summary>
        public Effect Clone()
        {
            Modifier[] onApplicationMods = new Modifier[this.OnApplicationModifiers.Length];
            for (int i = 0; i < this.OnApplicationModifiers.Length; i++)
            {
                onApplicationMods[i] = this.OnApplicationModifiers[i].Clone();
            }
            Modifier[] onEndingMods = new Modifier[this.OnEndingModifiers.Length];
            for (int i = 0; i < this.OnEndingModifiers.Length; i++)
            {
                onEndingMods[i] = this.OnEndingModifiers[i].Clone();
            }
            Modifier[] durationMods = new Modifier[this.DurationModifiers.Length];
            for (int i = 0; i < this.DurationModifiers.Length; i++)
            {
                durationMods[i] = this.DurationModifiers[i].Clone();
            }
            Modifier[] onTickMods = new Modifier[this.OnTickModifiers.Length];
            for (int i = 0; i < this.OnTickModifiers.Length; i++)
            {
                onTickMods[i] = this.OnTickModifiers[i].Clone();
            }
            return new Effect(EffectType, EffectAlignment,
                Name, Tag, MethodName, TargetType, onApplicationMods, Duration, TicksWithTurns,
                CountsdownAtTurnStart, onEndingMods, durationMods, onTickMods, this.EffectApplicationAttributes.Clone(),
                ApplicationVfxOverride, IsPassive, IsOnHit, PierceReflection, IsFromAura);
        }

        #endregion
        /// <summary>
        /// Stores the arrays and the attributes object by reference and derives Tag from the
        /// duration and method name.
        /// </summary>
        public Effect(EffectType effectType, EffectAlignment effectAlignment, string name, string methodName,
            EffectTargetType targetType, Modifier[] onApplicationModifiers, int duration, bool ticksWithTurns, bool countsdownAtTurnStart,
            Modifier[] onEndingModifiers, Modifier[] durationModifiers, Modifier[] onTickModifiers, EffectApplicationAttributes effectApplicationAttributes,
            string applicationVfxOverride, bool isPassive, bool isOnHit = false, bool pierceReflection = false, bool isFromAura = false)
        {
            this.EffectType = effectType;
            this.EffectAlignment = effectAlignment;
            Id = currentId++;
            Name = name;
            MethodName = methodName;
            TargetType = targetType;
            OnApplicationModifiers = onApplicationModifiers;

            Duration = duration;
            TicksWithTurns = ticksWithTurns;
            CountsdownAtTurnStart = countsdownAtTurnStart;
            OnEndingModifiers = onEndingModifiers;
            DurationModifiers = durationModifiers;
            OnTickModifiers = onTickModifiers;
            ApplicationVfxOverride = applicationVfxOverride;
            EffectApplicationAttributes = effectApplicationAttributes;
            Tag = Duration == -1 ? PERMA : TEMP;
            Tag += MethodName;
            IsPassive = isPassive;
            IsOnHit = isOnHit;
            PierceReflection = pierceReflection;
            IsFromAura = isFromAura;
        }
        /// <summary>
        /// Runs the main constructor first, then overwrites its derived Tag with the given one.
        /// </summary>
        public Effect(EffectType effectType, EffectAlignment effectAlignment, string name, string tag, string methodName,
    EffectTargetType targetType, Modifier[] onApplicationModifiers, int duration, bool TicksWithTurns, bool CountsdownAtTurnStart,
    Modifier[] onEndingModifiers, Modifier[] durationModifiers, Modifier[] onTickModifiers, EffectApplicationAttributes EffectApplicationAttributes
    , string applicationVfxOverride, bool isPassive, bool isOnHit = false, bool pierceReflection = false, bool isFromAura = false)
        : this(effectType, effectAlignment, name, methodName, targetType, onApplicationModifiers, duration, TicksWithTurns,
                CountsdownAtTurnStart, onEndingModifiers, durationModifiers, onTickModifiers, EffectApplicationAttributes, applicationVfxOverride, isPassive, isOnHit, pierceReflection, isFromAura)
        {
            this.Tag = tag;
        }
        /// <summary>
        /// Builds each runtime Modifier from its ModifierData, takes Name from the data's Id,
        /// starts with an empty attribute set and clears all four flags; the target type comes from
        /// the caller because EffectData carries none.
        /// </summary>
        public Effect(EffectData effectData, EffectTargetType targetType)
        {
            this.EffectType = effectData.effectType;
            this.EffectAlignment = effectData.effectAlignment;
            Id = currentId++;
            Name = effectData.Id;
            MethodName = effectData.methodName;
            TargetType = targetType;
            Duration = effectData.duration;
            TicksWithTurns = effectData.ticksWithTurns;
            CountsdownAtTurnStart = effectData.countsDownAtTurnStart;
            OnApplicationModifiers = new Modifier[effectData.onApplicationModifiers.Count];
            for (int modIndex = 0; modIndex < OnApplicationModifiers.Length; modIndex++)
            {
                OnApplicationModifiers[modIndex] = new Modifier(effectData.onApplicationModifiers[modIndex]);
            }
            OnEndingModifiers = new Modifier[effectData.onEndingModifiers.Count];
            for (int modIndex = 0; modIndex < OnEndingModifiers.Length; modIndex++)
            {
                OnEndingModifiers[modIndex] = new Modifier(effectData.onEndingModifiers[modIndex]);
            }
            DurationModifiers = new Modifier[effectData.durationModifiers.Count];
            for (int modIndex = 0; modIndex < DurationModifiers.Length; modIndex++)
            {
                DurationModifiers[modIndex] = new Modifier(effectData.durationModifiers[modIndex]);
            }
            OnTickModifiers = new Modifier[effectData.onTickModifiers.Count];
            for (int modIndex = 0; modIndex < OnTickModifiers.Length; modIndex++)
            {
                OnTickModifiers[modIndex] = new Modifier(effectData.onTickModifiers[modIndex]);
            }
            this.EffectApplicationAttributes = new();
            Tag = Duration == -1 ? PERMA : TEMP;
            Tag += MethodName;
            IsPassive = false;
            IsOnHit = false;
            PierceReflection = false;
            IsFromAura = false;
        }
        /// <summary>
        /// Leaves every property at its default and draws no Id, so Id stays 0.
        /// </summary>
        public Effect()
        {
        }
    }
}
