/*
 * A serializable authoring record for an interaction, identified by Id as IGameData. Besides the
 * fields the runtime EntityInteractionComponent reads, it carries roll data (tier, canRoll,
 * rarityWeight), item and biome filters, and a per-biome entity id map. effects and skillId hold
 * ids that the component resolves through the game database. Clone produces a copy with new
 * effect-list and dictionary containers.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.Playables;
using Mitevel.Transposition;

[Serializable]
public class EntityInteractionData : IGameData
{
    public string Id { get; set; }
    public string interactionName;
    public bool hasInteraction;
    public InteractionTriggerConditions triggerConditions;
    public bool interactibleOutOfCombat;
    public bool interactibleDuringCombat;
    public int interactionInstantCost;
    public int interactionCooldown;
    public int triggerLimit;
    public bool killOnInteract;
    public List<string> effects;
    public string reward;
    public string skillId;
    public string transpositionDialogueId;

    public Tier tier;
    public bool canRoll;
    public float rarityWeight;

    public InteractionType type;
    public bool itemRewardOnly;
    public bool triggerInteractionBeforeAnimation;
    public GenericItem.eItemType itemTypes;
    public Biome compatibleBiomes;
    public Dictionary<Biome, string> associatedEntitiesPerBiome;


    /// <summary>
    /// Id and effects must be non-null, since both are dereferenced; a null
    /// associatedEntitiesPerBiome becomes an empty dictionary in the copy.
    /// </summary>
    public IGameData Clone()
    {
        var effectIds = new List<string>();
        foreach (var effectId in effects)
        {
            // string.Clone returns the same instance, so the new list holds the same strings. The
            // list itself is new, so adding or removing ids on the copy leaves the original's list
            // unchanged.
            effectIds.Add(effectId.Clone() as string);
        }

        var dict = new Dictionary<Biome, string>();
        if (associatedEntitiesPerBiome != null)
        {
            // Copies entries key by key into a new dictionary, so the two instances no longer
            // share one map.
            foreach (var key in associatedEntitiesPerBiome.Keys)
            {
                dict.Add(key, associatedEntitiesPerBiome[key]);
            }
        }
        
        // The arguments follow the constructor's order, which places triggerLimit before effects
        // and killOnInteract after itemRewardOnly, unlike the field order.
        return new EntityInteractionData(
            Id.Clone() as string,
            interactionName,
            hasInteraction,
            triggerConditions,
            interactibleOutOfCombat,
            interactibleDuringCombat,
            interactionInstantCost,
            interactionCooldown,
            triggerLimit,
            effectIds,
            reward,
            skillId,
            tier,
            canRoll,
            rarityWeight,
            type,
            itemRewardOnly,
            killOnInteract,
            transpositionDialogueId,
            triggerInteractionBeforeAnimation,
            itemTypes,
            compatibleBiomes,
            dict);
    }

    /// <summary>
    /// triggerLimit defaults to 0 here, while the component's explicit constructor defaults to -1,
    /// so a component built from this default reports HasReachedTriggerLimit before any trigger.
    /// canRoll and rarityWeight are not assigned and keep false and 0.
    /// </summary>
    public EntityInteractionData()
    {
        interactionName = "";
        hasInteraction = false;
        triggerConditions = InteractionTriggerConditions.interaction;
        interactibleOutOfCombat = true;
        interactibleDuringCombat = false;
        interactionInstantCost = 0;
        interactionCooldown = 0;
        triggerLimit = 0;
        effects = new List<string>();
        reward = "";
        skillId = "";
        tier = Tier.T0;
        type = InteractionType.EFFECT;
        itemRewardOnly = false;
        killOnInteract = false;
        transpositionDialogueId = "";
        triggerInteractionBeforeAnimation = false;
        itemTypes = 0;
        // The Biome values are combined with a bitwise OR, so the default marks both biomes as
        // compatible.
        compatibleBiomes = Biome.DesolateNightmares | Biome.TwistedDream;

        associatedEntitiesPerBiome = new Dictionary<Biome, string>();
    }

    /// <summary>
    /// Stores the list and dictionary references as given; only Clone makes new containers.
    /// </summary>
    public EntityInteractionData(
        string Id,
        string interactionName,
        bool hasInteraction,
        InteractionTriggerConditions triggerConditions,
        bool interactibleOutOfCombat,
        bool interactibleDuringCombat,
        int interactionInstantCost,
        int interactionCooldown,
        int triggerLimit,
        List<string> effects,
        string reward,
        string skillId,
        Tier tier,
        bool canRoll,
        float rarityWeight,
        InteractionType type,
        bool itemRewardOnly,
        bool killOnInteract,
        string transpositionDialogueId,
        bool triggerInteractionBeforeAnimation,
        GenericItem.eItemType itemTypes,
        Biome compatibleBiomes,
        Dictionary<Biome, string> associatedEntitiesPerBiome)
    {
        this.Id = Id;
        this.interactionName = interactionName;
        this.hasInteraction = hasInteraction;
        this.triggerConditions = triggerConditions;
        this.interactibleOutOfCombat = interactibleOutOfCombat;
        this.interactibleDuringCombat = interactibleDuringCombat;
        this.interactionInstantCost = interactionInstantCost;
        this.interactionCooldown = interactionCooldown;
        this.triggerLimit = triggerLimit;
        this.effects = effects;
        this.reward = reward;
        this.skillId = skillId;
        this.tier = tier;
        this.canRoll = canRoll;
        this.rarityWeight = rarityWeight;
        this.type = type;
        this.itemRewardOnly = itemRewardOnly;
        this.killOnInteract = killOnInteract;
        this.transpositionDialogueId = transpositionDialogueId;
        this.triggerInteractionBeforeAnimation = triggerInteractionBeforeAnimation;
        this.itemTypes = itemTypes;
        this.compatibleBiomes = compatibleBiomes;
        this.associatedEntitiesPerBiome = associatedEntitiesPerBiome;
    }
}
