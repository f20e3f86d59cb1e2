// Stand-in for UnityEngine.Random.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static readonly object s_Lock = new object();
        /// <summary>
        /// Numbers come from System.Random, so a seed given to InitState produces a different
        /// sequence here than the same seed does in Unity, which uses its own generator.
        /// </summary>
        static System.Random s_Rng = new System.Random();

        public static void InitState(int seed)
        {
            lock (s_Lock) s_Rng = new System.Random(seed);
        }

        // Uniform in [0, 1], both ends included.
        public static float value
        {
            get
            {
                lock (s_Lock) return (float)(s_Rng.Next(0, 0x1000001) / (double)0x1000000);
            }
        }

        public static float Range(float min, float max) { return min + (max - min) * value; }

        // max exclusive; when max < min the result is in (max, min].
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            long span = (long)max - min;
            long r;
            lock (s_Lock) r = (long)(s_Rng.NextDouble() * Math.Abs(span));
            return span > 0 ? (int)(min + r) : (int)(min - r);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = value * 2f - 1f;
                float angle = value * 2f * Mathf.PI;
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r, z);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get { return onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0); }
        }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value);
            float s = Mathf.Lerp(saturationMin, saturationMax, value);
            float v = Mathf.Lerp(valueMin, valueMax, value);
            return Color.HSVToRGB(h, s, v);
        }
    }
}
