// Stand-in for DOTween's (DG.Tweening) DOTween class: creates generic tweens (To), kills them, and runs every live tween once per frame of the engine stand-in; EngineLoop.Clear drops them all.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static float timeScale = 1f;

        static readonly List<Tween> tweens = new List<Tween>();

        static DOTween()
        {
            EngineLoop.FrameEnded += Update;
            EngineLoop.Cleared += () =>
            {
                tweens.Clear();
                timeScale = 1f;
                Shortcuts.ResetRandom();
            };
        }

        static void Update()
        {
            foreach (Tween tween in tweens.ToArray())
            {
                try
                {
                    tween.Step(tween.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime);
                }
                catch (Exception e)
                {
                    // As DOTween's safe mode: the failing tween is logged and dropped, the others go on.
                    Debug.LogException(e);
                    tween.active = false;
                }
            }
            tweens.RemoveAll(t => !t.active);
        }

        internal static void Add(Tween tween) => tweens.Add(tween);
        internal static void Remove(Tween tween) => tweens.Remove(tween);

        internal static Tweener Make<T>(object target, DOGetter<T> getter, DOSetter<T> setter, Func<T, float, T> valueAt, float duration)
        {
            var tweener = new Tweener { target = target, duration = duration };
            T start = default;
            tweener.begin = () => start = getter();
            tweener.apply = p => setter(valueAt(start, p));
            Add(tweener);
            return tweener;
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => Make(null, getter, setter, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
            => Make(null, getter, setter, (s, p) => (int)Math.Round(s + (endValue - s) * p), duration);

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
            => Make(null, getter, setter, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
            => Make(null, getter, setter, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
            => Make(null, getter, setter, (s, p) => s + (endValue - s) * p, duration);

        // Kills the tweens set on this target (SetTarget, or the object a shortcut tweens).
        public static int Kill(object targetOrId, bool complete = false)
        {
            Tween[] targeted = tweens.FindAll(t => t.active && Equals(t.target, targetOrId)).ToArray();
            foreach (Tween tween in targeted)
                tween.KillInternal(complete);
            return targeted.Length;
        }

        public static int KillAll(bool complete = false)
        {
            Tween[] all = tweens.ToArray();
            foreach (Tween tween in all)
                tween.KillInternal(complete);
            return all.Length;
        }

        // Capacity is only a pool size in DOTween; nothing to reserve here.
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity)
        {
        }
    }
}
