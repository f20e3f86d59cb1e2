/*
 * Copies string-keyed entries between plain int dictionaries and ObscuredInt ones, or between two
 * dictionaries of the same type, and compares an int dictionary with an ObscuredInt one. Values
 * move between int and ObscuredInt through that type's implicit conversions.
 */
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using VeldeNia.Common;

public static class ObscuredDictionaryPlus
{
    public static void AssignDictionary(Dictionary<string, int> source, Dictionary<string, ObscuredInt> target)
    {
        // The target is cleared before the null check, so a null source leaves it empty rather
        // than unchanged.
        target.Clear();

        if (source == null)
            return;

        Dictionary<string, int>.Enumerator enumerator = source.GetEnumerator();
        while (enumerator.MoveNext())
            target[enumerator.Current.Key] = enumerator.Current.Value;
    }

    public static void AssignDictionary(this Dictionary<string, ObscuredInt> source, Dictionary<string, int> target)
    {
        target.Clear();

        if (source == null)
            return;

        Dictionary<string, ObscuredInt>.Enumerator enumerator = source.GetEnumerator();
        while (enumerator.MoveNext())
            target[enumerator.Current.Key] = enumerator.Current.Value;
    }

    /// <summary>
    /// This check only goes one way: every key of self must be in other with an equal value, but
    /// extra keys in other are ignored. So {a:1} compared with {a:1, b:2} is true, while the
    /// reverse is false.
    /// </summary>
    public static bool IsStructurallyEqual(this Dictionary<string, int> self, Dictionary<string, ObscuredInt> other)
    {
        Dictionary<string, int>.Enumerator enumerator = self.GetEnumerator();
        while (enumerator.MoveNext())
        {
            bool success = other.ContainsKey(enumerator.Current.Key) && other[enumerator.Current.Key].Equals(enumerator.Current.Value);
            if (!success)
                return false;
        }
        return true;
    }

    public static void AssignDictionary<K,V>(Dictionary<K,V> source, Dictionary<K,V> target)
    {
        target.Clear();

        if (source == null)
            return;

        Dictionary<K,V>.Enumerator enumerator = source.GetEnumerator();
        while (enumerator.MoveNext())
            target[enumerator.Current.Key] = enumerator.Current.Value;
    }

}
