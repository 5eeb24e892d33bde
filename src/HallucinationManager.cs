/*
 * Shows and hides a hallucination overlay by fading a CanvasGroup's alpha with DOTween and
 * switching its GameObject on or off at the ends of the fade.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class HallucinationManager : MonoBehaviour
{
    [SerializeField] private CanvasGroup _hallucinationCg;

    /// <summary>
    /// Any running tween on the group is killed and alpha reset to 0, so a repeat call always
    /// restarts from fully transparent.
    /// </summary>
    public void FadeInHallucination(float duration)
    {
        _hallucinationCg.DOKill();
        _hallucinationCg.alpha = 0;
        _hallucinationCg.gameObject.SetActive(true);
        _hallucinationCg.DOFade(1, duration);
    }
    public void FadeOutHallucination(float duration)
    {
        if (!_hallucinationCg.gameObject.activeInHierarchy)
        {
            return;
        }

        _hallucinationCg.DOFade(0, duration).OnComplete(() => _hallucinationCg.gameObject.SetActive(false));
    }

}
