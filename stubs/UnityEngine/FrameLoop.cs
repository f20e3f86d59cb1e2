// The stand-in's frame loop: it plays the part of Unity's player loop. Host and tests call it;
// one Frame() call runs one frame, Run() loops until Application.Quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class FrameLoop
    {
        internal static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
        internal static int s_MainThread = Thread.CurrentThread.ManagedThreadId;
        internal static bool s_QuitRequested;

        /// <summary>Raised after each FixedUpdate step (the physics stand-in hooks in here).</summary>
        internal static event Action FixedStepDone;

        static readonly Queue<Action> s_Posted = new Queue<Action>();

        public static bool QuitRequested { get { return s_QuitRequested; } }

        /// <summary>For the stand-ins: runs work from another thread on the main thread, at the start of the next frame.</summary>
        internal static void Post(Action action) { lock (s_Posted) s_Posted.Enqueue(action); }

        /// <summary>Runs one frame: fixed steps, Start, Update, coroutines, LateUpdate, end of frame, destruction.</summary>
        public static void Frame()
        {
            s_MainThread = Thread.CurrentThread.ManagedThreadId;
            Time.BeginFrame();
            for (;;)
            {
                Action posted;
                lock (s_Posted) { if (s_Posted.Count == 0) break; posted = s_Posted.Dequeue(); }
                posted();
            }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixed();
                Broadcast("FixedUpdate");
                if (FixedStepDone != null) FixedStepDone();
                Scheduler.Resume(Scheduler.Phase.Fixed);
                Time.EndFixed();
            }
            StartNew();
            Broadcast("Update");
            Scheduler.Resume(Scheduler.Phase.Update);
            // what the updates made starts before the late updates, as Unity's delayed start does
            StartNew();
            Broadcast("LateUpdate");
            Scheduler.Resume(Scheduler.Phase.EndOfFrame);
            ProcessDestroyQueue();
        }

        /// <summary>Runs frames until Application.Quit, paced to Application.targetFrameRate (60 when unset), then quits.</summary>
        public static void Run()
        {
            while (!s_QuitRequested)
            {
                var start = Time.realtimeSinceStartup;
                Frame();
                // When targetFrameRate is unset (Unity's -1), Unity runs desktop players uncapped
                // unless vsync limits them; this stub always paces such frames to 60 per second.
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                var left = 1f / rate - (Time.realtimeSinceStartup - start);
                if (left > 0) Thread.Sleep((int)(left * 1000));
            }
            Shutdown();
        }

        /// <summary>Sends OnApplicationQuit, then destroys every object, as Unity does when the player exits.</summary>
        public static void Shutdown()
        {
            foreach (var b in Live()) Messages.Send(b, "OnApplicationQuit");
            foreach (var go in GameObject.s_All.ToArray())
                if (go && go.transform.parent == null) Object.DestroyImmediate(go);
            s_DestroyQueue.Clear();
            s_QuitRequested = false;
        }

        static void StartNew()
        {
            foreach (var b in Live())
                if (!b.m_Started && b.m_Awoken && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    Messages.Send(b, "Start");
                }
        }

        static IEnumerable<Behaviour> Live() { return s_Behaviours.ToArray().Where(b => b); }

        static void Broadcast(string message)
        {
            foreach (var b in Live())
                if (b.m_Started && b.isActiveAndEnabled) Messages.Send(b, message);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        static void ProcessDestroyQueue()
        {
            var due = s_DestroyQueue.Where(e => e.Value <= Time.time).ToList();
            foreach (var e in due)
            {
                s_DestroyQueue.Remove(e);
                if (e.Key) e.Key.DestroyNow();
            }
        }
    }

    /// <summary>Calls Unity's messages (Awake, OnEnable, Update...) by name, private or public, on the most derived declaration.</summary>
    internal static class Messages
    {
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_Cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            MethodInfo m;
            if (!s_Cache.TryGetValue(key, out m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition)
                        .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                s_Cache[key] = m;
            }
            return m;
        }

        public static bool Has(object target, string name) { return Find(target.GetType(), name) != null; }

        /// <summary>Calls the message and returns what it returns; exceptions are logged, as Unity does.</summary>
        public static object Call(object target, string name, object arg)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        /// <summary>Sends a message; a message that returns IEnumerator runs as a coroutine.</summary>
        public static bool Send(object target, string name, object arg = null)
        {
            if (Find(target.GetType(), name) == null) return false;
            var result = Call(target, name, arg) as IEnumerator;
            var mb = target as MonoBehaviour;
            // Any message returning IEnumerator, Update or OnEnable too, runs as a coroutine here;
            // Unity lets only some messages, such as Start, be coroutines and reports the others
            // as script errors.
            if (result != null && mb != null) mb.StartCoroutine(result);
            return true;
        }
    }

    /// <summary>The order of Awake, OnEnable, OnDisable and OnDestroy as objects are added, activated, enabled and destroyed.</summary>
    internal static class Lifecycle
    {
        public static void ComponentAdded(Component c)
        {
            var b = c as Behaviour;
            if (b == null) return;
            FrameLoop.s_Behaviours.Add(b);
            if (c.gameObject.activeInHierarchy) Activate(b);
        }

        static void Activate(Behaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Messages.Send(b, "Awake");
            }
            if (b && b.enabled && !b.m_OnEnableSent && b.gameObject.activeInHierarchy)
            {
                b.m_OnEnableSent = true;
                Messages.Send(b, "OnEnable");
            }
        }

        static void Deactivate(Behaviour b)
        {
            if (b.m_OnEnableSent)
            {
                b.m_OnEnableSent = false;
                Messages.Send(b, "OnDisable");
            }
        }

        public static void EnabledChanged(Behaviour b)
        {
            if (!b.gameObject.activeInHierarchy) return;
            if (b.enabled) Activate(b);
            else Deactivate(b);
        }

        public static void HierarchyActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var g in Subtree(go))
                foreach (var c in g.m_Components.ToArray())
                {
                    var b = c as Behaviour;
                    if (b == null || !b) continue;
                    if (now) Activate(b);
                    else
                    {
                        Deactivate(b);
                        if (b is MonoBehaviour) Scheduler.StopAll((MonoBehaviour)b);
                    }
                }
        }

        static IEnumerable<GameObject> Subtree(GameObject go)
        {
            // a child that is inactive itself doesn't change with its parent
            yield return go;
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf)
                    foreach (var g in Subtree(child.gameObject)) yield return g;
        }

        public static void Destroying(Object obj)
        {
            var comps = obj is GameObject ? ((GameObject)obj).m_Components.ToArray() : new[] { (Component)obj };
            foreach (var c in comps)
            {
                var b = c as Behaviour;
                if (b == null || !b) continue;
                Deactivate(b);
                if (b.m_Awoken) Messages.Send(b, "OnDestroy");
                if (b is MonoBehaviour) { Scheduler.StopAll((MonoBehaviour)b); Scheduler.CancelInvoke((MonoBehaviour)b, null); }
                FrameLoop.s_Behaviours.Remove(b);
            }
        }
    }

    /// <summary>Runs coroutines and Invoke timers.</summary>
    internal static class Scheduler
    {
        public enum Phase { Fixed, Update, EndOfFrame }
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        class Timer { public MonoBehaviour owner; public string method; public float at, repeat; }
        static readonly List<Timer> s_Timers = new List<Timer>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Root = routine };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_Running) if (co.m_Owner == (object)owner && co.m_Root == routine) co.m_Stopped = true;
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_Running) if (co.m_Owner == (object)owner) co.m_Stopped = true;
        }

        static void Step(Coroutine co)
        {
            co.m_Wait = null;
            while (!co.m_Stopped)
            {
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Stopped = true;
                    break;
                }
                if (co.m_Stopped) break;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { co.m_Done = true; break; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator) { co.m_Stack.Push((IEnumerator)y); continue; }
                var inner = y as Coroutine;
                if (inner != null && (inner.m_Done || inner.m_Stopped)) continue;
                co.m_Wait = y;
                co.m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds) co.m_Deadline = Time.time + ((WaitForSeconds)y).m_Seconds;
                return;
            }
            s_Running.Remove(co);
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            var w = co.m_Wait;
            if (w is WaitForFixedUpdate) return phase == Phase.Fixed;
            if (w is WaitForEndOfFrame) return phase == Phase.EndOfFrame;
            if (phase != Phase.Update || co.m_YieldFrame >= Time.frameCount) return false;
            if (w is WaitForSeconds) return Time.time >= co.m_Deadline;
            if (w is Coroutine) return ((Coroutine)w).m_Done || ((Coroutine)w).m_Stopped;
            if (w is AsyncOperation) return ((AsyncOperation)w).isDone;
            return true;
        }

        public static void Resume(Phase phase)
        {
            foreach (var co in s_Running.ToArray())
            {
                if (co.m_Stopped || !co.m_Owner) { co.m_Stopped = true; s_Running.Remove(co); continue; }
                if (Ready(co, phase)) Step(co);
            }
            if (phase == Phase.Update) RunTimers();
        }

        public static void Invoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_Timers.Add(new Timer { owner = owner, method = method, at = Time.time + time, repeat = repeat });
        }

        public static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_Timers.RemoveAll(t => t.owner == (object)owner && (method == null || t.method == method));
        }

        public static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return s_Timers.Any(t => t.owner == (object)owner && t.method == method);
        }

        static void RunTimers()
        {
            foreach (var t in s_Timers.ToArray())
            {
                if (!t.owner) { s_Timers.Remove(t); continue; }
                if (t.at > Time.time || !t.owner.isActiveAndEnabled) continue;
                if (t.repeat > 0) t.at += t.repeat; else s_Timers.Remove(t);
                Messages.Call(t.owner, t.method, null);
            }
        }
    }
}
