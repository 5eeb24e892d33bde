/*
 * Shows a panel of unlock conditions, one row per unlockable entity, and slides a details panel in
 * and out to draw attention to changes. Awake gathers the row widgets, Initialize supplies the
 * managers and parks the details panel, and Populate must run before any per-entity call, because
 * it builds the entity-ID-to-row lookup those calls index into. The UpdateEntity, UnlockEntity,
 * FailEntity and OpenEntity calls change one row each and show the details. The exclamation mark
 * and glow flag an unlocked, still usable entity outside combat. Clicks are forwarded to a single
 * attached observer as a camera-centering request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Transposition;
using Mitevel.Patterns;
using Mitevel.Utility;
using Action = System.Action;

public class UnlockConditionManagerWidget : MonoBehaviour, ICallbackSubject
{
    [Header("Dependencies")]
    [SerializeField] UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] IconsScriptableObject _iconsSo;
    [SerializeField] GameObject _mainGo;
    [SerializeField] Transform _conditionWidgetsParent;
    [SerializeField] RectTransform _detailsRt;
    [SerializeField] CanvasGroup _detailsCg;
    [SerializeField] CanvasGroup _mainCg;
    [SerializeField] UIUtility.GraphicGroup _blueGraphics;
    [SerializeField] UIUtility.GraphicGroup _goldenGraphics;
    [SerializeField] Image _glowImg;
    [SerializeField] Image _exclamationMarkImg;

    [Header("Animation")]
    [SerializeField] float _hiddenDetailsXPos;
    [SerializeField] float _displayedDetailsXPos;

    [SerializeField] float _hideDetailsAnimDur;
    [SerializeField] float _displayDetailsAnimDur;
    
    [SerializeField] float _unfocusedConditionAlpha;
    [SerializeField] float _updateAnimDuration;

    UIManager _uiManager;
    TurnBasedEncounterManager _tbeManager;
    MapManager _mapManager;

    /// <summary>
    /// Row widgets in child order; the row at index i serves the entity at index i in Populate.
    /// </summary>
    List<UnlockConditionManagerWidgetCondition> _conditionWidgets;
    /// <summary>
    /// Rebuilt by each Populate; the per-entity methods index it directly, so an ID that was never
    /// populated throws KeyNotFoundException, except in OpenEntity, which checks first.
    /// </summary>
    Dictionary<EntityID, UnlockConditionManagerWidgetCondition> _conditionWidgetsDict;
    List<TranspositionEntity> _unlockableEntities;

    Tween _detailsPosTween;
    Tween _detailsAlphaTween;
    
    IEnumerator _autoHideRoutine;

    ICallbackObserver callbackObserver;

    void Awake()
    {
        _conditionWidgetsDict = new Dictionary<EntityID, UnlockConditionManagerWidgetCondition>();
        _conditionWidgets = new List<UnlockConditionManagerWidgetCondition>();
        for (int i = 0; i < _conditionWidgetsParent.childCount; i++)
        {
            _conditionWidgets.Add(_conditionWidgetsParent.GetChild(i).GetComponent<UnlockConditionManagerWidgetCondition>());
        }
    }

    public void Initialize(UIManager uiManager, TurnBasedEncounterManager tbeManager, MapManager mapManager)
    {
        _uiManager = uiManager;
        _tbeManager = tbeManager;
        _mapManager = mapManager;
        // Starts the details panel at its hidden x so the first show slides it in.
        _detailsRt.anchoredPosition = new Vector2(_hiddenDetailsXPos, _detailsRt.anchoredPosition.y);
    }

    public void Populate(List<TranspositionEntity> unlockableEntities)
    {
        // UpdateEntity sets this back to true for each populated entity, so the panel stays
        // non-interactable only when there is nothing to show.
        _mainCg.interactable = false;
        _unlockableEntities = new List<TranspositionEntity>();
        if (unlockableEntities != null)
        {
            _unlockableEntities.AddRange(unlockableEntities);
        }
        
        // A null or empty list hides the whole widget; the copy above still leaves an empty list,
        // so the later NullOrEmpty checks return early.
        if (unlockableEntities.NullOrEmpty())
        {
            _mainGo.SetActive(false);
            return;
        }

        _blueGraphics.SetColor(_uiGraphicsSo.chargedInstant);
        _goldenGraphics.SetColor(_uiGraphicsSo.objectiveGold);
        _mainGo.SetActive(true);
        _conditionWidgetsDict.Clear();
        for (int i = 0; i < _conditionWidgets.Count; i++)
        {
            // Rows beyond the entity count are hidden. Entities beyond the row count get no row:
            // with 3 rows and 5 entities, only the first 3 are shown.
            if (i >= unlockableEntities.Count)
            {
                _conditionWidgets[i].Toggle(false, null);
            }
            else
            {
                // Add throws on a duplicate entity ID. The reward icon uses the same index i into
                // the current room's ConditionalRewardTypes, so that list must have at least as
                // many entries as the rows being filled.
                _conditionWidgetsDict.Add(unlockableEntities[i].EID, _conditionWidgets[i]);
                _conditionWidgets[i].Toggle(true, _iconsSo.GetSecondaryObjectiveRewardIcon(_mapManager.GetCurrentRoom().ConditionalRewardTypes[i]));
                UpdateEntity(unlockableEntities[i]);
            }
        }
        // Shows the details panel once after the rows are filled. It hides again after
        // _updateAnimDuration seconds.
        DisplayDetails(null, _updateAnimDuration);
        _exclamationMarkImg.gameObject.SetActive(false);
        _glowImg.gameObject.SetActive(false);
    }
    
    public void ToggleCombat(bool state)
    {
        if (_unlockableEntities.NullOrEmpty())
        {
            return;
        }
        
        if (!state)
        {
            // Leaving combat raises the indicators only if some entity is unlocked and has not yet
            // reached its trigger limit.
            if (_unlockableEntities.Find(x => x.StatusComponent.UnlockCondition.unlocked && !x.Interaction.HasReachedTriggerLimit) != null)
            {
                _exclamationMarkImg.gameObject.SetActive(true);
                _glowImg.gameObject.SetActive(true);
            }
        }
        
        if (state)
        {
            _exclamationMarkImg.gameObject.SetActive(false);
            _glowImg.gameObject.SetActive(false);
        }
    }

    public void UpdateEntity(TranspositionEntity entity)
    {
        _mainCg.interactable = true;
        string unlockCondText = UnlockConditionWidget.GetUnlockConditionText(entity.StatusComponent.UnlockCondition);
        _conditionWidgetsDict[entity.EID].UpdateCondition(unlockCondText);
        DisplayDetails(entity, _updateAnimDuration);
    }

    public void UnlockEntity(TranspositionEntity entity)
    {
        // The indicators appear at once only outside combat; inside combat they wait for
        // ToggleCombat(false).
        _conditionWidgetsDict[entity.EID].Unlock("Unlocked");
        DisplayDetails(entity, _updateAnimDuration);
        if (_tbeManager.IsOutOfCombat)
        {
            _exclamationMarkImg.gameObject.SetActive(true);
            _glowImg.gameObject.SetActive(true);
        }
    }

    public void FailEntity(TranspositionEntity entity)
    {
        string unlockCondText = UnlockConditionWidget.GetUnlockConditionText(entity.StatusComponent.UnlockCondition);
        _conditionWidgetsDict[entity.EID].Fail(unlockCondText);
        DisplayDetails(entity, _updateAnimDuration);
        // Once every entity has either failed or hit its trigger limit, nothing is left to do, so
        // the whole widget is greyed out.
        if (_unlockableEntities.Find(x => !x.StatusComponent.UnlockCondition.hasFailed && !x.Interaction.HasReachedTriggerLimit) == null)
        {
            TriggerFullCompletionFeedback();
        }
    }

    public void OpenEntity(TranspositionEntity entity)
    {
        if (!_conditionWidgetsDict.ContainsKey(entity.EID))
        {
            return;
        }

        _conditionWidgetsDict[entity.EID].Open();
        // After a single Populate this guard can only pass when the dictionary has entries.
        if (_unlockableEntities.NullOrEmpty())
        {
            return;
        }
        
        if (_unlockableEntities.Find(x => !x.StatusComponent.UnlockCondition.hasFailed && !x.Interaction.HasReachedTriggerLimit) == null)
        {
            TriggerFullCompletionFeedback();
        }
    }

    void TriggerFullCompletionFeedback()
    {
        // Clears the indicators and paints both colour groups dark grey. Populate restores the
        // blue and gold colours.
        _exclamationMarkImg.gameObject.SetActive(false);
        _glowImg.gameObject.SetActive(false);
        _blueGraphics.SetColor(_uiGraphicsSo.labelDarkGrey);
        _goldenGraphics.SetColor(_uiGraphicsSo.labelDarkGrey);
    }
    
    void DisplayDetails(TranspositionEntity focusedEntity, float duration)
    {
        // Stops any running slide or fade so the new animation starts from the current position
        // and alpha.
        Utility.TryKillTween(_detailsPosTween);
        Utility.TryKillTween(_detailsAlphaTween);
        
        if (_autoHideRoutine != null)
        {
            CoroutineManager.Instance.BreakCoroutine(_autoHideRoutine);
        }

        // The slide and fade use _displayDetailsAnimDur. The duration argument controls only how
        // long the panel stays visible.
        _detailsPosTween = _detailsRt.DOAnchorPosX(_displayedDetailsXPos, _displayDetailsAnimDur);
        _detailsAlphaTween = _detailsCg.DOFade(1, _displayDetailsAnimDur);

        // A positive duration schedules an automatic hide. Hover passes -1, so the panel then
        // stays until OnPointerExit.
        if (duration > 0)
        {
            CoroutineManager.Instance.CallCoroutine(AutoHideDetailsRoutine(duration));
        }
    }

    IEnumerator AutoHideDetailsRoutine(float duration)
    {
        yield return new WaitForSeconds(duration);
        HideDetails();
    }

    void HideDetails()
    {
        Utility.TryKillTween(_detailsPosTween);
        Utility.TryKillTween(_detailsAlphaTween);
        
        if (_autoHideRoutine != null)
        {
            CoroutineManager.Instance.BreakCoroutine(_autoHideRoutine);
        }
        
        // Mirrors DisplayDetails: slides back to the hidden x and fades to 0 over
        // _hideDetailsAnimDur.
        _detailsPosTween = _detailsRt.DOAnchorPosX(_hiddenDetailsXPos, _hideDetailsAnimDur);
        _detailsAlphaTween = _detailsCg.DOFade(0, _hideDetailsAnimDur);
    }

    public void OnPointerEnter()
    {
        if (!_mainGo.activeInHierarchy)
        {
            return;
        }
        
        DisplayDetails(null, -1);
    }

    public void OnPointerExit()
    {
        if (!_mainGo.activeInHierarchy)
        {
            return;
        }

        HideDetails();
    }

    public void OnPointerClick()
    {
        if (!_mainGo.activeInHierarchy)
        {
            return;
        }
        
        // Only the first key of the lookup is used, so a click centers on a single entity even
        // when several rows are shown.
        EntityID entityId = _conditionWidgetsDict.Keys.FirstOrDefault();
        if (entityId == null || !entityId.IsReal())
        {
            return;
        }
        
        // Clicks are ignored when input is locked above the camera-only level.
        if (Singleton<GameFlowManager>.Instance.InputLockLevel > InputLockLevel.CAMERA_ONLY)
        {
            return;
        }
        
        // The entity is fetched from the encounter manager by ID; if the lookup returns null,
        // nothing is sent.
        TranspositionEntity entity = _tbeManager.GetEntity(entityId);
        if (entity != null)
        {
            // Sent through CallbackNotify, so it is dropped when no observer is attached.
            CallbackNotify(AudioVisualEventOrchestrator.CENTER_CAMERA_ON_ENTITY, entity, null);
        }
    }

    public void Attach(ICallbackObserver observer)
    {
        // Only one observer is held; attaching another replaces it.
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        // Clears the observer whichever observer is passed.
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
