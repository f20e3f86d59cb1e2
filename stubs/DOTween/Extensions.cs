// Stand-ins for DOTween's extension methods (DG.Tweening: TweenSettingsExtensions, TweenExtensions,
// ShortcutExtensions, DOTweenModuleUI, DOTweenModuleSprite): settings on a tween, and the shortcuts that
// tween a Transform, a RectTransform, a UI graphic, a canvas group or a sprite.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetId<T>(this T t, object objectId) where T : Tween { t.id = objectId; return t; }
        public static T SetId<T>(this T t, string stringId) where T : Tween { t.id = stringId; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.easeType = ease; t.easeCurve = null; return t; }
        public static T SetEase<T>(this T t, AnimationCurve animCurve) where T : Tween { t.easeCurve = animCurve; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.isIndependentUpdate = isIndependentUpdate; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }

        public static T From<T>(this T t) where T : Tweener { t.SetFrom(false); return t; }
        public static T From<T>(this T t, bool isRelative) where T : Tweener { t.SetFrom(isRelative); return t; }

        public static Sequence Append(this Sequence s, Tween t) { s.Add(s.duration, t, null); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(atPosition, t, null); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.Extend(interval); return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.Add(s.duration, null, callback); return s; }
    }

    public static class TweenExtensions
    {
        /// <summary>Tweens play from their creation on; Play leaves a live tween as it is.</summary>
        public static T Play<T>(this T t) where T : Tween { return t; }
    }

    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) { return DOTween.Kill(target, complete); }

        /// <summary>
        /// Every shortcut in this stub ignores snapping; in DOTween it makes the tween round its
        /// values to whole numbers.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Target(DOTween.To(() => target.position, v => target.position = v, endValue, duration), target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Target(DOTween.To(() => target.localPosition, v => target.localPosition = v, endValue, duration), target);
        }

        // The one-axis shortcuts tween the whole vector and write back only their axis.
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Target(DOTween.To(() => target.localPosition, v => { var p = target.localPosition; p.x = v.x; target.localPosition = p; },
                new Vector3(endValue, 0, 0), duration), target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Target(DOTween.To(() => target.localPosition, v => { var p = target.localPosition; p.y = v.y; target.localPosition = p; },
                new Vector3(0, endValue, 0), duration), target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Target(DOTween.To(() => target.localScale, v => target.localScale = v, endValue, duration), target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
        }

        /// <summary>Shakes the scale by punch and back, vibrato times, dying away; elasticity (0..1) is how far it swings back past the start.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            return Target(Punch(() => target.localScale, v => target.localScale = v, punch, duration, vibrato, elasticity), target);
        }

        public static Tweener DOPunchPosition(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1, bool snapping = false)
        {
            return Target(Punch(() => target.localPosition, v => target.localPosition = v, punch, duration, vibrato, elasticity), target);
        }

        /// <summary>
        /// The punch here is a damped sine evaluated within one tween, unlike DOTween, which tweens
        /// along an array of punch points built from vibrato and elasticity, so the motion's shape
        /// differs.
        /// </summary>
        static TweenerCore<Vector3, Vector3, VectorOptions> Punch(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 punch, float duration, int vibrato, float elasticity)
        {
            float swings = Mathf.Max(1, vibrato);
            float back = Mathf.Clamp01(elasticity);
            var t = new TweenerCore<Vector3, Vector3, VectorOptions>(getter, setter, punch, duration, (start, p, x) =>
            {
                if (x >= 1) return start;
                float wave = Mathf.Sin(x * swings * Mathf.PI);
                if (wave < 0) wave *= back;
                return start + p * (wave * (1 - x));
            }, (a, b) => a + b);
            return DOTween.Add(t.SetEase(Ease.Linear));
        }

        internal static Color SetAlpha(this Color c, float a) { c.a = a; return c; }

        internal static T Target<T>(T tween, Object target) where T : Tween { tween.target = target; return tween; }
    }

    public static class DOTweenModuleUI
    {
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Target(DOTween.To(() => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration), target);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Target(DOTween.To(() => target.anchoredPosition,
                v => { var p = target.anchoredPosition; p.y = v.y; target.anchoredPosition = p; }, new Vector2(0, endValue), duration), target);
        }

        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return ShortcutExtensions.Target(DOTween.To(() => target.alpha, v => target.alpha = v, endValue, duration), target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
        {
            // This stub tweens the whole colour toward the current one with the new alpha, fixing
            // the RGB read at this call. DOTween tweens only the alpha, so a colour change made
            // during the fade survives there but is undone here. DOFade on a SpriteRenderer below
            // does the same.
            return ShortcutExtensions.Target(DOTween.To(() => target.color, v => target.color = v, target.color.SetAlpha(endValue), duration), target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
        {
            return ShortcutExtensions.Target(DOTween.To(() => target.color, v => target.color = v, endValue, duration), target);
        }

        public static TweenerCore<float, float, FloatOptions> DOFillAmount(this Image target, float endValue, float duration)
        {
            return ShortcutExtensions.Target(DOTween.To(() => target.fillAmount, v => target.fillAmount = v, Mathf.Clamp01(endValue), duration), target);
        }
    }

    public static class DOTweenModuleSprite
    {
        public static TweenerCore<Color, Color, ColorOptions> DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            return ShortcutExtensions.Target(DOTween.To(() => target.color, v => target.color = v, target.color.SetAlpha(endValue), duration), target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this SpriteRenderer target, Color endValue, float duration)
        {
            return ShortcutExtensions.Target(DOTween.To(() => target.color, v => target.color = v, endValue, duration), target);
        }
    }
}
