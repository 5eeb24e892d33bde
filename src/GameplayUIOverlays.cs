using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Mitevel.Utility;

/// <summary>
/// Simple class that handles gameplay ui overlays (like attention, instability, etc).
/// </summary>
public class GameplayUIOverlayManager : MonoBehaviour
{
    public enum GameplayUiOverlayType
    {
        PatientAttention,
        Instability,
        Awareness
    }

    [SerializeField]
    private List<GameplayUIOverlay> _gameplayUIOverlays;

    public void DisplayOverlay(GameplayUiOverlayType type, float alphaTarget, float fadeInDur, float alphaAnimationTarget, float alphaAnimationDur)
    {
        // The enum value indexes the list, so list order in the inspector must match the enum
        // order.
        _gameplayUIOverlays[(int)type].DisplayOverlay(alphaTarget, fadeInDur, alphaAnimationTarget, alphaAnimationDur);
    }
    public void HideOverlay(GameplayUiOverlayType type, float fadeOutDur = 0.3f)
    {
        _gameplayUIOverlays[(int)type].HideOverlay(fadeOutDur);
    }
}

[System.Serializable]
public class GameplayUIOverlay
{
    [SerializeField]
    private CanvasGroup _cg;

    private Tween _fadeTween;

    /// <summary>
    /// Displays overlay (the funny bubbly thing).
    /// </summary>
    /// <param name="alphaTarget">Target alpha value for the fade in animation.</param>
    /// <param name="fadeInDur">Duration of the fade in animation.</param>
    /// <param name="alphaAnimationTarget">Target alpha value for the looping animation.</param>
    /// <param name="alphaAnimationDur">Duration of the looping alpha animation.</param>
    public void DisplayOverlay(float alphaTarget, float fadeInDur, float alphaAnimationTarget, float alphaAnimationDur)
    {
        // Any running fade or loop is stopped first so two tweens never drive the same alpha.
        Utility.TryKillTween(_fadeTween);
        // First fades to the base alpha, then calls itself with zero duration to start the loop
        // from there.
        if(fadeInDur > 0 && _cg.alpha != alphaTarget)
        {
            _fadeTween = _cg.DOFade(alphaTarget, fadeInDur)
                .OnComplete(() =>
                {
                    DisplayOverlay(alphaTarget, 0, alphaAnimationTarget, alphaAnimationDur);
                });
        }
        else
        {
            // A negative animation target, or one equal to the base, means no loop: the overlay
            // holds at alphaTarget.
            if(alphaAnimationTarget >= 0 && alphaAnimationTarget != alphaTarget)
                _fadeTween = _cg.DOFade(alphaAnimationTarget, alphaAnimationDur)
                    .SetLoops(-1, LoopType.Yoyo);
        }
    }

    /// <summary>
    /// Hides the overlay.
    /// </summary>
    /// <param name="fadeOutDur">Duration of the fade out animation.</param>
    public void HideOverlay(float fadeOutDur)
    {
        Utility.TryKillTween(_fadeTween);
        // Skips tweening when already invisible.
        if(_cg.alpha != 0)
            _fadeTween = _cg.DOFade(0, fadeOutDur);
    }
}
