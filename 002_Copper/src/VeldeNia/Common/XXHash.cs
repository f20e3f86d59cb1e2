/*
 * Hashes ints with the xxHash32 steps. The one-int path mixes the value into a seed-plus-length
 * start, and the four-int path runs one round in each of four seeded lanes and merges them. Both
 * finish through the same Avalanche bit mixing.
 */
namespace VeldeNia.Common
{
    /// <summary>
    /// 32-bit xxHash of one or four ints, read as their little-endian bytes, under a per-instance
    /// seed. The same seed and data always give the same hash.
    /// </summary>
    public struct XXHash
    {
        const uint Prime1 = 2654435761u;
        const uint Prime2 = 2246822519u;
        const uint Prime3 = 3266489917u;
        const uint Prime4 = 668265263u;
        const uint Prime5 = 374761393u;

        readonly uint seed;

        public XXHash(int seed)
        {
            this.seed = (uint)seed;
        }

        public uint GetHash(int data)
        {
            unchecked
            {
                // 4u is the input length in bytes, added as xxHash does for short inputs; the int
                // then goes through the four-byte tail step.
                uint h = seed + Prime5 + 4u;
                h += (uint)data * Prime3;
                h = Rotl(h, 17) * Prime4;
                return Avalanche(h);
            }
        }

        public uint GetHash(int a, int b, int c, int d)
        {
            unchecked
            {
                // These are the four lane starts (seed + P1 + P2, seed + P2, seed, seed - P1),
                // each given one 4-byte word, so a, b, c and d fill exactly one 16-byte stripe.
                uint v1 = Round(seed + Prime1 + Prime2, (uint)a);
                uint v2 = Round(seed + Prime2, (uint)b);
                uint v3 = Round(seed, (uint)c);
                uint v4 = Round(seed - Prime1, (uint)d);
                uint h = Rotl(v1, 1) + Rotl(v2, 7) + Rotl(v3, 12) + Rotl(v4, 18);
                // 16 is the total input length in bytes.
                h += 16u;
                return Avalanche(h);
            }
        }

        static uint Round(uint acc, uint input)
        {
            unchecked
            {
                return Rotl(acc + input * Prime2, 13) * Prime1;
            }
        }

        static uint Avalanche(uint h)
        {
            unchecked
            {
                h ^= h >> 15;
                h *= Prime2;
                h ^= h >> 13;
                h *= Prime3;
                h ^= h >> 16;
                return h;
            }
        }

        static uint Rotl(uint x, int r)
        {
            return (x << r) | (x >> (32 - r));
        }
    }
}
