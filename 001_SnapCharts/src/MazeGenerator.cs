/*
 * Base for maze builders that keep rooms in a dictionary keyed by grid point and link neighbours
 * through each MazeRoom's four exit flags. Subclasses fill rooms from the shared seeded rng in
 * Generate and then call Measure to set mazeMin, mazeMax and gridSize. Connect and Disconnect
 * change both sides of a link together, and FindShortestPath follows only linked exits between two
 * points. DebugDraw renders the rooms and links, and optionally that path, with DebugPlus.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using VeldeNia.Common;

public abstract class MazeGenerator
{
    public Point gridSize
    {
        get;
        protected set;
    }
    public virtual Point startPt
    {
        get;
        protected set;
    }
    public virtual Point endPt
    {
        get;
        protected set;
    }
    public Point mazeMin;
    public Point mazeMax;

    protected Rng rng;
    protected Dictionary<Point, MazeRoom> rooms;

    public abstract void Generate();

    public MazeGenerator(int seed)
    {
        rng = Rng.Create(seed);
        rooms = new Dictionary<Point, MazeRoom>();
    }

    /// <summary>
    /// Returns null for points with no room.
    /// </summary>
    public MazeRoom GetRoom(Point pt)
    {
        return rooms.GetDefault(pt, null);
    }

    /// <summary>
    /// Returns the live dictionary, so callers that change it change this maze.
    /// </summary>
    public Dictionary<Point, MazeRoom> GetRooms()
    {
        return rooms;
    }

    // Can they connect with each other?
    public bool CanConnect(Point pt, int dir)
    {
        return rooms.ContainsKey(pt + MazeRoom.exitDir[dir]);
    }

    /// <summary>
    /// Sets the exit in both rooms. For example, dir 0 from (2,3) sets exits[0] at (2,3) and
    /// exits[2] at (3,3). Throws if the neighbour has no room, and rooms[pt] throws if pt has none.
    /// </summary>
    public void Connect(Point pt, int dir)
    {
        if (!CanConnect(pt, dir))
        {
            throw new System.ArgumentException("No room at location " + (pt + MazeRoom.exitDir[dir]));
        }
        MazeRoom fromRoom = rooms[pt];
        MazeRoom toRoom = rooms[pt + MazeRoom.exitDir[dir]];
        fromRoom.exits[dir] = true;
        toRoom.exits[MazeRoom.GetOppositeExit(dir)] = true;
    }

    /// <summary>
    /// Mirror of Connect that clears both flags.
    /// </summary>
    public void Disconnect(Point pt, int dir)
    {
        if (!CanConnect(pt, dir))
        {
            throw new System.ArgumentException("No room at location " + (pt + MazeRoom.exitDir[dir]));
        }
        MazeRoom fromRoom = rooms[pt];
        MazeRoom toRoom = rooms[pt + MazeRoom.exitDir[dir]];
        fromRoom.exits[dir] = false;
        toRoom.exits[MazeRoom.GetOppositeExit(dir)] = false;
    }

    public virtual void DebugDraw(Vector3 offset = default(Vector3), bool showShortest = false, float time = 0f)
    {
        DebugPlus.DrawCircle(offset + startPt.ToVector3(), 0.2f, Color.green, 10, time);
        DebugPlus.DrawCross(offset + endPt.ToVector3(), Color.yellow, 0.2f, time);
        foreach (var room in rooms)
        {
            var pt = room.Key;
            var roomData = room.Value;
            if (roomData == null)
            {
                continue;
            }
            // Room squares are white for existing rooms and gray for holes, at half alpha.
            DebugPlus.DrawSquareA(offset + pt.ToVector3(), roomData.exists ? Color.white.SetA(0.5f) : Color.gray.SetA(0.5f), 0.3f, time);
            for (var j = 0; j < 4; ++j)
            {
                if (roomData.exits[j])
                {
                    DebugPlus.DrawArrow(offset + pt.ToVector3(), MazeRoom.exitDir[j].ToVector3() * 0.5f, Color.white.SetA(0.5f), 0.05f, time);
                }
            }
        }
        if (showShortest)
        {
            var colorSpecial = Color.Lerp(Color.red, Color.yellow, 0.5f);
            var path = FindShortestPath(startPt, endPt);
            if (path == null)
            {
                return;
            }
            // Arrows start at startPt, and path[0] is startPt, so the first arrow has zero length.
            var lastPt = startPt;
            for (int i = 0; i < path.Count; ++i)
            {
                var pt = path[i];
                DebugPlus.DrawArrow(offset + lastPt.ToVector3() + new Vector3(0.05f, 0.05f, 0f), (pt - lastPt).ToVector3(), colorSpecial, 0.05f, time);
                lastPt = pt;
            }
        }
    }

    /// <summary>
    /// Bounds are inclusive: rooms spanning x 0..3 and y 0..2 give gridSize (4, 3). mazeMin starts
    /// at 10000 and mazeMax at zero before the rooms are scanned.
    /// </summary>
    public void Measure()
    {
        mazeMin = Point.one * 10000;
        mazeMax = Point.zero;
        foreach (var kvp in rooms)
        {
            var pt = kvp.Key;
            if (pt.x < mazeMin.x)
            {
                mazeMin.x = pt.x;
            }
            if (pt.y < mazeMin.y)
            {
                mazeMin.y = pt.y;
            }
            if (pt.x > mazeMax.x)
            {
                mazeMax.x = pt.x;
            }
            if (pt.y > mazeMax.y)
            {
                mazeMax.y = pt.y;
            }
        }
        gridSize = mazeMax - mazeMin + Point.one;
    }

    // Uses a*, actually
    public IList<Point> FindShortestPath(Point start, Point end)
    {
        List<Point> candidates = new List<Point>(rooms.Count);
        HashSet<Point> visitedPts = new HashSet<Point>();
        var distances = new Dictionary<Point, int>();
        Dictionary<Point, Point> backPts = new Dictionary<Point, Point>();
        List<Point> result = new List<Point>();

        candidates.Add(start);
        distances[start] = 0;
        while (candidates.Count > 0)
        {
            var currentPt = candidates[candidates.Count - 1];
            candidates.RemoveAt(candidates.Count - 1);
            visitedPts.Add(currentPt);
            if (currentPt == end)
            {
                result.Add(currentPt);
                // Walks backPts from end back to start, then reverses so result begins at start.
                while (backPts.ContainsKey(currentPt))
                {
                    currentPt = backPts[currentPt];
                    result.Add(currentPt);
                }
                result.ReverseNonAlloc();
                break;
            }
            var currentRoom = rooms[currentPt];
            var distance = distances[currentPt] + 1;
            for (var dir = 0; dir < 4; ++dir)
            {
                if (!currentRoom.exits[dir])
                {
                    continue;
                }
                var dirPt = currentPt + MazeRoom.exitDir[dir];
                if (visitedPts.Contains(dirPt))
                {
                    continue;
                }
                // A shorter route to a point replaces its recorded distance and back pointer.
                if (distance < distances.GetDefault(dirPt, int.MaxValue))
                {
                    distances[dirPt] = distance;
                    backPts[dirPt] = currentPt;
                }
                if (!candidates.Contains(dirPt))
                {
                    candidates.Add(dirPt);
                }
            }
            // The comparator compares b's cost against a's, so the sort is descending and the
            // cheapest candidate ends up at the end of the list.
            candidates.Sort((a, b) =>
            {
                int da = distances[b];
                int db = distances[a];
                var afromend = end - b;
                int ta = afromend.Manhattan;
                var bfromend = end - a;
                int tb = bfromend.Manhattan;
                return (da + ta).CompareTo(db + tb);
            });
        }
        return result;
    }
}
