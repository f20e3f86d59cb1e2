using System.Collections.Generic;
using System.Text;

public static class DictionaryExtensions
{
    /// <summary>
    /// The value under key, or default(V) when the key is missing.
    /// </summary>
    public static V GetDefault<K, V>(this IDictionary<K, V> dict, K key)
    {
        V value;
        return dict.TryGetValue(key, out value) ? value : default(V);
    }

    public static V GetDefault<K, V>(this IDictionary<K, V> dict, K key, V defaultValue)
    {
        V value;
        return dict.TryGetValue(key, out value) ? value : defaultValue;
    }

    /// <summary>
    /// Adds by to the count under key and returns the new count; a missing key counts from 0.
    /// </summary>
    public static int IncValue<K>(this IDictionary<K, int> dict, K key, int by = 1)
    {
        int value;
        dict.TryGetValue(key, out value);
        dict[key] = value + by;
        return value + by;
    }

    /// <summary>
    /// Copies every entry of other in, replacing the values of keys already present.
    /// </summary>
    public static void AddRange<K, V>(this IDictionary<K, V> dict, IDictionary<K, V> other)
    {
        foreach (var kv in other)
        {
            dict[kv.Key] = kv.Value;
        }
    }

    /// <summary>
    /// Same keys, and equal values under each.
    /// </summary>
    public static bool IsStructurallyEqual<K, V>(this Dictionary<K, V> self, Dictionary<K, V> other)
    {
        if (self.Count != other.Count)
            return false;
        var comparer = EqualityComparer<V>.Default;
        foreach (var kvp in self)
        {
            V value;
            if (!other.TryGetValue(kvp.Key, out value) || !comparer.Equals(kvp.Value, value))
                return false;
        }
        return true;
    }

    /// <summary>
    /// "{a: 1, b: 2}", for logs.
    /// </summary>
    public static string PrettyPrint<K, V>(this IDictionary<K, V> dict)
    {
        var sb = new StringBuilder("{");
        bool first = true;
        foreach (var kvp in dict)
        {
            if (!first)
                sb.Append(", ");
            first = false;
            sb.Append(kvp.Key).Append(": ").Append(kvp.Value);
        }
        return sb.Append('}').ToString();
    }
}
