using UnityEngine;

/// <summary>
/// One ground asset placed on a territory tile: a bottom piece, a wall piece or a scatter piece.
/// </summary>
public struct GroundAssetPlacement
{
    /// <summary>The GroundAsset's ID.</summary>
    public ushort ID;
    public Vector3 position;
    /// <summary>Degrees; null keeps the asset's own rotation.</summary>
    public float? rotation;
    /// <summary>Zero keeps the asset's own scale.</summary>
    public Vector2 scale;
    /// <summary>The territory drawn for this piece instead of the tile's; 0 for none.</summary>
    public byte territoryIDOverride;
    /// <summary>The position is sent as three floats, not packed to the tile grid.</summary>
    public bool isFullPrecision;
}
