using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// The cubic Hermite curve through p0 at t 0 and p1 at t 1, leaving p0 with tangent v0 and
    /// reaching p1 with tangent v1. The tangents are per whole segment: a velocity per second is
    /// multiplied by the segment's duration first.
    /// </summary>
    public static class HermiteCubic
    {
        public static Vector2 PointOnCurve(Vector2 p0, Vector2 v0, Vector2 p1, Vector2 v1, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * p0 + h10 * v0 + h01 * p1 + h11 * v1;
        }

        /// <summary>
        /// Debug lines along the curve, in segments straight pieces.
        /// </summary>
        public static void DrawPathSegment(Vector2 p0, Vector2 v0, Vector2 p1, Vector2 v1, Color color, int segments = 10, float duration = 0f)
        {
            Vector2 prev = p0;
            for (int i = 1; i <= segments; i++)
            {
                Vector2 next = PointOnCurve(p0, v0, p1, v1, i / (float)segments);
                Debug.DrawLine(prev, next, color, duration);
                prev = next;
            }
        }
    }
}
