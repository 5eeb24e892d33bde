/*
 * Keeps the integer attributes of one effect application, keyed by the string constants below,
 * where a missing key reads as 100. AddToAttribute builds values either by addition or by
 * percentage multiplication, and a new key always starts from 100. Effect queries the dictionary
 * through HasAttribute and copies it through Clone when an Effect is cloned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mitevel.Transposition
{
    public class EffectApplicationAttributes
    {
        #region Attributes
        /// <summary>
        /// Keys are compared as whole, case-sensitive strings, so the trailing space on this and
        /// similar keys is part of the key.
        /// </summary>
        public const string DAMAGE_MULTIPLIER_ON_PREFIX = "Damage mult on ";
        public const string DAMAGE_MULTIPLIER_PER_EXTRA_FOE_HIT = "Dmg mult per extra foe hit";
        public const string DAMAGE_MULTIPLIER_PER_AP_COST_BEYOND_2 = "Dmg mult per inst cost";
        public const string DAMAGE_MULTIPLIER_PER_DISTANCE_BEYOND_1 = "Dmg mult per dist";
        public const string MAX_DAMAGE_MULTIPLIER_PER_DISTANCE_BEYOND_1 = "Max dmg mult per dist";
        public const string DAMAGE_MULTIPLIER_IF_CASTER_PREFIX = "Damage mult if caster ";
        public const string DAMAGE_MULTIPLIER_IF_NO_FOE_WITHIN_1_RANGE = "Dmg mult if no foe within 1";
        public const string DAMAGE_MULTIPLIER_IF_OUT_OF_LOS = "Dmg mult if out of los";
        public const string IGNORES_DAMAGE_REDUCTION = "Ignores dmg res %";
        public const string IGNORES_REFLECTION = "Ignores reflection";
        public const string INSTANT_KILL_ALLY_SUMMONS = "Instant kill ally summons";
        public const string DAMAGE_MULTIPLIER_PER_SKILL_USAGE = "Dmg mult per skill usage";
        public const string MAX_DAMAGE_MULTIPLIER_PER_SKILL_USAGE = "Max dmg mult per skill usage";
        public const string DAMAGE_MULTIPLIER_PER_AP_SPENT_THIS_TURN = "Dmg mult per inst spent";
        public const string DAMAGE_MULTIPLIER_PER_INSTABILITY_LEVEL = "Dmg mult per instability lvl";
        public const string MELEE_DAMAGE_MULTIPLIER = "Melee dmg mult";
        public const string DAMAGE_MULTIPLIER_PER_CD = "Dmg mult per cd";
        public const string DAMAGE_MULTIPLIER_PER_EXTRA_TARGET_HIT = "Dmg mult per target hit";
        public const string DAMAGE_MULTIPLIER_ON_SINGLE_TARGET = "Dmg mult on single target";
        public const string DAMAGE_MULTIPLIER_PER_MISSING_HP = "Dmg mult per missing hp";
        public const string AUTO_ATTACK_DMG_MULT_ON = "Auto-attack dmg mult on ";
        public const string THORN_DAMAGE_MULTIPLIER = "Thorn dmg mult";
        public const string THORN_DAMAGE_PER_MAX_HP = "Thorn dmg % max hp";
        public const string THORN_DAMAGE_TYPE_CHANGE = "Thorn dmg type change";
        public const string DMG_MULT_WHILE_UNDER = "Dmg mult while under ";
        public const string PREFIX_MULT_WITH_METHOD_NAME = "Dmg mult with ";
        public const string EXPLOSIVE_DAMAGE_MULTIPLIER_ON_PUSH = "Explosive dmg mult on push";
        public const string DAMAGE_MULTIPLIER_PER_DOT = "Dmg mult per dot";

        public const string HEAL_MULT_PER_MISSING_HP = "Heal mult per missing hp";
        public const string HEAL_MULT_IF_SHIELDED = "Heal mult if shielded";
        public const string HEAL_MULTIPLIER_ON_PREFIX = "Heal mult on ";
        public const string HEAL_GIVES_SHIELD = "Heal gives shield";

        public const string SHIELD_ON_EXPIRATION = "Shield on expiration";
        public const string SHIELD_MULTIPLIER_ON_PREFIX = "Shield mult on ";
        public const string SHIELD_YOURSELF_SHIELD_ALLIES = "Shield yourself shield allies";

        public const string MULTIPLIER = "Mult";
        public const string MULTIPLIER_IF_TARGET_ISNT_CASTER = "Mult if target is not caster";
        public const string MULTIPLIER_WITH = "Mult with ";
        public const string MULTIPLIER_ON = "Mult on ";

        public const string POWER_PER_DISC_COST = "Power per disc cost";
        public const string POSITIVE_LASTING_GRANTS_OVERCHARGE_AGAINST_DMG = "Positive lasting grants overcharge against dmg";
        public const string NEGATIVE_LASTING_EFFECT_SPREAD_ON_DEATH = "Negative lasting effect spread on death";
        public const string NEGATIVE_LASTING_EFFECT_REDUCE_CD_ON_DEATH = "Negative lasting effect reduce cd on death";
        public const string RESTORE_X_AP_ON_MARKED_KILL = "Restore x ap on marked kill";
        public const string NO_COST_IF_SOLO_EFFECT = "No cost if solo effect";
        public const string DAMAGING_MARKED_TARGETS_RESTORE_AP = "Damaging marked targets restore ap";

        public const string GRANTS_ALERT = "Grants alert";
        public const string GRANTS_UNYIELDING = "Grants unyielding";

        public const string SHIELD_FOR_EACH_CLEANSE = "Shield for each cleanse";
        public const string REDUCE_CD_IF_CLEANSED = "Reduce cd if cleansed";
        public const string RESTORE_AP_IF_CLEANSED = "Restore ap if cleansed";

        public const string SHIELD_PER_TILE_REMOVED = "Shield per tile removed";
        public const string AWARENESS_PER_TILE_REMOVED = "Awareness per tile removed";
        public const string FLAT_HP_PER_TILE_REMOVED = "Flat hp per tile removed";
        public const string SWELL_AFTER_X_TILES_REMOVED = "Swell after x tiles removed";
        public const string ENEMY_ON_CLEARED_TILE_TAKES_DAMAGE = "Enemy on cleared tile takes dmg";
        public const string ALLY_ON_CLEARED_TILE_FLY = "Ally on cleared tile fly";

        public const string REDUCING_CD_TO_ZERO_GRANTS_SHIELD = "Reducing cd to zero grants shield";
        public const string CHANCE_TO_REDUCE_CD_ONE_MORE = "Chance to reduce cd one more";
        public const string REFUND_AP_IF_AT_LEAST_X_CD_REACH_ZERO = "Refund ap if at least x cd reach zero";

        public const string SUPERCHARGED_SKILL_COST_X_LESS = "Supercharged skill cost x less";
        public const string SUPERCHARGED_SKILL_COST_X_MORE= "Supercharged skill cost x more";
        public const string SUPERCHARGE_ANY_EFFECT = "Supercharge any effect";

        public const string RESTORE_AP = "Restore ap";
        public const string RESTORE_AP_ON = "Restore ap on ";
        public const string RESTORE_AP_PER_KILL = "Restore ap per kill";
        public const string RESTORE_CD_PER_KILL = "Restore cd per kill";
        public const string RESTORED_AP_CAN_OVERFLOW = "Restored ap can overflow";

        public const string OVERCHARGE_ON_EXPIRATION = "Overcharge on expiration";
        public const string EXPLOSIVES_GOES_THROUGH = "Explosives goes through";

        public const string PUSH_FLAT_DAMAGE = "Push flat dmg";
        public const string PUSHED_ENTITY_MAX_HP_DAMAGE = "Pushed entity max hp dmg";

        public const string DASH_GOES_THROUGH_ENTITIES = "Dash goes through entities";
        public const string DASH_CHANCE_TO_AVOID_TILE_EFFECTS = "Dash chance to avoid tile effects";

        public const string DISABLE_IMMUNITY_REDUCTION = "Disable immunity reduction";
        public const string DISABLE_DAMAGE_IF_RESISTED = "Disable dmg if resisted";

        public const string FLOW_USE_ALLY_ONLY_VERSION = "Flow use ally only version";

        public const string MOVEMENT_BONUS_RANGE_IF_HASTED = "Movement bonus range if hasted";
        public const string EFFECT_SUMMON_HAS_MORE_HP = "Effect summon has more hp";

        #endregion
        /// <summary>
        /// Maps key to value, with 100 as the neutral value; it can be null when set through the
        /// dictionary constructor or PopulateAttributes. The readers here allow for null, but Clone
        /// requires a non-null dictionary.
        /// </summary>
        public Dictionary<string, int> effectAttributes;
        /// <summary>
        /// False for a null or empty dictionary.
        /// </summary>
        public bool HasAttributes => this.effectAttributes != null && this.effectAttributes.Keys.Count > 0;
        /// <summary>
        /// Returns the live dictionary, so a caller's edits change this object.
        /// </summary>
        public Dictionary<string, int> GetAttributes()
        {
            return this.effectAttributes;
        }
        /// <summary>
        /// A missing dictionary or key reads as 100, the same base that AddToAttribute starts a new
        /// key from.
        /// </summary>
        public int GetEffectAttribute(string id)
        {
            if (this.effectAttributes == null || !this.effectAttributes.ContainsKey(id))
            {
                return 100;
            }
            return this.effectAttributes[id];
        }
        /// <summary>
        /// With add true, the value is summed; with add false, value is a percentage, and the
        /// result is multiplied and rounded to the nearest integer. An existing 120 with add 30
        /// gives 150, and with multiply 150 gives 180. A new key starts from 100, so add 30 stores
        /// 130 and multiply 150 stores 150.
        /// </summary>
        public void AddToAttribute(string id, int value, bool add)
        {
            if (this.effectAttributes == null)
            {
                // Created here on demand, because the dictionary constructor and
                // PopulateAttributes can leave the field null.
                this.effectAttributes = new Dictionary<string, int>();
            }
            if (this.effectAttributes.ContainsKey(id))
            {
                if (add)
                {
                    this.effectAttributes[id] += value;
                }
                else
                {
                    this.effectAttributes[id] = Mathf.RoundToInt(this.effectAttributes[id] * (value * 0.01f));
                }
            }
            else
            {
                if (add)
                {
                    this.effectAttributes.Add(id, 100 + value);
                }
                else
                {
                    this.effectAttributes.Add(id, Mathf.RoundToInt(100f * (value * 0.01f)));
                }
            }
        }
        /// <summary>
        /// Replaces the dictionary by reference without copying it.
        /// </summary>
        public void PopulateAttributes(Dictionary<string, int> newAttributes)
        {
            this.effectAttributes = newAttributes;
        }
        /// <summary>
        /// Copies every key and value into a new dictionary, so the clone and the original can
        /// change independently; int values need no deeper copy.
        /// </summary>
        public EffectApplicationAttributes Clone()
        {
            Dictionary<string, int> newDic = new Dictionary<string, int>();
            foreach (var key in effectAttributes.Keys)
            {
                newDic.Add(key, effectAttributes[key]);
            }
            return new EffectApplicationAttributes(newDic);
        }
        /// <summary>
        /// Keeps the given dictionary by reference, so it stays shared with the caller.
        /// </summary>
        public EffectApplicationAttributes(Dictionary<string, int> effectAttributes)
        {
            this.effectAttributes = effectAttributes;
        }
        /// <summary>
        /// Starts empty rather than null, so HasAttributes is false and every read returns 100.
        /// </summary>
        public EffectApplicationAttributes()
        {
            effectAttributes = new Dictionary<string, int>();
        }
    }
}
