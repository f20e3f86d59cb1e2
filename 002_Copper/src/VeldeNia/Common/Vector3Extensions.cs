using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// Vector3 helpers for the XY plane the game is played in. Angles are in degrees,
    /// counterclockwise from +x.
    /// </summary>
    public static class Vector3Extensions
    {
        public static float Angle2D(Vector3 dir)
        {
            return Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        }

        public static Vector3 FromAngle(float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f);
        }

        public static Vector2 XY(this Vector3 v)
        {
            return new Vector2(v.x, v.y);
        }

        public static Vector3 SetX(this Vector3 v, float x)
        {
            return new Vector3(x, v.y, v.z);
        }

        public static Vector3 SetZ(this Vector3 v, float z)
        {
            return new Vector3(v.x, v.y, z);
        }

        /// <summary>
        /// Component-wise product.
        /// </summary>
        public static Vector3 MulPointwise(this Vector3 v, Vector3 o)
        {
            return new Vector3(v.x * o.x, v.y * o.y, v.z * o.z);
        }

        /// <summary>
        /// The unit vector of the eight compass directions nearest to v's direction in the XY
        /// plane; zero for a zero vector.
        /// </summary>
        public static Vector3 SnapTo45(this Vector3 v)
        {
            if (v.x == 0f && v.y == 0f)
                return Vector3.zero;
            float snapped = Mathf.Round(Angle2D(v) / 45f) * 45f;
            return FromAngle(snapped);
        }
    }
}
