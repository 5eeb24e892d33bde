// Stand-in for DOTween's (DG.Tweening) Tween and Tweener: a tween moves a value over its duration on the engine stand-in's frame loop (EngineLoop.FrameEnded), with delay, loops, ease and callbacks.
using System;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public abstract class Tween
    {
        public float timeScale = 1f;
        public TweenCallback onComplete;
        public TweenCallback onUpdate;
        public TweenCallback onKill;

        public object target;
        internal float duration;
        internal float delay;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.OutQuad;
        internal bool isIndependentUpdate;
        internal bool active = true;
        internal bool playing = true;
        internal bool completed;

        bool started;
        float delayElapsed;
        float elapsed;

        internal abstract void Begin();
        internal abstract void Apply(float progress);

        bool TargetGone => target is UnityEngine.Object o && o == null;

        // One frame of time for this tween; it starts (captures its start value) once its delay has run out.
        internal void Step(float deltaTime)
        {
            if (!active || !playing || completed)
                return;
            if (TargetGone)
            {
                active = false;
                return;
            }
            float dt = deltaTime * timeScale * DOTween.timeScale;
            if (delayElapsed < delay)
            {
                delayElapsed += dt;
                if (delayElapsed < delay)
                    return;
                dt = delayElapsed - delay;
            }
            if (!started)
            {
                started = true;
                Begin();
            }
            if (duration <= 0f)
            {
                Complete();
                return;
            }
            elapsed += dt;
            int loop = (int)(elapsed / duration);
            if (loops >= 0 && loop >= Math.Max(1, loops))
            {
                Complete();
                return;
            }
            float t = (elapsed - loop * duration) / duration;
            // Incremental is treated like Restart here, so every loop starts again from the
            // captured start value; in DOTween, each Incremental loop continues from where the
            // previous loop ended.
            Apply(EaseCurves.Evaluate(ease, loopType == LoopType.Yoyo && loop % 2 == 1 ? 1f - t : t));
            onUpdate?.Invoke();
        }

        // Goes to the end of the last loop, raises OnUpdate and OnComplete, then kills the tween.
        internal void Complete()
        {
            if (!active || completed)
                return;
            if (!started)
            {
                started = true;
                Begin();
            }
            bool endsAtStart = loopType == LoopType.Yoyo && loops > 0 && loops % 2 == 0;
            Apply(EaseCurves.Evaluate(ease, endsAtStart ? 0f : 1f));
            completed = true;
            onUpdate?.Invoke();
            onComplete?.Invoke();
            KillInternal(false);
        }

        internal void KillInternal(bool complete)
        {
            if (!active)
                return;
            if (complete && !completed)
            {
                Complete();
                return;
            }
            active = false;
            DOTween.Remove(this);
            onKill?.Invoke();
        }
    }

    public class Tweener : Tween
    {
        internal Action begin;
        internal Action<float> apply;

        internal override void Begin() => begin?.Invoke();
        internal override void Apply(float progress) => apply(progress);
    }
}
