using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;
using System.Text;

/// <summary>
/// Functions similarly to a List but additionally maintains spatial indices
/// to speed up distance based queries
/// </summary>
public class UnitGridList {
    /// <summary>
    /// Cell edge length in world units; queries much smaller than half a cell return mostly false
    /// positives.
    /// </summary>
    public static readonly float CELL_SIZE = 16f;
    /// <summary>
    /// The grid covers this radius around the origin.
    /// </summary>
    public static readonly float WORLD_RADIUS = 1200;

    private SpatialGridList<UnitReference> grid = MakeDefaultGrid<UnitReference>();

    // This is stored here mostly for convenience, i care more about simplicity in the
    // unit scripts than the speed of the construction process.
    private List<UnitReference> all = new List<UnitReference>();

    public static SpatialGridList<T> MakeDefaultGrid<T>()
    {
        return new SpatialGridList<T>(CELL_SIZE, WORLD_RADIUS, Vector2.zero);
    }

    public void AddUnit(UnitReference unitToAdd)
    {
        grid.Add(unitToAdd, unitToAdd.Position.XY());
        all.Add(unitToAdd);
    }

    public void RemoveUnit(UnitReference unitToRemove)
    {
        // Removal uses PreviousPosition, the cell the unit was last filed under, so the grid must
        // have been moved there.
        grid.Remove(unitToRemove, unitToRemove.PreviousPosition);
        // Order of the list is not preserved after removal, so indices from the indexer shift.
        all.QuickRemoveWithChangedOrder(unitToRemove);
    }

    public bool ContainsUnit(UnitReference unit)
    {
        // Linear search over all units.
        return all.Contains(unit);
    }

    /// <summary>
    /// oldPos must be the position the unit is currently filed under, or the grid loses track of
    /// it.
    /// </summary>
    public void MoveUnit(UnitReference unitToMove, Vector3 oldPos, Vector3 newPos)
    {
        grid.Move(unitToMove, oldPos.XY(), newPos.XY());
    }

    public bool IsWithinGridSafeRegion(Vector3 positionToTest)
    {
        Point gridCoordinate = grid.GetCellPt(positionToTest);
        int cellCount = grid.GetCellCount();
        // Excludes the outermost ring of cells, where positions beyond the grid are clamped.
        return gridCoordinate.x > 0 && gridCoordinate.y > 0 && gridCoordinate.x < (cellCount - 1) && gridCoordinate.y < (cellCount - 1);
    }
    
    public int Count
    {
        get { return all.Count; }
    }

    public UnitReference this[int index]
    {
        get { return all[index]; }
    }

    public void QuerySquare(Vector2 center, float squareHalfWidth, ref List<UnitReference> result)
    {
        // No result limit is applied to square queries.
        grid.QuerySquare(center, squareHalfWidth, ref result, int.MaxValue);
    }

    public void QueryCircle(Vector2 center, float radius, ref List<UnitReference> result, int limit = int.MaxValue)
    {
        // Below half a cell, e.g. radius under 8, whole cells dominate the result.
        if(radius < grid.CellSize * .5f)
        {
            Debug.LogWarning("Using very small radius in grid queries can result in many results far outside of the radius. " + 
                "This call is using radius " + radius + " which is below the small threshold " + (grid.CellSize * .5f) + 
                ". Someone may need to make this function more robust");
        }
        grid.QueryCircle(center, radius, ref result, limit);
    }
    
    public void BroadPhaseQueryCircle(Vector2 center, float minRadius, ref List<UnitReference> result)
    {
        // This is guaranteed to return all potential results, which means that
        // when you use this version of the function, you must be ready to cull the result
        // set afterwards because it will return anything in grid cells touched by the minimum
        // radius passed in

        // End result: every unit within minRadius is guaranteed to be in the result list, but
        // there may be others, so you must sort them all out yourself

        grid.QueryCircle(center, minRadius, ref result, int.MaxValue);
    }

    public Point GetCellFromWorld(Vector2 worldPos)
    {
        return grid.GetCellPt(worldPos);
    }

    public void DebugDraw()
    {
        grid.DebugDraw(Color.blue);
    }

    public StringBuilder DebugDump()
    {
        var byClassName = new Dictionary<string, int>();
        foreach (var unit in all)
        {
            // Null entries are counted under NULL rather than skipped.
            if (unit == null)
            {
                byClassName.IncValue("NULL");
                continue;
            }
            byClassName.IncValue(unit.TemplateName);
        }

        var sb = new StringBuilder();
        foreach (var pair in byClassName)
        {
            sb.AppendFormat("{0}: {1}\n", pair.Key, pair.Value);
        }
        return sb;
    }
}
