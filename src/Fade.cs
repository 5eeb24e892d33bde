/*
 * Pulses an Image's alpha for as long as the component is enabled, with an endless DOTween yoyo
 * that is killed on disable.
 */
using DG.Tweening;
using Mitevel.Utility;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Graphics))]
public class Fade : MonoBehaviour
{
    [SerializeField] private Image _img;
    [SerializeField] private float _initialAlpha;
    [SerializeField] private float _maxAlpha;
    [SerializeField] private float _fadeDuration;
    [SerializeField] private Ease _fadeEase;
    [SerializeField] private bool _unscaled;

    private Tween _fadeTween;

    private void OnEnable()
    {
        // Resetting alpha here makes every enable start its pulse from the initial value.
        _img.color = new Color(_img.color.r, _img.color.g, _img.color.b, _initialAlpha);

        // A loop count of -1 repeats forever; true in SetUpdate ignores Time.timeScale.
        _fadeTween = _img.DOFade(_maxAlpha, _fadeDuration)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(_fadeEase)
            .SetUpdate(_unscaled);
    }

    private void OnDisable()
    {
        _fadeTween.TryKillTween();
    }
}
