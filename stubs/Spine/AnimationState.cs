// Stand-in for the Spine runtime (Spine): Animation, Event/EventData, ExposedList, AnimationStateData, TrackEntry and AnimationState. Track entries run on the time their skeleton component gives them and raise Start, Interrupt, End and Complete as Spine documents.
using System;
using System.Collections.Generic;

namespace Spine
{
    public class Animation
    {
        public Animation(string name, float duration)
        {
            Name = name;
            Duration = duration;
        }

        public string Name { get; }
        internal float Duration { get; }
    }

    // The stand-in skeletons key no events, so none of these is ever made; they are the types the game's event handlers take.
    public class EventData
    {
        public string Name { get; }
    }

    public class Event
    {
        public EventData Data { get; }
    }

    public class ExposedList<T>
    {
        public T[] Items = new T[4];

        internal void Set(int index, T item)
        {
            if (index >= Items.Length)
                Array.Resize(ref Items, index + 1);
            Items[index] = item;
        }
    }

    public class AnimationStateData
    {
        public AnimationStateData(SkeletonData skeletonData)
        {
            SkeletonData = skeletonData;
        }

        internal SkeletonData SkeletonData { get; }
        public float DefaultMix { get; set; }
    }

    public class TrackEntry
    {
        internal TrackEntry next;
        internal int trackIndex;

        public Animation Animation { get; internal set; }
        public bool Loop { get; set; }
        public float Delay { get; set; }
        public float TrackTime { get; set; }
        public float TimeScale { get; set; } = 1f;
        internal float AnimationDuration => Animation?.Duration ?? 0f;

        // For a looping entry, the track time of its next loop completion; else that of its end, or the current time once reached.
        public float TrackComplete
        {
            get
            {
                float duration = AnimationDuration;
                if (duration != 0f)
                {
                    if (Loop) return duration * (1 + (int)(TrackTime / duration));
                    if (TrackTime < duration) return duration;
                }
                return TrackTime;
            }
        }

        public event AnimationState.TrackEntryDelegate Start, Interrupt, End, Complete;
        public event AnimationState.TrackEntryEventDelegate Event;

        internal void OnStart() => Start?.Invoke(this);
        internal void OnInterrupt() => Interrupt?.Invoke(this);
        internal void OnEnd() => End?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);
    }

    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);
        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

        public event TrackEntryDelegate Complete;
        public event TrackEntryEventDelegate Event;

        public AnimationState(AnimationStateData data)
        {
            Data = data;
        }

        public AnimationStateData Data { get; }
        public ExposedList<TrackEntry> Tracks { get; } = new ExposedList<TrackEntry>();

        public TrackEntry GetCurrent(int trackIndex)
            => trackIndex < Tracks.Items.Length ? Tracks.Items[trackIndex] : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
            => SetAnimation(trackIndex, FindAnimation(animationName), loop);

        // Replaces the track's entry (and drops what was queued after it): the old entry is interrupted and ended, the new one started.
        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            TrackEntry current = GetCurrent(trackIndex);
            if (current != null)
            {
                current.next = null;
                current.OnInterrupt();
                current.OnEnd();
            }
            var entry = new TrackEntry { Animation = animation, Loop = loop, trackIndex = trackIndex };
            SetCurrent(entry);
            return entry;
        }

        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
            => AddAnimation(trackIndex, FindAnimation(animationName), loop, delay);

        // Queues an entry after the last one of the track. A delay of 0 or less counts from the previous entry's end
        // (its next loop completion if it loops), less the mix duration.
        public TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            TrackEntry last = GetCurrent(trackIndex);
            if (last == null)
                return SetAnimation(trackIndex, animation, loop);
            while (last.next != null)
                last = last.next;
            var entry = new TrackEntry { Animation = animation, Loop = loop, trackIndex = trackIndex };
            if (delay <= 0f)
            {
                float duration = last.AnimationDuration;
                if (duration != 0f)
                {
                    delay += last.Loop ? duration * (1 + (int)(last.TrackTime / duration)) : Math.Max(duration, last.TrackTime);
                    delay -= Data.DefaultMix;
                }
                else
                    delay = last.TrackTime;
            }
            entry.Delay = delay;
            last.next = entry;
            return entry;
        }

        public void ClearTracks()
        {
            for (int i = 0; i < Tracks.Items.Length; i++)
            {
                TrackEntry current = Tracks.Items[i];
                if (current == null) continue;
                current.next = null;
                Tracks.Items[i] = null;
                current.OnEnd();
            }
        }

        // Poses the skeleton with the current entries: the stand-in skeleton has no bones to pose.
        public bool Apply(Skeleton skeleton) => true;

        // Runs every track's time on by delta seconds (scaled by the entry's TimeScale), raising Complete at each loop's end and
        // switching to the queued entry once its delay has passed.
        public void Update(float delta)
        {
            for (int i = 0; i < Tracks.Items.Length; i++)
            {
                TrackEntry current = Tracks.Items[i];
                if (current == null) continue;
                float d = delta * current.TimeScale;
                if (current.Delay > 0f)
                {
                    current.Delay -= d;
                    if (current.Delay > 0f) continue;
                    d = -current.Delay;
                    current.Delay = 0f;
                }
                float last = current.TrackTime;
                current.TrackTime += d;
                float duration = current.AnimationDuration;
                bool completed = duration > 0f && (current.Loop
                    ? (int)(current.TrackTime / duration) > (int)(last / duration)
                    : last < duration && current.TrackTime >= duration);
                if (completed)
                {
                    current.OnComplete();
                    Complete?.Invoke(current);
                }
                if (GetCurrent(i) != current) continue;
                TrackEntry next = current.next;
                if (next != null && current.TrackTime >= next.Delay)
                {
                    next.TrackTime = current.TrackTime - next.Delay;
                    next.Delay = 0f;
                    current.OnInterrupt();
                    current.OnEnd();
                    SetCurrent(next);
                }
            }
        }

        void SetCurrent(TrackEntry entry)
        {
            Tracks.Set(entry.trackIndex, entry);
            entry.OnStart();
        }

        Animation FindAnimation(string animationName)
        {
            Animation animation = Data.SkeletonData.FindAnimation(animationName);
            if (animation == null) throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));
            return animation;
        }
    }
}
