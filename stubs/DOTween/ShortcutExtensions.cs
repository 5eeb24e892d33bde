// Stand-in for DOTween's (DG.Tweening) ShortcutExtensions: the DO* tweens the game starts on Transform and Camera (move, scale, rotate, punch, shake, jump, ortho size), and DOKill.
using System;
using UnityEngine;

namespace DG.Tweening
{
    // Offsets of the punch, shake and jump tweens: each starts and ends at zero.
    static class Shortcuts
    {
        /// <summary>
        /// Seeded with 0, so shakes repeat the same offsets after each ResetRandom, whereas DOTween
        /// draws its shakes from UnityEngine.Random.
        /// </summary>
        static System.Random random = new System.Random(0);

        internal static void ResetRandom() => random = new System.Random(0);

        internal static Vector3 Snap(Vector3 v, bool snapping)
            => snapping ? new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z)) : v;

        internal static Func<float, Vector3> Punch(Vector3 punch, int vibrato, float elasticity)
        {
            return p =>
            {
                float wave = MathF.Sin(MathF.PI * (vibrato + 1) * p) * (1f - p);
                return punch * (wave < 0f ? wave * elasticity : wave);
            };
        }

        /// <summary>
        /// The randomness argument of the DOShake methods never reaches this method, so each step
        /// gets an independent offset within plus or minus strength on each axis; in DOTween,
        /// randomness sets how random the shake is.
        /// </summary>
        internal static Func<float, Vector3> Shake(float duration, Vector3 strength, int vibrato, bool fadeOut)
        {
            int steps = Math.Max(1, (int)(vibrato * duration));
            var directions = new Vector3[steps];
            for (int i = 0; i < steps; i++)
                directions[i] = new Vector3(
                    strength.x * (float)(random.NextDouble() * 2 - 1),
                    strength.y * (float)(random.NextDouble() * 2 - 1),
                    strength.z * (float)(random.NextDouble() * 2 - 1));
            return p => p >= 1f ? Vector3.zero : directions[Math.Min(steps - 1, (int)(p * steps))] * (fadeOut ? 1f - p : 1f);
        }

        internal static Tweener Offset(object target, Core.DOGetter<Vector3> getter, Core.DOSetter<Vector3> setter, Func<float, Vector3> offset, float duration, bool snapping = false)
            => DOTween.Make(target, getter, setter, (s, p) => Snap(s + offset(p), snapping), duration);
    }

    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => DOTween.Make(target, () => target.position, v => target.position = v, (s, p) => Shortcuts.Snap(s + (endValue - s) * p, snapping), duration);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => DOTween.Make(target, () => target.position.y, y => { Vector3 v = target.position; v.y = snapping ? MathF.Round(y) : y; target.position = v; },
                (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => DOTween.Make(target, () => target.localScale, v => target.localScale = v, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleX(this Transform target, float endValue, float duration)
            => DOTween.Make(target, () => target.localScale.x, x => { Vector3 v = target.localScale; v.x = x; target.localScale = v; },
                (s, p) => s + (endValue - s) * p, duration);

        /// <summary>
        /// Each Euler component moves straight to its end value, so going from 350 to 10 passes
        /// through 180; DOTween's DORotate takes a RotateMode argument and by default turns the
        /// shortest way.
        /// </summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
            => DOTween.Make(target, () => target.eulerAngles, v => target.eulerAngles = v, (s, p) => s + (endValue - s) * p, duration);

        /// <summary>
        /// Returns a Tweener here, while DOTween's DOJump returns a Sequence.
        /// </summary>
        public static Tweener DOJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
            => DOTween.Make(target, () => target.position, v => target.position = v,
                (s, p) => Shortcuts.Snap(s + (endValue - s) * p + new Vector3(0f, jumpPower * MathF.Abs(MathF.Sin(MathF.PI * numJumps * p)), 0f), snapping), duration);

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => Shortcuts.Offset(target, () => target.localScale, v => target.localScale = v, Shortcuts.Punch(punch, vibrato, elasticity), duration);

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
            => target.DOShakePosition(duration, new Vector3(strength, strength, strength), vibrato, randomness, snapping, fadeOut);

        public static Tweener DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
            => Shortcuts.Offset(target, () => target.localPosition, v => target.localPosition = v, Shortcuts.Shake(duration, strength, vibrato, fadeOut), duration, snapping);

        public static Tweener DOShakeRotation(this Transform target, float duration, float strength = 90f, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
            => target.DOShakeRotation(duration, new Vector3(strength, strength, strength), vibrato, randomness, fadeOut);

        public static Tweener DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
            => Shortcuts.Offset(target, () => target.localEulerAngles, v => target.localEulerAngles = v, Shortcuts.Shake(duration, strength, vibrato, fadeOut), duration);

        public static Tweener DOShakeScale(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
            => target.DOShakeScale(duration, new Vector3(strength, strength, strength), vibrato, randomness, fadeOut);

        public static Tweener DOShakeScale(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
            => Shortcuts.Offset(target, () => target.localScale, v => target.localScale = v, Shortcuts.Shake(duration, strength, vibrato, fadeOut), duration);

        public static Tweener DOOrthoSize(this Camera target, float endValue, float duration)
            => DOTween.Make(target, () => target.orthographicSize, v => target.orthographicSize = v, (s, p) => s + (endValue - s) * p, duration);
    }
}
