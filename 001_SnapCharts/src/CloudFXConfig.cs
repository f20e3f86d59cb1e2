/// <summary>
/// The art of a cloud, keyed by name in the "cloud_fx" config document.
/// </summary>
public class CloudFXConfig : NetIdentifiedConfig
{
    [ConfigIgnore]
    public string id;

    /// <summary>A prefab of the "Clouds" pool.</summary>
    public string prefabName;

    public override string humanReadableID
    {
        get { return id; }
        set { id = value; }
    }
}
