// Stand-in for DOTween's (DG.Tweening) easing: the standard ease curves, from elapsed/duration (0..1) to progress.
using System;

namespace DG.Tweening
{
    static class EaseCurves
    {
        public static float Evaluate(Ease ease, float t)
        {
            const float c1 = 1.70158f, c2 = c1 * 1.525f, c3 = c1 + 1f;
            const float c4 = 2f * MathF.PI / 3f, c5 = 2f * MathF.PI / 4.5f;
            switch (ease)
            {
                case Ease.InSine: return 1f - MathF.Cos(t * MathF.PI / 2f);
                case Ease.OutSine: return MathF.Sin(t * MathF.PI / 2f);
                case Ease.InOutSine: return -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
                case Ease.InQuad: return In(t, 2);
                case Ease.OutQuad: return Out(t, 2);
                case Ease.InOutQuad: return InOut(t, 2);
                case Ease.InCubic: return In(t, 3);
                case Ease.OutCubic: return Out(t, 3);
                case Ease.InOutCubic: return InOut(t, 3);
                case Ease.InQuart: return In(t, 4);
                case Ease.OutQuart: return Out(t, 4);
                case Ease.InOutQuart: return InOut(t, 4);
                case Ease.InQuint: return In(t, 5);
                case Ease.OutQuint: return Out(t, 5);
                case Ease.InOutQuint: return InOut(t, 5);
                case Ease.InExpo: return t <= 0f ? 0f : MathF.Pow(2f, 10f * t - 10f);
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - MathF.Pow(2f, -10f * t);
                case Ease.InOutExpo:
                    if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
                    return t < 0.5f ? MathF.Pow(2f, 20f * t - 10f) / 2f : (2f - MathF.Pow(2f, -20f * t + 10f)) / 2f;
                case Ease.InCirc: return 1f - MathF.Sqrt(1f - t * t);
                case Ease.OutCirc: return MathF.Sqrt(1f - (t - 1f) * (t - 1f));
                case Ease.InOutCirc:
                    return t < 0.5f ? (1f - MathF.Sqrt(1f - 4f * t * t)) / 2f : (MathF.Sqrt(1f - MathF.Pow(-2f * t + 2f, 2f)) + 1f) / 2f;
                case Ease.InBack: return c3 * t * t * t - c1 * t * t;
                case Ease.OutBack: return 1f + c3 * MathF.Pow(t - 1f, 3f) + c1 * MathF.Pow(t - 1f, 2f);
                case Ease.InOutBack:
                    return t < 0.5f
                        ? MathF.Pow(2f * t, 2f) * ((c2 + 1f) * 2f * t - c2) / 2f
                        : (MathF.Pow(2f * t - 2f, 2f) * ((c2 + 1f) * (t * 2f - 2f) + c2) + 2f) / 2f;
                case Ease.InElastic:
                    if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
                    return -MathF.Pow(2f, 10f * t - 10f) * MathF.Sin((t * 10f - 10.75f) * c4);
                case Ease.OutElastic:
                    if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
                    return MathF.Pow(2f, -10f * t) * MathF.Sin((t * 10f - 0.75f) * c4) + 1f;
                case Ease.InOutElastic:
                    if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
                    return t < 0.5f
                        ? -(MathF.Pow(2f, 20f * t - 10f) * MathF.Sin((20f * t - 11.125f) * c5)) / 2f
                        : MathF.Pow(2f, -20f * t + 10f) * MathF.Sin((20f * t - 11.125f) * c5) / 2f + 1f;
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) / 2f : (1f + OutBounce(2f * t - 1f)) / 2f;
                // Unset always gives OutQuad here, whereas DOTween uses its configurable default
                // ease, which is OutQuad unless it has been changed.
                case Ease.Unset: return Out(t, 2);
                // Flash, InFlash, OutFlash and InOutFlash fall through to here and move linearly,
                // unlike DOTween, where they flash back and forth.
                default: return t;
            }
        }

        static float In(float t, int p) => MathF.Pow(t, p);
        static float Out(float t, int p) => 1f - MathF.Pow(1f - t, p);
        static float InOut(float t, int p) => t < 0.5f ? MathF.Pow(2f, p - 1) * MathF.Pow(t, p) : 1f - MathF.Pow(-2f * t + 2f, p) / 2f;

        static float OutBounce(float t)
        {
            const float n1 = 7.5625f, d1 = 2.75f;
            if (t < 1f / d1) return n1 * t * t;
            if (t < 2f / d1) { t -= 1.5f / d1; return n1 * t * t + 0.75f; }
            if (t < 2.5f / d1) { t -= 2.25f / d1; return n1 * t * t + 0.9375f; }
            t -= 2.625f / d1;
            return n1 * t * t + 0.984375f;
        }
    }
}
