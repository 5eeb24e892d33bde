/*
 * Describes one effect attached to a skill: an effect id, what it targets, per-effect integer
 * attributes, a list of modifier overrides addressed by bucket and index, a duration and a
 * visual-effect override string. The two-argument constructor gives empty collections, -1 duration
 * and an empty override. Clone copies the dictionary and list and clones each modifier, which
 * still shares its boxed value object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

#pragma warning disable 0649

namespace Mitevel.Transposition
{
    [System.Serializable]
    public class SkillDataSerializableEffect
    {
        public string effectId;
        public EffectTargetType effectTargetType;
        public Dictionary<string, int> effectAttributes;
        public List<SerializableModifiedEffectMod> modifiedModifiers;
        public int modifiedDuration;
        public string vfxOverride;

        /// <summary>
        /// Clone enumerates effectAttributes and modifiedModifiers directly, so both must be
        /// non-null; the JSON constructor stores whatever it receives, which can include null.
        /// </summary>
        public SkillDataSerializableEffect Clone()
        {
            Dictionary<string, int> attributesClone = new Dictionary<string, int>();
            List<SerializableModifiedEffectMod> modifiedMods;
            foreach (string attName in effectAttributes.Keys)
            {
                attributesClone.Add(attName, effectAttributes[attName]);
            }

            modifiedMods = new List<SerializableModifiedEffectMod>();
            foreach (SerializableModifiedEffectMod original in modifiedModifiers)
            {
                modifiedMods.Add(original.Clone());
            }

            return new SkillDataSerializableEffect(effectId, effectTargetType, attributesClone, modifiedMods, modifiedDuration, vfxOverride);
        }

        [JsonConstructor]
        public SkillDataSerializableEffect(string effectId, EffectTargetType effectTargetType, Dictionary<string, int> effectAttributes, List<SerializableModifiedEffectMod> modifiedModifiers, int modifiedDuration, string vfxOverride)
        {
            this.effectId = effectId;
            this.effectTargetType = effectTargetType;
            this.effectAttributes = effectAttributes;
            this.modifiedModifiers = modifiedModifiers;
            this.modifiedDuration = modifiedDuration;
            this.vfxOverride = vfxOverride;
        }

        public SkillDataSerializableEffect(string effectId, EffectTargetType effectTargetType)
        {
            this.effectId = effectId;
            this.effectTargetType = effectTargetType;

            effectAttributes = new Dictionary<string, int>();
            modifiedModifiers = new List<SerializableModifiedEffectMod>();
            // -1 is the default duration for effects built in code; the JSON constructor keeps the
            // loaded value instead.
            modifiedDuration = -1;
            vfxOverride = "";
        }
    }

    [System.Serializable]
    public class SerializableModifiedEffectMod
    {
        public int bucket;
        public int index;
        public object value;

        /// <summary>
        /// The value field is copied by reference, so a mutable object stored there is shared
        /// between the original and its clone.
        /// </summary>
        public SerializableModifiedEffectMod Clone()
        {
            return new SerializableModifiedEffectMod(bucket, index, value);
        }

        [JsonConstructor]
        public SerializableModifiedEffectMod(int bucket, int index, object value)
        {
            this.bucket = bucket;
            this.index = index;
            this.value = value;
        }
    }
}
