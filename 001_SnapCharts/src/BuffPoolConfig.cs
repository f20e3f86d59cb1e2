/// <summary>
/// A named buff pool with a seed mode and mandatory options.
/// </summary>
public class BuffPoolConfig
{
    [DarkConfig.ConfigMandatory]
    public string id;
    public BuffPoolSeedMode seed;
    [DarkConfig.ConfigMandatory]
    public BuffPoolOptionConfig[] options;
}
