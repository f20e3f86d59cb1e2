using System;
using Copper;
using Lidgren.Network;
using VeldeNia.Common;

/// <summary>
/// A unit spawn waiting in the entity handler's queue until its spawn time comes: the decoded
/// form of an EntitySpawnStruct (template name and team instead of their hashes). Pooled: Get
/// one, Put it back once handled. Sorts by spawn time.
/// </summary>
public class SpawnUnitStruct : IComparable<SpawnUnitStruct>
{
    static readonly ObjectPool<SpawnUnitStruct> s_pool = new ObjectPool<SpawnUnitStruct>(() => new SpawnUnitStruct());

    public int prefabId;
    public string templateName;
    public int shortId;
    public PeerId playerAuthority;
    public Team team;
    public NetBuffer entOptions;
    public FieldUpdate fields;
    public float spawnTime;
    public short artReplacement;
    public int parentShortId;

    public static SpawnUnitStruct Get()
    {
        return s_pool.Get();
    }

    public static void Put(SpawnUnitStruct spawn)
    {
        spawn.templateName = null;
        spawn.team = null;
        spawn.entOptions = null;
        spawn.fields = null;
        s_pool.Put(spawn);
    }

    public int CompareTo(SpawnUnitStruct other)
    {
        return spawnTime.CompareTo(other.spawnTime);
    }
}
