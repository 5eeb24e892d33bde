using Mitevel.Patterns;
using Mitevel.Transposition;
using UnityEngine;

/// <summary>
/// Raising and lowering the patient's instability. Permanent instability is a floor under the
/// current level: lowering never takes the level below it. The level may go past the maximum
/// (3 plus the player's added max instability); the main objective then fails.
/// </summary>
public partial class PatientStabilityManager
{
    public void Initialize(GameDataDatabase gameDataDb, PatientThoughtTextManager patientThoughtManager, TranspositionEntityTextManager entityTextManager,
        OnScreenEventManager onScreenEventManager, PostProcessManager postProcessManager, AudioManager audioManager, AnimationManager animationManager,
        TurnBasedEncounterManager tbeManager, MapManager mapManager, EffectInterpreter effectInterpreter, TileRaisingManager tileRaisingManager,
        PatientStateWidget patientStateWidget, UIManager uiManager, TranspositionDecorMaterialManager decorMatManager,
        TranspositionObjectivesManager objectiveManager, GameState gameState, CombatLog combatLog)
    {
        _gameDataDb = gameDataDb;
        _patientThoughtManager = patientThoughtManager;
        _entityTextManager = entityTextManager;
        _onScreenEventManager = onScreenEventManager;
        _postProcessManager = postProcessManager;
        _audioManager = audioManager;
        _animationManager = animationManager;
        _tbeManager = tbeManager;
        _mapManager = mapManager;
        _effectInterpreter = effectInterpreter;
        _tileRaisingManager = tileRaisingManager;
        _patientStateWidget = patientStateWidget;
        _uiManager = uiManager;
        _decorMatManager = decorMatManager;
        _objectiveManager = objectiveManager;
        _gameState = gameState;
        _combatLog = combatLog;
    }

    /// <summary>
    /// Raise instability; a permanent raise also raises the floor that lowering stops at
    /// </summary>
    public void RaiseInstabilityBy(int count, bool isPermanent = false)
    {
        if (count <= 0)
        { return; }

        CurrentInstabilitylevel += count;
        if (isPermanent)
        { CurrentPermanentInstabilitylevel += count; }

        _combatLog.AddLine(LocUtility.Instance.GetLocStringText(isPermanent ? "combatLog_increasingPatientInstabilityPermanent" : "combatLog_increasingPatientInstability").Replace("{count}", count.ToString()));

        InstabilityLevelParameters instabilityLevelParams = GetCurrentInstabilityLevelParameters();
        _postProcessManager.OverlayPostProcess("Instability", instabilityLevelParams.postProcessBlendLevel, instabilityLevelParams.postProcessFadeDuration, instabilityLevelParams.postProcessFadeDuration, instabilityLevelParams.postProcessStayDuration);

        OnInstabilityChanged(ObserverEvent.INSTABILITY_UP);
    }

    /// <summary>
    /// Lower instability, down to the permanent instability at most
    /// </summary>
    public void LowerInstabilityBy(int count)
    {
        // Same as for permanent instability: with nothing to lower, only the stability overlay is
        // played.
        if (CurrentInstabilitylevel <= CurrentPermanentInstabilitylevel)
        {
            InstabilityLevelParameters currentInstabilityLevelParams = _instabilityLevelParameters[0];
            _postProcessManager.OverlayPostProcess("Stability", 0.2f, currentInstabilityLevelParams.postProcessFadeDuration, currentInstabilityLevelParams.postProcessFadeDuration, currentInstabilityLevelParams.postProcessStayDuration);
            return;
        }

        int prevInstability = CurrentInstabilitylevel;
        CurrentInstabilitylevel = Mathf.Max(CurrentInstabilitylevel - count, CurrentPermanentInstabilitylevel);

        _combatLog.AddLine(LocUtility.Instance.GetLocStringText("combatLog_decreasingPatientInstability").Replace("{count}", (prevInstability - CurrentInstabilitylevel).ToString()));

        InstabilityLevelParameters instabilityLevelParams = GetCurrentInstabilityLevelParameters();
        _postProcessManager.OverlayPostProcess("Stability", 0.2f, instabilityLevelParams.postProcessFadeDuration, instabilityLevelParams.postProcessFadeDuration, instabilityLevelParams.postProcessStayDuration);

        OnInstabilityChanged(ObserverEvent.INSTABILITY_DOWN);
    }

    /// <summary>
    /// Everything that follows the instability level: the widget, the patient's attention
    /// parameters, the raised tiles and the thoughts' pace, then the observers and, past the
    /// maximum, the main objective
    /// </summary>
    private void OnInstabilityChanged(string tag)
    {
        IsBeyondMaxInstabilityLevel = CurrentInstabilitylevel > MAX_INSTABILITY + PlayerEntityAccessor.Instance.GetAddedMaxInstability();

        InstabilityLevelParameters instabilityLevelParams = GetCurrentInstabilityLevelParameters();
        _patientStateWidget.UpdateInstability(CurrentInstabilitylevel, CurrentPermanentInstabilitylevel, instabilityLevelParams);
        Singleton<TranspositionPatientState>.Instance.UpdateParameters();
        _tileRaisingManager.UpdateInstability();
        _patientThoughtManager.OverrideThoughtCooldownRange(instabilityLevelParams.thoughtCooldownRange);

        // Observers are told the new level, e.g. the objectives manager for ZeroInstability.
        Notify(tag, CurrentInstabilitylevel);

        if (IsBeyondMaxInstabilityLevel)
        {
            _objectiveManager.FailObjective(TranspositionObjectivesManager.ObjectiveFailureMotive.INSTABILITY);
        }
    }
}
