using System.Collections;
using UnityEngine;
using Mitevel.TurnBasedEncounter;
using Mitevel.Transposition;
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Collections;
using Mitevel.Patterns;
using Action = Mitevel.Transposition.Action;

/// <summary>
/// Handles the logic for a computer-controlled actor's turn: the decision manager chooses its
/// actions one at a time and the action interpreter executes them, until it has nothing left to
/// do, then the turn goes to the next controller. A skill with a casting delay is announced and
/// kept pending; it goes off at the start of the actor's turn once the delay has run out.
/// </summary>
public class AIEntityController : EntityController, ICallbackSubject
{
    ICallbackObserver callbackObserver;

    AIDecisionManager aiDecisionManager;
    DeathManager deathManager;
    RoomReinforcementManager reinforcementManager;
    AVEOScriptableObject aveoSo;

    /// <summary>
    /// The delayed skill announced on an earlier turn, null when none is waiting.
    /// </summary>
    SkillAction pendingAction;

    /// <summary>
    /// The entity a retargeting delayed skill follows; the skill goes off where it stands then.
    /// </summary>
    TranspositionEntity pendingActionTarget;

    int pendingActionTurnsLeft;

    public override SkillAction PendingDelayedAction => pendingAction;

    public override void StartTurn() => CoroutineManager.Instance.CallCoroutine(StartTurnRoutine());

    IEnumerator StartTurnRoutine()
    {
        WLog.Log("AI entity " + entity.Id + "_" + entity.EID.Value + " start turn at time " + Time.time, WLog.LogLevel.verbose);

        isInTurn = true;
        TurnsSinceSpawn++;
        OppressTicksThisTurn = 0;
        ApSpentThisTurn = 0;
        entity.StatusComponent.InstantsSpentThisTurn = 0;
        remainingAp = (int)entity.GetAttribute("Available instants").CurrentValue;
        ApAtTurnStart = remainingAp;

        if (!tbeManager.IsOutOfCombat)
        {
            bool isFeedbackDone = false;
            CallbackNotify(AudioVisualEventOrchestrator.LASTING_EFFECT_FEEDBACK, entity, () => isFeedbackDone = true);
            // Holds the turn until the lasting-effect feedback reports it is finished.
            yield return new WaitUntil(() => isFeedbackDone || entity.IsDead);
        }

        // Durations tick first, so a disable that runs out now no longer skips the turn.
        DecreaseTurn(true);

        // An actor killed by its lasting effects stays in turn, for the death manager to hand the turn
        // on, unless it is an objective.
        if (entity.IsDead)
        {
            isInTurn = !entity.IsObjective;
            yield break;
        }

        if (entity.IsFullyDisabled())
        {
            bool isFeedbackDone = false;
            CallbackNotify(AudioVisualEventOrchestrator.STUNNED_END_TURN, entity, () => isFeedbackDone = true);
            yield return new WaitUntil(() => isFeedbackDone);
            EndTurn();
            yield break;
        }

        if (pendingAction != null)
        {
            pendingActionTurnsLeft--;

            // While the delay runs, the actor channels its skill and does nothing else.
            if (pendingActionTurnsLeft > 0)
            {
                EndTurn();
                yield break;
            }

            yield return CastPendingActionRoutine();
        }

        // Out of combat only the player acts, so an actor whose room just cleared stops here.
        while (!entity.IsDead && isInTurn && !tbeManager.IsOutOfCombat)
        {
            yield return new WaitForSeconds(entity.IsObjective ? aveoSo.bossPreActionChoiceDelay : aveoSo.aiPreActionChoiceDelay);
            yield return new WaitUntil(() => !deathManager.IsEntityDying);

            if (entity.IsDead || entity.IsFullyDisabled() || tbeManager.IsOutOfCombat)
            {
                break;
            }

            testedAction = aiDecisionManager.DetermineNextAIAction(entity, remainingAp);

            // Nothing left to do: no action, or one the actor can't afford or perform.
            if (testedAction == null || testedAction.Validity != ActionValidity.VALID)
            {
                break;
            }

            int apBeforeAction = remainingAp;
            Position2D positionBeforeAction = entity.Position;
            bool isActionDone = false;

            if (testedAction.GetType() == typeof(SkillAction) && ((SkillAction)testedAction).IsDelayed)
            {
                // Announcing a delayed skill is the last thing the actor does this turn.
                AnnounceDelayedAction((SkillAction)testedAction, () => isActionDone = true);
                yield return new WaitUntil(() => isActionDone || entity.IsDead);
                break;
            }

            // A move's AP are spent by the interpreter as it is executed; a skill is paid first.
            if (testedAction.GetType() != typeof(MovementAction))
            {
                UseAp(testedAction.APCost);
            }
            actionInterpreter.ExecuteAction(testedAction, testedAction.APCost, () => isActionDone = true);
            yield return new WaitUntil(() => isActionDone || entity.IsDead);

            // An action that cost nothing and moved nothing would be chosen again and again.
            if (remainingAp >= apBeforeAction && entity.Position == positionBeforeAction)
            {
                break;
            }
        }

        testedAction = null;

        // The death manager hands the turn on when the actor in turn dies, unless it is an
        // objective; it does so only while the actor is still in turn.
        if (entity.IsDead && !entity.IsObjective)
        {
            yield break;
        }

        EndTurn();
    }

