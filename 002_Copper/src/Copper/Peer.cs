using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Lidgren.Network;

namespace Copper
{
/// <summary>
/// One end of the game's network, on Lidgren: a server listening on a port of its config's range
/// (StartServer) or a client connecting to a host (StartClient). It sends PackedMessages on
/// DeliveryChannels and gives their buffers back to the pool. Update, called once a frame, reads
/// what arrived: connection changes become the On* events, and each message goes to Dispatcher
/// with a MessageInfo naming its sender, all on the calling thread. Update also times out the
/// dispatcher's open calls and runs TimeSync.
/// </summary>
public class Peer
{
  /// <summary>The log of code that has no peer at hand (the reflection dispatcher).</summary>
  public static Log StaticLogger = new Log();

  /// <summary>When set, Update runs inside the block it returns (for the anomaly detector).</summary>
  public static Func<string, IDisposable> AnomalyDetectorBlock;

  public event Action<PeerId> OnConnected;
  public event Action<PeerId, string> OnDisconnected;
  /// <summary>A client's connection to its host could not be made.</summary>
  public event Action OnConnectionFailed;
  /// <summary>A message could not be read or dispatched: its size, its sender, the error.</summary>
  public event Action<int, PeerId, Exception> OnRecvMsgError;

  private readonly CopperConfig m_config;
  private readonly NetPeer m_netPeer;
  private readonly Dictionary<PeerId, NetConnection> m_connections = new Dictionary<PeerId, NetConnection>();
  private readonly List<NetConnection> m_recipients = new List<NetConnection>();
  private NetConnection m_serverConnection;
  private CopperDispatcher m_dispatcher;
  private double m_nextHeartbeat;
  private bool m_isShutdown;

  private Peer(CopperConfig config, PeerRole role, NetPeer netPeer)
  {
    m_config = config;
    m_netPeer = netPeer;
    Role = role;
    ServerId = PeerId.None;
    Log = new Log();
    Stats = new PeerStats();
    TimeSync = new TimeSync(this, config);
  }

  /// <summary>
  /// Listens on the first free port from the config's PortMin to PortMax; throws a
  /// SocketException when all are taken.
  /// </summary>
  public static Peer StartServer(CopperConfig config)
  {
    for (int port = config.PortMin; port <= config.PortMax; port++)
    {
      NetPeerConfiguration netConfig = MakeNetConfig(config);
      netConfig.Port = port;
      netConfig.AcceptIncomingConnections = true;
      netConfig.MaximumConnections = config.MaxConnections;
      var server = new NetServer(netConfig);
      try
      {
        server.Start();
      }
      catch (SocketException)
      {
        continue;
      }
      return new Peer(config, PeerRole.Server, server);
    }
    StaticLogger.Error("No free port from", config.PortMin, "to", config.PortMax);
    throw new SocketException((int)SocketError.AddressAlreadyInUse);
  }

  /// <summary>
  /// Starts connecting to the host's first endpoint ("address:port"; without a port, the config's
  /// PortMin). OnConnected follows when the host accepts, OnConnectionFailed when it does not.
  /// </summary>
  public static Peer StartClient(CopperConfig config, RegisteredHost host)
  {
    string endpoint = host.endpoints[0];
    string address = endpoint;
    int port = config.PortMin;
    int colon = endpoint.LastIndexOf(':');
    if (colon > 0 && endpoint.IndexOf(':') == colon)
    {
      address = endpoint.Substring(0, colon);
      port = int.Parse(endpoint.Substring(colon + 1), CultureInfo.InvariantCulture);
    }
    var client = new NetClient(MakeNetConfig(config));
    client.Start();
    var peer = new Peer(config, PeerRole.Client, client);
    peer.m_serverConnection = client.Connect(address, port);
    return peer;
  }

  private static NetPeerConfiguration MakeNetConfig(CopperConfig config)
  {
    var netConfig = new NetPeerConfiguration(config.Name);
    netConfig.LocalAddress = string.IsNullOrEmpty(config.LocalIp) ? IPAddress.Loopback : config.LocalIpAddress;
    netConfig.ConnectionTimeout = config.ConnectionTimeoutInSec;
    // The connect attempts are spread so that connecting gives up after the initial timeout.
    netConfig.ResendHandshakeInterval = config.InitialConnectionTimeoutInSec / netConfig.MaximumHandshakeAttempts;
    return netConfig;
  }

  public Log Log { get; private set; }
  public PeerStats Stats { get; private set; }
  public TimeSync TimeSync { get; private set; }
  public PeerRole Role { get; private set; }

  /// <summary>This peer, as the peers it connects with name it.</summary>
  public PeerId Id { get { return new PeerId(m_netPeer.UniqueIdentifier); } }

