// Stand-in for Lidgren.Network.NetPeerStatus: whether a peer's socket is running (not Lidgren's code).
namespace Lidgren.Network
{
    public enum NetPeerStatus
    {
        NotRunning,
        Running,
    }
}
