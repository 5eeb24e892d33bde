/*
 * Describes an effect as loaded data: type, alignment, method name, duration, turn-ticking flags
 * and four lists of ModifierData, which Effect's data constructor turns into runtime Modifier
 * arrays. Newtonsoft.Json builds it through the JsonConstructor and matches parameters to JSON
 * properties by name. The parameterless constructor gives an instant offensive effect with empty
 * lists. Clone produces a copy with new lists of cloned ModifierData.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Class that contains details about how the effect will behave.
    /// </summary>
    public class EffectData : IGameData
    {
        #region Properties
        public string Id { get; set; }
        public EffectType effectType;
        public EffectAlignment effectAlignment;
        //what the effect does
        public string methodName;
        //how many turns does it remain active
        public int duration;
        public bool ticksWithTurns;
        public bool countsDownAtTurnStart;

        //how the effect will affect the tile casted on
        public List<ModifierData> onApplicationModifiers;
        /// <summary>
        /// The effect value will change depending on these modifiers.
        /// </summary>
        public List<ModifierData> onEndingModifiers;
        public List<ModifierData> durationModifiers; //how the effect changes during its duration
        public List<ModifierData> onTickModifiers; //how the effect will work when it ticks
        #endregion

        #region Methods
        /// <summary>
        /// Needs Id, methodName and all four lists to be non-null. String.Clone returns the same
        /// instance, which is harmless because strings are immutable, while each ModifierData is
        /// cloned into a new list, so modifier edits do not pass between copies.
        /// </summary>
        public IGameData Clone()
        {
            EffectData toReturn = new EffectData();
            toReturn.effectType = this.effectType;
            toReturn.effectAlignment = effectAlignment;
            toReturn.Id = (string)this.Id.Clone();
            toReturn.methodName = (string)methodName.Clone();
            toReturn.duration = this.duration;
            toReturn.ticksWithTurns = this.ticksWithTurns;
            toReturn.countsDownAtTurnStart = this.countsDownAtTurnStart;
            toReturn.onApplicationModifiers = new List<ModifierData>();
            for (int modIndex = 0; modIndex < onApplicationModifiers.Count; modIndex++)
            {
                toReturn.onApplicationModifiers.Add(onApplicationModifiers[modIndex].Clone());
            }
            toReturn.onEndingModifiers = new List<ModifierData>();
            for (int modIndex = 0; modIndex < onEndingModifiers.Count; modIndex++)
            {
                toReturn.onEndingModifiers.Add(onEndingModifiers[modIndex].Clone());
            }
            toReturn.durationModifiers = new List<ModifierData>();
            for (int modIndex = 0; modIndex < durationModifiers.Count; modIndex++)
            {
                toReturn.durationModifiers.Add(durationModifiers[modIndex].Clone());
            }
            toReturn.onTickModifiers = new List<ModifierData>();
            for (int modIndex = 0; modIndex < onTickModifiers.Count; modIndex++)
            {
                toReturn.onTickModifiers.Add(onTickModifiers[modIndex].Clone());
            }
            return toReturn;
        }

        #endregion
        /// <summary>
        /// Used by Newtonsoft.Json during deserialization; the lists are stored as given, so a list
        /// property missing from the JSON stays null.
        /// </summary>
        [JsonConstructor]
        public EffectData(EffectType effectType, EffectAlignment effectAlignment,
            string Id, string methodName, int duration,
            bool ticksWithTurns, bool countsDownAtTurnStart,
            List<ModifierData> onApplicationModifiers,
            List<ModifierData> onEndingModifiers, List<ModifierData> durationModifiers, List<ModifierData> onTickModifiers)
        {
            this.effectType = effectType;
            this.effectAlignment = effectAlignment;
            this.Id = Id;
            this.methodName = methodName;
            this.duration = duration;
            this.ticksWithTurns = ticksWithTurns;
            this.countsDownAtTurnStart = countsDownAtTurnStart;
            this.onApplicationModifiers = onApplicationModifiers;
            this.onEndingModifiers = onEndingModifiers;
            this.durationModifiers = durationModifiers;
            this.onTickModifiers = onTickModifiers;
        }
        /// <summary>
        /// Gives a zero-duration Instant, Offense effect that ticks with turns and has empty,
        /// non-null lists, so Clone and Effect's data constructor can iterate them.
        /// </summary>
        public EffectData()
        {
            effectType = EffectType.Instant;
            effectAlignment = EffectAlignment.Offense;
            Id = "";
            methodName = "";
            duration = 0;
            ticksWithTurns = true;
            countsDownAtTurnStart = false;
            onApplicationModifiers = new();
            onEndingModifiers = new();
            durationModifiers = new();
            onTickModifiers = new();
        }
    }
}
