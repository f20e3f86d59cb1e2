// Stand-in for UnityEngine.Events: UnityAction and UnityEvent, the listener lists that uGUI controls raise
// (not Unity's code). Besides the runtime listeners, an event holds the persistent ones that the scene sets
// (UnityEditor.Events.UnityEventTools): a method of a target object, called first; Instantiate copies them
// with the control, their targets inside the copy pointing at the copies.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        struct PersistentCall
        {
            public Object target;
            public MethodInfo method;
        }

        readonly List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public abstract void RemoveAllListeners();

        internal void AddPersistentListener(Delegate call)
        {
            m_PersistentCalls.Add(new PersistentCall { target = (Object)call.Target, method = call.Method });
        }

        /// <summary>The original's persistent listeners, their targets mapped to the copies (Instantiate).</summary>
        internal void CopyPersistentListeners(UnityEventBase original, Func<Object, Object> copyOf)
        {
            foreach (var call in original.m_PersistentCalls)
                m_PersistentCalls.Add(new PersistentCall { target = copyOf(call.target), method = call.method });
        }

        /// <summary>Calls the persistent listeners whose targets are alive, as Unity does before the runtime ones.</summary>
        protected void InvokePersistent(params object[] args)
        {
            foreach (var call in m_PersistentCalls.ToArray())
                if (call.target) call.method.Invoke(call.target, args);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { m_Calls.Add(call); }
        public void RemoveListener(UnityAction call) { m_Calls.Remove(call); }
        public override void RemoveAllListeners() { m_Calls.Clear(); }

        /// <summary>Calls every listener in the order they were added; a listener added meanwhile waits for the next call.</summary>
        public void Invoke()
        {
            InvokePersistent();
            foreach (var call in m_Calls.ToArray()) call();
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { m_Calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { m_Calls.Remove(call); }
        public override void RemoveAllListeners() { m_Calls.Clear(); }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0);
            foreach (var call in m_Calls.ToArray()) call(arg0);
        }
    }
}
