/*
 * Holds the editable definition of a single entity. It covers identity and display text, tier and
 * sub-biome, stat values keyed by attribute label, graphics and AI sub-data, skills, passive and
 * on-death effects, faction, tags, per-tier elite flags and reward settings. Newtonsoft.Json
 * builds it through the attributed constructor, and the parameterless constructor supplies a
 * complete default template. Clone makes a copy whose collections are rebuilt and whose graphics,
 * AI and reward entries go through their own Clone methods.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mitevel.Transposition
{
    [System.Serializable]
    public class TranspositionEntityData : IGameData
    {
        public string Id { get; set; }

        public enum EntityType
        {
            Entity,
            Actor,
        }
        public string name;
        public string sharedId;
        public bool doesShowInPrototypeMenu;
        public EntityType entityType;
        public Tier tier;
        public SubBiome signatureSubBiomes;
        public string description;
        public string tips;

        public string dedicatedRoomId;

        public int awarenessValue;
        public int xpValue;

        /// <summary>
        /// Maps an attribute label to its value. Values are typed object, and the defaults below
        /// store boxed ints.
        /// </summary>
        public Dictionary<string, object> maxAttributes;

        public EntityGraphicsComponentData graphicsComponent;

        public List<string> skills;
        public EntityAIBehaviorData aiBehaviorData;

        public Faction faction;

        public List<string> passiveEffects;
        public string onDeathSkillId;
        public bool dontCastOnDeathPostvictory;
        public bool hideOnDeathFeedback;
        public int difficultyValue;

        public TranspositionEntity.EntityTags tags;

        /// <summary>
        /// One flag per tier; the parameterless constructor seeds T0 through T5 with false.
        /// </summary>
        public Dictionary<Tier, bool> isElitePerTier;

        /// <summary>
        /// Neither constructor assigns this, so it starts null until set; Clone treats a null here
        /// as an empty list.
        /// </summary>
        public List<EntityRewardData> rewardData;
        public bool guaranteedReward;
        public int minRewardCount;
        public bool canSpeak;




        #region Cloning/Constructors
        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing and matches parameters to JSON
        /// properties by name. Dictionaries, lists and nested graphics and AI objects are stored by
        /// reference exactly as passed.
        /// </summary>
        [JsonConstructor]
        public TranspositionEntityData(
            string Id,
            string name,
            string sharedId,
            bool doesShowInPrototypeMenu,
            EntityType entityType,
            Tier tier,
            SubBiome signatureSubBiomes,
            string description,
            string tips,
            string dedicatedRoomId,
            int awarenessValue,
            int xpValue,
            Dictionary<string, object> maxAttributes,
            EntityGraphicsComponentData graphicsComponent,
            List<string> skills,
            EntityAIBehaviorData aiBehaviorData,
            Faction faction,
            List<string> passiveEffects,
            string onDeathSkillId,
            bool dontCastOnDeathPostvictory,
            bool hideOnDeathFeedback,
            int difficultyValue,
            TranspositionEntity.EntityTags tags,
            Dictionary<Tier, bool> isElitePerTier,
            bool guaranteedReward,
            int minRewardCount,
            bool canSpeak
        )
        {
            this.Id = Id;
            this.name = name;
            this.sharedId = sharedId;
            this.doesShowInPrototypeMenu = doesShowInPrototypeMenu;
            this.entityType = entityType;
            this.tier = tier;
            this.signatureSubBiomes = signatureSubBiomes;
            this.Id = Id;
            this.description = description;
            this.tips = tips;
            this.dedicatedRoomId = dedicatedRoomId;
            this.awarenessValue = awarenessValue;
            this.xpValue = xpValue;
            this.maxAttributes = maxAttributes;
            this.graphicsComponent = graphicsComponent;
            this.skills = skills;
            this.aiBehaviorData = aiBehaviorData;
            this.faction = faction;
            this.passiveEffects = passiveEffects;
            this.onDeathSkillId = onDeathSkillId;
            this.dontCastOnDeathPostvictory = dontCastOnDeathPostvictory;
            this.hideOnDeathFeedback = hideOnDeathFeedback;
            this.difficultyValue = difficultyValue;
            this.tags = tags;
            this.isElitePerTier = isElitePerTier;
            this.guaranteedReward = guaranteedReward;
            this.minRewardCount = minRewardCount;
            this.canSpeak = canSpeak;
        }
        /// <summary>
        /// Produces a template entity with empty strings, empty lists, fresh graphics and AI
        /// objects, a standard attribute table and every elite flag off. canSpeak is the only plain
        /// bool field set to true.
        /// </summary>
        public TranspositionEntityData()
        {
            Id = "";
            name = "";
            this.sharedId = "";

            this.doesShowInPrototypeMenu = false;
            this.entityType = EntityType.Entity;
            this.tier = Tier.T0;
            signatureSubBiomes = 0;
            this.description = "";
            this.tips = "";
            this.dedicatedRoomId = "";
            this.awarenessValue = 0;
            this.xpValue = 0;

            // Clone swaps this table for an empty one and copies only the source's keys, so a
            // clone holds exactly the source's attributes, not these defaults.
            this.maxAttributes = new Dictionary<string, object>()
            {
                {"Hp", 0},
                {"Initiative", 0},
                {"Move speed", 1},
                {"Available instants", 8},
                {"Damage multiplier", 100},
                {"Pain dmg mult", 100},
                {"Fear dmg mult", 100},
                {"Grief dmg mult", 100},
                {"DoT multiplier", 100},
                {"Damage reduction", 100},
                {"Ranged dmg reduction", 100},
                {"Affliction res", 100},
                {"Pain res", 100},
                {"Fear res", 100},
                {"Grief res", 100},
                {"Pure res", 100},
                {"Healing multiplier", 100},
                {"Shielding multiplier", 100},
                {"Buff efficiency", 100},
                {"Debuff efficiency", 100},
                {"Shield", 0}
            };

            this.graphicsComponent = new EntityGraphicsComponentData();
            this.skills = new List<string>();

            this.aiBehaviorData = new EntityAIBehaviorData();

            this.faction = Faction.other;

            this.passiveEffects = new List<string>();
            this.onDeathSkillId = "";
            this.dontCastOnDeathPostvictory = false;
            this.hideOnDeathFeedback = false;
            this.difficultyValue = 0;
            // Casts zero to the tag type instead of naming a member.
            this.tags = (TranspositionEntity.EntityTags)0;

            this.isElitePerTier = new Dictionary<Tier, bool>()
            {
                {Tier.T0, false },
                {Tier.T1, false },
                {Tier.T2, false },
                {Tier.T3, false },
                {Tier.T4, false },
                {Tier.T5, false },
            };

            this.guaranteedReward = false;
            this.minRewardCount = 0;

            this.canSpeak = true;
        }

        /// <summary>
        /// The target-typed new() first runs the parameterless constructor, then the initializer
        /// overwrites every field. It swaps the default tables and lists for empty ones, which the
        /// loops below fill from this instance. maxAttributes, skills, graphicsComponent and
        /// aiBehaviorData are used without null checks, so each must be non-null or this throws
        /// NullReferenceException.
        /// </summary>
        public IGameData Clone()
        {
            TranspositionEntityData clone = new()
            {
                entityType = this.entityType,
                Id = this.Id,
                name = this.name,
                sharedId = this.sharedId,
                tier = this.tier,
                signatureSubBiomes = this.signatureSubBiomes,
                doesShowInPrototypeMenu = this.doesShowInPrototypeMenu,
                description = this.description,
                tips = this.tips,
                dedicatedRoomId = this.dedicatedRoomId,
                awarenessValue = this.awarenessValue,
                xpValue = this.xpValue,
                maxAttributes = new Dictionary<string, object>(),
                graphicsComponent = this.graphicsComponent.Clone(),
                skills = new List<string>(),
                aiBehaviorData = this.aiBehaviorData.Clone(),
                faction = this.faction,
                passiveEffects = new List<string>(),
                onDeathSkillId = this.onDeathSkillId,
                dontCastOnDeathPostvictory = this.dontCastOnDeathPostvictory,
                hideOnDeathFeedback = this.hideOnDeathFeedback,
                difficultyValue = this.difficultyValue,
                tags = this.tags,
                isElitePerTier = new Dictionary<Tier, bool>(),

                rewardData = new List<EntityRewardData>(),
                guaranteedReward = this.guaranteedReward,
                minRewardCount = this.minRewardCount,
                canSpeak = this.canSpeak
            };

            // Keys are re-added, and string.Clone returns the same string. Values are copied as
            // object references, so a mutable object stored as a value would be shared by source
            // and clone.
            foreach (string key in this.maxAttributes.Keys)
                clone.maxAttributes.Add((string)key.Clone(), this.maxAttributes[key]);

            // Indexes skills directly, so a null entry in the list throws when Clone is called on
            // it.
            for (int i = 0; i < this.skills.Count; i++)
                clone.skills.Add((string)this.skills[i].Clone());
            
            // The remaining collections are null-checked, and a null source yields an empty
            // collection in the clone. For example, a source whose rewardData was never assigned
            // gives a clone whose rewardData.Count is 0.
            if(this.passiveEffects != null)
            foreach (string pEffId in this.passiveEffects)
            {
                clone.passiveEffects.Add((string)pEffId.Clone());
            }
            
            if(this.isElitePerTier != null)
            foreach (Tier tier in this.isElitePerTier.Keys)
            {
                // Tier keys and bool values are value types, so this copies each pair outright.
                clone.isElitePerTier.Add(tier, this.isElitePerTier[tier]);
            }
            
            if(this.rewardData != null)
            foreach (EntityRewardData rd in this.rewardData)
            {
                // Each reward entry goes through its own Clone rather than being added by
                // reference.
                clone.rewardData.Add(rd.Clone());
            }

            return clone;
        }

        #endregion
    }
}
