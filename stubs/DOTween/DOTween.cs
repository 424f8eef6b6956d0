// Stand-in for DOTween's DOTween class, its settings/control extensions and the shortcut extensions
// the game calls (DOMove, DOLocalMove, DOLocalRotate, DOColor, DOFade, DOAnchorPosX/Y, ...). The
// shortcuts build real tweens on the engine stand-in's Transform, RectTransform and Graphic; every
// playing tween is advanced from StandInLoop.afterUpdate (subscribed once, in the static constructor).
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    /// <summary>
    /// Clear below only kills every tween and ignores destroy; DOTween's Clear also empties its
    /// tween pools, and with destroy set it also removes its own object and resets its settings.
    /// </summary>
    public static class DOTween
    {
        internal static readonly List<Tween> s_Tweens = new List<Tween>();

        static DOTween() { StandInLoop.afterUpdate += Update; }

        static void Update()
        {
            foreach (var t in s_Tweens.ToArray())
            {
                if (!t.m_active || !t.m_playing)
                    continue;
                if (t.m_target is UnityEngine.Object o && o == null)
                    t.KillNow();
                else
                    t.Tick(Time.deltaTime);
            }
        }

        internal static T Add<T>(T t) where T : Tween
        {
            s_Tweens.Add(t);
            return t;
        }

        internal static Tweener To<T>(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, object target = null)
        {
            var t = new Tweener(duration, target);
            t.m_setup = () =>
            {
                T start = getter();
                return k => setter(lerp(start, endValue, k));
            };
            return Add(t);
        }

        internal static Vector3 Lerp(Vector3 a, Vector3 b, float k) { return a + (b - a) * k; }

        public static Sequence Sequence() { return Add(new Sequence()); }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return To(getter, setter, endValue, duration, (a, b, k) => a + (b - a) * k);
        }

        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return To(getter, setter, endValue, duration, Lerp);
        }

        public static Tweener To(DOSetter<float> setter, float startValue, float endValue, float duration)
        {
            return To(() => startValue, setter, endValue, duration);
        }

        public static int KillAll(bool complete = false)
        {
            var all = s_Tweens.ToArray();
            foreach (var t in all)
                t.Kill(complete);
            return all.Length;
        }

        public static void Clear(bool destroy = false) { KillAll(); }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.m_ease = ease;
            t.m_curve = null;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            t.m_overshoot = overshoot;
            return t.SetEase(ease);
        }

        public static T SetEase<T>(this T t, AnimationCurve animCurve) where T : Tween
        {
            t.m_curve = animCurve;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            t.m_loops = loops == 0 ? 1 : loops;
            t.m_loopType = loopType;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.m_delay = delay;
            return t;
        }

        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween
        {
            t.m_autoKill = autoKillOnCompletion;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.m_onComplete = action;
            return t;
        }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween
        {
            t.m_onStart = action;
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.To(() => target.position, x => target.position = x, endValue, duration, DOTween.Lerp, target);
        }

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.To(() => target.localPosition, x => target.localPosition = x, endValue, duration, DOTween.Lerp, target);
        }

        public static Tweener DOBlendableMoveBy(this Transform target, Vector3 byValue, float duration)
        {
            Vector3 last = Vector3.zero;
            return DOTween.To(() => last = Vector3.zero, x => { target.position += x - last; last = x; }, byValue, duration, DOTween.Lerp, target);
        }

        public static Tweener DOBlendableLocalMoveBy(this Transform target, Vector3 byValue, float duration)
        {
            Vector3 last = Vector3.zero;
            return DOTween.To(() => last = Vector3.zero, x => { target.localPosition += x - last; last = x; }, byValue, duration, DOTween.Lerp, target);
        }

        // Shortest way round on each axis, as DOTween's RotateMode.Fast.
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.To(() => target.localEulerAngles, x => target.localRotation = Quaternion.Euler(x), endValue, duration,
                (a, b, k) => a + new Vector3(Wrap(b.x - a.x), Wrap(b.y - a.y), Wrap(b.z - a.z)) * k, target);
        }

        static float Wrap(float d)
        {
            d %= 360f;
            return d > 180f ? d - 360f : d < -180f ? d + 360f : d;
        }

        public static Tweener DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration)
        {
            return DOTween.To(() => target.localRotation, x => target.localRotation = x, endValue, duration, Slerp, target);
        }

        static Quaternion Slerp(Quaternion a, Quaternion b, float k)
        {
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w, s = 1;
            if (dot < 0)
            {
                dot = -dot;
                s = -1;
            }
            double wa = 1 - k, wb = k;
            if (dot < 0.9995)
            {
                double th = Math.Acos(dot), sin = Math.Sin(th);
                wa = Math.Sin((1 - k) * th) / sin;
                wb = Math.Sin(k * th) / sin;
            }
            wb *= s;
            var q = new Quaternion((float)(wa * a.x + wb * b.x), (float)(wa * a.y + wb * b.y), (float)(wa * a.z + wb * b.z), (float)(wa * a.w + wb * b.w));
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration)
        {
            return DOTween.To(() => target.anchoredPosition.x, x => target.anchoredPosition = new Vector2(x, target.anchoredPosition.y), endValue, duration, (a, b, k) => a + (b - a) * k, target);
        }

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration)
        {
            return DOTween.To(() => target.anchoredPosition.y, y => target.anchoredPosition = new Vector2(target.anchoredPosition.x, y), endValue, duration, (a, b, k) => a + (b - a) * k, target);
        }

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
        {
            return DOTween.To(() => target.color, x => target.color = x, endValue, duration,
                (a, b, k) => new Color(a.r + (b.r - a.r) * k, a.g + (b.g - a.g) * k, a.b + (b.b - a.b) * k, a.a + (b.a - a.a) * k), target);
        }

        public static Tweener DOFade(this Graphic target, float endValue, float duration)
        {
            return DOTween.To(() => target.color.a, x => target.color = new Color(target.color.r, target.color.g, target.color.b, x), endValue, duration, (a, b, k) => a + (b - a) * k, target);
        }
    }
}