  /// <summary>A client's server once connected, else None.</summary>
  public PeerId ServerId { get; private set; }

  /// <summary>The port the peer's socket is bound to.</summary>
  public int Port { get { return m_netPeer.Port; } }

  /// <summary>The address and port the peer's socket is bound to, "address:port".</summary>
  public string EndPoint { get { return new IPEndPoint(m_netPeer.Configuration.LocalAddress, Port).ToString(); } }

  public bool IsServer { get { return (Role & PeerRole.Server) == PeerRole.Server; } }
  public bool IsClient { get { return (Role & PeerRole.Client) == PeerRole.Client; } }

  /// <summary>A server while it listens; a client while connected to its server.</summary>
  public bool IsConnected
  {
    get
    {
      if (m_isShutdown) return false;
      if (IsServer) return m_netPeer.Status == NetPeerStatus.Running;
      return ServerId.IsValid && m_connections.ContainsKey(ServerId);
    }
  }

  /// <summary>
  /// Setting it makes this peer the dispatcher's LocalPeer and registers TimeSync with it.
  /// </summary>
  public CopperDispatcher Dispatcher
  {
    get { return m_dispatcher; }
    set
    {
      m_dispatcher = value;
      if (value != null)
      {
        value.LocalPeer = this;
        value.AddObject(TimeSync);
      }
    }
  }

  public bool IsConnectedTo(PeerId peer, bool logIfNotConnected = false)
  {
    bool connected = !m_isShutdown && m_connections.ContainsKey(peer);
    if (!connected && logIfNotConnected)
    {
      Log.Error("Not connected to", peer);
    }
    return connected;
  }

  /// <summary>A copy of the connected peers' ids.</summary>
  public List<PeerId> GetConnectedPeers()
  {
    return new List<PeerId>(m_connections.Keys);
  }

  /// <summary>The connection's traffic counters, or null when not connected to the peer.</summary>
  public NetConnectionStatistics GetConnectionStats(PeerId peer)
  {
    NetConnection connection;
    return m_connections.TryGetValue(peer, out connection) ? connection.Statistics : null;
  }

  public void SendToServer(DeliveryChannel channel, PackedMessage message)
  {
    m_recipients.Clear();
    NetConnection connection;
    if (ServerId.IsValid && m_connections.TryGetValue(ServerId, out connection))
    {
      m_recipients.Add(connection);
    }
    else
    {
      Log.Error("Not connected to a server, dropping", message);
    }
    Send(m_recipients, channel, message);
  }

  public void SendToPeer(PeerId to, DeliveryChannel channel, PackedMessage message)
  {
    m_recipients.Clear();
    NetConnection connection;
    if (m_connections.TryGetValue(to, out connection))
    {
      m_recipients.Add(connection);
    }
    else
    {
      Log.Error("Not connected to", to, "dropping", message);
    }
    Send(m_recipients, channel, message);
  }

  public void SendToAll(DeliveryChannel channel, PackedMessage message)
  {
    m_recipients.Clear();
    m_recipients.AddRange(m_connections.Values);
    Send(m_recipients, channel, message);
  }

  /// <summary>Peers that are not connected are left out.</summary>
  public void SendToList(List<PeerId> to, DeliveryChannel channel, PackedMessage message)
  {
    m_recipients.Clear();
    for (int i = 0; i < to.Count; i++)
    {
      NetConnection connection;
      if (m_connections.TryGetValue(to[i], out connection))
      {
        m_recipients.Add(connection);
      }
    }
    Send(m_recipients, channel, message);
  }

  /// <summary>
  /// Sends a call to the server; the future gets the server's answer, or the fault the server
  /// sends when its handler fails or the call times out there.
  /// </summary>
  public RPCFuture RPCToServer(DeliveryChannel channel, PackedMessage message)
  {
    RPCFuture future = m_dispatcher.RegisterOutgoingRPC(message);
    SendToServer(channel, message);
    return future;
  }

  /// <summary>
  /// Both ends then see OnDisconnected with the reason. With forceDisconnect this peer forgets the
  /// connection at once and raises OnDisconnected now, not on a later Update.
  /// </summary>
  public void Disconnect(PeerId peer, string reason, bool forceDisconnect = false)
  {
    NetConnection connection;
    if (!m_connections.TryGetValue(peer, out connection)) return;
    connection.Disconnect(reason);
    if (forceDisconnect)
    {
      Forget(peer, reason);
    }
  }

  /// <summary>Closes every connection and the socket; nothing more is read or raised.</summary>
  public void Shutdown(string reason)
  {
    m_isShutdown = true;
    m_netPeer.Shutdown(reason);
    m_connections.Clear();
  }

