// Stand-in for Lidgren.Network.NetIncomingMessage: a message that NetPeer.ReadMessage hands out
// (not Lidgren's code): data from a connection, a status change or a warning. Read it as a NetBuffer.
using System.Net;

namespace Lidgren.Network
{
    public class NetIncomingMessage : NetBuffer
    {
        internal NetIncomingMessage() : base(16)
        {
        }

        public NetIncomingMessageType MessageType { get; internal set; }

        /// <summary>The connection it came from or is about; null for a warning that concerns no connection.</summary>
        public NetConnection SenderConnection { get; internal set; }

        public IPEndPoint SenderEndPoint { get; internal set; }

        public NetDeliveryMethod DeliveryMethod { get; internal set; }

        public int SequenceChannel { get; internal set; }

        internal void Reset(NetIncomingMessageType type, NetConnection sender, IPEndPoint endPoint)
        {
            MessageType = type;
            SenderConnection = sender;
            SenderEndPoint = endPoint;
            DeliveryMethod = NetDeliveryMethod.Unreliable;
            SequenceChannel = 0;
            LengthBits = 0;
            Position = 0;
        }
    }
}
