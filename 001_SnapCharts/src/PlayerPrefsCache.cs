using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// PlayerPrefs with a cache in front: values are read from PlayerPrefs once, and changes stay in
/// memory until Save writes them all to PlayerPrefs and saves it. As in PlayerPrefs, a key holds
/// one type of value; reading it as another type gives the default.
/// </summary>
public class PlayerPrefsCache
{
    public static readonly PlayerPrefsCache Instance = new PlayerPrefsCache();

    enum Kind { Int, Float, String }

    class Entry
    {
        public Kind kind;
        public int i;
        public float f;
        public string s;
    }

    readonly Dictionary<string, Entry> values = new Dictionary<string, Entry>();
    readonly HashSet<string> changed = new HashSet<string>();
    readonly HashSet<string> deleted = new HashSet<string>();

    public bool HasKey(string key)
    {
        if (values.ContainsKey(key))
            return true;
        return !deleted.Contains(key) && PlayerPrefs.HasKey(key);
    }

    public int GetInt(string key, int defaultValue = 0)
    {
        Entry e = Read(key, Kind.Int);
        return e != null ? e.i : defaultValue;
    }

    public float GetFloat(string key, float defaultValue = 0f)
    {
        Entry e = Read(key, Kind.Float);
        return e != null ? e.f : defaultValue;
    }

    public string GetString(string key, string defaultValue = "")
    {
        Entry e = Read(key, Kind.String);
        return e != null ? e.s : defaultValue;
    }

    public void SetInt(string key, int value) { Write(key, new Entry { kind = Kind.Int, i = value }); }
    public void SetFloat(string key, float value) { Write(key, new Entry { kind = Kind.Float, f = value }); }
    public void SetString(string key, string value) { Write(key, new Entry { kind = Kind.String, s = value }); }

    public void DeleteKey(string key)
    {
        values.Remove(key);
        changed.Remove(key);
        deleted.Add(key);
    }

    /// <summary>
    /// Writes the changes and deletions since the last Save to PlayerPrefs, then saves it.
    /// </summary>
    public void Save()
    {
        foreach (string key in deleted)
            PlayerPrefs.DeleteKey(key);
        foreach (string key in changed)
        {
            Entry e = values[key];
            if (e.kind == Kind.Int)
                PlayerPrefs.SetInt(key, e.i);
            else if (e.kind == Kind.Float)
                PlayerPrefs.SetFloat(key, e.f);
            else
                PlayerPrefs.SetString(key, e.s);
        }
        deleted.Clear();
        changed.Clear();
        PlayerPrefs.Save();
    }

    void Write(string key, Entry entry)
    {
        values[key] = entry;
        deleted.Remove(key);
        changed.Add(key);
    }

    /// <summary>
    /// The entry for key if it holds a value of kind, loading it from PlayerPrefs the first time.
    /// </summary>
    Entry Read(string key, Kind kind)
    {
        Entry e;
        if (!values.TryGetValue(key, out e))
        {
            if (deleted.Contains(key) || !PlayerPrefs.HasKey(key))
                return null;
            if (kind == Kind.Int)
                e = new Entry { kind = kind, i = PlayerPrefs.GetInt(key) };
            else if (kind == Kind.Float)
                e = new Entry { kind = kind, f = PlayerPrefs.GetFloat(key) };
            else
                e = new Entry { kind = kind, s = PlayerPrefs.GetString(key) };
            values[key] = e;
        }
        return e.kind == kind ? e : null;
    }
}
