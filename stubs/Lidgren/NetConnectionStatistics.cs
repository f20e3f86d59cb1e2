// Stand-in for Lidgren.Network.NetConnectionStatistics: one connection's traffic counters (not
// Lidgren's code). Packets and bytes come from the transport (LiteNetLib's per-peer statistics),
// messages are counted as they are sent and read out; resent messages are the packets the transport
// sent again. The transport reports no messages that it drops, so DroppedMessages stays 0.
namespace Lidgren.Network
{
    public class NetConnectionStatistics
    {
        readonly NetConnection m_connection;
        internal long m_sentMessages;
        internal long m_receivedMessages;

        internal NetConnectionStatistics(NetConnection connection)
        {
            m_connection = connection;
        }

        LiteNetLib.NetStatistics Transport { get { return m_connection.m_transport.Statistics; } }

        public long SentPackets { get { return Transport.PacketsSent; } }
        public long ReceivedPackets { get { return Transport.PacketsReceived; } }
        public long SentBytes { get { return Transport.BytesSent; } }
        public long ReceivedBytes { get { return Transport.BytesReceived; } }
        public long SentMessages { get { return m_sentMessages; } }
        public long ReceivedMessages { get { return m_receivedMessages; } }
        public long ResentMessages { get { return Transport.PacketLoss; } }
        public long DroppedMessages { get { return 0; } }
    }
}
