/*
 * Tracks a commitment value capped at a maximum and reports it to two audiences. Every change
 * pushes a gauge update to a single callback observer, and crossing a threshold sends a notice to
 * a list of observers. Initialize resets the value and thresholds and must run before
 * AddCommitment. Both methods do nothing when the debug flag disables commitment. The observer
 * list is created on the first Attach.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Debugging;
using Mitevel.Patterns;

public class OldCommitmentManager : ICallbackSubject, ISubject
{
    private int _currentCommitment;
    private int _maxCommitment;
    /// <summary>
    /// -1 means no threshold reached yet; it only grows, so a threshold is notified once even if
    /// commitment later drops.
    /// </summary>
    private int _currentThresholdIndex;
    private int[] _thresholdValues;

    ICallbackObserver callbackObserver;
    List<IObserver> observers;

    public void Initialize(int maxCommitment)
    {
        if(Singleton<DebugParameters>.Instance.CommitmentDisabled)
            return;

        _currentCommitment = 0;
        _maxCommitment = maxCommitment;
        _currentThresholdIndex = -1;

        _thresholdValues = new int[] { 50, 100, 150, 200 };

        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_COMMITMENT_GAUGE, new Position2D(_currentCommitment, _maxCommitment));
    }

    public void AddCommitment(int value)
    {
        if (Singleton<DebugParameters>.Instance.CommitmentDisabled)
            return;

        // Only the upper bound is enforced: max 180, current 170, add 20 gives 180; a negative
        // value can take it below zero.
        _currentCommitment += value;

        if(_currentCommitment > _maxCommitment)
            _currentCommitment = _maxCommitment;

        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_COMMITMENT_GAUGE, new Position2D(_currentCommitment, _maxCommitment));

        // Thresholds are checked in order from just past the last one reached. The final entry is
        // checked too, so reaching 200 sends a notice as well.
        for (int i = _currentThresholdIndex+1; i < _thresholdValues.Length; i++)
        {
            // One large addition notifies every threshold it crosses in order, e.g. 40 to 160
            // sends indices 0, 1 and 2. If the maximum is below a threshold, that threshold is
            // never reached.
            if(_currentCommitment >= _thresholdValues[i])
            {
                _currentThresholdIndex = i;
                Notify("Reached commitment threshold", _currentThresholdIndex);
            }
        }
    }

    public void Attach(ICallbackObserver observer)
    => callbackObserver = observer; 
    /// <summary>
    /// Clears the observer whatever argument is passed.
    /// </summary>
    public void Detach(ICallbackObserver observer)
        => callbackObserver = null;

    /// <summary>
    /// Does nothing while no callback observer is attached.
    /// </summary>
    public void CallbackNotify(string tag, object subject, System.Action callback = null)
    {
        if (callbackObserver == null)
            return;

        callbackObserver.Update(tag, subject, callback);
    }

    public void Attach(IObserver observer)
    {
        if(observers == null) observers = new List<IObserver>();
        observers.Add(observer);
    }
    public void Detach(IObserver observer)
    => observers.Remove(observer);
    public void Notify(string tag, object obj)
    {
        foreach (var genEvent in observers)
        {
            genEvent.ReceiveNotification(tag, obj);
        }
    }
}
