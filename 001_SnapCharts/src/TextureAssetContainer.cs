using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// Builds a name lookup from the serialized list; ByName is empty until Init runs.
/// </summary>
public class TextureAssetContainer : ScriptableObject
{
    public List<TextureAsset> AllAssets = new List<TextureAsset>();
    public Dictionary<string, TextureAsset> ByName = new Dictionary<string, TextureAsset>();

    public void Init()
    {
        ByName.Clear();

        foreach (var asset in AllAssets)
        {
            if (string.IsNullOrEmpty(asset.name))
            {
                continue;
            }

            if (asset.textureAsset == null)
            {
                continue;
            }

            // When names repeat, the first entry in AllAssets is kept and the later ones are
            // logged and skipped.
            if (ByName.ContainsKey(asset.name))
            {
                Jot.Error("Duplicate texture asset name", asset.name);
                continue;
            }

            ByName.Add(asset.name, asset);
        }
    }
}
