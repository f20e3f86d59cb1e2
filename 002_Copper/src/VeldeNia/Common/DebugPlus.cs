using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// Debug shapes built from Debug.DrawLine, in the XY plane. A duration of 0 shows a shape for
    /// one frame. Vector2 positions convert to Vector3 with z 0.
    /// </summary>
    public static class DebugPlus
    {
        /// <summary>
        /// A small plus sign; a positive worldRadius sets its half-length instead of size.
        /// </summary>
        public static void DrawTick(Vector3 pos, Color color, float size = 0.05f, float time = 0f, float worldRadius = 0f)
        {
            float half = worldRadius > 0f ? worldRadius : size;
            Debug.DrawLine(pos - Vector3.right * half, pos + Vector3.right * half, color, time);
            Debug.DrawLine(pos - Vector3.up * half, pos + Vector3.up * half, color, time);
        }

        public static void DrawCross(Vector3 pos, Color color, float size = 0.1f, float duration = 0f)
        {
            Debug.DrawLine(pos + new Vector3(-size, -size, 0f), pos + new Vector3(size, size, 0f), color, duration);
            Debug.DrawLine(pos + new Vector3(-size, size, 0f), pos + new Vector3(size, -size, 0f), color, duration);
        }

        public static void DrawCircle(this Vector3 center, float radius, Color color, int sides = 16, float duration = 0f)
        {
            if (sides < 3)
                sides = 3;
            Vector3 prev = center + new Vector3(radius, 0f, 0f);
            for (int i = 1; i <= sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                Vector3 next = center + new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
                Debug.DrawLine(prev, next, color, duration);
                prev = next;
            }
        }

        /// <summary>
        /// A line from from to from + dir, with two head strokes of headSize at the far end.
        /// </summary>
        public static void DrawArrow(Vector3 from, Vector3 dir, Color color, float headSize = 0.1f, float duration = 0f)
        {
            Vector3 to = from + dir;
            Debug.DrawLine(from, to, color, duration);
            if (dir.sqrMagnitude <= 0f)
                return;
            Vector3 back = -dir.normalized * headSize;
            Vector3 side = new Vector3(-back.y, back.x, 0f) * 0.5f;
            Debug.DrawLine(to, to + back + side, color, duration);
            Debug.DrawLine(to, to + back - side, color, duration);
        }

        public static void DrawRect(Rect rect, Color color, float duration = 0f, Vector3 offset = default(Vector3))
        {
            Vector3 a = new Vector3(rect.xMin, rect.yMin, 0f) + offset;
            Vector3 b = new Vector3(rect.xMax, rect.yMin, 0f) + offset;
            Vector3 c = new Vector3(rect.xMax, rect.yMax, 0f) + offset;
            Vector3 d = new Vector3(rect.xMin, rect.yMax, 0f) + offset;
            Debug.DrawLine(a, b, color, duration);
            Debug.DrawLine(b, c, color, duration);
            Debug.DrawLine(c, d, color, duration);
            Debug.DrawLine(d, a, color, duration);
        }

        /// <summary>
        /// The bounds' outline in the XY plane.
        /// </summary>
        public static void DrawBounds(Bounds bounds, Color color, float duration = 0f)
        {
            DrawRect(new Rect(bounds.min.x, bounds.min.y, bounds.size.x, bounds.size.y), color, duration, new Vector3(0f, 0f, bounds.center.z));
        }

        /// <summary>
        /// An axis-aligned square of side size centred on center.
        /// </summary>
        public static void DrawSquareA(Vector3 center, Color color, float size, float duration = 0f)
        {
            DrawRect(new Rect(center.x - size / 2f, center.y - size / 2f, size, size), color, duration, new Vector3(0f, 0f, center.z));
        }

        public static void DrawSquare(Vector3 center, Color color, float size, float duration = 0f)
        {
            DrawSquareA(center, color, size, duration);
        }

        /// <summary>
        /// A line from from to from + dir, ending in a square of side size.
        /// </summary>
        public static void DrawSquareArrow(Vector3 from, Vector3 dir, Color color, float size, float duration = 0f)
        {
            Debug.DrawLine(from, from + dir, color, duration);
            DrawSquareA(from + dir, color, size, duration);
        }
    }
}
