/*
 * Keeps a pooled set of per-cell entries matching the grid cells the main camera can see. Each
 * frame the viewport corners are cast onto a ground plane, cached once per frame in
 * GridPlacementCache, then widened by a margin. The grid cells overlapping that rectangle are
 * collected. UpdateAsNecessaryToMatch hides entries that left the view and queues new cells. It
 * turns a fixed number of queued cells per frame into entries, reusing hidden ones first, and
 * updates the rest. Subclasses supply the cell callbacks and must call Init and InitScale before
 * Update can work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;


public class GridPlacementEntry {
    public Point worldPt;

    public override string ToString() {
        return string.Format("GPE {0}", worldPt);
    }
}

public static class GridPlacementCache {
    public static Camera mainCamera;
    /// <summary>
    /// Frame of the last cast, so several placements asking in the same frame share one set of
    /// rays.
    /// </summary>
    private static int cacheFrameCount;

    public static Vector2 cachedLLPt;
    public static Vector2 cachedLRPt;
    public static Vector2 cachedURPt;
    public static Vector2 cachedULPt;
    public static Vector2 cachedCenterPt;

    /// <summary>
    /// Returns early if already run this frame, or if no camera is set, in which case old values
    /// stay; the corners are viewport (0,0) lower-left through (1,1) upper-right.
    /// </summary>
    public static void UpdateCachedRays() {
        if (Time.frameCount == cacheFrameCount) {
            return;
        }

        if (mainCamera == null) {
            return;
        }

        cacheFrameCount = Time.frameCount;

        cachedLLPt = RayToGround(mainCamera.ViewportPointToRay(new Vector3(0, 0, 0)));
        cachedLRPt = RayToGround(mainCamera.ViewportPointToRay(new Vector3(1, 0, 0)));
        cachedURPt = RayToGround(mainCamera.ViewportPointToRay(new Vector3(1, 1, 0)));
        cachedULPt = RayToGround(mainCamera.ViewportPointToRay(new Vector3(0, 1, 0)));
        cachedCenterPt = RayToGround(mainCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0)));
    }

    static Vector2 RayToGround(Ray ray) {

        float groundHeight;
        // World servers use groundHeight, and any other role uses nexusGroundHeight.
        if (GameClient.Instance.ConnectedServerRole == ServerRole.World) {
            groundHeight = SBConfig.Instance.GetGlobalConfig().groundHeight;
        } else {
            groundHeight = SBConfig.Instance.GetGlobalConfig().nexusGroundHeight;
        }

        // The plane faces -Z through z = groundHeight, so the ground lies in the XY plane.
        var plane = new Plane(Vector3.back, new Vector3(0f, 0f, groundHeight));
        var distOnPlane = 0f;
        plane.Raycast(ray, out distOnPlane);
        // Converting to Vector2 keeps the hit's X and Y and drops Z.
        return ray.GetPoint(distOnPlane);
    }
}

public abstract class GridPlacementBase<TEntry> : MonoBehaviour where TEntry : GridPlacementEntry {
    public bool debugDraw;
    const float SQRT2 = 1.4142135f;

    protected int numCellsChangedThisFrame = 0;
    protected float cellScale = 5f;
    /// <summary>
    /// Extra view margin per side in cells, read as x top, y right, z bottom, w left; the default
    /// 0.75 with a cell of 5 adds 3.75 units.
    /// </summary>
    protected Vector4 extraMargin = Vector4.one * 0.75f;
    public bool initialized;

    protected SpatialGrid<int> gridCoords;
    
    /* 
     * use GetCurrentlyVisibleGridPoints to get the point of all rectangles covering a region of inclination.
     * Delete and recreate ones that are no longer in the group.
     */
    protected Dictionary<Point, TEntry> entries;
    List<TEntry> unusedEntries;
    protected HashSet<Point> tmpPoints;
    /// <summary>
    /// Visible cells that have no entry yet; a few are drained each frame.
    /// </summary>
    HashSet<Point> changeQueue;

    //UpdateAsNecessaryToMatch method fields
    List<Point> toCreate;
    List<Point> toHide;
    List<Point> toUnqueue;
    List<Point> toUpdate;

    /// <summary>
    /// Maximum queued cells turned into entries per frame.
    /// </summary>
    int numCellsToUpdatePerFrame = 1;


    //Overridable Methods
    protected abstract TEntry CreateCell(Point cell);
    protected abstract void ChangeCell(TEntry entry, Point worldPos);
    protected abstract void UpdateCell(TEntry entry, Point worldPos);
    protected abstract void HideCell(TEntry entry);

    /// <summary>
    /// Builds the SpatialGrid that Update relies on, so this must run before the first Update after
    /// Init.
    /// </summary>
    protected virtual void InitScale(float cellScale, int numCellsToUpdatePerFrame, Vector4 extraMargin, Vector2 center = new Vector2()) {
        this.cellScale = cellScale;
        this.numCellsToUpdatePerFrame = numCellsToUpdatePerFrame;
        this.extraMargin = extraMargin;
        gridCoords = new SpatialGrid<int>(cellScale, cellScale * 2f, center);
    }

    //Define a method that calls this in Start() and sets any other critical fields in the concrete subclass. Called on scene load
    protected virtual void Init() {
        if (initialized) {
            return;
        }

        entries = new Dictionary<Point, TEntry>(new PointComparer());
        tmpPoints = new HashSet<Point>(new PointComparer());
        unusedEntries = new List<TEntry>();

        toCreate = new List<Point>();
        toHide = new List<Point>();
        toUnqueue = new List<Point>();
        toUpdate = new List<Point>();
        changeQueue = new HashSet<Point>(new PointComparer());
        GridPlacementCache.mainCamera = Camera.main;
        initialized = true;
    }

    protected virtual void Update() {
        if (!initialized) {
            return;
        }
        
        var changedPts = GetCurrentlyVisibleGridPoints();
        UpdateAsNecessaryToMatch(changedPts);
    }

    protected virtual HashSet<Point> GetCurrentlyVisibleGridPoints() {
        GridPlacementCache.UpdateCachedRays();
        var normalLL = GridPlacementCache.cachedLLPt;
        var normalLR = GridPlacementCache.cachedLRPt;
        var normalUR = GridPlacementCache.cachedURPt;
        var normalUL = GridPlacementCache.cachedULPt;

        if (Application.isEditor && debugDraw) {
            var camBounds = new Rect(normalLL, normalUR - normalLL);
            DebugPlus.DrawRect(camBounds, Color.green, 0f, default(Vector3));
        }

        // Margin in world units, each component times cellScale: 5 * 0.75 = 3.75.
        var margin = cellScale * extraMargin;
        normalLL += new Vector2(-margin.w, -margin.z);
        normalLR += new Vector2(margin.y, -margin.z);
        normalUR += new Vector2(margin.y, margin.x);
        normalUL += new Vector2(-margin.w, margin.x);

        var adjustedCamBounds = new Rect(normalLL, normalUR - normalLL);
        if (Application.isEditor && debugDraw) {
            DebugPlus.DrawRect(adjustedCamBounds, Color.cyan, 0f, default(Vector3));
        }

        tmpPoints.Clear();

        // Starts one cell above the cell under the upper-left corner, so the scan begins beyond
        // the view edge.
        var upperLeftPt = gridCoords.GetCellPt(normalUL) + new Point(0, 1);
        if (Application.isEditor && debugDraw) {
            DebugPlus.DrawTick(gridCoords.GetCellCenter(upperLeftPt), Color.cyan, 2f, 0f, 0f);
            DebugPlus.DrawTick(normalUL, Color.green, 2f, 0f, 0f);
        }

        var yDist = cellScale;
        var xDist = cellScale / 2;

        // Columns advance a full cell and rows half a cell, plus 2 of each as slack: a 40-wide,
        // 20-tall view with cellScale 5 gives w = 8 + 2 = 10 and numBlocks = 8 + 2 = 10.
        var w = UnityEngine.Mathf.CeilToInt((normalUR.x - normalUL.x) / yDist) + 2;
        var numBlocks = UnityEngine.Mathf.CeilToInt((normalUR.y - normalLR.y) / xDist) + 2;
        for (int row = 0; row < numBlocks; ++row) {
            var blockCount = w;
            // Odd rows hold one extra block and shift one step back in x, which staggers alternate
            // rows.
            if ((row & 1) == 1) {
                ++blockCount;
            }
            for (int blockNum = 0; blockNum < blockCount; ++blockNum) {
                // Each block steps +1 in x and -1 in y, tracing a diagonal of the grid; the row
                // term moves the start every two rows.
                var k = upperLeftPt + new Point(-row / 2) + new Point(blockNum, -blockNum);

                if ((row & 1) == 1) {
                    k.x -= 1;
                }

                // Keeps only cells whose rotated rectangle overlaps the widened view.
                if (Collision2D.DoesIntersect(gridCoords.GetCellRect(k, 0), gridCoords.Rotation, adjustedCamBounds, 0)) {

                } else {
                    continue;
                }

                tmpPoints.Add(k);
            }
        }

        // Returns the shared tmpPoints set, which the next call clears.
        return tmpPoints;
    }

    /// <summary>
    /// Collects every change first, then unqueues, hides, queues, converts and updates, so no
    /// collection is changed while it is being iterated.
    /// </summary>
    protected void UpdateAsNecessaryToMatch(HashSet<Point> currentPoints) {
        toCreate.Clear();
        toHide.Clear();
        toUnqueue.Clear();
        toUpdate.Clear();

        foreach (Point pt in currentPoints) {
            //After a call to RefreshCell, a point could wind up in the changequeue and not be 
            //in entries but still be in currentPoints
            if (!entries.ContainsKey(pt) && !changeQueue.Contains(pt)) {
                toCreate.Add(pt);
            }
        }

        // Entries that are no longer visible are hidden and recycled below.
        foreach (KeyValuePair<Point, TEntry> kvp in entries) {
            if (!currentPoints.Contains(kvp.Key)) {
                toHide.Add(kvp.Key);
            }
        }

        // Queued cells that left the view before getting an entry are dropped.
        foreach (var queued in changeQueue) {
            if (!currentPoints.Contains(queued)) {
                toUnqueue.Add(queued);
            }
        }

        foreach (var onscreen in currentPoints) {
            //Don't update cells that will be destroyed or added to the change queue anyway
            if (entries.ContainsKey(onscreen) && !changeQueue.Contains(onscreen)) {
                toUpdate.Add(onscreen);
            }
        }
        for (int i = 0; i < toUnqueue.Count; ++i) {
            changeQueue.Remove(toUnqueue[i]);
        }

        // Hiding runs before conversion, so the freed entries can be reused in the same frame.
        for (int i = 0; i < toHide.Count; ++i) {
            var pt = toHide[i];
            var entry = entries[pt];
            entries.Remove(pt);
            unusedEntries.Add(entry);

            HideCell(entry);
        }

        for (int i = 0; i < toCreate.Count; ++i) {
            var pt = toCreate[i];
            changeQueue.Add(pt);
        }

        numCellsChangedThisFrame = 0;
        for (int i = 0; i < numCellsToUpdatePerFrame; ++i) {

            // A fresh enumerator each pass takes any queued cell, because the set changes at the
            // end of every pass.
            var enumerator = changeQueue.GetEnumerator();
            if (!enumerator.MoveNext()) {
                break;
            }

            var pt = enumerator.Current;

            TEntry entry;
            // Recycled entries come first, and CreateCell runs only when none are free; ChangeCell
            // then moves the entry to the cell.
            if (unusedEntries.Count > 0) {
                entry = unusedEntries.Last();
                unusedEntries.RemoveAt(unusedEntries.Count - 1);
            } else {
                entry = CreateCell(pt);
            }

            ++numCellsChangedThisFrame;
            ChangeCell(entry, pt);
            entries.Add(pt, entry);
            changeQueue.Remove(pt);
        }

        // toUpdate was built before conversion, so cells converted this frame get ChangeCell but
        // no UpdateCell until the next frame.
        for (int i = 0; i < toUpdate.Count; ++i) {
            UpdateCell(entries[toUpdate[i]], toUpdate[i]);
        }
    }

    /// <summary>
    /// Hides and recycles the entry; the next Update finds the still-visible cell missing and
    /// queues it, so it is rebuilt through ChangeCell.
    /// </summary>
    public virtual void RefreshCell(Point cell) {
        if (entries.ContainsKey(cell)) {
            var entry = entries[cell];
            entries.Remove(cell);
            unusedEntries.Add(entry);
            HideCell(entry);
        }
    }

    /// <summary>
    /// Does nothing before Init; otherwise hides and recycles every entry but leaves the change
    /// queue as it is.
    /// </summary>
    public void Clear() {
        if (entries == null) {
            return;
        }

        foreach (var kvp in entries) {
            HideCell(kvp.Value);
            unusedEntries.Add(kvp.Value);
        }

        entries.Clear();
    }

    public Point CellFromPosition(Vector3 position) {
        return gridCoords.GetCellPt(position);
    }

    public Vector2 PositionForCell(int worldX, int worldY) {
        return gridCoords.GetCellCenter(new Point(worldX, worldY));
    }

    public Vector2 PositionForCell(Point worldPt) {
        return gridCoords.GetCellCenter(worldPt);
    }
}
