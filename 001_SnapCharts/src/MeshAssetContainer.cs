/*
 * Holds a serialized list of named meshes and builds a name lookup from it. Init must run before
 * ByName is used. It skips entries with no name or no mesh, renames each mesh after its entry, and
 * keeps the first of any duplicate names.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

[Serializable]
public class MeshAsset
{
    public string name;
    public Mesh meshAsset;

    public override string ToString()
    {
        return string.Format("MeshAsset({0}, {1})", name, meshAsset);
    }
}

public class MeshAssetContainer: ScriptableObject
{
    public List<MeshAsset> AllAssets = new List<MeshAsset>();
    /// <summary>
    /// Unity does not serialize dictionaries, so this stays empty after loading until Init fills
    /// it.
    /// </summary>
    public Dictionary<string, MeshAsset> ByName = new Dictionary<string, MeshAsset>();

    public void Init()
    {
        ByName.Clear();

        foreach (var asset in AllAssets)
        {
            if (string.IsNullOrEmpty(asset.name))
            {
                continue;
            }

            if (asset.meshAsset == null)
            {
                continue;
            }

            // The rename happens before the duplicate check, so the mesh of a skipped duplicate is
            // renamed as well.
            asset.meshAsset.name = asset.name;

            if (ByName.ContainsKey(asset.name))
            {
                Jot.Error("Duplicate mesh asset name", asset.name);
                continue;
            }

            ByName.Add(asset.name, asset);
        }
    }
}
