// Stand-in for Path-o-logical Games' SpawnPool (PathologicalGames.SpawnPool): a working pool by name. Spawn
// reuses a despawned instance of the prefab or instantiates a new one, activates it and sends OnSpawned(pool);
// Despawn sends OnDespawned, deactivates the instance and keeps it under the pool for the next Spawn.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PathologicalGames
{
    public class SpawnPool : MonoBehaviour
    {
        /// <summary>The name the pool is found by in PoolManager.Pools; the GameObject's name when left empty.</summary>
        public string poolName = "";
        /// <summary>For the scene: prefabs the pool knows from the start (named by their GameObject).</summary>
        public List<Transform> preloadPrefabs = new List<Transform>();

        public readonly PrefabsDict prefabs = new PrefabsDict();

        readonly Dictionary<Transform, List<Transform>> m_Despawned = new Dictionary<Transform, List<Transform>>();
        readonly Dictionary<Transform, Transform> m_PrefabOf = new Dictionary<Transform, Transform>();

        /// <summary>The transform that holds the pool's instances.</summary>
        public Transform group { get { return transform; } }

        void Awake()
        {
            if (string.IsNullOrEmpty(poolName)) poolName = gameObject.name;
            foreach (var prefab in preloadPrefabs)
                if (prefab != null) prefabs.Add(prefab.name, prefab);
            PoolManager.Pools.Add(this);
        }

        void OnDestroy() { PoolManager.Pools.Remove(this); }

        public Transform Spawn(Transform prefab) { return Spawn(prefab, prefab.localPosition, prefab.localRotation, null, false); }
        public Transform Spawn(Transform prefab, Transform parent) { return Spawn(prefab, prefab.localPosition, prefab.localRotation, parent, false); }
        public Transform Spawn(Transform prefab, Vector3 pos, Quaternion rot) { return Spawn(prefab, pos, rot, null, true); }
        public Transform Spawn(Transform prefab, Vector3 pos, Quaternion rot, Transform parent) { return Spawn(prefab, pos, rot, parent, true); }
        public Transform Spawn(GameObject prefab) { return Spawn(prefab.transform); }
        public Transform Spawn(GameObject prefab, Transform parent) { return Spawn(prefab.transform, parent); }
        public Transform Spawn(GameObject prefab, Vector3 pos, Quaternion rot) { return Spawn(prefab.transform, pos, rot); }
        public Transform Spawn(GameObject prefab, Vector3 pos, Quaternion rot, Transform parent) { return Spawn(prefab.transform, pos, rot, parent); }
        public Transform Spawn(string prefabName) { return Spawn(prefabs[prefabName]); }
        public Transform Spawn(string prefabName, Transform parent) { return Spawn(prefabs[prefabName], parent); }
        public Transform Spawn(string prefabName, Vector3 pos, Quaternion rot) { return Spawn(prefabs[prefabName], pos, rot); }

        /// <summary>Places the instance under the parent (the pool's group when none): at pos/rot in the world, or where the prefab sits locally.</summary>
        Transform Spawn(Transform prefab, Vector3 pos, Quaternion rot, Transform parent, bool placed)
        {
            List<Transform> free;
            if (!m_Despawned.TryGetValue(prefab, out free))
            {
                free = new List<Transform>();
                m_Despawned[prefab] = free;
                if (!prefabs.ContainsKey(prefab.name)) prefabs.Add(prefab.name, prefab);
            }
            free.RemoveAll(t => t == null);

            var under = parent != null ? parent : group;
            Transform instance;
            if (free.Count > 0)
            {
                instance = free[free.Count - 1];
                free.RemoveAt(free.Count - 1);
                instance.SetParent(under, false);
                if (placed)
                {
                    instance.position = pos;
                    instance.rotation = rot;
                }
                else
                {
                    instance.localPosition = pos;
                    instance.localRotation = rot;
                }
                instance.localScale = prefab.localScale;
                instance.gameObject.SetActive(true);
            }
            else
            {
                // a prefab kept inactive gives an inactive copy: spawning makes it active
                instance = placed ? Object.Instantiate(prefab, pos, rot, under) : Object.Instantiate(prefab, under);
                instance.gameObject.SetActive(true);
            }
            m_PrefabOf[instance] = prefab;

            instance.gameObject.BroadcastMessage("OnSpawned", this, SendMessageOptions.DontRequireReceiver);
            return instance;
        }

        public bool IsSpawned(Transform instance) { return instance != null && m_PrefabOf.ContainsKey(instance); }

        public void Despawn(Transform instance)
        {
            Transform prefab;
            if (instance == null || !m_PrefabOf.TryGetValue(instance, out prefab))
            {
                Debug.LogError("SpawnPool " + poolName + ": " + (instance == null ? "null" : instance.name) + " wasn't spawned from this pool.");
                return;
            }
            m_PrefabOf.Remove(instance);

            instance.gameObject.BroadcastMessage("OnDespawned", SendMessageOptions.DontRequireReceiver);
            ReportSpawnedChildren(instance, instance);
            instance.gameObject.SetActive(false);
            instance.SetParent(group, false);
            m_Despawned[prefab].Add(instance);
        }

        public void Despawn(Transform instance, Transform parent)
        {
            Despawn(instance);
            if (instance != null && !IsSpawned(instance)) instance.SetParent(parent, false);
        }

        public void Despawn(Transform instance, float seconds)
        {
            if (!IsSpawned(instance))
            {
                Despawn(instance);
                return;
            }
            StartCoroutine(DespawnAfter(instance, seconds));
        }

        IEnumerator DespawnAfter(Transform instance, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (IsSpawned(instance)) Despawn(instance);
        }

        /// <summary>Calls PoolManager.BadDespawn for each child, at any depth, that another pool spawned and still holds
        /// after OnDespawned has gone round (a child with a SpawnedRoot has gone back to its pool by then).</summary>
        void ReportSpawnedChildren(Transform root, Transform t)
        {
            foreach (Transform child in t)
            {
                var other = PoolManager.Pools.PoolSpawning(child);
                if (other != null && other != this && PoolManager.BadDespawn != null)
                    PoolManager.BadDespawn(this, root, other, child);
                ReportSpawnedChildren(root, child);
            }
        }
    }
}
