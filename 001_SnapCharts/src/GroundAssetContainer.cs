using System.Collections.Generic;
using Smooth.Algebraics;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// The ground art, with lookups by ID and name and the pieces the layout picks from: bottom
/// pieces by tag and tile shape, wall and scatter pieces by tag. The lookups are empty until Init
/// runs. IDs follow the order of AllAssets, so they agree wherever the same container is used.
/// </summary>
public class GroundAssetContainer : ScriptableObject
{
    public List<GroundAsset> AllAssets = new List<GroundAsset>();

    public Dictionary<ushort, GroundAsset> ByID = new Dictionary<ushort, GroundAsset>();
    public Dictionary<string, GroundAsset> ByName = new Dictionary<string, GroundAsset>();
    public Dictionary<Tuple<string, FourPieceTile>, List<GroundAsset>> BottomPieces = new Dictionary<Tuple<string, FourPieceTile>, List<GroundAsset>>();
    public Dictionary<string, List<GroundAsset>> WallPieces = new Dictionary<string, List<GroundAsset>>();
    public Dictionary<string, List<GroundAsset>> ScatterPieces = new Dictionary<string, List<GroundAsset>>();

    public void Init()
    {
        ByID.Clear();
        ByName.Clear();
        BottomPieces.Clear();
        WallPieces.Clear();
        ScatterPieces.Clear();

        for (int i = 0; i < AllAssets.Count; i++)
        {
            var asset = AllAssets[i];
            asset.ID = (ushort)(i + 1);
            ByID[asset.ID] = asset;

            if (string.IsNullOrEmpty(asset.name))
            {
                continue;
            }
            // When names repeat, the first asset keeps the name.
            if (ByName.ContainsKey(asset.name))
            {
                Jot.Error("Duplicate ground asset name", asset.name);
                continue;
            }
            ByName.Add(asset.name, asset);

            var tag = asset.tag ?? string.Empty;
            switch (asset.kind)
            {
                case GroundAsset.Kind.Bottom:
                    AddTo(BottomPieces, Tuple.Create(tag, asset.tile), asset);
                    break;
                case GroundAsset.Kind.Wall:
                    AddTo(WallPieces, tag, asset);
                    break;
                case GroundAsset.Kind.Scatter:
                    AddTo(ScatterPieces, tag, asset);
                    break;
            }
        }
    }

    static void AddTo<K>(Dictionary<K, List<GroundAsset>> pieces, K key, GroundAsset asset)
    {
        List<GroundAsset> list;
        if (!pieces.TryGetValue(key, out list))
        {
            list = new List<GroundAsset>();
            pieces.Add(key, list);
        }
        list.Add(asset);
    }
}
