using DarkConfig;

/// <summary>
/// A named height level with its sort order.
/// </summary>
public class TerrainHeight {
    public string level;
    public float height;
	public int order;
}

/// <summary>
/// Ground tile set used for a subterritory.
/// </summary>
public class TerrainGroundTileSet {
    public string subterritory;
    public string groundTileSet;
}
