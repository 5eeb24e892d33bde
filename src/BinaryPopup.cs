/*
 * A two-button popup on a CanvasGroup. SetParameters wires the labels, callbacks, fade durations
 * and input-lock flag, and it must come before Display, which reads them. Display fades in and can
 * take a hard input lock from GameFlowManager; either button fades out and releases the lock
 * through Hide.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using System;
using Mitevel.Patterns;

public class BinaryPopup : MonoBehaviour
{
    [SerializeField]
    protected CanvasGroup _cg;

    [SerializeField]
    protected Button _buttonA;

    [SerializeField]
    protected Button _buttonB;

    [SerializeField]
    protected TextMeshProUGUI _buttonAText;

    [SerializeField]
    protected TextMeshProUGUI _buttonBText;

    protected float _fadeInDur;
    protected float _fadeOutDur;

    protected bool _doesLockInput;

    /// <summary>
    /// A value of -1 means no lock is held.
    /// </summary>
    protected int _lockId = -1;

    public void SetParameters(PopupOption optionA, PopupOption optionB, float fadeInDur, float fadeOutDur, bool doesLockInput)
    {
        // Null or empty option text keeps the label already on the button.
        if (_buttonAText != null && !string.IsNullOrEmpty(optionA.text))
        {
            _buttonAText.text = optionA.text;
        }

        // Listeners are cleared first so a reused popup does not also fire earlier callbacks.
        _buttonA.onClick.RemoveAllListeners();
        _buttonA.onClick.AddListener(() => ButtonOptionA(optionA.callback));

        if (_buttonBText != null && !string.IsNullOrEmpty(optionB.text))
        {
            _buttonBText.text = optionB.text;
        }

        _buttonB.onClick.RemoveAllListeners();
        _buttonB.onClick.AddListener(() => ButtonOptionB(optionB.callback));

        _fadeInDur = fadeInDur;
        _fadeOutDur = fadeOutDur;

        _doesLockInput = doesLockInput;
    }

    public void Display()
    {
        // Killing running fades and calling Hide first releases any lock from an earlier display,
        // so repeated Display calls hold at most one lock.
        _cg.DOKill();
        Hide();

        if (_doesLockInput)
        {
            _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        }

        _cg.alpha = 0f;
        _cg.blocksRaycasts = false;

        if (_fadeInDur > 0)
        {
            // OnKill also fires on normal completion, so FinalizeDisplay runs whether the fade
            // ends on its own or is cut short by a later DOKill.
            _cg.DOFade(1f, _fadeInDur).OnKill(FinalizeDisplay);
        }
        else
        {
            FinalizeDisplay();
        }
    }

    private void FinalizeDisplay()
    {
        _cg.alpha = 1f;
        _cg.blocksRaycasts = true;
    }

    private void Hide()
    {
        _cg.alpha = 0f;
        _cg.blocksRaycasts = false;

        if (_lockId != -1)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }
    }

    public void ButtonOptionA(System.Action callback)
    {
        // Raycasts go off at once so no second click lands during the fade-out; the callback runs
        // straight away, before the fade and the lock release finish.
        _cg.blocksRaycasts = false;

        if (_fadeOutDur > 0)
        {
            _cg.DOFade(0f, _fadeOutDur).OnKill(Hide);
        }
        else
        {
            Hide();
        }

        Debug.Log("A");

        callback?.Invoke();
    }

    public void ButtonOptionB(System.Action callback)
    {
        _cg.blocksRaycasts = false;

        if (_fadeOutDur > 0)
        {
            _cg.DOFade(0f, _fadeOutDur).OnKill(Hide);
        }
        else
        {
            Hide();
        }

        Debug.Log("B");

        callback?.Invoke();
    }
}

public class PopupOption
{
    public string text;
    public System.Action callback;

    public PopupOption(string text, System.Action callback)
    {
        this.text = text;
        this.callback = callback;
    }

    /// <summary>
    /// Text stays null, so SetParameters keeps the button's existing label.
    /// </summary>
    public PopupOption(System.Action callback)
    {
        this.callback = callback;
    }
}
