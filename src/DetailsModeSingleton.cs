/*
 * Holds global details-mode state that is on while either the toggled flag or the held-key flag is
 * set; each toggle sends the new flag value to at most one attached observer under the
 * TOGGLE_DETAILS_MODE tag.
 */
using System;
using Mitevel.Patterns;

public class DetailsModeSingleton : Singleton<DetailsModeSingleton>, ICallbackSubject
{
    public bool IsOn;
    public bool HoldingAlt;
    public bool DetailsOn => HoldingAlt || IsOn;
    ICallbackObserver callbackObserver;

    public void Toggle()
    {
        IsOn = !IsOn;
        CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_DETAILS_MODE, Instance.IsOn, null);
    }
    public void Attach(ICallbackObserver observer)
    {
        // Only one observer is held, so attaching replaces any earlier one.
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null) return;
        callbackObserver.Update(tag, subject, callback);
    }
}
