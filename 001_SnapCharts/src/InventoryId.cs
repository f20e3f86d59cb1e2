/*
 * Value type that wraps a string identifier, so inventory IDs are compared, hashed and printed by
 * that string. A null string marks the invalid None ID.
 */
using System;

public struct InventoryId : IEquatable<InventoryId>
{
    private string m_id;

    private InventoryId(string id)
    {
        m_id = id;
    }

    public static InventoryId Create(string id)
    {
        return new InventoryId(id);
    }

    /// <summary>
    /// None holds a null string, so IsValid is false, Length is 0, ToString returns null and
    /// GetHashCode returns 0. Create(null) yields an ID equal to None.
    /// </summary>
    public static InventoryId None = new InventoryId(null);

    public bool Equals(InventoryId other)
    {
        // Ordinal string equality, under which two null IDs are equal.
        return m_id == other.m_id;
    }

    public override bool Equals(object obj)
    {
        if (base.Equals(obj))
        {
            return true;
        }

        if (!(obj is InventoryId))
        {
            return false;
        }

        return Equals((InventoryId)obj);
    }

    public override int GetHashCode()
    {
        if (m_id == null)
        {
            return 0;
        }

        return m_id.GetHashCode();
    }

    public bool IsValid
    {
        get
        {
            return m_id != null;
        }
    }

    public static bool operator ==(InventoryId a, InventoryId b)
    {
        return a.m_id == b.m_id;
    }

    public static bool operator !=(InventoryId a, InventoryId b)
    {
        return a.m_id != b.m_id;
    }

    public override string ToString()
    {
        return m_id;
    }

    public int Length
    {
        get
        {
            return m_id != null ? m_id.Length : 0;
        }
    }
}
