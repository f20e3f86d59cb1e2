/*
 * Holds one maze cell: whether it exists, whether it lies on the main route, and four exit flags
 * indexed like exitDir, with helpers to count exits and map an exit to the one facing back.
 */
using UnityEngine;
using VeldeNia.Common;

public class MazeRoom
{
    public bool isGoldenPath;
    public bool exists = true; // False represents a hole in the maze, obviously
    public bool[] exits = new bool[4];   // right, up, left, down

    public static Point[] exitDir = new Point[]
    {
        new Point(1, 0),
        new Point(0, 1),
        new Point(-1, 0),
        new Point(0, -1)
    };

    public int GetExitCount()
    {
        int count = 0;
        for (int i = 0; i < exits.Length; ++i)
        {
            if (exits[i])
            {
                ++count;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns the index two steps round, e.g. 1 (up) gives 3 (down); any index outside 0 to 3
    /// throws.
    /// </summary>
    public static int GetOppositeExit(int exitIndex)
    {
        switch (exitIndex)
        {
            case 0:
                return 2;
            case 1:
                return 3;
            case 2:
                return 0;
            case 3:
                return 1;
            default:
                throw new System.ArgumentException("Can't get opposite exit index of " + exitIndex);
        }
    }
}
