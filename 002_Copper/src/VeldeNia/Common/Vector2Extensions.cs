using System.Globalization;
using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// Vector2 helpers. Angles here are in degrees, counterclockwise from +x; a unit's rotation,
    /// clockwise from up, is 90 minus that angle.
    /// </summary>
    public static class Vector2Extensions
    {
        /// <summary>
        /// "No position", returned where a search finds nothing.
        /// </summary>
        public static readonly Vector2 Invalid = new Vector2(float.MaxValue, float.MaxValue);

        /// <summary>
        /// The unit vector at degrees: 0 gives (1, 0), 90 gives (0, 1).
        /// </summary>
        public static Vector2 FromAngle(this float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
        }

        /// <summary>
        /// The angle of v in degrees, in (-180, 180].
        /// </summary>
        public static float Angle2D(this Vector2 v)
        {
            return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
        }

        public static Vector2 RotateBy2D(this Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>
        /// v turned a quarter turn counterclockwise: (1, 0) gives (0, 1).
        /// </summary>
        public static Vector2 Left2D(this Vector2 v)
        {
            return new Vector2(-v.y, v.x);
        }

        /// <summary>
        /// v turned a quarter turn clockwise: (1, 0) gives (0, -1).
        /// </summary>
        public static Vector2 Right2D(this Vector2 v)
        {
            return new Vector2(v.y, -v.x);
        }

        /// <summary>
        /// Which side of the line from a through b p lies on: positive on the left, negative on the
        /// right, 0 on the line.
        /// </summary>
        public static float LineSide(this Vector2 p, Vector2 a, Vector2 b)
        {
            return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        }

        public static Vector3 XYZ(this Vector2 v)
        {
            return new Vector3(v.x, v.y, 0f);
        }

        /// <summary>
        /// (x, y, 1), as a scale that leaves z alone.
        /// </summary>
        public static Vector3 XYZ1(this Vector2 v)
        {
            return new Vector3(v.x, v.y, 1f);
        }

        public static Vector2 SetX(this Vector2 v, float x)
        {
            return new Vector2(x, v.y);
        }

        /// <summary>
        /// Equal to the last bit, unlike ==, which allows a small difference.
        /// </summary>
        public static bool Exactly(this Vector2 a, Vector2 b)
        {
            return a.x == b.x && a.y == b.y;
        }

        /// <summary>
        /// Both components in round-trip precision, joined by separator.
        /// </summary>
        public static string ToPreciseString(this Vector2 v, char separator)
        {
            return v.x.ToString("R", CultureInfo.InvariantCulture) + separator + v.y.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
