using System;
using UnityEngine;

/// <summary>
/// A piece of ground art: a prefab, or a mesh drawn with the generic prefab. Its tag and kind
/// say where the ground layout may use it.
/// </summary>
[Serializable]
public class GroundAsset
{
    public enum Kind
    {
        /// <summary>A ground tile, for the tile shape of its tag.</summary>
        Bottom,
        Wall,
        Scatter,
    }

    public string name;
    public GameObject prefabAsset;
    public Mesh meshAsset;

    public Kind kind;
    public string tag;
    /// <summary>The tile shape a bottom piece fills.</summary>
    public FourPieceTile tile;

    /// <summary>Set by GroundAssetContainer.Init: the asset's place in the container, from 1.</summary>
    [NonSerialized]
    public ushort ID;

    public override string ToString()
    {
        return string.Format("GroundAsset({0}, {1})", name, ID);
    }
}
