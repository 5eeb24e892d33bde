/*
 * Enables or disables the 2D collider of every EventHandlerCustom in the scene, inactive ones
 * included, according to an input lock level.
 */
using DG.Tweening;
using UnityEngine;

public class HubBarEventHandlerActivator : MonoBehaviour
{
    void Awake()
    {

    }

    public void ToggleAllEventHandlers(InputLockLevel lockLevel)
    {
        EventHandlerCustom[] allCustomHandlers = FindObjectsOfType<EventHandlerCustom>(true);
        if (allCustomHandlers == null) return;
        foreach (EventHandlerCustom handler in allCustomHandlers)
        {
            Collider2D handlerCollider = handler.GetComponent<Collider2D>();
            if (handlerCollider == null) continue;
            // A handler stays clickable while its maxLockLevel is at or above lockLevel; with
            // maxLockLevel 2, a lockLevel of 1 enables it and 3 disables it.
            handlerCollider.enabled = handler.maxLockLevel >= lockLevel;
        }
    }
}
