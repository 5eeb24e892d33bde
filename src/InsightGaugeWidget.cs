/*
 * Drives the insight gauge shown during a map. AddToInsight adds to the run's currentProwess at
 * once and queues animation steps. Each step jumps the background fill to the new level, tweens
 * the foreground fill toward it and fades a "+N" label. When a fill tween finishes, thresholds
 * reached by currentProwess are struck through in the tooltip, and the reward text and the drop
 * rates in transpositionData are recomputed for the tier picked in Initialize. Awake wires the
 * hover events and may disable the whole object, after which Initialize does nothing.
 * ResetForVictoryMenu stops pending animation and refills the gauge from zero, and
 * DisplayWayOfTheResolute briefly reparents the gauge into an overlay.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Collections;
using Mitevel.Patterns;
using System;



public class InsightGaugeWidget : MonoBehaviour
{

    /// <summary>
    /// The gauge is full at 6 insight: fill is insight / MAX_INSIGHT clamped to 1, so 3 insight
    /// fills it halfway.
    /// </summary>
    public const int MAX_INSIGHT = 6;
    public const int DEPTH_1_INSIGHT = 1;
    public const int DEPTH_2_INSIGHT = 2;
    public const int DEPTH_3_INSIGHT = 3;

    [SerializeField]
    private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField]
    private ProceduralGenerationScriptableObject _procGenSo;

    private AudioManager _audioManager;
    private GameState _gameState;

    private GameDataDatabase _gameDataDb;

    private MapManager _mapManager;

    [Header("Gauge")]
    [SerializeField]
    private Image _currentCommitmentGraphics;
    [SerializeField]
    private Image _currentCommitmentBackground;

    [SerializeField]
    private TextMeshProUGUI _modTm;
    [SerializeField]
    private CanvasGroup _modCg;

    [SerializeField]
    private EventTrigger _eventTrigger;

    [SerializeField]
    private TextMeshProUGUI _depthTm;


    [Header("Animation")]
    [SerializeField]
    private float _gaugeTweenDuration = 1.5f;
    [SerializeField]
    private float _modFadeDuration = 1.5f;

    public int CurrentKnowledgeShards { get; private set; }


    [Header("Tooltip data")]
    [SerializeField]
    private List<InsightThreshold> _thresholdRewards;

    [Header("Tooltip")]
    [SerializeField]
    private GameObject _tooltip;
    [SerializeField]
    private GameObject _tooltipInsightSection;
    [SerializeField]
    private GameObject _insightThresholdDisplayPrefab;
    [SerializeField]
    private Transform _thresholdParent;
    [SerializeField]
    private TextMeshProUGUI _currentInsightVictoryMenuTm;
    [SerializeField]
    private TextMeshProUGUI _currentInsightTm;
    [SerializeField]
    private TextMeshProUGUI _currentGenericRewardsTm;
    [SerializeField]
    private TextMeshProUGUI _tooltipHintTm;

    [Header("Way of the resolute")]
    [SerializeField]
    private CanvasGroup _wayOfTheResoluteCg;
    [SerializeField]
    private TextMeshProUGUI _wayOfTheResoluteTitleTm;

    /// <summary>
    /// Running total the gauge has animated to; it lags behind currentProwess while additions wait
    /// in _queuedAdditions.
    /// </summary>
    private float _currentInsight;

    /// <summary>
    /// Threshold list chosen in Initialize; its indexes match _tooltipThresholdDisplays one to one,
    /// and the fill callback relies on that pairing.
    /// </summary>
    [HideInInspector]
    public List<InsightThreshold> actualThresholds;

    private List<InsightThresholdDisplay> _tooltipThresholdDisplays;

    private TierInformation _tierInformation;

    /// <summary>
    /// Additions waiting for the running animation step, kept in arrival order.
    /// </summary>
    private Queue<float> _queuedAdditions;

    /// <summary>
    /// Non-null while an animation step runs; AddToInsight checks it to decide whether to queue a
    /// new value.
    /// </summary>
    private IEnumerator _routineInProgress;

    private Tween _gaugeTweenInprogress;
    private Tween _modTweenInProgress;

    private SoundObject _insightGaugeFillSfx;

    /// <summary>
    /// Captured in Awake, before any reparenting, so ResetParent can put the widget back in the
    /// same slot.
    /// </summary>
    private Transform _originalParent;
    private int _originalChildIndex;

    private void Awake()
    {
        _gameState = FindObjectOfType<GameState>();
        _gameDataDb = FindObjectOfType<GameDataDatabase>();

        // Without a GameState nothing else is set up, including the queue and the tooltip hooks.
        if (_gameState == null)
        {
            return;
        }
        _queuedAdditions = new Queue<float>(); 
        _audioManager = FindObjectOfType<AudioManager>();

        // Hovering over the gauge shows the tooltip and leaving it hides the tooltip, both through
        // ToggleTooltip.
        EventTrigger.Entry pointerEnterEntry = new()
        {
            eventID = EventTriggerType.PointerEnter
        };
        pointerEnterEntry.callback.AddListener((eventData) => { ToggleTooltip(true); });
        _eventTrigger.triggers.Add(pointerEnterEntry);

        EventTrigger.Entry pointerExitEntry = new()
        {
            eventID = EventTriggerType.PointerExit
        };
        pointerExitEntry.callback.AddListener((eventData) => { ToggleTooltip(false); });
        _eventTrigger.triggers.Add(pointerExitEntry);

        // The insight section appears only once the state is initialized and the map does not hide
        // prowess.
        _tooltipInsightSection.SetActive(_gameState.isInitialized && _gameState?.transpositionData?.patient?.MapData?.hideProwess != true);

        _originalParent = transform.parent;
        _originalChildIndex = transform.GetSiblingIndex();

        // Disabling the object here makes Initialize and ResetForVictoryMenu return early, because
        // both check activeInHierarchy. The object stays off when there is no map data, when the
        // patient state is disabled, when prowess is hidden or when the Insight unlock is not
        // completed.
        if (_gameState?.transpositionData?.patient?.MapData == null
            || _gameState.transpositionData.patient.MapData.disablePatientState
            || _gameState.transpositionData.patient.MapData.hideProwess
            || !_gameState.progressionState.progressionUnlocks.HasCompleted("Insight"))
        {
            gameObject.SetActive(false);
            return;
        }
    }

    public void AddToInsight(float addedValue)
    {
        // Additions are ignored under the same map flags that hide the gauge, so currentProwess is
        // left untouched in those cases.
        if (!_gameState.isInitialized || _gameState.transpositionData == null
            || _gameState.transpositionData.patient.MapData.hideProwess
            || _gameState.transpositionData.patient.MapData.disablePatientState)
        {
            return;
        }
        // The run total is updated immediately; only the visuals wait in the queue.
        _gameState.transpositionData.currentProwess += addedValue;

        // Checking the queue as well as the routine keeps additions in order, so a new value never
        // jumps ahead of ones still waiting.
        if (_routineInProgress != null || _queuedAdditions.Count > 0)
        {
            _queuedAdditions.Enqueue(addedValue);
            return;
        }

        _routineInProgress = CoroutineManager.Instance.CallCoroutine(AddToProwessRoutine(addedValue));
    }

    private IEnumerator AddToProwessRoutine(float addedValue)
    {
        // Example: _currentInsight 2 plus 2 gives 4, for a fill of 4/6 ≈ 0.67. A total of 8 keeps
        // the fill clamped at 1.
        _currentInsight += addedValue;
        float newProwess = Mathf.Min(_currentInsight / MAX_INSIGHT, 1f);
        // The background jumps to the target at once, so the foreground tween visibly catches up
        // to it.
        _currentCommitmentBackground.fillAmount = newProwess;

        _gaugeTweenInprogress = DOTween.To(() => _currentCommitmentGraphics.fillAmount,
            x => _currentCommitmentGraphics.fillAmount = x,
            newProwess,
            _gaugeTweenDuration).OnComplete(ProwessGaugeFillTweenCompleteCallback);

        // The label shows the addition rounded to a whole number, so 0.4 displays as +0.
        DisplayProwessMod(Mathf.RoundToInt(addedValue));

        // Waiting slightly longer than the label fade lets it finish before the next step resets
        // its alpha. With the default durations, the 1.5 s gauge tween has also ended by then.
        yield return new WaitForSeconds(_modFadeDuration + 0.1f);

        // Each step starts the next queued one itself, so the chain runs until the queue is empty
        // and then clears _routineInProgress.
        if (_queuedAdditions.Count > 0)
        {
            _routineInProgress = CoroutineManager.Instance.CallCoroutine(AddToProwessRoutine(_queuedAdditions.Dequeue()));
        }
        else
        {
            _routineInProgress = null;
        }
    }

    private void ProwessGaugeFillTweenCompleteCallback()
    {
        // Thresholds are tested against currentProwess, which already includes queued additions,
        // so they can complete before the gauge visibly reaches them. The IsComplete check makes
        // each threshold count only once toward hitProwessThresholds.
        for (int i = 0; i < actualThresholds.Count; i++)
        {
            if (actualThresholds[i].insightThreshold <= _gameState.transpositionData.currentProwess && !_tooltipThresholdDisplays[i].IsComplete)
            {
                _tooltipThresholdDisplays[i].Complete();
                _gameState.transpositionData.hitProwessThresholds++;
            }
        }

        // The cast truncates, so a prowess of 3.9 is shown and rewarded as 3.
        UpdateInsightText((int)_gameState.transpositionData.currentProwess);
    }

    private void DisplayProwessMod(int addedValue)
    {
        _modTm.text = "+" + addedValue.ToString();
        _modCg.alpha = 1f;

        _modTweenInProgress = _modCg.DOFade(0f, _modFadeDuration);
    }

    private void ToggleTooltip(bool state)
    {
        // No tooltip appears while the patient state is disabled.
        if (_gameState.transpositionData?.patient?.MapData?.disablePatientState == true)
        {
            return;
        }

        _tooltip.SetActive(state);
    }


    public void Initialize(MapManager mapManager)
    {
        _mapManager = mapManager;

        // Awake may have disabled the object, in which case only the map manager is stored.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // Map-specific thresholds take priority; the serialized _thresholdRewards are used when
        // NullOrEmpty reports the map's list as null or empty.
        actualThresholds = _gameState.transpositionData.patient.MapData.insightThresholdRewards.NullOrEmpty() ? _thresholdRewards : _gameState.transpositionData.patient.MapData.insightThresholdRewards;

        _tooltipThresholdDisplays = new List<InsightThresholdDisplay>();

        // One display is created per threshold, in list order, and each starts locked because
        // victoryMenu is passed as false.
        for (int i = 0; i < actualThresholds.Count; i++)
        {
            InsightThresholdDisplay display = Instantiate(_insightThresholdDisplayPrefab, _thresholdParent).GetComponent<InsightThresholdDisplay>();
            display.Display(actualThresholds[i], _gameDataDb, false);
            _tooltipThresholdDisplays.Add(display);
        }

        // The tier from GetTier is cast to int and halved with integer division to index
        // tierRanges, so tiers 4 and 5 both read entry 2.
        _tierInformation = _procGenSo.tierRanges[(int)_procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) / 2];

        // Starting at zero insight sets the base drop rates of 0.02 and 0.1 before any gain.
        UpdateInsightText(0);
    }

    public void ResetForVictoryMenu(float gaugeTweenDurationOverride, Action callback)
    {
        if (!gameObject.activeInHierarchy || !_gameState.isInitialized)
        {
            return;
        }

        // The running animation step, its sound and both tweens are stopped before the gauge is
        // cleared.
        if (_routineInProgress != null)
        {
            CoroutineManager.Instance.BreakCoroutine(_routineInProgress);
        }

        if (_insightGaugeFillSfx != null)
        {
            _audioManager.ReleaseSoundObject(_insightGaugeFillSfx);
        }

        if (_gaugeTweenInprogress.IsActive())
        {
            _gaugeTweenInprogress.Kill();
        }

        if (_modTweenInProgress.IsActive())
        {
            _modTweenInProgress.Kill();
        }


        _currentCommitmentBackground.fillAmount = 0f;
        _currentCommitmentGraphics.fillAmount = 0f;

        _modCg.alpha = 0f;

        // The fill comes from currentProwess rather than _currentInsight, so it includes additions
        // that were still queued.
        float newProwess = Mathf.Min(_gameState.transpositionData.currentProwess / MAX_INSIGHT, 1f);

        if (newProwess > 0)
        {
            _insightGaugeFillSfx = _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Insight gauge fill");

            // The duration scales with the fill: an override of 2 with prowess 3 gives a fill of
            // 0.5 and a 1 s tween. SetUpdate(true) keeps the tween running while the time scale is
            // zero.
            _gaugeTweenInprogress = DOTween.To(() => _currentCommitmentGraphics.fillAmount,
                x => _currentCommitmentGraphics.fillAmount = x,
                newProwess,
                gaugeTweenDurationOverride * newProwess).SetUpdate(true).OnComplete(() =>
                {
                    callback?.Invoke();

                    if (_insightGaugeFillSfx != null)
                    {
                        _audioManager.ReleaseSoundObject(_insightGaugeFillSfx);
                    }
                }
            );
        }
        else
        {
            // With no prowess the callback fires at once, with no sound and no tween.
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Lets callers poll whether the overlay sequence is still running.
    /// </summary>
    public bool IsWayOfTheResoluteFeedbackUp { get; private set; } = false;

    public void DisplayWayOfTheResolute(Action callback)
    {
        IsWayOfTheResoluteFeedbackUp = true;
        CoroutineManager.Instance.CallCoroutine(DisplayWayOfTheResoluteRoutine(callback));
    }

    private IEnumerator DisplayWayOfTheResoluteRoutine(Action callback)
    {
        // The widget moves under the overlay so it is shown along with it; ResetParent later
        // restores the slot captured in Awake.
        ChangeParent(_wayOfTheResoluteCg.transform);
        _wayOfTheResoluteCg.alpha = 0f;
        _wayOfTheResoluteCg.gameObject.SetActive(true);

        // The heading uses the current room's InsightValue from the map manager stored in
        // Initialize, so Initialize must have run first.
        _wayOfTheResoluteTitleTm.text = LocUtility.Instance.GetLocStringText("label_InsightGain").Replace("{value}", _mapManager.GetCurrentRoom().InsightValue.ToString());

        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Subconscious depths");

        _wayOfTheResoluteCg.DOFade(1f, _uiGraphicsSo.wayOfTheResoluteFadeInDur);
        // WaitForSeconds uses scaled time, and these fades use DOTween's default update, unlike
        // the unscaled victory-menu tween.
        yield return new WaitForSeconds(_uiGraphicsSo.wayOfTheResoluteFadeInDur + _uiGraphicsSo.wayOfTheResoluteStayDur);

        _wayOfTheResoluteCg.DOFade(0f, _uiGraphicsSo.wayOfTheResoluteFadeOutDur);
        yield return new WaitForSeconds(_uiGraphicsSo.wayOfTheResoluteFadeOutDur);

        _wayOfTheResoluteCg.gameObject.SetActive(false);
        IsWayOfTheResoluteFeedbackUp = false;
        ResetParent();

        // The callback runs only after the overlay is hidden and the widget is reparented back.
        callback?.Invoke();
    }

    private void UpdateInsightText(int insight)
    {
        _currentInsightTm.text = insight.ToString();
        _currentInsightVictoryMenuTm.text = insight.ToString();

        // The product is truncated to a whole shard count, while the displayed text below uses the
        // untruncated product.
        CurrentKnowledgeShards = (int)(_tierInformation.knowledgeShardsPerInsight * insight);

        // Example: an enemyDropRatePerInsight of 1.5 at insight 4 gives 0.02 + 0.06 = 0.08, which
        // is shown below as 8. At zero insight the rates stay at 0.02 and 0.1.
        _gameState.transpositionData.enemyDropRate = 0.02f + _tierInformation.enemyDropRatePerInsight * insight * 0.01f;
        _gameState.transpositionData.bossDropRate = 0.1f + _tierInformation.bossDropRatePerInsight * insight * 0.01f;


        // Each placeholder in the localized template is replaced in turn. The current-rewards text
        // shows the totals at this insight, while the hint text shows the raw per-insight amounts.
        _currentGenericRewardsTm.text = LocUtility.Instance.GetLocStringText("insightReward_genericCurrent");
        _currentGenericRewardsTm.text = _currentGenericRewardsTm.text.Replace("{knowledgeShards}", (_tierInformation.knowledgeShardsPerInsight * insight).ToString());
        _currentGenericRewardsTm.text = _currentGenericRewardsTm.text.Replace("{enemyDropRate}", Mathf.RoundToInt(_gameState.transpositionData.enemyDropRate * 100).ToString());
        _currentGenericRewardsTm.text = _currentGenericRewardsTm.text.Replace("{bossDropRate}", Mathf.RoundToInt(_gameState.transpositionData.bossDropRate * 100).ToString());

        _tooltipHintTm.text = LocUtility.Instance.GetLocStringText("insightReward_generic");
        _tooltipHintTm.text = _tooltipHintTm.text.Replace("{knowledgeShards}", _tierInformation.knowledgeShardsPerInsight.ToString());
        _tooltipHintTm.text = _tooltipHintTm.text.Replace("{enemyDropRate}", _tierInformation.enemyDropRatePerInsight.ToString());
        _tooltipHintTm.text = _tooltipHintTm.text.Replace("{bossDropRate}", _tierInformation.bossDropRatePerInsight.ToString());
    }

    /// <summary>
    /// Unlike ResetParent, this leaves the sibling index wherever SetParent places it.
    /// </summary>
    public void ChangeParent(Transform newParent)
    {
        transform.SetParent(newParent);
    }

    public void ResetParent()
    {
        transform.SetParent(_originalParent);
        transform.SetSiblingIndex(_originalChildIndex);
    }

    /// <summary>
    /// Only changes the depth label; insight and rewards are unaffected.
    /// </summary>
    public void UpdateDepth(int depth)
    {
        _depthTm.text = LocUtility.Instance.GetLocStringText("label_depth").Replace("{value}", depth.ToString());
    }
}
