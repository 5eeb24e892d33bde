/*
 * Shows the patient's attention and instability state during a turn-based encounter. While the
 * patient is unaware, the portrait is desaturated and a countdown shows the AP left before
 * detection; instability drives the gauges, a throbbing pulsar and an RGB-split portrait shake.
 * Initialize must run first: it fills the tooltip, chooses the portrait and tier label, records
 * the portrait's resting position and sets the flag that every update method checks.
 * UpdateAttentionLevel and UpdateInstability each recompute the remaining AP from the patient
 * state singleton and the player's AP spent this turn, and UpdateAPThresholdRaycast reads that
 * cached value to preview an action's cost. Pointer handlers open the tooltip and, a couple of
 * frames after the pointer leaves the portrait, close it unless the pointer is over the tooltip.
 */
using System;
using System.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Utility;
using DG.Tweening;
using JetBrains.Annotations;
using TMPro;
using MapRewards;
using UI;
using static UIUtility;
using UnityEngine;
using UnityEngine.UI;

public class PatientStateWidget : MonoBehaviour
{
    /// <summary>
    /// Float shader property on the portrait's rendering material: set to 1 while the patient is
    /// unaware, 0 once aware, and -1.5 while detection raycast feedback is shown.
    /// </summary>
    private const string DESATURATE_PARAM = "_Desaturation";

    private TurnBasedEncounterManager _tbeManager;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private GameState _gameState;

