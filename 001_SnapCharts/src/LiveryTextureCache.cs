/*
 * Caches livery textures, up to 100 entries, by ship livery name, livery name and texture catalog.
 * On a miss, GenerateValue looks up the textures in the catalog.
 */
using System;
using Smooth.Algebraics;
using UnityEngine;

public class LiveryTextureCache : ExpiringCache<Smooth.Algebraics.Tuple<string, string, TextureCatalog>, Texture2D>
{
    public static LiveryTextureCache Instance = new LiveryTextureCache(100);

    public LiveryTextureCache(int maxCapacity) : base(maxCapacity)
    {
    }

    /// <summary>
    /// With names "A" and "B", it first looks for "A.B" and, if that gives nothing or the livery
    /// name is empty, falls back to "A". A null catalog yields null.
    /// </summary>
    public override Texture2D GenerateValue(Smooth.Algebraics.Tuple<string, string, TextureCatalog> obj)
    {
        var shipLiveryName = obj.Item1;
        var liveryName = obj.Item2;
        var textureCatalog = obj.Item3;

        Texture2D texture = null;
        if (textureCatalog != null)
        {
            if (!string.IsNullOrEmpty(liveryName))
            {
                texture = textureCatalog.Find(shipLiveryName + "." + liveryName, false, true, false);
            }

            if (texture == null)
            {
                texture = textureCatalog.Find(shipLiveryName, true, false, true);
            }
        }

        return texture;
    }
}
