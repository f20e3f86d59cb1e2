/*
 * Holds one peer's visibility state. visibleEnts is the current set, and each change is queued in
 * order in batchedAdds or batchedRemoves. The caller acknowledges queued changes from the front
 * with AckAdds and AckRemoves, and acked adds move into ackedEnts. An entity that drifts out of
 * view is removed only after several consecutive remove requests, counted in requestedRemoves.
 * Instances come from a static pool, one per TRemovalInfo, and Put resets the collections before
 * reuse.
 */
using Copper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PVS
{
    public class ViewpointDescriptor<TRemovalInfo>
    {
        public PeerId peerId;

        public UnityEngine.Vector3 position;
        public float viewingRadius = 0f;

        // replicated from client
        public Dictionary<int/*shortId*/, EntityDescriptor> visibleEnts = new Dictionary<int, EntityDescriptor>( 200 );

        // never replicated, or compared
        public HashSet<int> ackedEnts = new HashSet<int>();
        /// <summary>
        /// Kept in the order the adds happened, because AckAdds consumes acknowledgements from the
        /// front.
        /// </summary>
        public List<int/*shortId*/> batchedAdds = new List<int>( 20 );
        public List<RemoveRequest> batchedRemoves = new List<RemoveRequest>( 20 );
        public HashSet<int/*shortId*/> distantEnts = new HashSet<int>();

        /// <summary>
        /// Number of consecutive failed visibility passes before removal. Only countdowns that
        /// start after a change use the new value.
        /// </summary>
        public int numRemoveRequestsBeforeRemoving = 10;
        /// <summary>
        /// Remaining remove requests per entity. An entry exists only while a countdown is in
        /// progress.
        /// </summary>
        Dictionary<int/*shortId*/, int/*numRequests*/> requestedRemoves = new Dictionary<int, int>( 20 );
        public struct RemoveRequest
        {
            public int shortId;
            public TRemovalInfo removalInfo;
        }

        /// <summary>
        /// Clamped to the queue length. Example: with 3 queued adds, AckAdds(5) moves all 3 into
        /// ackedEnts and leaves the queue empty.
        /// </summary>
        public void AckAdds( int numAdds )
        {
            var numAdded = Math.Min( batchedAdds.Count, numAdds );
            for( int i = 0; i < numAdded; ++i )
            {
                ackedEnts.Add( batchedAdds[i] );
            }
            batchedAdds.RemoveRange( 0, numAdded );
        }

        /// <summary>
        /// Acked removes are simply dropped; no record of them is kept.
        /// </summary>
        public void AckRemoves( int numRemoves )
        {
            var numRemoved = Math.Min( batchedRemoves.Count, numRemoves );
            batchedRemoves.RemoveRange( 0, numRemoved );
        }

        /// <summary>
        /// Does nothing if the entity is already visible.
        /// </summary>
        public void AddEntity( EntityDescriptor ed )
        {
            var entId = ed.shortId;
            if( !visibleEnts.ContainsKey( entId ) )
            {
                // if we've got it in the batchRemove queue, just remove it
                var removedIndex = this.FindRemoved( entId );
                // A removal still waiting in the queue is cancelled, and the id goes back into
                // ackedEnts without a new add being queued.
                if( removedIndex >= 0 )
                {
                    batchedRemoves.RemoveAt( removedIndex );
                    ackedEnts.Add( entId );
                }
                else
                {
                    batchedAdds.Add( entId );
                }

                visibleEnts.Add( entId, ed );
            }
        }

        /// <summary>
        /// Linear search returning the first matching index, or -1.
        /// </summary>
        static int FindIndex( List<int> l, int shortId )
        {
            var count = l.Count;
            for( int i = 0; i < count; ++i )
            {
                if( l[i] == shortId )
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Linear search over queued removes by shortId, returning the first match or -1.
        /// </summary>
        public int FindRemoved( int shortId )
        {
            var count = batchedRemoves.Count;
            for( int i = 0; i < count; ++i )
            {
                if( batchedRemoves[i].shortId == shortId )
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// If the add is still in batchedAdds, the add is dropped and no remove is queued.
        /// Otherwise a remove carrying removalInfo is queued. Any removal countdown is cleared
        /// either way, even when the entity was not visible.
        /// </summary>
        public void RemoveEntity( EntityDescriptor ed, TRemovalInfo removalInfo )
        {
            var entId = ed.shortId;
            if( visibleEnts.ContainsKey( entId ) )
            {
                var batchedAddIndex = FindIndex( batchedAdds, entId );
                if( batchedAddIndex >= 0 )
                {
                    batchedAdds.RemoveAt( batchedAddIndex );
                }
                else
                {
                    var rr = new RemoveRequest();
                    rr.shortId = entId;
                    rr.removalInfo = removalInfo;
                    batchedRemoves.Add( rr );
                }
                visibleEnts.Remove( entId );
                ackedEnts.Remove( entId );
            }
            requestedRemoves.Remove( entId );
        }

        /// <summary>
        /// Counts down from numRemoveRequestsBeforeRemoving. Example with 10: the first call stores
        /// 9, and the tenth call reaches 0 and removes the entity with default(TRemovalInfo).
        /// Entities that are not visible are ignored.
        /// </summary>
        internal void MakeRemoveRequest( EntityDescriptor ed )
        {
            var entId = ed.shortId;
            if( visibleEnts.ContainsKey( entId ) )
            {
                int numRequests;
                if( !requestedRemoves.TryGetValue( entId, out numRequests ) )
                    numRequests = numRemoveRequestsBeforeRemoving;
                numRequests--;
                if( numRequests <= 0 )
                {
                    RemoveEntity( ed, default( TRemovalInfo ) );
                }
                else
                {
                    requestedRemoves[entId] = numRequests;
                }
            }
        }

        internal void ClearRemoveRequest( EntityDescriptor ed )
        {
            requestedRemoves.Remove( ed.shortId );
        }

        internal bool HasRemoveRequest( EntityDescriptor ed )
        {
            return requestedRemoves.ContainsKey( ed.shortId );
        }

        public override string ToString()
        {
            return string.Format( "VD({0}, {1})", peerId, visibleEnts.Count );
        }


        #region DEBUG STUFF

        /// <summary>
        /// Empties every collection, but leaves peerId, position, viewingRadius and
        /// numRemoveRequestsBeforeRemoving as they were.
        /// </summary>
        public void Reset()
        {
            visibleEnts.Clear();
            distantEnts.Clear();
            batchedAdds.Clear();
            batchedRemoves.Clear();
            requestedRemoves.Clear();
            ackedEnts.Clear();
        }

        #endregion


        #region POOL

        /// <summary>
        /// The pool is static in a generic class, so each TRemovalInfo has its own pool, and each
        /// pool is prefilled with 128 instances.
        /// </summary>
        static List<ViewpointDescriptor<TRemovalInfo>> s_pool;
        static ViewpointDescriptor()
        {
            s_pool = new List<ViewpointDescriptor<TRemovalInfo>>();
            for( int i = 0; i < 128; ++i )
            {
                s_pool.Add( new ViewpointDescriptor<TRemovalInfo>() );
            }
        }

        /// <summary>
        /// Takes from the end of the list, so the most recently returned instance is reused first.
        /// When the pool is empty, it returns a new instance and adds 16 spares.
        /// </summary>
        public static ViewpointDescriptor<TRemovalInfo> Get()
        {
            if( s_pool.Count == 0 )
            {
                var ret = new ViewpointDescriptor<TRemovalInfo>();
                for( int i = 0; i < 16; ++i )
                {
                    s_pool.Add( new ViewpointDescriptor<TRemovalInfo>() );
                }
                return ret;
            }
            else
            {
                var lastIndex = s_pool.Count - 1;
                var ret = s_pool[lastIndex];
                s_pool.RemoveAt( lastIndex );
                return ret;
            }
        }

        /// <summary>
        /// Resets before pooling, so AddViewpoint's clean-state checks pass on reuse. Nothing stops
        /// the same instance from being put twice.
        /// </summary>
        public static void Put( ViewpointDescriptor<TRemovalInfo> vd )
        {
            vd.Reset();
            s_pool.Add( vd );
        }

        #endregion  // POOL
    }
}
