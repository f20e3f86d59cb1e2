using System.Collections.Generic;

/// <summary>
/// List helpers that avoid allocating.
/// </summary>
public static class ListExtensions
{
    /// <summary>
    /// Removes the element at index by moving the last element into its place: no shifting, but
    /// the order changes.
    /// </summary>
    public static void QuickRemoveWithChangedOrder<T>(this IList<T> list, int index)
    {
        int last = list.Count - 1;
        list[index] = list[last];
        list.RemoveAt(last);
    }

    /// <summary>
    /// Removes the first element equal to item the same way; false when there is none.
    /// </summary>
    public static bool QuickRemoveWithChangedOrder<T>(this IList<T> list, T item)
    {
        int index = list.IndexOf(item);
        if (index < 0)
            return false;
        list.QuickRemoveWithChangedOrder(index);
        return true;
    }

    /// <summary>
    /// The last element; throws when the list is empty.
    /// </summary>
    public static T Last<T>(this List<T> list)
    {
        return list[list.Count - 1];
    }

    /// <summary>
    /// Reverses the list in place.
    /// </summary>
    public static void ReverseNonAlloc<T>(this IList<T> list)
    {
        for (int i = 0, j = list.Count - 1; i < j; i++, j--)
        {
            T tmp = list[i];
            list[i] = list[j];
            list[j] = tmp;
        }
    }

    /// <summary>
    /// Same length and equal elements in the same order.
    /// </summary>
    public static bool IsSequenceEqual<T>(this IList<T> list, IList<T> other)
    {
        if (list.Count != other.Count)
            return false;
        var comparer = EqualityComparer<T>.Default;
        for (int i = 0; i < list.Count; i++)
        {
            if (!comparer.Equals(list[i], other[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Drops elements from the end, or adds default(T) there, until the list holds count.
    /// </summary>
    public static void ResizeTo<T>(this IList<T> list, int count)
    {
        while (list.Count > count)
            list.RemoveAt(list.Count - 1);
        while (list.Count < count)
            list.Add(default(T));
    }

    /// <summary>
    /// Adds item at the end and drops the oldest elements from the front beyond length.
    /// </summary>
    public static void FixedLengthAppend<T>(this List<T> list, T item, int length)
    {
        list.Add(item);
        if (list.Count > length)
            list.RemoveRange(0, list.Count - length);
    }
}
