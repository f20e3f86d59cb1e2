/*
 * Tests whether two rotated rectangles overlap with a separating-axis check. GetPoints fills
 * corner arrays rotated by degrees about each rectangle's center. DoesIntersect projects both sets
 * onto each rectangle's two edge directions and reports no overlap as soon as one axis separates
 * them. The Rect overload writes into two static buffers reused on every call.
 */
using UnityEngine;
using VeldeNia.Common;

public class Collision2D {

	public static bool DoesIntersect(Rect a, float rota, Rect b, float rotb) {
		GetPoints(a, rota, s_a_pts);
		GetPoints(b, rotb, s_b_pts);
		return DoesIntersect(s_a_pts, s_b_pts);
	}

	private static Vector2[] s_a_pts = new Vector2[4];
	private static Vector2[] s_b_pts = new Vector2[4];

	public static void GetPoints(Rect a, float rota, Vector2[] result) {
		Quaternion rot = Quaternion.AngleAxis(rota, Vector3.forward);
		Vector2 center = a.center;
		float w2 = a.width / 2f;
		float h2 = a.height / 2f;

		// Corner order matters: corner 0 minus corner 2 is the width edge and corner 0 minus
		// corner 1 the height edge, the axes DoesIntersect uses.
		result[0] = center + (rot * new Vector2(w2, h2)).XY();
		result[1] = center + (rot * new Vector2(w2, -h2)).XY();
		result[2] = center + (rot * new Vector2(-w2, h2)).XY();
		result[3] = center + (rot * new Vector2(-w2, -h2)).XY();
	}

	public static bool DoesIntersect(Vector2[] a, Vector2[] b) {
		if(SeparateOnAxis(a, b, a[0] - a[2])) {
			return false;
		}
		if(SeparateOnAxis(a, b, a[0] - a[1])) {
			return false;
		}
		if(SeparateOnAxis(b, a, b[0] - b[2])) {
			return false;
		}
		if(SeparateOnAxis(b, a, b[0] - b[1])) {
			return false;
		}
		return true;
	}

	public static bool SeparateOnAxis(Vector2[] a, Vector2[] b, Vector2 axis) {
		float minA = float.PositiveInfinity;
		float maxA = float.NegativeInfinity;

		float minB = float.PositiveInfinity;
		float maxB = float.NegativeInfinity;

		for(var i = 0; i < 4; i++) {
			float projA = Vector2.Dot(a[i], axis);
			if(projA > maxA) {
				maxA = projA;
			}
			if(projA < minA) {
				minA = projA;
			}

			float projB = Vector2.Dot(b[i], axis);
			if(projB > maxB) {
				maxB = projB;
			}
			if(projB < minB) {
				minB = projB;
			}
		}

		// Axes are not normalized, which only scales projections. Touching ranges count as
		// overlap: A on [0,2] and B on [3,5] separate, while [0,3] and [3,5] do not.
		return maxA < minB || maxB < minA;
	}
}
