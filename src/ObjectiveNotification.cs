/*
 * Shows a toast for each new objective: it scales and fades in, holds, then scales and fades out.
 * Objectives that arrive during a toast are queued and shown one after another as each toast ends.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using TMPro;
using Mitevel.Coroutines;
using Mitevel.Patterns;

public class ObjectiveNotification : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private CanvasGroup _cg;
    [SerializeField] private RectTransform _rt;
    [SerializeField] private TextMeshProUGUI _tm;
    
    [Header("Animation")]
    [SerializeField] private float _fadeInDur;
    [SerializeField] private float _stayDur;
    [SerializeField] private float _fadeOutDur;
    [SerializeField] private Ease _easeInType;
    [SerializeField] private Ease _easeOutType;

    /// <summary>
    /// Created on the first overlap, so it can be null; NotificationCallback checks for that.
    /// </summary>
    private Queue<Objective> _queuedNotifs;
    private bool _isShowing;

    public void NewObjective(Objective objective) {
        // A toast counts as showing until its fade-out has finished, so during the fade-out tail new
        // ones still queue.
        if (_isShowing) {
            if (_queuedNotifs == null) {
                _queuedNotifs = new Queue<Objective>();
            }

            _queuedNotifs.Enqueue(objective);
            return;
        }

        _tm.text = LocUtility.Instance.GetLocStringText(objective.data.description);

        // Alpha and scale are reset so the toast grows from nothing each time.
        _cg.alpha = 0f;
        _rt.localScale = Vector3.zero;

        _isShowing = true;
        // The animation runs on the CoroutineManager rather than as this object's own coroutine.
        CoroutineManager.Instance.CallCoroutine(NewObjectiveAnimation());
    }

    private IEnumerator NewObjectiveAnimation() {
        _cg.DOFade(1f, _fadeInDur).SetEase(_easeInType);
        _rt.DOScale(1f, _fadeInDur).SetEase(_easeInType);

        // The wait covers the fade-in plus the hold: with 0.3 and 2 seconds, the fade-out starts
        // 2.3 seconds in.
        yield return new WaitForSeconds(_fadeInDur + _stayDur);

        _cg.DOFade(0f, _fadeOutDur).SetEase(_easeOutType);
        _rt.DOScale(0f, _fadeOutDur).SetEase(_easeOutType);

        yield return new WaitForSeconds(_fadeOutDur);

        // The toast is no longer showing here, so the dequeued objective shows right away instead of
        // re-queueing.
        _isShowing = false;
        NotificationCallback();
    }

    private void NotificationCallback() {
        if (_queuedNotifs != null && _queuedNotifs.Count > 0) {
            NewObjective(_queuedNotifs.Dequeue());
        }
    }
}
