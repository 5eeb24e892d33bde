/*
 * Defines the shared shape of a turn-taking entity controller. The abstract base holds the actor,
 * action builder, encounter manager and interpreter references, plus per-turn AP counters.
 * Subclasses supply the turn loop (StartTurn, Update, EndTurn, ForceEndTurn), AP bookkeeping and
 * interrupt handling. The using aliases pull single types from the Transposition namespace rather
 * than importing the whole namespace.
 */
using System;
using UnityEngine;
using Mitevel.TurnBasedEncounter;
using TranspositionActor = Mitevel.Transposition.TranspositionActor;
using TranspositionEntity = Mitevel.Transposition.TranspositionEntity;
using SkillAction = Mitevel.Transposition.SkillAction;
using EffectTargeting = Mitevel.Transposition.EffectTargeting;
using TranspositionGame = Mitevel.Transposition.TranspositionGame;
using TargetableEntityActorFilter = Mitevel.Transposition.TargetableEntityActorFilter;
using Stat = Mitevel.Transposition.Stat;
using ActionView = Mitevel.Transposition.ActionView;
using AffixBehaviorLifecycle = Mitevel.Transposition.AffixBehaviorLifecycle;
using Action = Mitevel.Transposition.Action;
using ActionChainer = Mitevel.Transposition.ActionChainer;
using EffectInterruptType = Mitevel.Transposition.EffectInterruptType;

public abstract class EntityController : IEntityController
{
    protected TranspositionActor entity;
    protected ActionBuilder actionBuilder;
    protected TurnBasedEncounterManager tbeManager;
    protected IActionInterpreter actionInterpreter;
    protected Action testedAction;
    protected int remainingAp;
    public bool isInTurn = false;
    public abstract SkillAction PendingDelayedAction { get; }
    public int ApSpentThisTurn { get; protected set; }
    public int ApAtTurnStart { get; protected set; }
    public int TurnsSinceSpawn { get; protected set; }
    public int OppressTicksThisTurn { get; protected set; }

    public abstract void StartTurn();
    public abstract void Update();
    public abstract void ForceEndTurn();
    protected abstract void EndTurn();
    public abstract void UpdateRemainingAP();
    public abstract void UseAp(int ap);
    public abstract Action GetPendingAction();
    /// <summary>
    /// Both parameters are optional, so a caller may request an interrupt of every type without
    /// passing a simulation result.
    /// </summary>
    public abstract bool TryInterrupt(EffectInterruptType interruptType = EffectInterruptType.all, SkillSimulationResult simulation = null);

    protected EntityController()
    {

    }
}
