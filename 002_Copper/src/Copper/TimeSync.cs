using System;
using System.Collections.Generic;
using Lidgren.Network;

namespace Copper
{
/// <summary>
/// Measures, for each connected peer, the round trip and the difference between that peer's game
/// clock and this one. Every second it asks each peer for its time (RequestDelta, message 1); the
/// peer answers with its game time (ReplyDelta, message 2); half the round trip is added to it. Of
/// the last samples, the one with the shortest round trip gives the difference. A sample that
/// moves the difference by more than the config's TimeSyncThresholdResync starts the measuring
/// over, on both sides (ResyncSender, message 3). Off when the config's UseTimeSync is false.
/// </summary>
public class TimeSync
{
  private const double RequestIntervalSeconds = 1.0;
  private const int MaxSamples = 8;

  private static readonly DeliveryChannel s_sampleChannel = new DeliveryChannel(Reliability.Unreliable);
  private static readonly DeliveryChannel s_resyncChannel = new DeliveryChannel(Reliability.ReliableOrdered);

  private struct Sample
  {
    public double roundTrip;
    public double offset;
  }

  private class PeerClock
  {
    public readonly List<Sample> samples = new List<Sample>(MaxSamples);
    public double nextRequest;
    public double offset;
    public double ping;
  }

  private readonly Peer m_peer;
  private readonly CopperConfig m_config;
  private readonly double m_startTime;
  private readonly Dictionary<PeerId, PeerClock> m_clocks = new Dictionary<PeerId, PeerClock>();

  public TimeSync(Peer peer, CopperConfig config)
  {
    m_peer = peer;
    m_config = config;
    m_startTime = NetTime.Now;
  }

  /// <summary>This peer's game clock: seconds since it started.</summary>
  public float GameTime { get { return (float)(NetTime.Now - m_startTime); } }

  /// <summary>The server's game clock as this peer estimates it now; a server's own.</summary>
  public double ServerTime()
  {
    PeerClock clock;
    if (m_peer.IsServer || !TryGetMeasured(m_peer.ServerId, out clock)) return GameTime;
    return GameTime + clock.offset;
  }

  /// <summary>The round trip to the server in seconds; 0 until measured.</summary>
  public double ServerPing()
  {
    return PeerPing(m_peer.ServerId);
  }

  public bool HasPeerTime(PeerId peer)
  {
    PeerClock clock;
    return TryGetMeasured(peer, out clock);
  }

  /// <summary>The round trip to the peer in seconds (the mean of the samples); 0 until measured.</summary>
  public double PeerPing(PeerId peer)
  {
    PeerClock clock;
    return TryGetMeasured(peer, out clock) ? clock.ping : 0.0;
  }

  /// <summary>A time on the peer's game clock, on this one's; unchanged until measured.</summary>
  public double LocalTime(PeerId peer, float peerTime)
  {
    PeerClock clock;
    return TryGetMeasured(peer, out clock) ? peerTime - clock.offset : peerTime;
  }

  /// <summary>Message 1: a peer asks for this peer's time; the reply echoes its fields.</summary>
  public void RequestDelta(double localtime, int neighbor_rtt, MessageInfo info)
  {
    m_peer.SendToPeer(info.SenderId, s_sampleChannel, GeneratedDispatcher.Pack_ReplyDelta(localtime, neighbor_rtt, GameTime));
  }

  /// <summary>
  /// Message 2: the answer to this peer's request sent at localtime (NetTime), with the other
  /// peer's game time when it answered.
  /// </summary>
  public void ReplyDelta(double localtime, int neighbor_rtt, float delta, MessageInfo info)
  {
    double now = NetTime.Now;
    double roundTrip = now - localtime;
    double offset = delta + roundTrip / 2.0 - (now - m_startTime);
    PeerClock clock = GetClock(info.SenderId);
    if (clock.samples.Count > 0 && Math.Abs(offset - clock.offset) > m_config.TimeSyncThresholdResync)
    {
      clock.samples.Clear();
      m_peer.SendToPeer(info.SenderId, s_resyncChannel, GeneratedDispatcher.Pack_ResyncSender());
    }
    if (clock.samples.Count == MaxSamples) clock.samples.RemoveAt(0);
    clock.samples.Add(new Sample { roundTrip = roundTrip, offset = offset });

    Sample best = clock.samples[0];
    double totalRoundTrip = 0.0;
    foreach (var sample in clock.samples)
    {
      if (sample.roundTrip < best.roundTrip) best = sample;
      totalRoundTrip += sample.roundTrip;
    }
    clock.offset = best.offset;
    clock.ping = totalRoundTrip / clock.samples.Count;
  }

  /// <summary>Message 3: the sender's clock moved; measure it again from now.</summary>
  public void ResyncSender(MessageInfo info)
  {
    PeerClock clock = GetClock(info.SenderId);
    clock.samples.Clear();
    clock.nextRequest = 0.0;
  }

  /// <summary>Sends the requests that are due; Peer.Update calls it.</summary>
  internal void Update()
  {
    if (!m_config.UseTimeSync) return;
    double now = NetTime.Now;
    foreach (var peerId in m_peer.GetConnectedPeers())
    {
      PeerClock clock = GetClock(peerId);
      if (now < clock.nextRequest) continue;
      clock.nextRequest = now + RequestIntervalSeconds;
      m_peer.SendToPeer(peerId, s_sampleChannel, GeneratedDispatcher.Pack_RequestDelta(now, (int)(clock.ping * 1000.0)));
    }
  }

  /// <summary>Forgets a peer that went away.</summary>
  internal void Forget(PeerId peer)
  {
    m_clocks.Remove(peer);
  }

  private PeerClock GetClock(PeerId peer)
  {
    PeerClock clock;
    if (!m_clocks.TryGetValue(peer, out clock))
    {
      clock = new PeerClock();
      m_clocks[peer] = clock;
    }
    return clock;
  }

  private bool TryGetMeasured(PeerId peer, out PeerClock clock)
  {
    return m_clocks.TryGetValue(peer, out clock) && clock.samples.Count > 0;
  }
}
}
