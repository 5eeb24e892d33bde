/*
 * Switches and blends screen-wide post processing by looking up VolumeProfiles by string id and
 * assigning them to a small set of Volumes. Two main volumes take turns as source and target, so
 * one profile can cross-fade into another while both stay active. `_activePostProcess` records
 * which main volume currently counts as live, and `_activePostProcessAnim` holds the running
 * weight tweens so a later call can kill them. A separate overlay volume layers a temporary effect
 * on top through a coroutine, and a brightness volume is driven directly by weight. `Awake` must
 * fill the dictionary before any id lookup runs.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Mitevel.Localization;

public class PostProcessManager : MonoBehaviour
{
    /// <summary>
    /// These strings are lookup keys and must match the ids entered in `_postProcessProfiles`,
    /// otherwise the dictionary indexer throws KeyNotFoundException.
    /// </summary>
    public const string TRANSPOSITION_START_HUB = "Transposition start hub";
    public const string TRANSPOSITION_START = "Transposition start";
    public const string TRANSPOSITION = "Transposition";
    public const string TRANSPOSITION_UNAWARE = "Transposition patient unaware";
    public const string TRANSPOSITION_UNAWARE_TRANSITION = "Transposition patient unaware transition";
    public const string APPARITION = "Apparition";
    public const string THOUGHT = "Thought";
    public const string HUB = "Hub";
    public const string TAKE_DAMAGE = "Take damage";
    public const string GAIN_AWARENESS = "Gain awareness";
    public const string TRANSPOSITION_DISCONNECTION = "Transposition disconnection";
    public const string AREA_MAP = "Area map";
    public const string MAIN_MENU = "Main menu";
    public const string INSTABILITY = "Instability";
    public const string STABILITY = "Stability";
    public const string HALLUCINATION = "Hallucination";
    // More PP can be added here in order to call them according to the current situations in the game

    [SerializeField] private PostProcessProfileWithId[] _postProcessProfiles;
    [SerializeField] private Dictionary<string, VolumeProfile> _profilesDict;
    /// <summary>
    /// Volumes A and B alternate: the one in `_activePostProcess` is faded out while the other is
    /// faded in.
    /// </summary>
    [SerializeField] private Volume _postProcessVolumeA;
    [SerializeField] private Volume _postProcessVolumeB;
    /// <summary>
    /// Independent of A/B, so an overlay can play over whichever main profile is active.
    /// </summary>
    [SerializeField] private Volume _overlayPostProcess;
    [SerializeField] private Volume _brightnessPostProcess;

    private Volume _activePostProcess;
    private PostProcessAnimation _activePostProcessAnim;

    private Tween _overlayPostProcessTween;
    private Coroutine _overlayPostProcessRoutine;

    #region MonoBehaviour
    /// <summary>
    /// Every entry with a null profile is skipped; a repeated id makes `Dictionary.Add` throw
    /// ArgumentException and stops filling at that entry.
    /// </summary>
    private void Awake()
    {
        // Save all the post processing profiles in a Dictionary using a string id as key, it will be referenced whenever we want to
        // change the post processing profile. This way instead of assigning a profile in the editor, they can be referenced by a string

        _profilesDict = new Dictionary<string, VolumeProfile>();

        foreach (PostProcessProfileWithId postProcess in _postProcessProfiles)
        {
            if (postProcess.postProcessProfile != null)
            {
                _profilesDict.Add(postProcess.id, postProcess.postProcessProfile);
            }
        }
    }

    private void Update()
    {
    }
    #endregion

    #region Manage PostProcessing
    /// <summary>
    /// Initialize a post processing instantly and slowly blend it
    /// </summary>
    public void EnablePostProcess(string id, float duration = 0f)
    {
        // Kills any earlier fade so two tweens never drive the volume weights at once.
        if (_activePostProcessAnim != null)
            _activePostProcessAnim.KillAll();

        if (duration <= 0)
        {
            // No need to dotween, it's an instant change.
            EnablePostProcessInternal(id, 1);
            return;
        }

        PostProcessAnimation ppAnim = new PostProcessAnimation();
        // The profile is applied at weight 0 and then tweened to 1 on Volume A, for example
        // duration 2 reaches full strength after 2 seconds of scaled time.
        EnablePostProcessInternal(id, 0);

        ppAnim.AddTween(DOTween.To(() => _postProcessVolumeA.weight, x => _postProcessVolumeA.weight = x, 1f, duration));

        _activePostProcessAnim = ppAnim;
    }

    /// <summary>
    /// Always resets to Volume A as the only live volume, whichever volume was active before.
    /// </summary>
    private void EnablePostProcessInternal(string id, float weight)
    {
        _postProcessVolumeA.profile = _profilesDict[id];
        _postProcessVolumeA.weight = weight;

        // B is switched off so a leftover cross-fade target stops contributing.
        _postProcessVolumeB.gameObject.SetActive(false);
        _postProcessVolumeA.gameObject.SetActive(true);
        _activePostProcess = _postProcessVolumeA;
    }

    /// <summary>
    /// This fades from one ppost processing profile to the other, pass a empty string ("") to keep the current one
    /// </summary>
    public void FadeFromTo(string idA, string idB, float duration, Ease easeType = Ease.Linear, bool bypassTimescale = false)
    {
        // Source is the currently active volume, defaulting to A when none is active; target is
        // the other one.
        var sourceVolume = (_activePostProcess == _postProcessVolumeB) ? _postProcessVolumeB : _postProcessVolumeA;
        var targetVolume = (_activePostProcess == _postProcessVolumeB) ? _postProcessVolumeA : _postProcessVolumeB;

        // With an empty id the source keeps its current profile and weight, so the fade starts
        // from whatever is showing now.
        if (!string.IsNullOrEmpty(idA))
        {
            sourceVolume.profile = _profilesDict[idA];
            sourceVolume.weight = 1;
        }
        
        sourceVolume.gameObject.SetActive(true);

        // With an empty id the target keeps its profile and its current weight rather than being
        // reset to 0.
        if (!string.IsNullOrEmpty(idB))
        {
            targetVolume.profile = _profilesDict[idB];
            targetVolume.weight = 0;
        }

        targetVolume.gameObject.SetActive(true);

        PostProcessAnimation ppAnim = new PostProcessAnimation();

        // The source fades to 0 and is switched off; `bypassTimescale` true makes both tweens
        // ignore Time.timeScale.
        ppAnim.AddTween(DOTween.To(() => sourceVolume.weight, x => sourceVolume.weight = x, 0f, duration)
            .OnComplete(() => sourceVolume.gameObject.SetActive(false))
            .SetEase(easeType)
            .SetUpdate(bypassTimescale));

        // `_activePostProcess` only moves to the target once the fade finishes, so until then the
        // source still counts as active.
        ppAnim.AddTween(DOTween.To(() => targetVolume.weight, x => targetVolume.weight = x, 1f, duration)
            .OnComplete(() => _activePostProcess = targetVolume)
            .SetEase(easeType)
            .SetUpdate(bypassTimescale));

        _activePostProcessAnim = ppAnim;
    }

    /// <summary>
    /// Slowly disable the current post processing
    /// </summary>
    public void DisablePostProcess(float duration)
    {
        // Nothing happens when no volume is active, for example after an earlier disable.
        if (_activePostProcess != null)
        {
            Volume otherVolume = (_activePostProcess == _postProcessVolumeA) ? _postProcessVolumeB : _postProcessVolumeA;
            // A zero or negative duration switches both volumes off immediately and clears the
            // tracked animation.
            if (duration <= 0)
            {
                otherVolume.gameObject.SetActive(false);
                DisablePostProcessInternal();
                return;
            }


            if (_activePostProcessAnim != null)
                _activePostProcessAnim.KillAll();

            PostProcessAnimation ppAnim = new PostProcessAnimation();

            // The other volume is only active mid cross-fade, so it is faded down too so that it
            // does not stay on screen.
            if (otherVolume.gameObject.activeSelf)
                ppAnim.AddTween(DOTween.To(() => otherVolume.weight, x => otherVolume.weight = x, 0f, duration).SetUpdate(true));

            // Both disable tweens run on unscaled time, so they still complete while the game is
            // paused with timeScale 0.
            Tween fadeTween = DOTween.To(() => _activePostProcess.weight, x => _activePostProcess.weight = x, 0f, duration)
            .OnComplete(() => {
                otherVolume.gameObject.SetActive(false);
                DisablePostProcessInternal();
            }).SetUpdate(true);
            fadeTween.timeScale = 1f;
            ppAnim.AddTween(fadeTween);

            _activePostProcessAnim = ppAnim;
        }
    }

    /// <summary>
    /// Clearing both fields lets `DisablePostProcess` and `EnablePostProcess` treat the manager as
    /// having no active effect.
    /// </summary>
    private void DisablePostProcessInternal()
    {
        if (_activePostProcess != null)
        {
            _activePostProcess.gameObject.SetActive(false);
            _activePostProcess = null;
        }
        if (_activePostProcessAnim != null)
        {
            _activePostProcessAnim.KillAll();
            _activePostProcessAnim = null;
        }
    }

    /// <summary>
    /// Cancels any overlay already running before starting the fade-in, hold and fade-out sequence.
    /// </summary>
    public void OverlayPostProcess(string id, float intensity, float fadeInDuration, float fadeOutDuration, float duration = 0f)
    {
        KillCurrentOverlayPostProcess();
        _overlayPostProcessRoutine = StartCoroutine(OverlayPostProcessRoutine(id, intensity, fadeInDuration, fadeOutDuration, duration));
    }


    /// <summary>
    /// The value is used directly as the volume weight, so 1 means the brightness profile at full
    /// strength.
    /// </summary>
    public void SetBrightnessValue(float percentage)
    {
        _brightnessPostProcess.weight = percentage;
    }


    /// <summary>
    /// Fades the overlay weight up to `intensity`, holds it for `duration` seconds, then fades it
    /// back to 0 and switches the overlay off.
    /// </summary>
    private IEnumerator OverlayPostProcessRoutine(string id, float intensity, float fadeInDuration, float fadeOutDuration, float duration)
    {
        _overlayPostProcess.profile = _profilesDict[id];
        _overlayPostProcess.weight = 0f;
        _overlayPostProcess.gameObject.SetActive(true);

        bool isStepComplete = false;

        _overlayPostProcessTween = DOTween.To(() => _overlayPostProcess.weight, x => _overlayPostProcess.weight = x, intensity, fadeInDuration)
            .OnComplete(() => isStepComplete = true);
        // The coroutine resumes only after the fade-in tween completes; stopping the coroutine
        // through `KillCurrentOverlayPostProcess` ends this wait as well.
        yield return new WaitUntil(() => isStepComplete == true);

        yield return new WaitForSeconds(duration);

        isStepComplete = false;

        // The fade-out is stored but not awaited, so the coroutine ends while the weight is still
        // falling.
        _overlayPostProcessTween = DOTween.To(() => _overlayPostProcess.weight, x => _overlayPostProcess.weight = x, 0f, fadeOutDuration)
            .OnComplete(() => _overlayPostProcess.gameObject.SetActive(false));

    }

    /// <summary>
    /// With `disable` true the overlay is also cut to weight 0 and hidden at once; otherwise it
    /// freezes at its current weight.
    /// </summary>
    public void KillCurrentOverlayPostProcess(bool disable = false)
    {
        if (_overlayPostProcessTween.IsActive())
            _overlayPostProcessTween?.Kill();

        if (_overlayPostProcessRoutine != null)
            StopCoroutine(_overlayPostProcessRoutine);

        if (disable)
        {
            _overlayPostProcess.weight = 0;
            _overlayPostProcess.gameObject.SetActive(false);
        }
    }
    #endregion
}

/// <summary>
/// Inspector pairing of a string id with a profile, read only once in `Awake`.
/// </summary>
[Serializable]
public class PostProcessProfileWithId
{
    public string id;
    public VolumeProfile postProcessProfile;

    public PostProcessProfileWithId(string id, VolumeProfile postProcessProfile)
    {
        this.id = id;
        this.postProcessProfile = postProcessProfile;
    }

    public PostProcessProfileWithId()
    {
        id = "";
        postProcessProfile = null;
    }
}

/// <summary>
/// Groups the tweens of one fade so a later fade can stop all of them with a single `KillAll` call.
/// </summary>
public class PostProcessAnimation
{
    public List<Tween> ppTweens;

    public void AddTween(Tween t)
    {
        if (ppTweens == null)
            ppTweens = new List<Tween>();

        ppTweens.Add(t);
    }

    /// <summary>
    /// Only tweens that are still active are killed, and the list is cleared so the same object
    /// could be reused for new tweens.
    /// </summary>
    public void KillAll()
    {
        if (ppTweens == null)
            return;

        foreach (Tween tween in ppTweens)
        {
            if (tween.IsActive())
                tween.Kill();
        }
        ppTweens.Clear();
    }
}
