/*
 * Drives a fill bar showing a discipline value out of a maximum, with a second overlay bar that
 * previews a pending change before it is applied. Callers store the value with
 * UpdateCurrentDiscipline, show a preview with RaycastDisciplineChange and clear it with
 * CancelDisciplineChangeRaycast. ChangeDisciplineTo then tweens the bar, glow line and number to a
 * new value. While a preview is shown or a change is animating, UpdateCurrentDiscipline only
 * stores values, and both preview methods do nothing during an animation. Each glow line sits at
 * the top edge of its bar's filled part.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mitevel.Utility;

public class DisciplinePool : MonoBehaviour
{
    [Header("Dependencies")] 
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    
    [SerializeField][ColorUsage(true, true)] private Color _raycastColorNegative;
    [SerializeField][ColorUsage(true, true)] private Color _raycastColorPositive;
    [SerializeField][ColorUsage(true, true)] private Color _raycastColorError;
    [SerializeField] private Image _poolImg;
    [SerializeField] private Image _raycastPoolImg;
    [SerializeField] private Image _poolGlowLine;
    [SerializeField] private Image _raycastPoolGlowLine;
    [SerializeField] private Image _disciplineOverflowImg;
    [SerializeField] private TextMeshProUGUI _currentDiscTm;
    [SerializeField] private TextMeshProUGUI _raycastedDiscTm;
    
    [Header("Animation")]
    [SerializeField] private float _fillDuration;
    [SerializeField] private float _emptyDuration;
    [SerializeField] private Ease _fillEase;
    [SerializeField] private Ease _emptyEase;
    
    private AudioManager _audioManager;
    /// <summary>
    /// Last value passed to UpdateCurrentDiscipline; it may be negative, in which case it is shown
    /// in red and the overflow image is enabled.
    /// </summary>
    private int _currentDiscipline;
    private int _maxDiscipline;
    /// <summary>
    /// Non-zero while a preview is shown, because it holds the skill cost passed to
    /// RaycastDisciplineChange; a preview with zero cost therefore does not block redraws.
    /// </summary>
    private int _raycastedValue;
    /// <summary>
    /// Set from the start of ChangeDisciplineTo until ChangeDisciplineCallback or CancelAnimation
    /// clears it.
    /// </summary>
    private bool _isAnimating;
    private List<Tween> _animationTweens;
    private bool _initialized;

    void LazyInitialize()
    {
        if (_initialized)
            return;
        
        _initialized = true;
        _audioManager = FindObjectOfType<AudioManager>();
        _animationTweens = new List<Tween>();
    }

    public void UpdateCurrentDiscipline(int currentValue, int maxValue)
    {
        LazyInitialize();
        _currentDiscipline = currentValue;
        _maxDiscipline = maxValue;
        
        // Skipped while a preview or animation owns the display; the stored values are drawn later
        // by CancelDisciplineChangeRaycast, ChangeDisciplineCallback or CancelAnimation.
        if (_raycastedValue == 0 && !_isAnimating)
        {
            _poolImg.fillAmount = (float)currentValue / maxValue;
            
            if (currentValue < 0)
                _currentDiscTm.text = $"{_uiGraphicsSo.ColoredText(currentValue.ToString("N0"), _uiGraphicsSo.errorRed)}/{maxValue.ToString("N0")}";
            else
                _currentDiscTm.text = $"{currentValue.ToString("N0")}/{maxValue.ToString("N0")}";

            // The glow line's anchored y runs from -height/2 when empty to +height/2 when full;
            // with height 200 and fill 0.25 it sits at -100 + 50 = -50.
            _poolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_poolImg.rectTransform.sizeDelta.y * 0.5f) + (_poolImg.rectTransform.sizeDelta.y * _poolImg.fillAmount));
            _poolGlowLine.enabled = true;
            _disciplineOverflowImg.gameObject.SetActive(currentValue < 0);
        }
    }

    /// <summary>
    /// A negative discChange shows the bar shrinking, with the overlay marking the part that would
    /// be spent. A positive one extends the overlay above the current fill, and zero hides the
    /// overlay. The small label shows the signed change when displayDiff is set, otherwise the
    /// skill cost.
    /// </summary>
    public void RaycastDisciplineChange(int skillCost, int discChange, bool displayDiff)
    {
        LazyInitialize();
        if (_isAnimating)
            return;
        
        _raycastedValue = skillCost;
        
        if (discChange < 0)
        {
            var raycastValue = Mathf.Abs(discChange);
            
            // When the cost exceeds what is held, the main bar empties and the overlay turns the
            // error colour. With current 5 of 10 and change -7, the text reads -2 in red. With
            // change -3 the else branch runs instead: main bar 0.2, overlay 0.5, text 2 in yellow.
            if (raycastValue > _currentDiscipline)
            {
                _poolImg.fillAmount = 0;
                _raycastPoolImg.fillAmount = (float)_currentDiscipline / _maxDiscipline;
                _raycastPoolImg.color = _raycastColorError;
                _raycastPoolGlowLine.enabled = true;
                _raycastPoolGlowLine.color = _raycastColorError;
                _raycastPoolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_raycastPoolImg.rectTransform.sizeDelta.y * 0.5f) + (_raycastPoolImg.rectTransform.sizeDelta.y * _raycastPoolImg.fillAmount));
                _poolGlowLine.enabled = false;
                _currentDiscTm.text = $"{_uiGraphicsSo.ColoredText((_currentDiscipline - raycastValue).ToString("N0"), _uiGraphicsSo.errorRed)}/{_maxDiscipline.ToString("N0")}";
            }
            else
            {
                _poolImg.fillAmount = (float)(_currentDiscipline - raycastValue) / _maxDiscipline;
                _raycastPoolImg.fillAmount = (float)_currentDiscipline / _maxDiscipline;
                _raycastPoolImg.color = _raycastColorNegative;
                _raycastPoolGlowLine.enabled = true;
                _raycastPoolGlowLine.color = _raycastColorNegative;
                _raycastPoolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_raycastPoolImg.rectTransform.sizeDelta.y * 0.5f) + (_raycastPoolImg.rectTransform.sizeDelta.y * _raycastPoolImg.fillAmount));
                _poolGlowLine.enabled = true;
                _poolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_poolImg.rectTransform.sizeDelta.y * 0.5f) + (_poolImg.rectTransform.sizeDelta.y * _poolImg.fillAmount));
                _currentDiscTm.text = $"{_uiGraphicsSo.ColoredText((_currentDiscipline - raycastValue).ToString("N0"), _uiGraphicsSo.maintenanceYellow)}/{_maxDiscipline.ToString("N0")}";
            }
        }
        else if (discChange > 0)
        {
            _poolImg.fillAmount = (float)_currentDiscipline / _maxDiscipline;
            _raycastPoolImg.fillAmount = (float)(_currentDiscipline + discChange) / _maxDiscipline;
            _raycastPoolImg.color = _raycastColorPositive;
            _poolGlowLine.enabled = true;
            _poolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_poolImg.rectTransform.sizeDelta.y * 0.5f) + (_poolImg.rectTransform.sizeDelta.y * _poolImg.fillAmount));
            _raycastPoolGlowLine.enabled = true;
            _raycastPoolGlowLine.color = _raycastColorPositive;
            _raycastPoolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_raycastPoolImg.rectTransform.sizeDelta.y * 0.5f) + (_raycastPoolImg.rectTransform.sizeDelta.y * _raycastPoolImg.fillAmount));
            // The resulting number is red only if it is still negative after the gain.
            _currentDiscTm.text = $"{_uiGraphicsSo.ColoredText((_currentDiscipline + discChange).ToString("N0"), (_currentDiscipline + discChange) >= 0 ? _uiGraphicsSo.allyHpColor : _uiGraphicsSo.errorRed)}/{_maxDiscipline.ToString("N0")}";
        }
        else
        {
            _poolImg.fillAmount = (float)_currentDiscipline / _maxDiscipline;
            _poolGlowLine.enabled = true;
            _poolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_poolImg.rectTransform.sizeDelta.y * 0.5f) + (_poolImg.rectTransform.sizeDelta.y * _poolImg.fillAmount));
            
            _raycastPoolImg.fillAmount = 0;
            _raycastPoolGlowLine.enabled = false;
            _currentDiscTm.text = $"{(_currentDiscipline + discChange).ToString("N0")}/{_maxDiscipline.ToString("N0")}";
        }
        
        _raycastedDiscTm.color = _uiGraphicsSo.titleWhite;
        
        if (displayDiff)
            _raycastedDiscTm.text = discChange > 0 ? $"+{discChange.ToString("N0")}" : discChange.ToString("N0");
        else
            _raycastedDiscTm.text = skillCost.ToString();
    }

    public void CancelDisciplineChangeRaycast()
    {
        LazyInitialize();
        // Ignored during an animation, so the animation's own text and fill are not overwritten.
        if (_isAnimating)
            return;

        // Clearing the preview value lets UpdateCurrentDiscipline redraw again.
        _raycastedValue = 0;
        _raycastPoolImg.fillAmount = 0;
        _raycastPoolGlowLine.enabled = false;
        
        if (_currentDiscipline < 0)
            _currentDiscTm.text = $"{_uiGraphicsSo.ColoredText(_currentDiscipline.ToString("N0"), _uiGraphicsSo.errorRed)}/{_maxDiscipline.ToString("N0")}";
        else
            _currentDiscTm.text = $"{_currentDiscipline.ToString("N0")}/{_maxDiscipline.ToString("N0")}";
        
        // Only this label is null-checked before use.
        if (_raycastedDiscTm != null)
            _raycastedDiscTm.text = "";
        
        _poolImg.fillAmount = (float)_currentDiscipline / _maxDiscipline;
        _poolGlowLine.enabled = true;
        _poolGlowLine.rectTransform.anchoredPosition = new Vector2(0, (-_poolImg.rectTransform.sizeDelta.y * 0.5f) + (_poolImg.rectTransform.sizeDelta.y * _poolImg.fillAmount));
    }

    /// <summary>
    /// Stops any running change and preview first, so every tween starts from the stored value. The
    /// callback runs from the glow line tween's OnKill, which DOTween fires when the tween is
    /// killed, by default on completion. At that point the new value becomes the stored one.
    /// </summary>
    public void ChangeDisciplineTo(int value, Action callback)
    {
        LazyInitialize();
        CancelAnimation();
        CancelDisciplineChangeRaycast();
        
        _isAnimating = true;
        _disciplineOverflowImg.gameObject.SetActive(value < 0);
        // The bar and glow line are clamped to 0..1, so a negative or over-max value parks the
        // line at an edge, while the number still tweens to the real value.
        var newFillAmount = Mathf.Clamp((float)value / _maxDiscipline, 0, 1);
        var yPos = (-_poolImg.rectTransform.sizeDelta.y * 0.5f) + (_poolImg.rectTransform.sizeDelta.y * newFillAmount);
        var fillAmountTween = _poolImg.DOFillAmount(newFillAmount, _fillDuration).SetEase(_fillEase);
        var glowLineTween = _poolGlowLine.rectTransform.DOAnchorPosY(yPos, _fillDuration).SetEase(_fillEase).OnKill(() => ChangeDisciplineCallback(callback, value));
        // A local copy is tweened as an int, so the label counts through whole numbers without
        // changing _currentDiscipline.
        var updatingDisc = _currentDiscipline;
        var numberTextTween = DOTween.To(() => updatingDisc, x => updatingDisc = x, value, _fillDuration).OnUpdate(() =>
        {
            _currentDiscTm.text = $"{_uiGraphicsSo.ColoredText(updatingDisc.ToString("N0"), updatingDisc >= 0 ? _uiGraphicsSo.titleWhite : _uiGraphicsSo.errorRed)}/{_maxDiscipline.ToString("N0")}";
        });
        _animationTweens.Add(fillAmountTween);
        _animationTweens.Add(glowLineTween);
        _animationTweens.Add(numberTextTween);
    }

    void ChangeDisciplineCallback(Action callback, int value)
    {
        LazyInitialize();
        _raycastPoolGlowLine.enabled = false;
        // Cleared before UpdateCurrentDiscipline so that call redraws the bar instead of only
        // storing the value.
        _isAnimating = false;
        UpdateCurrentDiscipline(value, _maxDiscipline);
        callback?.Invoke();
    }

    public void SpendDiscipline(int value)
    {
    }

    public void RegainDiscipline(int value)
    {
    }
    
    public void CancelAnimation()
    {
        LazyInitialize();
        // Reset first so the closing UpdateCurrentDiscipline call is not skipped and redraws the
        // bar at the stored value.
        _isAnimating = false;
        
        foreach (var tween in _animationTweens)
            tween.TryKillTween();
        
        _animationTweens.Clear();
        UpdateCurrentDiscipline(_currentDiscipline, _maxDiscipline);
    }
}
