// Stand-in for DOTween's (DG.Tweening) TweenSettingsExtensions and TweenExtensions: the chained settings and the controls called on a tween (null-safe, as DOTween's are).
namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null) t.ease = ease;
            return t;
        }

        /// <summary>
        /// Loops are set here, and at SetDelay the delay is set, even on a killed or already
        /// started tween; DOTween leaves those tweens unchanged.
        /// </summary>
        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            if (t != null) t.loops = loops;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t != null)
            {
                t.loops = loops;
                t.loopType = loopType;
            }
            return t;
        }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (t != null) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (t != null) t.delay = delay;
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t != null) t.target = target;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onComplete = action;
            return t;
        }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onUpdate = action;
            return t;
        }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onKill = action;
            return t;
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t != null) t.KillInternal(complete);
        }

        public static bool IsActive(this Tween t) => t != null && t.active;

        public static bool IsComplete(this Tween t) => t != null && t.completed;

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null) t.playing = false;
            return t;
        }

        public static void TogglePause(this Tween t)
        {
            if (t != null) t.playing = !t.playing;
        }
    }
}
