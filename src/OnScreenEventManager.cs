/*
 * Drives full-screen transitions and shakes with DOTween. A UI Image overlay fades toward a target
 * alpha, and it blocks raycasts while it is mostly opaque. A SpriteRenderer bar fades by color,
 * and both it and the overlay can dissolve through a material "_Fade" float. Overlay fades pass
 * through FadeToCustomAlpha into FadeTo, which kills the stored tween first, so the latest fade
 * wins. Shakes move the main camera or the dialogue panel using per-event parameters, and they do
 * nothing when camera shaking is off in the settings state. Awake must run before any shake call,
 * because it finds GameState and fills the parameter table.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class OnScreenEventManager : MonoBehaviour
{
    /// <summary>
    /// A target alpha above this makes the overlay block clicks. On fades toward a lower target,
    /// blocking lifts once the alpha reaches 0.5 or below.
    /// </summary>
    private const float CLICKABLE_ALPHA_THRESHOLD = 0.5f;

    private GameState _gameState;

    [SerializeField]
    private Image _overlayFader;

    [SerializeField]
    private SpriteRenderer _barFader;

    private RectTransform _dialoguePanel;

    /// <summary>
    /// Holds the running overlay fade so that the next fade can kill it before starting its own.
    /// </summary>
    private Tween _faderTween;

    private bool _isFading;

    private Dictionary<ShakeEvent, ShakeParams> _shakeParams;

    void Awake()
    {
        // The `?.` leaves the panel null when no DialogueManager exists, and panel shakes then
        // return early. Passing true also finds inactive objects.
        _dialoguePanel = FindObjectOfType<DialogueManager>(true)?.GetPanel();
        _gameState = FindObjectOfType<GameState>(true);
        
        // Lookups use the indexer, so shaking with a ShakeEvent that has no entry here throws
        // KeyNotFoundException.
        _shakeParams = new Dictionary<ShakeEvent, ShakeParams>
        {
            // duration, power, vibrato, randomness, isRot, fadeOut
            {ShakeEvent.apparitionSpawn, new ShakeParams(
                4f, 0.2f, 50, 50f, false, true)
            },
            {ShakeEvent.apparitionDespawn, new ShakeParams(
                2f, 0.2f, 50, 50f, false, true)
            },
            {ShakeEvent.playerDown, new ShakeParams(
                2f, 0.2f, 50, 50f, false, true)
            },
            {ShakeEvent.playerRes, new ShakeParams(
                4f, 0.12f, 50, 50f, false, true)
            },
            {ShakeEvent.bossDead, new ShakeParams(
                4f, 0.12f, 50, 50f, false, true)
            },
            {ShakeEvent.roomCompletion, new ShakeParams(
                2f, 0.2f, 50, 50f, false, true)
            },
            {ShakeEvent.instability, new ShakeParams(
                2f, 0.2f, 50, 50f, false, true)
            },
            {ShakeEvent.storytelling_weak, new ShakeParams(
                2f, 0.2f, 50, 50f, false, true)
            },
            {ShakeEvent.dialogue_weak, new ShakeParams(
                1.2f, 20f, 50, 50f, false, true)
            },
            {ShakeEvent.patientAttentionAware, new ShakeParams(
                2f, 0.2f, 50, 50f, false, true)
            },
        };
    }

    /// <summary>
    /// Targets alpha 0. On an overlay that is already clear, duration becomes 0, so the color and
    /// callback apply at once and the callback runs synchronously.
    /// </summary>
    public void FadeIn(float duration, Action callback = null, Color color = default)
    {
        if (_overlayFader.color.a <= 0)
        {
            duration = 0f;
        }
        FadeToCustomAlpha(0f, duration, callback, color);
    }
    
    /// <summary>
    /// Targets alpha 1, with the same instant path when the overlay is already fully opaque.
    /// </summary>
    public void FadeOut(float duration, Action callback = null, Color color = default)
    {
        if (_overlayFader.color.a >= 1)
        {
            duration = 0f;
        }
        FadeToCustomAlpha(1f, duration, callback, color);
    }
    
    public void FadeToCustomAlpha(float alpha, float duration, Action callback, Color color = default)
    {
        if (_isFading && _faderTween.IsActive())
        {
            _faderTween.Kill();
        }
        
        // A default color of (0,0,0,0) means none was given, so black is used. Only the RGB values
        // matter, because FadeTo replaces the alpha.
        if (color == default)
        {
            color = Color.black;
        }
        
        FadeTo(alpha, duration, color, callback);
    }

    private void FadeTo(float alpha, float duration, Color color, Action callback)
    {
        if (_faderTween.IsActive())
        {
            _faderTween.Kill();
        }

        // Sizes the overlay to the display's current resolution on every fade.
        _overlayFader.rectTransform.sizeDelta = new Vector2(Screen.currentResolution.width, Screen.currentResolution.height);

        Color toColor = new Color(color.r, color.g, color.b, alpha);

        // Blocking turns on before the tween starts, so clicks stop from the first frame of a fade
        // toward opacity.
        if (alpha > CLICKABLE_ALPHA_THRESHOLD)
        {
            _overlayFader.raycastTarget = true;
        }
        
        // Instant path. A FadeIn on a clear overlay has alpha 0, which is below 0.5, so blocking
        // clears, the color is set and the callback fires. At exactly 0.5, blocking keeps its
        // previous state.
        if (duration <= 0f)
        {
            if (alpha < CLICKABLE_ALPHA_THRESHOLD)
            {
                _overlayFader.raycastTarget = false;
            }
            _overlayFader.color = toColor;
            callback?.Invoke();
            return;
        }

        _isFading = true;
        // Only a target below the clickable threshold takes the branch that unblocks clicks.
        if (alpha >= CLICKABLE_ALPHA_THRESHOLD)
        {
            // Toward an alpha of 0.5 or more, blocking is left as set above, and completion only
            // clears _isFading and runs the callback.
            _faderTween = _overlayFader.DOColor(toColor, duration)
                .OnComplete(() => FadeComplete(callback, false));
        }
        else
        {
            // The per-frame check releases clicks partway through a fade toward transparency, once
            // alpha reaches 0.5 or below, rather than only at the end.
            _faderTween = _overlayFader.DOColor(toColor, duration).OnUpdate(() =>
                {
                    AdjustRaycastTargetAccordingToAlpha(_overlayFader.color.a);
                }
            ).OnComplete(() => FadeComplete(callback, true));
        }
    }

    /// <summary>
    /// Only ever turns blocking off. Turning it on happens solely in FadeTo.
    /// </summary>
    private void AdjustRaycastTargetAccordingToAlpha(float alpha)
    {
        if (alpha <= 0.5f)
        {
            _overlayFader.raycastTarget = false;
        }
    }
    
    /// <summary>
    /// When fadedOut is true, blocking is cleared here as well, so the overlay ends unblocked even
    /// if no update frame crossed the threshold.
    /// </summary>
    private void FadeComplete(Action callback, bool fadedOut)
    {
        _isFading = false;
        if (fadedOut)
        {
            _overlayFader.raycastTarget = false;
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Tweens the bar to fully transparent. Bar tweens are not stored, so an earlier bar tween
    /// keeps running alongside this one.
    /// </summary>
    public void FadeInBar(float duration, Action callback)
    {
        Debug.LogWarning("Fade bar to " + 0f + " in " + duration + "s at time " + Time.time);

        _barFader.DOColor(Color.clear, duration)
            .OnComplete(() =>
            {
                callback?.Invoke();
            });
    }
    
    public void FadeOutBar(float duration, Action callback)
    {
        Debug.LogWarning("Fade bar to " + 1f + " in " + duration + "s at time " + Time.time);

        _barFader.DOColor(Color.black, duration)
            .OnComplete(() =>
            {
                callback?.Invoke();
            });
    }
    
    
    /// <summary>
    /// Tweens the captured local tmpValue, and OnUpdate copies it into the material each frame.
    /// With fadeIn true it runs from 1 to -0.1, otherwise from -0.1 to 1. The start value is set
    /// immediately, so the first frame already shows it.
    /// </summary>
    public void DissolveBarFader(bool fadeIn, float duration, Action callback)
    {
        float tmpValue = fadeIn ? 1f : -0.1f;
        _barFader.material.SetFloat("_Fade", tmpValue);

        DOTween.To(() => tmpValue, x => tmpValue = x, fadeIn ? -0.1f : 1f, duration)
            .OnUpdate(() =>
            {
                _barFader.material.SetFloat("_Fade", tmpValue);
            })
            .OnComplete(() =>
            {
                callback?.Invoke();
            });
    }

    /// <summary>
    /// Jumps the bar straight to a dissolve endpoint: 1 when fadedIn is true, -0.1 otherwise.
    /// </summary>
    public void SetBarFaderDissolve(bool fadedIn)
    {
        _barFader.material.SetFloat("_Fade", fadedIn ? 1f : -0.1f);
    }
    
    /// <summary>
    /// Uses the same ranges as the bar. Only the fadeIn branch finishes through FadeComplete, which
    /// clears _isFading and raycast blocking; the other branch just invokes the callback.
    /// </summary>
    public void DissolveOverlayFader(bool fadeIn, float duration, Action callback)
    {
        float tmpValue = fadeIn ? 1f : -0.1f;
        _overlayFader.material.SetFloat("_Fade", tmpValue);

        if (fadeIn)
        {
            DOTween.To(() => tmpValue, x => tmpValue = x, fadeIn ? -0.1f : 1f, duration)
                .OnUpdate(() =>
                {
                    _overlayFader.material.SetFloat("_Fade", tmpValue);
                })
                .OnComplete(() =>
                {
                    FadeComplete(callback, true);
                });
        }
        else
        {
            DOTween.To(() => tmpValue, x => tmpValue = x, fadeIn ? -0.1f : 1f, duration)
                .OnUpdate(() =>
                {
                    _overlayFader.material.SetFloat("_Fade", tmpValue);
                })
                .OnComplete(() =>
                {
                    callback?.Invoke();
                });
        }
    }

    public void SetOverlayDissolve(bool fadedIn)
    {
        _overlayFader.material.SetFloat("_Fade", fadedIn ? 1f : -0.1f);
    }

    /// <summary>
    /// Checks the settings flag before the table lookup, so with shaking off an unmapped event does
    /// not throw.
    /// </summary>
    public void ShakeScreen(ShakeEvent shakeEvent)
    {
        if (!_gameState.settingsState.cameraShakingEnabled)
        {
            return;
        }
        
        ShakeScreen(_shakeParams[shakeEvent]);
    }

    public void ShakeScreen(ShakeParams shakeParams)
    {
        if (!_gameState.settingsState.cameraShakingEnabled)
        {
            return;
        }

        if (shakeParams.isRot)
        {
            // SetUpdate(true) runs the shake on unscaled time, so it still plays while
            // Time.timeScale is 0.
            Camera.main.transform.DOShakeRotation(shakeParams.duration, shakeParams.power, shakeParams.vibrato, shakeParams.randomness, shakeParams.fadeOut)
                .SetUpdate(true);
        }
        else
        {
            // The false argument is DOTween's snapping option for position shakes.
            Camera.main.transform.DOShakePosition(shakeParams.duration, shakeParams.power, shakeParams.vibrato, shakeParams.randomness, false, shakeParams.fadeOut)
                .SetUpdate(true);
        }
    }

    public void ShakeDialoguePanel(ShakeEvent shakeEvent)
    {
        if (!_gameState.settingsState.cameraShakingEnabled)
        {
            return;
        }

        ShakeDialoguePanel(_shakeParams[shakeEvent]);
    }
    
    public void ShakeDialoguePanel(ShakeParams shakeParams)
    {
        if (_dialoguePanel == null)
        {
            return;
        }

        if (!_gameState.settingsState.cameraShakingEnabled)
        {
            return;
        }

        if (shakeParams.isRot)
        {
            // OnKill restores the starting rotation. Because DOTween tweens are killed on
            // completion by default, the panel ends exactly where it began.
            Quaternion initialRot = _dialoguePanel.transform.rotation;
            _dialoguePanel.DOShakeRotation(shakeParams.duration, shakeParams.power, shakeParams.vibrato, shakeParams.randomness, shakeParams.fadeOut)
                .SetUpdate(true)
                .OnKill(() => { _dialoguePanel.rotation = initialRot; });
        }
        else
        {
            // Restores the starting world position on kill, in the same way as the rotation
            // branch.
            Vector3 initialPos = _dialoguePanel.transform.position;
            _dialoguePanel.DOShakePosition(shakeParams.duration, shakeParams.power, shakeParams.vibrato, shakeParams.randomness, false, shakeParams.fadeOut)
                .SetUpdate(true)
                .OnKill(() => { _dialoguePanel.position = initialPos; });
        }
    }
}
    
/// <summary>
/// Value bundle passed to DOTween shakes. isRot chooses a rotation shake over a position shake for
/// both the camera and the panel.
/// </summary>
public struct ShakeParams
{
    public float duration;
    public float power;
    public int vibrato;
    public float randomness;
    public bool isRot;
    public bool fadeOut;

    public ShakeParams(float duration, float power, int vibrato, float randomness, bool isRot, bool fadeOut)
    {
        this.duration = duration;
        this.power = power;
        this.vibrato = vibrato;
        this.randomness = randomness;
        this.isRot = isRot;
        this.fadeOut = fadeOut;
    }
}
