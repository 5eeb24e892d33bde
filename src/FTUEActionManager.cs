/*
 * Tracks the active FTUE step as a pair of actions: an input constraint that gates which player
 * actions are allowed, and a closure event that ends the step. SetCurrentAction installs both with
 * a completion callback and announces the constraint to the single attached observer. Game code
 * then reports events through Notify, which filters them by ID and parameter, counts them, and
 * calls CompleteCurrentAction to clear both actions and run the callback. IsFtueActionLocked lets
 * callers ask whether an action is blocked by the current constraint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class FTUEActionManager : Singleton<FTUEActionManager>, ICallbackSubject
{
    /// <summary>
    /// Found lazily with FindObjectOfType including inactive objects, the first time a completion
    /// or count update needs it.
    /// </summary>
    private FTUETooltip _ftueTooltip;
    private FTUEAction _currentInputConstraint;
    private FTUEAction _currentClosureEvent;
    private Action _onCompleteCallback;
    public static FTUEAction CurrentInputConstraint => Instance._currentInputConstraint;
    public static FTUEAction CurrentClosureEvent => Instance._currentClosureEvent;
    
    public void SetCurrentAction(FTUEAction inputConstraint, FTUEAction closureEvent, Action callback)
    {
        // closureEvent must be non-null; its count is reset so a reused action starts again from
        // zero.
        closureEvent.CurrentCount = 0;
        _currentInputConstraint = inputConstraint;
        _currentClosureEvent = closureEvent;
        _onCompleteCallback = callback;
        if (inputConstraint != null && !string.IsNullOrEmpty(inputConstraint.ID))
        {
            // Only a constraint with a non-empty ID is broadcast, tagged with that ID and carrying
            // the constraint as subject.
            Instance.CallbackNotify(inputConstraint.ID, inputConstraint, null);
        }
    }

    public void CompleteCurrentAction()
    {
        if (_ftueTooltip == null) _ftueTooltip = FindObjectOfType<FTUETooltip>(true);
        
        if (_currentInputConstraint != null && !string.IsNullOrEmpty(_currentInputConstraint.ID))
        {
            CallbackNotify(AudioVisualEventOrchestrator.RELEASE_FTUE_OBJECTIVE_FEEDBACK, null, null);
            _ftueTooltip.CompleteObjective();
        }
        // Both actions are cleared before the callback runs, so a callback that calls
        // SetCurrentAction installs the next step without it being wiped afterwards.
        _currentInputConstraint = null;
        _currentClosureEvent = null;
        _onCompleteCallback?.Invoke();
    }

    public void Notify(string eventId, object subject = null)
    {
        if (_currentClosureEvent == null)
        {
            return;
        }

        // For the ids checked below, subject must box the type being compared, an int or a string,
        // for the cast to succeed.
        if (_currentClosureEvent.ID != eventId)
        {
            return;
        }

        else if (eventId == "Slotted synapse type")
        {
            // -1 acts as a wildcard: IntParameter 3 accepts only subject 3, while -1 accepts any
            // slotted type.
            if (_currentClosureEvent.IntParameter != (int)subject
                && Instance._currentClosureEvent.IntParameter != -1)
            {
                return;
            }
        }
        else if (eventId == "Reached area")
        {
            // An empty StringParameter accepts any area; otherwise the subject must equal it.
            if (_currentClosureEvent.StringParameter != (string)subject
                && !string.IsNullOrEmpty(Instance._currentClosureEvent.StringParameter))
            {
                return;
            }
        }
        else if (eventId == "Opened neural shaping submenu"
                 || eventId == "Opened gear submenu")
        {
            if (_currentClosureEvent.IntParameter != (int)subject)
            {
                return;
            }
        }
        else if (eventId == "Opened synapse collection")
        {
            if (_currentClosureEvent.StringParameter != (string)subject)
            {
                return;
            }
        }
        else if (eventId == "Opened synapse tab")
        {
            if (_currentClosureEvent.IntParameter != (int)subject)
            {
                return;
            }
        }
        else if (eventId == "Opened menu")
        {
            if (_currentClosureEvent.IntParameter != (int)subject)
            {
                return;
            }
        }

        // A required count of 1 or less completes at once without touching the tooltip; with 3,
        // the tooltip shows 1, then 2, and the third match reaches 3 and completes.
        if (_currentClosureEvent.ValidationRequiredCount <= 1)
        {
            CompleteCurrentAction();
        }
        else
        {
            _currentClosureEvent.CurrentCount += 1;
            
            if (_ftueTooltip == null) _ftueTooltip = FindObjectOfType<FTUETooltip>(true);
            
            _ftueTooltip.UpdateObjectiveCount(_currentClosureEvent.CurrentCount);
            if (_currentClosureEvent.CurrentCount >= _currentClosureEvent.ValidationRequiredCount)
            {
                CompleteCurrentAction();
            }
        }
    }

    public static bool IsFtueActionLocked(FTUEActionCheckParam checkParams)
    {
        return IsFtueActionLocked(new List<FTUEActionCheckParam>() { checkParams });
    }
    public static bool IsFtueActionLocked(List<FTUEActionCheckParam> checkParams)
    {
        if (CurrentInputConstraint == null || string.IsNullOrEmpty(CurrentInputConstraint.ID)) // if no constraint, action always allowed
            return false;

        if (!checkParams.NullOrEmpty())
        {
            foreach (var checkParam in checkParams)
            {
                if (checkParam == null) continue;

                // One matching check is enough to unlock; a null or empty list, or one holding
                // only nulls, falls through to locked.
                if (checkParam.DoesParamMatch(CurrentInputConstraint))
                    return false; // if current ftue constraint matches any check, unlock
            }
        }

        return true; // locked by default
    }

    #region callback

    /// <summary>
    /// Only one observer is kept: Attach replaces any previous one, and Detach clears the slot.
    /// </summary>
    private ICallbackObserver callbackObserver;

    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }

        callbackObserver.Update(tag, subject, callback);
    }

    #endregion
}

public class FTUEActionCheckParam
{
    public string id;
    public object param;

    public bool DoesParamMatch(FTUEAction inputConstraint)
    {
        // IDs must match first, and a null param then accepts any parameter values. Otherwise the
        // param's runtime type picks which field is compared, e.g. a boxed 2 compares IntParameter
        // with 2; any type other than int, string, bool or Vector3 never matches. Vector3 uses
        // Unity's approximate equality.
        if (inputConstraint.ID != id)
            return false;

        if (param == null) 
            return true;

        if (param.GetType() == typeof(int))
        {
            return inputConstraint.IntParameter == (int)param;
        }
        else if(param.GetType() == typeof(string))
        {
            return inputConstraint.StringParameter == (string)param;
        }
        else if (param.GetType() == typeof(bool))
        {
            return inputConstraint.BoolParameter == (bool)param;
        }
        else if (param.GetType() == typeof(Vector3))
        {
            return inputConstraint.Vector3Parameter == (Vector3)param;
        }

        return false;
    }

    public FTUEActionCheckParam()
    {
        id = "";
        param = null;
    }

    public FTUEActionCheckParam(string id, object param = null)
    {
        this.id = id;
        this.param = param;
    }
}
