// Stand-in for DOTween's entry point (DG.Tweening.DOTween, DOVirtual): creates tweens and sequences, keeps the
// live ones, and kills or restarts them by target or id.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public enum LogBehaviour { Default, Verbose, ErrorsOnly }

    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity);
    }

    public class DOTween : IDOTweenInit
    {
        static readonly List<Tween> s_Live = new List<Tween>();
        static readonly DOTween s_Instance = new DOTween();

        /// <summary>Kill every tween whose target has been destroyed, and every tween whose setter or callback throws.</summary>
        public static bool useSafeMode = true;
        public static LogBehaviour logBehaviour = LogBehaviour.ErrorsOnly;

        DOTween() { }

        public static IDOTweenInit Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null)
        {
            if (useSafeMode.HasValue) DOTween.useSafeMode = useSafeMode.Value;
            if (logBehaviour.HasValue) DOTween.logBehaviour = logBehaviour.Value;
            TweenRunner.Ensure();
            return s_Instance;
        }

        /// <summary>The stand-in's lists grow as needed; the capacities are only a hint.</summary>
        public IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity)
        {
            if (s_Live.Capacity < tweenersCapacity + sequencesCapacity) s_Live.Capacity = tweenersCapacity + sequencesCapacity;
            return this;
        }

        public static Sequence Sequence() { return Add(new Sequence()); }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Add(new TweenerCore<float, float, FloatOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            return Add(new TweenerCore<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return Add(new TweenerCore<Vector3, Vector3, VectorOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));
        }

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return Add(new TweenerCore<Color, Color, ColorOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));
        }

        /// <summary>Kills the live tweens whose target or id is targetOrId (completing them first if asked); returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            int killed = 0;
            foreach (var t in Matching(targetOrId))
            {
                if (complete) Run(t, t.FullDuration);
                Kill(t);
                killed++;
            }
            return killed;
        }

        /// <summary>Plays the live tweens whose target or id is targetOrId again from their start; returns how many.</summary>
        public static int Restart(object targetOrId, bool includeDelay = true, float changeDelayTo = -1)
        {
            int restarted = 0;
            foreach (var t in Matching(targetOrId))
            {
                if (changeDelayTo >= 0) t.delay = changeDelayTo;
                t.Rewind();
                if (!includeDelay) t.position = t.delay;
                restarted++;
            }
            return restarted;
        }

        static List<Tween> Matching(object targetOrId)
        {
            var found = new List<Tween>();
            if (targetOrId == null) return found;
            foreach (var t in s_Live)
                if (t.active && (Equals(targetOrId, t.target) || Equals(targetOrId, t.id))) found.Add(t);
            return found;
        }

        internal static T Add<T>(T tween) where T : Tween
        {
            TweenRunner.Ensure();
            s_Live.Add(tween);
            return tween;
        }

        internal static void Remove(Tween tween) { s_Live.Remove(tween); }

        internal static void Kill(Tween tween)
        {
            tween.active = false;
            s_Live.Remove(tween);
        }

        /// <summary>Moves a tween to a time; in safe mode a tween whose setter or callback throws is killed, and the error logged.</summary>
        internal static void Run(Tween t, float time)
        {
            if (!useSafeMode) { t.Goto(time); return; }
            try { t.Goto(time); }
            catch (Exception e)
            {
                Debug.LogException(e);
                Kill(t);
            }
        }

        /// <summary>One frame: every live tween moves on by the frame's time (unscaled for SetUpdate(true)); a complete one is killed.</summary>
        internal static void Update()
        {
            foreach (var t in s_Live.ToArray())
            {
                if (!t.active) continue;
                if (useSafeMode && TargetDestroyed(t.target)) { Kill(t); continue; }
                Run(t, t.position + (t.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime));
                if (t.isComplete) Kill(t);
            }
        }

        static bool TargetDestroyed(object target)
        {
            var o = target as UnityEngine.Object;
            return !ReferenceEquals(o, null) && o == null;
        }
    }

    public static class DOVirtual
    {
        /// <summary>Calls back once the delay has passed (in unscaled time unless ignoreTimeScale is false).</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            return DOTween.Sequence().AppendInterval(delay).AppendCallback(callback).SetUpdate(ignoreTimeScale);
        }
    }

    /// <summary>The hidden object whose Update advances the live tweens.</summary>
    internal sealed class TweenRunner : MonoBehaviour
    {
        static TweenRunner s_Runner;

        internal static void Ensure()
        {
            if (s_Runner != null) return;
            var go = new GameObject("[DOTween]");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            s_Runner = go.AddComponent<TweenRunner>();
        }

        void Update() { DOTween.Update(); }
    }
}
