/*
 * Keeps a stack of inactive, hierarchy-hidden instances of one prefab. Spawn reactivates the most
 * recently despawned instance, or instantiates a fresh copy when the stack is empty, and Despawn
 * hides an instance and pushes it back.
 */
using UnityEngine;
using System.Collections.Generic;
using Transform = UnityEngine.Transform;

public class SimplePool
{
    private readonly Transform prefab;
    private readonly List<Transform> despawned;

    public SimplePool(Transform pooledPrefab, int preload)
    {
        prefab = pooledPrefab;

        despawned = new List<Transform>();
        for (int i = 0; i < preload; i++)
        {
            var instance = Create();

            instance.gameObject.SetActive(false);
            instance.gameObject.hideFlags =  HideFlags.HideInHierarchy;
            despawned.Add(instance);
        }

    }

    public Transform Spawn()
    {
        // When the pool is empty, the new instance is returned as instantiated, with its active
        // state and hideFlags left unchanged.
        if (despawned.Count == 0)
        {
            var instance = Create();
            return instance;
        }

        var lastIndex = despawned.Count - 1;
        var elt = despawned[lastIndex];
        despawned.RemoveAt(lastIndex);
        elt.gameObject.SetActive(true);
        elt.gameObject.hideFlags = HideFlags.None;
        return elt;
    }

    public void Despawn(Transform elt)
    {
        elt.gameObject.SetActive(false);
        elt.gameObject.hideFlags = HideFlags.HideInHierarchy;
        // Nothing checks for repeats, so despawn each instance only once, or Spawn can hand it out
        // twice.
        despawned.Add(elt);
    }

    private Transform Create()
    {
        var instance = Object.Instantiate(prefab);
        return instance;
    }
}
