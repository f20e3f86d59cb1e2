// Stand-in for Path-o-logical Games' PoolManager (PathologicalGames.PoolManager): the spawn pools of the scene by
// name. BadDespawn is the project's own hook: it is called when a despawned instance still holds a child that
// another pool spawned.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PathologicalGames
{
    public static class PoolManager
    {
        public static readonly SpawnPoolsDict Pools = new SpawnPoolsDict();

        /// <summary>(pool despawning, instance despawned, pool of the child, child still spawned)</summary>
        public static Action<SpawnPool, Transform, SpawnPool, Transform> BadDespawn;
    }

    /// <summary>The spawn pools by pool name; a pool adds itself on Awake and leaves on OnDestroy.</summary>
    public class SpawnPoolsDict : IEnumerable<KeyValuePair<string, SpawnPool>>
    {
        readonly Dictionary<string, SpawnPool> m_Pools = new Dictionary<string, SpawnPool>();

        public SpawnPool this[string key]
        {
            get
            {
                SpawnPool pool;
                if (!m_Pools.TryGetValue(key, out pool))
                    throw new KeyNotFoundException("A Pool with the name '" + key + "' not found. Pools: " + string.Join(", ", m_Pools.Keys));
                return pool;
            }
            set { m_Pools[key] = value; }
        }

        public int Count { get { return m_Pools.Count; } }
        public bool ContainsKey(string poolName) { return m_Pools.ContainsKey(poolName); }
        public bool TryGetValue(string poolName, out SpawnPool spawnPool) { return m_Pools.TryGetValue(poolName, out spawnPool); }

        internal void Add(SpawnPool pool)
        {
            if (m_Pools.ContainsKey(pool.poolName))
            {
                Debug.LogError("A pool with the name '" + pool.poolName + "' already exists.");
                return;
            }
            m_Pools[pool.poolName] = pool;
        }

        internal void Remove(SpawnPool pool)
        {
            SpawnPool kept;
            if (m_Pools.TryGetValue(pool.poolName, out kept) && ReferenceEquals(kept, pool)) m_Pools.Remove(pool.poolName);
        }

        /// <summary>The pool that spawned the instance and holds it now, or null.</summary>
        internal SpawnPool PoolSpawning(Transform instance)
        {
            foreach (var pool in m_Pools.Values)
                if (pool.IsSpawned(instance)) return pool;
            return null;
        }

        public IEnumerator<KeyValuePair<string, SpawnPool>> GetEnumerator() { return m_Pools.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The prefabs of a pool by name.</summary>
    public class PrefabsDict : IEnumerable<KeyValuePair<string, Transform>>
    {
        readonly Dictionary<string, Transform> m_Prefabs = new Dictionary<string, Transform>();

        public Transform this[string key]
        {
            get
            {
                Transform prefab;
                if (!m_Prefabs.TryGetValue(key, out prefab))
                    throw new KeyNotFoundException("A Prefab with the name '" + key + "' not found.");
                return prefab;
            }
            set { m_Prefabs[key] = value; }
        }

        public ICollection<string> Keys { get { return m_Prefabs.Keys; } }
        public int Count { get { return m_Prefabs.Count; } }
        public bool ContainsKey(string prefabName) { return m_Prefabs.ContainsKey(prefabName); }
        public bool TryGetValue(string prefabName, out Transform prefab) { return m_Prefabs.TryGetValue(prefabName, out prefab); }

        internal void Add(string prefabName, Transform prefab) { m_Prefabs[prefabName] = prefab; }

        public IEnumerator<KeyValuePair<string, Transform>> GetEnumerator() { return m_Prefabs.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
