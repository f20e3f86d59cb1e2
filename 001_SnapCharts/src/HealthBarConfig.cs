/// <summary>
/// Nullable floats that stay null when unset; every field except curvature is marked
/// ConfigMandatory.
/// </summary>
public struct HealthBarConfig {
    [ConfigMandatory] public float? thickness;
    [ConfigMandatory] public float? length;
    [ConfigMandatory] public float? position_y;
    public float? curvature;
}
