using UnityEngine;
using PathologicalGames;

namespace PathologicalGames {
    public class SpawnedRoot : MonoBehaviour {
        public bool IsDespawned;

        /// <summary>
        /// Pool recorded by the first OnSpawned; null means no spawn has been seen since the last
        /// despawn.
        /// </summary>
        private SpawnPool m_pool;

        void OnSpawned( SpawnPool pool ) {
            // Only the first spawn message is kept; later ones leave the pool and flag unchanged
            // while a pool is held.
            if( null == m_pool ) {
                m_pool = pool;
                IsDespawned = false;
            }
        }

        void OnDespawned() {
            if( IsDespawned ) {
                return;
            }

            if( null == m_pool ) {
                Debug.LogError( "Attempting to despawn SpawnedRoot which has not received a corresponding OnSpawned event " + gameObject );
                return;
            }

            VeldeNia.Common.Jot.Warn( "double-despawning", gameObject.name, "back to", m_pool.name, "from parent", gameObject.transform.parent.gameObject.name );
            // Set before calling Despawn, so any OnDespawned reached again during that call
            // returns at the first check.
            IsDespawned = true;
            m_pool.Despawn( transform );
            // Cleared so the next OnSpawned records its pool again; until then, another despawn
            // is ignored.
            m_pool = null;
        }
    }
}
