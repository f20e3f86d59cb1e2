// Stand-in for Lidgren.Network.NetPeer: a UDP endpoint that connects to other peers and exchanges
// messages with them (not Lidgren's code). The transport is LiteNetLib (a NetManager on loopback).
// LiteNetLib's events are polled on the thread that calls ReadMessage and come out of it in order:
// StatusChanged (Connected / Disconnected, with a reason string) and Data.
//
// On the wire: a connect request carries the app identifier, the peer's unique identifier and the
// hail message; the accepting side answers on its own channel with its unique identifier, and the
// connecting side counts as connected once that arrives. Each message is one byte (the unused bits of
// its last byte), then its bytes, so it arrives with its exact bit length.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LiteNetLib;
using LiteNetLib.Utils;
using Lite = LiteNetLib;

namespace Lidgren.Network
{
    /// <summary>
    /// Connections move from m_handshakes into m_connections through Opened and leave both through
    /// Closed, which posts the Disconnected status once because it returns early on a connection
    /// already marked Disconnected. Connect and OnConnectionRequest create the NetConnection and
    /// store it in the LiteNetLib peer's Tag, so every transport callback finds its connection
    /// there. Statuses, data and warnings all pass through m_received: the callbacks fill it during
    /// PollEvents and ReadMessage drains it, while m_recycled lets CreateIncoming reuse message
    /// objects. Start must come before Connect, and Shutdown returns the peer to NotRunning.
    /// </summary>
    public class NetPeer
    {
        const int SequenceChannels = 32;
        const byte IdentifierChannel = SequenceChannels;

        readonly NetPeerConfiguration m_configuration;
        readonly List<NetConnection> m_connections = new List<NetConnection>();
        readonly List<NetConnection> m_handshakes = new List<NetConnection>();
        readonly Queue<NetIncomingMessage> m_received = new Queue<NetIncomingMessage>();
        readonly Stack<NetIncomingMessage> m_recycled = new Stack<NetIncomingMessage>();
        NetManager m_manager;

