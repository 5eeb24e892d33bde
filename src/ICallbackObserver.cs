/*
 * Observer notified with a tag, the subject and an Action callback.
 */
using UnityEngine;

public interface ICallbackObserver
{
    void Update(string tag, object subject, System.Action callback);
}
