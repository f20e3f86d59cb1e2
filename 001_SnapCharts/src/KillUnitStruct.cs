using System;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// A unit kill waiting in the entity handler's queue until its time comes. Pooled: Get one, Put it
/// back once handled. Sorts by time.
/// </summary>
public class KillUnitStruct : IComparable<KillUnitStruct>
{
    static readonly ObjectPool<KillUnitStruct> s_pool = new ObjectPool<KillUnitStruct>(() => new KillUnitStruct());

    public int shortId;
    public GameObject victim;
    public KillInfo killInfo;
    public float time;

    public static KillUnitStruct Get()
    {
        return s_pool.Get();
    }

    public static void Put(KillUnitStruct kill)
    {
        kill.victim = null;
        s_pool.Put(kill);
    }

    public int CompareTo(KillUnitStruct other)
    {
        return time.CompareTo(other.time);
    }
}
