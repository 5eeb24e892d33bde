/*
 * Turns UI pointer callbacks into UnityEvents set in the inspector. While the pointer is over the
 * object, it also polls the cursor each frame to raise a move event. Entering starts the tracking
 * coroutine unless tracking is NONE, and exiting stops it. ONLY_ONCE ends tracking after the first
 * reported move.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Collections;
using Mitevel.InputManaging;

public class PointerEventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public TrackingMode              PointerMoveTracking          = TrackingMode.EVERY_FRAME;
    /// <summary>
    /// Minimum cursor travel between two consecutive frames before a move is reported; with 1, a
    /// 0.8 shift is ignored.
    /// </summary>
    public float                     PointerMoveTrackingPrecision = 1f;
    public UnityEvent                OnPointerEnter;
    public UnityEvent                OnPointerExit;
    public UnityEvent                OnPointerMove;
    public UnityEvent                OnPointerClick;
    private Vector2                  _lastCursorPosition          = Vector2.zero;

    public enum TrackingMode
    {
        NONE,
        EVERY_FRAME,
        ONLY_ONCE
    }



    void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
    {
        OnPointerEnter?.Invoke();

        if (PointerMoveTracking != TrackingMode.NONE)
        {
            StartCoroutine(COR_TrackMovement());
        }
    }

    void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
    {
        // Stops every coroutine on this component, including the tracking loop, so no move fires
        // after exit.
        StopAllCoroutines();
        OnPointerExit?.Invoke();
    }

    void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
    {
        OnPointerClick?.Invoke();
    }

    private IEnumerator COR_TrackMovement()
    {
        _lastCursorPosition = InputManager.CursorScreenPosition;

        while (true)
        {
            // Waiting one frame first makes the first comparison run against the position sampled
            // on entry.
            yield return null;

            if (Vector2.Distance(_lastCursorPosition, InputManager.CursorScreenPosition) > PointerMoveTrackingPrecision)
            {
                OnPointerMove?.Invoke();

                if (PointerMoveTracking == TrackingMode.ONLY_ONCE)
                {
                    StopAllCoroutines();
                }
            }

            // Resampled every frame, so the precision applies to per-frame travel, not to distance
            // from the entry point.
            _lastCursorPosition = InputManager.CursorScreenPosition;
        }
    }
}
