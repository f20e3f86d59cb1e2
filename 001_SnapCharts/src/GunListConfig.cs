/// <summary>
/// Holds the list of gun type configs.
/// </summary>
public class GunListConfig
{
    public GunTypeConfig[] gunTypes;
}
