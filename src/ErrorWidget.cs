/*
 * Shows a localized error message in a widget with a typing animation and a sound, then hides the
 * widget a fixed delay after the text has finished showing. Start hooks the animator's text-shown
 * event to AutoHide, which clears the typing flag and starts the hide routine through the shared
 * coroutine manager.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;

/// <summary>
/// Simple widget that displays an error message.
/// </summary>
public class ErrorWidget : MonoBehaviour
{
    [SerializeField]
    private GameObject _widgetGo;
    private const float AUTO_HIDE_DELAY = 2f; // Seconds
    private TextMeshProUGUI _tm;
    private Febucci.UI.TextAnimatorPlayer _textAnimator;
    private AudioManager _audioManager;
    private bool _isTyping;
    /// <summary>
    /// Handle of the pending hide routine, kept so that a new error can stop it before it hides the
    /// fresh message.
    /// </summary>
    private IEnumerator _coroutine;

    #region Unity Methods
    // Start is called before the first frame update
    void Start()
    {
        _tm = _widgetGo.GetComponentInChildren<TextMeshProUGUI>(true);
        _textAnimator = _widgetGo.GetComponentInChildren<Febucci.UI.TextAnimatorPlayer>(true);
        _audioManager = FindObjectOfType<AudioManager>(true);
        _textAnimator.onTextShowed.AddListener(AutoHide);
    }
    #endregion

    /// <summary>
    /// Initializes the error widget.
    /// <br></br><paramref name="textKey"/>: the loc string key to display in the widget.
    /// </summary>
    public void DisplayError(string textKey)
    {
        // A request that arrives while text is still being typed is dropped, not queued.
        if(_isTyping)
            return;

        if(_coroutine != null)
        {
            CoroutineManager.Instance.StopCoroutine(_coroutine);
        }

        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Invalid click", 0f, 1f);
        _isTyping = true;

        string displayedText = LocUtility.Instance.GetLocStringText(textKey);
        _tm.text = "";
        _widgetGo.SetActive(true);
        _textAnimator.ShowText(displayedText);
    }
    private void AutoHide()
    {
        _isTyping = false;
        _coroutine = CoroutineManager.Instance.CallCoroutine(AutoHideRoutine());
    }
    private IEnumerator AutoHideRoutine()
    {
        // The widget stays visible for AUTO_HIDE_DELAY seconds after the text is fully shown.
        yield return new WaitForSeconds(AUTO_HIDE_DELAY);
        _widgetGo.SetActive(false);
    }
}
