/*
 * Holds one synapse definition as game data: common fields plus three groups of fields, for FORM,
 * EFFECT and EFFICIENCY synapses. The Synapse constructor that takes a SynapseData reads only the
 * group matching type. A definition is filled by the JSON constructor, by the default constructor
 * for a new definition, or by Clone, which gives the copy its own affix-name list.
 */
using System.Collections.Generic;
using Mitevel.Transposition;
using Newtonsoft.Json;
using CharmGirl;

public class SynapseData : IGameData, IItemizable
{
    public string Id
    {
        get; set;
    }
    /// <summary>
    /// Selects the field group Synapse reads and, through Synapse.Type, the ladder used for cost
    /// grading.
    /// </summary>
    public SynapseType type;
    public Tier Tier
    {
        get; set;
    }
    public string tierFusionResultSynapse;
    /// <summary>
    /// Synapse's constructor from this data does not read Quality; it always starts the instance at
    /// NORMAL.
    /// </summary>
    public Quality Quality
    {
        get; set;
    }
    public Quality maximumQuality;
    public float Rarity
    {
        get; set;
    }
    /// <summary>
    /// Becomes Synapse.Cost, the value GradeFromMultiplier grades.
    /// </summary>
    public float costFactor;
    public bool onlyDropsInItsOwnTier;
    public bool canDrop;
    public ItemAffix.SynapseTags synapseTags;
    public ItemAffix.SkillIconTags skillIconTags;
    public string IconId
    {
        get; set;
    }

    //Form synapse data
    public int effectSlotNumber;
    /// <summary>
    /// A null or empty aoeId makes a FORM Synapse log a warning and keep a null AoE.
    /// </summary>
    public string aoeId;
    public int range;
    public bool doesRequireUnobstructed;
    public bool doesFollowAoeOrientation;
    public AoeTargetingType formSynapseType;

    public string summonedEntityId;
    public int summonedEntityBaseDuration;

    //General
    public int minimumAwarenessCost;
    /// <summary>
    /// For unique synapses, Synapse replaces this with the unique data's minCooldown.
    /// </summary>
    public int minimumCooldownIfNoAwareness;

    //Effect 
    public string effectId;
    /// <summary>
    /// Copied into Synapse.CompatibleTargetTypes, which OverrideSkillTargetType can later replace
    /// on the instance.
    /// </summary>
    public SkillTargetType compatibleTargetTypes;
    /// <summary>
    /// Copied into Synapse.EffectSynapseTargetType; a unique's positive target type or a saved
    /// override can replace it on the instance.
    /// </summary>
    public EffectTargetType effectTargetType;
    public int effectNamePriority;
    /// <summary>
    /// Each Synapse built from this definition holds this same list by reference, not a copy.
    /// </summary>
    public List<string> awarenessBoostAffixes;
    public string effectPowerBoostAffix;

    //Efficiency
    public int instantCost;
    public int cooldown;
    public int maxHpCost;
    public int instabilityCost;
    public float effectPowerMultiplier;
    public int Value { get; set; }
    public string nameGeneration;
    public bool isUsed;

    /// <summary>
    /// Json.NET matches these parameters to keys by name. A string or list key missing from the
    /// data leaves that field null here, unlike the default constructor.
    /// </summary>
    [JsonConstructor]
    public SynapseData(string Id,
        SynapseType type,
        Tier Tier,
        string tierFusionResultSynapse,
        Quality Quality,
        float Rarity,
        Quality maximumQuality,
        float costFactor,
        bool onlyDropsInItsOwnTier,
        bool canDrop,
        ItemAffix.SynapseTags synapseTags,
        ItemAffix.SkillIconTags skillIconTags,
        string IconId,

        int effectSlotNumber,
        string aoeId,
        int range,
        bool doesRequireUnobstructed,
        bool doesFollowAoeOrientation,
        AoeTargetingType formSynapseType,
        string summonedEntityId,
        int summonedEntityBaseDuration,

        int minimumAwarenessCost,
        int minimumCooldownIfNoAwareness,

        string effectId,
        SkillTargetType compatibleTargetTypes,
        EffectTargetType effectTargetType,

        int instantCost,
        int cooldown,
        int maxHpCost,
        int instabilityCost,
        float effectPowerMultiplier,
    int Value,
        string nameGeneration,
        bool isUsed,
        int effectNamePriority,
        List<string> awarenessBoostAffixes,
        string effectPowerBoostAffix)
    {
        this.Id = Id;
        this.type = type;
        this.Tier = Tier;
        this.Quality = Quality;
        this.Rarity = Rarity;
        this.Value = Value;
        this.tierFusionResultSynapse = tierFusionResultSynapse;
        this.maximumQuality = maximumQuality;
        this.costFactor = costFactor;
        this.onlyDropsInItsOwnTier = onlyDropsInItsOwnTier;
        this.canDrop = canDrop;
        this.synapseTags = synapseTags;
        this.skillIconTags = skillIconTags;

        this.IconId = IconId;
        this.effectSlotNumber = effectSlotNumber;
        this.aoeId = aoeId;
        this.range = range;
        this.doesRequireUnobstructed = doesRequireUnobstructed;
        this.doesFollowAoeOrientation = doesFollowAoeOrientation;
        this.formSynapseType = formSynapseType;
        this.summonedEntityId = summonedEntityId;
        this.summonedEntityBaseDuration = summonedEntityBaseDuration;
        this.minimumAwarenessCost = minimumAwarenessCost;
        this.minimumCooldownIfNoAwareness = minimumCooldownIfNoAwareness;
        this.effectId = effectId;
        this.compatibleTargetTypes = compatibleTargetTypes;
        this.effectTargetType = effectTargetType;
        this.instantCost = instantCost;
        this.cooldown = cooldown;
        this.maxHpCost = maxHpCost;
        this.instabilityCost = instabilityCost;
        this.effectPowerMultiplier = effectPowerMultiplier;
        this.nameGeneration = nameGeneration;
        this.isUsed = isUsed;
        this.effectNamePriority = effectNamePriority;
        this.awarenessBoostAffixes = awarenessBoostAffixes;
        this.effectPowerBoostAffix = effectPowerBoostAffix;
    }

