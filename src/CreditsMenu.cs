/*
 * Fades in the credits and scrolls them upward at creditSpeed units per second until the content
 * height is passed, then fades out and resets. Display starts the coroutine, and IsDisplayed stays
 * true until Hide's fade-out completes. Hide then stops the coroutine if asked, deactivates the
 * view, resets the scroll and invokes the callback.
 */
using System;
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CreditsMenu : MonoBehaviour
{
    [SerializeField] private GameObject scrollViewObject;
    [SerializeField] private RectTransform scrollViewContent;
    [SerializeField] private CanvasGroup _canvasGroup;
    
    public float creditSpeed = 100f;
    public float fadeInTime = 1.5f;
    public float fadeOutTime = 1.5f;
    
    private Coroutine _displayCoroutine;
    private Action _callback;

    public bool IsDisplayed => _displayCoroutine != null;
    

    public void Display(Action callback = null)
    {
        _callback = callback;
        scrollViewObject.SetActive(true);
        _displayCoroutine = StartCoroutine(COR_RollCredits());
    }
    
    public void Hide(bool stopCoroutine = true)
    {
        _canvasGroup.DOFade(0, fadeOutTime).onComplete += () =>
        {
            if(stopCoroutine)
                StopCoroutine(_displayCoroutine);
            scrollViewObject.SetActive(false);
            scrollViewContent.anchoredPosition = new Vector2(0, 0);
            _displayCoroutine = null;
            _callback?.Invoke();
        };
    }

    private IEnumerator COR_RollCredits()
    {
        scrollViewContent.anchoredPosition = new Vector2(0, 0);

        _canvasGroup.DOFade(1, fadeInTime);

        float creditSize = scrollViewContent.sizeDelta.y;
        // For example, content 2000 high at speed 100 takes about 20 seconds to scroll.
        while (scrollViewContent.anchoredPosition.y < creditSize)
        {
            scrollViewContent.anchoredPosition += new Vector2(0, creditSpeed * Time.deltaTime);
            yield return new WaitForEndOfFrame();
        }
        
        // Passes false because the coroutine is already ending and does not need to be stopped.
        Hide(false);
    }
}
