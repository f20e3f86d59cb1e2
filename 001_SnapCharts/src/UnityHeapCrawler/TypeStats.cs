namespace UnityHeapCrawler
{
    /// <summary>
    /// The sizes the crawl found for one type: the objects' own size, the size they hold alive
    /// through their references, and the native memory of engine objects.
    /// </summary>
    public class TypeStats
    {
        public long SelfSize;
        public long TotalSize;
        public long NativeSize;
    }
}
