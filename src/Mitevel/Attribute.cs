using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mitevel
{
    /// <summary>
    /// A stat with a base value and modifiers keyed by id: MaxValue is the base value plus every
    /// additive modifier, times every multiplicative modifier, rounded. CurrentValue moves on its
    /// own (damage, spending); when a modifier changes MaxValue, the RatioHandling given with the
    /// change says how CurrentValue follows.
    /// </summary>
    [Serializable]
    public class Attribute
    {
        public enum RatioHandling
        {
            /// <summary>
            /// The current value becomes the new max.
            /// </summary>
            Reset,
            /// <summary>
            /// The current value keeps its share of the max: 50 of 100 becomes 60 of 120.
            /// </summary>
            keepRatio,
            /// <summary>
            /// The current value stays, lowered to the new max if above it.
            /// </summary>
            keepCurrentValue,
            /// <summary>
            /// A raised max raises the current value by as much; a lowered max only caps it.
            /// </summary>
            Traditional,
            // The names the character's passive modifiers use: discipline is kept as a share of
            // its total, the other attributes follow traditionally.
            PercOfCollectiveTotal = keepRatio,
            CHARACTER_DISCIPLINE_RATIO = keepRatio,
            CHARACTER_ATTRIBUTE_RATIO = Traditional
        }

        /// <summary>
        /// How a modifier added under an id that already holds one joins it: STACK adds the two
        /// (multiplies them for a multiplicative modifier), HIGHEST_VALUE keeps the higher.
        /// </summary>
        public enum AttributeMethod
        {
            STACK,
            HIGHEST_VALUE
        }

        public enum ValueType
        {
            Numerical,
            Percentage
        }

        [JsonProperty]
        public long BaseValue { get; private set; }
        [JsonProperty]
        public long CurrentValue { get; set; }
        [JsonProperty]
        public Dictionary<string, long> AdditiveModifiers { get; private set; }
        [JsonProperty]
        public Dictionary<string, float> MultiplicativeModifiers { get; private set; }

        [JsonIgnore]
        public long MaxValue
        {
            get
            {
                double value = BaseValue;
                foreach (long modifier in AdditiveModifiers.Values)
                {
                    value += modifier;
                }
                foreach (float modifier in MultiplicativeModifiers.Values)
                {
                    value *= modifier;
                }
                return (long)Math.Round(value);
            }
        }

        /// <summary>
        /// Starts full: the current value is the base value.
        /// </summary>
        public Attribute(long baseValue)
        {
            BaseValue = baseValue;
            CurrentValue = baseValue;
            AdditiveModifiers = new Dictionary<string, long>();
            MultiplicativeModifiers = new Dictionary<string, float>();
        }

        [JsonConstructor]
        private Attribute() : this(0)
        {
        }

        public void SetBaseValue(long baseValue, RatioHandling ratioHandling)
        {
            long oldMax = MaxValue;
            BaseValue = baseValue;
            FollowMaxChange(oldMax, ratioHandling);
        }

        public void AddAdditiveModifier(string id, long value, RatioHandling ratioHandling, AttributeMethod method)
        {
            long oldMax = MaxValue;
            if (AdditiveModifiers.TryGetValue(id, out long previous))
            {
                value = method == AttributeMethod.STACK ? previous + value : Math.Max(previous, value);
            }
            AdditiveModifiers[id] = value;
            FollowMaxChange(oldMax, ratioHandling);
        }

        public void AddMultiplicativeModifier(string id, float value, RatioHandling ratioHandling, AttributeMethod method)
        {
            long oldMax = MaxValue;
            if (MultiplicativeModifiers.TryGetValue(id, out float previous))
            {
                value = method == AttributeMethod.STACK ? previous * value : Math.Max(previous, value);
            }
            MultiplicativeModifiers[id] = value;
            FollowMaxChange(oldMax, ratioHandling);
        }

        /// <summary>
        /// Removing an id that holds no modifier changes nothing.
        /// </summary>
        public void RemoveAdditiveModifier(string id, RatioHandling ratioHandling)
        {
            long oldMax = MaxValue;
            if (AdditiveModifiers.Remove(id))
            {
                FollowMaxChange(oldMax, ratioHandling);
            }
        }

        public void RemoveMultiplicativeModifier(string id, RatioHandling ratioHandling)
        {
            long oldMax = MaxValue;
            if (MultiplicativeModifiers.Remove(id))
            {
                FollowMaxChange(oldMax, ratioHandling);
            }
        }

        /// <summary>
        /// 0 when the id holds no additive modifier.
        /// </summary>
        public long GetAdditiveModifier(string id)
        {
            return AdditiveModifiers.TryGetValue(id, out long value) ? value : 0;
        }

        /// <summary>
        /// 1 (no change) when the id holds no multiplicative modifier.
        /// </summary>
        public float GetMultiplicativeModifier(string id)
        {
            return MultiplicativeModifiers.TryGetValue(id, out float value) ? value : 1f;
        }

        /// <summary>
        /// A copy with the modifiers folded in: its base value is this MaxValue, it has no
        /// modifiers, and its current value is this one.
        /// </summary>
        public Attribute Clone()
        {
            return new Attribute(MaxValue) { CurrentValue = CurrentValue };
        }

        /// <summary>
        /// A full copy: the same base value, modifiers and current value.
        /// </summary>
        public Attribute CloneFromBaseValueAndKeepModifiers()
        {
            return new Attribute(BaseValue)
            {
                CurrentValue = CurrentValue,
                AdditiveModifiers = new Dictionary<string, long>(AdditiveModifiers),
                MultiplicativeModifiers = new Dictionary<string, float>(MultiplicativeModifiers)
            };
        }

        private void FollowMaxChange(long oldMax, RatioHandling ratioHandling)
        {
            long newMax = MaxValue;
            switch (ratioHandling)
            {
                case RatioHandling.Reset:
                    CurrentValue = newMax;
                    break;
                case RatioHandling.keepRatio:
                    CurrentValue = oldMax == 0 ? newMax : (long)Math.Round((double)CurrentValue * newMax / oldMax);
                    break;
                case RatioHandling.keepCurrentValue:
                    CurrentValue = Math.Min(CurrentValue, newMax);
                    break;
                case RatioHandling.Traditional:
                    CurrentValue = Math.Min(CurrentValue + Math.Max(0, newMax - oldMax), newMax);
                    break;
            }
        }
    }
}
