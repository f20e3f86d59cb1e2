// Stand-in for Lidgren.Network.NetSendResult: what became of a sent message (not Lidgren's code).
namespace Lidgren.Network
{
    public enum NetSendResult
    {
        FailedNotConnected = 0,
        Sent = 1,
    }
}
