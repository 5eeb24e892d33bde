using System;
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.TurnBasedEncounter;

namespace Mitevel.Transposition
{
    /// <summary>
    /// A unit on the grid built from a TranspositionEntityData: its identity, stats (held by the
    /// status component), tags, passives, interaction and reward. Props, memories and chests are
    /// plain entities; anything that takes turns is a TranspositionActor.
    /// </summary>
    public class TranspositionEntity : IEntity
    {
        /// <summary>
        /// Flags, so one entity can carry several tags. Zero means no tag.
        /// </summary>
        [Flags]
        public enum EntityTags
        {
            memory = 1 << 0,
            chest = 1 << 1,
            impulse = 1 << 2,
            summoner = 1 << 3,
            immobile = 1 << 4,
            mimic = 1 << 5,
            badThought = 1 << 6,
            untargetableByAllies = 1 << 7,
            wants = 1 << 8
        }

        /// <summary>
        /// The definition this entity was built from. Clone builds from the same definition, so
        /// clones share it and must not edit it.
        /// </summary>
        protected TranspositionEntityData data;
        protected IconsScriptableObject iconsSo;
        /// <summary>
        /// A name given by OverrideName that clones keep.
        /// </summary>
        protected string nameOverride;

        #region Identity
        public EntityID EID { get; protected set; }
        public string Id { get; protected set; }
        public string SharedId { get; protected set; }
        public string Name { get; protected set; }
        public string Description { get; protected set; }
        public string Tips { get; protected set; }
        public Tier Tier { get; protected set; }
        public SubBiome SignatureSubBiomes { get; protected set; }
        public Faction Faction { get; protected set; }
        public EntityTags Tags { get; protected set; }
        public bool CanSpeak { get; protected set; }

        /// <summary>
        /// Name and id with the EID value, for logs.
        /// </summary>
        public string DebugCredentials => Name + " (" + Id + "_" + (EID?.Value.ToString() ?? "none") + ")";
        #endregion

        #region Encounter state
        public int Team { get; protected set; }
        public Position2D Position { get; protected set; }
        public bool IsDead { get; protected set; }
        public bool IsObjective { get; protected set; }
        public bool Towering => StatusComponent.Towering;

        /// <summary>
        /// Only actors have a controller that takes turns.
        /// </summary>
        public virtual bool IsControlled => false;

        /// <summary>
        /// An entity without a graphics asset is never instantiated in the world (the effect
        /// interpreter's default casters, for instance), so it has no transform to aim feedback at.
        /// </summary>
        public bool IsNoTransformEntity => GraphicsComponent == null || string.IsNullOrEmpty(GraphicsComponent.AssetId);

        /// <summary>
        /// Current Hp over max Hp, between 0 and 1; 0 when the max is 0.
        /// </summary>
        public float CurrentHpPercentage
        {
            get
            {
                Attribute hp = TryGetAttribute("Hp");
                if (hp == null || hp.MaxValue <= 0)
                    return 0f;
                return (float)hp.CurrentValue / hp.MaxValue;
            }
        }

        /// <summary>
        /// The awareness this unit holds; only actors gain and spend it.
        /// </summary>
        public int Awareness { get; protected set; }
        #endregion

        #region Components
        public EntityStatusComponent StatusComponent { get; protected set; }
        public EntityGraphicsComponent GraphicsComponent { get; protected set; }
        public EntityInteractionComponent Interaction { get; protected set; }
        #endregion

        #region Generation and rewards
        public Quality Quality { get; protected set; }
        public bool IsElite { get; protected set; }
        public Dictionary<Tier, bool> IsElitePerTier { get; protected set; }
        public int AwarenessValue { get; protected set; }
        public int XpValue { get; protected set; }
        public int DifficultyValue { get; protected set; }
        public List<string> PassiveEffects { get; set; }
        public List<EntityRewardData> RewardData { get; set; }
        public bool GuaranteedReward { get; set; }
        public int MinRewardCount { get; protected set; }
        public Reward Reward { get; protected set; }
        #endregion

        #region Death
        public string OnDeathSkillId { get; protected set; }
        /// <summary>
        /// When filled, replaces the on-death skill's effects when it is cast.
        /// </summary>
        public List<SkillDataSerializableEffect> OnDeathSkillDataSerializableEffectOverride { get; set; }
        public bool DontCastOnDeathPostVictory { get; protected set; }
        public bool HideOnDeathFeedback { get; protected set; }
        #endregion

        #region Attributes
        public Attribute GetAttribute(string name)
        {
            return StatusComponent.Attributes[name];
        }

