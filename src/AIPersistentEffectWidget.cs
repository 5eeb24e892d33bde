/*
 * Shows a row of icons for an entity's lasting status effects and keeps that row in step with the
 * entity's status component. UpdateEffects starts a coroutine that waits for any earlier run to
 * finish. The run then spawns an icon for each new effect tag, fades out icons whose tag has gone,
 * refreshes the remaining ones, and finally rescales and slides every icon into its slot. Each
 * icon is a PersistentEffect that owns its prefab instance, its stack counter and its hover
 * tooltip hooks. Objective entities use their own layout constants and a larger icon cap.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;

using TMPro;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Transposition.Attributes;


public class AIPersistentEffectWidget : EntityBoundWidget
{
    #region Constructor

    /// <summary>
    /// Only stores the dependencies. The icon list is created in Initialize, so Initialize must run
    /// before UpdateEffects, which reads that list.
    /// </summary>
    public AIPersistentEffectWidget(
        GameObject effectPrefab,
        IsometricTransform entityTransform,
        TranspositionEntity entity,
        IconsScriptableObject iconsSo,
        UIGraphicsScriptableObject uiGraphicsSo,
        UIManager uiManager,
        EffectTooltipWidget tooltipWidget,
        bool isObjective)
    {
        Type = "Effect widget";
        _effectPrefab = effectPrefab;
        this.entityTransform = entityTransform;
        this.entity = entity;
        _iconsSo = iconsSo;
        _uiGraphicsSo = uiGraphicsSo;
        _uiManager = uiManager;
        _effectTooltipWidget = tooltipWidget;
        IsObjectiveEntity = isObjective;
    }

    #endregion
    
    #region ARRANGEMENT CONSTANTS

    /// <summary>
    /// A non-objective icon's x position is EFFECT_ZERO_X_POS + SPACE_BETWEEN_EFFECTS * slot *
    /// scale. For example, slot 2 at full scale sits at -0.391 + 0.362 = -0.029.
    /// </summary>
    private const float EFFECT_ZERO_X_POS = -0.391f;
    private const float SPACE_BETWEEN_EFFECTS = 0.181f;
    private const float EFFECT_ZERO_X_POS_OBJECTIVE = 11.8f;
    private const float SPACE_BETWEEN_EFFECTS_OBJECTIVE = 35.4f;
    private const float EFFECT_Y_POS = 0f;
    private const float EFFECT_Y_POS_OBJECTIVE = -7f;
    /// <summary>
    /// Duration in seconds of the DOAnchorPos slide that moves an icon to its new slot.
    /// </summary>
    private const float EFFECT_POS_SHIFT_DURATION = 0.5f;
    /// <summary>
    /// These are the icon counts that still display at full size. With more icons than this, every
    /// icon is shrunk by the ratio computed in UpdateEffectsRoutine.
    /// </summary>
    private const int BASE_MAX_EFFECTS = 5;
    private const int OBJECTIVE_ENTITY_BASE_MAX_EFFECTS = 10;

    #endregion
    
    #region VARIABLES

    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;
    private UIManager _uiManager;

    private EffectTooltipWidget _effectTooltipWidget;

    private GameObject _effectPrefab;
    /// <summary>
    /// List order is display order: an icon's index in this list is the slot it is tweened to.
    /// </summary>
    private List<PersistentEffect> _activeEffects;
    /// <summary>
    /// Rises on each instantiation and falls on each destruction, and gives a new icon its starting
    /// slot. New icons are created before removals in the same pass, so this slot can differ from
    /// the final list index; the position loop then moves the icon to the right place.
    /// </summary>
    private int _currentEffectCount;
    /// <summary>
    /// Set for the whole duration of a run so that overlapping UpdateEffects calls execute one
    /// after another.
    /// </summary>
    private bool _isAlreadyRunningUpdate;

    /// <summary>
    /// Scale applied on the last pass. It is compared against the new value to tell whether icons
    /// in unchanged slots still need moving.
    /// </summary>
    private float _scaleMult;

    #endregion

    #region INITIALIZATION AND UPDATES

    public override void Initialize(RectTransform graphicTransform)
    {
        DISPLAY_OFFSET = _uiGraphicsSo.lastingEffectWidgetOffset;
        this.graphicTransform = graphicTransform;

        _activeEffects = new List<PersistentEffect>();
        _scaleMult = 1f;

        UpdatePosition(false); // Always instant update, no need to play the sliding animation before the initialization is over.

        ToggleDisplay(true);
    }

    public void UpdateEffects(TranspositionEntity referenceEntity, bool discrete)
    {
        CoroutineManager.Instance.CallCoroutine(UpdateEffectsRoutine(referenceEntity, discrete));
    }

    private IEnumerator UpdateEffectsRoutine(TranspositionEntity referenceEntity, bool discrete)
    {
        // A second call waits here until the running pass clears the flag, then claims the flag
        // for itself.
        yield return new WaitUntil(() => !_isAlreadyRunningUpdate);
        _isAlreadyRunningUpdate = true;

        // The previous scale is kept so that icons whose slot did not change are still
        // repositioned when the shrink ratio changes.
        float prevMult = _scaleMult;

        if (!discrete)
        {
            // Only non-discrete updates ask UIManager to flag effect activity on this entity's
            // widget container for the configured duration.
            _uiManager.ToggleEntityWidgetCg(referenceEntity, EntityWidgetContainer.EntityActivity.effectChange, true, _uiGraphicsSo.effectWidgetActivityDuration);
        }

        // Instantiate any new effects
        foreach (var effectTag in referenceEntity.StatusComponent.ActiveLastingEffects.Keys)
        {
            // Effects whose method name is "Replica" never get an icon.
            if(referenceEntity.StatusComponent.ActiveLastingEffects[effectTag].Parameters.Effect.MethodName == "Replica") 
                continue;
            
            // Skips tags that already have an icon, so each tag is shown at most once.
            if(_activeEffects.Find(x => x.ReferenceEffectTag == effectTag) != null)
                continue;

            
            // The cap is 20 icons for objective entities and 10 otherwise. Tags over the cap get
            // no icon on this pass, but every later pass checks them again.
            var currentMaxEffects = IsObjectiveEntity ? OBJECTIVE_ENTITY_BASE_MAX_EFFECTS * 2 : OBJECTIVE_ENTITY_BASE_MAX_EFFECTS;
            
            if (_activeEffects.Count < currentMaxEffects)
            {
                _activeEffects.Add(InstantiateEffect(effectTag, referenceEntity.StatusComponent.ActiveLastingEffects[effectTag].Parameters.Effect, referenceEntity,
                    _uiGraphicsSo, _effectTooltipWidget));
            }
        }

        // Scan effect widgets to update, clear, or destroy
        for (var index = 0; index < _activeEffects.Count; index++)
        {
            var effect = _activeEffects[index];
            var referenceEffectTag = effect.ReferenceEffectTag;
            // DestroyEffect removes the entry from the list, so the index is stepped back to avoid
            // skipping the item that shifts into this slot.
            if (!referenceEntity.StatusComponent.ActiveLastingEffects.ContainsKey(referenceEffectTag))
            {
                // Remove effect
                DestroyEffect(index);
                index--;
            }
            else
            {   
                // The fresh Effect must be stored before UpdateStatus runs, because UpdateEffect
                // is what refreshes the attribute that the stack text reads.
                effect.UpdateEffect(referenceEntity.StatusComponent.ActiveLastingEffects[referenceEffectTag].Parameters.Effect);
                effect.UpdateStatus();
            }
        }
        
        if (!IsObjectiveEntity)
        {
            // For example, 8 icons give 5/8 = 0.625. An empty list makes the float division
            // infinite, and Min clamps that to 1.
            _scaleMult =  Mathf.Min(1f, BASE_MAX_EFFECTS / ((float)_activeEffects.Count));

        }
        else
        {
            _scaleMult = Mathf.Min(1f, OBJECTIVE_ENTITY_BASE_MAX_EFFECTS / ((float) _activeEffects.Count));

        }
        // Update positions
        for (var index = 0; index < _activeEffects.Count; index++)
        {
            var effect = _activeEffects[index];
            // An icon is left alone only when both its slot and the scale are unchanged.
            if (index == effect.CurrentIndex && (prevMult == _scaleMult)) continue;
            if(effect?.rectTransform == null)
                continue;
            if (!IsObjectiveEntity)
            {
                // Spacing is multiplied by the scale, so shrunken icons also sit closer together
                // and the row keeps a bounded width.
                effect.rectTransform.DOAnchorPos(new Vector2(EFFECT_ZERO_X_POS + SPACE_BETWEEN_EFFECTS * index * (_scaleMult), EFFECT_Y_POS), EFFECT_POS_SHIFT_DURATION, false);
            }
            else
            {
                effect.rectTransform.DOAnchorPos(new Vector2(EFFECT_ZERO_X_POS_OBJECTIVE + SPACE_BETWEEN_EFFECTS_OBJECTIVE * index * (_scaleMult), EFFECT_Y_POS_OBJECTIVE), EFFECT_POS_SHIFT_DURATION, false);
            }

            if (effect?.rectTransform == null)
                continue;
                // Scale is applied instantly, while the position change is tweened.
                effect.rectTransform.localScale = Vector3.one * _scaleMult;

            // Records the slot so the next pass can tell whether this icon moved.
            effect.SetIndex(index);
        }

        // Releases the guard so the next waiting run can proceed.
        _isAlreadyRunningUpdate = false;
    }

    /// <summary>
    /// The icon fades out and its object is destroyed only after the fade. The list entry and the
    /// counter drop immediately, so later passes treat the slot as free.
    /// </summary>
    private void DestroyEffect(int index)
    {
        _activeEffects[index].DestroyEffect();
        _activeEffects.RemoveAt(index);

        _currentEffectCount--;
    }

    #endregion

    #region INSTANTIATION AND QUESTION HANDLING

    /// <summary>
    /// Spawns the prefab under graphicTransform in local space and places it at the
    /// _currentEffectCount slot with full spacing and no shrink. The position loop later tweens it
    /// to its final slot and scale.
    /// </summary>
    private PersistentEffect InstantiateEffect(
        string tag,
        Effect referenceEffect,
        TranspositionEntity referenceEntity,
        UIGraphicsScriptableObject uiGraphicsSo,
        EffectTooltipWidget tooltipWidget)
    {
        var effectTransform = Object.Instantiate(_effectPrefab, graphicTransform, false).GetComponent<RectTransform>();
        var newEffect = new PersistentEffect(
            tag,
            referenceEffect,
            referenceEntity,
            effectTransform,
            _iconsSo.GetEffectIcon(referenceEffect.MethodName),
            _currentEffectCount,
            _uiGraphicsSo,
            tooltipWidget);

        if (!IsObjectiveEntity)
        {
            newEffect.rectTransform.anchoredPosition = new Vector2(EFFECT_ZERO_X_POS + SPACE_BETWEEN_EFFECTS * _currentEffectCount, EFFECT_Y_POS);
        }
        else
        {
            newEffect.rectTransform.anchoredPosition = new Vector2(EFFECT_ZERO_X_POS_OBJECTIVE + SPACE_BETWEEN_EFFECTS_OBJECTIVE * _currentEffectCount, EFFECT_Y_POS_OBJECTIVE);
        }

        _currentEffectCount++;
        return newEffect;
    }

    /// <summary>
    /// Wraps one spawned icon and links it to an effect tag on an entity, for stack display and the
    /// hover tooltip.
    /// </summary>
    private class PersistentEffect
    {
        public string ReferenceEffectTag { get; private set; }
        public Effect ReferenceEffect { get; private set; }
        public TranspositionEntity ReferenceEntity { get; private set; }
        /// <summary>
        /// Non-null only while the effect's attribute is exactly of type IntEffectAttribute. It
        /// drives the stack number.
        /// </summary>
        public IntEffectAttribute ReferenceIntEffectAttribute { get; private set; }

        public RectTransform rectTransform;
        private Image _icon;
        private TextMeshProUGUI _stackText;

        private EffectTooltipWidget _tooltipWidget;

        private EventTrigger _eventTrigger;
        public int CurrentIndex { get; private set; }
        public bool IsHovered { get; private set; }

        /// <summary>
        /// Once destruction starts, hover events no longer open or close the tooltip.
        /// </summary>
        private bool _isDestructionTriggered;
        public static readonly float DESTRUCTION_FADEOUT_TIME = 0.5f;

        public void DestroyEffect()
        {
            // Must run before the flag is set. Otherwise OnPointerExit would return early and
            // leave the tooltip open over a fading icon.
            OnPointerExit();
            _isDestructionTriggered = true;
            _icon.DOColor(Color.clear, DESTRUCTION_FADEOUT_TIME).OnComplete(() => Object.Destroy(rectTransform.gameObject));
        }

        public void UpdateStatus()
        {   
            if(_stackText != null)
            {
                if (ReferenceIntEffectAttribute != null)
                {   
                    // A stack count of 3 shows "3". A count of 1 or less leaves the text blank.
                    var stackCount = ReferenceIntEffectAttribute.GetSourceStackCount(ReferenceEffect.Tag);
                    _stackText.text = stackCount > 1 ? stackCount.ToString() : "";
                }
                else
                {
                    _stackText.text = "";
                }
            }
        }

        public void UpdateEffect(Effect newEffect)
        {
            ReferenceEffect = newEffect;
            UpdateIntEffectAttribute();
        }

        private void UpdateIntEffectAttribute()
        {
            // When the tag is gone or has no attribute id, the method returns and the previously
            // stored attribute is kept. A non-empty id is expected to exist in EffectAttributes,
            // since the dictionary indexer throws on a missing key.
            if (!ReferenceEntity.StatusComponent.ActiveLastingEffects.ContainsKey(ReferenceEffect.Tag)) return;
            
            var referenceEffectPackage = ReferenceEntity.StatusComponent.ActiveLastingEffects[ReferenceEffect.Tag];
            if (string.IsNullOrEmpty(referenceEffectPackage.EffectAttributeId)) return;

            var referenceAttribute = ReferenceEntity.StatusComponent.EffectAttributes[referenceEffectPackage.EffectAttributeId];
            // Exact type comparison, so a subclass of IntEffectAttribute also yields null and
            // hides the stack number.
            if (referenceAttribute.GetType() == typeof(IntEffectAttribute))
            {
                ReferenceIntEffectAttribute = (IntEffectAttribute)referenceAttribute;
            }
            else
            {
                ReferenceIntEffectAttribute = null;
            }
        }

        public void SetIndex(int index)
        {
            this.CurrentIndex = index;
        }

        private void OnPointerEnter()
        {
            // A missing tag or an icon that is being destroyed gets no tooltip.
            if (ReferenceEffectTag == null || _isDestructionTriggered) return;

            IsHovered = true;
            _tooltipWidget.DisplayTooltipOverride(
                ReferenceEffect,
                ReferenceEntity,
                rectTransform);
        }

        private void OnPointerExit()
        {
            if (_isDestructionTriggered) return;

            IsHovered = false;
            _tooltipWidget.ToggleTooltip(false);
        }

        /// <summary>
        /// Requires an "Icon" child that carries an Image. "Stack text" is optional. Hover
        /// listeners are only added when the icon has an EventTrigger; without one there is no
        /// tooltip.
        /// </summary>
        public PersistentEffect(
            string referenceEffectTag,
            Effect referenceEffect,
            TranspositionEntity referenceEntity,
            RectTransform rectTransform,
            Sprite effectIcon,
            int index,
            UIGraphicsScriptableObject uiGraphicsSo,
            EffectTooltipWidget tooltipWidget)
        {
            this.rectTransform = rectTransform;

            _tooltipWidget = tooltipWidget;

            ReferenceEffectTag = referenceEffectTag;
            ReferenceEffect = referenceEffect;
            ReferenceEntity = referenceEntity;
            SetIndex(index);

            _icon = rectTransform.Find("Icon").GetComponent<Image>();
            _stackText = rectTransform.Find("Stack text")?.GetComponent<TextMeshProUGUI>();

            _icon.sprite = effectIcon;

            _eventTrigger = _icon.GetComponent<EventTrigger>();
            if (_eventTrigger != null)
            {
                EventTrigger.Entry pointerEnter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                pointerEnter.callback.AddListener(eventData => OnPointerEnter());
                _eventTrigger.triggers.Add(pointerEnter);

                EventTrigger.Entry pointerExit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
                pointerExit.callback.AddListener(eventData => OnPointerExit());
                _eventTrigger.triggers.Add(pointerExit);
            }
        }
    }

    #endregion

    #region UPDATE POSITION

    /// <summary>
    /// Re-reads the offset from the graphics settings, so it follows that value whenever this hook
    /// runs, not only at Initialize.
    /// </summary>
    protected override void UpdatePositionInternal()
    {
        DISPLAY_OFFSET = _uiGraphicsSo.lastingEffectWidgetOffset;
    }

    #endregion
}
