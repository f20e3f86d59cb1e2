// Stand-in for Lidgren.Network.NetConnection: one connection between two peers (not Lidgren's code).
// It wraps the LiteNetLib peer that carries it.
using System.Collections.Generic;
using System.Net;

namespace Lidgren.Network
{
    public class NetConnection
    {
        readonly NetPeer m_peer;
        internal LiteNetLib.NetPeer m_transport;
        internal string m_disconnectReason;
        // Data that came before the connection counts as connected (the client's side, until the
        // server's identifier arrives); handed out right after the Connected status.
        internal readonly List<NetIncomingMessage> m_early = new List<NetIncomingMessage>();

        internal NetConnection(NetPeer peer, IPEndPoint remoteEndPoint)
        {
            m_peer = peer;
            RemoteEndPoint = remoteEndPoint;
            Statistics = new NetConnectionStatistics(this);
        }

        public NetPeer Peer { get { return m_peer; } }

        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>The remote peer's NetPeer.UniqueIdentifier (0 until it is known).</summary>
        public long RemoteUniqueIdentifier { get; internal set; }

        public NetConnectionStatus Status { get; internal set; }

        /// <summary>The hail message that the remote end sent with Connect (on the accepting side).</summary>
        public NetIncomingMessage RemoteHailMessage { get; internal set; }

        public NetConnectionStatistics Statistics { get; private set; }

        public object Tag { get; set; }

        /// <summary>The last measured roundtrip time, in seconds.</summary>
        public float AverageRoundtripTime
        {
            get { return m_transport == null ? 0f : m_transport.RoundTripTime / 1000f; }
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            return m_peer.SendMessage(msg, this, method, sequenceChannel);
        }

        /// <summary>Closes the connection; both ends then read a Disconnected status with this reason.</summary>
        public void Disconnect(string byeMessage)
        {
            m_peer.Disconnect(this, byeMessage);
        }

        public override string ToString()
        {
            return "[NetConnection to " + RemoteEndPoint + "]";
        }
    }
}
