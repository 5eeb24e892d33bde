/*
 * Draws an entity's instant slots as a row of icons, plus a popup showing the change in available
 * instants. For non-objective entities it also shows the team, elite and objective markers.
 * Initialize fetches child references and builds one Unavailable slot per maximum instant. Each
 * Update call reads the instant attributes and either starts the UpdateAP coroutine or, if a run
 * is active, queues the values. UpdateAP restyles the slots one at a time with short pauses,
 * commits the new counts, then starts the next queued update. Updates therefore play in arrival
 * order, and each one is compared against the counts stored by the run before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;


public class APWidget : EntityBoundWidget
{
    #region Constructor
    
    /// <summary>
    /// Only stores the dependencies. Initialize creates the slot list and the queue, so it must run
    /// before Update.
    /// </summary>
    public APWidget(
        TranspositionActor entity,
        IsometricTransform entityTransform,
        GameObject instantsObjectTemplate,
        UIGraphicsScriptableObject uiGraphicsSo,
        IconsScriptableObject iconsSo,
        bool isObjective,
        UIManager uiManager,
        TranspositionObjectivesManager objectivesManager)
    {
        Type = "Instants widget";
        this.entity = entity;
        this.entityTransform = entityTransform;
        _instantsObjectTemplate = instantsObjectTemplate;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;
        IsObjectiveEntity = isObjective;
        _uiManager = uiManager;
        _objectivesManager = objectivesManager;
    }
    
    #endregion
    
    #region ARRANGEMENT CONSTANTS

    /// <summary>
    /// Slot i sits at -0.13 + spacing * i. For example, non-objective slot 3 is at -0.13 + 0.231 =
    /// 0.101.
    /// </summary>
    private const float SPACE_BETWEEN_WIDGETS = 0.077f;
    private const float SPACE_BETWEEN_WIDGETS_OBJECTIVE = 13f;
    /// <summary>
    /// Seconds to pause after each slot whose ChangeState call returned true, which staggers the
    /// visible changes.
    /// </summary>
    private const float DELAY_BETWEEN_STATECHANGES = 0.05f;

    #endregion

    #region VARIABLES

    private UIGraphicsScriptableObject _uiGraphicsSo;

    private IconsScriptableObject _iconsSo;

    private UIManager _uiManager;
    private TranspositionObjectivesManager _objectivesManager;

    private GameObject _instantsObjectTemplate;

    // Characters generated depending on Instant spots.
    private List<UIWidgetInstant> _instants;
    /// <summary>
    /// Counts committed at the end of each UpdateAP pass. The next pass is compared against these
    /// to find what changed.
    /// </summary>
    private int _maxInstants;
    private int _usedInstants;
    private int _availableInstants;
    private int _chargedInstants;

    private CanvasGroup _instantModCg;
    private RectTransform _instantModRt;
    private TextMeshProUGUI _instantModText;

    // Used to mark Elite entities.
    private GameObject _eliteDecorations;

    // Entity type icon and color
    private Image _entityTypeIcon;
    
    // Entity objective marker
    private Image _objectiveIcon;

    /// <summary>
    /// Holds attribute snapshots that arrive while a run is active. Each finishing run dequeues one
    /// of them.
    /// </summary>
    private Queue<APUpdateData> _queuedUpdates;
    private int _queuedUpdateCount;
    /// <summary>
    /// Set from the start of a run until the queue is drained.
    /// </summary>
    private bool _isAlreadyRunningUpdate;

    /// <summary>
    /// Holds the popup's scale-in tween at first, then the fade tween that replaces it.
    /// </summary>
    private Tween _instantModUpdateTween;

    #endregion
    #region INITIALIZATION

    public override void Initialize(RectTransform graphicTransform)
    {
        DISPLAY_OFFSET = _uiGraphicsSo.instantWidgetOffset;
        this.graphicTransform = graphicTransform;
        
        // The "Instant mod" child, with a CanvasGroup and a TextMeshProUGUI, is required.
        _instantModRt = graphicTransform.Find("Instant mod").GetComponent<RectTransform>();
        _instantModCg = _instantModRt.GetComponent<CanvasGroup>();
        
        // Only non-objective entities look up these markers. InitializeEntity returns early for
        // objective entities, which therefore never touch the null fields.
        if(!entity.IsObjective)
        {
            _eliteDecorations = graphicTransform.Find("Elite decor").gameObject;
            _entityTypeIcon = graphicTransform.Find("Diamond").Find("Icon").GetComponent<Image>();
            _objectiveIcon = graphicTransform.Find("Objective icon").GetComponent<Image>();
        }

        _instantModText = _instantModRt.GetComponentInChildren<TextMeshProUGUI>();
        _instantModRt.gameObject.SetActive(false);

        Image mask = graphicTransform.Find("Diamond")?.GetComponent<Image>();
        Image maskOutline = mask?.transform?.Find("Outline")?.GetComponent<Image>();
        // The fill is black in every case. The outline is green for team 0; other teams get the
        // quality colour above NORMAL and pink otherwise.
        if (mask != null && maskOutline != null)
        {
            if (entity.Team == 0)
            {
                mask.color = Color.black;
                maskOutline.color = _uiGraphicsSo.positiveGreen;
            }
            else
            {
                if (entity.Quality > Quality.NORMAL)
                {
                    var color = _uiGraphicsSo.GetQualityColor(entity.Quality);
                    mask.color = Color.black;
                    maskOutline.color = color;
                }
                else
                {
                    mask.color = Color.black;
                    maskOutline.color = _uiGraphicsSo.highlightPink;
                }
            }
        }

        _instants = new List<UIWidgetInstant>();
        _queuedUpdates = new Queue<APUpdateData>();

        // Must come after the list is created, because it appends slots to that list.
        InitializeInstants();

        UpdatePosition(false);
        ToggleDisplay(true);
    }
    

    /// <summary>
    /// Relies on the references set in Initialize, so it has to be called after Initialize.
    /// </summary>
    public void InitializeEntity()
    {
        if (entity.IsObjective) return;
        _eliteDecorations.SetActive(entity.IsElite);
        _objectiveIcon.gameObject.SetActive(_objectivesManager.IsEntityObjective(entity));

        if (entity.Team == 0)
        {
            _entityTypeIcon.sprite = _iconsSo.GetEntityTypeIcon("Ally");
            _entityTypeIcon.color = _uiGraphicsSo.positiveGreen;
        }
        else
        {
            _entityTypeIcon.sprite = entity.IsElite ?
                _iconsSo.GetEntityTypeIcon("Elite") : _iconsSo.GetEntityTypeIcon("Enemy");
            _entityTypeIcon.color = _uiGraphicsSo.highlightPink;
        }
    }

    private void InitializeInstants()
    {
        // The slot count is the "Available instants" attribute's MaxValue, truncated to an int.
        int maxValue = (int)entity.GetAttribute("Available instants").MaxValue;

        float startingPos = -0.13f;
        var spacing = IsObjectiveEntity ? SPACE_BETWEEN_WIDGETS_OBJECTIVE : SPACE_BETWEEN_WIDGETS;

        for (int i = 0; i < maxValue; i++)
        {
            var instantT = UnityEngine.Object.Instantiate(_instantsObjectTemplate, graphicTransform).GetComponent<Image>();
            var uiInstant = new UIWidgetInstant(instantT);
            uiInstant.image.rectTransform.anchoredPosition = new Vector2(startingPos + spacing * i, 0);

            _instants.Add(uiInstant);
            uiInstant.ChangeState(UIWidgetInstant.InstantState.Unavailable, _uiGraphicsSo, true, false);
        }

        _maxInstants = maxValue;
        // Counts start at zero, so the first Update sees every populated slot as changed and
        // animates it.
        _availableInstants = 0;
        _chargedInstants = 0;
        _usedInstants = 0;
    }

    #endregion
    #region UPDATE INSTANTS

    /// <summary>
    /// Restyles slots from the committed counts to the new ones, then commits the new values and
    /// hands off to the next queued update.
    /// </summary>
    private IEnumerator UpdateAP(int newMaxInstants, int newChargedInstants, int newAvailableInstants, int newUsedInstants)
    {
        // Return if there is no change to report.
        if (newMaxInstants == _maxInstants && newUsedInstants == _usedInstants &&
            newChargedInstants == _chargedInstants && newAvailableInstants == _availableInstants)
        {
            // Even a no-op pass drains the queue, so a redundant snapshot does not stall the
            // updates queued behind it.
            if (_queuedUpdates.Count > 0)
            {
                var newUpdate = _queuedUpdates.Dequeue();
                CoroutineManager.Instance.CallCoroutine(UpdateAP(newUpdate.newMaxInstants,
                    newUpdate.newChargedInstants, newUpdate.newAvailableInstants, newUpdate.newUsedInstants));
            }
            else
            {
                _isAlreadyRunningUpdate = false;
            }
            yield break;
        }

        // Update mod text:
        if (newAvailableInstants != _availableInstants)
            CoroutineManager.Instance.CallCoroutine(InstantModDisplayRoutine(newAvailableInstants));

        // Flags instant activity on this entity's widget container for the configured duration.
        _uiManager.ToggleEntityWidgetCg(
                entity,
                EntityWidgetContainer.EntityActivity.instantChange,
                true,
                _uiGraphicsSo.instantWidgetActivityDuration);

        // Slots are added when the maximum has grown since initialization.
        var spacing = IsObjectiveEntity ? SPACE_BETWEEN_WIDGETS_OBJECTIVE : SPACE_BETWEEN_WIDGETS;
        // Adds slots when the maximum rises above the number built so far. Slots are never removed
        // when it drops.
        for (int i = _instants.Count; i < newMaxInstants; i++)
        {
            var instantT = UnityEngine.Object.Instantiate(_instantsObjectTemplate, graphicTransform).GetComponent<Image>();
            var uiInstant = new UIWidgetInstant(instantT);
            uiInstant.image.rectTransform.anchoredPosition = new Vector2(-0.13f + spacing * i, 0);
            _instants.Add(uiInstant);
            uiInstant.ChangeState(UIWidgetInstant.InstantState.Unavailable, _uiGraphicsSo, true, false);
        }

        // Use both for loop to animate iconic changes using both ends.
        int tmpUsedInstants = 0;
        var playSound = false;

        // Iterate backwards when consuming available instants, to start the UI updating from the end
        var iterateBackwards = newUsedInstants >= _usedInstants && !(newAvailableInstants > _availableInstants);

        // Walks the slots counted by the previously committed maximum.
        for (int index = 0; index < _maxInstants; index++)
        {
            // Once the entity is dead, the routine stops at once without committing counts or
            // starting a queued update.
            if (entity.IsDead)
                yield break;

            // Goes backwards when used did not drop and available did not rise. For example,
            // spending one instant (used 0→1, available 3→2) with a maximum of 4 visits slots 3,
            // 2, 1, 0, so the change animates from the far end.
            int position = iterateBackwards ? (_maxInstants - index - 1) : index;

            // Slots are banded as Charged, then Available, then Used, then Unavailable. For
            // example, charged 1, available 2, used 1 and max 5 give slot 0 Charged, slots 1–2
            // Available, slot 3 Used and slot 4 Unavailable.
            if (position < newChargedInstants)
            {
                playSound = _instants[position].ChangeState(UIWidgetInstant.InstantState.Charged,
                    _uiGraphicsSo, false, false);
            }
            else if (position < newChargedInstants + newAvailableInstants)
            {
                playSound = _instants[position].ChangeState(UIWidgetInstant.InstantState.Available,
                    _uiGraphicsSo, false, false);
            }
            else if (position < newChargedInstants + newAvailableInstants + newUsedInstants)
            {
                // Used slots are filled from the top of the used band downward, counted by
                // tmpUsedInstants, whatever the loop direction. For example, charged 1, available
                // 1 and used 2 make the first Used hit write slot 3 and the next one slot 2.
                playSound = _instants[newChargedInstants + newAvailableInstants + newUsedInstants - tmpUsedInstants - 1].ChangeState(UIWidgetInstant.InstantState.Used,
                    _uiGraphicsSo, false, false);
                tmpUsedInstants++;
            }
            else
            {
                playSound = _instants[position].ChangeState(UIWidgetInstant.InstantState.Unavailable,
                    _uiGraphicsSo, false, false);
            }

            // Only pauses when the slot actually changed, so unchanged slots pass without delay.
            if (playSound)
            {
                yield return new WaitForSeconds(DELAY_BETWEEN_STATECHANGES);
            }
        }

        // Committing here is what later passes and the no-change check compare against.
        _maxInstants = newMaxInstants;
        _chargedInstants = newChargedInstants;
        _availableInstants = newAvailableInstants;
        _usedInstants = newUsedInstants;

        // Each run starts the next queued update itself, which keeps runs sequential without an
        // external loop.
        if (_queuedUpdates.Count > 0)
        {
            var newUpdate = _queuedUpdates.Dequeue();
            CoroutineManager.Instance.CallCoroutine(UpdateAP(newUpdate.newMaxInstants,
                newUpdate.newChargedInstants, newUpdate.newAvailableInstants, newUpdate.newUsedInstants));
        }
        else
        {
            _isAlreadyRunningUpdate = false;
        }
    }

    private IEnumerator InstantModDisplayRoutine(int newAvailableInstants)
    {
        var delta = newAvailableInstants - _availableInstants;

        // Stops a popup that is still running and hides it, so rapid changes restart the popup
        // instead of stacking tweens.
        if(_instantModUpdateTween?.IsActive() ?? false)
        {
            InstantModDisplayOnComplete();
            _instantModUpdateTween.Kill();
        }

        // A delta of zero would leave the previous text. UpdateAP only calls this routine when the
        // available count differs.
        if (delta > 0)
        {
            _instantModText.text = "+" + delta;
        }
        else if (delta < 0)
        {
            _instantModText.text = delta.ToString();
        }
        _instantModRt.gameObject.SetActive(true);
        _instantModRt.localScale = Vector3.zero;
        _instantModCg.alpha = 1f;
        
        // Pops in over 0.25 s, fades over 2 s, then hides. The stored tween is swapped to the
        // fade, so the kill above stops whichever phase is running.
        _instantModUpdateTween = _instantModRt.DOScale(1f, 0.25f).OnComplete(() => 
        {
            _instantModUpdateTween = _instantModCg.DOFade(0f, 2f).OnComplete(() => 
            {
                InstantModDisplayOnComplete();
            });
        });
        yield break;
    }

    private void InstantModDisplayOnComplete()
    {
        _instantModRt.gameObject.SetActive(false);
    }

    #endregion

    #region HELPER METHODS

    private float ReturnZeroPosition(int tmpMaxInstants)
    {
        return -0.0385f * (tmpMaxInstants - 1) ;
    }

    #endregion
    #region UPDATE POSITION

    /// <summary>
    /// Re-reads the offset from the graphics settings each time this hook runs.
    /// </summary>
    protected override void UpdatePositionInternal()
    {
        DISPLAY_OFFSET = _uiGraphicsSo.instantWidgetOffset;
    }

    #endregion
    #region UPDATE FUNCTION

    /// <summary>
    /// Entry point for refreshing the slots. It reads the current attribute values each call.
    /// </summary>
    public void Update(TranspositionActor entity)
    {
        // Per Initialize's comment in the effect widget, false means an instant move. Here
        // non-objective entities slide, while objective entities snap.
        UpdatePosition(!entity.IsObjective);


        // Max comes from MaxValue and the other three from CurrentValue, all truncated to int.
        int newMaxInstants = (int)entity.GetAttribute("Available instants").MaxValue;
        int newChargedInstants = (int)entity.GetAttribute("Charged instants").CurrentValue;
        int newAvailableInstants = (int)entity.GetAttribute("Available instants").CurrentValue;
        int newUsedInstants = (int)entity.GetAttribute("Used instants").CurrentValue;
        
        // While a run is active, the snapshot waits in the queue. Because every snapshot is
        // queued, each intermediate state still plays in turn.
        if (_isAlreadyRunningUpdate)
        {
            APUpdateData prevUpdate = new APUpdateData(newMaxInstants, newChargedInstants, newAvailableInstants, 
                newUsedInstants);
            _queuedUpdates.Enqueue(prevUpdate);
        }
        else
        {
            _isAlreadyRunningUpdate = true;
            CoroutineManager.Instance.CallCoroutine(UpdateAP(newMaxInstants, newChargedInstants, newAvailableInstants, newUsedInstants));
        }
    }

    #endregion
}
