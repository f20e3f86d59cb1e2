using System;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// Events by name. Each listener names an owner GameObject and is dropped once the owner is
/// destroyed, so listeners need no removing; a listener with a null owner stays for good.
/// Broadcast calls the listeners of the name whose handler takes the same argument types, in the
/// order they were added.
/// </summary>
public static class Messenger
{
    class Listener
    {
        public GameObject owner;
        public bool hasOwner;
        public Delegate handler;

        public bool IsDead { get { return hasOwner && owner == null; } }
    }

    static readonly Dictionary<string, List<Listener>> s_listeners = new Dictionary<string, List<Listener>>();

    public static void AddListener(string evt, GameObject owner, Action handler) { Add(evt, owner, handler); }
    public static void AddListener<T>(string evt, GameObject owner, Action<T> handler) { Add(evt, owner, handler); }
    public static void AddListener<T1, T2, T3>(string evt, GameObject owner, Action<T1, T2, T3> handler) { Add(evt, owner, handler); }

    public static void Broadcast(string evt)
    {
        foreach (var handler in Handlers<Action>(evt))
            handler();
    }

    public static void Broadcast<T>(string evt, T a)
    {
        foreach (var handler in Handlers<Action<T>>(evt))
            handler(a);
    }

    public static void Broadcast<T1, T2, T3>(string evt, T1 a, T2 b, T3 c)
    {
        foreach (var handler in Handlers<Action<T1, T2, T3>>(evt))
            handler(a, b, c);
    }

    static void Add(string evt, GameObject owner, Delegate handler)
    {
        List<Listener> list;
        if (!s_listeners.TryGetValue(evt, out list))
        {
            list = new List<Listener>();
            s_listeners[evt] = list;
        }
        list.RemoveAll(l => l.IsDead);
        list.Add(new Listener { owner = owner, hasOwner = (object)owner != null, handler = handler });
    }

    /// <summary>
    /// The live handlers of evt, copied, so handlers may add listeners while being called.
    /// </summary>
    static List<TDelegate> Handlers<TDelegate>(string evt) where TDelegate : class
    {
        var result = new List<TDelegate>();
        List<Listener> list;
        if (!s_listeners.TryGetValue(evt, out list))
            return result;
        list.RemoveAll(l => l.IsDead);
        foreach (var listener in list)
        {
            var handler = listener.handler as TDelegate;
            if (handler != null)
                result.Add(handler);
            else
                Jot.Error("Messenger:", evt, "broadcast as", typeof(TDelegate), "but a listener takes", listener.handler.GetType());
        }
        return result;
    }
}
