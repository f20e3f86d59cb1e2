/*
 * Spawns pooled effects parented to Parent and tracks them until each one's AutoDespawn fires.
 * When the parent is despawned, OnParentDespawn unparents the tracked effects so they keep their
 * own timed despawn instead of leaving with the parent.
 */
using System.Collections.Generic;
using PathologicalGames;
using UnityEngine;

public class AutoDespawnHolder
{
    public Transform Parent;

    readonly List<AutoDespawn> pendingDespawns = new List<AutoDespawn>();

    public void SpawnAutoDespawnEffect(string poolName, string prefabName)
    {
        var pool = PoolManager.Pools[poolName];
        var prefab = pool.prefabs[prefabName];

        var spawn = pool.Spawn(prefab, Parent.position, Parent.rotation);
        spawn.SetParent(Parent);

        var autoDespawn = spawn.GetComponent<AutoDespawn>();
        autoDespawn.Despawned += OnTimedDespawn;
        pendingDespawns.Add(autoDespawn);
    }

    public void OnParentDespawn()
    {
        for (int i = 0; i < pendingDespawns.Count; i++)
        {
            var timedDespawn = pendingDespawns[i];
            timedDespawn.transform.SetParent(null);
        }

        pendingDespawns.Clear();
    }

    void OnTimedDespawn(AutoDespawn despawnedEffect)
    {
        pendingDespawns.Remove(despawnedEffect);
    }
}
