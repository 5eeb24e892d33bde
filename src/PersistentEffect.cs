using DG.Tweening;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Transposition;
using Mitevel.Utility;

/// <summary>
/// One status icon: shows turns left and stack count, shows the tooltip on hover, and fades out
/// when removed.
/// </summary>
public class PersistentEffect
{
    public bool isNew;
    
    private static readonly float DESTRUCTION_FADEOUT_TIME = .5f;
    private static readonly float ANIMATE_IN_TIME = .25f;
    
    private readonly EffectTooltipWidget _tooltipWidget;
    
    private bool _isDestructionTriggered;
    private CanvasGroup _cg;

    public RectTransform rectTransform;
    private Image _icon;
    private TextMeshProUGUI _turnText, _stackText;

    private ICallbackObserver _callbackObserver;

    private Tween _scaleTween;
    
    public string ReferenceEffectTag { get; private set; }
    public Effect ReferenceEffect { get; private set; }
    public TranspositionEntity ReferenceEntity { get; private set; }
    public IntEffectAttribute ReferenceIntEffectAttribute { get; private set; }
    public int CurrentIndex { get; private set; }
    public bool IsHovered { get; private set; }
    
    public PersistentEffect(string referenceEffectTag, Effect referenceEffect, TranspositionEntity referenceEntity, RectTransform rectTransform, AudioVisualEventOrchestrator aveOrchestrator, EffectTooltipWidget tooltipWidget,
        Sprite effectIcon, UIGraphicsScriptableObject uiGraphicsSo, int index)
    {
        this.rectTransform = rectTransform;
        _cg = rectTransform.GetComponent<CanvasGroup>();
        
        ReferenceEffectTag = referenceEffectTag;
        ReferenceEffect = referenceEffect;
        ReferenceEntity = referenceEntity;
        _tooltipWidget = tooltipWidget;
        
        // Needs ReferenceEntity set first, and must come before UpdateStatus, which reads the
        // attribute.
        UpdateIntEffectAttribute();
        SetIndex(index);

        _icon = rectTransform.Find("Icon").GetComponent<Image>();
        _icon.sprite = effectIcon;
        _icon.sprite = effectIcon;

        _turnText = rectTransform.Find("Turn text").GetComponent<TextMeshProUGUI>();
        _stackText = rectTransform.Find("Stack text").GetComponent<TextMeshProUGUI>();

        Image outlineImage = rectTransform.Find("Alignment outline").GetComponent<Image>();
        outlineImage.color = uiGraphicsSo.GetEffectAlignmentColor(referenceEffect.EffectAlignment);
        
        // Dynamics
        UpdateStatus();

        // The Icon child must carry an EventTrigger. Listeners are added to its triggers, not
        // replaced.
        EventTrigger eventTrigger = _icon.GetComponent<EventTrigger>();

        // Mouse enter
        EventTrigger.Entry enterEntry = new EventTrigger.Entry()
        {
            eventID = EventTriggerType.PointerEnter
        };

        enterEntry.callback.AddListener((eventData) =>
        {
            OnPointerEnter();
        });
        
        eventTrigger.triggers.Add(enterEntry);
        
        // Mouse exit
        EventTrigger.Entry exitEntry = new EventTrigger.Entry()
        {
            eventID = EventTriggerType.PointerExit
        };
        
        exitEntry.callback.AddListener((eventData) =>
        {
            OnPointerExit();
        });
        
        eventTrigger.triggers.Add(exitEntry);

        // Effect will appear by scaling up, instead of popping into existence
        rectTransform.localScale = Vector3.zero;
        isNew = true;
    }

    /// <summary>
    /// Clears isNew so the pop-in plays only once.
    /// </summary>
    public void AnimateIn(float scale)
    {
        isNew = false;
        
        _scaleTween = rectTransform.DOScale(scale, ANIMATE_IN_TIME)
            .SetEase(Ease.OutElastic);
    }

    public void DestroyEffect()
    {
        // Set first so hover events during the fade cannot reopen the tooltip.
        _isDestructionTriggered = true;
        
        // Ensure scale doesnt modify it after its been destroyed
        _scaleTween.TryKillTween();
        
        // Hides the tooltip only if this icon opened it, so another icon's tooltip stays.
        if (IsHovered)
        {
            _tooltipWidget.ToggleTooltip(false);
        }
        
        // Fades out, then destroys the effect
        _cg.DOFade(0, DESTRUCTION_FADEOUT_TIME).OnComplete(() =>
        {
            Object.Destroy(rectTransform.gameObject);
        });
    }
    
    public void UpdateEffect(Effect newEffect)
    {
        ReferenceEffect = newEffect;
        UpdateIntEffectAttribute();
    }

    /// <summary>
    /// Keeps the previous attribute when the effect or its attribute id is missing. Only an exact
    /// IntEffectAttribute type counts; subclasses reset it to null.
    /// </summary>
    private void UpdateIntEffectAttribute()
    {
        // The effect has already been successfully removed, otherwise the effect would not be found on the entity
        if (!ReferenceEntity.StatusComponent.ActiveLastingEffects.ContainsKey(ReferenceEffect.Tag))
        {
            return;
        }
        
        // Set effect attribute
        EffectPackage curPackage = ReferenceEntity.StatusComponent.ActiveLastingEffects[ReferenceEffect.Tag];

        if (string.IsNullOrEmpty(curPackage.EffectAttributeId))
        {
            return;
        }
        
        var curAtt = ReferenceEntity.StatusComponent.EffectAttributes[curPackage.EffectAttributeId];

        if (curAtt.GetType() == typeof(IntEffectAttribute))
        {
            ReferenceIntEffectAttribute = (IntEffectAttribute)curAtt;
        }
        else
        {
            ReferenceIntEffectAttribute = null;
        }
    }

    /// <summary>
    /// Updates the UI of the Persistent effect with the latest information. DOES NOT UPDATE the rect transform positions
    /// </summary>
    public void UpdateStatus()
    {
        // Update duration
        _turnText.text = ReferenceEffect.Duration == -1 ? "-" : ReferenceEffect.Duration.ToString();

        if (ReferenceIntEffectAttribute != null)
        {
            // Update stacking
            int stackCount = ReferenceIntEffectAttribute.GetSourceStackCount(ReferenceEffect.Tag);

            // Stacks of 1 or fewer show nothing.
            _stackText.text = stackCount > 1 ? stackCount.ToString() : "";
        }
        else
        {
            // If the effect is not an IntEffectAttribute, hide stack
            _stackText.text = "";
        }
    }

    public void SetIndex(int index)
    {
        CurrentIndex = index;
    }
    
    private void OnPointerEnter()
    {
        // Ensure it is not null, and a display request has not been made
        if (ReferenceEffectTag == null || _isDestructionTriggered)
        {
            return;
        }
        
        IsHovered = true;
        _tooltipWidget.DisplayTooltipOverride(ReferenceEffect, ReferenceEntity, rectTransform);
    }
    
    private void OnPointerExit()
    {
        // Ensure that once destruction is triggered and the tooltip is killed the exit isnt then called displaying a tooltip
        if (_isDestructionTriggered)
        {
            return;
        }

        IsHovered = false;
        _tooltipWidget.ToggleTooltip(false);
    }
}
