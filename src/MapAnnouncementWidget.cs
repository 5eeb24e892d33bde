/*
 * Shows a card with the map name and objective that fades in, slowly scales toward _targetScale,
 * holds, then fades out. Each Display call drives this with its own coroutine through
 * CoroutineManager.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using DG.Tweening;
using DigitalGlitches;
using Mitevel.Transposition;
using Mitevel.Coroutines;
using Mitevel.Patterns;

public class MapAnnouncementWidget : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private RectTransform _rt;
    [SerializeField] private CanvasGroup _cg;
    [SerializeField] private TextMeshProUGUI _mapNameTm;
    [SerializeField] private TextMeshProUGUI _objectiveTm;
    [SerializeField] private GlitchEffect _objectiveGlitch;

    [Header("Animation")]
    [SerializeField] private float _fadeInTime;
    [SerializeField] private float _fadeOutTime;
    [SerializeField] private float _stayTime;
    [SerializeField] private Vector3 _targetScale;

    public void Display(string mapName, string objective, bool objectiveObfuscated) {
        CoroutineManager.Instance.CallCoroutine(DisplayRoutine(mapName, objective, objectiveObfuscated));
    }

    private IEnumerator DisplayRoutine(string mapName, string objective, bool objectiveObfuscated) {
        _mapNameTm.text = mapName;
        // When the flag is set, a fixed message replaces the objective and the glitch effect turns
        // on; otherwise the glitch is turned off.
        _objectiveTm.text = objectiveObfuscated ? "CANNOT CALCULATE OBJECTIVE" : objective;
        _objectiveGlitch.enabled = objectiveObfuscated;
        _cg.alpha = 0f;

        _cg.DOFade(1f, _fadeInTime);
        // The scale is never reset, so once the card reaches _targetScale, later displays skip
        // this tween.
        if (_targetScale != _rt.localScale) {
            _rt.DOScale(_targetScale, _fadeInTime + _stayTime);
        }

        // These are scaled-time waits, so the card holds while Time.timeScale is 0.
        yield return new WaitForSeconds(_fadeInTime);

        //Stay on screen
        yield return new WaitForSeconds(_stayTime);

        //Fade out
        _cg.DOFade(0f, _fadeOutTime);
    }
}
