/*
 * Singleton that holds the patient's attention level (Unaware or Aware), plus the AP threshold and
 * detection range taken from the current instability level. Initialize must run before the other
 * calls, because it stores the managers they use. It starts the state Unaware, or forces Aware
 * when patient state is disabled. AP spending and allies entering enemy detection range raise
 * attention to Aware. Each accepted change reapplies or removes the player's Concealed effect and
 * notifies the single attached callback observer, which also receives widget refreshes; combat-end
 * notifications clear the ally-detection flag.
 */
using DG.Tweening;
using Mitevel.Patterns;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Tiles;
using Mitevel.Transposition;

public class TranspositionPatientState : Singleton<TranspositionPatientState>, ICallbackSubject, IObserver
{
    // Data
    GameDataDatabase _gameDataDb;

    // Managers
    TurnBasedEncounterManager _tbeManager;
    EffectInterpreter _effectInterpreter;
    PatientStabilityManager _patientStabilityManager;
    GridManager _gridManager;

    public PatientAttention AttentionLevel {get; private set;}
    public int UnawareApThreshold {get; private set;}
    /// <summary>
    /// Still reads 0 while the patient is Unaware: with a threshold of 4 and 4 AP spent,
    /// OnEirisUseAp keeps Unaware, because it switches only when spending exceeds the threshold; at
    /// 5 spent this reads -1.
    /// </summary>
    public int RemainingApUntilDetection {get {return UnawareApThreshold - _eirisApSpentThisTurn; }}

    public int BaseDetectionRange {get; private set;}
    public float UnawareEntityTimescale {get; private set;}

    /// <summary>
    /// When true, SetAttentionLevel refuses Unaware, so attention stays Aware for the whole
    /// encounter.
    /// </summary>
    bool _patientStateDisabled;

    bool _isAllyInAnEnemyDetectionRange;
    /// <summary>
    /// Holds the running turn total last passed to OnEirisUseAp; it is reset to 0 at each turn
    /// start.
    /// </summary>
    int _eirisApSpentThisTurn;

    public bool IsUnaware { get { return AttentionLevel == PatientAttention.Unaware; } }

    void Start()
    {
        UnawareEntityTimescale = .5f;
    }

    public void Initialize(TurnBasedEncounterManager tbeManager, PatientStabilityManager patientStabilityManager, GameState gameState, GameDataDatabase gameDataDb, EffectInterpreter effectInterpreter, GridManager gridManager)
    {
        _tbeManager = tbeManager;
        _patientStabilityManager = patientStabilityManager;
        _gameDataDb = gameDataDb;
        _effectInterpreter = effectInterpreter;
        _gridManager = gridManager;

        InstabilityLevelParameters currentInstabilityLevelParameters = _patientStabilityManager.GetCurrentInstabilityLevelParameters();
        UnawareApThreshold = currentInstabilityLevelParameters.unawareAPThreshold;
        BaseDetectionRange = currentInstabilityLevelParameters.unawareEnemyDetectionRange;

        // Disabled only when the game state is initialized and patient map data exists, and either
        // the map disables patient state or the simulator flag is true.
        _patientStateDisabled = gameState.isInitialized && gameState.transpositionData?.patient?.MapData != null && (gameState.transpositionData.patient.MapData.disablePatientState || gameState?.transpositionData?.simulator == true);

        // Assigned directly so the forced call below reports Unaware as the former level to the
        // observer.
        AttentionLevel = PatientAttention.Unaware;

        if (!_patientStateDisabled)
        {
            // forceUpdate makes the unchanged Unaware level still apply Concealed and notify.
            SetAttentionLevel(PatientAttention.Unaware, true, false);
        }
        else
        {
            // Bypassing the out-of-combat check lets Aware take effect before any combat starts.
            SetAttentionLevel(PatientAttention.Aware, true, true);
        }
    }

    /// <summary>
    /// Only refreshes the numbers; attention is not re-evaluated until the next OnEirisUseAp call.
    /// </summary>
    public void UpdateParameters()
    {
        InstabilityLevelParameters currentInstabilityLevelParameters = _patientStabilityManager.GetCurrentInstabilityLevelParameters();
        UnawareApThreshold = currentInstabilityLevelParameters.unawareAPThreshold;
        BaseDetectionRange = currentInstabilityLevelParameters.unawareEnemyDetectionRange;
    }

