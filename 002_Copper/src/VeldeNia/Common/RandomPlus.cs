using System;
using System.Collections.Generic;

namespace VeldeNia.Common
{
    /// <summary>
    /// Picking and shuffling over lists and arrays. The overloads that take an Rng draw from it and
    /// advance it, so the same seed gives the same picks; the others use UnityEngine.Random.
    /// </summary>
    public static class RandomPlus
    {
        /// <summary>
        /// One element, each equally likely; default(T) for an empty list.
        /// </summary>
        public static T Choose<T>(this IList<T> list)
        {
            if (list == null || list.Count == 0)
                return default(T);
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        public static T Choose<T>(this IList<T> list, ref Rng rng)
        {
            if (list == null || list.Count == 0)
                return default(T);
            return list[rng.GetNext(list.Count)];
        }

        /// <summary>
        /// One element, picked with a chance proportional to its weight; elements of weight 0 or
        /// less are never picked. default(T) when no element has a positive weight.
        /// </summary>
        public static T PickRandomWeighted<T>(this IList<T> items, Func<T, float> weight, ref Rng rng)
        {
            float total = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                float w = weight(items[i]);
                if (w > 0f)
                    total += w;
            }
            if (total <= 0f)
                return default(T);

            float pick = rng.GetNextFloat() * total;
            T last = default(T);
            for (int i = 0; i < items.Count; i++)
            {
                float w = weight(items[i]);
                if (w <= 0f)
                    continue;
                last = items[i];
                if (pick < w)
                    return items[i];
                pick -= w;
            }
            // Only rounding can get here; the last weighted element takes the remainder.
            return last;
        }

        /// <summary>
        /// Fisher-Yates: every order is equally likely.
        /// </summary>
        public static void ShuffleInPlace<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
                Swap(list, i, UnityEngine.Random.Range(0, i + 1));
        }

        public static void ShuffleInPlace<T>(this IList<T> list, ref Rng rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
                Swap(list, i, rng.GetNext(i + 1));
        }

        static void Swap<T>(IList<T> list, int a, int b)
        {
            T tmp = list[a];
            list[a] = list[b];
            list[b] = tmp;
        }
    }
}
