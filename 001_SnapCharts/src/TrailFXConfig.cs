/// <summary>
/// A plane's trail effect, keyed by name in the "trail_fx" config document.
/// </summary>
public class TrailFXConfig : NetIdentifiedConfig
{
    [ConfigIgnore]
    public string id;

    /// <summary>A prefab of the trails pool.</summary>
    public string prefabName;

    public override string humanReadableID
    {
        get { return id; }
        set { id = value; }
    }
}
