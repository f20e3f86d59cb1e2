/*
 * Decides which entities each registered viewpoint should see and keeps each viewpoint's queued
 * adds and removes up to date. Entities and viewpoints are registered by id. Distant-view links
 * are stored on both sides, in the entity's distantViewers and the viewpoint's distantEnts, and
 * every add, remove and unlink updates both. MakeProgress is meant to be called repeatedly. Each
 * call rebuilds a spatial grid from all entities. It then tests every viewpoint against grid
 * candidates plus a brute-force list of ungridded entities, adds what became visible, and counts
 * down removal for what no longer is. Scratch lists are static, so every collection with the same
 * TRemovalInfo shares them.
 */
using Copper;
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PVS
{
    /// <summary>
    /// TRemovalInfo is opaque here; it is only carried into each viewpoint's queued remove request.
    /// </summary>
    public class PVSCollection<TRemovalInfo>
    {
        // what ents does everyone know about
        Dictionary<int, EntityDescriptor> allEntities = new Dictionary<int, EntityDescriptor>(1000);

        // who knows about what ents
        public Dictionary<PeerId, ViewpointDescriptor<TRemovalInfo>> allViewpoints = new Dictionary<PeerId, ViewpointDescriptor<TRemovalInfo>>(100);

        // for Ents where isVisibleAtAllDistances is false
        public SpatialGridList<EntityDescriptor> spatialGrid;
        /// <summary>
        /// Sets both the grid cell size and the size limit for gridded entities. With the default
        /// of 30, an entity whose visibleRadius is over 15 goes to the brute-force list, and every
        /// grid query is padded by 15.
        /// </summary>
        public float gridCellSize = 30f;
        /// <summary>
        /// Read only when FillSpatialGrid creates the grid. The grid is created once, while it is
        /// null, so later changes have no effect.
        /// </summary>
        public float gridWorldRadius = 400;

        // for Ents that can't be put into the spatial grid
        List<EntityDescriptor> ungriddedEntities = new List<EntityDescriptor>(500);


        /// <summary>
        /// Empties the grid but keeps it. Also empties the static scratch buffers, which other
        /// collections with the same TRemovalInfo use too.
        /// </summary>
        public void Clear()
        {
            allEntities.Clear();
            allViewpoints.Clear();
            if( spatialGrid != null ) spatialGrid.Clear();
            ungriddedEntities.Clear();
            s_tmpQueryResults.Clear();
            s_tmpQueryVerificationResults.Clear();
            s_tmpQueryVerificationResults2.Clear();
        }

        /// <summary>
        /// Factory for labelled scopes that wrap each costly section in a using block. The default
        /// returns a Nop whose Dispose does nothing, so timing or anomaly tracking can be swapped
        /// in without touching this class.
        /// </summary>
        public static Func<string, IDisposable> AnomalyDetectorBlock = _ => new Nop();

        /// <summary>
        /// When true, MakeProgress also tests all entities by brute force and logs an error
        /// whenever that set differs from the grid-plus-ungridded result.
        /// </summary>
        public bool doesVerifySpatialQueries = false;

        /// <summary>
        /// Distant links must be made later through MakeEntityDistantlyViewed, so that the
        /// viewpoint side gets its matching distantEnts entry.
        /// </summary>
        public void AddEntity( EntityDescriptor ed )
        {
            if( ed.distantViewers.Count > 0 )
            {
                throw new ArgumentException( "Not allowed to add ent with distant viewers already: " + ed );
            }

            var entId = ed.shortId;
            // A second add of the same shortId is silently ignored, and the descriptor registered
            // first stays in place.
            if( !allEntities.ContainsKey( entId ) )
                allEntities.Add( entId, ed );
        }

        /// <summary>
        /// Unknown entities do not throw; the unlinking and per-viewpoint removal simply find
        /// nothing to do.
        /// </summary>
        public void RemoveEntity( EntityDescriptor ed, TRemovalInfo removalInfo )
        {
            var entId = ed.shortId;

            // remove from distant viewers
            if( ed.distantViewers.Count > 0 )
            {
                var dvEnum = ed.distantViewers.GetEnumerator();
                while( dvEnum.MoveNext() )
                {
                    var viewerPeerId = dvEnum.Current;
                    ViewpointDescriptor<TRemovalInfo> viewpoint;
                    if( allViewpoints.TryGetValue( viewerPeerId, out viewpoint ) )
                    {
                        // Drops the viewpoint's side of each distant link. Viewers that are no
                        // longer registered are skipped.
                        viewpoint.distantEnts.Remove( entId );
                    }
                }
            }
            ed.distantViewers.Clear();

            // Each viewpoint queues a remove request carrying removalInfo only if it currently has
            // the entity visible. If the add is still unacked in batchedAdds, that add is
            // cancelled instead.
            foreach( var viewpoint in allViewpoints )
            {
                viewpoint.Value.RemoveEntity( ed, removalInfo );
            }
            allEntities.Remove( entId );
        }

        #region ViewPoints

        /// <summary>
        /// Requires a descriptor with empty distantEnts, batchedAdds and batchedRemoves.
        /// ViewpointDescriptor.Put calls Reset, so descriptors from ViewpointDescriptor.Get pass
        /// these checks.
        /// </summary>
        public void AddViewpoint( ViewpointDescriptor<TRemovalInfo> vd )
        {
            var peerId = vd.peerId;
            if( allViewpoints.ContainsKey( peerId ) )
            {
                throw new ArgumentException( "Trying to add viewpoint a second time: " + vd + " existing: " + allViewpoints[peerId] );
            }

            if( vd.distantEnts.Count > 0 )
            {
                throw new ArgumentException( "Adding viewpoint that's doesn't have clean distantEnts " + vd );
            }
            if( vd.batchedAdds.Count > 0 )
            {
                throw new ArgumentException( "Adding viewpoint that's doesn't have clean batchedAdds " + vd );
            }
            if( vd.batchedRemoves.Count > 0 )
            {
                throw new ArgumentException( "Adding viewpoint that's doesn't have clean batchedRemoves " + vd );
            }

            allViewpoints.Add( peerId, vd );
        }

        /// <summary>
        /// Throws for an unknown peer. It clears the entity side of every distant link, but it does
        /// not empty vd.distantEnts. A descriptor re-added without Reset therefore fails
        /// AddViewpoint's check.
        /// </summary>
        public void RemoveViewpoint( ViewpointDescriptor<TRemovalInfo> vd )
        {
            var peerId = vd.peerId;
            if( !allViewpoints.ContainsKey( peerId ) )
            {
                throw new ArgumentException( "Trying to remove viewpoint that isn't here " + vd );
            }
            if( vd.distantEnts.Count > 0 )
            {
                var enum_distantEnts = vd.distantEnts.GetEnumerator();
                while( enum_distantEnts.MoveNext() )
                {
                    var entId = enum_distantEnts.Current;
                    EntityDescriptor entityDescriptor;
                    if( allEntities.TryGetValue( entId, out entityDescriptor ) )
                    {
                        entityDescriptor.distantViewers.Remove( peerId );
                    }
                }
            }
            allViewpoints.Remove( vd.peerId );
        }

        public bool HasViewpoint( PeerId peerId )
        {
            return allViewpoints.ContainsKey( peerId );
        }

        #endregion // ViewPoints

        #region Entities

        public bool HasEntity( int shortId )
        {
            return allEntities.ContainsKey( shortId );
        }

        /* Inform that an entity should be considered visible for all distances to this viewpoint
         * - Works even if client is far away
         * - Useful for distantly relevant objects like comets
         * - Send one of these on both sides for a mutually tethered entity to folks on the visibility range edge
         */
        public void MakeEntityDistantlyViewed( PeerId viewpointPeerId, int shortId )
        {
            // Throws if either side is unknown. Once linked, the entity goes to the ungridded list
            // on the next FillSpatialGrid and passes IsEntVisibleToViewpoint for this peer at any
            // distance.
            ViewpointDescriptor<TRemovalInfo> viewpoint;
            if( !allViewpoints.TryGetValue( viewpointPeerId, out viewpoint ) )
            {
                throw new ArgumentException( "Don't know about peer " + viewpointPeerId );
            }
            EntityDescriptor entityDescriptor;
            if( !allEntities.TryGetValue( shortId, out entityDescriptor ) )
            {
                throw new ArgumentException( "Don't know about entity " + shortId );
            }
            entityDescriptor.distantViewers.Add( viewpointPeerId );
            viewpoint.distantEnts.Add( shortId );
        }

        /// <summary>
        /// Removing the link does not hide the entity at once. If it is now out of range, later
        /// MakeProgress passes count down its removal.
        /// </summary>
        public void UnmakeEntityDistantlyViewed( PeerId peerId, int shortId )
        {
            ViewpointDescriptor<TRemovalInfo> viewpoint;
            if( !allViewpoints.TryGetValue( peerId, out viewpoint ) )
            {
                throw new ArgumentException( "Don't know about peer " + peerId );
            }
            EntityDescriptor entityDescriptor;
            if( !allEntities.TryGetValue( shortId, out entityDescriptor ) )
            {
                throw new ArgumentException( "Don't know about entity " + shortId );
            }
            entityDescriptor.distantViewers.Remove( peerId );
            viewpoint.distantEnts.Remove( shortId );
        }

        /// <summary>
        /// Unknown ids are ignored instead of throwing. The entity is added straight to the
        /// viewpoint. If it is not otherwise visible, the next MakeProgress starts its removal
        /// countdown, so with the default of 10 it is removed on the tenth pass.
        /// </summary>
        public void MakeEntityVisibleTemporarily( PeerId viewpointPeerId, int shortId )
        {
            // GetDefault returning null is treated as "not registered".
            var ed = allEntities.GetDefault( shortId );
            if( ed == null )
            {
                // Entity is not known
                return;
            }

            var vd = allViewpoints.GetDefault( viewpointPeerId );
            if( vd == null )
            {
                // Ditto
                return;
            }

            vd.AddEntity( ed );
        }

        /// <summary>
        /// Appends to results without clearing it and returns only the number appended. The test
        /// uses visibleEnts, which also holds entities with unacked adds or pending remove
        /// requests. With except left as default(PeerId), only a viewpoint whose peerId equals the
        /// default value is skipped.
        /// </summary>
        public int GetViewpointsThatCanSeeEntity( int shortId, ref List<PeerId> results, PeerId except = default( PeerId ) )
        {
            int found = 0;
            foreach( var kvp in allViewpoints )
            {
                var vd = kvp.Value;
                // Skip the excepted viewpoint
                if( vd.peerId != except && vd.visibleEnts.ContainsKey( shortId ) )
                {
                    // A repeated peer is logged as a warning but is still appended and counted.
                    if( results.Contains( vd.peerId ) )
                        Jot.Warn( "Duplicate pid in viewpoints that can see entity", vd.peerId );
                    results.Add( vd.peerId );
                    ++found;
                }
            }
            return found;
        }

        #endregion

        /// <summary>
        /// The checks run in order. The exclusive-viewer test comes first, so an entity bound to
        /// one viewpoint stays hidden from all others even when it is visible at all distances or
        /// distantly linked. Next come the all-distance flag and the distant link. Last is a sphere
        /// overlap test.
        /// </summary>
        bool IsEntVisibleToViewpoint( ref Vector3 viewpointPos, ref float viewpointRadius, ref PeerId peerId, ref EntityDescriptor ed )
        {
            if( ed.isVisibleOnlyToViewpoint.IsValid && peerId != ed.isVisibleOnlyToViewpoint )
            {
                return false;
            }
            if( ed.isVisibleAtAllDistances )
            {
                return true;
            }
            if( ed.distantViewers.Contains( peerId ) )
            {
                return true;
            }

            // The viewing sphere and the entity sphere must overlap, with a strict comparison on
            // squared distance. Example: viewing radius 50 and entity radius 5 give a limit of 55.
            // At distance 54, 2916 is less than 3025, so it is visible; at exactly 55 it is not.
            float visibilityRadius = viewpointRadius + ed.visibleRadius;
            if( SqrDist( viewpointPos, ed.position ) < visibilityRadius * visibilityRadius )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Squared distance lets the caller compare against a squared radius without a square root.
        /// </summary>
        static float SqrDist( Vector3 a, Vector3 b )
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            float dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Rebuilt from scratch on every MakeProgress call, so entity moves and flag changes since
        /// the last pass are picked up without any per-entity update calls.
        /// </summary>
        void FillSpatialGrid()
        {
            using( AnomalyDetectorBlock( "PVSCollection.FillSpatialGrid" ) )
            {
                if( spatialGrid == null )
                {
                    // The grid is centred on the world origin.
                    spatialGrid = new SpatialGridList<EntityDescriptor>( gridCellSize, gridWorldRadius, Vector2.zero );
                }
                spatialGrid.ClearContents();

                ungriddedEntities.Clear();

                var enum_allEntities = allEntities.GetEnumerator();
                while( enum_allEntities.MoveNext() )
                {
                    var ed = enum_allEntities.Current.Value;

                    // Entities that can be visible at any distance cannot rely on a distance
                    // query. Entities larger than half a cell are also kept out. The grid query in
                    // MakeProgress is padded by exactly half a cell, so any gridded entity that
                    // can pass the distance test lies within the queried circle.
                    if( ed.isVisibleAtAllDistances || ed.distantViewers.Count > 0 || ed.visibleRadius > gridCellSize / 2f )
                    {
                        ungriddedEntities.Add( ed );
                    }
                    else
                    {
                        var pt = spatialGrid.GetCellPt( ed.position );
                        // Positions outside the grid's extent fall back to the brute-force list,
                        // so they are still tested.
                        if( spatialGrid.IsWithinGrid( pt ) )
                        {
                            spatialGrid.Add( ed, pt );
                        }
                        else
                        {
                            ungriddedEntities.Add( ed );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static scratch buffers are reused on every pass to avoid allocations. Every collection
        /// with the same TRemovalInfo shares them.
        /// </summary>
        static List<EntityDescriptor> s_tmpQueryResults = new List<EntityDescriptor>( 500 );
        static HashSet<int> s_tmpQueryVerificationResults = new HashSet<int>();
        static HashSet<int> s_tmpQueryVerificationResults2 = new HashSet<int>();
        /// <summary>
        /// Each call refreshes every viewpoint once. FillSpatialGrid runs first, which also ensures
        /// that spatialGrid exists before QueryCircle is used.
        /// </summary>
        public void MakeProgress()
        {
            using( AnomalyDetectorBlock( "PVSCollection.MakeProgress" ) )
            {
                FillSpatialGrid();

                foreach( var kvp in allViewpoints )
                {
                    var vd = kvp.Value;

                    using( AnomalyDetectorBlock( "PVSCollection.FindFreshEntities" ) )
                    {
                        if( doesVerifySpatialQueries )
                        {
                            // For debugging only
                            s_tmpQueryVerificationResults.Clear();
                            s_tmpQueryVerificationResults2.Clear();
                        }

                        // first query the spatial grid, for small entities
                        // then brute force over the 'large' entities

                        // Ents that are all ungridded:
                        // - Isn't hard to just test all of them here

                        s_tmpQueryResults.Clear();
                        // Padding the viewing radius by half a cell covers gridded entities up to
                        // the size limit set in FillSpatialGrid. int.MaxValue puts no cap on the
                        // result count.
                        spatialGrid.QueryCircle(vd.position, vd.viewingRadius + gridCellSize / 2f, ref s_tmpQueryResults, int.MaxValue );

                        foreach( var queried in s_tmpQueryResults )
                        {
                            var ed = queried;
                            // Grid results are only candidates, so each one gets the exact
                            // visibility test. AddEntity ignores entities that are already
                            // visible.
                            if( IsEntVisibleToViewpoint( ref vd.position, ref vd.viewingRadius, ref vd.peerId, ref ed ) )
                            {
                                vd.AddEntity( ed );

                                if( doesVerifySpatialQueries )
                                {
                                    // For debugging only
                                    s_tmpQueryVerificationResults.Add( ed.shortId );
                                }
                            }
                        }
                        // Ungridded entities are few enough to test one by one against every
                        // viewpoint.
                        foreach( var ungridded in ungriddedEntities )
                        {
                            var ed = ungridded;
                            if( IsEntVisibleToViewpoint( ref vd.position, ref vd.viewingRadius, ref vd.peerId, ref ed ) )
                            {
                                vd.AddEntity( ed );

                                if( doesVerifySpatialQueries )
                                {
                                    // For debugging only
                                    s_tmpQueryVerificationResults.Add( ed.shortId );
                                }
                            }
                        }

                        if( doesVerifySpatialQueries )
                        {
                            var validationEnumerator = allEntities.GetEnumerator();
                            while( validationEnumerator.MoveNext() )
                            {
                                var tmp = validationEnumerator.Current;
                                var ed = tmp.Value;
                                if( IsEntVisibleToViewpoint( ref vd.position, ref vd.viewingRadius, ref vd.peerId, ref ed ) )
                                {
                                    s_tmpQueryVerificationResults2.Add( ed.shortId );
                                }
                            }

                            // Both sets hold only newly passing shortIds, so a mismatch means the
                            // grid path missed an entity or admitted an extra one.
                            if( !s_tmpQueryVerificationResults.SetEquals( s_tmpQueryVerificationResults2 ) )
                            {
                                Jot.Error( "Mismatched sets", vd, s_tmpQueryVerificationResults, s_tmpQueryVerificationResults2 );
                            }
                        }
                    }

                    using( AnomalyDetectorBlock( "PVSCollection.FindExpiredEntities" ) )
                    {
                        // Removals are collected first and applied after the loop.
                        // MakeRemoveRequest can call RemoveEntity, which removes from visibleEnts,
                        // and changing the dictionary while enumerating it would throw.
                        s_tmpRemoves.Clear();
                        var removeEnumerator = vd.visibleEnts.GetEnumerator();
                        while( removeEnumerator.MoveNext() )
                        {
                            var tmp = removeEnumerator.Current;
                            var ed = tmp.Value;
                            if( !IsEntVisibleToViewpoint( ref vd.position, ref vd.viewingRadius, ref vd.peerId, ref ed ) )
                            {
                                s_tmpRemoves.Add( ed );
                            }
                            else
                            {
                                // An entity that is visible again has its countdown reset, so it
                                // must fail the test on consecutive passes before it is removed.
                                vd.ClearRemoveRequest( ed );
                            }
                        }
                        foreach( var ed in s_tmpRemoves )
                        {
                            vd.MakeRemoveRequest( ed );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// White marks normal entities and yellow marks all-distance ones. An inner circle and a
        /// ray toward the target mark an entity bound to one viewpoint, and a triangle with rays to
        /// each viewer marks a distant link. Each viewpoint draws its radius, with green lines to
        /// visible entities, gray lines to those with pending removal, and yellow lines to unacked
        /// adds.
        /// </summary>
        public void DebugDraw()
        {
            using( AnomalyDetectorBlock( "PVSCollection.DebugDraw" ) )
            {
                if( spatialGrid != null )
                    spatialGrid.DebugDraw( Color.black.SetA( 0.1f ) );

                var allEntitiesEnum = allEntities.GetEnumerator();
                while( allEntitiesEnum.MoveNext() )
                {
                    var ed = allEntitiesEnum.Current.Value;
                    var entColor = Color.white.SetA( 0.2f );
                    if( ed.isVisibleAtAllDistances ) entColor = Color.yellow.SetA( 0.5f );
                    ed.position.DrawCircle( Mathf.Max( 0.2f, ed.visibleRadius ), entColor );
                    if( ed.isVisibleOnlyToViewpoint.IsValid )
                    {
                        ed.position.DrawCircle( Mathf.Max( 0.15f, ed.visibleRadius - 0.4f ), entColor.SetA( entColor.a / 2 ) );
                        var targetViewpoint = allViewpoints.GetDefault( ed.isVisibleOnlyToViewpoint );
                        if( targetViewpoint != null )
                        {
                            Debug.DrawRay( ed.position, ( targetViewpoint.position - ed.position ).normalized * ed.visibleRadius, entColor.SetA( entColor.a / 2 ) );
                        }
                    }
                    if( ed.distantViewers.Count > 0 )
                    {
                        ed.position.DrawCircle( Mathf.Max( 0.1f, ed.visibleRadius - 0.6f ), entColor.SetA( 0.1f ), sides: 3 );

                        var eDviewersEnum = ed.distantViewers.GetEnumerator();
                        while( eDviewersEnum.MoveNext() )
                        {
                            var dvViewpoint = allViewpoints.GetDefault( eDviewersEnum.Current );
                            if( dvViewpoint != null )
                            {
                                Debug.DrawRay( ed.position, ( dvViewpoint.position - ed.position ).normalized * ed.visibleRadius, entColor.SetA( 0.2f ) );
                            }
                        }
                    }
                }

                foreach( var kvp2 in allViewpoints )
                {
                    var vd = kvp2.Value;
                    vd.position.DrawCircle( vd.viewingRadius, Color.green.SetA( 0.2f ) );
                    var visibleEntsEnum = vd.visibleEnts.GetEnumerator();
                    while( visibleEntsEnum.MoveNext() )
                    {
                        var tmp = visibleEntsEnum.Current;
                        var e = tmp.Value;
                        var color = Color.green;
                        if( vd.HasRemoveRequest( e ) ) color = Color.gray;
                        Debug.DrawLine( vd.position, e.position, color.SetA( !e.isVisibleAtAllDistances ? 0.3f : 0.15f ) );
                    }
                    foreach( var eid in vd.batchedAdds )
                    {
                        // Each id in batchedAdds is also in visibleEnts, because AddEntity adds to
                        // both and RemoveEntity drops the batched add. The indexer therefore finds
                        // it.
                        var e = vd.visibleEnts[eid];
                        Debug.DrawLine( vd.position, e.position, Color.yellow.SetA( 0.5f ) );
                    }
                }
            }
        }
        /// <summary>
        /// Shared scratch list for FindExpiredEntities, reused across passes like the other static
        /// buffers.
        /// </summary>
        static List<EntityDescriptor> s_tmpRemoves = new List<EntityDescriptor>( 1000 );

        /// <summary>
        /// Scope that does nothing, returned by the default AnomalyDetectorBlock.
        /// </summary>
        internal class Nop : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

}
