// Stand-in for Lidgren.Network.NetClient: a NetPeer with one connection, to a server (not Lidgren's
// code).
using System.Linq;

namespace Lidgren.Network
{
    public class NetClient : NetPeer
    {
        public NetClient(NetPeerConfiguration config) : base(config)
        {
        }

        /// <summary>The connection to the server once it is made, else null.</summary>
        public NetConnection ServerConnection { get { return Connections.FirstOrDefault(); } }

        public NetConnectionStatus ConnectionStatus
        {
            get
            {
                var c = ServerConnection ?? FirstHandshake;
                return c == null ? NetConnectionStatus.Disconnected : c.Status;
            }
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            return SendMessage(msg, ServerConnection, method, sequenceChannel);
        }

        public void Disconnect(string byeMessage)
        {
            var c = ServerConnection;
            if (c != null)
                c.Disconnect(byeMessage);
        }
    }
}