    [Header("Dependencies")]
    [SerializeField]
    private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField]
    private PatientStateWidgetTooltip _patientStateWidgetTooltip;
    [SerializeField]
    private Sprite _anonymousPatientPortrait;
    
    [SerializeField]
    private Image _patientPortrait;
    [SerializeField]
    private Image _patientPortraitInstabilityR;
    [SerializeField]
    private Image _patientPortraitInstabilityG;
    [SerializeField]
    private Image _patientPortraitInstabilityB;
    [SerializeField]
    private Image _patientInstabilityPulsar;
    [SerializeField]
    private GameObject _concealedGo;
    [SerializeField]
    private GameObject _detectedGo;

    [SerializeField]
    private Transform _apThresholdTransform;
    [SerializeField]
    private TextMeshProUGUI _patientApThresholdTm;
    [SerializeField]
    private GameObject _patientApThresholdDetected;
    [SerializeField]
    private Image _instabilityGauge;
    [SerializeField]
    private Image _permanentInstabilityGauge;
    [SerializeField]
    private TextMeshProUGUI _patientInstabilityTm;
    [SerializeField]
    private TextMeshProUGUI _tierTm;

    [Header("Animation")]
    [SerializeField]
    private float _glowDuration;
    [SerializeField]
    private PatientStateWidgetApThresholdAnimationParams[] _apThresholdPunchScaleParams;

    /// <summary>
    /// Each running animation is kept so the next update can kill it before starting a replacement;
    /// otherwise tweens on the same target would stack and fight.
    /// </summary>
    private Tween _apThresholdScaleTween;
    private Tween _throbTween;
    private Tween _instabilityGaugeTween;
    private Tween _permanentInstabilityGaugeTween;
    private Tween _instabilityPortraitShakeTween;
    private Tween _instabilityRShakeTween;
    private Tween _instabilityGShakeTween;
    private Tween _instabilityBShakeTween;

    /// <summary>
    /// Resting position of the portrait, captured in Initialize. Before each shake cycle the
    /// portrait and all three colour layers are put back here, so repeated shakes cannot drift.
    /// </summary>
    private Vector2 _initialPortraitPosition;
    /// <summary>
    /// AP the player can still spend this turn before the patient notices, clamped at zero. It is
    /// cached so raycast previews can show a cost against it.
    /// </summary>
    private int _remainingApBeforeDetection;
    /// <summary>
    /// Set in Initialize; every public update returns immediately while it is false.
    /// </summary>
    private bool _initialized;

    public void Initialize(TurnBasedEncounterManager tbeManager, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, AudioManager audioManager, GameDataDatabase gameDataDb, GameState gameState, Patient patient)
    {
        _tbeManager = tbeManager;
        _uiGraphicsSo = uiGraphicsSo;
        _gameState = gameState;
        _patientStateWidgetTooltip.InitializeValues(patient, gameDataDb, uiGraphicsSo, iconsSo, audioManager, gameState);
        // A missing game state, missing transposition data or a simulator run hides the portrait's
        // parent and clears the tier label; the null-conditional makes a null game state take this
        // branch.
        if (_gameState?.transpositionData == null || _gameState.transpositionData.simulator)
        {
            _patientPortrait.transform.parent.gameObject.SetActive(false);
            _tierTm.text = "";
        }
        else
        {
            _patientPortrait.transform.parent.gameObject.SetActive(true);
            // Falls back to the anonymous sprite when the patient, its graphics or its portrait is
            // missing. The three colour layers copy this sprite so the shake splits the same
            // image.
            _patientPortrait.sprite = patient?.PatientGraphics?.Portrait != null ? patient.PatientGraphics.Portrait : _anonymousPatientPortrait;
            _patientPortraitInstabilityR.sprite = _patientPortrait.sprite;
            _patientPortraitInstabilityG.sprite = _patientPortrait.sprite;
            _patientPortraitInstabilityB.sprite = _patientPortrait.sprite;
            // With enhance level 0 the label is the localized tier of the map's average difficulty
            // score; otherwise it is the short enhance label with {value} replaced, e.g. level 2
            // inserts "2". Without map data the label is empty.
            _tierTm.text = patient?.MapData != null ? patient.MapData.neuralActivityEnhanceLevel == 0 ? DescriptionParser.GetLocalizedTierLabel(_procGenSo.GetTier(patient.MapData.averageDifficultyScore)) : LocUtility.Instance.GetLocStringText("label_enhanceShort").Replace("{value}", patient.MapData.neuralActivityEnhanceLevel.ToString()) : "";
        }
        
        _initialPortraitPosition = _patientPortrait.rectTransform.anchoredPosition;
        _initialized = true;

        // Max instability is a base of 3 plus the player's added maximum; e.g. 1 added gives
        // "0/4". UpdateInstability uses the same formula.
        int maxInstability = 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability();
        _patientInstabilityTm.text = "0/" + maxInstability;
        _instabilityGauge.fillAmount = 0f;
        _permanentInstabilityGauge.fillAmount = 0f;
        if (_gameState?.progressionState != null)
        {
            // The widget stays hidden until the "Patient state" unlock is completed, and
            // EnableMenu shows it again. With no progression state it stays visible.
            if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Patient state"))
            {
                gameObject.SetActive(false);
            }
        }
        // Must come after _initialized is set, because the method returns early otherwise. It
        // hides the detection marker and restores unaware desaturation unless the patient is
        // already aware.
        ToggleDetectionRaycastFeedback(false);
    }

    public void UpdateAttentionLevel()
    {
        if (!_initialized) return;
        
        // E.g. a threshold of 6 with 4 AP spent gives 2; with 8 spent it gives 0 rather than -2.
        _remainingApBeforeDetection = Mathf.Max(TranspositionPatientState.Instance.UnawareApThreshold - PlayerEntityAccessor.Instance.GetPlayerEntity().Controller.ApSpentThisTurn, 0);
        switch (TranspositionPatientState.Instance.AttentionLevel)
        {
            case PatientAttention.Unaware:
                _patientPortrait.materialForRendering.SetFloat(DESATURATE_PARAM, 1f);
                // The AP countdown is shown only while in combat.
                _apThresholdTransform.gameObject.SetActive(!_tbeManager.IsOutOfCombat);
                UpdateApThresholdPulse(_remainingApBeforeDetection);
                _concealedGo.SetActive(true);
                _detectedGo.SetActive(false);
                break;
            case PatientAttention.Aware:
                _patientPortrait.materialForRendering.SetFloat(DESATURATE_PARAM, 0f);
                _detectedGo.SetActive(true);
                _concealedGo.SetActive(false);
                break;
        }
    }

    public void UpdateInstability(int newInstability, int permanentInstability, InstabilityLevelParameters instabilityParams)
    {
        if (!_initialized) return;
        
        int maxInstability = 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability();
        _patientInstabilityTm.text = newInstability + "/" + maxInstability;
        _instabilityGaugeTween.TryKillTween();
        // Both gauges fill as a fraction of max instability; e.g. 2 of max 4 gives a 0.5 fill, and
        // the pulsar's alpha also becomes 0.5.
        float normalizedCurrentInstability = (float)newInstability / maxInstability;
        _permanentInstabilityGaugeTween.TryKillTween();
        float normalizedMaxInstability = (float)permanentInstability / maxInstability;
        var alpha = _patientInstabilityPulsar.color;
        alpha.a = normalizedCurrentInstability;
        _patientInstabilityPulsar.color = alpha;
        _instabilityGaugeTween = _instabilityGauge.DOFillAmount(normalizedCurrentInstability, .5f);
        // The permanent gauge animates only when its current fill differs from the target, so
        // calls with unchanged permanent instability leave it alone.
        if (!Mathf.Approximately(_permanentInstabilityGauge.fillAmount, normalizedMaxInstability))
        {
            _permanentInstabilityGaugeTween = _permanentInstabilityGauge.DOFillAmount(normalizedMaxInstability, .5f);
        }
        // Recomputed here as well, so the countdown follows AP spent even when attention has not
        // changed.
        _remainingApBeforeDetection = Mathf.Max(TranspositionPatientState.Instance.UnawareApThreshold - PlayerEntityAccessor.Instance.GetPlayerEntity().Controller.ApSpentThisTurn, 0);
        if (TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Unaware)
        {
            UpdateApThresholdPulse(_remainingApBeforeDetection);
        }
        _throbTween.TryKillTween();
        // A zero throb scale means no throb at this level. Otherwise the punch scale loops
        // indefinitely, and the next update kills and replaces it.
        if (instabilityParams.brainThrobMaxScale != Vector3.zero)
        {
            _throbTween = _patientInstabilityPulsar.transform.DOPunchScale(instabilityParams.brainThrobMaxScale, instabilityParams.brainThrobPunchScaleDuration, 5, 1f)
                .SetLoops(-1, LoopType.Yoyo);
        }
        RestartInstabilityShake(instabilityParams);
    }

    /// <summary>
    /// Kills all four shake tweens, applies the level's layer opacity and puts everything at the
    /// resting position. A power of zero or less stops there, leaving the portrait still. Otherwise
    /// the red layer's completion calls this method again with the same parameters, so the whole
    /// shake repeats until another call replaces it; the green, blue and portrait tweens are
    /// restarted only by that callback. The base portrait uses its own duration and power with
    /// fixed vibrato 10 and randomness 90.
    /// </summary>
    private void RestartInstabilityShake(InstabilityLevelParameters instabilityParams)
    {
        _instabilityRShakeTween.TryKillTween();
        _instabilityGShakeTween.TryKillTween();
        _instabilityBShakeTween.TryKillTween();
        _instabilityPortraitShakeTween.TryKillTween();
        _patientPortraitInstabilityR.color = new Color(_patientPortraitInstabilityR.color.r, _patientPortraitInstabilityR.color.g, _patientPortraitInstabilityR.color.b, instabilityParams.shakeOpacity);
        _patientPortraitInstabilityG.color = new Color(_patientPortraitInstabilityG.color.r, _patientPortraitInstabilityG.color.g, _patientPortraitInstabilityG.color.b, instabilityParams.shakeOpacity);
        _patientPortraitInstabilityB.color = new Color(_patientPortraitInstabilityB.color.r, _patientPortraitInstabilityB.color.g, _patientPortraitInstabilityB.color.b, instabilityParams.shakeOpacity);
        _patientPortraitInstabilityR.rectTransform.anchoredPosition = _initialPortraitPosition;
        _patientPortraitInstabilityG.rectTransform.anchoredPosition = _initialPortraitPosition;
        _patientPortraitInstabilityB.rectTransform.anchoredPosition = _initialPortraitPosition;
        _patientPortrait.rectTransform.anchoredPosition = _initialPortraitPosition;
        if (instabilityParams.shakePower <= 0)
        {
            return;
        }
        _instabilityRShakeTween = _patientPortraitInstabilityR.rectTransform
            .DOShakePosition(instabilityParams.shakeDuration, instabilityParams.shakePower, instabilityParams.shakeVibrato, instabilityParams.shakeRandomness, false, false)
            .OnComplete(() => { RestartInstabilityShake(instabilityParams); });
        _instabilityGShakeTween = _patientPortraitInstabilityG.rectTransform
            .DOShakePosition(instabilityParams.shakeDuration, instabilityParams.shakePower, instabilityParams.shakeVibrato, instabilityParams.shakeRandomness, false, false);
        _instabilityBShakeTween = _patientPortraitInstabilityB.rectTransform
            .DOShakePosition(instabilityParams.shakeDuration, instabilityParams.shakePower, instabilityParams.shakeVibrato, instabilityParams.shakeRandomness, false, false);
        _instabilityPortraitShakeTween = _patientPortrait.rectTransform
            .DOShakePosition(instabilityParams.basePortraitShakeDuration, instabilityParams.basePortraitShakePower, 10, 90f, false, false);
    }

    /// <summary>
    /// raycastValue is the AP cost of a previewed action. Zero or less shows the plain remaining
    /// count; otherwise the text reads remaining minus cost over remaining, with the first number
    /// in yellow. E.g. 5 remaining and a cost of 2 show 3/5, and a cost of 7 shows -2/5.
    /// </summary>
    public void UpdateAPThresholdRaycast(int raycastValue)
    {
        if (!_initialized) return;
        
        if (raycastValue <= 0)
        {
            _patientApThresholdTm.text = _remainingApBeforeDetection.ToString();
            return;
        }
        int currentAP = _remainingApBeforeDetection - raycastValue;
        _patientApThresholdTm.text = "<color=#FFDF00>" + currentAP + "</color>/" + _remainingApBeforeDetection;
    }

    public void ToggleDetectionRaycastFeedback(bool isOn)
    {
        // Does nothing once the patient is aware, so aware saturation and hidden countdown are not
        // overwritten.
        if (!_initialized || TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Aware) return;
        
        _patientApThresholdDetected.SetActive(isOn);
        // When on, the countdown is swapped for the detected marker and desaturation goes to -1.5.
        // When off, desaturation returns to 1 and the countdown reappears if in combat.
        _apThresholdTransform.gameObject.SetActive(!isOn && !_tbeManager.IsOutOfCombat);
        _patientPortrait.materialForRendering.SetFloat(DESATURATE_PARAM, isOn ? -1.5f : 1f);
    }

    public void EnableMenu()
    {
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Called through event wiring rather than from code; opens the tooltip.
    /// </summary>
    [UsedImplicitly]
    public void OnPointerEnter()
    {
        _patientStateWidgetTooltip.Toggle(true);
    }

    [UsedImplicitly]
    public void OnPointerExitFromPortrait()
    {
        CoroutineManager.Instance.CallCoroutine(OnPointerExitFromPortraitRoutine());
    }

    /// <summary>
    /// Waits for two end-of-frame points, which gives the tooltip's pointer-enter handler time to
    /// set IsAreaRaycasted when the pointer moves from the portrait onto the tooltip. The tooltip
    /// then closes only if that flag is still false.
    /// </summary>
    private IEnumerator OnPointerExitFromPortraitRoutine()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        _patientStateWidgetTooltip.ToggleOffIfNotRaycasting();
    }
    
    private void UpdateApThresholdPulse(int apValue)
    {
        _patientApThresholdTm.text = apValue.ToString();
    }
}

/// <summary>
/// Serializable duration and scale pair for a punch-scale animation, edited as an array in the
/// inspector.
/// </summary>
[Serializable]
public class PatientStateWidgetApThresholdAnimationParams
{
    public float punchScaleDur;
    public Vector3 punchScale;
}
