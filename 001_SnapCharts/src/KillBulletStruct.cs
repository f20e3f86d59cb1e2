using System;
using Copper;
using VeldeNia.Common;

/// <summary>
/// A bullet kill waiting in the entity handler's queue until its time comes. Pooled: Get one, Put
/// it back once handled. Sorts by time.
/// </summary>
public class KillBulletStruct : IComparable<KillBulletStruct>
{
    static readonly ObjectPool<KillBulletStruct> s_pool = new ObjectPool<KillBulletStruct>(() => new KillBulletStruct());

    public BulletId bulletId;
    public KillInfo killInfo;
    public PeerId killingPeerId;
    public float time;

    public static KillBulletStruct Get()
    {
        return s_pool.Get();
    }

    public static void Put(KillBulletStruct kill)
    {
        s_pool.Put(kill);
    }

    public int CompareTo(KillBulletStruct other)
    {
        return time.CompareTo(other.time);
    }
}