    /// <summary>
    /// The skill's AP are paid now; the target it follows, if any, is marked as targeted until it
    /// goes off.
    /// </summary>
    void AnnounceDelayedAction(SkillAction action, System.Action callback)
    {
        UseAp(action.APCost);

        pendingAction = action;
        pendingActionTurnsLeft = action.CastingDelay;

        if (action.RetargetsOnCast && pendingActionTarget == null)
        {
            pendingActionTarget = action.DelayedSkillTargetEntity;
        }
        pendingActionTarget?.StatusComponent.SetAsTargeted(entity);

        actionInterpreter.ExecuteAction(action, action.APCost, callback, true);
    }

    /// <summary>
    /// The pending skill goes off from where the actor stands now, on what its area holds now; a
    /// retargeting one goes off where its target stands, and fizzles if the target is gone.
    /// </summary>
    IEnumerator CastPendingActionRoutine()
    {
        SkillAction actionToCast = pendingAction;
        TranspositionEntity target = pendingActionTarget;

        target?.StatusComponent.RemoveTargeted(entity);
        pendingAction = null;
        pendingActionTarget = null;

        if (actionToCast.RetargetsOnCast)
        {
            if (target == null || target.IsDead)
            {
                CallbackNotify(AudioVisualEventOrchestrator.HIDE_DELAYED_ACTION, entity, null);
                yield break;
            }

            actionToCast = (SkillAction)actionBuilder.ReturnAction(entity, remainingAp, entity.Position, target.Position, actionToCast.Skill,
                actionToCast.OnDeath, false, actionToCast.AutoCast);
        }

        actionToCast = actionBuilder.UpdateActionAffectedEntities(actionToCast);

        bool isActionDone = false;
        actionInterpreter.ExecuteAction(actionToCast, 0, () => isActionDone = true);
        yield return new WaitUntil(() => isActionDone || entity.IsDead);
    }

    /// <summary>
    /// Called by the decision manager for a delayed skill that retargets on cast, with the entity
    /// standing on its target tile.
    /// </summary>
    public void SetPendingActionTarget(TranspositionEntity target)
    {
        pendingActionTarget = target;
    }

    /// <summary>
    /// Drops the pending skill without casting it, as when its caster leaves the encounter.
    /// </summary>
    public void CancelPendingAction()
    {
        if (pendingAction == null)
        {
            return;
        }

        pendingActionTarget?.StatusComponent.RemoveTargeted(entity);
        pendingAction = null;
        pendingActionTarget = null;
        CallbackNotify(AudioVisualEventOrchestrator.HIDE_DELAYED_ACTION, entity, null);
    }

    public override void Update()
    {
        // The turn runs in its own coroutine from StartTurn.
    }

    public override void UseAp(int value)
    {
        ApSpentThisTurn += value;

        int remainingCost = value;
        // Overcharge stacks pay first, one stack per AP, as the decision manager counts them in the
        // actor's budget.
        if (entity.StatusComponent.OverchargeValue > 0)
        {
            int paidWithOvercharge = Mathf.Min(value, entity.StatusComponent.OverchargeValue);
            for (int i = 0; i < paidWithOvercharge; i++)
            {
                entity.StatusComponent.RemoveOverchargeStack();
            }
            remainingCost -= paidWithOvercharge;
        }

        if (remainingCost > 0)
        {
            remainingAp -= remainingCost;
            entity.UpdateAP(TranspositionActor.APUpdateType.USE, remainingCost);
        }

        if (!entity.StatusComponent.OppressTargets.NullOrEmpty())
        {
            // Iterates a copy, so ticking Oppress can change the original target collection.
            List<EntityID> oppressTargets = new List<EntityID>(entity.StatusComponent.OppressTargets);

            // Oppress ticks once per AP spent on every living target.
            for (int i = 0; i < value; i++)
            {
                OppressTicksThisTurn++;

                foreach (EntityID eid in oppressTargets)
                {
                    TranspositionEntity target = tbeManager.GetEntity(eid);
                    if (eid.IsReal() && target != null && !target.IsDead)
                    {
                        target.StatusComponent.TickOppress(null);
                    }
                }
            }
        }
    }

