/*
 * Plays the animated reveal and exit of one end-of-objective panel: a fading background, a scaling
 * header and line, diamonds, a character image sliding in, dialogue typed out by a
 * TextAnimatorPlayer, then the buttons. AnimateIn and AnimateOut each take a hard input lock for
 * this panel, replacing any it already holds, and run their routines through CoroutineManager; the
 * routines release the lock when they finish. Both routines fade the post-processing to the start
 * profile and back to a base profile chosen by the patient's attention level. Initialize must
 * supply the post-process and audio managers before either animation runs.
 */
using DG.Tweening;
using Febucci.UI;
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Debugging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = System.Action;

/// <summary>
/// Object in charge of displaying an ending panel, either after completing an objective or failing to do so.
/// </summary>
public class ObjectiveClosurePanel : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private CanvasGroup _cg;
    [SerializeField] private Image _backgroundFaderImg;
    [SerializeField] private CanvasGroup _backgroundDiamondsCg;
    [SerializeField] private Image _headerLineImg;
    [SerializeField] private CanvasGroup _headerPanelCg;
    [SerializeField] private TextMeshProUGUI _titleTm;
    [SerializeField] private CanvasGroup _buttonPanelCg;
    [SerializeField] private TextMeshProUGUI _pumDialogueTm;
    [SerializeField] private TextAnimatorPlayer _pumDialogueAnimator;
    [SerializeField] private CanvasGroup _pumDialogueCg;
    [SerializeField] private Image _pumImg;
    [SerializeField] private CanvasGroup _pumImgCg;
    [SerializeField] private Button _continueButton;
    [SerializeField] private GameObject _continueWarning;

    [Header("Animate in")]
    [SerializeField] string _sfxId;
    [SerializeField] float _backgroundAlphaTarget;
    [SerializeField] float _backgroundFadeDuration;

    [SerializeField] float _headerScaleUpDuration;
    [SerializeField] Ease _headerScaleUpEase;

    [SerializeField] float _headerHorizontalLineExpandDuration;
    [SerializeField] Ease _headerHorizontalLineExpandEase;

    [SerializeField] float _backgroundDiamondScaleUpDuration;
    [SerializeField] Ease _backgroundDiamondScaleUpEase;

    [SerializeField] Vector2 _pumInitialOffset;
    [SerializeField] float _pumPhaseInDuration;
    [SerializeField] Ease _pumPhaseInEase;

    [SerializeField] float _pumDialogueFadeDuration;
    [SerializeField] Ease _pumDialogueFadeEase;

    [SerializeField] float _buttonsFadeInDuration;
    [SerializeField] float _postProcessFadeOutDuration;

    [Header("Animate out")]
    [SerializeField] float _animateOutProcessFadeInDuration;
    [SerializeField] float _animateOutProcessFadeOutDuration;
    [SerializeField] float _fadeOutDuration;
    [SerializeField] Ease _fadeOutEase;

    private PostProcessManager _postProcessManager;
    private AudioManager _audioManager;

    /// <summary>
    /// Id of the lock held by this panel, -1 when none; kept separate from the menu's own lock.
    /// </summary>
    private int _inputLockLevel = -1;

    public void Initialize(PostProcessManager postProcessManager, AudioManager audioManager)
    {
        _postProcessManager = postProcessManager;
        _audioManager = audioManager;
    }

    public void AnimateIn(string titleText, string dialogueText, bool hideButtons, bool disableContinueButton, float stayDuration, Action callback)
    {
        // Releasing first means back-to-back calls never stack more than one lock from this panel.
        TryReleaseLockLevel();
        _inputLockLevel = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        CoroutineManager.Instance.CallCoroutine(AnimateInRoutine(titleText, dialogueText, hideButtons, disableContinueButton, stayDuration, callback));
    }

    public void AnimateOut(Action callback)
    {
        TryReleaseLockLevel();
        _inputLockLevel = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        CoroutineManager.Instance.CallCoroutine(AnimateOutRoutine(callback));
    }

    IEnumerator AnimateInRoutine(string titleText, string dialogueText, bool hideButtons, bool disableContinueButton, float stayDuration, Action callback)
    {
        // Initialize panel settings
        Color invisibleColor = new(1, 1, 1, 0);

        // Every animated element is reset to its hidden start state so each showing looks the
        // same, whatever a previous run left behind.
        _backgroundFaderImg.color = Color.clear;
        _backgroundDiamondsCg.transform.localScale = Vector3.zero;
        _backgroundDiamondsCg.alpha = 0;
        _headerLineImg.color = invisibleColor;
        _headerLineImg.transform.localScale = new Vector3(0, 1, 1);
        _headerPanelCg.alpha = 0;
        _headerPanelCg.transform.localScale = Vector3.zero;
        _buttonPanelCg.alpha = 0;
        _buttonPanelCg.blocksRaycasts = false;
        // The continue warning is optional and shown only while the continue button is usable.
        _continueButton.interactable = !disableContinueButton;
        if (_continueWarning != null) _continueWarning.SetActive(!disableContinueButton);
        _pumDialogueCg.alpha = 0;
        _pumImgCg.alpha = 0;
        // The image's current anchored position is the slide-in target; the image is pushed back
        // by the offset and tweened home later.
        var pumTargetPos = _pumImg.rectTransform.anchoredPosition;
        _pumImg.rectTransform.anchoredPosition -= _pumInitialOffset;
        _titleTm.text = titleText;
        _pumDialogueTm.text = "";

        // The group is visible but not interactable until the buttons have faded in.
        _cg.alpha = 1f;
        _cg.interactable = false;

        if (!string.IsNullOrEmpty(_sfxId))
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, _sfxId);

        // Scale up panel
        _postProcessManager.FadeFromTo("", "Transposition start", _headerScaleUpDuration);
        // The post-process and background fades start along with the header, but only the header
        // duration is waited on.
        _backgroundFaderImg.DOFade(_backgroundAlphaTarget, _backgroundFadeDuration);
        _headerPanelCg.transform.DOScale(1, _headerScaleUpDuration).SetEase(_headerScaleUpEase);
        _headerPanelCg.DOFade(1, _headerScaleUpDuration).SetEase(_headerScaleUpEase);
        yield return new WaitForSeconds(_headerScaleUpDuration);

        // Minimize post-processing
        _postProcessManager
            .FadeFromTo("", Singleton<TranspositionPatientState>.Instance.AttentionLevel == 0 ?
            "Transposition patient unaware" : "Transposition", _postProcessFadeOutDuration);

        _headerLineImg.DOFade(1, _headerHorizontalLineExpandDuration).SetEase(_headerHorizontalLineExpandEase);
        _headerLineImg.transform.DOScaleX(1, _headerHorizontalLineExpandDuration).SetEase(_headerHorizontalLineExpandEase);
        yield return new WaitForSeconds(_headerHorizontalLineExpandDuration * 0.5f);

        _backgroundDiamondsCg.DOFade(1, _backgroundDiamondScaleUpDuration).SetEase(_backgroundDiamondScaleUpEase);
        _backgroundDiamondsCg.transform.DOScale(1, _backgroundDiamondScaleUpDuration).SetEase(_backgroundDiamondScaleUpEase);
        yield return new WaitForSeconds((_headerHorizontalLineExpandDuration * 0.5f) + (_backgroundDiamondScaleUpDuration * 0.5f));

        // Phase in Pum
        _pumImg.rectTransform.DOAnchorPos(pumTargetPos, _pumPhaseInDuration).SetEase(_pumPhaseInEase);
        _pumImgCg.DOFade(1, _pumPhaseInDuration).SetEase(_pumPhaseInEase);
        yield return new WaitForSeconds(_pumPhaseInDuration * 0.5f);

        _pumDialogueCg.DOFade(1, _pumDialogueFadeDuration).SetEase(_pumDialogueFadeEase);
        yield return new WaitForSeconds(_pumDialogueFadeDuration * 0.8f);

        // The dialogue text was emptied during the reset and is only handed to the animator once
        // its group is mostly faded in.
        _pumDialogueAnimator.ShowText(dialogueText);
        yield return new WaitForSeconds(_pumDialogueFadeDuration * 0.2f);

        if (!hideButtons)
        {
            _buttonPanelCg.DOFade(1, _buttonsFadeInDuration);
            yield return new WaitForSeconds(_buttonsFadeInDuration);

            // Raycasts and interaction are enabled only after the fade completes, so the buttons
            // cannot be pressed while still invisible.
            _buttonPanelCg.blocksRaycasts = true;
            _cg.interactable = true;
        }

        // The non-short-circuit & gives the same result as && here. Only a panel with hidden
        // buttons and a positive stay duration dismisses itself: it waits, then starts
        // AnimateOutRoutine directly without taking a new lock, and the callback runs at the end
        // of that exit. Otherwise the callback runs now.
        if (stayDuration > 0 & hideButtons)
        {
            yield return new WaitForSeconds(stayDuration);
            CoroutineManager.Instance.CallCoroutine(AnimateOutRoutine(callback));
        }
        else
        {
            callback?.Invoke();
        }

        // When the self-dismiss branch was taken, this runs right after the exit routine starts,
        // not after it ends.
        TryReleaseLockLevel();
    }

    IEnumerator AnimateOutRoutine(Action callback)
    {
        // The group fade has its own duration, but the callback timing depends only on the two
        // post-process durations: with 0.3 and 0.5 seconds it fires 0.8 seconds after the routine
        // starts, however long the fade takes.
        _postProcessManager
            .FadeFromTo("", "Transposition start", _animateOutProcessFadeInDuration);
        _cg.DOFade(0, _fadeOutDuration).SetEase(_fadeOutEase);
        yield return new WaitForSeconds(_animateOutProcessFadeInDuration);

        _postProcessManager
            .FadeFromTo("", Singleton<TranspositionPatientState>.Instance.AttentionLevel == 0 ?
            "Transposition patient unaware" : "Transposition", _animateOutProcessFadeOutDuration);
        yield return new WaitForSeconds(_animateOutProcessFadeOutDuration);

        callback?.Invoke();
        TryReleaseLockLevel();
    }

    /// <summary>
    /// The -1 sentinel makes repeated calls harmless.
    /// </summary>
    private void TryReleaseLockLevel()
    {
        if (_inputLockLevel >= 0)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_inputLockLevel);
            _inputLockLevel = -1;
        }
    }
}
