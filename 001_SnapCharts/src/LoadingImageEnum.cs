/// <summary>
/// Three loading image choices numbered 0 to 2; None is the default.
/// </summary>
public enum LoadingImageEnum
{
    None,
    Nexus,
    Anywhere
}
