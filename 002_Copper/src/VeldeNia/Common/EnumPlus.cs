using System;

namespace VeldeNia.Common
{
    public static class EnumPlus
    {
        /// <summary>
        /// Every value T declares, in order of value.
        /// </summary>
        public static T[] GetAllValues<T>()
        {
            return (T[])Enum.GetValues(typeof(T));
        }
    }
}
