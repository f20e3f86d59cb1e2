/*
 * Picks the four corner pieces of a tile from its eight neighbours. FillTileArray reads an
 * eight-entry perimeter in the order of PerimeterNeighbors. For each quarter of a 2x2 array, it
 * chooses a piece from the two side neighbours and the corner neighbour between them. The rotation
 * and scale helpers then orient each piece from its array slot and its piece kind.
 */
using UnityEngine;
using VeldeNia.Common;


public static class FourPieceTileUtils {
    public static void FillTileArray(bool[] perimeter, ref FourPieceTile[,] result) {
        // Each quarter shares its side entries with the next, so the indices run 0-2, 2-4, 4-6,
        // then 6, 7 and wrap to 0.
        result[0, 0] = SelectTile(perimeter[0], perimeter[1], perimeter[2]);
        result[0, 1] = SelectTile(perimeter[2], perimeter[3], perimeter[4]);
        result[1, 1] = SelectTile(perimeter[4], perimeter[5], perimeter[6]);
        result[1, 0] = SelectTile(perimeter[6], perimeter[7], perimeter[0]);
    }

    static FourPieceTile SelectTile(bool ls, bool corner, bool rs) {

        // The corner matters only when both sides are set: sides true, corner false and sides true
        // gives Inside. With one side or none, the corner is ignored.
        if (ls && rs) {
            if (corner) {
                return FourPieceTile.Center;
            } else {
                return FourPieceTile.Inside;
            }
        }

        if (ls && !rs) {
            return FourPieceTile.SideA;
        }

        if (!ls && rs) {
            return FourPieceTile.SideB;
        }

        if (!ls && !rs) {
            return FourPieceTile.Outside;
        }

        // No input reaches this, because the four checks above cover every combination of the two
        // sides.
        throw new UnityException("Shouldn't be able to get to the end of SelectTile " + ls + corner + rs);
    }

    /// <summary>
    /// Slot (0,0) gives 0, (0,1) gives -90, (1,0) gives 90 and (1,1) gives -180; any other input
    /// also gives 0.
    /// </summary>
    public static float GetTileRotationFromPosition(int tileArrayX, int tileArrayY) {
        if (tileArrayX == 0 && tileArrayY == 1) {
            return -90f;
        }

        if (tileArrayX == 1 && tileArrayY == 0) {
            return 90f;
        }

        if (tileArrayX == 1 && tileArrayY == 1) {
            return -180f;
        }

        return 0f;
    }

    /// <summary>
    /// SideB adds 90 degrees to the slot rotation, so at slot (1,1) it ends at -180 + 90 = -90.
    /// </summary>
    public static float GetTileRotationFromTile(FourPieceTile tile) {
        if (tile == FourPieceTile.SideB) {
            return 90f;
        }

        return 0f;
    }

    public static float GetTileRotation(int tileArrayX, int tileArrayY, FourPieceTile tile) {
        // Center pieces are never rotated, whatever the slot.
        if (tile == FourPieceTile.Center) return 0;

        return GetTileRotationFromPosition(tileArrayX, tileArrayY) + GetTileRotationFromTile(tile);
    }

    public static Vector2 GetTileScale(FourPieceTile tile, bool shouldFlip) {
        // Center, SideA and SideB flip on Y when asked; Inside and Outside always keep unit scale.
        switch (tile) {
            case FourPieceTile.Center: {
                if (shouldFlip) {
                    return new Vector2(1f, -1f);
                }
                break;
            }
            case FourPieceTile.SideA: {
                if (shouldFlip) {
                    return new Vector2(1f, -1f);
                }
                break;
            }
            case FourPieceTile.SideB: {
                if (shouldFlip) {
                    return new Vector2(1f, -1f);
                }
                break;
            }
        }

        return Vector2.one;
    }

    /// <summary>
    /// Offsets going round from (0,-1); even indices are side neighbours and odd indices are
    /// diagonals, which matches how FillTileArray treats the perimeter entries.
    /// </summary>
    public static Point[] PerimeterNeighbors = new Point[] {
        new Point(0, -1), 
        new Point(-1, -1), 
        new Point(-1, 0), 
        new Point(-1, 1), 
        new Point(0, 1), 
        new Point(1, 1),
        new Point(1, 0), 
        new Point(1, -1) 
    };
}
