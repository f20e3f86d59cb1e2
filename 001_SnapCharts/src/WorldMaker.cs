/*
 * Abstract base for world generators: subclasses supply Init, the StartSpawning coroutine,
 * per-frame Update and the client map description, and can override the virtual hooks, whose
 * defaults do nothing or return empty values. All grid and wall access goes through the protected
 * layout, which must be assigned before any of those members are used. Two grids are shared
 * through it: a coarse subterritory grid naming territories and a finer wall grid. The helpers map
 * between them by taking the wall cell at a subterritory corner and treating the next 4×4 wall
 * cells as that subterritory's block.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using VeldeNia.Common;

#pragma warning disable 618


public abstract class WorldMaker
{
    /// <summary>
    /// Two perpendicular unit diagonals (0.707 ≈ 1/√2); IsInsideWallBox projects onto them, so wall
    /// boxes are squares rotated 45°.
    /// </summary>
    static private readonly UnityEngine.Vector2 WALL_UP = new UnityEngine.Vector2(0.707f, 0.707f);
    static private readonly UnityEngine.Vector2 WALL_RIGHT = new UnityEngine.Vector2(0.707f, -0.707f);

    /// <summary>
    /// Holds the grids and wall state that every wall helper below reads and writes through.
    /// </summary>
    protected WorldLayout layout;

    public SpatialGrid<SpawningGridCell> subTerritoryGrid { get { return layout.subTerritoryGrid; } }
    public SpatialGrid<byte> wallGrid { get { return layout.wallGrid; } }

    public abstract void Init();
    public abstract IEnumerator StartSpawning();
    public abstract void Update(float elapsed);
    public abstract ClientMapInfo GetClientMapInfo();

    public virtual Vector2 GetPlayerStartPosition()
    {
        return Vector2.zero;
    }

    public virtual bool IsPlayerSpawnedChilling
    {
        get { return false; }
    }

    public virtual void OnPlayerSpawnedPlane(PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
    }

    public virtual Vector2? GetHangarPosition()
    {
        return null;
    }

    public virtual void AddUnitsToIslandQuestList(IList<UnitScript> questUnits)
    {
    }

    /// <summary>
    /// Uses GetPlayerStartPosition with rotation 0, so subclasses overriding only the position
    /// still get a matching start.
    /// </summary>
    public virtual PositionRotationSnapped GeneratePlayerStart()
    {
#pragma warning disable 612
        return new PositionRotationSnapped(GetPlayerStartPosition(), 0);
#pragma warning restore 612
    }

    /// <summary>
    /// Compares squared distances to avoid a square root; with worldRadius 100, the object is off
    /// the map beyond 120 units, that is, when sqrMagnitude exceeds 14400.
    /// </summary>
    public virtual bool IsPlayerOffMap(GameObject obj)
    {
        return obj.transform.position.sqrMagnitude > (layout.worldRadius + 20f) * (layout.worldRadius + 20f);
    }

    public virtual bool IsDoingInitialSpawn()
    {
        return false;
    }

    /// <summary>The final bosses the world spawned at its start, and those still alive.</summary>
    public virtual int BossesInitial { get { return 0; } }
    public virtual int BossesRemaining { get { return 0; } }

    public virtual void RemoveUnit(UnitScript unitScript) { }

    /// <summary>
    /// Returns null both outside the grid and for empty cells, so callers cannot tell the two cases
    /// apart.
    /// </summary>
    public string GetTerritoryName(Vector2 pos)
    {
        Point pt = subTerritoryGrid.GetCellPt(pos);
        if (!subTerritoryGrid.IsWithinGrid(pt))
        {
            return null;
        }
        SpawningGridCell grid = subTerritoryGrid.GetContents(pt);
        if (grid == null)
        {
            return null;
        }
        return grid.territoryName;
    }

    /// <summary>
    /// Maps both null and "" to "Empty Space" for display.
    /// </summary>
    public string GetCleanTerritoryName(Vector2 pos)
    {
        string result = GetTerritoryName(pos);
        if (String.IsNullOrEmpty(result))
        {
            return "Empty Space";
        }
        return result;
    }

    public virtual string GetPhase()
    {
        return "Standard";
    }

    /// <summary>
    /// Returns the source if its wall cell is clear; otherwise it tests points one wall cell away
    /// in up to eight directions and returns Vector2Extensions.Invalid after a warning if all are
    /// walls. Because the first direction is perpendicular to normalAxis, the alternating mirror
    /// and 45° rotation below visit offsets of 0, +45, −45, +90, −90, +135, −135 and 180 degrees
    /// from regressDir. regressDir should be a unit vector, since the step length is its length
    /// times the cell size.
    /// </summary>
    public Vector2 FindNearbyWorldPosWithoutWall(Vector2 worldSource, Vector2 regressDir)
    {
        
        Point cell = wallGrid.GetCellPt(worldSource);
        if (!IsWallOn(cell))
        {
            // Short circuit, this one is okay.
            return worldSource;
        }

        Vector2 dir = regressDir;
		// behind the player would likely be a good direction, as the player is coming from that way

        Vector2 normalAxis = dir.Right2D();
		// get rightTile axis

        int dirChangeCount = 8;
		// just in case, allow up to 8 direction changes

        for (int iterations = 0; iterations < dirChangeCount; ++iterations)
        {
            Vector2 towards = FindNearbyWorldPosWithoutWallTowards(worldSource, dir);
            if (towards != Vector2Extensions.Invalid)
            {
                return towards;
            }

            // Mirroring across the original direction flips dir to the other side of regressDir;
            // on even iterations the extra 45° rotation widens the fan by one step.
            float amountAlongNormal = Vector2.Dot(normalAxis, dir);
            // for direction [0.707, 0.707],  normalAxis [0.707, -0.707] dot product of these two == 0
			// figure out how much of the dir is along the normal

            Vector2 newDir = dir - (normalAxis * 2 * amountAlongNormal);

			
            if (iterations % 2 == 0)
            {
                dir = newDir.RotateBy2D(45f);
            }
            else
            {
                dir = newDir;
            }
        }

        Jot.Warn("can't find wall-free position from", worldSource, regressDir.ToPreciseString(','));
        return Vector2Extensions.Invalid;
    }

    /// <summary>
    /// Tests a single point exactly one wall cell along the direction; it does not search further
    /// out.
    /// </summary>
    private Vector2 FindNearbyWorldPosWithoutWallTowards(Vector2 worldSource, Vector2 regressDir)
    {
        Vector2 testPos = worldSource;

        for (int i = 0; i < 1; ++i)
        {
            // take a step in the dir .. 
            testPos += regressDir * wallGrid.CellSize;
            Point cell = wallGrid.GetCellPt(testPos);
            if (!IsWallOn(cell))
            {
                // we found a wall free one. 
                return testPos;
            }


        }
        return Vector2Extensions.Invalid;
    }


    /// <summary>
    /// Projects the offset onto both diagonal axes; the point is inside when neither projection
    /// exceeds wallRadius. For an offset of (1,0) both projections are 0.707, so it is inside for
    /// radius 1; for (1,1) the WALL_UP projection is 1.414, so it is outside.
    /// </summary>
    static public bool IsInsideWallBox(Vector2 wallOriginToObject, float wallRadius)
    {
        float forwardAxis = Mathf.Abs(Vector2.Dot(WALL_UP, wallOriginToObject));
        if (forwardAxis > wallRadius)
        {
            return false;
        }

        float rightAxis = Mathf.Abs(Vector2.Dot(WALL_RIGHT, wallOriginToObject));
        if (rightAxis > wallRadius)
        {
            return false;
        }

        return true;
    }

#region Walls

    /// <summary>
    /// The corner is nudged inward by 0.01 so that the corner point falls in the subterritory's
    /// first wall cell and not in a neighbour. Wall cells outside the grid leave their array entry
    /// unchanged.
    /// </summary>
    protected void PushWallsToSubterritory(Point targetSubTOrigin, SpawningGridCell targetSubT)
    {
        Point playerWallPt = wallGrid.GetCellPt(subTerritoryGrid.GetCellCorner(targetSubTOrigin, 0.01f));
        if (targetSubT.walls == null)
        {
            targetSubT.tile.walls = new bool[4, 4];
        }
        for (int x = 0; x < 4; ++x)
        {
            for (int y = 0; y < 4; ++y)
            {
                Point pt = new Point(x, y);
                Point wallPt = pt + playerWallPt;
                if (wallGrid.IsWithinGrid(wallPt))
                    targetSubT.walls[x, y] = IsWallOn(wallPt);
            }
        }
    }

    /// <summary>
    /// Empties wallCells, then, for each side that borders another territory, adds a 4×2 strip of
    /// wall cells along that side of the subterritory's 4×4 block, skipping cells outside the grid.
    /// Corners where two bordering sides meet are added once per side, so the list can hold
    /// duplicates.
    /// </summary>
    protected void FindWallCellsNearSubterritoryBorders(Point stPt, List<Point> wallCells)
    {
        wallCells.Clear();
        Point cell = wallGrid.GetCellPt(subTerritoryGrid.GetCellCorner(stPt, 0.001f));
        List<Point> borderDirections = new List<Point>(4);
        FindNeighborsWithDifferentTerritories(stPt, borderDirections);

        foreach(Point direction in borderDirections)
        {
            if(direction == new Point(0, 1))
            {
                // Left side of the subterritory, bottom-left corner is the anchor
                // 2 Wall cells need to be added
                for(int i = 0; i < 4; i++)
                {
                    for(int j = 0; j < 2; j++)
                    {
                        Point wallCell = cell + new Point(i, 3 - j);
                        if (!wallGrid.IsWithinGrid(wallCell))
                            continue;

                        wallCells.Add(wallCell);
                    }
                }
            }

            if(direction == new Point(0, -1))
            {
                // Right side of subterritory,
                // 2 Wall cells need to be added
                for(int i = 0; i < 4; i++)
                {
                    for(int j = 0; j < 2; j++)
                    {
                        Point wallCell = cell + new Point(i, j);
                        if (!wallGrid.IsWithinGrid(wallCell))
                            continue;

                        wallCells.Add(wallCell);
                    }
                }
            }

            if(direction == new Point(1, 0))
            {
                // Top of subterritory,
                // 2 Wall cells need to be added
                for(int i = 0; i < 4; i++)
                {
                    for(int j = 0; j < 2; j++)
                    {
                        Point wallCell = cell + new Point(3 - j, i);
                        if (!wallGrid.IsWithinGrid(wallCell))
                            continue;

                        wallCells.Add(wallCell);
                    }
                }
            }

            if(direction == new Point(-1, 0))
            {
                // Bottom of subterritory, and 2 wall cells need to be added.
                for(int i = 0; i < 4; i++)
                {
                    for(int j = 0; j < 2; j++)
                    {
                        Point wallCell = cell + new Point(j, i);
                        if (!wallGrid.IsWithinGrid(wallCell))
                            continue;

                        wallCells.Add(wallCell);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Empties borderDirections and leaves it empty when the cell itself has no content. Neighbours
    /// outside the grid or without content are skipped, so map edges and empty space never count as
    /// borders.
    /// </summary>
    protected void FindNeighborsWithDifferentTerritories(Point pt, List<Point> borderDirections)
    {
        borderDirections.Clear();
        SpawningGridCell content = subTerritoryGrid.GetContents(pt);
        if(content == null)
            return;

        for(int i = 0; i < Point.Neighbor4.Length; i++)
        {
            Point direction = Point.Neighbor4[i];
            Point position = pt + direction;
            if (!subTerritoryGrid.IsWithinGrid(position))
                continue;
            
            SpawningGridCell neighbor = subTerritoryGrid.GetContents(position);
            if (neighbor == null)
                continue;

            if (neighbor.territoryName != content.territoryName)
                borderDirections.Add(direction);
        }
    }
#endregion

    /// <summary>
    /// WallOn, WallOff, PlaceMap and both IsWallOn overloads forward to layout unchanged.
    /// </summary>
    public void WallOn(Point pt)
    {
        layout.WallOn(pt);
    }

    public void WallOff(Point pt)
    {
        layout.WallOff(pt);
    }

    public void PlaceMap(ASCIIMap map, Vector3 worldCenter, WallWriteType writeMode = WallWriteType.Additive)
    {
        layout.PlaceMap(map, worldCenter, writeMode);
    }

    public bool IsWallOn(Vector2 worldPos)
    {
        return layout.IsWallOn(worldPos);
    }

    public bool IsWallOn(Point wallCell)
    {
        return layout.IsWallOn(wallCell);
    }

    /// <summary>
    /// One shared zero-length array, so the default neighbour lookup returns an empty list without
    /// allocating.
    /// </summary>
    static protected readonly IList<UnitReference> s_emptyReferences = new UnitReference[0];
    public virtual IList<UnitReference> FindSpawnNeighboursOf(UnitScript source, SpaceNeighborEnum whichNeighbor)
    {
        return s_emptyReferences;
    }
}
