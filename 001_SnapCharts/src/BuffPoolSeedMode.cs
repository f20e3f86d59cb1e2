/// <summary>
/// Five seed modes numbered 0 to 4; the default zero value is Inherit.
/// </summary>
public enum BuffPoolSeedMode
{
    Inherit,
    Server,
    PlayerOnServer,
    ServerWithTime,
    PlayerOnServerWithTime,
}
