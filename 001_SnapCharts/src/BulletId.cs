using System;

/// <summary>
/// Names a bullet: the short id of the unit that fired it (high 32 bits) and that unit's bullet
/// counter (low 32 bits).
/// </summary>
public struct BulletId : IEquatable<BulletId>
{
    public readonly ulong id;

    public BulletId(ulong id)
    {
        this.id = id;
    }

    public BulletId(int ownerId, int counter)
    {
        this.id = ((ulong)(uint)ownerId << 32) | (uint)counter;
    }

    public int ownerId { get { return (int)(id >> 32); } }

    public int counter { get { return (int)(uint)id; } }

    public bool Equals(BulletId other)
    {
        return id == other.id;
    }

    public override bool Equals(object obj)
    {
        return obj is BulletId && Equals((BulletId)obj);
    }

    public override int GetHashCode()
    {
        return id.GetHashCode();
    }

    public static bool operator ==(BulletId a, BulletId b)
    {
        return a.id == b.id;
    }

    public static bool operator !=(BulletId a, BulletId b)
    {
        return a.id != b.id;
    }

    public override string ToString()
    {
        return "Bullet(" + ownerId + ":" + counter + ")";
    }
}
