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

/// <summary>
/// A map, by name in the "territories" config document: its server role, music, camera and the
/// territories that ring it by elevation. Elevation follows the distance from the map's centre
/// in the XY plane through elevationByDistance, whose keyframes are (distance, elevation).
/// </summary>
public class TerrainConfig {
    public string name;
    public ServerRole role;
    public TerritoryConfig[] territories;
    public CurveConfig elevationByDistance;

    public string musicTrack;
    public string ambientTrack;
    public string bossMusicTrack;

    /// <summary>The camera's side length here; 0 keeps the camera config's.</summary>
    public float cameraSideLengthOverride;

    /// <summary>What a client that joins this map is told of it (none: the defaults).</summary>
    public ClientMapInfo clientMapInfo;

    /// <summary>The buildings a world of this map places: each entity by its prefab's name, at its position.</summary>
    public System.Collections.Generic.Dictionary<string, UnityEngine.Vector2> buildings;

    /// <summary>0 when the map sets no elevation curve.</summary>
    public float DistanceToElevation(float distance) {
        if (elevationByDistance == null || elevationByDistance.keyframes == null || elevationByDistance.keyframes.Length == 0) {
            return 0f;
        }
        return elevationByDistance.GetCurve().Evaluate(distance);
    }

    public float GetElevation(UnityEngine.Vector3 position) {
        return DistanceToElevation(new UnityEngine.Vector2(position.x, position.y).magnitude);
    }
}