  public void Update()
  {
    using (AnomalyDetectorBlock == null ? null : AnomalyDetectorBlock("Copper.Peer.Update"))
    {
      NetIncomingMessage msg;
      while (!m_isShutdown && (msg = m_netPeer.ReadMessage()) != null)
      {
        switch (msg.MessageType)
        {
          case NetIncomingMessageType.StatusChanged:
            HandleStatus(msg);
            break;
          case NetIncomingMessageType.Data:
            HandleData(msg);
            break;
          default:
            Log.Error(msg.MessageType, msg.ReadString());
            break;
        }
        m_netPeer.Recycle(msg);
      }
      if (m_isShutdown) return;

      if (m_dispatcher != null) m_dispatcher.Update();
      TimeSync.Update();

      if (m_config.DoesManualNetworkHeartbeats && NetTime.Now >= m_nextHeartbeat)
      {
        m_nextHeartbeat = NetTime.Now + m_config.NetworkHeartbeatIntervalMs / 1000.0;
        m_netPeer.FlushSendQueue();
      }
    }
  }

  private void HandleStatus(NetIncomingMessage msg)
  {
    var status = (NetConnectionStatus)msg.ReadByte();
    string reason = msg.ReadString();
    NetConnection connection = msg.SenderConnection;
    var peerId = new PeerId(connection.RemoteUniqueIdentifier);
    if (status == NetConnectionStatus.Connected)
    {
      m_connections[peerId] = connection;
      if (connection == m_serverConnection) ServerId = peerId;
      if (OnConnected != null) OnConnected(peerId);
    }
    else if (status == NetConnectionStatus.Disconnected)
    {
      if (m_connections.ContainsKey(peerId))
      {
        Forget(peerId, reason);
      }
      else if (connection == m_serverConnection && !ServerId.IsValid)
      {
        Log.Error("Could not connect to server:", reason);
        if (OnConnectionFailed != null) OnConnectionFailed();
      }
    }
  }

  private void Forget(PeerId peerId, string reason)
  {
    m_connections.Remove(peerId);
    TimeSync.Forget(peerId);
    if (OnDisconnected != null) OnDisconnected(peerId, reason);
  }

  private void HandleData(NetIncomingMessage msg)
  {
    var sender = new PeerId(msg.SenderConnection.RemoteUniqueIdentifier);
    int bytes = msg.LengthBytes;
    if (m_dispatcher == null)
    {
      Log.Error("No dispatcher, dropping a message of", bytes, "bytes from", sender);
      return;
    }
    var info = new MessageInfo(sender);
    // The dispatcher gets a pooled copy: the transport takes its message back after this.
    NetBuffer buf = CopperDispatcher.GetBuffer(bytes);
    buf.Write(msg);
    try
    {
      ushort msgId = buf.ReadUInt16();
      buf.Position = 0;
      if (m_dispatcher.IsRateLimited(msgId, info)) return;
      string name = m_dispatcher.Dispatch(buf, info);
      Stats.RecordReceived(name, bytes);
    }
    catch (Exception e)
    {
      Log.Error("Error receiving message from", sender, e, e.StackTrace);
      if (OnRecvMsgError != null) OnRecvMsgError(bytes, sender, e);
    }
  }

  private void Send(List<NetConnection> recipients, DeliveryChannel channel, PackedMessage message)
  {
    NetBuffer buffer = message.Buffer;
    // A message that IncrementalMessagePacker finished with nothing in it has no buffer.
    if (buffer == null) return;
    try
    {
      if (recipients.Count == 0 || m_isShutdown) return;
      NetOutgoingMessage outgoing = m_netPeer.CreateMessage(buffer.LengthBytes);
      outgoing.Write(buffer);
      m_netPeer.SendMessage(outgoing, recipients, ToDeliveryMethod(channel.Reliability), channel.Channel);
      for (int i = 0; i < recipients.Count; i++)
      {
        Stats.RecordSent(message.Name, buffer.LengthBytes);
      }
      if (!m_config.DoesManualNetworkHeartbeats) m_netPeer.FlushSendQueue();
    }
    finally
    {
      message.Buffer = null;
      CopperDispatcher.PutBuffer(buffer);
    }
  }

  private static NetDeliveryMethod ToDeliveryMethod(Reliability reliability)
  {
    switch (reliability)
    {
      case Reliability.Unreliable: return NetDeliveryMethod.Unreliable;
      case Reliability.UnreliableSequenced: return NetDeliveryMethod.UnreliableSequenced;
      case Reliability.ReliableUnordered: return NetDeliveryMethod.ReliableUnordered;
      case Reliability.ReliableSequenced: return NetDeliveryMethod.ReliableSequenced;
      default: return NetDeliveryMethod.ReliableOrdered;
    }
  }
}
}
