/*
 * Builds a random-walk maze on an unbounded grid: a main route walked from the origin, then side
 * branches grown off existing rooms. Generate runs GenerateMainRoute first, which fills rooms and
 * sets startPt and endPt, then asks GenerateSidePath for numBranches branches, then calls Measure
 * for the bounds. Main-route rooms are flagged isGoldenPath and branch rooms are not. A branch may
 * loop back into an existing room only when the shortest start-to-end path keeps its length and
 * stays on flagged rooms. All randomness comes from the base class rng, so one seed gives one
 * maze.
 */
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class MazeDrunk : MazeGenerator
{
    /// <summary>
    /// Filled with the main route's points once a route long enough is found.
    /// </summary>
    private HashSet<Point> mainRoutePoints;

    /// <summary>
    /// A branch step may join an occupied neighbour only when a float drawn from rng is at most
    /// this value.
    /// </summary>
    private float reconnectChance;

    private int pathLength;

    private int numBranches;

    private Distribution branchLength;

    /// <summary>
    /// When false, rooms with a single exit are neither used as branch starts nor joined by a
    /// reconnection.
    /// </summary>
    private bool canBranchFromEnd;

    public MazeDrunk(int pathLength, int numBranches, Distribution branchLength, float reconnectChance, bool canBranchFromEnd, int seed) : base(seed)
    {
        this.pathLength = pathLength;
        this.numBranches = numBranches;
        this.branchLength = branchLength;
        this.reconnectChance = reconnectChance;
        this.canBranchFromEnd = canBranchFromEnd;
        mainRoutePoints = new HashSet<Point>();
    }

    public override void Generate()
    {
        GenerateMainRoute();
        for (int i = 0; i < numBranches; ++i)
        {
            GenerateSidePath();
        }
        Measure();
    }

    /// <summary>
    /// Makes one branch in up to three passes. Each pass starts at a randomly drawn position in the
    /// rooms' enumeration order and scans forward to the end. The first start room that yields at
    /// least one new room ends the call; if none does, no branch is added.
    /// </summary>
    private void GenerateSidePath()
    {
        // Try a few times to generate a path.
        for (int t = 0; t < 3; ++t)
        {
            int roomPickCounter = rng.GetNext(0, rooms.Count - 1);
            int i = 0;
            foreach (KeyValuePair<Point, MazeRoom> kvp in rooms)
            {
                if (i < roomPickCounter)
                {
                    ++i;
                    continue;
                }
                // The goal room is never a branch start.
                if (kvp.Key == endPt)
                {
                    ++i;
                    continue;
                }
                // A room with one exit is a dead end, and it may start a branch only when
                // canBranchFromEnd is set.
                if (canBranchFromEnd || kvp.Value.GetExitCount() > 1)
                {
                    // Branch length is drawn per start room from the distribution and rounded to
                    // whole rooms.
                    bool success = GenerateSidePath(kvp.Key, Mathf.RoundToInt(branchLength.Generate(ref rng)));
                    if (success)
                    {
                        return;
                    }
                }
                ++i;
            }
        }
    }

    /// <summary>
    /// Makes up to five attempts, each clearing rooms first. The first walk with at least
    /// pathLength rooms becomes the route, with startPt at the origin and endPt where the walk
    /// stopped. If every attempt falls short, rooms keep the last walk and startPt and endPt are
    /// not assigned.
    /// </summary>
    private void GenerateMainRoute()
    {
        for (int tryCounter = 0; tryCounter < 5; ++tryCounter)
        {
            rooms.Clear();
            Point goalPt = GeneratePath(Point.zero);
            if (rooms.Count >= pathLength)
            {
                startPt = Point.zero;
                endPt = goalPt;
                Measure();
                mainRoutePoints.UnionWith(rooms.Keys);
                return;
            }
        }
    }

    /// <summary>
    /// Walks up to pathLength steps from start, each step moving to a random unoccupied neighbour
    /// and connecting to it; a step with every neighbour occupied adds nothing. Returns the last
    /// point reached, so the room count ends between 1 and pathLength + 1.
    /// </summary>
    private Point GeneratePath(Point start)
    {
        Point currentPt = start;
        int dir = -1;
        MazeRoom currentRoom = new MazeRoom();
        currentRoom.isGoldenPath = true;
        rooms[currentPt] = currentRoom;

        List<int> shuffledDirs = new List<int>();

        for (int i = 0; i < pathLength; ++i)
        {
            shuffledDirs.Clear();
            for (int j = 0; j < 4; ++j)
            {
                if (j != dir)
                {
                    shuffledDirs.Add(j);
                }
            }
            shuffledDirs.ShuffleInPlace(ref rng);

            foreach (var otherDir in shuffledDirs)
            {
                var otherDirVector = MazeRoom.exitDir[otherDir];
                var newPt = currentPt + otherDirVector;
                if (rooms.ContainsKey(newPt))
                {
                    continue;
                }
                var newRoom = new MazeRoom();
                newRoom.isGoldenPath = true;
                rooms[newPt] = newRoom;
                Connect(currentPt, otherDir);
                currentRoom = newRoom;
                currentPt = newPt;
                break;
            }
        }
        return currentPt;
    }

    /// <summary>
    /// Grows a branch of up to length steps from start and returns true only if at least one new
    /// room was made. Each step tries the current room's unused exits in random order, skipping
    /// dir, which after a move is the exit back to the room just left.
    /// </summary>
    private bool GenerateSidePath(Point start, int length)
    {
        Point currentPt = start;
        int dir = -1;
        MazeRoom currentRoom = rooms[start];

        // Current shortest distance.
        int goldLength = FindShortestPath(startPt, endPt).Count;
        List<int> shuffledDirs = new List<int>();
        int produced = 0;

        for (int i = 0; i < length; ++i)
        {
            shuffledDirs.Clear();
            for (int j = 0; j < 4; ++j)
            {
                if (currentRoom.exits[j])
                {
                    continue;
                }
                if (j == dir)
                {
                    continue;
                }
                shuffledDirs.Add(j);
            }
            shuffledDirs.ShuffleInPlace(ref rng);
            foreach (var otherDir in shuffledDirs)
            {
                var otherDirVector = MazeRoom.exitDir[otherDir];
                var newPt = currentPt + otherDirVector;
                dir = MazeRoom.GetOppositeExit(otherDir);
                // An occupied neighbour is joined only after the chance test, the goal check and
                // the dead-end rule all pass.
                if (rooms.ContainsKey(newPt))
                {
                    float r = rng.GetNextFloat();
                    // Test probability of reconnecting.
                    if (r > reconnectChance)
                    {
                        continue;
                    }
                    // Don't reconnect to the goal.
                    if (newPt == endPt)
                    {
                        continue;
                    }
                    MazeRoom neighbor = rooms[newPt];
                    // If we're not allowed to branch from the end and this room has only one exit, this will
                    // make it two exits, so continue.
                    if (!canBranchFromEnd && neighbor.GetExitCount() == 1)
                    {
                        continue;
                    }
                    // Tentative connection!
                    Connect(currentPt, otherDir);
                    // For example, if the gold path has 9 points and the new link makes a 7-point
                    // path, or any point lies in a branch room, the link is undone and the next
                    // direction is tried.
                    var newPath = FindShortestPath(startPt, endPt);
                    // Path from start -> end changed.  Revert it.
                    if (newPath.Count != goldLength || !IsAllOnGoldenPath(newPath))
                    {
                        Disconnect(currentPt, otherDir);
                        continue;
                    }
                    // A kept reconnection ends the branch, and it counts as success only if rooms
                    // were already added before it.
                    return produced > 0;
                }
                // Proceed to next room.
                {
                    // New branch rooms leave isGoldenPath false, which IsAllOnGoldenPath relies on
                    // to tell them from route rooms.
                    var newRoom = new MazeRoom();
                    rooms[newPt] = newRoom;
                    Connect(currentPt, otherDir);
                    currentRoom = newRoom;
                    currentPt = newPt;
                }
                ++produced;
                break;
            }
        }
        return produced > 0;
    }

    /// <summary>
    /// True when every room on path is flagged golden; an empty path also gives true.
    /// </summary>
    private bool IsAllOnGoldenPath(IList<Point> path)
    {
        for (int i = 0; i < path.Count; ++i)
        {
            var room = rooms[path[i]];
            if (!room.isGoldenPath)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Redraws from rng.GetNext(4) until the value differs from except.
    /// </summary>
    private int RandomDir(int except)
    {
        int dir = rng.GetNext(4);
        while (dir == except)
        {
            dir = rng.GetNext(4);
        }
        return dir;
    }
}
