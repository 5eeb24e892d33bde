/*
 * Drives the awareness HUD: a percentage gauge that fills toward 100 and an integer awareness
 * count, animated with DOTween and an Animator. The widget is built with its managers, then
 * Initialize binds the child graphics by path, so Initialize must run before any update.
 * SetAwareness snaps the display to an actor's values. UpdateAwareness queues a target, and
 * UpdateAwarenessRoutine drains that queue one entry at a time through CoroutineManager. Each
 * routine turns a target into one signed gauge delta, which UpdateAwarenessGauge and
 * CompleteAwarenessJauge animate in steps capped at the 100 mark, wrapping the gauge to zero at
 * each mark.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Mitevel.Content;
using Mitevel.Coroutines;
using Mitevel.Entities;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class AwarenessWidget : Widget
{
    private readonly Vector2 AWARENESS_JAUGE_PUNCH_SCALE = new Vector2(0.05f, 0.05f);

    /// <summary>
    /// This serves both as the minimum tween duration and, squared, as seconds per gauge point; see
    /// UpdateAwarenessGauge.
    /// </summary>
    private const float TWEEN_DURATION_PER_10_AW = 0.1f;
    private const float COROUTINE_WAIT_OFFSET = 0.15f;
    private const float AWARENESS_MOD_FADE_DURATION = 0.5f;

    private PostProcessManager _postProcessManager;
    private TranspositionIconDisplayManager _iconManager;
    private GameState _gameState;
    private UIGraphicsScriptableObject _uiGraphicsSo;

    private PlayerInput _playerInput;

    private Animator _animator;
    private Gradient2 _glowGradient;

    private Image _currentAwarenessGraphics;
    private Image _currentAwarenessBackground;

    private GameObject _details;
    private TextMeshProUGUI _detailsValue;

    private PulseOnTimer _pulseReminder;
    private TextMeshProUGUI _currentAwarenessText;
    private TextMeshProUGUI _jaugeModText;
    private TextMeshProUGUI _awarenessModText;

    private TextMeshProUGUI _awakenTooltipText;

    /// <summary>
    /// These are the displayed values, which lag the actor's real values until the queued routines
    /// catch up; every delta is measured against them.
    /// </summary>
    private int _currentAwarenessGauge;
    private int _currentAwareness;

    /// <summary>
    /// _coroutineInProgress keeps routines one at a time, and _tweenInProgress is cleared only when
    /// the gauge animation chain ends, which the routine waits for.
    /// </summary>
    private bool _coroutineInProgress;
    private bool _tweenInProgress;

    /// <summary>
    /// The head of the queue is the target being animated, and it is removed only when its routine
    /// finishes, so a non-empty queue means a chain is running.
    /// </summary>
    private Queue<AwarenessGaugeTargetStruct> _gaugeOperationQueue;

    //--- Constructor -----------------------------------------------------------------------------

    public AwarenessWidget(PostProcessManager postProcessManager, TranspositionIconDisplayManager iconManager,
        GameState gameState, UIGraphicsScriptableObject uiGraphicsSo)
    {
        Type = "Awareness widget";
        _postProcessManager = postProcessManager;
        _iconManager = iconManager;
        _gameState = gameState;
        _uiGraphicsSo = uiGraphicsSo;
    }

    //--- Methods ---------------------------------------------------------------------------------

    public override void Initialize(RectTransform graphicTransform)
    {
        this.graphicTransform = graphicTransform;

        _playerInput = PlayerInput.GetPlayerByIndex(0);

        _gaugeOperationQueue = new Queue<AwarenessGaugeTargetStruct>();

        SetGraphicObjects();

        // The widget is hidden until the "Awareness" unlock is completed; with no game state or
        // progression state it stays visible.
        if (_gameState?.progressionState != null
            && !_gameState.progressionState.progressionUnlocks.HasCompleted("Awareness"))
        {
            graphicTransform.gameObject.SetActive(false);
        }
    }

    private void SetGraphicObjects()
    {
        _animator = graphicTransform.GetComponent<Animator>();
        _glowGradient = graphicTransform.Find("Glow").GetComponent<Gradient2>();

        // The glow offset loops as an endless yoyo toward -0.5 over 3 seconds.
        DOTween.To(() => _glowGradient.Offset,
            (float x) => _glowGradient.Offset = x,
            -0.5f, 3f).SetLoops(-1, LoopType.Yoyo);

        _currentAwarenessGraphics = graphicTransform.Find("Awareness mask/Current awareness").GetComponent<Image>();
        _currentAwarenessBackground = graphicTransform.Find("Awareness mask/Awareness background").GetComponent<Image>();

        _currentAwarenessText = graphicTransform.Find("Awareness count").GetComponent<TextMeshProUGUI>();
        _jaugeModText = graphicTransform.Find("Jauge mod text").GetComponent<TextMeshProUGUI>();
        _awarenessModText = graphicTransform.Find("Awareness mod text").GetComponent<TextMeshProUGUI>();
        _pulseReminder = graphicTransform.Find("Pulse reminder").GetComponent<PulseOnTimer>();

        _awakenTooltipText = graphicTransform.Find("Awaken skills tooltip").Find("Txt").GetComponent<TextMeshProUGUI>();
        // The {input} token is replaced by the bracketed display string of the first player's
        // "Awake skill" binding.
        _awakenTooltipText.text = Singleton<LocUtility>.Instance.GetLocStringText("uiTooltip_awakenSkill").Replace("{input}", "[" + _playerInput.actions.FindAction("Awake skill").GetBindingDisplayString() + "]");
        
        _details = graphicTransform.Find("Details").gameObject;
        _detailsValue = _details.GetComponentInChildren<TextMeshProUGUI>();
        _detailsValue.text = "0%";
    }

    /// <summary>
    /// This snaps the texts and stored values to the actor with no animation and no change to the
    /// fill amounts; later routines measure their deltas from these values.
    /// </summary>
    public void SetAwareness(TranspositionActor entity)
    {
        _currentAwareness = entity.Awareness;
        _currentAwarenessText.text = entity.Awareness.ToString();
        _currentAwarenessGauge = entity.AwarenessGauge;
        _detailsValue.text = _currentAwarenessGauge.ToString() + "%";
    }

    public bool UpdateAwareness(TranspositionActor entity)
    {
        // The pulse reminder runs whenever the actor has unspent awareness.
        _pulseReminder.enabled = entity.Awareness > 0;

        var awarenessBefore = _currentAwareness;

        var targetStruct = new AwarenessGaugeTargetStruct(entity.AwarenessGauge, entity.Awareness);
        // A routine starts only when the queue was empty, so there is a single chain; later
        // targets wait and are picked up through Peek when the running routine ends.
        if (_gaugeOperationQueue.Count == 0)
        {
            _gaugeOperationQueue.Enqueue(targetStruct);
            Singleton<CoroutineManager>.Instance.CallCoroutine(UpdateAwarenessRoutine(targetStruct));
        }
        else
            _gaugeOperationQueue.Enqueue(targetStruct);

        // The result is true when the actor's awareness exceeds the value displayed at call time,
        // which can lag targets that are still queued.
        return awarenessBefore < entity.Awareness;
    }

    private IEnumerator UpdateAwarenessRoutine(AwarenessGaugeTargetStruct targetStruct)
    {
        // A routine started during another one waits for the flag to clear; the first routine in a
        // chain waits 0.15 s instead.
        if (_coroutineInProgress)
        {
            yield return new WaitUntil(() => _coroutineInProgress == false);
            _coroutineInProgress = true;
        }
        else
        {
            _coroutineInProgress = true;
            yield return new WaitForSeconds(COROUTINE_WAIT_OFFSET);
        }

        // When the target awareness is below the displayed one, the count changes at once with the
        // "gainAwarenessPoint" trigger and the gauge is left as it is. A fixed one-second pause
        // replaces the tween.
        if (_currentAwareness > targetStruct.awarenessValue)
        {
            _animator.SetTrigger("gainAwarenessPoint");
            DisplayAwarenessMod(targetStruct.awarenessValue - _currentAwareness);
            _currentAwarenessText.text = targetStruct.awarenessValue.ToString();
            _currentAwareness = targetStruct.awarenessValue;

            yield return new WaitForSeconds(1f);
        }
        else
        {
            // Both changes fold into gauge points, 100 per awareness point. For example, displayed
            // 80% and 2 with target 10% and 3 gives (10-80)+(1*100)=30. That animates 80 to 100,
            // wraps to 0, then goes 0 to 10.
            var valueMod = (targetStruct.gaugeValue - _currentAwarenessGauge) + ((targetStruct.awarenessValue - _currentAwareness) * 100);

            // With nothing to animate, the entry is dropped and the next queued target, if any,
            // starts right away.
            if (valueMod == 0)
            {
                _gaugeOperationQueue.Dequeue();
                _coroutineInProgress = false;

                if (_gaugeOperationQueue.Count > 0)
                    yield return Singleton<CoroutineManager>.Instance.CallCoroutine(UpdateAwarenessRoutine(_gaugeOperationQueue.Peek()));

                _coroutineInProgress = false;
                yield break;
            }

            if (_currentAwareness < targetStruct.awarenessValue)
            {
                _animator.SetTrigger("gainAwareness");
                DisplayAwarenessMod(targetStruct.awarenessValue - _currentAwareness);
                _currentAwarenessText.text = targetStruct.awarenessValue.ToString();
                _currentAwareness = targetStruct.awarenessValue;
            }
            // The flag is set before UpdateAwarenessGauge, which clears it at once for a
            // non-positive delta, so the WaitUntil below still ends on that path.
            _tweenInProgress = true;

            DisplayAwarenessGaugeMod(valueMod);
            UpdateAwarenessGauge(valueMod);

            yield return new WaitUntil(() => _tweenInProgress == false);
        }

        // The entry is dequeued only after the wait, so the head stays the active target; the next
        // routine then takes the new head.
        _gaugeOperationQueue.Dequeue();
        _coroutineInProgress = false;

        if (_gaugeOperationQueue.Count > 0)
            yield return Singleton<CoroutineManager>.Instance.CallCoroutine(UpdateAwarenessRoutine(_gaugeOperationQueue.Peek()));

        _coroutineInProgress = false;
    }

    /// <summary>
    /// This animates one segment up to the 100 mark and hands the rest to CompleteAwarenessJauge.
    /// The chain ends and releases the routine once no positive amount remains, so a negative delta
    /// leaves the gauge unchanged.
    /// </summary>
    private void UpdateAwarenessGauge(int addedValue)
    {
        if (addedValue <= 0)
        {
            _tweenInProgress = false;
            return;
        }

        // The amount is capped at the room left below 100; for example, gauge 80 with 50 added
        // fills 20 now and carries 30.
        var amountToAdd = Mathf.Clamp(addedValue, -int.MaxValue, 100 - _currentAwarenessGauge);

        addedValue -= amountToAdd;
        _currentAwarenessGauge += amountToAdd;

        _detailsValue.text = _currentAwarenessGauge.ToString() + "%";

        // The duration is the amount × 0.1 × 0.1 seconds, with a floor of 0.1: 20 points take 0.2
        // s, and 5 points compute 0.05 but get 0.1.
        var tweenDur = Mathf.Clamp(amountToAdd * TWEEN_DURATION_PER_10_AW * TWEEN_DURATION_PER_10_AW,
            TWEEN_DURATION_PER_10_AW, float.MaxValue);

        var awarenessGaugeTarget = _currentAwarenessGauge / 100f;
        // The background jumps straight to the target while the foreground fill tweens up behind
        // it.
        _currentAwarenessBackground.fillAmount = awarenessGaugeTarget;

        DOTween.To(() => _currentAwarenessGraphics.fillAmount,
            (float x) => _currentAwarenessGraphics.fillAmount = x,
            awarenessGaugeTarget,
            tweenDur)
            .OnComplete(() => CompleteAwarenessJauge(addedValue));
    }

    private void CompleteAwarenessJauge(int addedValue)
    {
        // When the gauge reaches exactly 100, it and both fills wrap to zero with a punch, the
        // trigger and a post-process overlay; the carried remainder then fills from 0.
        if (_currentAwarenessGauge == 100)
        {
            _currentAwarenessGauge = 0;
            _currentAwarenessGraphics.fillAmount = 0;
            _currentAwarenessBackground.fillAmount = 0;

            _detailsValue.text = _currentAwarenessGauge.ToString() + "%";
            _currentAwarenessGraphics.rectTransform.DOPunchScale(AWARENESS_JAUGE_PUNCH_SCALE, TWEEN_DURATION_PER_10_AW, 10, 1);
            _animator.SetTrigger("gainAwarenessPoint");
            _postProcessManager.OverlayPostProcess("Gain awareness", 1f, .2f, .5f);
        }

        UpdateAwarenessGauge(addedValue);
    }

    private void DisplayAwarenessMod(int value)
    {
        // Mathf.Sign(0) is 1, so zero and every positive value show "+1", while negatives show
        // their own number.
        _awarenessModText.text = Mathf.Sign(value) == 1 ? "+1" : value.ToString();
    }

    private void DisplayAwarenessGaugeMod(int value)
    {
        // Zero and positive values get a leading "+", so zero shows "+0".
        _jaugeModText.text = Mathf.Sign(value) == 1 ? "+" + value.ToString() : value.ToString();
    }

    private void HideAwarenessMod()
    {
        _awarenessModText.gameObject.SetActive(false);
    }

    private void HideAwarenessJaugeMod()
    {
        _jaugeModText.gameObject.SetActive(false);
    }

    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.gameObject.SetActive(isOn);
    }
    public void ToggleDetails(bool isOn)
    {
        _details.SetActive(isOn);
    }

    public override void DestroyWidget()
    {
    }
}

public struct AwarenessGaugeTargetStruct
{
    public int gaugeValue;
    public int awarenessValue;

    public AwarenessGaugeTargetStruct(int gaugeValue, int awarenessValue)
    {
        this.gaugeValue = gaugeValue;

        this.awarenessValue = awarenessValue;
    }
}
