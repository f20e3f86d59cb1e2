namespace VeldeNia.Common
{
    /// <summary>
    /// The PCG32 generator (XSH-RR output over a 64-bit LCG): state advances once per draw, and
    /// inc (always odd) picks one of 2^63 streams. A struct, so copying it copies the sequence.
    /// </summary>
    public struct Pcg
    {
        const ulong Multiplier = 6364136223846793005ul;

        ulong state;
        ulong inc;

        public void Seed(ulong initState, ulong initSeq)
        {
            state = 0ul;
            inc = (initSeq << 1) | 1ul;
            GetNextUint();
            state += initState;
            GetNextUint();
        }

        public uint GetNextUint()
        {
            ulong old = state;
            state = unchecked(old * Multiplier + inc);
            uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (xorShifted >> rot) | (xorShifted << ((-rot) & 31));
        }

        /// <summary>
        /// Uniform in 0..exclusiveBound-1 with no modulo bias; 0 for a bound of 0.
        /// </summary>
        public uint GetNext(uint exclusiveBound)
        {
            if (exclusiveBound == 0u)
                return 0u;
            // Draws below threshold would make the low results more likely, so they are redrawn.
            uint threshold = unchecked(0u - exclusiveBound) % exclusiveBound;
            for (;;)
            {
                uint r = GetNextUint();
                if (r >= threshold)
                    return r % exclusiveBound;
            }
        }

        /// <summary>
        /// Uniform in 0..exclusiveBound-1; 0 when the bound is 0 or less.
        /// </summary>
        public int GetNext(int exclusiveBound)
        {
            if (exclusiveBound <= 0)
                return 0;
            return (int)GetNext((uint)exclusiveBound);
        }

        public int GetNext(int minimum, int exclusiveBound)
        {
            return minimum + GetNext(exclusiveBound - minimum);
        }

        /// <summary>
        /// Uniform in [0, 1), from the top 24 bits of one draw.
        /// </summary>
        public float GetNextFloat()
        {
            return (GetNextUint() >> 8) * (1f / 16777216f);
        }

        public float GetNextFloat(float min, float max)
        {
            return min + (max - min) * GetNextFloat();
        }

        public Pcg Clone()
        {
            return this;
        }

        public override string ToString()
        {
            return string.Format("Pcg(state {0:x16}, inc {1:x16})", state, inc);
        }
    }
}
