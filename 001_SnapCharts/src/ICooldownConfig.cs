/// <summary>
/// Cooldown settings: two floats, one base and one moddable, plus a string class.
/// </summary>
public interface ICooldownConfig
{
    float CooldownBase { get; }
    float CooldownModdable { get; }
    string CooldownClass { get; }
}