        /// <summary>
        /// Returns null for an attribute this entity does not have.
        /// </summary>
        public Attribute TryGetAttribute(string name)
        {
            if (StatusComponent?.Attributes == null || name == null)
                return null;
            return StatusComponent.Attributes.TryGetValue(name, out Attribute attribute) ? attribute : null;
        }

        /// <summary>
        /// Sets the current value, or with isMax the base value the max is made from. The current
        /// value stays within 0 and the max unless canGoUnderZero or canGoOverMax lift that bound;
        /// lowering the max pulls the current value down with it.
        /// </summary>
        public void SetAttribute(string name, long value, bool isMax, bool canGoOverMax = false, bool canGoUnderZero = false)
        {
            Attribute attribute = GetAttribute(name);
            if (isMax)
            {
                long current = attribute.CurrentValue;
                attribute.SetBaseValue(value, Attribute.RatioHandling.keepCurrentValue);
                if (canGoOverMax)
                    attribute.CurrentValue = current;
                return;
            }

            if (!canGoOverMax && value > attribute.MaxValue)
                value = attribute.MaxValue;
            if (!canGoUnderZero && value < 0)
                value = 0;
            attribute.CurrentValue = value;
        }

        /// <summary>
        /// Passes the current Hp through SetAttribute again, so that after the max Hp changed the
        /// current Hp, and with it CurrentHpPercentage, is back within 0 and the max.
        /// </summary>
        public void SetCurrentHpPercentage()
        {
            Attribute hp = TryGetAttribute("Hp");
            if (hp == null)
                return;
            SetAttribute("Hp", hp.CurrentValue, false);
        }

        /// <summary>
        /// Stacks of the six afflictions added together.
        /// </summary>
        public int GetAfflictionStackCount()
        {
            return (int)(StatusComponent.PoisonValue + StatusComponent.ToxicValue + StatusComponent.BleedValue
                + StatusComponent.FractureValue + StatusComponent.OppressValue + StatusComponent.HyperEmpathyValue);
        }

        /// <summary>
        /// Stun, slumber and dormant leave a unit unable to act at all.
        /// </summary>
        public bool IsFullyDisabled()
        {
            return StatusComponent.StunValue || StatusComponent.SlumberValue > 0 || StatusComponent.DormantValue;
        }
        #endregion

        #region Setters
        public void SetPosition(Position2D position)
        {
            Position = position;
        }

        public void SetTeam(int team)
        {
            Team = team;
        }

        public void SetIsDead()
        {
            IsDead = true;
        }

        public void SetAsObjective()
        {
            IsObjective = true;
        }

        public void AddTag(EntityTags tag)
        {
            Tags |= tag;
        }

        public void SetQuality(Quality quality)
        {
            Quality = quality;
        }

        public void SetReward(Reward reward)
        {
            Reward = reward;
        }

        /// <summary>
        /// The new interaction is bound to this entity.
        /// </summary>
        public void SetNewInteraction(EntityInteractionComponent interaction)
        {
            Interaction = interaction;
            Interaction?.SetEntity(this);
        }

        /// <summary>
        /// With keepOnClone, clones of this entity keep the new name; otherwise they take the
        /// definition's name again.
        /// </summary>
        public void OverrideName(string newName, bool keepOnClone = true)
        {
            Name = newName;
            nameOverride = keepOnClone ? newName : null;
        }
        #endregion

        /// <summary>
        /// Skills of this unit; a plain entity has none.
        /// </summary>
        public virtual List<Skill> GetSkills()
        {
            return new List<Skill>();
        }

        /// <summary>
        /// A new instance of the same definition with a new EID, its own copies of the status
        /// attributes, graphics and interaction, and the generation state (quality, elite, rewards,
        /// passives, position, team). Lasting effects are not carried over. The reward itself is
        /// only kept with withReward.
        /// </summary>
        public virtual TranspositionEntity Clone(bool withReward)
        {
            TranspositionEntity clone = new TranspositionEntity(data, iconsSo, StatusComponent.Clone());
            CopyStateTo(clone, withReward);
            return clone;
        }

