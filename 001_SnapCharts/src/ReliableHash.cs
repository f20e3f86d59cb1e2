/*
 * Computes hash codes for values, strings, arrays, collections and string-keyed dictionaries for
 * use in a ReliablyHashable type's own hash. Scalars and structs use their built-in GetHashCode,
 * and strings use FNV-1a. Sequences start from their length and fold in each element in order as
 * hash*M ^ element, so reordering the elements changes the result. A null value or container
 * hashes to 0.
 */
using System.Collections.Generic;

/// <summary>
/// Reliable hashing requires stability across runs of the program.
/// In addition, we might like the ability to tweak the hash implementation across platforms or versions of the
/// game.
/// </summary>
public static class ReliableHash
{
    public const int M = 397; // for combining hashes

    public static int GetReliableHash(this bool b)
    {
        return b.GetHashCode();
    }

    public static int GetReliableHash(this bool? b)
    {
        return b.HasValue ? b.Value.GetHashCode() : 0;
    }

    public static int GetReliableHash(this int i)
    {
        return i.GetHashCode();
    }

    public static int GetReliableHash(this int? i)
    {
        return i.HasValue ? i.Value.GetHashCode() : 0;
    }

    public static int GetReliableHash(this float f)
    {
        return f.GetHashCode();
    }

    public static int GetReliableHash(this string str)
    {
        // FNV-1a over the characters: the same string gives the same hash in every process and runtime.
        if (str == null)
            return 0;
        // These are FNV-1a's 32-bit offset basis and prime; unchecked lets the product wrap around
        // instead of overflowing.
        int hash = unchecked((int)2166136261);
        foreach (char c in str)
            hash = unchecked((hash ^ c) * 16777619);
        return hash;
    }

    public static int GetReliableHashNullCheck(this ReliablyHashable obj)
    {
        return obj == null ? 0 : obj.GetReliableHash();
    }

    public static int GetReliableHash<T>(this T obj)
        where T : struct
    {
        return obj.GetHashCode();
    }

    public static int GetReliableHash(this string[] array)
    {
        if (array == null)
            return 0;

        var hash = array.Length.GetHashCode();
        for (int i = 0; i < array.Length; ++i)
        {
            // For ["x", "y"], the result is (2*397 ^ h("x"))*397 ^ h("y"), where h is the string
            // hash above. A null element adds 0.
            hash = hash*M ^ GetReliableHash(array[i]);
        }
        return hash;
    }

    public static int GetReliableHash<T>(this T[] array)
        where T : ReliablyHashable
    {
        if (array == null)
            return 0;

        var hash = array.Length.GetHashCode();
        for (int i = 0; i < array.Length; ++i)
        {
            hash = hash*M ^ array[i].GetReliableHash();
        }
        return hash;
    }

    /// <summary>
    /// This has its own name because a GetReliableHash&lt;T&gt;(T[]) overload that differed only in
    /// its struct constraint would have the same signature as the ReliablyHashable one, which C#
    /// does not allow.
    /// </summary>
    public static int GetReliableHashStructArray<T>(this T[] array)
        where T : struct
    {
        if (array == null)
            return 0;

        var hash = array.Length.GetHashCode();
        for (int i = 0; i < array.Length; ++i)
        {
            hash = hash*M ^ array[i].GetHashCode();
        }
        return hash;
    }

    public static int GetReliableHash<T>(this ICollection<T> collection)
        where T : ReliablyHashable
    {
        if (collection == null)
            return 0;
        var hash = collection.Count.GetHashCode();
        var collator = collection.GetEnumerator();
        while (collator.MoveNext())
        {
            hash = hash*M ^ collator.Current.GetReliableHash();
        }
        return hash;
    }

    public static int GetReliableHash<T>(this Dictionary<string, T> dict)
        where T : ReliablyHashable
    {
        if (dict == null)
            return 0;
        var hash = dict.Count.GetHashCode();
        var collator = dict.GetEnumerator();
        while (collator.MoveNext())
        {
            var kvp = collator.Current;
            var value = kvp.Value;
            // Each entry folds in the key and then the value, or 0 for a null value, in the
            // dictionary's enumeration order.
            hash = hash*M ^ kvp.Key.GetHashCode();
            hash = hash*M ^ (value == null ? 0 : value.GetReliableHash());
        }
        return hash;
    }

    public static int GetReliableHash<T>(this Dictionary<string, T[]> dict)
        where T : ReliablyHashable
    {
        if (dict == null)
            return 0;
        var hash = dict.Count.GetHashCode();
        var collator = dict.GetEnumerator();
        while (collator.MoveNext())
        {
            var kvp = collator.Current;
            var value = kvp.Value;
            hash = hash*M ^ kvp.Key.GetHashCode();
            // Passes each array to the T[] overload above, which returns 0 for a null array.
            hash = hash*M ^ (value == null ? 0 : GetReliableHash(value));
        }
        return hash;
    }
}
