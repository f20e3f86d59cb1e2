/*
 * Extension method that picks the TypeStats size matching a TypeSizeMode: the self, total or
 * native size.
 */
using System;

namespace UnityHeapCrawler
{
    internal static class TypeSizeModeEx
    {
        public static long GetSize(this TypeSizeMode mode, TypeStats typeStats)
        {
            switch (mode)
            {
                case TypeSizeMode.Self:
                    return typeStats.SelfSize;
                case TypeSizeMode.Total:
                    return typeStats.TotalSize;
                case TypeSizeMode.Native:
                    return typeStats.NativeSize;
                default:
                    // Any other value, such as a cast integer, throws, with the mode's text as the
                    // parameter name and the mode itself as the actual value.
                    throw new ArgumentOutOfRangeException($"{mode}", mode, null);
            }
        }
    }
}
