/*
 * Returns its object to the named pool lifetime seconds after each spawn, and on despawn notifies
 * listeners once, then drops them so a reused instance starts with none.
 */
using System;
using PathologicalGames;
using UnityEngine;

public class AutoDespawn : MonoBehaviour
{
    public float lifetime = 1f;
    public string poolName = "PFX";

    public event Action<AutoDespawn> Despawned;

    void OnSpawned()
    {
        PoolManager.Pools[poolName].Despawn(transform, lifetime);
    }

    void OnDespawned()
    {
        if (Despawned != null)
        {
            Despawned(this);
            Despawned = null;
        }
    }
}
