/// <summary>
/// A ground tile placed by hand, keyed by its piece coordinates "x_y" relative to the origin.
/// </summary>
public class ManualGroundTileConfig
{
    /// <summary>The name of a ground asset.</summary>
    public string asset;
    public float rotation;
}
