/*
 * Resolves one interaction with an entity and plays out all its results. A mimicked entity is
 * simply killed, and out of combat the input lock holds until its encounter starts. Any other
 * interaction is triggered, then runs its effects, rewards, optional skill, kill-on-interact,
 * menus and memory or chest handling, and may swap in a transformed interaction. When the room
 * holds its own copy of the entity, that copy is kept in step. Results go out as tagged
 * notifications to attached observers and as single-observer callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Tiles;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Mat.Reactables;
using Mitevel.Coroutines;
using Mitevel.CustomAttributes;
using Mitevel.Transposition;
using Assets._Project.Scripts.MonoBehaviours.Managers;
using static Mitevel.Transposition.TranspositionEntity;
using Action = System.Action;

public class InteractionInterpreter : ISubject, ICallbackSubject
{
    EffectInterpreter _effectInterpreter;
    DeathManager _deathManager;
    ActionBuilder _actionBuilder;
    ActionInterpreter _actionInterpreter;
    PatientStabilityManager _patientStabilityManager;
    GameState _gameState;
    GameDataDatabase _gameDataDb;
    UnlockConditionManager _unlockConditionManager;
    MapManager _mapManager;
    UIManager _uiManager;
    TurnBasedEncounterManager _tbeManager;
    EntitySpawner _entitySpawner;
    GridFunctions _gridFunctions;

    /// <summary>
    /// Holds the id returned by SetLockLevel for the mimic input lock; -1 marks that no lock is
    /// held, so the lock is released at most once.
    /// </summary>
    private int _mimicInputLock = 1;

    public InteractionInterpreter(EffectInterpreter effectInterpreter, ActionBuilder actionBuilder, ActionInterpreter actionInterpreter, MapManager mapManager, UIManager uiManager, DeathManager deathManager, PatientStabilityManager patientStabilityManager, GameState gameState, UnlockConditionManager unlockConditionManager, GameDataDatabase gameDataDb, TurnBasedEncounterManager tbeManager, EntitySpawner entitySpawner, GridFunctions gridFunctions)
    {
        _effectInterpreter = effectInterpreter;
        _actionBuilder = actionBuilder;
        _actionInterpreter = actionInterpreter;
        _mapManager = mapManager;
        _uiManager = uiManager;
        _deathManager = deathManager;
        _patientStabilityManager = patientStabilityManager;
        _gameState = gameState;
        _unlockConditionManager = unlockConditionManager;
        _gameDataDb = gameDataDb;
        _tbeManager = tbeManager;
        _entitySpawner = entitySpawner;
        _gridFunctions = gridFunctions;
    }

    /// <summary>
    /// Keeps the action's caster, which later controls player invisibility removal and is passed to
    /// each effect.
    /// </summary>
    public void InterpretInteraction(InteractionAction interactionAction, Action callback = null)
    {
        EntityInteractionComponent newInteraction = interactionAction.Interaction;
        InterpretInteractionInternal(newInteraction, interactionAction.Caster, callback);
    }

    /// <summary>
    /// With no caster, the player-invisibility step is skipped and effects get a null caster.
    /// </summary>
    public void InterpretInteraction(EntityInteractionComponent interaction, Action callback = null)
    {
        InterpretInteractionInternal(interaction, null, callback);
    }

    private void InterpretInteractionInternal(EntityInteractionComponent interaction, TranspositionEntity caster, Action callback)
    {
        // No interaction / already used
        if (!interaction.HasInteraction || interaction.HasReachedTriggerLimit)
        {
            return;
        }
        
        // A mimicked entity is resolved by killing it instead of running the interaction; the
        // callback fires right away because nothing else is queued.
        if (!string.IsNullOrEmpty(interaction.ReferenceEntity.StatusComponent.MimickedEntity))
        {
            // The lock is only taken out of combat; LockInputsDuringMimicSpawn releases it once
            // combat has begun.
            if (_tbeManager.IsOutOfCombat)
            {
                _mimicInputLock = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
                CoroutineManager.Instance.CallCoroutine(LockInputsDuringMimicSpawn());
            }

            _deathManager.KillEntity(interaction.ReferenceEntity, false, 1f, false);
            callback?.Invoke();
            return;
        }

        // Triggering first means the trigger-limit checks below see the count that includes this
        // use.
        interaction.TriggerInteraction();

        if (caster != null && caster.EID == PlayerEntityAccessor.Instance.GetPlayerEid())
        {
            caster.StatusComponent.TryRemoveInvisible();
        }

        if (interaction.ReferenceEntity.Tags.HasFlag(EntityTags.memory))
        {
            TranspositionPatientState.Instance.SetAttentionLevel(PatientAttention.Aware, false, false);
        }

        // The interaction may belong to a copy of the entity, so the room's own entity with the
        // same EID is looked up to keep both in step.
        TranspositionEntity normalEntity = _mapManager.GetCurrentRoom().GetEntities().Find(x => x.EID == interaction.ReferenceEntity.EID);

        // The room entity's interaction is triggered too only when it is a separate object;
        // triggering the same object twice would count one use as two.
        if (normalEntity != null && !ReferenceEquals(normalEntity.Interaction, interaction))
        {
            normalEntity.Interaction.TriggerInteraction();
        }

        // Effects
        if (interaction.Effects?.Count > 0)
        {
            foreach (Effect effect in interaction.Effects)
            {
                _effectInterpreter.InterpretEffect(effect, interaction.ReferenceEntity, caster, false, false, null, null);
            }
        }

        // Reward
        if (interaction.Reward != null)
        {
            // Items
            if (interaction.Reward.items != null && interaction.Reward.items.Count > 0)
            {
                for (int i = 0; i < interaction.Reward.items.Count; i++)
                {
                    _uiManager.transpositionInventoryUi.AddItem(interaction.Reward.items[i]);
                }
            }

            // XP
            if (interaction.Reward.experience != 0)
            {
                _gameState.transpositionData?.AddEntityXp(interaction.ReferenceEntity.Id, interaction.Reward.experience);
            }
        }

        // Skill
        if (interaction.Skill != null)
        {
            // The skill is cast by the interacted entity onto its own position, and its dead state
            // is passed along.
            SkillAction action = (SkillAction)_actionBuilder.ReturnAction(interaction.ReferenceEntity, (int)ActionType.SKILL, interaction.ReferenceEntity.Position, interaction.ReferenceEntity.Position, interaction.Skill, interaction.ReferenceEntity.IsDead, false);
            // The callback is handed to the skill action, so the end of this method does not call
            // it again when a skill exists.
            _actionInterpreter.ExecuteAction(action, 0, callback, false);
        }

        // Fires only on the use that reaches the trigger limit, so observers hear about a finished
        // interaction once.
        if (interaction.HasReachedTriggerLimit)
        {
            Notify("Interacted with entity", interaction);
        }

        // Should the interacted entity die on interaction end?
        if (interaction.KillOnInteract && !interaction.ReferenceEntity.IsDead)
        {
            // If the interaction has a skill with a SELF effect, let the skill kill instead
            if (interaction.Skill == null || interaction.Skill.Effects.Find(x => x.TargetType.HasFlag(EffectTargetType.SELF)) == null)
            {
                _deathManager.KillEntity(interaction.ReferenceEntity, false, 1, false);
            }
        }

        // MERCHANT opens the shop menu; REWARD asks the callback observer to release the
        // out-of-focus mark, which does nothing when no observer is attached.
        if (interaction.Type == InteractionType.MERCHANT)
        {
            _uiManager.merchantMenu.Display();
        }
        else if (interaction.Type == InteractionType.REWARD)
        {
            CallbackNotify(AudioVisualEventOrchestrator.RELEASE_OUT_OF_FOCUS_MARK, interaction.ReferenceEntity, null);
        }

        if (interaction.ReferenceEntity.Tags.HasFlag(EntityTags.memory))
        {
            // Memory entities report to observers and lower instability by exactly one per
            // interaction.
            Notify("Preserved memory", null);
            // Specifically lower instability
            _patientStabilityManager.LowerInstabilityBy(1);
        }
        else if (interaction.ReferenceEntity.Tags.HasFlag(EntityTags.chest) && interaction.HasReachedTriggerLimit)
        {
            // A chest opens in the unlock widget only once its trigger limit is reached, not on
            // earlier uses.
            _unlockConditionManager.Widget.OpenEntity(interaction.ReferenceEntity);
        }

        if (!string.IsNullOrEmpty(interaction.TransformedEntityName))
        {
            interaction.ReferenceEntity.OverrideName(interaction.TransformedEntityName, false);
        }

        // If any transformations, make sure to update the relevant tile's interaction
        if (interaction.TransformedInteraction != null)
        {
            EntityInteractionComponent changedInteraction = interaction.TransformedInteraction;
            // The room entity gets a clone while the reference entity gets the original, so the
            // two never share one component; both start again from zero triggers.
            EntityInteractionComponent dupe = changedInteraction.Clone();

            // Update the normal entity's interaction
            if (normalEntity != null)
            {
                dupe.SetEntity(normalEntity);
                normalEntity.SetNewInteraction(dupe);
                normalEntity.Interaction.SetCurrentTriggers(0);
            }
            
            // Update the reference entity as well (in the case that this is applying on a copy of the entity with custom rules)
            changedInteraction.SetEntity(interaction.ReferenceEntity);
            interaction.ReferenceEntity.SetNewInteraction(changedInteraction);
            interaction.ReferenceEntity.Interaction.SetCurrentTriggers(0);
        }

        if (interaction.Skill == null)
        {
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Releases the mimic input lock: it waits one second, then until no entity is spawning and
    /// combat has begun, then another tenth of a second.
    /// </summary>
    private IEnumerator LockInputsDuringMimicSpawn()
    {
        yield return new WaitForSeconds(1);
        yield return new WaitUntil(() => !_entitySpawner.IsSpawningEntity && !_tbeManager.IsOutOfCombat);
        yield return new WaitForSeconds(0.1f);
        // A value below zero means the lock was already released, so the release is skipped.
        if (_mimicInputLock >= 0)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_mimicInputLock);
            _mimicInputLock = -1;
        }
    }


    // Notification observer pattern
    // -------------------------

    List<IObserver> observers;

    /// <summary>
    /// The observer list is created on the first Attach, so it exists only after some observer has
    /// attached.
    /// </summary>
    public void Attach(IObserver observer)
    {
        if (observers == null)
        {
            observers = new List<IObserver>();
        }
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    /// <summary>
    /// Sends the tag and object to each attached observer in attach order.
    /// </summary>
    public void Notify(string tag, object obj)
    {
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }

    // Callback observer pattern
    // -------------------------

    ICallbackObserver callbackObserver;

    /// <summary>
    /// Holds a single callback observer; attaching a new one replaces the old one.
    /// </summary>
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    /// <summary>
    /// Clears the observer whatever argument is passed.
    /// </summary>
    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }
}
