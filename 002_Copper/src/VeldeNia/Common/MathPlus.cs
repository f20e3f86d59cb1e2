using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// Float helpers. Angles are in degrees.
    /// </summary>
    public static class MathPlus
    {
        public static bool Approximately(float a, float b)
        {
            return Mathf.Approximately(a, b);
        }

        public static bool Approximately(float a, float b, float epsilon)
        {
            return Mathf.Abs(a - b) <= epsilon;
        }

        /// <summary>
        /// The same angle in [-180, 180): 190 gives -170, and 180 gives -180. The difference of two
        /// angles normalized this way is the signed shortest turn between them.
        /// </summary>
        public static float NormalizeAngle(this float angle)
        {
            angle %= 360f;
            if (angle >= 180f)
                angle -= 360f;
            else if (angle < -180f)
                angle += 360f;
            return angle;
        }

        /// <summary>
        /// The same angle in [0, 360): -90 gives 270.
        /// </summary>
        public static float NormalizeAngle0To360(float angle)
        {
            angle %= 360f;
            if (angle < 0f)
                angle += 360f;
            return angle;
        }

        /// <summary>
        /// Maps value linearly from inMin..inMax onto outMin..outMax, without clamping.
        /// </summary>
        public static float MapValue(float value, float inMin, float inMax, float outMin, float outMax)
        {
            return outMin + (value - inMin) * (outMax - outMin) / (inMax - inMin);
        }

        /// <summary>
        /// Grows the circle as little as possible so it holds both its old area and p; a p already
        /// inside changes nothing.
        /// </summary>
        public static void ExtendCircleToContainPoint(ref Vector2 center, ref float radius, Vector2 p)
        {
            float dist = Vector2.Distance(center, p);
            if (dist <= radius)
                return;
            float newRadius = (radius + dist) / 2f;
            center += (p - center) / dist * (newRadius - radius);
            radius = newRadius;
        }

        public static bool IsZero(this float value)
        {
            return Mathf.Approximately(value, 0f);
        }

        public static bool IsEqualTo(this float value, float other)
        {
            return Mathf.Approximately(value, other);
        }

        /// <summary>
        /// Moves value towards target by factor of the gap: 0 keeps value, 1 gives target.
        /// </summary>
        public static float MovingAvg(this float value, float target, float factor)
        {
            return value + (target - value) * factor;
        }
    }
}
