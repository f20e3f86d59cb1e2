/*
 * Holds the network-side record of one spawned unit: its prefab, short id, entity and game object,
 * owning peer, team, life state, spawn time, pose and gun mounts. Equality and hashing use only
 * shortId, so two records with the same shortId count as the same key in a dictionary or set,
 * whatever their other fields hold.
 */
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;

public class NetworkUnitRecord
{
    public int prefabId;
    public int shortId;
    public Entity entity;
    public GameObject gameObject;
    public Copper.PeerId playerAuthority;
    public Team team;
    public bool isDead;
    public float spawnTime;
    public Vector2 position;
    public float rotation;
    public string templateName;
    public List<GunMountInfo> gunMounts = new List<GunMountInfo>();

    /// <summary>
    /// The entity must not be null, because templateName and gameObject are read from it here;
    /// position, rotation and gun mounts keep their defaults until set later.
    /// </summary>
    public NetworkUnitRecord(int _prefabId, int _shortId, Entity _entity, Copper.PeerId _playerAuthority, Team _team, float _spawnTime)
    {
        prefabId = _prefabId;
        entity = _entity;
        templateName = entity.templateName;
        gameObject = _entity.gameObject;
        shortId = _shortId;
        playerAuthority = _playerAuthority;
        team = _team;
        isDead = false;
        spawnTime = _spawnTime;
    }

    /// <summary>
    /// Replaces the mount list instead of appending to it, so a null argument leaves the record
    /// with no mounts.
    /// </summary>
    public void SetGunMounts(IList<GunMountInfo> mounts)
    {
        gunMounts.Clear();
        if (mounts == null)
        {
            return;
        }
        gunMounts.AddRange(mounts);
    }

    public override string ToString()
    {
        return "[" + prefabId + "," + entity + "," + shortId + "," + playerAuthority + "," + team + "," + isDead + "]";
    }

    /// <summary>
    /// Any record with a matching shortId is equal, even when its entity, team or prefab differs;
    /// this matches GetHashCode below, which hashes only shortId.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (!(obj is NetworkUnitRecord))
        {
            return false;
        }
        var r = obj as NetworkUnitRecord;
        return shortId == r.shortId;
    }

    public override int GetHashCode()
    {
        return shortId.GetHashCode();
    }
}
