/*
 * Grid entry for ground placement. The constructor makes a named root object under the
 * GroundPlacement, turned 45 degrees about Z, with lists for spawned child transforms. Update does
 * nothing and IsDone is always true.
 */
using System.Collections.Generic;
using System.Threading;
using VeldeNia.Common;
using UnityEngine;


public class GroundPlacementEntry : GridPlacementEntry {
    public Transform root;
    public List<Transform> spawnedDecorations = new List<Transform>(5);
    public List<Transform> spawnedGround;
    public List<Transform> spawnedWallColliders;
    public List<Transform> spawnedWalls;

    public GroundPlacementEntry(Point cell, GroundPlacement gp) {
        // Starts at (-9999, -9999) rather than the given cell, which only names the root object.
        worldPt = new Point(-9999, -9999);
        root = new GameObject("ground_" + cell.ToString()).transform;
        // With worldPositionStays false, the root keeps its local transform relative to the
        // parent.
        root.transform.SetParent(gp.transform, false);
        root.rotation = Quaternion.Euler(0, 0, 45);
    }

    public void Update(GroundPlacement gp) {
    }

    public bool IsDone {
        get { return true; }
    }

    public override string ToString() {
        return string.Format("GPE {0} obj {1} hash {2}", worldPt, root, GetHashCode());
    }
}
