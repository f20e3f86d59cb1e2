/// <summary>
/// The build's number and commit, from the VersionConfig that SBConfig loads from
/// StreamingAssets/version.bytes; "unknown" until that is loaded, or in a build without the file.
/// </summary>
public static class GameVersion
{
    const string Unknown = "unknown";

    public static string buildNumber()
    {
        VersionConfig v = Loaded();
        return v != null && !string.IsNullOrEmpty(v.buildId) ? v.buildId : Unknown;
    }

    public static string commitHash()
    {
        VersionConfig v = Loaded();
        return v != null && !string.IsNullOrEmpty(v.commitHash) ? v.commitHash : Unknown;
    }

    static VersionConfig Loaded()
    {
        return SBConfig.HasInstance ? SBConfig.Instance.versionConfig : null;
    }
}
