/// <summary>
/// Five connection states numbered 0 to 4; the default zero value is Disabled.
/// </summary>
internal enum PersistConnectionState
{
    Disabled,
    Disconnected,
    Connecting,
    Connected,
    GivenUp
}
