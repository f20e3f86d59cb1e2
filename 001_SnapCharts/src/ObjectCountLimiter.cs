/*
 * Limits how many live instances with the same group name exist in the scene, removing the oldest
 * first. Each instance joins its group's list in a static map on Start or when spawned, and leaves
 * it when despawned or destroyed. When a join pushes the list past MaxInGroup, the entries at the
 * front are removed and despawned through their pool two frames later.
 */
using System.Collections.Generic;
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine;

/// Limits the number of game objects according to a group and a count. Not against
/// object pool but rather an in-memory group of instantiated objects on the current
/// scene.
public class ObjectCountLimiter : MonoBehaviour
{
    [Tooltip( "Prefab pool name" )]
    public string Pool;
    [Tooltip( "Instances with the same group belong together and get deleted FIFO if max is exceeded." )]
    public string Group;
    public int MaxInGroup;

    public static Dictionary<string, List<ObjectCountLimiter>> groupMap = new Dictionary<string, List<ObjectCountLimiter>>();

    /// <summary>
    /// Set while this instance is in its group list, so that Start and OnSpawned cannot add it
    /// twice, and OnDespawned and OnDestroy cannot remove it twice.
    /// </summary>
    bool tracked;

    void Start()
    {
        TryToAdd();
    }

    void OnSpawned()
    {
        TryToAdd();
    }

    void OnDespawned()
    {
        TryToRemove();
    }

    void OnDestroy()
    {
        TryToRemove();
    }

    System.Collections.IEnumerator CoroDespawn( ObjectCountLimiter limiter )
    {
        // Despawn 2 frames later.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        // The instance may have been destroyed or deactivated during the wait, in which case
        // nothing is despawned.
        if ( limiter != null && limiter.gameObject != null && limiter.gameObject.activeInHierarchy )
        {
            PoolManagerUtils.TryToDespawn( limiter.Pool, limiter.transform, 0.0f );
        }
    }

    void TryToAdd()
    {
        if ( !tracked )
        {
            tracked = true;
            List<ObjectCountLimiter> list = null;
            if ( !groupMap.TryGetValue( Group, out list ) )
            {
                list = new List<ObjectCountLimiter>();
                groupMap[ Group ] = list;
            }

            list.Add( this );
            // With MaxInGroup 3, adding a fourth instance removes list[0]. With 0 or less, the
            // instance just added is removed as well. A removed instance keeps tracked set, so its
            // later TryToRemove finds nothing in the list.
            while ( list.Count > MaxInGroup )
            {
                ObjectCountLimiter oldestInstance = list[ 0 ];
                list.RemoveAt( 0 );
                
                if ( oldestInstance != null && oldestInstance.gameObject != null )
                {
                    oldestInstance.StartCoroutine( CoroDespawn( oldestInstance ) );
                }
            }
        }
    }

    void TryToRemove()
    {
        if ( tracked )
        {
            tracked = false;
            List<ObjectCountLimiter> list = null;
            if ( groupMap.TryGetValue( Group, out list ) )
            {
                list.Remove( this );
            }
        }
    }
}
