/*
 * Evaluates, measures and debug-draws a closed Catmull-Rom spline through the stored points, with
 * the last point joining back to the first. The segment between points i and i+1 is shaped by the
 * neighbours i-1 and i+2, which LoopIdx fetches around the loop. The static helpers take those
 * four control points directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using VeldeNia.Common;

public class CatmullRom
{
	public Vector2[] points;

	public CatmullRom(IEnumerable<Vector2> pts)
	{
		points = pts.ToArray();
	}

	public void DebugDraw(Color color, float time = 0, int resolution = 10)
	{
		// show points
		foreach (var p in points)
		{
			DebugPlus.DrawTick(p, color, 0.02f, time:time);
		}
		// draw spline - connect last with first to make it loop nicely
		for (int i = 0; i < points.Length; i++) {
			int j = LoopIdx(i + 1);
			DrawPathSegment(points[LoopIdx(i - 1)], points[i], points[j], points[LoopIdx(j + 1)], color, time, resolution);
		}
	}

	/// <summary>
	/// A negative index has one length added, so -1 maps to the last point; the modulo needs at
	/// least one point.
	/// </summary>
	public int LoopIdx(int idx)
	{
		if (idx < 0) {
			return idx + points.Length;
		}
		return idx % points.Length;
	}

	public Vector2 Interp(int idx0, int idx1, float t)
	{
		idx0 = LoopIdx(idx0);
		idx1 = LoopIdx(idx1);

		var idxm = LoopIdx(idx0 - 1);
		var idxp = LoopIdx(idx1 + 1);

		return PointOnCurve(points[idxm], points[idx0], points[idx1], points[idxp], t);
	}

	/// <summary>
	/// Splits a running position into a segment and a fraction: 2.25 uses points 2 and 3 at t 0.25,
	/// while exactly 3.0 gives t 0 and returns point 3 itself.
	/// </summary>
	public Vector2 Interp(float total)
	{
		return Interp(Mathf.FloorToInt(total), Mathf.CeilToInt(total), total - Mathf.FloorToInt(total));
	}

	/// <summary>
	/// At t 0 this yields p1 and at t 1 it yields p2; p0 and p3 only steer the tangents.
	/// </summary>
	public static Vector2 PointOnCurve(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
	{
		float t2 = t * t;
		float t3 = t2 * t;

		Vector2 pos = 0.5f * (
			2.0f *
			p1 + t *
			(-p0 + p2) + t2 *
			(2.0f * p0 - 5.0f * p1 + 4 * p2 - p3) + t3 *
			(-p0 + 3.0f * p1 - 3.0f * p2 + p3)
			);

		return pos;
	}

	public static float ApproxPathLength(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, int samples = 10)
	{
		float dist = 0;
		float dt = 1.0f / samples;

		Vector2 prev = p1;
		for (int i = 1; i < samples; i++) {
			Vector2 p = PointOnCurve(p0, p1, p2, p3, dt * i);
			dist += Vector2.Distance(prev, p);
			prev = p;
		}

		dist += Vector2.Distance(prev, p2);
		return dist;
	}

	public static void DrawPathSegment(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Color color, float time = 0, int samples = 10)
	{
		float t = 1.0f / samples;
		Vector2 prev = p1;
		for (int i = 1; i < samples; i++) {
			Vector2 p = PointOnCurve(p0, p1, p2, p3, t * i);
			Debug.DrawLine(prev, p, color, time);
			prev = p;
		}
		Debug.DrawLine(prev, p2, color, time);
	}

	/// <summary>
	/// Each step halves the bracket [a, c] toward whichever quarter point lies nearer the target,
	/// so six steps leave a width of 1/64; the first step compares t 0.25 with 0.75. The end a or c
	/// wins if it beats the last sample. Returns t, not a point.
	/// </summary>
	public static float FindClosest(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Vector2 target, int steps = 6)
	{
		float a = 0;
		float b = 0.5f;
		float c = 1;
		var last_sqr_dist = 1000f;
		for (int i=0; i<steps; i++) {
			var pab = PointOnCurve(p0, p1, p2, p3, (a + b) / 2);
			var pbc = PointOnCurve(p0, p1, p2, p3, (b + c) / 2);
			var sqr_dist_ab = (target - pab).sqrMagnitude;
			var sqr_dist_bc = (target - pbc).sqrMagnitude;
			if (sqr_dist_ab < sqr_dist_bc) {
				c = b;
				b = (a + b) / 2;
				last_sqr_dist = sqr_dist_ab;
			} else {
				a = b;
				b = (b + c) / 2;
				last_sqr_dist = sqr_dist_bc;
			}
		}

        if ((target - PointOnCurve(p0, p1, p2, p3, a)).sqrMagnitude < last_sqr_dist)
        {
            return a;
        }

        if ((target - PointOnCurve(p0, p1, p2, p3, c)).sqrMagnitude < last_sqr_dist)
        {
            return c;
        }

		return b;
	}
}
