/*
 * Shows a short error message typed by a text animator and hides it two seconds after typing
 * finishes. DisplayError starts the typing, the animator's text-shown event calls AutoHide, and
 * AutoHide runs the delayed hide through the coroutine manager.
 */
using System.Collections;
using Febucci.UI;
using TMPro;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;

public class TranspositionErrorWidget : Widget
{
    private const float AUTO_HIDE_DELAY = 2f;

    private TextMeshProUGUI _textMesh;
    private TextAnimatorPlayer _textAnimator;
    private bool _isTyping;
    private IEnumerator _coroutine;

    public override void Initialize(RectTransform graphicTransform)
    {
        this.graphicTransform = graphicTransform;
        _textMesh = graphicTransform.GetComponentInChildren<TextMeshProUGUI>();
        _textAnimator = graphicTransform.GetComponentInChildren<TextAnimatorPlayer>();
        _textAnimator.onTextShowed.AddListener(AutoHide);
    }

    public void DisplayError(string text)
    {
        // A new error is dropped while another is still typing. During the hide delay it is
        // accepted and stops the pending hide, so the new text stays up.
        if (_isTyping) return;
        
        if (_coroutine != null) Singleton<CoroutineManager>.Instance.StopCoroutine(_coroutine);
        _isTyping = true;
        
        _textMesh.text = "";
        ToggleDisplay(true);
        
        _textAnimator.ShowText(text);
    }

    private void AutoHide()
    {
        _isTyping = false;
        _coroutine = Singleton<CoroutineManager>.Instance.CallCoroutine(AutoHideRoutine());
    }

    private IEnumerator AutoHideRoutine()
    {
        yield return new WaitForSeconds(AUTO_HIDE_DELAY);
        
        ToggleDisplay(false);
    }
    
    public override void DestroyWidget()
    {
    }

    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.gameObject.SetActive(isOn);
    }
}
