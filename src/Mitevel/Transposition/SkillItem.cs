/*
 * Wraps a SkillData as an inventory item, adding the synapse item ids it was composed from, an
 * equipped slot index where -1 means not equipped, and a cached Skill built from the data and a
 * GameDataDatabase. The cache is filled by the database-taking constructors, UpdateCachedSkill,
 * UpdateSkillData and RestoreSavedData. The JSON constructor, the parameterless constructor and
 * Clone leave it null, so GetSkill returns null until one of those methods has run.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0649

namespace Mitevel.Transposition
{
    [System.Serializable]
    public class SkillItem : Item<SkillData>
    {
        public bool IsInvalid { get; set; }
        public List<string> composingSynapseItemIds;
        public int equippedSlot;

        /// <summary>
        /// Derived from StoredData, so any code that replaces StoredData must rebuild this, as
        /// UpdateSkillData does.
        /// </summary>
        Skill _skill;

        public override string GetDataId() => StoredData.Id;
        public override string GetDataName() => StoredData.name;
        public override string GetIconId() => StoredData.IconId;

        /// <summary>
        /// Logs on every call and returns NORMAL regardless of StoredData.Quality.
        /// </summary>
        public override Quality GetQuality()
        {
            WLog.Log($"Skill quality hasn't been implemented, GetQuality() will always return NORMAL", WLog.LogLevel.fundamental);
            return Quality.NORMAL;
        }

        public override bool GetIsUsed() => equippedSlot != -1;

        public Skill GetSkill() => _skill;

        /// <summary>
        /// The copy gets its own synapse id list and a cloned SkillData, but no cached Skill; call
        /// UpdateCachedSkill on it before using GetSkill.
        /// </summary>
        public override IItem Clone()
        {
            List<string> synClone = new List<string>();
            if (composingSynapseItemIds != null)
            {
                foreach (string syn in composingSynapseItemIds)
                {
                    synClone.Add(syn);
                }
            }
            return new SkillItem(ItemId, Count, IsNew, (SkillData)StoredData.Clone(), synClone, equippedSlot, IsInvalid);
        }

        public void UpdateCachedSkill(GameDataDatabase gameDatabase)
        {
            _skill = new Skill(StoredData, gameDatabase);
        }

        public void UpdateSkillData(SkillData data, GameDataDatabase gameDatabase)
        {
            StoredData = data;
            _skill = new Skill(StoredData, gameDatabase);
        }

        public override void RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter)
        {
            StoredData.isCrafted = true; // Necessary for backwards compatibility reasons
            _skill = new Skill(StoredData, gameDatabase);

            // Attack is the default animation, so saved skills with that value get it re-derived
            // from their effects. If the combined alignment is anything other than Offense alone,
            // the skill uses Cast.
            if (StoredData.skillAnimation == Skill.SkillAnim.Attack)
            {
                // The effect alignments are OR-ed together. With one Offense effect and one effect
                // of another alignment, the combined value is not Offense, so Cast is chosen. A
                // skill with no effects stays NONE and also gets Cast.
                EffectAlignment ea = EffectAlignment.NONE;
                foreach (Effect e in _skill.Effects)
                {
                    ea |= e.EffectAlignment;
                }

                StoredData.skillAnimation = ea == EffectAlignment.Offense ? Skill.SkillAnim.Attack : Skill.SkillAnim.Cast;
                _skill.SetSkillAnimation(StoredData.skillAnimation);
            }
        }

        /// <summary>
        /// Count is forced to 1 whatever was saved, and a zero is logged first. The value passed as
        /// isValid is stored in IsInvalid unchanged.
        /// </summary>
        [JsonConstructor]
        public SkillItem(string ItemId, int Count, bool IsNew, SkillData StoredData, List<string> composingSynapseItemIds, int equippedSlot, bool isValid) : base(ItemId, Count, IsNew, StoredData)
        {
            // Because we're saving/loading otherwise, but irrelevant for skills.
            if (Count == 0)
            {
                WLog.LogWarning("SkillItem " + GetDataName() + "_" + ItemId + " cannot have a count of " + Count.ToString(), WLog.LogLevel.fundamental);
            }
            this.Count = 1;
            this.composingSynapseItemIds = composingSynapseItemIds;
            this.equippedSlot = equippedSlot;
            IsInvalid = isValid;
        }

        /// <summary>
        /// Both database-taking constructors build the cached Skill right away and start unequipped
        /// (-1) and not invalid.
        /// </summary>
        public SkillItem(SkillData skillData, List<string> composingSynapseItemIds, GameDataDatabase gameDataDb) : base(skillData, false)
        {
            this.composingSynapseItemIds = composingSynapseItemIds;
            _skill = new Skill(skillData, gameDataDb);
            equippedSlot = -1;
            IsInvalid = false;
        }

        public SkillItem(SkillData skillData, GameDataDatabase gameDataDb) : base(skillData, false)
        {
            _skill = new Skill(skillData, gameDataDb);
            composingSynapseItemIds = new List<string>();
            equippedSlot = -1;
            IsInvalid = false;
        }

        public SkillItem()
        {
            composingSynapseItemIds = new List<string>();
            equippedSlot = -1;
            IsInvalid = false;
        }
    }
}
