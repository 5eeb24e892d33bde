using System.Collections.Generic;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// An entity that takes turns: it has skills, a controller (the player's input or the AI), AP
    /// held in three attributes ("Available instants", "Charged instants", "Used instants", whose
    /// sum never exceeds the available max) and, for the player, awareness.
    /// </summary>
    public class TranspositionActor : TranspositionEntity
    {
        public const string AVAILABLE_INSTANTS = "Available instants";
        public const string CHARGED_INSTANTS = "Charged instants";
        public const string USED_INSTANTS = "Used instants";
        /// <summary>
        /// Gauge points that make one awareness point.
        /// </summary>
        public const int AWARENESS_GAUGE_SIZE = 100;

        /// <summary>
        /// How UpdateAP moves action points between the three AP attributes.
        /// </summary>
        public enum APUpdateType
        {
            /// <summary>Spends value available AP, which become used.</summary>
            USE,
            /// <summary>Used AP become unavailable again, at the end of a turn.</summary>
            CLEAR_USED,
            /// <summary>Charged AP become available.</summary>
            CONVERT_CHARGED,
            /// <summary>Every AP that is neither used nor charged becomes available.</summary>
            MAX_AVAILABLE,
            /// <summary>Up to value unavailable AP become available.</summary>
            UNAV_TO_AVAILABLE,
            /// <summary>Removes value available AP.</summary>
            REMOVE_ALL
        }

        private List<Skill> _skills;

        public override bool IsControlled => true;
        public EntityController Controller { get; private set; }
        public EntityAIBehavior AIBehavior { get; private set; }
        public string DedicatedRoomId { get; private set; }
        public bool DoesShowInPrototypeMenu { get; private set; }
        /// <summary>
        /// Progress toward the next awareness point, from 0 to AWARENESS_GAUGE_SIZE - 1.
        /// </summary>
        public int AwarenessGauge { get; private set; }

        public int SkillCount => _skills.Count;

        #region Setup
        public void SetController(EntityController controller)
        {
            Controller = controller;
        }

        public void SetActorDependencies(EffectInterpreter effectInterpreter, GameDataDatabase gameDataDb)
        {
            StatusComponent.SetActorDependencies(effectInterpreter, gameDataDb);
        }

        public void SetIsElite(Tier tier)
        {
            IsElite = true;
            IsElitePerTier[tier] = true;
        }

        public void SetAwarenessValue(int value)
        {
            AwarenessValue = value;
        }

        public void SetXpValue(int value)
        {
            XpValue = value;
        }
        #endregion

        #region Action points
        /// <summary>
        /// Applies one AP movement (see APUpdateType). Available AP never go below 0, and available,
        /// charged and used AP together never go over the available max.
        /// </summary>
        public void UpdateAP(APUpdateType type, int value = 0)
        {
            long max = GetAttribute(AVAILABLE_INSTANTS).MaxValue;
            long available = GetAttribute(AVAILABLE_INSTANTS).CurrentValue;
            long charged = GetAttribute(CHARGED_INSTANTS).CurrentValue;
            long used = GetAttribute(USED_INSTANTS).CurrentValue;

            switch (type)
            {
                case APUpdateType.USE:
                    long spent = System.Math.Min(value, available);
                    available -= spent;
                    used += spent;
                    StatusComponent.InstantsSpentThisTurn += value;
                    break;
                case APUpdateType.CLEAR_USED:
                    used = 0;
                    break;
                case APUpdateType.CONVERT_CHARGED:
                    available += charged;
                    charged = 0;
                    break;
                case APUpdateType.MAX_AVAILABLE:
                    available = max - charged - used;
                    break;
                case APUpdateType.UNAV_TO_AVAILABLE:
                    available = System.Math.Min(available + value, max - charged - used);
                    break;
                case APUpdateType.REMOVE_ALL:
                    available -= value;
                    break;
            }

            SetAttribute(USED_INSTANTS, System.Math.Clamp(used, 0, max), false);
            SetAttribute(CHARGED_INSTANTS, System.Math.Clamp(charged, 0, max), false);
            SetAttribute(AVAILABLE_INSTANTS, System.Math.Clamp(available, 0, System.Math.Max(max - charged - used, 0)), false);
        }
        #endregion

        #region Awareness
        /// <summary>
        /// Every AWARENESS_GAUGE_SIZE gauge points make one awareness point; the rest stays in the
        /// gauge. 250 points on an empty gauge give 2 awareness and a gauge of 50.
        /// </summary>
        public void AddToAwarenessGauge(int points)
        {
            int total = AwarenessGauge + points;
            if (total < 0)
                total = 0;
            Awareness += total / AWARENESS_GAUGE_SIZE;
            AwarenessGauge = total % AWARENESS_GAUGE_SIZE;
        }

        public void SetAwareness(int value)
        {
            Awareness = Mathf.Max(value, 0);
        }

        /// <summary>
        /// Awareness never goes below 0.
        /// </summary>
        public void SpendAwareness(int value)
        {
            Awareness = Mathf.Max(Awareness - value, 0);
        }
        #endregion

        #region Skills
        public override List<Skill> GetSkills()
        {
            return _skills;
        }

        /// <summary>
        /// Null for an index outside the skill list, -1 included.
        /// </summary>
        public Skill GetSkill(int index)
        {
            return index >= 0 && index < _skills.Count ? _skills[index] : null;
        }

        /// <summary>
        /// The first skill with this id, or null.
        /// </summary>
        public Skill GetSkill(string skillId)
        {
            return _skills.Find(x => x.Id == skillId);
        }

        /// <summary>
        /// -1 when no skill has this id.
        /// </summary>
        public int GetSkillIndex(string skillId)
        {
            return _skills.FindIndex(x => x.Id == skillId);
        }

        public Skill GetFirstSkillContaining(string idPart)
        {
            if (string.IsNullOrEmpty(idPart))
                return null;
            return _skills.Find(x => x.Id != null && x.Id.Contains(idPart));
        }

        public void OverrideSkills(List<Skill> skills)
        {
            _skills = skills ?? new List<Skill>();
        }

        public void DecreaseSkillCooldownsBy(int turns)
        {
            foreach (Skill skill in _skills)
            {
                skill.DecreaseCooldownBy(turns);
            }
        }

        public void ResetNumberOfSkillUsesPerTurn()
        {
            foreach (Skill skill in _skills)
            {
                skill.ResetNumberOfUsesThisTurn();
            }
        }

        /// <summary>
        /// True when one of the skills reads the Isolated state: an effect with the "no foe within
        /// 1" damage multiplier or with an attribute keyed on Isolated.
        /// </summary>
        public bool HasSkillThatUsesIsolated()
        {
            foreach (Skill skill in _skills)
            {
                foreach (Effect effect in skill.Effects)
                {
                    Dictionary<string, int> attributes = effect.EffectApplicationAttributes?.effectAttributes;
                    if (attributes == null)
                        continue;
                    foreach (string key in attributes.Keys)
                    {
                        if (key == EffectApplicationAttributes.DAMAGE_MULTIPLIER_IF_NO_FOE_WITHIN_1_RANGE || key.EndsWith(EffectInterpreter.ISOLATED))
                            return true;
                    }
                }
            }
            return false;
        }

        public Skill.SkillAvailability IsCurrentSkillCastable(int skillIndex, bool isLimitless = false)
        {
            // An empty slot (-1) holds no skill to cast.
            Skill skill = GetSkill(skillIndex);
            return skill == null ? Skill.SkillAvailability.inCooldown : IsCurrentSkillCastable(skill, isLimitless);
        }

        /// <summary>
        /// Checks, in order: cooldown, uses this turn (an enlightened actor ignores the limit
        /// unless the skill restores AP), the actor's status, AP (overcharge stacks count as AP,
        /// and a hematophage pays in Hp instead), awareness (unless the first awareness skill is
        /// free or darkness replaces it) and the impulse cap. Limitless mode skips every check but
        /// the status one.
        /// </summary>
        public Skill.SkillAvailability IsCurrentSkillCastable(Skill skill, bool isLimitless = false)
        {
            if (!isLimitless)
            {
                if (skill.CurrentCooldown > 0)
                    return Skill.SkillAvailability.inCooldown;
                if (skill.HasReachedMaxUsesThisTurn && (!StatusComponent.EnlightenedValue || skill.HasRestoreApEffect()))
                    return Skill.SkillAvailability.alreadyUsedThisTurn;
            }

            Skill.SkillAvailability statusAvailability = IsCurrentSkillCompatibleWithStatus(skill);
            if (statusAvailability != Skill.SkillAvailability.available || isLimitless)
                return statusAvailability;

            int availableAp = (int)GetAttribute(AVAILABLE_INSTANTS).CurrentValue + StatusComponent.OverchargeValue;
            bool paysWithHp = StatusComponent.HematophageValue && skill.MaxHpCost <= 0;
            if (!paysWithHp && TranspositionCalculations.CalculateSkillAPCost(this, availableAp, skill) > availableAp)
                return Skill.SkillAvailability.notEnoughAp;

            if (Awareness < skill.AwarenessCost)
            {
                bool firstIsFree = StatusComponent.AwarenessSkillUseCount == 0 && (TryGetAttribute("First awareness skill is free")?.CurrentValue ?? 0) > 0;
                bool darknessInstead = (TryGetAttribute("Darkness instead of awareness")?.CurrentValue ?? 0) > 0;
                if (!firstIsFree && !darknessInstead)
                    return Skill.SkillAvailability.notEnoughAwareness;
            }

            if (skill.SkillCustomSummonParameters?.summonId != null && skill.SkillCustomSummonParameters.summonId.Contains("Impulse_")
                && StatusComponent.DemolitionistValue >= (TryGetAttribute("Max demolitionist stacks")?.CurrentValue ?? 10))
                return Skill.SkillAvailability.demolitionistStackReached;

            return Skill.SkillAvailability.available;
        }

        /// <summary>
        /// What the actor's state forbids: silence blocks skills with a silenceable effect, disarm
        /// skills that deal hit damage, root skills that move the caster, and numb skills paid with
        /// awareness.
        /// </summary>
        public Skill.SkillAvailability IsCurrentSkillCompatibleWithStatus(Skill skill)
        {
            if (StatusComponent.SilenceValue && skill.Effects.Exists(x => Effect.IsSilenceable(x.MethodName)))
                return Skill.SkillAvailability.silenced;
            if (StatusComponent.DisarmValue && skill.Effects.Exists(x => Effect.DealsHitDamage(x.MethodName)))
                return Skill.SkillAvailability.disarmed;
            if (StatusComponent.RootValue && skill.Effects.Exists(x => x.IsMovementEffect()))
                return Skill.SkillAvailability.rooted;
            if (StatusComponent.NumbValue && skill.AwarenessCost > 0)
                return Skill.SkillAvailability.numb;
            return Skill.SkillAvailability.available;
        }
        #endregion

        /// <summary>
        /// See TranspositionEntity.Clone. With cloneSkills the clone gets its own copies of the
        /// skills (cooldowns included); otherwise it holds the same skill objects in a new list.
        /// </summary>
        public TranspositionActor Clone(bool withReward, bool cloneSkills)
        {
            TranspositionActor clone = new TranspositionActor(data, _skills, iconsSo, cloneSkills, StatusComponent.Clone());
            CopyStateTo(clone, withReward);
            clone.AwarenessGauge = AwarenessGauge;
            clone.AIBehavior = AIBehavior.Clone();
            return clone;
        }

        public override TranspositionEntity Clone(bool withReward)
        {
            return Clone(withReward, false);
        }

        /// <summary>
        /// With attributes null they are built from the definition and the actor starts with no
        /// available AP; saved attributes (the player's) are used as they are. Missing charged and
        /// used AP attributes are added empty.
        /// </summary>
        public TranspositionActor(TranspositionEntityData entityData, List<Skill> skills, IconsScriptableObject iconsSo, bool cloneSkills, Dictionary<string, Attribute> attributes)
            : this(entityData, skills, iconsSo, cloneSkills, attributes == null ? null : new EntityStatusComponent(attributes))
        {
            if (attributes == null)
                SetAttribute(AVAILABLE_INSTANTS, 0, false);
        }

        private TranspositionActor(TranspositionEntityData entityData, List<Skill> skills, IconsScriptableObject iconsSo, bool cloneSkills, EntityStatusComponent statusComponent)
            : base(entityData, iconsSo, statusComponent)
        {
            _skills = new List<Skill>();
            if (skills != null)
            {
                foreach (Skill skill in skills)
                {
                    _skills.Add(cloneSkills ? skill.Clone() : skill);
                }
            }

            AIBehavior = new EntityAIBehavior(entityData.aiBehaviorData ?? new EntityAIBehaviorData());
            DedicatedRoomId = entityData.dedicatedRoomId;
            DoesShowInPrototypeMenu = entityData.doesShowInPrototypeMenu;

            long maxInstants = TryGetAttribute(AVAILABLE_INSTANTS)?.MaxValue ?? 0;
            if (TryGetAttribute(AVAILABLE_INSTANTS) == null)
                StatusComponent.Attributes.Add(AVAILABLE_INSTANTS, new Attribute(maxInstants));
            if (TryGetAttribute(CHARGED_INSTANTS) == null)
            {
                StatusComponent.Attributes.Add(CHARGED_INSTANTS, new Attribute(maxInstants));
                SetAttribute(CHARGED_INSTANTS, 0, false);
            }
            if (TryGetAttribute(USED_INSTANTS) == null)
            {
                StatusComponent.Attributes.Add(USED_INSTANTS, new Attribute(maxInstants));
                SetAttribute(USED_INSTANTS, 0, false);
            }
        }
    }
}
