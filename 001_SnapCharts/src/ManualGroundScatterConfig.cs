using UnityEngine;

/// <summary>
/// A scatter piece (a rock, a tree) placed by hand at an exact world position.
/// </summary>
public class ManualGroundScatterConfig
{
    /// <summary>The name of a ground asset.</summary>
    public string asset;
    public Vector2 position;
    public float rotation;
}
