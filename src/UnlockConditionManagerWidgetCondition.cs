/*
 * Drives one condition row: its text, its reward icon and its alpha, with a punch-scale pulse on
 * updates. A failed row stays dimmed and greyed, and ignores later temporary alpha changes.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Utility;

public class UnlockConditionManagerWidgetCondition : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] RectTransform _rt;
    [SerializeField] CanvasGroup _cg;
    [SerializeField] TextMeshProUGUI _textMesh;
    [SerializeField] UIUtility.GraphicGroup _decorGraphics;
    [SerializeField] Image _rewardTypeIcon;

    [Header("Animation")]
    [SerializeField] float _updatePunchScaleDuration;
    [SerializeField] Vector3 _updatePunchScale;

    [SerializeField] float _finishedAlpha;

    float _cachedCgAlpha;
    Tween _punchScaleTween;

    bool _failed;

    /// <summary>
    /// Turning a row on resets its full alpha, gold icon and failed flag, so a row reused by a new
    /// Populate loses its old state.
    /// </summary>
    public void Toggle(bool state, Sprite sprite)
    {
        gameObject.SetActive(state);
        if (state)
        {
            _rewardTypeIcon.sprite = sprite;
            _cg.alpha = 1;
            _cachedCgAlpha = 1;
            _failed = false;
            _rewardTypeIcon.color = _uiGraphicsSo.objectiveGold;
        }
    }

    public void UpdateCondition(string text)
    {
        _textMesh.text = text;
        PunchScale();
        _cg.alpha = 1;

    }

    public void Unlock(string text)
    {
        _textMesh.text = text;
        PunchScale();
        _cg.alpha = 1;
    }

    public  void Fail(string text)
    {
        _failed = true;
        _textMesh.text = text;
        // A finished row is dimmed to _finishedAlpha. Open dims it the same way but keeps the
        // icon's colour.
        _cg.alpha = _finishedAlpha;
        _rewardTypeIcon.color = _uiGraphicsSo.labelDarkGrey;
    }

    public void Open()
    {
        _cg.alpha = _finishedAlpha;
    }
    
    public void SetTemporaryCgAlpha(float alpha)
    {
        if (_failed)
        {
            return;
        }
        
        // Caches the current alpha before overriding it. Calling this twice caches the temporary
        // value: 1 then 0.3 then 0.3 leaves ResetCgAlpha restoring 0.3.
        _cachedCgAlpha = _cg.alpha;
        _cg.alpha = alpha;
    }
    
    public void ResetCgAlpha()
    {
        if (_failed)
        {
            return;
        }
        
        _cg.alpha = _cachedCgAlpha;
    }

    void PunchScale()
    {
        Utility.TryKillTween(_punchScaleTween);
        
        // Resets the scale before punching so an interrupted pulse does not leave the row scaled.
        _rt.localScale = Vector3.one;
        _punchScaleTween = _rt.DOPunchScale(_updatePunchScale, _updatePunchScaleDuration);
    }
}
