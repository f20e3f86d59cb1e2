/*
 * Scatters points over a rectangle from the origin to the given dimensions so that no two points
 * from one run are closer than the separation. Distribute picks a random start point that the
 * validator accepts. It then repeatedly takes a random point from a pending list and tries
 * searchDepth candidates around it. A candidate must lie inside the rectangle, pass the caller's
 * validator and be far enough from the points already placed; accepted candidates join both the
 * output and the pending list. The run ends when no pending points remain.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// Generates pseudorandom points which are spread out pretty equally. The usual random number pick
/// a point until it's far enough from previous tends to clump. This is a trick to ensure spread of points.
/// </summary>
class PoissonDisk
{
    List < Vector2 > processList = new List< Vector2 >();
    int searchDepth;
    Vector2 worldDimensions;
    float separation;
    SpatialGrid<bool> regions;

    public PoissonDisk(Vector2 dimensions, float separation, int searchDepth)
    {
        this.searchDepth = searchDepth;
        this.separation = separation;
        this.worldDimensions = dimensions;
        // A cell side of separation/√2 makes a cell's diagonal equal to the separation, so two
        // accepted points never share a cell. The grid covers the larger dimension in both axes.
        var edgeLength = separation / Mathf.Sqrt(2.0f);
        var maxDim = Mathf.Max(worldDimensions.x, worldDimensions.y);
        regions = new SpatialGrid<bool>(edgeLength, maxDim, Vector2.zero);
    }

    public void Distribute(ref Rng rng, ref List<Vector2> distributionOut, Func<Vector2, bool> validator)
    {
        processList.Clear();
        regions.Clear();

        Vector2 firstPos;
        // Draws uniformly over the rectangle and repeats until the validator accepts a start
        // point.
        do
        {
            firstPos = new Vector2(rng.GetNextFloat() * worldDimensions.x, rng.GetNextFloat() * worldDimensions.y);
        } while (!validator(firstPos));

        // Points that were already in distributionOut before this call are kept but not checked
        // for separation; only points from firstIdx onward are checked.
        var firstIdx = distributionOut.Count;
        processList.Add(firstPos);
        distributionOut.Add(firstPos);
        regions.Set(true, firstPos);

        while (processList.Count > 0)
        {
            var sourceIdx = rng.GetNext(0, processList.Count);
            var source = processList[sourceIdx];
            // Each pending point is removed once it is taken, so it serves as a source exactly
            // once. The changed order does not matter because sources are picked at random.
            processList.QuickRemoveWithChangedOrder(sourceIdx);

            for (int i = 0; i < searchDepth; ++i)
            {
                var newPos = GenerateSampleAround(ref rng, source);
                Jot.Out("sample", newPos, "around", source);
                if (!IsValidWorldPos(newPos))
                {
                    Jot.Out("out of world bounds");
                    continue;
                }

                if (!validator(newPos))
                {
                    Jot.Out("invalid");
                    continue;
                }

                // The sample's own cell is checked first, then the distance to every point placed
                // so far, so points in adjacent cells also keep the separation.
                if (regions.GetContents(newPos))
                {
                    Jot.Out("region has point");
                    continue;
                }

                if (HasPointWithinSeparation(distributionOut, firstIdx, newPos))
                {
                    Jot.Out("too close to a point");
                    continue;
                }

                distributionOut.Add(newPos);
                processList.Add(newPos);
                regions.Set(true, newPos);
            }
        }
    }

    bool HasPointWithinSeparation(List<Vector2> points, int from, Vector2 p)
    {
        for (int j = from; j < points.Count; ++j)
        {
            if ((points[j] - p).sqrMagnitude < separation * separation)
                return true;
        }
        return false;
    }

    bool IsValidWorldPos(Vector2 p)
    {
        return p.x >= 0 && p.x < worldDimensions.x && p.y >= 0 && p.y < worldDimensions.y;
    }

    Vector2 GenerateSampleAround(ref Rng rng, Vector2 seedPos)
    {
        // Candidates lie between one and two separations away from the source.
        var dist = separation*(rng.GetNextFloat() + 1.0f);
        var angleInRadians = 360 * rng.GetNextFloat();
        var circle = new Vector2(dist * Mathf.Cos(angleInRadians), dist * Mathf.Sin(angleInRadians));
        return seedPos + circle;
    }
}
