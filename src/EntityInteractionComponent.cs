/*
 * The runtime form of an entity interaction: when it can fire, its cost, cooldown and trigger
 * limit, and what it yields, whether effects, a skill, a dialogue id, a reward or a transformed
 * interaction. It is built from EntityInteractionData by resolving effect and skill ids through
 * the game database, from explicit values, or as an empty instance through the parameterless
 * constructor. That empty constructor is the only path that leaves HasInteraction false.
 * TriggerInteraction counts uses against TriggerLimit, and Clone copies the state, including that
 * count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Transposition;

public class EntityInteractionComponent
{
    public InteractionType Type { get; private set; }
    public string InteractionName { get; private set; }
    public bool HasInteraction { get; private set; }
    public InteractionTriggerConditions TriggerConditions { get; private set; }
    /// <summary>
    /// A limit of -1 means unlimited. With TriggerLimit 3, this turns true once CurrentTriggers
    /// reaches 3; with a limit of 0, it is true before any trigger.
    /// </summary>
    public bool HasReachedTriggerLimit => TriggerLimit != -1 && CurrentTriggers >= TriggerLimit;
    public bool InteractibleOutOfCombat { get; private set; }
    public bool InteractibleDuringCombat { get; private set; }
    public int InteractionInstantCost { get; private set; }
    public int InteractionCooldown { get; private set; }
    public int CurrentInteractionCooldown { get; private set; }
    public bool KillOnInteract { get; private set; }
    public int TriggerLimit { get; private set; }
    public int CurrentTriggers { get; private set; }
    public TranspositionEntity ReferenceEntity { get; private set; }
    public List<Effect> Effects { get; private set; }
    public Skill Skill { get; private set; }
    public string TranspositionDialogueId { get; private set; }
    public Reward Reward { get; private set; }
    public EntityInteractionComponent TransformedInteraction { get; private set; }
    public string TransformedEntityName { get; private set; }
    public bool TriggerInteractionBeforeAnimation { get; private set; }

    /// <summary>
    /// This only increments the counter and does not check HasReachedTriggerLimit, so callers must
    /// test the limit first if it is to hold.
    /// </summary>
    public void TriggerInteraction()
    {
        CurrentTriggers++;
    }

    /// <summary>
    /// Lets Clone carry the trigger count over, since the constructor resets CurrentTriggers to 0.
    /// </summary>
    public void SetCurrentTriggers(int number)
    {
        CurrentTriggers = number;
    }

    public void SetEntity(TranspositionEntity referenceEntity) => ReferenceEntity = referenceEntity;
    public void SetReward(Reward reward) => this.Reward = reward;

    /// <summary>
    /// Returns a fresh empty component when HasInteraction is false instead of copying fields.
    /// </summary>
    public EntityInteractionComponent Clone()
    {
        if (HasInteraction)
        {
            List<Effect> cloneEffects = new List<Effect>();
            if (Effects != null)
            {
                // Each effect is cloned, so the copy's effects can change without touching the
                // original's; Skill, TransformedInteraction and Reward are passed by reference and
                // shared.
                foreach (var effect in Effects)
                {
                    cloneEffects.Add(effect.Clone());
                }
            }

            // The constructor resets CurrentTriggers to 0, Reward to null and
            // CurrentInteractionCooldown to 0, so the trigger count and reward are restored just
            // below.
            var clone = new EntityInteractionComponent(
                InteractionName,
                TriggerConditions,
                InteractibleOutOfCombat,
                InteractibleDuringCombat,
                InteractionInstantCost,
                InteractionCooldown,
                KillOnInteract,
                cloneEffects,
                Skill,
                Type,
                TranspositionDialogueId,
                TransformedInteraction,
                TransformedEntityName,
                TriggerInteractionBeforeAnimation,
                TriggerLimit
                );
            
            clone.SetCurrentTriggers(CurrentTriggers);
            clone.SetReward(this.Reward);
            return clone;

            
        }
        else
        {
            return new EntityInteractionComponent();
        }
    }

    /// <summary>
    /// The optional trailing parameters default to no dialogue id, no transformed interaction,
    /// TriggerInteractionBeforeAnimation false, and a TriggerLimit of -1, meaning unlimited.
    /// </summary>
    public EntityInteractionComponent(
        string interactionName,
        InteractionTriggerConditions triggerConditions,
        bool interactibleOutOfCombat,
        bool interactibleDuringCombat,
        int interactionInstantCost,
        int interactionCooldown,
        bool killOnInteract,
        List<Effect> effects,
        Skill skill,
        InteractionType type,
        string transpositionDialogueId = "",
        EntityInteractionComponent transformedInteraction = null,
        string transformedEntityName = "",
        bool triggerInteractionBeforeAnimation = false,
        int triggerLimit = -1
        )
    {
        InteractionName = interactionName;
        TriggerConditions = triggerConditions;
        InteractibleOutOfCombat = interactibleOutOfCombat;
        InteractibleDuringCombat = interactibleDuringCombat;
        InteractionInstantCost = interactionInstantCost;
        InteractionCooldown = interactionCooldown;
        KillOnInteract = killOnInteract;
        CurrentInteractionCooldown = 0;
        Effects = effects;
        Skill = skill;
        Type = type;
        TriggerLimit = triggerLimit;
        CurrentTriggers = 0;
        HasInteraction = true;
        Reward = null;
        TranspositionDialogueId = transpositionDialogueId;
        TransformedInteraction = transformedInteraction;
        TransformedEntityName = transformedEntityName;
        TriggerInteractionBeforeAnimation = triggerInteractionBeforeAnimation;
    }

    /// <summary>
    /// Resolves each effect id and the skill id into instances through the database. Skill stays
    /// null when skillId is null or empty, and TransformedInteraction is always null on this path.
    /// </summary>
    public EntityInteractionComponent(
        EntityInteractionData interactionData,
        GameDataDatabase database
        )
    {
        this.InteractionName = interactionData.interactionName;
        this.HasInteraction = true;

        this.TriggerConditions = interactionData.triggerConditions;
        this.InteractibleOutOfCombat = interactionData.interactibleOutOfCombat;
        this.InteractibleDuringCombat = interactionData.interactibleDuringCombat;
        this.InteractionInstantCost = interactionData.interactionInstantCost;
        this.InteractionCooldown = interactionData.interactionCooldown;
        this.CurrentInteractionCooldown = 0;
        this.KillOnInteract = interactionData.killOnInteract;
        this.Effects = new List<Effect>();
        // interactionData.effects must not be null, because its Count is read.
        for (int i = 0; i < interactionData.effects.Count; i++)
        {
            this.Effects.Add(database.GetEffectInstance(interactionData.effects[i]));
        }

        if (!string.IsNullOrEmpty(interactionData.skillId))
        {
            this.Skill = database.GetSkillInstance(interactionData.skillId);
        }

        this.TranspositionDialogueId = interactionData.transpositionDialogueId;
        this.Reward = null;
        this.Type = interactionData.type;
        this.TriggerLimit = interactionData.triggerLimit;
        this.CurrentTriggers = 0;
        this.TransformedInteraction = null;
        this.TriggerInteractionBeforeAnimation = interactionData.triggerInteractionBeforeAnimation; 
    }

    /// <summary>
    /// The placeholder Clone returns when there is no interaction. Effects is an empty list rather
    /// than null, and TriggerLimit stays 0, so HasReachedTriggerLimit is true.
    /// </summary>
    public EntityInteractionComponent()
    {
        Effects = new List<Effect>();
        HasInteraction = false;
        Reward = null;
    }
}
