/*
 * Holds the patient's instability level, a separate permanent instability level, and per-level
 * tuning in _instabilityLevelParameters. Most lookups clamp the level so that levels past the end
 * of the list reuse its last entry. Lowering permanent instability writes to the combat log and
 * updates the patient state widget, or at level 0 only plays a stability post-process overlay. It
 * also relays tagged notifications to attached observers and forwards callback notifications to a
 * single callback observer. InstabilityLevelParameters is the serialized bundle of per-level
 * values for thoughts, shakes, post-processing, rain, shaders, tile raising, enemy attention and
 * UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DigitalRuby.RainMaker;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utilities;
using Action = System.Action;

public partial class PatientStabilityManager : MonoBehaviour, ISubject, ICallbackSubject
{
    public const int MAX_INSTABILITY = 3;

    [SerializeField] private List<InstabilityLevelParameters> _instabilityLevelParameters;
    [SerializeField] private RainScript2D _instabilityRain;

    private GameDataDatabase _gameDataDb;
    private PatientThoughtTextManager _patientThoughtManager;
    private TranspositionEntityTextManager _entityTextManager;
    private OnScreenEventManager _onScreenEventManager;
    private PostProcessManager _postProcessManager;
    private AudioManager _audioManager;

    private AnimationManager _animationManager;
    private TurnBasedEncounterManager _tbeManager;
    private MapManager _mapManager;
    private EffectInterpreter _effectInterpreter;
    private TileRaisingManager _tileRaisingManager;

    private PatientStateWidget _patientStateWidget;
    private UIManager _uiManager;

    private TranspositionDecorMaterialManager _decorMatManager;

    private TranspositionObjectivesManager _objectiveManager;
    private GameState _gameState;
    private CombatLog _combatLog;

    private Tween _currentTileTween = null;
    private Tween _currentObstacleTween = null;

    /// <summary>
    /// The permanent level is tracked apart from the current level, and the widget receives both.
    /// </summary>
    public int CurrentInstabilitylevel { get; private set; } = 0;
    public int CurrentPermanentInstabilitylevel { get; private set; } = 0;
    public bool IsBeyondMaxInstabilityLevel { get; private set; }

    /// <summary>
    /// Reduce permanent instability and update the patient state widget
    /// </summary>
    public void LowerPermanentInstabilityBy(int count)
    {
        // At instability 0 nothing is lowered. Only the "Stability" overlay is shown, using level
        // 0's fade and stay durations.
        if (CurrentInstabilitylevel == 0)
        {
            InstabilityLevelParameters currentInstabilityLevelParams = _instabilityLevelParameters[0];
            _postProcessManager.OverlayPostProcess("Stability", 0.2f, currentInstabilityLevelParams.postProcessFadeDuration, currentInstabilityLevelParams.postProcessFadeDuration, currentInstabilityLevelParams.postProcessStayDuration);
            return;
        }

        // No permanent instability to be lowered
        if (CurrentPermanentInstabilitylevel == 0)
        { return; }

        // Lower permanent instability
        int prevPermanentInstability = CurrentPermanentInstabilitylevel;

        // Clamped at 0, and the log reports the actual drop. For example, permanent 1 lowered by 3
        // ends at 0 and logs 1.
        CurrentPermanentInstabilitylevel -= count;
        if (CurrentPermanentInstabilitylevel < 0)
        { CurrentPermanentInstabilitylevel = 0; }

        _combatLog.AddLine(LocUtility.Instance.GetLocStringText("combatLog_decreasingPatientInstabilityPermanent").Replace("{count}", (prevPermanentInstability - CurrentPermanentInstabilitylevel).ToString()));

        // Update widget
        InstabilityLevelParameters prevInstabilityLevelParams = _instabilityLevelParameters[Mathf.Min(CurrentInstabilitylevel, _instabilityLevelParameters.Count - 1)];
        // Uses the parameters for the current level, clamped to the last entry. This method
        // changes only the permanent level.
        _patientStateWidget.UpdateInstability(CurrentInstabilitylevel, CurrentPermanentInstabilitylevel, prevInstabilityLevelParams);
    }

    /// <summary>
    /// Reset all levels of instability
    /// </summary>
    public void ClearInstability()
    {
        // Passing the current level as the amount asks LowerInstabilityBy to remove every level at
        // once.
        LowerInstabilityBy(CurrentInstabilitylevel);
    }

    public float GetEntityShaderWetness()
    {
        // For example, with four entries and level 5 the index is min(5, 3) = 3, the last entry.
        return _instabilityLevelParameters[Mathf.Min(CurrentInstabilitylevel, _instabilityLevelParameters.Count - 1)].entityShaderWetness;
    }

    public InstabilityLevelParameters GetCurrentInstabilityLevelParameters()
    {
        return _instabilityLevelParameters[Mathf.Min(CurrentInstabilitylevel, _instabilityLevelParameters.Count - 1)];
    }

    #region observer stuff
    private List<IObserver> observers;

    public void Attach(IObserver observer)
    {
        observers ??= new List<IObserver>(); // lazy init
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    public void Notify(string tag, object obj)
    {
        foreach (var o in observers)
        {
            o.ReceiveNotification(tag, obj);
        }
    }
    #endregion

    #region callback observer stuff
    /// <summary>
    /// Only one callback observer is held. Attach replaces any earlier one, and Detach clears it
    /// whatever argument is passed.
    /// </summary>
    private ICallbackObserver callbackObserver;
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }
    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver is null)
        { return; }
        // The callback is handed to the observer. When none is attached this method drops it
        // without calling it.
        callbackObserver.Update(tag, subject, callback);
    }
    #endregion
}

/// <summary>
/// Values for one instability level. PatientStabilityManager indexes its list of these by level.
/// </summary>
[System.Serializable]
public class InstabilityLevelParameters
{
    [Header("Patient thought event")]
    public float thoughtEventDuration;
    public Vector2 thoughtEventCooldownRangeOverride;
    public Vector2 thoughtCooldownRange;

    [Header("Screen shake event")]
    public ShakeEvent shakeEvent;

    [Header("Post process")]
    public float postProcessFadeDuration;
    public float postProcessStayDuration;
    public float postProcessBlendLevel;

    [Header("Rain")]
    public float rainIntensity;
    public float windIntensity;

    [Header("Shaders")]
    public float tileShaderWetness;
    public float obstacleShaderWetness;
    /// <summary>
    /// Returned by GetEntityShaderWetness for the current level.
    /// </summary>
    public float entityShaderWetness;
    public float tileShaderWetnessBlendDur;

    [Header("Entity animation speed")]
    public float entityAnimationSpeedMultiplier;
    public float entityLightIntensityMultiplier;

    [Header("Tile raising")]
    public Vector2Int raisedTileRange; // specify min/max for amount of tiles to be randomly raised

    [Header("Patient attention")]
    public float unawareEnemiesChanceToWander;
    public int unawareEnemyDetectionRange;
    public int unawareAPThreshold;

    [Header("Gameplay UI overlay")]
    public float overlayFadeDur;
    public float overlayAlphaTarget;
    public float overlayAlphaAnimDur;
    public float overlayAlphaAnimTarget;

    [Header("Patient state brain throb")]
    public Vector3 brainThrobMaxScale;
    public float brainThrobPunchScaleDuration;

    [Header("Patient state color shake")]
    public float shakePower;
    public float shakeDuration;
    public int shakeVibrato;
    public float shakeRandomness;
    public float shakeOpacity;

    public float basePortraitShakePower;
    public float basePortraitShakeDuration;
}
