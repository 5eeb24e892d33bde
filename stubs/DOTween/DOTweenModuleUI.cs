// Stand-in for DOTween's (DG.Tweening) DOTweenModuleUI and DOTweenModuleSprite: the DO* tweens on CanvasGroup, Graphic (Image, TextMeshPro), Image fill, RectTransform anchors and size, SpriteRenderer.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
            => DOTween.Make(target, () => target.alpha, a => target.alpha = a, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOFade(this Graphic target, float endValue, float duration)
            => DOTween.Make(target, () => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
            => DOTween.Make(target, () => target.color, c => target.color = c, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
            => DOTween.Make(target, () => target.fillAmount, f => target.fillAmount = f, (s, p) => s + (Math.Clamp(endValue, 0f, 1f) - s) * p, duration);

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => DOTween.Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v,
                (s, p) => (Vector2)Shortcuts.Snap(s + (endValue - s) * p, snapping), duration);

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
            => DOTween.Make(target, () => target.anchoredPosition.x, x => { Vector2 v = target.anchoredPosition; v.x = snapping ? MathF.Round(x) : x; target.anchoredPosition = v; },
                (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
            => DOTween.Make(target, () => target.anchoredPosition.y, y => { Vector2 v = target.anchoredPosition; v.y = snapping ? MathF.Round(y) : y; target.anchoredPosition = v; },
                (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => DOTween.Make(target, () => target.sizeDelta, v => target.sizeDelta = v,
                (s, p) => (Vector2)Shortcuts.Snap(s + (endValue - s) * p, snapping), duration);

        /// <summary>
        /// The randomness argument is ignored in this stub, unlike DOTween, where it varies the
        /// direction of each shake step.
        /// </summary>
        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            Func<float, Vector3> shake = Shortcuts.Shake(duration, new Vector3(strength, strength, 0f), vibrato, fadeOut);
            return DOTween.Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v,
                (s, p) => (Vector2)Shortcuts.Snap((Vector3)s + shake(p), snapping), duration);
        }
    }

    public static class DOTweenModuleSprite
    {
        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration)
            => DOTween.Make(target, () => target.color, c => target.color = c, (s, p) => s + (endValue - s) * p, duration);

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
            => DOTween.Make(target, () => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, (s, p) => s + (endValue - s) * p, duration);
    }
}
