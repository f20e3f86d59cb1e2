/// <summary>
/// Plain data holder for a build id and a commit hash.
/// </summary>
public class VersionConfig
{
    public string buildId;
    public string commitHash;
    public VersionConfig()
    {
    }
}
