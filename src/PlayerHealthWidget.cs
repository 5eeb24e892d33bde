/*
 * Shows the player's hp and shield as pairs of stacked fill images. Update kills any running
 * tweens and breaks the previous coroutine, then starts UpdateHealth through CoroutineManager.
 * UpdateHealth compares the cached hp and shield values with the entity's attributes. On a change
 * it snaps one image to the new ratio at once, waits 0.2 seconds, and then tweens the other image
 * to catch up. Initialize must run before Update, because it finds the graphics and creates the
 * shared wait object; the constructor only stores dependencies.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class PlayerHealthWidget : Widget
{
    #region Constants

    private const float SHIELD_JAUGE_TWEEN_DURATION = 0.5f;
    private const float DISPLAY_TIME = -1f;

    #endregion

    #region Fields

    // Animation
    private WaitForSeconds _hpAnimationWaitForSeconds;
    /// <summary>
    /// Taken from the graphic root; UpdateHealth fires its takeDamage and healDamage triggers.
    /// </summary>
    private Animator _animator;
    
    // Callback
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private HUDWidgetsSO _hudWidgetsSo;
    private PostProcessManager _postProcessManager;
    private UIManager _uiManager;
    
    // Constructor
    private Transform _shieldParent;
    
    // Graphics
    private Image _currentHpGraphics,
                _hpBackgroundGraphics,
                _hpIcon,
                _currentShieldGraphics,
                _shieldBackgroundGraphics;
    private TextMeshProUGUI _hpText,
                            _maxHpText,
                            _shieldText;

    // Data
    private long _maxHp, _currentHp, _currentMaxShieldValue, _currentShieldValue;
    private string _maxHpFontSize;

    // Tweens
    private Tween _currentHpTween, _currentShieldTween;
    
    // Routine
    private IEnumerator _currentRoutine;
    
    #endregion

    public override void Initialize(RectTransform graphicTransform)
    {
        // Assigned first because SetGraphicObjects searches under it, and HideShield in turn needs
        // the _shieldParent that SetGraphicObjects finds.
        this.graphicTransform = graphicTransform;
        
        SetGraphicObjects();
        HideShield();
        // One cached 0.2 second wait is reused for every pause between the instant snap and the
        // tween.
        _hpAnimationWaitForSeconds = new WaitForSeconds(0.2f);
        
        _animator = graphicTransform.GetComponent<Animator>();
    }

    /// <summary>
    /// Each path is a child name under the widget root. Transform.Find returns null for a missing
    /// child, so a renamed child in the prefab makes the following GetComponent call throw.
    /// </summary>
    private void SetGraphicObjects()
    {
        var hpMask = graphicTransform.Find("Hp mask");
        
        _currentHpGraphics = hpMask.Find("Current hp").GetComponent<Image>();
        _hpBackgroundGraphics = hpMask.Find("Hp background").GetComponent<Image>();
        _hpIcon = graphicTransform.Find("Hp icon").GetComponent<Image>();
        _hpText = graphicTransform.Find("Hp text").GetComponent<TextMeshProUGUI>();
        _maxHpText = graphicTransform.Find("Max hp text").GetComponent<TextMeshProUGUI>();
        
        _shieldParent = graphicTransform.Find("Shield");
        var shieldMask = _shieldParent.Find("Shield mask");

        _shieldBackgroundGraphics = shieldMask.Find("Shield background").GetComponent<Image>();
        _currentShieldGraphics = shieldMask.Find("Current shield").GetComponent<Image>();
        _shieldText = _shieldParent.Find("Shield text").GetComponent<TextMeshProUGUI>();
    }

    private IEnumerator UpdateHealth(TranspositionEntity entity)
    {
        // Shield
        Mitevel.Attribute shieldAttribute = entity.GetAttribute("Shield");
        // Ratio from the values cached by the previous update, for example 30 of 60 gives 0.5.
        // Either value being zero gives 0, which avoids dividing by zero.
        float currentShieldRatio = _currentShieldValue == 0 || _currentMaxShieldValue == 0 ? 0 : (float)_currentShieldValue / _currentMaxShieldValue;
        
        long newShieldValue = shieldAttribute.CurrentValue;
        _currentMaxShieldValue = shieldAttribute.MaxValue;
        float newShieldRatio = newShieldValue == 0 || _currentMaxShieldValue == 0 ? 0 : (float)newShieldValue / _currentMaxShieldValue;
        
        if (newShieldValue != _currentShieldValue)
        {
            // When the shield falls to zero while it is visible, the cached max is reset and the
            // whole shield group is hidden.
            if (newShieldValue == 0 && _shieldText.gameObject.activeInHierarchy)
            {
                _currentMaxShieldValue = 0;
                _shieldParent.gameObject.SetActive(false);
            }
            
            if (newShieldValue > 0)
            {
                _shieldText.text = newShieldValue.ToString();
                _shieldParent.gameObject.SetActive(true);
            }

            // On a loss the foreground drops at once, for example from 0.5 to 0.2. The background
            // flashes white for 0.2 seconds, takes the hp background color, then drains to 0.2
            // over one second, so the lost part stays visible briefly.
            if (newShieldRatio < currentShieldRatio)
            {
                _currentShieldGraphics.fillAmount = newShieldRatio;
                _shieldBackgroundGraphics.color = UnityEngine.Color.white;
                
                yield return _hpAnimationWaitForSeconds;
                
                _shieldBackgroundGraphics.color = _uiGraphicsSo.hpBackgroundColor;
                _currentShieldTween = _shieldBackgroundGraphics.DOFillAmount(newShieldRatio, 1f);
            }
            else if (newShieldRatio > currentShieldRatio)
            {
                // On a gain the roles swap: the background jumps ahead in positiveGreen and the
                // foreground grows into it over one second.
                _shieldBackgroundGraphics.fillAmount = newShieldRatio;
                _shieldBackgroundGraphics.color = UnityEngine.Color.white;
                
                yield return _hpAnimationWaitForSeconds;
                
                _shieldBackgroundGraphics.color = _uiGraphicsSo.positiveGreen;
                _currentShieldTween = _currentShieldGraphics.DOFillAmount(newShieldRatio, 1f);
            }

            _currentShieldValue = newShieldValue;
        }
        
        // Hp
        long newHpValue = entity.GetAttribute("Hp").CurrentValue;

        long newMaxHp = entity.GetAttribute("Hp").MaxValue;
        
        // Sends the same hp value to the turn info panel, keyed by the entity's EID.
        _uiManager.TurnInfoWidget.UpdateDetailsHp(entity.EID, newHpValue);
        // N0 adds group separators and no decimals, so 1200 of 1500 reads "1,200 /" and "1,500"
        // under an English culture.
        _hpText.text = newHpValue.ToString("N0") + " /";
        _maxHpText.text = newMaxHp.ToString("N0");
        
        float hpFillAmount = (float)newHpValue / newMaxHp;
        
        // The hp bar must be updated
        if (newHpValue < _currentHp || hpFillAmount < _hpBackgroundGraphics.fillAmount)
        {
            // Lost share of max hp. Going from 100 to 70 with a max of 200 gives 0.15.
            float loss = (float)(_currentHp - newHpValue) / newMaxHp;

            // Both the effect weight and its duration are interpolated linearly between the HUD
            // asset's min and max by the loss, then clamped. With a min weight of 0.2, a max of 1
            // and a loss of 0.15, the weight is 0.32.
            _postProcessManager.OverlayPostProcess("Take damage",
                Mathf.Clamp(_hudWidgetsSo.takeDamagePostFxWeightMin +
                            loss * (_hudWidgetsSo.takeDamagePostFxWeightMax - _hudWidgetsSo.takeDamagePostFxWeightMin),
                    _hudWidgetsSo.takeDamagePostFxWeightMin, _hudWidgetsSo.takeDamagePostFxWeightMax),
                _hudWidgetsSo.takeDamagePostFxFadeInDur, _hudWidgetsSo.takeDamagePostFxFadeOutDur,
                Mathf.Clamp(_hudWidgetsSo.takeDamagePostFxDurationMin +
                            (_hudWidgetsSo.takeDamagePostFxDurationMax -
                             _hudWidgetsSo.takeDamagePostFxDurationMin) * loss,
                    _hudWidgetsSo.takeDamagePostFxDurationMin, _hudWidgetsSo.takeDamagePostFxDurationMax));

            // The cache is written before the yield, so a later Update compares against the new hp
            // even if this animation is broken off.
            _currentHp = newHpValue;
            _maxHp = newMaxHp;
            _currentHpGraphics.fillAmount = hpFillAmount;

            _animator.SetTrigger("takeDamage");
                
            yield return _hpAnimationWaitForSeconds;
                
            // The drain lasts 2 seconds plus the loss fraction, for example 2.15 seconds for a
            // loss of 0.15. On completion both images are set to the same fill.
            _currentHpTween = _hpBackgroundGraphics.DOFillAmount(hpFillAmount, 2f + loss) // In time based on the amount of damage taken
                .OnComplete(() => ForceSyncFillAmount());
        }
        // The hp bar must be healed (inc. revives)
        else if (newHpValue > _currentHp || hpFillAmount > _currentHpGraphics.fillAmount)
        {
            // This branch also catches revives, and any case where the target fill is above the
            // foreground even though the hp value did not rise.
            float healing = (float)(newHpValue - _currentHp) / newMaxHp;
            
            _currentHp = newHpValue;
            _maxHp = newMaxHp;
            _hpBackgroundGraphics.fillAmount = hpFillAmount;

            _animator.SetTrigger("healDamage");
                
            yield return _hpAnimationWaitForSeconds;
                
            _currentHpTween = _currentHpGraphics.DOFillAmount(hpFillAmount, 2f + healing) // In time based on the amount of healing recieved
                .OnComplete(() => ForceSyncFillAmount());
        }
    }

    /// <summary>
    /// Each call replaces any animation still running, so only the newest entity state is animated.
    /// </summary>
    public void Update(TranspositionEntity entity)
    {
        CancelCurrentUpdate();
        
        _currentRoutine = CoroutineManager.Instance.CallCoroutine(UpdateHealth(entity));
    }

    private void CancelCurrentUpdate()
    {
        // Kill(false) stops the tween where it is without completing it, so its OnComplete sync is
        // skipped. IsActive is false for a tween that was never created or has already finished.
        if (_currentHpTween.IsActive()) // If hp is currently being updated then the tween must be killed
        {
            _currentHpTween.Kill(false);
        }
        
        if (_currentShieldTween.IsActive())
        {
            _currentShieldTween.Kill(false);
        }
        
        if (_currentRoutine != null)
        {
            // _currentRoutine is the enumerator that CallCoroutine returned for the previous
            // UpdateHealth.
            CoroutineManager.Instance.BreakCoroutine(_currentRoutine); //Get the current coroutine, and break it before calling a new one
        }
    }

    private void HideShield()
    {
        _shieldParent.gameObject.SetActive(false);
        _currentShieldGraphics.fillAmount = 0;
    }

    // Forces the two bits to fill at the same amount when the background reaches its correct fill amount
    private void ForceSyncFillAmount()
    {
        // Uses the values cached by the last UpdateHealth branch, so both images end at the same
        // current/max ratio.
        float fillAmount = (float)_currentHp / _maxHp;
        
        _hpBackgroundGraphics.fillAmount = fillAmount;
        _currentHpGraphics.fillAmount = fillAmount;
    }

    public override void ToggleDisplay(bool isOn) 
    {
        graphicTransform.gameObject.SetActive(isOn);
    }
    
    /// <summary>
    /// Only stores dependencies; Initialize supplies the graphics later.
    /// </summary>
    public PlayerHealthWidget(UIGraphicsScriptableObject uiGraphicsSo, PostProcessManager postProcessManager, HUDWidgetsSO hudWidgetsSo, UIManager uiManager)
    {
        Type = "Player health widget";
        _uiGraphicsSo = uiGraphicsSo;
        _postProcessManager = postProcessManager;
        _hudWidgetsSo = hudWidgetsSo;
        _uiManager = uiManager;
    }
}
