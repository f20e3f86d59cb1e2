// Stand-in for Smooth.Foundations' list extensions (Smooth.Collections) and its Option type (Smooth.Algebraics).
using System.Collections.Generic;
using Smooth.Algebraics;

namespace Smooth.Algebraics
{
    /// <summary>A value or none.</summary>
    public struct Option<T>
    {
        public readonly bool isSome;
        public readonly T value;

        public Option(T value) { this.isSome = true; this.value = value; }
    }
}

namespace Smooth.Collections
{
    public static class IListExtensions
    {
        /// <summary>A random element of the list, or none when it is empty.</summary>
        public static Option<T> Random<T>(this IList<T> list)
        {
            return list.Count == 0 ? new Option<T>() : new Option<T>(list[UnityEngine.Random.Range(0, list.Count)]);
        }
    }
}
