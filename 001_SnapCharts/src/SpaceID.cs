/*
 * Defines a value key for a map space or unit, compared on baseId and isHall together, and a spawn
 * request that places an entity recipe at a position under a parent space and, optionally, a
 * parent request.
 */
using UnityEngine;

public struct SpaceID : System.IEquatable<SpaceID>
{
    public static readonly SpaceID None = new SpaceID { baseId = 0, isHall = false };
    public uint baseId; // map local id for spaces, this is entity sid for a unit
    public bool isHall; // only relevant for spaces... could use the high bit of baseId instead

    public SpaceID(uint baseId, bool isHall = false)
    {
        this.baseId = baseId;
        this.isHall = isHall;
    }

    public bool Equals(SpaceID other)
    {
        return (this.baseId == other.baseId) && (this.isHall == other.isHall);
    }

    public override bool Equals(object obj)
    {
        if (base.Equals(obj))
        {
            return true;
        }

        if (obj is SpaceID)
        {
            return Equals((SpaceID)obj);
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Every baseId of 0 hashes to 0 whatever isHall is, which is allowed since equal values
        // still share a hash.
        if (baseId == 0)
        {
            return 0;
        }

        // Halls negate the hash, so for example Hall5 and Room5 get different hashes.
        return isHall ? -baseId.GetHashCode() : baseId.GetHashCode();
    }

    public static bool operator ==(SpaceID a, SpaceID b)
    {
        return (a.baseId == b.baseId) && (a.isHall == b.isHall);
    }

    public static bool operator !=(SpaceID a, SpaceID b)
    {
        return (a.baseId != b.baseId) || (a.isHall != b.isHall);
    }

    public override string ToString()
    {
        if (isHall)
        {
            // Gives, for example, Hall7 or Room7.
            return "Hall" + baseId;
        }
        return "Room" + baseId;
    }
}

public class LayoutSpawnRequest
{
    public EntityRecipe entityRecipe;
    /// <summary>
    /// Not set by the constructor.
    /// </summary>
    public string type;
    public Vector2 position;
    public SpaceID parentSpace;
    /// <summary>
    /// Points to another request, so requests can form a chain that ends at one with a null parent.
    /// </summary>
    public LayoutSpawnRequest parentUnit;

    public LayoutSpawnRequest(EntityRecipe entityRecipe, Vector2 position, SpaceID parentSpace, LayoutSpawnRequest parentUnit = null)
    {
        this.entityRecipe = entityRecipe;
        this.position = position;
        this.parentSpace = parentSpace;
        this.parentUnit = parentUnit;
    }
}
