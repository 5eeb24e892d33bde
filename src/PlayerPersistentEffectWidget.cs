/*
 * Shows an entity's lasting effects as PersistentEffect icons in two rows. Offense-aligned effects
 * sit on the upper row, which is raised by one spacing step when the other row has any icons.
 * UpdateEffectsRoutine adds icons for new effect tags, capped at fifteen per row, and removes
 * icons whose tag has left the entity. It then refreshes the remaining icons and recomputes a
 * shared scale and a leftward offset from the longer row. Finally it tweens each icon to its slot.
 * New icons start at zero scale and pop in through AnimateIn. Observers attached to the widget are
 * notified each time an icon is added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utility;
using Random = UnityEngine.Random;

public class PlayerPersistentEffectWidget : Widget, ISubject
{
    #region Constants

    private const string DEFAULT_ICON = "Default";
    
    private const float EFFECT_ZERO_X_POS = 0f, 
                        EFFECT_Y_POS = 0f,
                        SPACE_BETWEEN_EFFECTS = 53f,
                        EFFECT_POS_SHIFT_DURATION = 0.5f;

    /// <summary>
    /// A row longer than OFFSET_THRESHOLD shifts left. Above SCALE_THRESHOLD the icons shrink, and
    /// MAX_EFFECTS_PER_LINE caps each row.
    /// </summary>
    private const int OFFSET_THRESHOLD = 6,
                      SCALE_THRESHOLD = 8,
                      MAX_EFFECTS_PER_LINE = 15;
    
    #endregion
    
    #region Fields
    
    private readonly EffectTooltipWidget _effectTooltipWidget;
    private readonly UIGraphicsScriptableObject _uiGraphicsSo;
    private readonly IconsScriptableObject _iconsSo;
    private readonly AudioVisualEventOrchestrator _aveOrchestrator;

    private readonly GameObject _effectPrefab;

    /// <summary>
    /// Kept in insertion order; an icon's position in this list is the index stored with SetIndex.
    /// </summary>
    private List<PersistentEffect> _activeEffects;
    private bool _isAlreadyRunningUpdate;

    // This value is set after each update, and hight values affect the effects preemptively
    private float _scaleMult;
    /// <summary>
    /// Negative x shift applied to every icon when a row is too long; it is recomputed on each
    /// update.
    /// </summary>
    private float _currentOffset;

    /// <summary>
    /// Created lazily on the first Attach.
    /// </summary>
    private List<IObserver> observers;
    
    #endregion
    
    public override void Initialize(RectTransform graphicTransform)
    {
        this.graphicTransform = graphicTransform;

        _activeEffects = new List<PersistentEffect>();

        _scaleMult = 1f;
        
        ToggleDisplay(true);
    }

    /// <summary>
    /// Each call starts its own coroutine, and the busy flag makes it wait for any run still in
    /// progress.
    /// </summary>
    public void UpdateEffects(TranspositionEntity referenceEntity)
    {
        CoroutineManager.Instance.CallCoroutine(UpdateEffectsRoutine(referenceEntity));
    }

    private IEnumerator UpdateEffectsRoutine(TranspositionEntity referenceEntity)
    {
        // Nothing after this wait yields, so once a run resumes it finishes within the same frame.
        yield return new WaitUntil(() => !_isAlreadyRunningUpdate);
        
        _isAlreadyRunningUpdate = true;

        // Values from the previous layout, compared later to decide whether icons must move.
        float cachedScaleMult = _scaleMult, cachedOffset = _currentOffset;
        
        // The current amount of positive effects
        int currentPosEffects = _activeEffects.Count - _activeEffects.Count(x => x.ReferenceEffect.EffectAlignment == EffectAlignment.Offense);
        int newPosEffects = referenceEntity.StatusComponent.ActiveLastingEffects.Values.Count - referenceEntity.StatusComponent.ActiveLastingEffects.Values.Count(x => x.Parameters.Effect.EffectAlignment == EffectAlignment.Offense);
        
        // Parse through the entity's indexs to create any missing indexs
        foreach (string tag in referenceEntity.StatusComponent.ActiveLastingEffects.Keys)
        {
            // Icons are matched to the entity's effects by tag only.
            var curActiveEffect = _activeEffects.Find(x => x.ReferenceEffectTag == tag);

            if (curActiveEffect != null)
            {
                continue;
            }
            
            // curActiveEffect is null
            
            var currentPosCount = _activeEffects.Count(x => x.ReferenceEffect.EffectAlignment == EffectAlignment.Offense);
            var isNewOffense = referenceEntity.StatusComponent.ActiveLastingEffects[tag].Parameters.Effect.EffectAlignment == EffectAlignment.Offense;
            
            // A positive effect cannot be applied
            if (isNewOffense && currentPosCount >= MAX_EFFECTS_PER_LINE)
            {
                continue;
            }
            
            // A negative effect but maximised so stop
            if (!isNewOffense && (_activeEffects.Count - currentPosCount) >= MAX_EFFECTS_PER_LINE)
            {
                continue;
            }

            // The new icon is placed using the current count of Offense icons as its slot, and it
            // gets a raised row if newPosEffects is above zero. It stays at zero scale until the
            // layout pass below.
            _activeEffects.Add(InstantiateEffect(tag, referenceEntity.StatusComponent.ActiveLastingEffects[tag].Parameters.Effect, referenceEntity, currentPosCount, newPosEffects > 0));
            Notify("Effect applied to Eiris", null);
        }

        // Update effects
        for (int i = 0; i < _activeEffects.Count; i++)
        {
            PersistentEffect effect = _activeEffects[i];
            
            // --Destroy the effect prefab if it no longer exists
            string tag = effect.ReferenceEffectTag;
            if (!referenceEntity.StatusComponent.ActiveLastingEffects.ContainsKey(tag))
            {
                // Starts the icon's fade-out and removes it from the list. Stepping i back keeps
                // the element that shifted into slot i from being skipped.
                DestroyEffect(i);
                
                // Because of the list destruction item must be -- to account for the correct index
                i--;
                continue;
            }
            
            // Swaps in the entity's current Effect object and refreshes the duration and stack
            // texts.
            effect.UpdateEffect(referenceEntity.StatusComponent.ActiveLastingEffects[tag].Parameters.Effect);
            effect.UpdateStatus();
        }
        
        // -- Offset index positions and get the max amount of effects on either side
        int currentNewPosEffects = _activeEffects.Count(x => x.ReferenceEffect.EffectAlignment == EffectAlignment.Offense);
        int currentNewNegEffects = _activeEffects.Count - currentNewPosEffects;
        
        var maxAmountOfEffects = Mathf.Max(currentNewNegEffects, currentNewPosEffects);
        
        // -- Minimise the scale of the effect to fit the window. This scale is used until the next update
        _scaleMult = Mathf.Max(0.7f, Mathf.Min(1f, SCALE_THRESHOLD / (float) maxAmountOfEffects));
        
        if (maxAmountOfEffects > OFFSET_THRESHOLD)
        {
            // -- Offset effect position
            _currentOffset = _scaleMult < 1f ? -(maxAmountOfEffects - SCALE_THRESHOLD) * SPACE_BETWEEN_EFFECTS * _scaleMult : -(maxAmountOfEffects - OFFSET_THRESHOLD) * SPACE_BETWEEN_EFFECTS * _scaleMult;
        }
        // If no need for offsetting position then make it the default size
        else
        {
            _currentOffset = 0;
        }
        
        // -- Update index positions
        int currentNegIndex = 0, currentPosIndex = 0;
        float y = currentNewNegEffects > 0 ? SPACE_BETWEEN_EFFECTS : 0;
        for (int i = 0; i < _activeEffects.Count; i++)
        {
            var curEffect = _activeEffects[i];
            var isPositive = curEffect.ReferenceEffect.EffectAlignment == EffectAlignment.Offense;

            // Each row counts its own slots, so the x position depends on the order within that
            // row only.
            int curIndex = isPositive ? currentPosIndex : currentNegIndex;

            // Move the list if either the index is different, the effect has a new scale, or the window has a new offset 
            if (i != _activeEffects[i].CurrentIndex || cachedScaleMult != _scaleMult || cachedOffset != _currentOffset || currentPosEffects != currentNewNegEffects)
            {
                // For example, slot 2 at scale 0.8 with no offset moves to x = 84.8. Scale is
                // applied at once here instead of through AnimateIn.
                curEffect.rectTransform.DOAnchorPos(new Vector2(_currentOffset + EFFECT_ZERO_X_POS + SPACE_BETWEEN_EFFECTS * curIndex * _scaleMult, isPositive ? y : 0), EFFECT_POS_SHIFT_DURATION);
                
                curEffect.rectTransform.localScale = Vector3.one * _scaleMult;
                curEffect.SetIndex(i);
            }
            // The effect was previously constructed and has just been moved to its correct position. Animate in the effect with a scale popup
            else if (curEffect.isNew)
            {
                // An icon that is still new and needs no move tweens to its slot and scales up
                // with the elastic pop.
                curEffect.rectTransform.DOAnchorPos(new Vector2(_currentOffset + EFFECT_ZERO_X_POS + SPACE_BETWEEN_EFFECTS * curIndex * _scaleMult, isPositive ? y : 0), EFFECT_POS_SHIFT_DURATION);
                
                curEffect.AnimateIn(_scaleMult);
                curEffect.SetIndex(i);
            }

            // If it is a positive effect increment the positive index, else increment the negative index
            if (isPositive)
            {
                currentPosIndex++;
            }
            else
            {
                currentNegIndex++;
            }
        }

        // Releases the flag so the next queued update can run.
        _isAlreadyRunningUpdate = false;
    }

    private void DestroyEffect(int index)
    {
        // The icon's own DestroyEffect runs first, closing any open tooltip and fading the object
        // before it is destroyed.
        _activeEffects[index].DestroyEffect();
        _activeEffects.RemoveAt(index);
    }

    private PersistentEffect InstantiateEffect(string tag, Effect referenceEffect, TranspositionEntity referenceEntity, int effectCount, bool hasPositiveEffects)
    {
        // Created under the widget root with local coordinates kept; the icon sprite is looked up
        // by the effect's MethodName.
        var curGo = UnityEngine.Object.Instantiate(_effectPrefab, graphicTransform, false);
        var curRect = curGo.GetComponent<RectTransform>();
        var effect = new PersistentEffect(tag, referenceEffect, referenceEntity, curRect, _aveOrchestrator, _effectTooltipWidget, _iconsSo.GetEffectIcon(referenceEffect.MethodName), _uiGraphicsSo, effectCount);
        
        bool isPositive = effect.ReferenceEffect.EffectAlignment == EffectAlignment.Offense;

        float y = hasPositiveEffects ? SPACE_BETWEEN_EFFECTS : 0;
        // Starting position uses the same x formula as the layout pass, with effectCount as the
        // slot.
        effect.rectTransform.anchoredPosition = new Vector2(_currentOffset + EFFECT_ZERO_X_POS + SPACE_BETWEEN_EFFECTS * effectCount * _scaleMult, isPositive ? y : 0);

        return effect;
    }

    #region Widget Overrides

    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.gameObject.SetActive(isOn);
    }

    #endregion

    #region Toggle interface

    /// <summary>
    /// Same as ToggleDisplay.
    /// </summary>
    public void Toggle(bool isOn)
    {
        ToggleDisplay(isOn);
    }

    #endregion

    #region Observer Subject

    public void Attach(IObserver observer)
    {
        // The list is created on the first Attach, so Notify returns early when nothing has been
        // attached.
        observers ??= new List<IObserver>();
        
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    public void Notify(string tag, object obj)
    {
        if (observers == null)
        {
            return;
        }
        
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }

    #endregion

    /// <summary>
    /// Only stores dependencies; Initialize creates the effect list and shows the widget.
    /// </summary>
    public PlayerPersistentEffectWidget(GameObject effectPrefab, AudioVisualEventOrchestrator aveOrchestrator,
        IconsScriptableObject iconsSo, EffectTooltipWidget effectTooltipWidget, UIGraphicsScriptableObject uiGraphicsSo)
    {
        _effectPrefab = effectPrefab;
        _aveOrchestrator = aveOrchestrator;
        _effectTooltipWidget = effectTooltipWidget;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;
    }
}
