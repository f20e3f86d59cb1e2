using UnityEngine;

namespace VeldeNia.Common
{
    public static class Bezier
    {
        /// <summary>
        /// The quadratic Bezier curve from p0 to p2 pulled towards control: t 0 gives p0, t 1 gives
        /// p2. t is not clamped.
        /// </summary>
        public static Vector2 Quadratic(Vector2 p0, Vector2 control, Vector2 p2, float t)
        {
            float u = 1f - t;
            return u * u * p0 + 2f * u * t * control + t * t * p2;
        }
    }
}
