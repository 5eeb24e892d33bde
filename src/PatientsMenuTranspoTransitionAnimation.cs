using System;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// The fade to black played on the patients menu before the Transposition scene loads; the
/// callback runs once the screen is covered.
/// </summary>
public class PatientsMenuTranspoTransitionAnimation : MonoBehaviour
{
    [SerializeField] private CanvasGroup _faderCg;
    [SerializeField] private float _fadeInDuration = 0.75f;
    [SerializeField] private Ease _fadeInEase = Ease.InQuad;

    public void Animate(Action onComplete)
    {
        _faderCg.gameObject.SetActive(true);
        _faderCg.alpha = 0f;
        _faderCg.blocksRaycasts = true;
        _faderCg.DOFade(1f, _fadeInDuration).SetEase(_fadeInEase).OnComplete(() => onComplete?.Invoke());
    }
}
