// Stand-ins for DOTween's tween types (DG.Tweening.Tween, Tweener, Sequence, DG.Tweening.Core.TweenerCore):
// a tween moves a value from its start to its end over its duration, after its delay, along its ease, and
// calls OnComplete when it gets there. TweenRunner advances the live ones each frame.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal object target;
        internal object id;
        internal float delay;
        internal float duration;
        internal Ease easeType;
        internal AnimationCurve easeCurve;
        internal bool isIndependentUpdate;
        internal TweenCallback onComplete;
        internal bool isSequenced;
        internal bool active = true;
        internal bool isComplete;
        internal float position;
        protected bool startupDone;

        internal float FullDuration { get { return delay + duration; } }

        /// <summary>Moves the tween to time t (its delay included) and calls OnComplete once the end is reached.</summary>
        internal void Goto(float t)
        {
            if (t > FullDuration) t = FullDuration;
            if (t < 0) t = 0;
            position = t;
            if (t < delay) return;
            if (!startupDone)
            {
                startupDone = true;
                Startup();
            }
            float p = duration <= 0 ? 1 : (t - delay) / duration;
            Apply(p, EaseAt(p));
            if (p >= 1 && !isComplete)
            {
                isComplete = true;
                if (onComplete != null) onComplete();
            }
        }

        internal float EaseAt(float p)
        {
            if (easeCurve != null)
            {
                var keys = easeCurve.keys;
                float last = keys.Length > 0 ? keys[keys.Length - 1].time : 1f;
                return easeCurve.Evaluate(p * last);
            }
            return EaseFunctions.Evaluate(easeType, p);
        }

        /// <summary>Back to the start, as before its first update.</summary>
        internal virtual void Rewind()
        {
            position = 0;
            isComplete = false;
        }

        internal abstract void Startup();
        internal abstract void Apply(float progress, float eased);
    }

    public abstract class Tweener : Tween
    {
        internal Tweener() { easeType = Ease.OutQuad; }

        /// <summary>Makes the tween run from its end value (or, relative, from the current value plus it) to the current value.</summary>
        internal abstract void SetFrom(bool relative);
    }

    public sealed class Sequence : Tween
    {
        struct Item
        {
            public float at;
            public Tween tween;
            public TweenCallback callback;
        }

        readonly List<Item> m_Items = new List<Item>();
        float m_Last = -1f;

        internal Sequence() { easeType = Ease.Linear; }

        internal void Add(float at, Tween tween, TweenCallback callback)
        {
            if (tween != null)
            {
                tween.isSequenced = true;
                DOTween.Remove(tween);
                duration = Mathf.Max(duration, at + tween.FullDuration);
            }
            else duration = Mathf.Max(duration, at);
            m_Items.Add(new Item { at = at, tween = tween, callback = callback });
        }

        internal void Extend(float interval) { duration += interval; }

        internal override void Startup() { }

        internal override void Apply(float progress, float eased)
        {
            float now = eased * duration;
            foreach (var item in m_Items)
            {
                if (now < item.at) continue;
                if (item.tween != null)
                {
                    if (!item.tween.isComplete) item.tween.Goto(now - item.at);
                }
                else if (item.at > m_Last && item.callback != null) item.callback();
            }
            m_Last = now;
        }

        internal override void Rewind()
        {
            for (int i = m_Items.Count - 1; i >= 0; i--)
                if (m_Items[i].tween != null) m_Items[i].tween.Rewind();
            m_Last = -1f;
            base.Rewind();
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        readonly DOGetter<T1> m_Getter;
        readonly DOSetter<T1> m_Setter;
        readonly Func<T1, T1, float, T1> m_Lerp;
        readonly Func<T1, T1, T1> m_Add;
        T1 m_Start, m_End;
        bool m_IsFrom;

        /// <param name="lerp">The value between start and end at an eased progress (which may leave [0, 1]).</param>
        /// <param name="add">The sum of two values (for relative tweens).</param>
        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T1 endValue, float duration, Func<T1, T1, float, T1> lerp, Func<T1, T1, T1> add)
        {
            m_Getter = getter;
            m_Setter = setter;
            m_End = endValue;
            m_Lerp = lerp;
            m_Add = add;
            this.duration = duration;
        }

        internal override void SetFrom(bool relative)
        {
            var current = m_Getter();
            m_Start = relative ? m_Add(current, m_End) : m_End;
            m_End = current;
            m_IsFrom = true;
            m_Setter(m_Start);
        }

        internal override void Startup()
        {
            if (!m_IsFrom) m_Start = m_Getter();
        }

        internal override void Apply(float progress, float eased) { m_Setter(m_Lerp(m_Start, m_End, eased)); }

        internal override void Rewind()
        {
            if (startupDone) m_Setter(m_Start);
            base.Rewind();
        }
    }
}

namespace DG.Tweening.Plugins.Options
{
    public struct FloatOptions { }
    public struct VectorOptions { }
    public struct ColorOptions { }
}