    /// <summary>
    /// Defaults for a new definition. Unlike the JSON constructor, every string and the affix list
    /// are non-null here.
    /// </summary>
    public SynapseData()
    {
        this.Id = "";
        // A default definition is a FORM synapse with an empty aoeId, so building a Synapse from
        // it logs the missing-aoe warning and leaves AoE null.
        this.type = SynapseType.FORM;
        this.Tier = Tier.T0;
        this.Quality = Quality.NORMAL;
        this.Rarity = 0;
        this.tierFusionResultSynapse = "";
        this.maximumQuality = Quality.LEGENDARY;
        this.costFactor = 0;
        this.onlyDropsInItsOwnTier = false;
        this.canDrop = true;
        this.synapseTags = ItemAffix.SynapseTags.InstantDamage;
        this.skillIconTags = ItemAffix.SkillIconTags.Damage;



        this.IconId = "";
        this.effectSlotNumber = 0;
        this.aoeId = "";
        this.range = 0;
        this.doesRequireUnobstructed = false;
        this.doesFollowAoeOrientation = false;
        this.formSynapseType = AoeTargetingType.inner;
        this.summonedEntityId = "";
        this.summonedEntityBaseDuration = 0;
        this.minimumAwarenessCost = 0;
        this.minimumCooldownIfNoAwareness = 0;
        this.effectId = "";
        this.compatibleTargetTypes = SkillTargetType.ANY;
        this.effectTargetType = EffectTargetType.FOE;
        this.instantCost = 0;
        this.cooldown = 0;
        this.maxHpCost = 0;
        this.instabilityCost = 0;
        // effectPowerMultiplier starts at 1, while every other number starts at 0.
        this.effectPowerMultiplier = 1;
        this.Value = 0;
        this.nameGeneration = "";
        this.isUsed = false;
        this.effectNamePriority = 0;
        this.awarenessBoostAffixes = new List<string>();
        this.effectPowerBoostAffix = "";
    }

    /// <summary>
    /// Starts from the default constructor and then overwrites each field. Strings are shared with
    /// the source because string.Clone returns the same instance, but the affix-name list is
    /// rebuilt.
    /// </summary>
    public IGameData Clone()
    {
        SynapseData newData = new SynapseData();
        newData.Id = this.Id;
        newData.type = this.type;
        newData.Tier = this.Tier;
        newData.Rarity = this.Rarity;
        newData.Quality = this.Quality;
        newData.Value = this.Value;
        newData.tierFusionResultSynapse = this.tierFusionResultSynapse;
        newData.maximumQuality = this.maximumQuality;
        newData.costFactor = this.costFactor;
        newData.onlyDropsInItsOwnTier = this.onlyDropsInItsOwnTier;
        newData.canDrop = this.canDrop;
        // IconId, aoeId or effectId may be null, as can happen with data that came through
        // the JSON constructor; a null value is carried over.
        newData.IconId = (string)this.IconId?.Clone();
        newData.effectSlotNumber = this.effectSlotNumber;
        newData.aoeId = (string)this.aoeId?.Clone();
        newData.range = this.range;
        newData.doesRequireUnobstructed = this.doesRequireUnobstructed;
        newData.doesFollowAoeOrientation = this.doesFollowAoeOrientation;
        newData.formSynapseType = this.formSynapseType;
        // summonedEntityId is copied by plain assignment, which carries a null value over as well.
        newData.summonedEntityId = this.summonedEntityId;
        newData.summonedEntityBaseDuration = this.summonedEntityBaseDuration;
        newData.minimumAwarenessCost = this.minimumAwarenessCost;
        newData.minimumCooldownIfNoAwareness = this.minimumCooldownIfNoAwareness;
        newData.effectId = (string)this.effectId?.Clone();
        newData.compatibleTargetTypes = this.compatibleTargetTypes;
        newData.effectTargetType = this.effectTargetType;
        newData.instantCost = this.instantCost;
        newData.cooldown = this.cooldown;
        newData.maxHpCost = this.maxHpCost;
        newData.instabilityCost = this.instabilityCost;
        newData.effectPowerMultiplier = this.effectPowerMultiplier;
        newData.nameGeneration = this.nameGeneration;
        newData.isUsed = this.isUsed;
        newData.synapseTags = this.synapseTags;
        newData.skillIconTags = this.skillIconTags;
        newData.effectNamePriority = this.effectNamePriority;

        // A null source list becomes an empty list in the copy, so a clone never has a null
        // awarenessBoostAffixes.
        newData.awarenessBoostAffixes = new List<string>();
        if (this.awarenessBoostAffixes != null)
        {
            foreach (string affix in this.awarenessBoostAffixes)
            {
                newData.awarenessBoostAffixes.Add(affix);
            }
        }

        newData.effectPowerBoostAffix = this.effectPowerBoostAffix;
        return newData;

    }

}
