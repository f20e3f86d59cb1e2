using System;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// The texture twin of SpriteCatalog: a list of textures looked up by name, with a fallback for
/// names it does not hold.
/// </summary>
[CreateAssetMenu(fileName = "TextureCatalog", menuName = "SO/TextureCatalog", order = 1)]
public class TextureCatalog : ScriptableObject
{
    public List<Texture2D> Textures = new List<Texture2D>();
    public Texture2D Fallback;

    [NonSerialized]
    private Dictionary<string, Texture2D> byName;
    [NonSerialized]
    private Dictionary<string, Texture2D> byLowerName;

    /// <summary>
    /// Runs lazily because the NonSerialized lookups are not restored with the asset. If two
    /// textures share a name, the later one in the list wins.
    /// </summary>
    private void Init()
    {
        if (byName != null)
        {
            return;
        }
        byName = new Dictionary<string, Texture2D>();
        byLowerName = new Dictionary<string, Texture2D>();
        foreach (var texture in Textures)
        {
            if (texture == null)
            {
                continue;
            }
            byName[texture.name] = texture;
            byLowerName[texture.name.ToLowerInvariant()] = texture;
        }
    }

    /// <summary>
    /// The texture of that name, matched exactly or, with ignoreCase, in any case. A name it does
    /// not hold gives Fallback when useFallback is set and null otherwise, and is logged when
    /// warnIfMissing is set.
    /// </summary>
    public Texture2D Find(string name, bool useFallback, bool ignoreCase, bool warnIfMissing)
    {
        Init();

        Texture2D texture = null;
        if (!string.IsNullOrEmpty(name))
        {
            if (!byName.TryGetValue(name, out texture) && ignoreCase)
            {
                byLowerName.TryGetValue(name.ToLowerInvariant(), out texture);
            }
        }

        if (texture == null)
        {
            if (warnIfMissing)
            {
                Jot.Warn("Texture not found in catalog", this.name, name);
            }
            if (useFallback)
            {
                texture = Fallback;
            }
        }
        return texture;
    }
}