        protected void CopyStateTo(TranspositionEntity clone, bool withReward)
        {
            if (nameOverride != null)
                clone.OverrideName(nameOverride);
            clone.Tags = Tags;
            clone.Team = Team;
            clone.Position = Position;
            clone.IsObjective = IsObjective;
            clone.Awareness = Awareness;
            clone.Quality = Quality;
            clone.IsElite = IsElite;
            clone.IsElitePerTier = new Dictionary<Tier, bool>(IsElitePerTier);
            clone.AwarenessValue = AwarenessValue;
            clone.XpValue = XpValue;
            clone.PassiveEffects = PassiveEffects == null ? null : new List<string>(PassiveEffects);
            clone.RewardData = RewardData == null ? null : new List<EntityRewardData>(RewardData);
            clone.GuaranteedReward = GuaranteedReward;
            clone.OnDeathSkillDataSerializableEffectOverride = OnDeathSkillDataSerializableEffectOverride;
            clone.GraphicsComponent = GraphicsComponent.Clone();
            clone.SetNewInteraction(Interaction == null ? new EntityInteractionComponent() : Interaction.Clone());
            if (withReward)
                clone.Reward = Reward;
        }

        /// <summary>
        /// An entity of the default definition, for the tooltips' generic constraint.
        /// </summary>
        public TranspositionEntity() : this(new TranspositionEntityData(), null)
        {
        }

        /// <summary>
        /// Attributes start at the definition's max values.
        /// </summary>
        public TranspositionEntity(TranspositionEntityData entityData, IconsScriptableObject iconsSo)
            : this(entityData, iconsSo, null)
        {
        }

        /// <summary>
        /// With statusComponent null, one is built with attributes at the definition's max values;
        /// otherwise the given one (a clone's, or the player's saved attributes) becomes this
        /// entity's.
        /// </summary>
        protected TranspositionEntity(TranspositionEntityData entityData, IconsScriptableObject iconsSo, EntityStatusComponent statusComponent)
        {
            this.data = entityData;
            this.iconsSo = iconsSo;

            EID = new EntityID();
            Id = entityData.Id;
            SharedId = entityData.sharedId;
            Name = entityData.name;
            Description = entityData.description;
            Tips = entityData.tips;
            Tier = entityData.tier;
            SignatureSubBiomes = entityData.signatureSubBiomes;
            Faction = entityData.faction;
            Tags = entityData.tags;
            CanSpeak = entityData.canSpeak;

            Position = Position2D.invalid;
            Quality = Quality.NORMAL;
            IsElitePerTier = entityData.isElitePerTier == null ? new Dictionary<Tier, bool>() : new Dictionary<Tier, bool>(entityData.isElitePerTier);
            IsElite = IsElitePerTier.TryGetValue(Tier, out bool elite) && elite;
            AwarenessValue = entityData.awarenessValue;
            XpValue = entityData.xpValue;
            DifficultyValue = entityData.difficultyValue;
            PassiveEffects = entityData.passiveEffects == null ? new List<string>() : new List<string>(entityData.passiveEffects);
            RewardData = entityData.rewardData == null ? new List<EntityRewardData>() : new List<EntityRewardData>(entityData.rewardData);
            GuaranteedReward = entityData.guaranteedReward;
            MinRewardCount = entityData.minRewardCount;

            OnDeathSkillId = entityData.onDeathSkillId;
            DontCastOnDeathPostVictory = entityData.dontCastOnDeathPostvictory;
            HideOnDeathFeedback = entityData.hideOnDeathFeedback;

            if (statusComponent == null)
            {
                Dictionary<string, Attribute> attributes = new Dictionary<string, Attribute>();
                if (entityData.maxAttributes != null)
                {
                    foreach (KeyValuePair<string, object> maxAttribute in entityData.maxAttributes)
                    {
                        attributes.Add(maxAttribute.Key, new Attribute(Convert.ToInt64(maxAttribute.Value)));
                    }
                }
                statusComponent = new EntityStatusComponent(attributes);
            }
            StatusComponent = statusComponent;
            StatusComponent.SetEntity(this);

            EntityGraphicsComponentData graphicsData = entityData.graphicsComponent ?? new EntityGraphicsComponentData();
            // Without the icons asset there is no portrait to look up.
            GraphicsComponent = iconsSo != null
                ? new EntityGraphicsComponent(graphicsData, iconsSo)
                : new EntityGraphicsComponent(graphicsData.spriteHeight, graphicsData.widgetXOffset, graphicsData.lineRendererYOffset,
                    graphicsData.assetId, graphicsData.portraitId, graphicsData.skinId, null, graphicsData.onDeathParticles,
                    graphicsData.baseAnimationTimescale, graphicsData.spawnVfxOverride, graphicsData.teleportInVfxOverride,
                    graphicsData.teleportOutVfxOverride, graphicsData.deathSfxId, graphicsData.turnStartSfxId, graphicsData.bossAmbientSfxId,
                    graphicsData.bossMusicOverrideId, graphicsData.playIntroSfxBeforeAnimation, graphicsData.outOfFocusMarkId);
            SetNewInteraction(new EntityInteractionComponent());
        }
    }
}
