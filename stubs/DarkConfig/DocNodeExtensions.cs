// Stand-in for DarkConfig.DocNodeExtensions.
namespace DarkConfig
{
    public static class DocNodeExtensions
    {
        /// <summary>A new T read from the document.</summary>
        public static T As<T>(this DocNode doc)
        {
            T obj = default(T);
            ConfigReifier.Reify(ref obj, doc);
            return obj;
        }
    }
}
