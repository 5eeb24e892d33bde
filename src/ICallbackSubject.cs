/*
 * Subject that attaches and detaches ICallbackObserver instances and notifies them with a tag and
 * callback.
 */
using UnityEngine;

public interface ICallbackSubject
{
    void Attach(ICallbackObserver observer);
    void Detach(ICallbackObserver observer);
    void CallbackNotify(string tag, object subject, System.Action callback);
}
