/*
 * Splits a square playfield centred on the origin into a grid of square regions and converts
 * between world positions, grid coordinates and region indices, numbered row by row as y *
 * regionDivision + x. Only the x and y of a position are used. Lookups of the 3×3 block around a
 * region are built once and cached per region, while the wider neighbourhood query adds its
 * results into a set the caller supplies.
 */
using System.Collections.Generic;
using UnityEngine;

public class RegionMap
{
    public int regionSize;
    public int regionDivision;
    public float playfieldSize;
    float originOffset;

    /// <summary>
    /// Indexed by region and filled lazily by getNeighboringRegionsIncludingSelf; each cached list
    /// is shared with every caller that receives it.
    /// </summary>
    public List<int>[] cachedNeighborRegions;

    //pre-calculated neighbor offsets as x, y pairs
    int[] expandedNeighbors = new[]
    {
        -1,-3,   0,-3,   1,-3,
        -2,-2,  -1,-2,   0,-2,   1,-2,   2,-2,
        -3,-1,  -2,-1,  -1,-1,   0,-1,   1,-1,   2,-1,   3,-1,
        -3, 0,  -2, 0,  -1, 0,   0, 0,   1, 0,   2, 0,   3, 0,
        -3, 1,  -2, 1,  -1, 1,   0, 1,   1, 1,   2, 1,   3, 1,
        -2, 2,  -1, 2,   0, 2,   1, 2,   2, 2,
        -1, 3,   0, 3,   1, 3,
    };

    /// <summary>
    /// With regionSize 500, regionDivision is floor(2400 / 500) = 4, the playfield is 2000 wide,
    /// and originOffset 1000 centres it so coordinates run from −1000 to 1000 across 16 regions.
    /// </summary>
    public RegionMap(int _regionSize)
    {
        regionSize = _regionSize; 
        regionDivision = (int)Mathf.Floor(2400f / regionSize);
        playfieldSize = regionSize * regionDivision;
        originOffset = playfieldSize * 0.5F;

        cachedNeighborRegions = new List<int>[getNumRegions()];
    }

    /// <summary>
    /// Positions outside the playfield clamp to edge cells. With regionSize 500, x = 1200 gives
    /// 2200 / 500 = 4.4, truncated to 4 and clamped to 3; x = −1200 gives −0.4, truncated to 0.
    /// </summary>
    public int regionForPosition(Vector3 position)
    {
        int x = Mathf.Clamp((int)((position.x + originOffset) / regionSize), 0, regionDivision - 1);
        int y = Mathf.Clamp((int)((position.y + originOffset) / regionSize), 0, regionDivision - 1);
        return regionForCoords(x, y);
    }

    public void coordsForPosition(Vector3 position, out int x, out int y)
    {
        x = Mathf.Clamp((int)((position.x + originOffset) / regionSize), 0, regionDivision - 1);
        y = Mathf.Clamp((int)((position.y + originOffset) / regionSize), 0, regionDivision - 1);
    }

    public bool areCoordsInBounds(int x, int y)
    {
        return x >= 0 && x <= (regionDivision - 1) && y >= 0 && y <= (regionDivision - 1);
    }

    public int regionForCoords(int x, int y)
    {
        return y * regionDivision + x;
    }

    /// <summary>
    /// Inverse of regionForCoords; region 6 with regionDivision 4 gives x 2, y 1.
    /// </summary>
    public void coordsForRegion(int region, out int x, out int y)
    {
        y = region / regionDivision;
        x = region % regionDivision;
    }

    /// <summary>
    /// Returns the centre of the region's cell with z set to 0.
    /// </summary>
    public Vector3 positionForRegion(int region)
    {
        int x, y;
        coordsForRegion(region, out x, out y);

        float positionX = x * regionSize - originOffset;
        float positionY = y * regionSize - originOffset;
       
        return new Vector3(positionX + (regionSize / 2f), positionY + (regionSize / 2f), 0f);
    }

    public int getNumRegions()
    {
        return regionDivision * regionDivision;
    }

    /// <summary>
    /// Order is self, the four orthogonal cells, then the four diagonals; edge and corner regions
    /// get fewer entries. The cached list is returned directly, so changing it changes later
    /// results.
    /// </summary>
    public List<int> getNeighboringRegionsIncludingSelf(int region)
    {
        if (cachedNeighborRegions[region] != null)
            return cachedNeighborRegions[region];

        int x, y;
        coordsForRegion(region, out x, out y);

        List<int> result = new List<int>();
        result.Add(region);

        if (x > 0) // left
            result.Add(regionForCoords(x - 1, y));

        if (y > 0) // up
            result.Add(regionForCoords(x, y - 1));

        if (x < regionDivision - 1) // right
            result.Add(regionForCoords(x + 1, y));

        if (y < regionDivision - 1) // down
            result.Add(regionForCoords(x, y + 1));

        if ((x > 0) && (y > 0)) // left-up
            result.Add(regionForCoords(x - 1, y - 1));

        if ((x > 0) && (y < regionDivision - 1)) // left-down
            result.Add(regionForCoords(x - 1, y + 1));

        if ((x < regionDivision - 1) && (y > 0)) // right-up
            result.Add(regionForCoords(x + 1, y - 1));

        if ((x < regionDivision - 1) && (y < regionDivision - 1)) // right-down
            result.Add(regionForCoords(x + 1, y + 1));

        cachedNeighborRegions[region] = result;
        return result;
    }
    
    /// <summary>
    /// Adds to result without clearing it, so several regions can be merged into one set; offsets
    /// that fall outside the grid are skipped.
    /// </summary>
    public void getExpandedNeighboringRegionsIncludingSelf(int region, HashSet<int> result)
    {
        int x, y;
        coordsForRegion(region, out x, out y);

        for (int i=0; i < expandedNeighbors.Length; i += 2)
        {
            int ex = x + expandedNeighbors[i];
            if (ex < 0 || ex >= regionDivision) continue;
            int ey = y + expandedNeighbors[i+1];
            if (ey < 0 || ey >= regionDivision) continue;
            result.Add(regionForCoords(ex, ey));
        }
    }

    public int regionForObject(GameObject obj)
    {
        return regionForPosition(obj.transform.position);
    }
    
}
