/*
 * Holds the serialized definition of one skill: its costs, cooldowns, range and area, an ordered
 * list of effect entries, animation and icon data, AI and summon parameters, audio-visual events
 * and a string-to-int attribute table. Newtonsoft builds it through the long JSON constructor,
 * which keeps every collection it is given, while the parameterless constructor fills in defaults.
 * Clone builds a copy with its own lists, dictionary, effect entries, events and summon
 * parameters, but shares the AI information object. SpecialCaseEffectReorder looks each effect up
 * in a GameDataDatabase and can move a movement-type effect to the head of the effect list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 0649

namespace Mitevel.Transposition
{
    [System.Serializable]
    public class SkillData : IGameData, IItemizable
    {
        public bool debugIsPlayerAccessible;
        /// <summary>
        /// Id is copied by Clone and set by both constructors; the parameterless constructor leaves
        /// it as an empty string.
        /// </summary>
        public string Id { get; set; }
        public string name;
        /// <summary>
        /// The parameterless constructor sets maxNumberOfUsesPerTurn to 1 and every other cost or
        /// cooldown here to 0; the JSON constructor takes all of them as loaded.
        /// </summary>
        public int instantCost, awarenessCost, maxHpCost, instabilityCost, cooldown, sharedCooldownGroup, maxNumberOfUsesPerTurn;
        /// <summary>
        /// The private setter means only this class assigns Value, which happens in the two
        /// constructors and in Clone.
        /// </summary>
        public int Value { get; private set; }
        public string description;
        public int range;
        public string areaOfEffect;
        /// <summary>
        /// Effect order matters to SpecialCaseEffectReorder, which changes which entry sits at
        /// index 0.
        /// </summary>
        public List<SkillDataSerializableEffect> effectData;
        public SkillTargetType requiredCenterTargetType;
        public bool doesRequireUnobstructed, doesAoeFollowOrientation, lineOfSightAoe;
        public Skill.SkillAnim skillAnimation;
        public string IconId { get; set; }
        public ItemAffix.SkillIconTags iconTags;
        public int castingDelay;
        public bool doesRetargetOnCast, doesSpendAllInstants;
        public SkillAIInformationData skillAIInformationData;
        public SkillCustomSummonParameters skillCustomSummonParameters;
        /// <summary>
        /// May be null after the parameterless constructor or after loading; Clone treats null as
        /// an empty list.
        /// </summary>
        public List<SkillAudioVisualEvent> skillAudioVisualEvents;
        public int disciplineCost;
        public AoeTargetingType aoeTargetingType;
        public bool talentTreeModified;
        public bool noCombatLog;
        public bool requiresLineOfSight;
        public int shadowChance;
        /// <summary>
        /// Clone copies the pairs into a new dictionary, so integer changes on a clone stay local.
        /// </summary>
        public Dictionary<string, int> skillAttributes;
        public EffectAlignment effectAlignmentVisualOverride;
        public bool isCrafted;
        /// <summary>
        /// Rarity, Tier and Quality are not JSON constructor parameters; both constructors set them
        /// to 0, T0 and NORMAL, and Clone does not copy them, so a clone carries those defaults.
        /// </summary>
        public float Rarity { get; set; }
        public Tier Tier { get; set; }
        public Quality Quality { get; set; }
        public string overridenName;
        public string OverridenIconId { get; set; }

        public void SpecialCaseEffectReorder(GameDataDatabase gameDataDb)
        {
            // Move teleports and dashes to the first effect
            int specialEffectIndex = effectData.FindIndex(x =>
            {
                // The database lookup runs inside the predicate, so FindIndex stops calling it at
                // the first effect whose method name matches.
                Effect eff = gameDataDb.GetEffectInstance(x.effectId);
                return eff.MethodName == "Teleport" || eff.MethodName == "Dash" || eff.MethodName == "Position swap";
            });
            // Only the first matching effect is considered. For effects [damage, dash, heal] the
            // index is 1, so Swap(1, 0) is called; a match already at index 0, or no match (-1),
            // leaves the list untouched.
            if (specialEffectIndex > 0)
            {
                effectData.Swap(specialEffectIndex, 0);
            }
        }

        /// <summary>
        /// Starts from the parameterless constructor, so any field not assigned below, such as
        /// Rarity, Tier and Quality, keeps that constructor's default instead of this instance's
        /// value.
        /// </summary>
        public IGameData Clone()
        {
            SkillData newData = new SkillData();

            newData.debugIsPlayerAccessible = debugIsPlayerAccessible;
            newData.Id = Id;
            newData.instantCost = instantCost;
            newData.awarenessCost = awarenessCost;
            newData.maxHpCost = maxHpCost;
            newData.instabilityCost = instabilityCost;
            newData.Value = Value;
            newData.cooldown = cooldown;
            newData.sharedCooldownGroup = sharedCooldownGroup;
            newData.maxNumberOfUsesPerTurn = maxNumberOfUsesPerTurn;
            newData.description = description;
            newData.range = range;
            // string.Clone returns the same instance, so the copy shares the area string exactly
            // as a plain assignment would.
            newData.areaOfEffect = (string)areaOfEffect.Clone();
            newData.name = name;
            // A null effect list stays null in the copy; a non-null one is rebuilt with each entry
            // cloned.
            newData.effectData = effectData == null ? null : new List<SkillDataSerializableEffect>();
            if (effectData != null)
            {
                foreach (SkillDataSerializableEffect sdse in effectData)
                {
                    newData.effectData.Add(sdse.Clone());
                }
            }

            newData.requiredCenterTargetType = requiredCenterTargetType;
            newData.doesRequireUnobstructed = doesRequireUnobstructed;
            newData.doesAoeFollowOrientation = doesAoeFollowOrientation;
            newData.lineOfSightAoe = lineOfSightAoe;
            newData.skillAnimation = skillAnimation;
            newData.castingDelay = castingDelay;
            newData.doesRetargetOnCast = doesRetargetOnCast;
            newData.doesSpendAllInstants = doesSpendAllInstants;
            // This reference is shared, so changes through the clone's AI information object are
            // also visible on the original.
            newData.skillAIInformationData = skillAIInformationData;
            // The null-conditional call keeps a null summon parameter object null in the copy.
            newData.skillCustomSummonParameters = skillCustomSummonParameters?.Clone();
            // Unlike effectData, a null event list becomes an empty list in the copy.
            newData.skillAudioVisualEvents = new List<SkillAudioVisualEvent>();
            if (skillAudioVisualEvents != null)
            {
                foreach (SkillAudioVisualEvent audVis in skillAudioVisualEvents)
                {
                    newData.skillAudioVisualEvents.Add(audVis.Clone());
                }
            }
            newData.IconId = IconId;
            newData.iconTags = iconTags;
            newData.disciplineCost = disciplineCost;
            newData.aoeTargetingType = aoeTargetingType;
            newData.talentTreeModified = talentTreeModified;
            newData.noCombatLog = noCombatLog;
            newData.requiresLineOfSight = requiresLineOfSight;
            newData.isCrafted = isCrafted;
            newData.shadowChance = shadowChance;
            // A null attribute table also becomes an empty dictionary in the copy.
            newData.skillAttributes = new Dictionary<string, int>();
            if (skillAttributes != null)
            {
                foreach (KeyValuePair<string, int> kvp in skillAttributes)
                {
                    newData.skillAttributes.Add(kvp.Key, kvp.Value);
                }
            }
            newData.effectAlignmentVisualOverride = effectAlignmentVisualOverride;
            newData.overridenName = overridenName;
            newData.OverridenIconId = OverridenIconId;

            return newData;
        }

        /// <summary>
        /// Newtonsoft matches these parameters to JSON properties by name. Lists, dictionaries and
        /// objects are stored by reference, not copied, and the three item properties absent from
        /// the parameter list are reset at the end.
        /// </summary>
        [JsonConstructor]
        public SkillData(bool debugIsPlayerAccessible, string Id, string name, int instantCost, int awarenessCost, int maxHpCost, int instabilityCost, int Value, int cooldown, int sharedCooldownGroup, int maxNumberOfUsesPerTurn, string description, int range, string areaOfEffect, List<SkillDataSerializableEffect> effectData, SkillTargetType requiredCenterTargetType, bool doesRequireUnobstructed, bool doesAoeFollowOrientation, bool lineOfSightAoe, Skill.SkillAnim skillAnimation, string IconId, ItemAffix.SkillIconTags iconTags, int castingDelay, bool doesRetargetOnCast, bool doesSpendAllInstants, SkillAIInformationData skillAIInformationData, SkillCustomSummonParameters skillCustomSummonParameters, List<SkillAudioVisualEvent> skillAudioVisualEvents, int disciplineCost, AoeTargetingType aoeTargetingType, bool talentTreeModified, bool noCombatLog, bool requiresLineOfSight, bool isCrafted, int shadowChance, Dictionary<string, int> skillAttributes, EffectAlignment effectAlignmentVisualOverride, string overridenName, string OverridenIconId)
        {
            this.debugIsPlayerAccessible = debugIsPlayerAccessible;
            this.Id = Id;
            this.name = name;
            this.instantCost = instantCost;
            this.awarenessCost = awarenessCost;
            this.maxHpCost = maxHpCost;
            this.instabilityCost = instabilityCost;
            this.Value = Value;
            this.cooldown = cooldown;
            this.sharedCooldownGroup = sharedCooldownGroup;
            this.maxNumberOfUsesPerTurn = maxNumberOfUsesPerTurn;
            this.description = description;
            this.range = range;
            this.areaOfEffect = areaOfEffect;
            this.effectData = effectData;
            this.requiredCenterTargetType = requiredCenterTargetType;
            this.doesRequireUnobstructed = doesRequireUnobstructed;
            this.doesAoeFollowOrientation = doesAoeFollowOrientation;
            this.lineOfSightAoe = lineOfSightAoe;
            this.skillAnimation = skillAnimation;
            this.iconTags = iconTags;
            this.IconId = IconId;
            this.castingDelay = castingDelay;
            this.doesRetargetOnCast = doesRetargetOnCast;
            this.doesSpendAllInstants = doesSpendAllInstants;
            this.skillAIInformationData = skillAIInformationData;
            this.skillCustomSummonParameters = skillCustomSummonParameters;
            this.skillAudioVisualEvents = skillAudioVisualEvents;
            this.disciplineCost = disciplineCost;
            this.aoeTargetingType = aoeTargetingType;
            this.talentTreeModified = talentTreeModified;
            this.noCombatLog = noCombatLog;
            this.requiresLineOfSight = requiresLineOfSight;
            this.isCrafted = isCrafted;
            this.shadowChance = shadowChance;
            this.skillAttributes = skillAttributes;
            this.effectAlignmentVisualOverride = effectAlignmentVisualOverride;
            this.overridenName = overridenName;
            this.OverridenIconId = OverridenIconId;

            Rarity = 0f;
            Tier = Tier.T0;
            Quality = Quality.NORMAL;
        }

        /// <summary>
        /// These defaults differ from Clone's handling of nulls: the summon parameters and the
        /// event list start null, while the effect list, AI information and attribute table start
        /// as empty objects.
        /// </summary>
        public SkillData()
        {
            debugIsPlayerAccessible = false;
            Id = "";
            Rarity = 0f;
            Tier = Tier.T0;
            Quality = Quality.NORMAL;
            Value = 0;
            instantCost = 0;
            awarenessCost = 0;
            maxHpCost = 0;
            instabilityCost = 0;
            cooldown = 0;
            sharedCooldownGroup = 0;
            maxNumberOfUsesPerTurn = 1;
            description = "";
            range = 0;
            areaOfEffect = "";

            effectData = new List<SkillDataSerializableEffect>();

            requiredCenterTargetType = SkillTargetType.ANY;
            doesRequireUnobstructed = false;
            doesAoeFollowOrientation = false;
            lineOfSightAoe = false;

            skillAnimation = Skill.SkillAnim.Attack;

            IconId = "";

            // Zero is the enum's zero value, with no named tag member required.
            iconTags = 0;

            castingDelay = 0;
            doesRetargetOnCast = false;
            doesSpendAllInstants = false;

            skillAIInformationData = new SkillAIInformationData();

            skillCustomSummonParameters = null;

            skillAudioVisualEvents = null;

            disciplineCost = 0;
            aoeTargetingType = AoeTargetingType.inner;
            talentTreeModified = false;
            noCombatLog = false;
            requiresLineOfSight = false;
            isCrafted = false;
            shadowChance = 0;
            skillAttributes = new Dictionary<string, int>();
            effectAlignmentVisualOverride = EffectAlignment.NONE;
            overridenName = "";
            OverridenIconId = "";
        }
    }
}
