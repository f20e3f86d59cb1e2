/// <summary>
/// A single buff effect: an optional stat modifier and a miniRadarStaticNoise flag.
/// </summary>
public class BuffEffectConfig
{
    public StatMod statMod;
    public bool miniRadarStaticNoise;
}
