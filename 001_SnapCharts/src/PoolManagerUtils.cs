using PathologicalGames;
using UnityEngine;

/// <summary>
/// Helpers around PoolManager for objects that may or may not have come from a pool.
/// </summary>
public static class PoolManagerUtils
{
    /// <summary>
    /// Returns the instance to the named pool when that pool spawned it; anything else is destroyed.
    /// </summary>
    public static void TryToDespawn(string poolName, Transform instance, float delay = 0f)
    {
        if (instance == null)
            return;
        SpawnPool pool;
        if (PoolManager.Pools.TryGetValue(poolName, out pool) && pool.IsSpawned(instance))
            pool.Despawn(instance, delay);
        else
            Object.Destroy(instance.gameObject, delay);
    }
}
