/*
 * Option enums for a heap crawler: how sizes are formatted, which size is measured, and the
 * categories of the crawl order.
 */
using UnityEngine;

namespace UnityHeapCrawler
{
    public enum SizeFormat
    {
        Short,
        Precise,
        Combined
    }

    internal enum TypeSizeMode
    {
        Self,
        Total,
        Native
    }

    public enum SizeMode
    {
        Managed,
        Native,
        Total
    }

    public enum CrawlOrder
    {
        UserRoots,
        StaticFields,
        Hierarchy,
        SriptableObjects,
        Prefabs,
        UnityObjects
    }
}
