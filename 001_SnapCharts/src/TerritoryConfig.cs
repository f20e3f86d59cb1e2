/// <summary>
/// A territory of a map: the band of elevations it covers and the tier of its enemies.
/// </summary>
public class TerritoryConfig {
    public string name;
    public float minElevation;
    public float maxElevation;
    public int tier;
}
