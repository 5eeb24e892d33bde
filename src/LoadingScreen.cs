/*
 * Fades a full-screen loading overlay in and out with DOTween, shows a random localized tip for
 * long loads and pulses a logo. Every tween uses SetUpdate(true), so it runs even while
 * Time.timeScale is zero. Callers learn of completion through callbacks.
 */
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;
using EzySlice;
using DG.Tweening;
using TMPro;
using Mitevel.Utility;

public class LoadingScreen : MonoBehaviour
{
    [SerializeField] private LoadingTipsScriptableObject    _loadingScreenSo;
    [SerializeField] private CanvasGroup                    _cg;
    [SerializeField] private CanvasGroup                    _contentCg;
    [SerializeField] private TextMeshProUGUI                _tipsTm;
    [SerializeField] private Image                          _loadingLogo;
    
    private Tween _animationTween;

    public void BlockRaycast()
    {
        _cg.blocksRaycasts = true;
    }

    public void DisplayLoadingScreen(System.Action callback, bool useLongLoading)
    {
        DisplayLoadingScreenRoutine(callback, useLongLoading);
    }

    public void PlayLoadingScreenAnimation()
    {
        _loadingLogo.color = Color.white;
        // Loops forever between full and zero alpha, one second each way, until HideLoadingScreen
        // kills it.
        _animationTween = _loadingLogo.DOFade(0, 1).SetUpdate(true).SetLoops(-1, LoopType.Yoyo);
    }
    
    private void DisplayLoadingScreenRoutine(System.Action callback, bool useLongLoading)
    {
        _tipsTm.text = useLongLoading ? Singleton<LocUtility>.Instance.GetLocStringText("loadingTips_" + _loadingScreenSo.GetRandomTipId()) : "";
        _cg.blocksRaycasts = true;
        _contentCg.alpha = 1;
        // The callback runs only once the overlay is fully opaque, after one second.
        _cg.DOFade(1, 1).SetUpdate(true).OnComplete(() =>
        {
            callback?.Invoke();
        });
    }

    public void HideLoadingScreen(System.Action callback)
    {
        if (_animationTween.IsActive())
            _animationTween.Kill();
        
        _cg.blocksRaycasts = true;
        _contentCg.DOFade(0, .5f).SetUpdate(true).OnComplete(() =>
        {
            // The callback fires when the content has faded out, while the overlay fades to half
            // and then to zero. Raycasts are released when the half step ends.
            _cg.DOFade(.5f, .25f).SetUpdate(true).OnComplete(() =>
            {
                _cg.DOFade(0, .25f).SetUpdate(true);
                _cg.blocksRaycasts = false;
            });
            callback?.Invoke();
        });
    }
    
}