    public override void UpdateRemainingAP()
    {
        int freeAp = (int)entity.GetAttribute("Available instants").CurrentValue;

        // A drop in available AP from outside is counted as spent. Gains are not subtracted.
        int apLost = remainingAp - freeAp;
        if (apLost > 0)
        {
            ApSpentThisTurn += apLost;
        }

        remainingAp = freeAp;
    }

    public override void ForceEndTurn()
    {
        if (!isInTurn || tbeManager.IsPaused)
        {
            return;
        }

        EndTurn();
    }

    protected override void EndTurn()
    {
        // A turn that already ended is not handed on a second time.
        if (!isInTurn)
        {
            return;
        }

        isInTurn = false;
        CoroutineManager.Instance.CallCoroutine(EndTurnRoutine());
    }

    IEnumerator EndTurnRoutine()
    {
        WLog.Log("AI entity " + entity.Id + "_" + entity.EID.Value + " end turn at time " + Time.time, WLog.LogLevel.verbose);

        // If we are in the middle of the death coroutine, wait until it finishes
        yield return new WaitUntil(() => !deathManager.IsEntityBeingDestroyed);
        yield return new WaitUntil(() => !reinforcementManager.IsSpawningReinforcements);

        // Ticks durations with isTurnStart false, at the end of the turn.
        DecreaseTurn(false);

        tbeManager.ProceedToNextController();
    }

    void DecreaseTurn(bool isTurnStart)
    {
        if (!tbeManager.IsOutOfCombat)
        {
            entity.StatusComponent.DecreaseTurnsBy(1, isTurnStart);
            entity.ResetNumberOfSkillUsesPerTurn();
        }
    }

    /// <summary>
    /// Interrupts the pending delayed skill when it is of the kind the interrupt stops: damaging
    /// skills deal hit damage, non-damaging ones don't. With a simulation, the interruption is
    /// only written into it.
    /// </summary>
    public override bool TryInterrupt(EffectInterruptType interruptType, SkillSimulationResult simulation = null)
    {
        if (pendingAction == null)
        {
            return false;
        }

        bool isDamaging = pendingAction.Effects.Exists(x => Effect.DealsHitDamage(x.MethodName));
        if ((interruptType == EffectInterruptType.damaging && !isDamaging) || (interruptType == EffectInterruptType.nonDamaging && isDamaging))
        {
            return false;
        }

        if (simulation != null)
        {
            simulation.InterruptSkill(entity.EID);
            return true;
        }

        pendingActionTarget?.StatusComponent.RemoveTargeted(entity);
        pendingAction = null;
        pendingActionTarget = null;
        CallbackNotify(AudioVisualEventOrchestrator.INTERRUPT_DELAYED_CAST, entity, null);
        return true;
    }

    public override Action GetPendingAction()
    {
        return pendingAction;
    }

    public AIEntityController(TurnBasedEncounterManager tbeManager, ActionBuilder actionBuilder, IActionInterpreter actionInterpreter,
        TranspositionActor entity, AIDecisionManager aiDecisionManager, DeathManager deathManager,
        RoomReinforcementManager reinforcementManager, AVEOScriptableObject aveoSo)
    {
        this.tbeManager = tbeManager;
        this.actionBuilder = actionBuilder;
        this.actionInterpreter = actionInterpreter;
        this.entity = entity;
        this.aiDecisionManager = aiDecisionManager;
        this.deathManager = deathManager;
        this.reinforcementManager = reinforcementManager;
        this.aveoSo = aveoSo;
    }

    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }
    public void Detach(ICallbackObserver observer)
    {
        // A single observer is held, so detaching clears it whatever observer is passed.
        callbackObserver = null;
    }
    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }
}
