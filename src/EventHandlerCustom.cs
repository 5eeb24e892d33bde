using System;
using UnityEngine;
using UnityEngine.EventSystems;
using Mitevel.Patterns;

/// <summary>
/// A custom event handler. Use it on any gameObject for which you need to test pointer input (in event system).
/// </summary>
public class EventHandlerCustom : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Highest lock level at which this handler still reacts; the default reacts up to HARD_LOCKED.
    /// </summary>
    public InputLockLevel maxLockLevel = InputLockLevel.HARD_LOCKED;
    protected Action _pointerEnterAction;
    protected Action _pointerExitAction;
    protected Action _pointerDownAction;
    protected Action _pointerUpAction;

    #region Interfaces Implementations
    /// <summary>
    /// Called when the pointer enters this <see cref="GameObject"/>.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Input is ignored when the current lock is stricter than this handler allows; resetting
        // the event data drops the pointer state for this event.
        if(GameFlowManager.Instance.InputLockLevel > maxLockLevel)
        {
            eventData.Reset();
            return;
        }

        // Actions are set by subclasses and may stay null, in which case the event does nothing.
        _pointerEnterAction?.Invoke();
    }
    /// <summary>
    /// Called when the pointer exits this <see cref="GameObject"/>.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        if(GameFlowManager.Instance.InputLockLevel > maxLockLevel)
        {
            eventData.Reset();
            return;
        }

        _pointerExitAction?.Invoke();
    }
    public void OnPointerDown(PointerEventData eventData)
    {
        if(GameFlowManager.Instance.InputLockLevel > maxLockLevel)
        {
            // Only the press is logged, since enter and exit fire too often to be useful in the
            // log.
            WLog.Log(gameObject.name + " click reset", WLog.LogLevel.fundamental);
            eventData.Reset();
            return;
        }

        _pointerDownAction?.Invoke();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if(GameFlowManager.Instance.InputLockLevel > maxLockLevel)
        {
            eventData.Reset();
            return;
        }

        _pointerUpAction?.Invoke();
    }
    #endregion
}
