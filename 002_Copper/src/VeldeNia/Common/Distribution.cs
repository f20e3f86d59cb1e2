using DarkConfig;

namespace VeldeNia.Common
{
    /// <summary>
    /// A random number as configs describe it; Range is the one kind so far.
    /// </summary>
    public abstract class Distribution
    {
        /// <summary>
        /// Draws from rng, advancing it.
        /// </summary>
        public abstract float Generate(ref Rng rng);

        /// <summary>
        /// Config form: a number, or a list of two numbers (see Range.FromDoc).
        /// </summary>
        public static Distribution FromDoc(Distribution existing, DocNode doc)
        {
            return Range.FromDoc(existing as Range, doc);
        }
    }
}
