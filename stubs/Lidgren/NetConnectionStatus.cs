// Stand-in for Lidgren.Network.NetConnectionStatus: the stages of a connection (not Lidgren's code).
namespace Lidgren.Network
{
    public enum NetConnectionStatus
    {
        None,
        InitiatedConnect,
        RespondedConnect,
        Connected,
        Disconnecting,
        Disconnected,
    }
}
