/*
 * Plays a timed victory intro over a menu. A title scales in, a background gradient fades in and
 * flickers, and diamonds fade in one by one while spinning ever faster. Then the beacon lines
 * grow, the diamond group swells and bursts, and a black fader clears. Callers start it through
 * Animate, which runs AnimateRoutine on the shared coroutine runner and waits for it; the routine
 * sequences DOTween tweens with its own real-time wait loops, so nothing depends on
 * Time.timeScale. Update spins the diamonds using a speed field that a tween accelerates, and
 * turns Escape, Space or a right click into a skip request. SkipAnimation then kills the tweens,
 * runs the stored callback and forces the end state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using DigitalGlitches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Utility;
using UnityEngine.UI.Extensions;
using ColorUtility = Mitevel.Utility.ColorUtility;

public class VictoryMenuAnimation : MonoBehaviour
{
    /// <summary>
    /// Scene references assigned in the Inspector; AnimateRoutine and SkipAnimation use them
    /// without null checks.
    /// </summary>
    [Header("Dependencies")]
    [SerializeField] private GameObject _menuObj;
    [SerializeField] private CanvasGroup _menuCg = null;
    [SerializeField] private Transform _menuPanelTransform = null;
    [SerializeField] private Image _blackFaderImg;

    [SerializeField] private CanvasGroup _backgroundGradientCg;
    [SerializeField] private RectTransform _titleRt;
    [SerializeField] private TextMeshProUGUI _titleTm;
    [SerializeField] private GlitchEffect _titleGlitch;
    [SerializeField] private GlitchEffect _gradientGlitch;
    [SerializeField] private RectTransform _diamondsAndBlackHoleParent;
    /// <summary>
    /// Paired with _beaconParameters by index: diamond i lights beacon i, so the beacon array must
    /// be at least as long as this one.
    /// </summary>
    [SerializeField] private VictoryMenuRotatingDiamond[] _rotatingDiamonds;
    [SerializeField] private GameObject _beaconsParent;
    [SerializeField] private CanvasGroup _beaconsCg;
    [SerializeField] private VictoryMenuRotatingDiamondBeacon[] _beaconParameters;
    /// <summary>
    /// Every beacon starts each run in this colour and switches to its own beaconColor once its
    /// diamond has faded in.
    /// </summary>
    [SerializeField] private Color _beaconInitialColor;
    [SerializeField] private Gradient2 _blackHoleGradient;
    /// <summary>
    /// The durations below are seconds of real time, because every tween calls SetUpdate(true) and
    /// every wait reads Time.realtimeSinceStartup.
    /// </summary>
    [Header("Animation")]
    [SerializeField] private string _baseTitleLocKey;
    [SerializeField] private float _titleInitialScaleUpDur;
    [SerializeField] private float _titleInitialScale;
    [SerializeField] private Ease _titleInitialScaleUpEase;
    [SerializeField] private float _titleMaxScale;
    [SerializeField] private float _titleScaleUpDur;
    [SerializeField] private Ease _titleScaleUpEase;
    [SerializeField] private float _backgroundGradientFadeDur;
    [SerializeField] private float _backgroundGradientFlickerMinAlpha;
    [SerializeField] private float _backgroundGradientFlickerDur;
    [SerializeField] private Ease _backgroundGradientFlickerEase;
    [SerializeField] private float _rotatingDiamondDelayBeforeFirstFadeIn;
    [SerializeField] private float _rotatingDiamondInitialScale;
    [SerializeField] private float _rotatingDiamondFinalAlpha;
    [SerializeField] private float _rotatingDiamondFadeInDur;
    [SerializeField] private Ease _rotatingDiamondFadeInEase;
    [SerializeField] private float _rotatingDiamondYieldBetweenDiamonds;
    [SerializeField] private float _rotatingDiamondInitialRotationSpeed;
    [SerializeField] private float _rotatingDiamondMaxRotationSpeed;
    [SerializeField] private float _rotatingDiamondTimeToMaxRotationSpeed;
    [SerializeField] private Ease _rotatingDiamondRotationSpeedAccelEase;
    [SerializeField] private float _blackHoleInitialoffset;
    [SerializeField] private float _blackHoleMaxOffset;
    [SerializeField] private float _blackHoleOffsetDur;
    [SerializeField] private Ease _blackHoleOffsetEase;
    [SerializeField] private float _diamondsAndBlackHoleMaxScale;
    [SerializeField] private float _diamondsAndBlackHoleScaleUpDur;
    [SerializeField] private Ease _diamondsAndBlackHoleScaleUpEase;
    [SerializeField] private float _diamondsAndBlackHoleExplosionScale;
    [SerializeField] private float _diamondsAndBlackHoleExplosionDur;
    [SerializeField] private Ease _diamondsAndBlackHoleExplosionEase;
    [SerializeField] private float _beaconInnerLineExpandDur;
    [SerializeField] private Ease _beaconInnerLineScaleEase;
    [SerializeField] private float _beaconFadeOutDur;
    [SerializeField] private float _titleScaleDownMinScale;
    [SerializeField] private Ease _titleScaleDownEase;
    [SerializeField] private float _blackFaderFinalFadeOutDur;

    [SerializeField] private float _menuPanelScaleDur;
    [SerializeField] private Ease _menuPanelScaleEase;
    
    /// <summary>
    /// Degrees per second that Update spins the diamonds. It is reset to the initial speed at the
    /// start of each run and then raised by a tween.
    /// </summary>
    private float _rotatingDiamondsCurrentRotationSpeed;
    /// <summary>
    /// While this handle is non-null, Update listens for skip input.
    /// </summary>
    private Coroutine _coroutineInProgress;
    private bool _animating;
    /// <summary>
    /// Kept so that SkipAnimation can fire the caller's completion callback; it is cleared after
    /// use so that a skip fires it only once.
    /// </summary>
    private Action _callbackForCoroutineInProgress;
    /// <summary>
    /// Set by Update when skip input arrives, and consumed by the next wait loop in AnimateRoutine.
    /// </summary>
    private bool _skipping;
    
    private void Update()
    {
        // Rotation uses unscaled delta time, so the diamonds keep spinning while the game is
        // paused. For example, at 180 degrees per second and a 0.02 s frame, each diamond turns
        // 3.6 degrees.
        if (_animating)
        {
            foreach (var diamond in _rotatingDiamonds)
            {
                diamond.diamondRt.Rotate(new Vector3(0, 0, _rotatingDiamondsCurrentRotationSpeed * Time.unscaledDeltaTime));
            }
        }

        if(_coroutineInProgress != null)
        {
            // These inputs only raise a flag; the teardown happens inside the coroutine at its
            // next poll, where it can stop with yield break.
            if(UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame ||
                UnityEngine.InputSystem.Keyboard.current.spaceKey.wasPressedThisFrame ||
                UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame)
            {
                _skipping = true;
            }
        }
    }

    /// <summary>
    /// Ends a run early by clearing the running state, killing tweens by their targets, running the
    /// stored callback and leaving the menu hidden, as a full run does.
    /// </summary>
    private void SkipAnimation()
    {
        _animating = false;
        _coroutineInProgress = null;
        // This kills the rotation-speed and black-hole offset tweens, whose target was set to this
        // component; the other tweens are killed through the objects they animate.
        DOTween.Kill(this);
        DOTween.Kill(_backgroundGradientCg);
        DOTween.Kill(_titleRt);
        DOTween.Kill(_diamondsAndBlackHoleParent);
        DOTween.Kill(_beaconsCg);
        DOTween.Kill(_blackFaderImg);
        foreach (var diamond in _rotatingDiamonds)
        {
            DOTween.Kill(diamond.diamondRt);
            DOTween.Kill(diamond.diamongCg);
        }
        foreach (var beacon in _beaconParameters)
        {
            DOTween.Kill(beacon.beaconInnerLink);
        }
        // The callback runs before the visual reset below.
        _callbackForCoroutineInProgress?.Invoke();
        _callbackForCoroutineInProgress = null;

        _titleRt.localScale = Vector2.zero;
        _backgroundGradientCg.alpha = 0;
        _diamondsAndBlackHoleParent.gameObject.SetActive(false);
        _menuCg.interactable = true;
        _menuPanelTransform.localScale = Vector2.zero;
        _beaconsParent.SetActive(false);
        // Only the alpha is cleared, so the fader keeps its RGB.
        _blackFaderImg.color = new Color(_blackFaderImg.color.r, _blackFaderImg.color.g, _blackFaderImg.color.b, 0);
        _menuPanelTransform.localScale = Vector3.one;
        _menuObj.SetActive(false);
    }
    
    /// <summary>
    /// Records the callback and starts AnimateRoutine on CoroutineManager.Instance rather than on
    /// this component. It then yields the returned Coroutine, so the caller resumes when the
    /// routine ends, whether it finished or was skipped.
    /// </summary>
    public IEnumerator Animate(Action callback, bool glitching)
    {
        _callbackForCoroutineInProgress = callback;
        
        yield return _coroutineInProgress = CoroutineManager.Instance.StartCoroutine(AnimateRoutine(callback,glitching));
    }


    /// <summary>
    /// The timeline first resets every element to its start state. It then alternates between
    /// launching tweens and waiting in real time, checking for a skip during every wait.
    /// </summary>
    public IEnumerator AnimateRoutine(Action callback, bool glitching)
    {
        // If a routine from an earlier run is still recorded, it is stopped first.
        if (_coroutineInProgress != null)
        {
            StopCoroutine(_coroutineInProgress);
        }

        _callbackForCoroutineInProgress = callback;
        _animating = true;

        // With glitching on, the title shows the label_TranspositionError text and both glitch
        // effects run; otherwise the configured base key is shown.
        _titleTm.text = glitching ? LocUtility.Instance.GetLocStringText("label_TranspositionError") : LocUtility.Instance.GetLocStringText(_baseTitleLocKey);

        _titleGlitch.enabled = glitching;
        _gradientGlitch.enabled = glitching;

        // The menu blocks clicks to whatever is behind it, but stays non-interactive until the
        // animation ends or is skipped.
        _menuCg.blocksRaycasts = true;
        _menuCg.interactable = false;

        _blackFaderImg.color = Color.black;
        _backgroundGradientCg.alpha = 0;

        _titleRt.anchoredPosition = Vector2.zero;
        _titleRt.localScale = Vector2.zero;

        foreach (var diamond in _rotatingDiamonds)
        {
            diamond.diamongCg.alpha = 0;
        }

        _rotatingDiamondsCurrentRotationSpeed = _rotatingDiamondInitialRotationSpeed;
        _blackHoleGradient.Offset = _blackHoleInitialoffset;
        _diamondsAndBlackHoleParent.gameObject.SetActive(true);

        foreach (var beacon in _beaconParameters)
        {
            beacon.SetColor(_beaconInitialColor);
            beacon.innerLineTargetSize =  beacon.beaconInnerLink.sizeDelta;
            // Stores the full size for the later expand, then collapses the line along its longer
            // axis. For example, (200, 10) becomes (0, 10) and grows back to (200, 10). A square
            // line stays unchanged.
            beacon.beaconInnerLink.sizeDelta = new Vector2(beacon.beaconInnerLink.sizeDelta.x > beacon.beaconInnerLink.sizeDelta.y ? 0 : beacon.beaconInnerLink.sizeDelta.x,
                beacon.beaconInnerLink.sizeDelta.y > beacon.beaconInnerLink.sizeDelta.x ? 0 : beacon.beaconInnerLink.sizeDelta.y);
        }
        
        _beaconsCg.alpha = 1;
        _beaconsParent.SetActive(true);
        _menuObj.SetActive(true);

        
        Tween backgroundGradientTween = null;
        // Once the fade-in completes, an endless yoyo loop flickers the gradient between full
        // alpha and the minimum alpha. Its handle is assigned inside the callback so that the
        // routine can kill it near the end.
        Tween backgroundTween = _backgroundGradientCg.DOFade(1, _backgroundGradientFadeDur).SetUpdate(true).OnComplete(()=>
        {
             backgroundGradientTween = _backgroundGradientCg.DOFade(_backgroundGradientFlickerMinAlpha,_backgroundGradientFlickerDur).SetUpdate(true).SetEase(_backgroundGradientFlickerEase).SetLoops(-1,LoopType.Yoyo);
        });

        // This is the initial pop-in; the loop below waits for its full duration before the slower
        // scale-up continues from there.
        Tween titleTween = _titleRt.DOScale(_titleInitialScale, _titleInitialScaleUpDur).SetUpdate(true).SetEase(_titleInitialScaleUpEase);

        
        float time = Time.realtimeSinceStartup;
        // Every wait loop follows the same pattern. It yields one frame at a time until the
        // real-time span has passed; if a skip is pending, it calls SkipAnimation, clears the flag
        // and ends the routine.
        while (Time.realtimeSinceStartup - time < _titleInitialScaleUpDur)
        {
            Debug.Log("Waiting for title initial scale up "+(Time.time - time)+ " < "+_titleInitialScaleUpDur);
            if (_skipping)
            {
                SkipAnimation();
                _skipping = false;
                yield break;
            }
            yield return null;
        }

        //Slow scale up
        Tween titleSlowScaleUpTween = _titleRt.DOScale(_titleMaxScale,_titleScaleUpDur).SetUpdate(true).SetEase(_titleScaleUpEase); 
        
        //Rotating Diamonds
        time = Time.realtimeSinceStartup;
        // A pause before the first diamond appears, while the title keeps growing.
        while (Time.realtimeSinceStartup - time < _rotatingDiamondDelayBeforeFirstFadeIn)
        {
            if (_skipping)
            {
                SkipAnimation();
                _skipping = false;
                yield break;
            }
            yield return null;
        }

        // Accelerates the speed field that Update reads. SetTarget(this) lets DOTween.Kill(this)
        // in SkipAnimation stop it.
        Tween diamondsSpeedRotTween = DOTween.To(() => _rotatingDiamondsCurrentRotationSpeed,
                x => _rotatingDiamondsCurrentRotationSpeed = x, _rotatingDiamondMaxRotationSpeed,
                _rotatingDiamondTimeToMaxRotationSpeed).SetUpdate(true).SetTarget(this)
            .SetEase(_rotatingDiamondRotationSpeedAccelEase);

        // Moves the black-hole gradient offset from its initial value to its maximum; this tween
        // also targets this component.
        Tween blackHoleGradientOffsetTween = DOTween.To(() => _blackHoleGradient.Offset,
            x => _blackHoleGradient.Offset = x, _blackHoleMaxOffset, _blackHoleOffsetDur).SetUpdate(true).SetEase(_blackHoleOffsetEase).SetTarget(this);
        
        // Each diamond starts scaling up and fading in, then the loop waits the gap before
        // starting the next diamond. When the gap is shorter than the fade, consecutive diamonds
        // overlap.
        for (int i = 0; i < _rotatingDiamonds.Length; i++)
        {
            VictoryMenuRotatingDiamond diamond = _rotatingDiamonds[i];

            diamond.diamondRt.localScale = new Vector2(_rotatingDiamondInitialScale, _rotatingDiamondInitialScale);

            Tween diamondTween = diamond.diamondRt.DOScale(1, _rotatingDiamondFadeInDur).SetUpdate(true).SetEase(_rotatingDiamondFadeInEase);

            VictoryMenuRotatingDiamondBeacon beacon = _beaconParameters[i];
            
            
            
           // The closure captures this iteration's beacon, so each diamond's completed fade lights
           // its own beacon.
           Tween diamondFade = diamond.diamongCg.DOFade(_rotatingDiamondFinalAlpha, _rotatingDiamondFadeInDur)
               .SetUpdate(true).SetEase(_rotatingDiamondFadeInEase).OnComplete(() =>
               {
                   beacon.SetColor(beacon.beaconColor);
               });
            time = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - time < _rotatingDiamondYieldBetweenDiamonds)
            {
                if (_skipping)
                {
                    SkipAnimation();
                    _skipping = false;
                    yield break;
                }
                yield return null;
            }
        }

        
        // The group scale-up and the title scale-down share one duration, so the title shrinks
        // while the diamonds swell.
        Tween diamondsAndBlackHoleScaleUpTween = _diamondsAndBlackHoleParent.DOScale(_diamondsAndBlackHoleMaxScale, _diamondsAndBlackHoleScaleUpDur).SetUpdate(true).SetEase(_diamondsAndBlackHoleScaleUpEase);
        
        // The slow scale-up also drives the title's scale, so it is killed before the scale-down
        // starts on the same transform.
        Utility.TryKillTween(titleSlowScaleUpTween);
        
        Tween titleScaleDown = _titleRt.DOScale(_titleScaleDownMinScale, _diamondsAndBlackHoleScaleUpDur).SetUpdate(true).SetEase(_titleScaleDownEase);
        
        for (int i = 0; i < _beaconParameters.Length; i++)
        {
            VictoryMenuRotatingDiamondBeacon beacon = _beaconParameters[i];
            
            // Every inner line grows back at the same time to the size recorded during setup.
            Tween innerBeaconLineMoveTween = beacon.beaconInnerLink.DOSizeDelta(beacon.innerLineTargetSize, _beaconInnerLineExpandDur).SetUpdate(true)
                .SetEase(_beaconInnerLineScaleEase);
        }

        // This wait covers only the line expansion; the rest of the group scale-up is waited for
        // below.
        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _beaconInnerLineExpandDur)
        {
            if (_skipping)
            {
                SkipAnimation();
                _skipping = false;
                yield break;
            }
            yield return null;
        }

        Tween beaconsFadeTween = _beaconsCg.DOFade(0,_beaconFadeOutDur).SetUpdate(true);



        // Waits for the remainder of the group scale-up. For example, a 2.0 s scale-up and a 0.5 s
        // line expansion leave 1.5 s; nothing is waited when the lines take as long or longer.
        if (_diamondsAndBlackHoleScaleUpDur - _beaconInnerLineExpandDur > 0)
        {
            time = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - time < _diamondsAndBlackHoleScaleUpDur - _beaconInnerLineExpandDur)
            {
                if (_skipping)
                {
                    SkipAnimation();
                    _skipping = false;
                    yield break;
                }
                yield return null;
            }
        }

        // The burst: the group scales to the explosion scale while the title shrinks to zero over
        // the same duration and ease.
        Tween explosionTween = _diamondsAndBlackHoleParent.DOScale(_diamondsAndBlackHoleExplosionScale, _diamondsAndBlackHoleExplosionDur).SetUpdate(true)
            .SetEase(_diamondsAndBlackHoleExplosionEase);
        
        var _titleExplosionTween = _titleRt.DOScale(0,  _diamondsAndBlackHoleExplosionDur).SetUpdate(true)
            .SetEase(_diamondsAndBlackHoleExplosionEase);

        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _diamondsAndBlackHoleExplosionDur)
        {
            if (_skipping)
            {
                SkipAnimation();
                _skipping = false;
                yield break;
            }
            yield return null;
        }
        
        // The flicker loop never completes on its own, so it is killed here.
        Utility.TryKillTween(backgroundGradientTween);
        Utility.TryKillTween(_titleExplosionTween);
        
        _titleRt.localScale = Vector2.zero;
        _backgroundGradientCg.alpha = 0;
        _diamondsAndBlackHoleParent.gameObject.SetActive(false);
        _menuCg.interactable = true;
        // The panel starts from zero scale so the tween at the end can grow it to full size.
        _menuPanelTransform.localScale = Vector2.zero;
        _beaconsParent.SetActive(false);
        
        // The black fader clears last, over its own duration.
        Tween fadeOutBackgroundBlack = _blackFaderImg.DOFade(0, _blackFaderFinalFadeOutDur).SetUpdate(true);
        
        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _blackFaderFinalFadeOutDur)
        {
            if (_skipping)
            {
                SkipAnimation();
                _skipping = false;
                yield break;
            }
            yield return null;
        }
        
        Tween menuTween = _menuPanelTransform.DOScale(1, _menuPanelScaleDur).SetUpdate(true).SetEase(_menuPanelScaleEase);
        
        // The menu is deactivated, the callback runs and the running state is cleared, leaving the
        // same flags that SkipAnimation leaves.
        _menuObj.SetActive(false);
        
        callback?.Invoke();

        _animating = false;
        _coroutineInProgress = null;
    }
}


/// <summary>
/// Data for each beacon set in the Inspector; innerLineTargetSize is filled in at the start of each
/// run, not by hand.
/// </summary>
[Serializable]
public class VictoryMenuRotatingDiamondBeacon
{
    public RectTransform beaconInnerLink;
    public Color beaconColor;
    public Image[] beaconColoredGraphics;
    [HideInInspector] public Vector2 innerLineTargetSize;
    
    /// <summary>
    /// Gives every coloured image of the beacon the same colour. It is used for the initial colour
    /// during setup and for beaconColor once the beacon's diamond has faded in.
    /// </summary>
    public void SetColor(Color color)
    {
        foreach (var graphic in beaconColoredGraphics)
        {
            graphic.color = color;
        }
    }
}

/// <summary>
/// References for each diamond: diamondRt spins and scales, and diamongCg fades it.
/// </summary>
[Serializable]
public class VictoryMenuRotatingDiamond
{
    public RectTransform diamondRt;
    public Image glowCircle;
    public CanvasGroup diamongCg;
}