    /// <summary>
    /// Guards run in order: a disabled state blocks Unaware, an unchanged level returns unless
    /// forced, and Aware is ignored out of combat unless bypassed. A switch to Unaware during
    /// combat is refused while the player is targeted or an ally is detected, and a failed-effect
    /// miss notification is sent instead.
    /// </summary>
    public void SetAttentionLevel(PatientAttention attentionLevel, bool forceUpdate = false, bool bypassOutOfCombatCheck = false)
    {
        if (_patientStateDisabled && attentionLevel == PatientAttention.Unaware)
        {
            return;
        }

        if (AttentionLevel == attentionLevel && !forceUpdate)
        {
            return;
        }

        // Entering awareness while out of combat
        if (!bypassOutOfCombatCheck && attentionLevel == PatientAttention.Aware && _tbeManager.IsOutOfCombat)
        {
            return;
        }

        if (attentionLevel == PatientAttention.Unaware)
        {
            // Out of combat these conditions do not block the switch back to Unaware.
            if (Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().StatusComponent.IsTargeted || _isAllyInAnEnemyDetectionRange)
            {
                if (!_tbeManager.IsOutOfCombat)
                {
                    CallbackNotify(AudioVisualEventOrchestrator.EFFECT_MISS, new FailedEffectInformation(Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity(), FailedEffectInformation.MissType.FAILED), null);
                    return;
                }
            }
        }

        // Captured before the overwrite so the observer receives the previous level.
        PatientAttention formerAttentionLevel = AttentionLevel;

        AttentionLevel = attentionLevel;
        // Must follow the assignment, because SetEirisConcealed reads AttentionLevel.
        SetEirisConcealed();

        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ATTENTION_LEVEL, formerAttentionLevel, null);
    }

    public void OnEirisStartTurn()
    {
        // With a non-negative threshold, a total of 0 cannot trigger detection, so this only
        // resets the count and refreshes the widget.
        OnEirisUseAp(0);
        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ATTENTION_LEVEL_WIDGET, null, null);
    }

    public void OnEirisEndTurn()
    {
        // At turn end the widget is refreshed only while Aware.
        if (AttentionLevel != PatientAttention.Aware)
        {
            return;
        }

        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ATTENTION_LEVEL_WIDGET, null, null);
    }

    /// <summary>
    /// The argument replaces the stored total rather than adding to it. With a threshold of 3, a
    /// total of 3 keeps Unaware and 4 requests Aware. Out of combat, that request is ignored and no
    /// widget refresh is sent.
    /// </summary>
    public void OnEirisUseAp(int apSpentThisTurn)
    {
        _eirisApSpentThisTurn = apSpentThisTurn;
        if (AttentionLevel == PatientAttention.Unaware && _eirisApSpentThisTurn > UnawareApThreshold)
        {
            SetAttentionLevel(PatientAttention.Aware);
        }
        else
        {
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ATTENTION_LEVEL_WIDGET, null, null);
        }
    }

    /// <summary>
    /// True raises Unaware to Aware; false only clears the flag and never lowers attention.
    /// </summary>
    public void SetIsAllyInAnEnemyDetectionRange(bool state)
    {
        _isAllyInAnEnemyDetectionRange = state;

        if (_isAllyInAnEnemyDetectionRange && AttentionLevel == PatientAttention.Unaware)
        {
            SetAttentionLevel(PatientAttention.Aware);
        }
    }

    public void UpdateWidgetApRaycast(int raycastValue)
    {
        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ATTENTION_LEVEL_AP_THRESHOLD_RAYCAST, raycastValue, null);
    }

    public void UpdateRaycastDetectionFeedback(int raycastValue)
    {
        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ATTENTION_LEVEL_AP_THRESHOLD_RAYCAST, raycastValue, null);
    }

    /// <summary>
    /// A missing pending action or target makes the comparison false, so that enemy counts as not
    /// targeting the player.
    /// </summary>
    bool IsEirisBeingTargetedByAnEnemy()
    {
        List<TranspositionActor> enemyActors = _tbeManager.GetEnemyActors();

        foreach(TranspositionActor actor in enemyActors)
        {
            if(actor.Controller.PendingDelayedAction?.DelayedSkillTargetEntity?.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unaware applies Concealed to the player as both source and target and refreshes grid
    /// detection; any other level removes Concealed and clears detection.
    /// </summary>
    void SetEirisConcealed()
    {
        TranspositionActor playerEntity = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
        if (AttentionLevel == PatientAttention.Unaware)
        {
            Effect concealedEffect = _gameDataDb.GetEffectInstance("Concealed");
            _effectInterpreter.InterpretEffect(concealedEffect, playerEntity, playerEntity);
            _gridManager.UpdatePlayerDetection();
        }
        else
        {
            playerEntity.StatusComponent.RemoveAnyEffect("Concealed");
            _gridManager.ClearPlayerDetection();
        }
    }

    /// <summary>
    /// Only one observer is kept: Attach replaces it, and Detach clears it whatever observer is
    /// passed.
    /// </summary>
    ICallbackObserver callbackObserver;
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        // Without an observer, notifications are dropped, including any callback passed with them.
        if (callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }

    public void ReceiveNotification(string tag, object subject)
    {
        switch (tag)
        {
            // A new turn needs no action here.
            case "New turn":
                break;
            case AudioVisualEventOrchestrator.ROOM_COMBAT_TOGGLE:
                // The subject must be a bool here, or the cast throws.
                bool isInCombat = (bool)subject;

                if (!isInCombat)
                {
                    // Clearing on combat end keeps a stale flag from blocking a return to Unaware
                    // in a later combat.
                    _isAllyInAnEnemyDetectionRange = false;
                }
                break;
        }
    }
}
