/*
 * Draws an entity's health and shield bars and previews incoming damage. The constructor stores
 * the entity and its services; Initialize must then get the graphic RectTransform, find the child
 * images by name, and show the bar. Update cancels any running animation and starts UpdateHealth
 * through CoroutineManager, which animates the shield bar and then the hp bar. A drop flashes the
 * background white, then drains it; a gain turns it green, then grows the front bar. The stored hp
 * and shield fields hold the last values shown, and each update compares against them.
 * DisplaySimulationResult and HideSimulationResult drive the preview overlays and the death
 * marker.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Mitevel;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;


public class HealthWidget : EntityBoundWidget
{
    public bool IsPatientManifestation { get; private set; }

    private UIGraphicsScriptableObject _uiGraphicsSo;
    private UIManager _uiManager;
    
    /// <summary>
    /// Created once in Initialize and reused for every 0.1 second flash pause.
    /// </summary>
    private WaitForSeconds _hpAnimationWaitForSeconds;
    
    private Image _currentHpGraphics;
    private Image _worstPreviewHpGraphics;
    private Image _bestPreviewHpGraphics;
    private Image _maskPreviewHpGraphics;
    private Image _hpBackgroundGraphics;
    private GameObject _deathPreview;

    private Transform _shieldParent;
    private Image _currentShieldGraphics;
    private Image _worstPreviewShieldGraphics;
    private Image _bestPreviewShieldGraphics;
    private Image _maskPreviewShieldGraphics;
    private Image _shieldBackgroundGraphics;

    /// <summary>
    /// These start at zero, so the first update with hp above zero takes the gain branch.
    /// </summary>
    private long _maxHp;
    private long _currentHp;
    private long _currentMaxShieldValue;
    private long _currentShieldValue;

    /// <summary>
    /// Set by Initialize and cleared by the first UpdateHealth that gets past the zero max hp
    /// check, so that first update never triggers the activity highlight.
    /// </summary>
    private bool isFirstUpdate;
    
    
    /// <summary>
    /// Must follow the constructor: it reads _uiGraphicsSo and, through SetCurrentHpGraphics, the
    /// entity. graphicTransform is assigned before the child lookups that search it, and
    /// _activeTweens must exist before CancelCurrentUpdate runs.
    /// </summary>
    public override void Initialize(RectTransform graphicTransform)
    {
        DISPLAY_OFFSET = _uiGraphicsSo.healthWidgetOffset;
        this.graphicTransform = graphicTransform;
        _activeTweens = new List<Tween>();
        
        SetCurrentHpGraphics();
        
        UpdatePosition(false);
        _hpAnimationWaitForSeconds = new WaitForSeconds(0.1f);
        ToggleDisplay(true);
        
        // The shield stays hidden until an update brings a shield value above zero.
        _shieldParent.gameObject.SetActive(false);

        isFirstUpdate = true;
    }

    private void SetCurrentHpGraphics()
    {
        // Child names must match the prefab hierarchy exactly; a missing child makes Find return
        // null and the next call fail.
        Transform hpMask = graphicTransform.Find("Hp mask");
        _currentHpGraphics = hpMask.Find("Current hp").GetComponent<Image>();
        _worstPreviewHpGraphics = hpMask.Find("Worst preview hp").GetComponent<Image>();
        _bestPreviewHpGraphics = hpMask.Find("Best preview hp").GetComponent<Image>();
        _maskPreviewHpGraphics = hpMask.Find("Mask preview hp").GetComponent<Image>();
        _hpBackgroundGraphics = hpMask.Find("Hp background").GetComponent<Image>();
        _deathPreview = graphicTransform.Find("Death preview").gameObject;
        
        _shieldParent = graphicTransform.Find("Shield");
        Transform shieldMask = _shieldParent.Find("Shield mask");
        _shieldBackgroundGraphics = shieldMask.Find("Shield background").GetComponent<Image>();
        _currentShieldGraphics = shieldMask.Find("Current shield").GetComponent<Image>();
        _worstPreviewShieldGraphics = shieldMask.Find("Worst preview shield").GetComponent<Image>();
        _bestPreviewShieldGraphics = shieldMask.Find("Best preview shield").GetComponent<Image>();
        _maskPreviewShieldGraphics = shieldMask.Find("Mask preview shield").GetComponent<Image>();

        _currentShieldGraphics.fillAmount = 1f;
        _currentHpGraphics.fillAmount = 1f;
        
        // Team 0 gets the ally colour; every other team gets the default hp colour.
        _currentHpGraphics.color = entity.Team == 0 ? _uiGraphicsSo.allyHpColor : _uiGraphicsSo.hpColor;
    }
    
    private IEnumerator UpdateHealth(TranspositionEntity entity, bool discrete)
    {
        //Shield animation.
        Attribute shieldAttribute = entity.GetAttribute("Shield");
        // The old ratio uses the old max; the new ratio uses the new max, or counts as full when
        // that max is zero or below. Example: 20/40 before and 10/40 now gives 0.5 and 0.25, which
        // takes the loss branch.
        float currentShieldRatio = _currentMaxShieldValue == 0 ? 0 : (_currentShieldValue / (float)_currentMaxShieldValue);
        long newShieldValue = shieldAttribute.CurrentValue;
        _currentMaxShieldValue = shieldAttribute.MaxValue;
        
        float newShieldRatio = _currentMaxShieldValue <= 0 ? 1 : newShieldValue / (float)_currentMaxShieldValue;

        if (newShieldValue != _currentShieldValue)
        {
            // An empty shield resets the stored max and hides the bar. After the reset, the fill
            // expressions below in this pass evaluate to 1.
            if (newShieldValue == 0)
            {
                _currentMaxShieldValue = 0;
                _shieldParent.gameObject.SetActive(false);
            }

            if (newShieldValue > 0)
            {
                _shieldParent.gameObject.SetActive(true);
            }
            
            if (newShieldRatio < currentShieldRatio)
            {
                // Loss: the background holds the old amount over the new max, and the front jumps
                // to the new ratio. After the white flash, the background drains over one second
                // to match.
                _shieldBackgroundGraphics.fillAmount = _currentMaxShieldValue <= 0 ? 1 : _currentShieldValue / (float)_currentMaxShieldValue;
                _currentShieldGraphics.fillAmount = newShieldRatio;
                _shieldBackgroundGraphics.color = Color.white;
                yield return _hpAnimationWaitForSeconds;
                _shieldBackgroundGraphics.color = _uiGraphicsSo.hpBackgroundColor;
                
                _activeTweens.Add(_shieldBackgroundGraphics.DOFillAmount(newShieldRatio, 1f));
            }
            else if (newShieldRatio > currentShieldRatio)
            {
                _currentShieldGraphics.fillAmount = _currentMaxShieldValue <= 0 ? 1 : _currentShieldValue / (float)_currentMaxShieldValue;
                _shieldBackgroundGraphics.fillAmount = newShieldRatio;
                _shieldBackgroundGraphics.color = Color.white;

                // When the shield was empty, the front is set full at once with no pause or tween.
                // Otherwise it grows from the old amount after the green flash.
                if (_currentShieldValue <= 0 && _currentMaxShieldValue > 0)
                {
                    _currentShieldGraphics.fillAmount = 1f;
                }
                else
                {
                    yield return _hpAnimationWaitForSeconds;
                    _shieldBackgroundGraphics.color = _uiGraphicsSo.positiveGreen;
                    
                    _activeTweens.Add(_currentShieldGraphics.DOFillAmount(newShieldRatio, 1f));
                }
            }
            
            // Stored only when the value changed, so an unchanged shield skips all animation.
            _currentShieldValue = newShieldValue;
        }
        
        //Hp animation.
        Attribute hpAttribute = entity.GetAttribute("Hp");
        long newHpValue = hpAttribute.CurrentValue;
        long newMaxHp = hpAttribute.MaxValue;
        
        // The turn info widget gets the new hp before any check, including the zero max one below.
        _uiManager.TurnInfoWidget.UpdateDetailsHp(entity.EID, newHpValue);
        // A zero max hp fills both bars and stops early. _currentHp is left unchanged, and neither
        // the highlight nor the first-update flag runs.
        if (newMaxHp == 0)
        {
            WLog.LogWarning("0 new max hp in health widget update for entity " + entity.Id + "_" + entity.EID.Value, WLog.LogLevel.fundamental);
            _hpBackgroundGraphics.fillAmount = 1;
            _currentHpGraphics.fillAmount = 1;
            yield break;
        }

        float newFillAmount = newHpValue / (float)newMaxHp;
        // This is the lost hp as a fraction of max, and it lengthens the tween. With 80 falling to
        // 50 of 100 it is 0.3, so the drain takes 1.3 s; a heal from 50 to 80 gives -0.3, so 0.7
        // s.
        float healthPercentage = (_currentHp - newHpValue) / (float)newMaxHp;
        
        // This branch also runs when hp is unchanged but its ratio fell below the background bar,
        // as when max hp rose.
        if (newHpValue < _currentHp || newFillAmount < _hpBackgroundGraphics.fillAmount)
        {
            _hpBackgroundGraphics.fillAmount = newMaxHp <= 0 ? 1 : _currentHp / (float)newMaxHp;
            _currentHp = newHpValue;
            _maxHp = newMaxHp;
            _currentHpGraphics.fillAmount = newFillAmount;
            _hpBackgroundGraphics.color = Color.white;
            yield return _hpAnimationWaitForSeconds;
            _hpBackgroundGraphics.color = _uiGraphicsSo.hpBackgroundColor;
            
            // When the tween completes, ForceSyncFillAmount snaps both bars to the stored ratio,
            // removing any leftover difference between them.
            _activeTweens.Add(_hpBackgroundGraphics.DOFillAmount(newFillAmount, 1f + healthPercentage).OnComplete(() =>
                                                                                                                  {
                                                                                                                      ForceSyncFillAmount(entity);
                                                                                                                  }));
        }
        else if (newHpValue > _currentHp || newFillAmount > _currentHpGraphics.fillAmount)
        {
            _currentHpGraphics.fillAmount = newMaxHp <= 0 ? 1 : _currentHp / (float)newMaxHp;
            _currentHp = newHpValue;
            _maxHp = newMaxHp;
            _hpBackgroundGraphics.fillAmount = newFillAmount;
            _hpBackgroundGraphics.color = Color.white;
            yield return _hpAnimationWaitForSeconds;
            _hpBackgroundGraphics.color = _uiGraphicsSo.positiveGreen;
            
            _activeTweens.Add(_currentHpGraphics.DOFillAmount(newFillAmount, 1f + healthPercentage).OnComplete(() =>
                                                                                                              {
                                                                                                                  ForceSyncFillAmount(entity);
                                                                                                              }));
        }

        // Non-discrete updates after the first one highlight the widget for
        // healthWidgetActivityDuration.
        if (!isFirstUpdate && !discrete)
        {
            _uiManager.ToggleEntityWidgetCg(entity,  EntityWidgetContainer.EntityActivity.healthChange, true, _uiGraphicsSo.healthWidgetActivityDuration);
        }
        else if (isFirstUpdate)
        {
            isFirstUpdate = false;
        }
    }

    public void DisplaySimulationResult(EffectsSimulationResult worstResults, EffectsSimulationResult bestResults)
    {
        //General.
        long hpMax = entity.GetAttribute("Hp").MaxValue;
        long hpCurrent = entity.GetAttribute("Hp").CurrentValue;
        float hpCurrentFillAmount = hpCurrent / (float)hpMax;
        
        if (hpMax == 0)
        {
            return;
        }
            
            
        long shieldMax = entity.GetAttribute("Shield").MaxValue;
        long shieldCurrent = entity.GetAttribute("Shield").CurrentValue;

        float shieldCurrentFillAmount = 0;
        if (shieldMax != 0)
        {
            shieldCurrentFillAmount = shieldCurrent / (float)shieldMax;
        }
            
        _maskPreviewHpGraphics.fillAmount = 1 - hpCurrentFillAmount;
        _maskPreviewShieldGraphics.fillAmount = 1 - shieldCurrentFillAmount;
        
        //Shield.
        const string shieldID = "Shield";
        
        // Shield previews change only when the worst result overrides the shield and lowers it. If
        // a best result overrides it without a loss, both previews keep their previous fill.
        if (worstResults != null && worstResults.HasOverridenAttributes(shieldID))
        {
            long amount = worstResults.GetOverridenAttribute(shieldID).CurrentValue - entity.GetAttribute(shieldID).CurrentValue;
            
            if (amount < 0)
            {
                if (bestResults != null && bestResults.HasOverridenAttributes(shieldID))
                {
                    long amountBest = bestResults.GetOverridenAttribute(shieldID).CurrentValue - entity.GetAttribute(shieldID).CurrentValue;
                    
                    if (amountBest < 0)
                    {
                        if (amount != amountBest)
                        {
                            long worstValue = (long)Mathf.Abs(amount);
                            long bestValue = (long)Mathf.Abs(amountBest);
                            
                            // Fill is the lost fraction plus the missing fraction, clamped to
                            // 0..1. With max 50, current 30 and a loss of 10, that is 0.2 + 0.4 =
                            // 0.6.
                            _worstPreviewShieldGraphics.fillAmount = Mathf.Clamp((float)(worstValue / (float)shieldMax) + 1 - shieldCurrentFillAmount, 0, 1);
                            _bestPreviewShieldGraphics.fillAmount = Mathf.Clamp((float)(bestValue / (float)shieldMax) + 1 - shieldCurrentFillAmount, 0, 1);
                        }
                        else
                        {
                            _worstPreviewShieldGraphics.fillAmount = Mathf.Clamp(Mathf.Abs(amount) / shieldMax + 1 - shieldCurrentFillAmount, 0, 1);
                            _bestPreviewShieldGraphics.fillAmount = Mathf.Clamp(Mathf.Abs(amount) / shieldMax + 1 - shieldCurrentFillAmount, 0, 1);
                        }
                    }
                }
                else
                {
                    _worstPreviewShieldGraphics.fillAmount = Mathf.Clamp(Mathf.Abs(amount) / shieldMax + 1 - shieldCurrentFillAmount, 0, 1);
                    _bestPreviewShieldGraphics.fillAmount = Mathf.Clamp(Mathf.Abs(amount) / shieldMax + 1 - shieldCurrentFillAmount, 0, 1);
                }
            }
        }
        
        //Hp.
        long worstValueHp = 0;
        if (worstResults != null)
        {
            // Damage is summed over all damage types; a null result counts as zero.
            foreach (KeyValuePair<DamageType, long> dmgPair in worstResults.DmgReceived)
            {
                worstValueHp += dmgPair.Value;
            }
        }

        long bestValueHp = 0;
        if (bestResults != null)
        {
            foreach (KeyValuePair<DamageType, long> dmgPair in bestResults.DmgReceived)
            {
                bestValueHp += dmgPair.Value;
            }
        }
        
        // Same formula as the shield previews: max 100, current 60 and worst damage 30 give 0.3 +
        // 0.4 = 0.7.
        _worstPreviewHpGraphics.fillAmount = Mathf.Clamp((float)(worstValueHp / (float)hpMax) + 1 - hpCurrentFillAmount, 0, 1);
        _bestPreviewHpGraphics.fillAmount = Mathf.Clamp((float)(bestValueHp / (float)hpMax) + 1 - hpCurrentFillAmount, 0, 1);
        // The death marker appears when worst damage reaches hp plus shield; with 60 hp and 10
        // shield, 70 damage shows it.
        _deathPreview.gameObject.SetActive(worstValueHp >= hpCurrent + shieldCurrent);
    }

    public void HideSimulationResult()
    {
        _worstPreviewHpGraphics.fillAmount = 0;
        _bestPreviewHpGraphics.fillAmount = 0;
        _maskPreviewHpGraphics.fillAmount = 0;
        _worstPreviewShieldGraphics.fillAmount = 0;
        _bestPreviewShieldGraphics.fillAmount = 0;
        _deathPreview.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Stops the previous update so that two UpdateHealth runs never animate the same bars. Tweens
    /// already finished are skipped.
    /// </summary>
    public void CancelCurrentUpdate()
    {
        foreach (Tween tween in _activeTweens)
        {
            if (tween.IsActive())
            {
                tween.Kill();
            }
        }

        // amw holds the handle from the last Update; breaking it stops a run paused mid-flash.
        // Bars stay where they were, and the stored values may already be updated.
        if (amw != null)
        {
            CoroutineManager.Instance.BreakCoroutine(amw);
        }
    }
    
    private void ForceSyncFillAmount(TranspositionEntity entity)
    {
        // A zero or negative stored max counts as full.
        float newFillAmount = _maxHp <= 0 ? 1 : _currentHp / (float)_maxHp;
        
        _hpBackgroundGraphics.fillAmount = newFillAmount;
        _currentHpGraphics.fillAmount = newFillAmount;
    }
    
    protected override void UpdatePositionInternal()
    {
        DISPLAY_OFFSET = _uiGraphicsSo.healthWidgetOffset;
    }

    public void Update(TranspositionEntity entity, bool discrete)
    {
        // Objective entities pass false here; all other entities pass true.
        UpdatePosition(entity.IsObjective == false);
        
        CancelCurrentUpdate();
        amw = CoroutineManager.Instance.CallCoroutine(UpdateHealth(entity, discrete));
    }

    /// <summary>
    /// Only stores dependencies; Initialize must run before Update or any preview call, because the
    /// image fields are still unset.
    /// </summary>
    public HealthWidget(TranspositionEntity   entity, IsometricTransform entityTransform, bool isObjectiveEntity, bool isPatientManifestation,
                        UIGraphicsScriptableObject uiGraphicsSo, UIManager            uiManager)
    {
        Type = "Health widget";
        
        this.entity = entity;
        this.entityTransform = entityTransform;
        IsObjectiveEntity = isObjectiveEntity;
        IsPatientManifestation = isPatientManifestation;
        _uiGraphicsSo = uiGraphicsSo;
        _uiManager = uiManager;
    }
}
