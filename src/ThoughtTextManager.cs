/*
 * Plays a thought scene: the screen fades to a colour, the thought background and post-process
 * effect come in, each text element is typed out with its animations, then the screen fades out
 * and a callback runs. DisplayThought cancels any running thought, can take a hard input lock, and
 * starts DisplayThoughtRoutine through the coroutine manager. The routine and every tween it
 * creates are tracked in fields so CancelCurrentThought and SkipThought can stop them. The lock id
 * and callback are shared by display, skip and the routine, and each path resets them to -1 and
 * null as it releases the lock and invokes the callback. A skip button runs its own fade chain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using FMODUnity;
using Febucci.UI;
using Febucci.UI.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using Mitevel.Coroutines;
using Mitevel.Extensions;
using Mitevel.Patterns;
using Mitevel.Serialization;
using Mitevel.Tracker.Bases;
using Mitevel.Transposition;
using Mitevel.UI;
using Mitevel.Utility;
using Random = UnityEngine.Random;
using Action = System.Action;

public class ThoughtTextManager : MonoBehaviour
{
    private GameDataDatabase _gameDataDb;
    private PostProcessManager _postProcessManager;

    [SerializeField] private GameObject _thoughtGo;
    [SerializeField] private TextMeshProUGUI _textMesh;
    [SerializeField] private TextAnimatorPlayer _textAnimator;
    [SerializeField] private Image _thoughtBackground;
    [SerializeField] private Image _blackFader;
    
    [SerializeField] private float _skipButtonFadeInDur = 1;
    [SerializeField] private float _skipButtonStayDur = 2;
    [SerializeField] private float _skipButtonFadeOutDur = .5f;
    [SerializeField] private CanvasGroup _skipButtonCg;

    private Tween _skipButtonTween;
    
    private RectTransform _textRt;

    private IEnumerator _currentThoughtRoutine;
    private List<Tween> _currentThoughtTweens;
    /// <summary>
    /// Kept so SkipThought can invoke it; the routine uses its own parameter.
    /// </summary>
    private Action _currentThoughtCallback;

    /// <summary>
    /// True from the start of a routine until it finishes, is skipped or is cancelled.
    /// </summary>
    public bool IsThoughtUp => _currentThoughtRoutine != null;
    /// <summary>
    /// -1 means no input lock is held; otherwise this is the id returned by SetLockLevel.
    /// </summary>
    private int _lockId = -1;

    private void Awake()
    {
        _gameDataDb = FindObjectOfType<GameDataDatabase>();
        _postProcessManager = FindObjectOfType<PostProcessManager>();
        
        _currentThoughtTweens = new List<Tween>();

        SceneManager.sceneLoaded += OnSceneChange;
        
        _skipButtonCg.alpha = 0;
        _skipButtonCg.blocksRaycasts = false;
    }

    /// <summary>
    /// Any scene load hides the thought object and resets the skip button.
    /// </summary>
    private void OnSceneChange(Scene scene, LoadSceneMode mode)
    {
        KillSkipButton();
        _thoughtGo.SetActive(false);
    }

    private void CancelCurrentThought()
    {
        KillSkipButton();

        if (_currentThoughtRoutine != null)
        {
            CoroutineManager.Instance.StopCoroutine(_currentThoughtRoutine);
            _currentThoughtRoutine = null;
        }

        if (_currentThoughtTweens != null)
        {
            foreach (var tween in _currentThoughtTweens)
            {
                // Finished or killed tweens are passed over, and the list is emptied so the next
                // thought starts with none.
                if (tween.IsActive())
                    tween.Kill();
            }
            _currentThoughtTweens.Clear();
        }
    }

    public void ShowSkipButton()
    {
        // A non-zero alpha means the button is already fading in, shown or fading out, so another
        // call does nothing.
        if (_skipButtonCg.alpha > 0)
            return;
        _skipButtonTween = 
            _skipButtonCg.DOFade(1, _skipButtonFadeInDur).OnComplete(ShowSkipButtonCallback);
    }

    private void ShowSkipButtonCallback()
    {
        _skipButtonCg.blocksRaycasts = true;
        // Raycasts turn on only once the button is fully faded in; with the defaults it becomes
        // clickable after 1 second and stays clickable through the 2-second hold and the
        // 0.5-second fade out.
        _skipButtonTween = _skipButtonCg.DOFade(0, _skipButtonFadeOutDur).SetDelay(_skipButtonStayDur).OnComplete(SkipButtonStayCallback);
    }

    private void SkipButtonStayCallback()
    {
        _skipButtonCg.blocksRaycasts = false;
    }

    private void KillSkipButton()
    {
        Utility.TryKillTween(_skipButtonTween);
        _skipButtonCg.alpha = 0;
        _skipButtonCg.blocksRaycasts = false;
    }

    public void SkipThought()
    {
        if (_currentThoughtRoutine == null)
            return;
        
        // Stopping the routine first keeps it from invoking the callback or releasing the lock
        // itself afterwards.
        CancelCurrentThought();
        _thoughtGo.SetActive(false);
        _currentThoughtCallback?.Invoke();
        _currentThoughtCallback = null;

        // Post-processing goes off at once, since the routine's timed fade will no longer run.
        _postProcessManager.DisablePostProcess(0);
        
        if (_lockId >= 0)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }
    }
    
    public void DisplayThought(string id, bool lockInput, Action callback)
    {
        var scene = _gameDataDb.GetThoughtSceneInstance(id);
        DisplayThought(scene.textElements, scene.fadeInTime, scene.fadeOutTime, scene.inColor.GetColor(), scene.outColor.GetColor(), scene.callbackBeforeFadeOut, lockInput, callback);
    }

    public void DisplayThought(List<ThoughtTextElement> textElements, float fadeInTime, float fadeOutTime, Color inColor, Color outColor, bool callbackBeforeFadeOut, bool lockInput, Action callback)
    {
        // The callback is stored before the cancel so SkipThought can reach it; the previous
        // thought's callback is dropped without being invoked.
        _currentThoughtCallback = callback;
        CancelCurrentThought();
        // A lock left by an interrupted thought is released here before a new one may be taken.
        if (_lockId >= 0)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }

        if (_textRt == null)
            _textRt = _textMesh.GetComponent<RectTransform>();

        if (textElements == null || textElements.Count == 0)
        {
            WLog.LogError("Error: calling DisplayThought() with no text elements");
            return;
        }

        _lockId = -1;
        if (lockInput)
            _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        
        _textMesh.text = "";
        _thoughtBackground.enabled = false;
        // The fader takes the in-colour's RGB at zero alpha, so the alpha-only fade in the routine
        // ends exactly on that colour.
        _blackFader.color = new Color(inColor.r, inColor.g, inColor.b, 0);
        _thoughtGo.SetActive(true);

        // The lock id is passed by value, so the routine releases the lock it was started with.
        _currentThoughtRoutine = CoroutineManager.Instance.CallCoroutine(DisplayThoughtRoutine(textElements, fadeInTime, inColor, fadeOutTime, outColor, callbackBeforeFadeOut, callback, _lockId));
    }

    private IEnumerator DisplayThoughtRoutine(List<ThoughtTextElement> textElements, float fadeInTime, Color inColor, float fadeOutTime, Color outColor, bool callbackBeforeFadeOut, Action callback, int lockId)
    {
        Tween currentTween = null;
        if (fadeInTime > 0)
        {
            // The fade-in is split in halves: with fadeInTime 3, 1.5 seconds to the colour, then
            // 1.5 seconds back while the background and effect are shown.
            currentTween = _blackFader.DOFade(1, fadeInTime * 0.5f);
            _currentThoughtTweens.Add(currentTween);
            // The wait also ends if the tween is killed, not only when it completes.
            yield return new WaitUntil(() => !currentTween.IsActive() || currentTween.IsComplete());
        }
        else
            _blackFader.color = inColor;
        
        _thoughtBackground.enabled = true;

        if (fadeInTime > 0)
        {
            currentTween = _blackFader.DOFade(0, fadeInTime * 0.5f);
            _postProcessManager.FadeFromTo("", "Thought", fadeInTime * 0.5f);
            _currentThoughtTweens.Add(currentTween);
            yield return new WaitUntil(() => !currentTween.IsActive() || currentTween.IsComplete());
        }
        else
        {
            _blackFader.color = Color.clear;
            _postProcessManager.EnablePostProcess("Thought", 0);
        }

        foreach (var textElement in textElements)
        {
            // Delays are set before ShowText so each element types at its own speed.
            _textAnimator.waitForNormalChars = textElement.typeDelayShort;
            _textAnimator.waitMiddle = textElement.typeDelayMedium;
            _textAnimator.waitLong = textElement.typeDelayLong;

            _textAnimator.ShowText(Singleton<LocUtility>.Instance.GetLocStringText(textElement.text));
            // Resetting the position keeps slides from the previous element from carrying over.
            _textRt.anchoredPosition = Vector2.zero;

            if (textElement.inAnimations != null && textElement.inAnimations.Count > 0)
            {
                // All in-animations play together and the wait covers the longest one.
                float animDuration = PlayElementAnimations(textElement.inAnimations);
                yield return new WaitForSeconds(animDuration);
            }
            else
                _textMesh.DOFade(1, 0);
                
            yield return new WaitForSeconds(textElement.duration);
            
            if (textElement.outAnimations != null && textElement.outAnimations.Count > 0)
            {
                float animDuration = PlayElementAnimations(textElement.outAnimations);
                yield return new WaitForSeconds(animDuration);
            }
        }

        if (fadeOutTime > 0)
        {
            // The out-colour starts transparent and reaches full alpha over half of fadeOutTime
            // while post-processing turns off.
            _blackFader.color = new Color(outColor.r, outColor.g, outColor.b, 0);
            currentTween = _blackFader.DOFade(1, fadeOutTime * 0.5f);
            _postProcessManager.DisablePostProcess(fadeOutTime * 0.5f);
            _currentThoughtTweens.Add(currentTween);
            WLog.Log(currentTween);
            yield return new WaitUntil(() => !currentTween.IsActive() || currentTween.IsComplete());
        }
        else
        {
            _blackFader.color = outColor;
            _postProcessManager.DisablePostProcess(0);
        }
        
        // The callback runs while the screen is covered. Clearing the stored callback and _lockId
        // first keeps a DisplayThought started inside it from releasing this lock again, and if a
        // new thought did start, the changed routine field ends this one here.
        if (callbackBeforeFadeOut)
        {
            var routine = _currentThoughtRoutine;
            _currentThoughtCallback = null;
            _lockId = -1;
            if (lockId >= 0)
                Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockId);
            callback?.Invoke();
            if (_currentThoughtRoutine != routine)
                yield break;
        }
        
        _thoughtBackground.enabled = false;
        
        if (fadeOutTime > 0)
        {
            // The second half of the fade out reveals the scene again.
            currentTween = _blackFader.DOFade(0, fadeOutTime * 0.5f);
            _currentThoughtTweens.Add(currentTween);
            yield return new WaitUntil(() => !currentTween.IsActive() || currentTween.IsComplete());
        }
        else
            _blackFader.color = Color.clear;
        
        WLog.Log("Post thought tween thing");

        _thoughtGo.SetActive(false);
        // Clears the tweens this routine created; the routine field is nulled separately before
        // the callback runs.
        CancelCurrentThought();
        _currentThoughtCallback = null;
        _currentThoughtRoutine = null;

        // Otherwise the lock is released and the callback invoked only after everything is hidden.
        if (!callbackBeforeFadeOut)
        {
            _lockId = -1;
            if (lockId >= 0)
                Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockId);
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Starts every animation at once and returns the longest duration: for a 0.5-second fade and a
    /// 1.2-second slide, the caller waits 1.2 seconds.
    /// </summary>
    private float PlayElementAnimations(List<ThoughtTextAnimation> anims)
    {
        float maxDuration = 0;
        foreach (var anim in anims)
        {
            Tween tween = null;
            switch (anim.animType)
            {
                case ThoughtTextAnimation.AnimType.fade:
                    tween = _textMesh.DOFade(anim.fadeAlphaTarget, anim.duration);
                    break;
                case ThoughtTextAnimation.AnimType.hSlide:
                    // Horizontal slides keep the current y, and vertical ones keep the current x.
                    tween = _textRt.DOAnchorPos(new Vector2(anim.slideTargetPos, _textRt.anchoredPosition.y), anim.duration).
                        SetEase(anim.slideEasing ? Ease.InQuad : Ease.Linear);
                    break;
                case ThoughtTextAnimation.AnimType.vSlide:
                    tween = _textRt.DOAnchorPos(new Vector2(_textRt.anchoredPosition.x, anim.slideTargetPos), anim.duration).
                        SetEase(anim.slideEasing ? Ease.InQuad : Ease.Linear);
                    break;
            }
            
            _currentThoughtTweens.Add(tween);
            if (anim.duration > maxDuration)
                maxDuration = anim.duration;
        }

        return maxDuration;
    }
}
