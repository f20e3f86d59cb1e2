// Stand-in for Lidgren.Network.NetOutgoingMessage: a message being written for sending (not Lidgren's
// code). Made by NetPeer.CreateMessage; sending copies its bits, so it may be sent again.
namespace Lidgren.Network
{
    public class NetOutgoingMessage : NetBuffer
    {
        internal NetOutgoingMessage(int capacityBytes) : base(capacityBytes)
        {
        }
    }
}
