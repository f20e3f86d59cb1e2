/*
 * Helper that returns true for null, empty or whitespace-only strings.
 */
namespace UnityHeapCrawler
{
    internal static class Helper
    {
        internal static bool IsNullOrWhiteSpace(string self)
        {
            return self == null || string.IsNullOrEmpty(self) || self.Trim().Length == 0;
        }
    }
}
