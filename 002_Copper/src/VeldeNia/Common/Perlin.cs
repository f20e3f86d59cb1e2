using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// Fractal (octave-summed) Perlin noise over Mathf.PerlinNoise, in 0..1. Each seed reads the
    /// noise field at its own offset, so different seeds give unrelated patterns.
    /// </summary>
    public static class Perlin
    {
        public static float FractalNoise(float x, float y, int seed)
        {
            return FractalNoise(x, y, seed, 4, 0.5f, 2f);
        }

        /// <summary>
        /// Each octave multiplies the frequency by lacunarity and the amplitude by persistence; the
        /// sum is divided by the total amplitude.
        /// </summary>
        public static float FractalNoise(float x, float y, int seed, int octaves, float persistence, float lacunarity)
        {
            var hash = new XXHash(seed);
            float offsetX = (hash.GetHash(0) & 0xffff) * 0.1f;
            float offsetY = (hash.GetHash(1) & 0xffff) * 0.1f;

            float sum = 0f;
            float amplitude = 1f;
            float frequency = 1f;
            float totalAmplitude = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += Mathf.PerlinNoise(x * frequency + offsetX, y * frequency + offsetY) * amplitude;
                totalAmplitude += amplitude;
                amplitude *= persistence;
                frequency *= lacunarity;
            }
            return totalAmplitude > 0f ? sum / totalAmplitude : 0f;
        }
    }
}
