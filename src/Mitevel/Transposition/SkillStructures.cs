/*
 * SkillPositionPair pairs a skill id with a target grid position; its defaults are an empty id and
 * Position2D.invalid. SkillApplicationAttributes keeps an integer table keyed by the string
 * constants below. A missing key reads as 100, and AddToAttribute either adds points to an entry
 * or scales it by a percentage, starting from that same 100 when the key is absent.
 */
using System.Collections.Generic;
using Mitevel.Basics;
#pragma warning disable 0649

namespace Mitevel.Transposition
{
    public class SkillPositionPair
    {
        public string skillId;
        public Position2D targetPos;

        public SkillPositionPair(string skillId, Position2D targetPos)
        {
            this.skillId = skillId;
            this.targetPos = targetPos;
        }

        public SkillPositionPair()
        {
            skillId = "";
            targetPos = Position2D.invalid;
        }
    }

    public class SkillApplicationAttributes
    {
        /// <summary>
        /// These exact strings are the dictionary keys, so any difference in text makes a lookup
        /// miss and fall back to 100.
        /// </summary>
        public const string REFUND_CD_IF_MAX_AP = "Restore cd if max ap",
                            REDUCE_AP_COST_UNDER_HP = "Reduce ap cost under hp",
                            REDUCE_AP_COST_IF_MAX_HP = "Reduce ap cost if max hp",
                            REDUCE_AP_COST_IF_MAX_INSTABILITY = "Reduce ap cost if max instability",
                            REDUCE_AP_COST_IF_MAX_AP = "Reduce ap cost if max ap",
                            REDUCE_AP_COST_IF_AWAKENED = "Reduce ap cost if awakened",
                            AP_COST_REDUCED_BY_AFFLICTION_STACKS = "Ap cost reduced by affliction stacks",
                            SKILL_CAN_BE_REUSED_ON_KILL = "Skill can be reused on kill",
                            MULT_AWARENESS_ON_KILL = "Mult awareness on kill",
                            DAMAGE_MULTIPLIER_FOR_TICK_ON_APPLICATION = "Damage multiplier for tick on application",
                            SKILL_POWER_MULT_PER_500_HP = "Skill power mult per 500 hp",
                            SKILL_POWER_IF_AWAKENED = "Skill power mult if awakened",
                            SKILL_POWER_MULT_PER_TILE_MOVED_TO = "Skill power mult per tile moved to",
                            SKILL_POWER_MULT_PER_ALERT_OR_UNYIELDING_TURNS = "Skill power mult per alert or unyielding turns",
                            SKILL_CHANCE_SPAWN_HOLY_GROUND = "Skill chance spawn holy ground",
                            POWER_MULTIPLIER_PER_EXTRA_TARGET_HIT = "Power mult per target hit",
                            POWER_MULTIPLIER_ON_SINGLE_TARGET = "Power mult on single target";

        public Dictionary<string, int> skillAttributes;

        public bool HasAttributes => skillAttributes != null && skillAttributes.Keys.Count > 0;

        public Dictionary<string, int> GetAttributes()
        {
            return skillAttributes;
        }

        /// <summary>
        /// A null table or a missing key returns 100, the same base value AddToAttribute starts
        /// from.
        /// </summary>
        public int GetSkillAttribute(string id)
        {
            if (skillAttributes == null || !skillAttributes.ContainsKey(id))
            {
                return 100;
            }
            else
            {
                return skillAttributes[id];
            }
        }

        /// <summary>
        /// With add true, value is added: an entry of 120 plus 30 gives 150, and a missing key
        /// becomes 100 + 30 = 130. With add false, value is a percentage: 120 at 50 gives
        /// RoundToInt(60.0) = 60, and a missing key becomes 50.
        /// </summary>
        public void AddToAttribute(string id, int value, bool add)
        {
            if (skillAttributes == null)
            {
                skillAttributes = new Dictionary<string, int>();
            }
            if (skillAttributes.ContainsKey(id))
            {
                if (add)
                {
                    skillAttributes[id] += value;
                }
                else
                {
                    // Mathf.RoundToInt rounds halves to the even integer, so 105 at 50 percent
                    // gives 52.5, stored as 52.
                    skillAttributes[id] = UnityEngine.Mathf.RoundToInt(skillAttributes[id] * (value * 0.01f));
                }
            }
            else
            {
                if (add)
                {
                    skillAttributes.Add(id, (100 + value));
                }
                else
                {
                    skillAttributes.Add(id, UnityEngine.Mathf.RoundToInt(100 * (value * 0.01f)));
                    // Edge case, this probably shouldn't happen for buffs, but whatever. 
                }
            }
        }

        /// <summary>
        /// The dictionary is stored by reference, so later changes by the caller show up here.
        /// </summary>
        public void PopulateAttributes(Dictionary<string, int> newAttributes)
        {
            skillAttributes = newAttributes;
        }

        /// <summary>
        /// Clone enumerates skillAttributes directly, so it needs a non-null table; both
        /// PopulateAttributes and the one-argument constructor can store null.
        /// </summary>
        public SkillApplicationAttributes Clone()
        {
            Dictionary<string, int> clonedAttributes = new Dictionary<string, int>();
            foreach(string key in skillAttributes.Keys)
            {
                clonedAttributes.Add(key, skillAttributes[key]);
            }

            SkillApplicationAttributes clone = new SkillApplicationAttributes(clonedAttributes);

            return clone;
        }

        public SkillApplicationAttributes(Dictionary<string, int> skillAttributes)
        {
            this.skillAttributes = skillAttributes;
        }

        public SkillApplicationAttributes()
        {
            skillAttributes = new Dictionary<string, int>();
        }
    }
}
