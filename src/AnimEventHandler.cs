/*
 * Tracks one Spine track entry and reports when a named event fires, the track completes, ends or
 * is interrupted, or its animation is swapped, so callers can poll EventFiredOrAnimChanged.
 * SetupAnimEventHandler must run first, because it stores the track and animation name that the
 * checks read.
 */
using Spine;
using UnityEngine;
using AnimationState = Spine.AnimationState;
using Event = Spine.Event;

public class AnimEventHandler {
    private string eventName;
    private bool callbackFired;
    private TrackEntry track;
    private string originalAnim;

    /// <summary>
    /// A null animation yields a null name, so a track that loses its animation also counts as
    /// changed.
    /// </summary>
    private bool AnimChanged => originalAnim != track.Animation?.Name;

    /// <summary>
    /// Also true once the track time reaches TrackComplete, so polling still ends when no callback
    /// is delivered.
    /// </summary>
    public bool EventFiredOrAnimChanged() => callbackFired || AnimChanged
                                                           || track.TrackTime >= track.TrackComplete;

    public void SetupAnimEventHandler(string eventName,
                                      TrackEntry track,
                                      bool triggerOnAnimEnd) {
        this.eventName = eventName;
        this.track = track;
        this.callbackFired = false;
        this.originalAnim = track.Animation?.Name;
        
        if (!string.IsNullOrEmpty(eventName)) {
            track.Event += HandleAnimationStateEventByName;
        }

        if (triggerOnAnimEnd) {
            track.Complete += AnimationEndCallback;
            track.End += AnimationEndCallback;
            track.Interrupt += AnimationEndCallback;
        }
    }

    private void HandleAnimationStateEventByName(TrackEntry trackEntry, Event e) {
        if (string.IsNullOrEmpty(eventName)) {
            return;
        }
        
        // The compound OR keeps the flag set once a matching event is seen, even if later events
        // have other names.
        callbackFired |= e.Data.Name == eventName;

        if (callbackFired) {
            Clear();
            // Only this handler removes the Event subscription; Clear removes the three end
            // callbacks.
            track.Event -= HandleAnimationStateEventByName;
        }
    }

    private void AnimationEndCallback(TrackEntry trackEntry) {
        callbackFired = true;
        Clear();
    }

    private void Clear() {
        track.Complete -= AnimationEndCallback;
        track.End -= AnimationEndCallback;
        track.Interrupt -= AnimationEndCallback;
    }
}
