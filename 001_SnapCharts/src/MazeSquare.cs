/*
 * Carves a maze inside a fixed rectangle by depth-first recursion from startPt. Each room, in
 * shuffled order, opens a link to every in-grid neighbour not yet holding a room and recurses into
 * it.
 */
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class MazeSquare : MazeGenerator
{
    public MazeSquare(Point gridSize, Point startPt, Point endPt, int seed) : base(seed)
    {
        this.gridSize = gridSize;
        this.startPt = startPt;
        this.endPt = endPt;
    }

    /// <summary>
    /// Measure at the end replaces the requested gridSize with the span of the rooms actually made.
    /// </summary>
    public override void Generate()
    {
        rooms.Clear();
        Point currentPt = startPt;
        MazeRoom root = new MazeRoom();
        rooms[currentPt] = root;
        GenerateImpl(currentPt);
        Measure();
    }

    public bool IsWithinGrid(Point newPt)
    {
        return (newPt.x >= 0 && newPt.x < gridSize.x && newPt.y >= 0 && newPt.y < gridSize.y);
    }

    private void GenerateImpl(Point currentPos)
    {
        MazeRoom currentRoom = rooms[currentPos];
        List<int> shuffledDirs = new List<int>(new int[] { 0, 1, 2, 3 });
        shuffledDirs.ShuffleInPlace(ref rng);
        for (int i = 0; i < shuffledDirs.Count; ++i)
        {
            var dir = shuffledDirs[i];
            if (currentRoom.exits[dir])
            {
                continue;
            }
            var newPt = currentPos + MazeRoom.exitDir[dir];
            if (!IsWithinGrid(newPt))
            {
                continue;
            }
            if (rooms.ContainsKey(newPt))
            {
                continue;
            }
            // Links are set by hand on both rooms, as Connect would.
            currentRoom.exits[dir] = true;
            var newRoom = new MazeRoom();
            newRoom.exits[MazeRoom.GetOppositeExit(dir)] = true;
            rooms[newPt] = newRoom;
            // The walk never continues past endPt, so the goal is a leaf room; when startPt equals
            // endPt, only the start room's direct neighbours are added.
            if (endPt != startPt && newPt != endPt)
            {
                GenerateImpl(newPt);
            }
        }
    }
}