        public NetPeer(NetPeerConfiguration config)
        {
            m_configuration = config;
            UniqueIdentifier = BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8), 0);
        }

        public NetPeerConfiguration Configuration { get { return m_configuration; } }

        public NetPeerStatus Status { get; private set; }

        /// <summary>Identifies this peer to the peers it connects with (their RemoteUniqueIdentifier).</summary>
        public long UniqueIdentifier { get; private set; }

        /// <summary>The bound port while running, else the configured one.</summary>
        public int Port { get { return m_manager != null ? m_manager.LocalPort : m_configuration.Port; } }

        /// <summary>A copy of the list of connected connections.</summary>
        public List<NetConnection> Connections { get { return new List<NetConnection>(m_connections); } }

        public int ConnectionsCount { get { return m_connections.Count; } }

        internal NetConnection FirstHandshake { get { return m_handshakes.Count > 0 ? m_handshakes[0] : null; } }

        /// <summary>Binds the socket; throws a SocketException when the port is taken.</summary>
        public void Start()
        {
            if (Status == NetPeerStatus.Running)
                return;
            // Lidgren binds whatever local address is configured, while this stub throws for any
            // address that is not loopback.
            if (!IPAddress.IsLoopback(m_configuration.LocalAddress))
                throw new NetException("Only loopback addresses are served: " + m_configuration.LocalAddress);
            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += OnConnectionRequest;
            listener.PeerConnectedEvent += OnPeerConnected;
            listener.PeerDisconnectedEvent += OnPeerDisconnected;
            listener.NetworkReceiveEvent += OnNetworkReceive;
            listener.NetworkErrorEvent += OnNetworkError;
            var manager = new NetManager(listener);
            manager.ChannelsCount = SequenceChannels + 1;
            manager.IPv6Enabled = false;
            manager.EnableStatistics = true;
            manager.DisconnectTimeout = (int)(m_configuration.ConnectionTimeout * 1000);
            manager.PingInterval = (int)(m_configuration.PingInterval * 1000);
            manager.ReconnectDelay = (int)(m_configuration.ResendHandshakeInterval * 1000);
            manager.MaxConnectAttempts = m_configuration.MaximumHandshakeAttempts;
            if (!manager.Start(m_configuration.LocalAddress, IPAddress.IPv6Loopback, m_configuration.Port))
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
            m_manager = manager;
            Status = NetPeerStatus.Running;
        }

        /// <summary>
        /// Closes every connection with the reason and stops the socket. The Disconnected statuses are
        /// queued at once, so ReadMessage still hands them out after the shutdown.
        /// </summary>
        public void Shutdown(string bye)
        {
            if (m_manager == null)
                return;
            var all = new List<NetConnection>(m_connections);
            all.AddRange(m_handshakes);
            foreach (var connection in all)
            {
                Disconnect(connection, bye);
                Closed(connection, bye);
            }
            m_manager.Stop(true);
            m_manager = null;
            Status = NetPeerStatus.NotRunning;
        }

        public NetConnection Connect(string host, int port)
        {
            return Connect(host, port, null);
        }

        /// <summary>Starts connecting; the hail message reaches the other side as the connection's RemoteHailMessage.</summary>
        public NetConnection Connect(string host, int port, NetOutgoingMessage hailMessage)
        {
            if (Status != NetPeerStatus.Running)
                throw new NetException("Must call Start() first");
            IPAddress address = NetUtility.Resolve(host);
            if (address == null)
                throw new NetException("Cannot reach " + host + ": only loopback hosts are served");
            var request = new NetDataWriter();
            request.Put(m_configuration.AppIdentifier ?? string.Empty);
            request.Put(UniqueIdentifier);
            request.Put(hailMessage == null ? 0 : hailMessage.LengthBits);
            if (hailMessage != null)
                request.Put(hailMessage.m_data, 0, hailMessage.LengthBytes);
            var endPoint = new IPEndPoint(address, port);
            // Lidgren throws when a connection or handshake to the same endpoint already exists,
            // but this stub has no such check and opens another connection to it.
            var connection = new NetConnection(this, endPoint);
            connection.Status = NetConnectionStatus.InitiatedConnect;
            connection.m_transport = m_manager.Connect(endPoint, request);
            connection.m_transport.Tag = connection;
            m_handshakes.Add(connection);
            return connection;
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage(16);
        }

        public NetOutgoingMessage CreateMessage(int initialCapacity)
        {
            return new NetOutgoingMessage(initialCapacity);
        }

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method)
        {
            return SendMessage(msg, recipient, method, 0);
        }

        /// <summary>Hands a copy of the message's bits to the transport; ordering holds per method and sequence channel (0 to 31).</summary>
        public NetSendResult SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method, int sequenceChannel)
        {
            if (sequenceChannel < 0 || sequenceChannel >= SequenceChannels)
                throw new NetException("Sequence channel must be 0 to " + (SequenceChannels - 1));
            if (recipient == null || recipient.Status != NetConnectionStatus.Connected || m_manager == null)
                return NetSendResult.FailedNotConnected;
            var packet = new byte[msg.LengthBytes + 1];
            packet[0] = (byte)(msg.LengthBytes * 8 - msg.LengthBits);
            Buffer.BlockCopy(msg.m_data, 0, packet, 1, msg.LengthBytes);
            var transportMethod = ToTransport(method);
            // LiteNetLib splits only reliable unordered/ordered packets; Lidgren splits any message.
            if (transportMethod != DeliveryMethod.ReliableOrdered && transportMethod != DeliveryMethod.ReliableUnordered
                && packet.Length > recipient.m_transport.GetMaxSinglePacketSize(transportMethod))
                transportMethod = DeliveryMethod.ReliableOrdered;
            // An oversized unreliable or sequenced message is sent reliable-ordered here, so the
            // receiver's DeliveryMethod reads ReliableOrdered, whereas Lidgren fragments it and
            // keeps the method it was sent with.
            recipient.m_transport.Send(packet, (byte)sequenceChannel, transportMethod);
            recipient.Statistics.m_sentMessages++;
            // Every connected recipient gets Sent, while Lidgren can also return Queued when the
            // message has to wait in its send queue.
            return NetSendResult.Sent;
        }

        public void SendMessage(NetOutgoingMessage msg, IList<NetConnection> recipients, NetDeliveryMethod method, int sequenceChannel)
        {
            foreach (var recipient in recipients)
                SendMessage(msg, recipient, method, sequenceChannel);
        }

        /// <summary>Sends what is queued now rather than on the transport's next update.</summary>
        public void FlushSendQueue()
        {
            if (m_manager != null)
                m_manager.TriggerUpdate();
        }

        /// <summary>The next message, or null when none has arrived.</summary>
        public NetIncomingMessage ReadMessage()
        {
            if (m_received.Count == 0 && m_manager != null)
                m_manager.PollEvents();
            return m_received.Count > 0 ? m_received.Dequeue() : null;
        }

        /// <summary>Adds every waiting message to the list; returns how many.</summary>
        public int ReadMessages(IList<NetIncomingMessage> addTo)
        {
            int count = 0;
            NetIncomingMessage msg;
            while ((msg = ReadMessage()) != null)
            {
                addTo.Add(msg);
                count++;
            }
            return count;
        }

        /// <summary>Takes back a message that has been read, to be filled again.</summary>
        public void Recycle(NetIncomingMessage msg)
        {
            m_recycled.Push(msg);
        }

        internal void Disconnect(NetConnection connection, string bye)
        {
            if (connection.Status == NetConnectionStatus.Disconnected || m_manager == null)
                return;
            connection.m_disconnectReason = bye;
            connection.Status = NetConnectionStatus.Disconnecting;
            var data = new NetDataWriter();
            data.Put(bye ?? string.Empty);
            m_manager.DisconnectPeer(connection.m_transport, data);
        }

        NetIncomingMessage CreateIncoming(NetIncomingMessageType type, NetConnection sender, IPEndPoint endPoint)
        {
            var msg = m_recycled.Count > 0 ? m_recycled.Pop() : new NetIncomingMessage();
            msg.Reset(type, sender, endPoint);
            return msg;
        }

        void PostStatus(NetConnection connection, NetConnectionStatus status, string reason)
        {
            var msg = CreateIncoming(NetIncomingMessageType.StatusChanged, connection, connection.RemoteEndPoint);
            msg.Write((byte)status);
            msg.Write(reason);
            m_received.Enqueue(msg);
        }

        void Opened(NetConnection connection)
        {
            m_handshakes.Remove(connection);
            m_connections.Add(connection);
            connection.Status = NetConnectionStatus.Connected;
            PostStatus(connection, NetConnectionStatus.Connected, "Connected");
            foreach (var msg in connection.m_early)
                m_received.Enqueue(msg);
            connection.m_early.Clear();
        }

        void Closed(NetConnection connection, string reason)
        {
            if (connection.Status == NetConnectionStatus.Disconnected)
                return;
            m_handshakes.Remove(connection);
            m_connections.Remove(connection);
            connection.m_early.Clear();
            connection.Status = NetConnectionStatus.Disconnected;
            PostStatus(connection, NetConnectionStatus.Disconnected, reason);
        }

        void OnConnectionRequest(ConnectionRequest request)
        {
            string appIdentifier;
            if (!m_configuration.AcceptIncomingConnections)
                Refuse(request, "Not accepting incoming connections");
            else if (!request.Data.TryGetString(out appIdentifier) || appIdentifier != (m_configuration.AppIdentifier ?? string.Empty))
                Refuse(request, "Wrong application identifier!");
            else if (m_connections.Count + m_handshakes.Count >= m_configuration.MaximumConnections)
                Refuse(request, "Server full");
            else
            {
                long remoteIdentifier = request.Data.GetLong();
                int hailBits = request.Data.GetInt();
                var connection = new NetConnection(this, request.RemoteEndPoint);
                connection.RemoteUniqueIdentifier = remoteIdentifier;
                connection.Status = NetConnectionStatus.RespondedConnect;
                if (hailBits > 0)
                {
                    var hail = new NetIncomingMessage();
                    hail.Reset(NetIncomingMessageType.Data, connection, request.RemoteEndPoint);
                    hail.Write(request.Data.GetRemainingBytes());
                    hail.LengthBits = hailBits;
                    connection.RemoteHailMessage = hail;
                }
                // Every request that passes the checks above is accepted at once, while Lidgren
                // holds it for the application's approval when the ConnectionApproval message type
                // is enabled.
                connection.m_transport = request.Accept();
                connection.m_transport.Tag = connection;
                m_handshakes.Add(connection);
            }
        }

        static void Refuse(ConnectionRequest request, string reason)
        {
            var data = new NetDataWriter();
            data.Put(reason);
            request.Reject(data);
        }

        void OnPeerConnected(Lite.NetPeer transport)
        {
            var connection = (NetConnection)transport.Tag;
            if (connection.Status != NetConnectionStatus.RespondedConnect)
                return; // the connecting side waits for the identifier
            var identifier = new NetDataWriter();
            identifier.Put(UniqueIdentifier);
            transport.Send(identifier, IdentifierChannel, DeliveryMethod.ReliableOrdered);
            Opened(connection);
        }

        void OnPeerDisconnected(Lite.NetPeer transport, DisconnectInfo info)
        {
            var connection = transport.Tag as NetConnection;
            if (connection == null)
                return;
            string reason = connection.m_disconnectReason;
            if (reason == null && (info.AdditionalData == null || !info.AdditionalData.TryGetString(out reason)))
                reason = Describe(info.Reason);
            Closed(connection, reason);
        }

        static string Describe(DisconnectReason reason)
        {
            switch (reason)
            {
                case DisconnectReason.ConnectionFailed: return "Failed to establish connection - no response from remote host";
                case DisconnectReason.Timeout: return "Connection timed out";
                case DisconnectReason.RemoteConnectionClose: return "Connection closed by remote peer";
                case DisconnectReason.ConnectionRejected: return "Connection rejected";
                default: return reason.ToString();
            }
        }

        void OnNetworkReceive(Lite.NetPeer transport, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            var connection = (NetConnection)transport.Tag;
            if (channel == IdentifierChannel)
            {
                connection.RemoteUniqueIdentifier = reader.GetLong();
                reader.Recycle();
                if (connection.Status == NetConnectionStatus.InitiatedConnect)
                    Opened(connection);
                return;
            }
            var msg = CreateIncoming(NetIncomingMessageType.Data, connection, connection.RemoteEndPoint);
            msg.DeliveryMethod = FromTransport(method);
            msg.SequenceChannel = channel;
            int unusedBits = reader.GetByte();
            msg.Write(reader.RawData, reader.Position, reader.AvailableBytes);
            msg.LengthBits -= unusedBits;
            reader.Recycle();
            connection.Statistics.m_receivedMessages++;
            if (connection.Status == NetConnectionStatus.InitiatedConnect)
                connection.m_early.Add(msg);
            else
                m_received.Enqueue(msg);
        }

        void OnNetworkError(IPEndPoint endPoint, SocketError error)
        {
            // The warning is queued whatever message types the configuration enables, while
            // Lidgren posts a WarningMessage only when that type is enabled.
            var msg = CreateIncoming(NetIncomingMessageType.WarningMessage, null, endPoint);
            msg.Write("Socket error " + error + " with " + endPoint);
            m_received.Enqueue(msg);
        }

        static DeliveryMethod ToTransport(NetDeliveryMethod method)
        {
            switch (method)
            {
                case NetDeliveryMethod.Unreliable: return DeliveryMethod.Unreliable;
                case NetDeliveryMethod.UnreliableSequenced: return DeliveryMethod.Sequenced;
                case NetDeliveryMethod.ReliableUnordered: return DeliveryMethod.ReliableUnordered;
                case NetDeliveryMethod.ReliableSequenced: return DeliveryMethod.ReliableSequenced;
                case NetDeliveryMethod.ReliableOrdered: return DeliveryMethod.ReliableOrdered;
                default: throw new NetException("Unknown delivery method " + method);
            }
        }

        static NetDeliveryMethod FromTransport(DeliveryMethod method)
        {
            switch (method)
            {
                case DeliveryMethod.Unreliable: return NetDeliveryMethod.Unreliable;
                case DeliveryMethod.Sequenced: return NetDeliveryMethod.UnreliableSequenced;
                case DeliveryMethod.ReliableUnordered: return NetDeliveryMethod.ReliableUnordered;
                case DeliveryMethod.ReliableSequenced: return NetDeliveryMethod.ReliableSequenced;
                default: return NetDeliveryMethod.ReliableOrdered;
            }
        }
    }
}
