namespace VeldeNia.Common
{
    /// <summary>
    /// An ExpiringCache of the strings made from values, for text that is built often from the
    /// same few values.
    /// </summary>
    public abstract class StringCache<T> : ExpiringCache<T, string>
    {
        protected StringCache(int maxCapacity) : base(maxCapacity)
        {
        }
    }
}
