/*
 * Base for message dispatchers: it keeps the state its subclasses share and leaves registration
 * and dispatch abstract. That state covers outgoing RPCs awaiting replies, incoming RPCs still
 * being processed and per-peer rate limits. Update must be called periodically; it fails and drops
 * each processing RPC whose TimeoutAfter has passed. Buffers come from one static pool shared by
 * every dispatcher, and generic messages are packed by an owned GenericDispatcher. Rejected and
 * rate-limited messages are reported through events.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;

using VeldeNia.Common;

namespace Copper
{
public abstract class CopperDispatcher
{
  public float DefaultRpcTimeout = 10.0f;

  public Peer LocalPeer;

  public bool IsRateLimitingEnabled = false;

  // Each peer may send each message id in bursts of RateLimitBurst, and RateLimitPerSecond a second
  // lastingly.
  public float RateLimitBurst = 60f;
  public float RateLimitPerSecond = 60f;

  /// <summary>
  /// Buckets are created lazily in IsRateLimited, one per sender and message id, and dropped per
  /// peer by CleanupOnDisconnect.
  /// </summary>
  protected Dictionary<PeerId, Dictionary<ushort, LeakyBucket>> messageRateLimitBucketsPerPeer = new Dictionary<PeerId, Dictionary<ushort, LeakyBucket>>();

  /// <summary>
  /// Per-instance counter; GetNextRpcId keeps it within 1 to 0x7FFF.
  /// </summary>
  protected ushort s_nextRpcId = 1;

  protected Dictionary<ushort, RPCFuture> m_outgoingRpcs = new Dictionary<ushort, RPCFuture>(10);

  protected Dictionary<RPCIdPair, RPCResult> m_processingRpcs = new Dictionary<RPCIdPair, RPCResult>(10);

  protected GenericDispatcher m_genericDispatcher = new GenericDispatcher();

  // helper to avoid allocs in Update().
  private List<RPCIdPair> m_expiredRPCResults = new List<RPCIdPair>();

  // general interface
  public abstract void AddObject(object inst);
  public abstract void SetRejectAllState(object inst, bool rejectall);
  public abstract string Dispatch(NetBuffer buf, MessageInfo info);

  public abstract RPCFuture RegisterOutgoingRPC(PackedMessage message);
  public abstract void CompleteRPCResult(RPCIdPair idPair);

  protected CopperDispatcher()
  {
  }

  protected static NetBufferPool s_pool = new NetBufferPool(128);
  internal static NetBuffer GetBuffer(int capacity)
  {
    return s_pool.Get(capacity);
  }

  internal static void PutBuffer(NetBuffer buf)
  {
    s_pool.Put(buf);
  }

  internal void Update()
  {
    double currentTime = NetTime.Now;
    // Expired keys are collected first and removed afterwards, because removing from
    // m_processingRpcs inside this foreach would invalidate the enumerator.
    foreach (var rpcentry in m_processingRpcs)
    {
      var result = rpcentry.Value;
      if (currentTime > result.TimeoutAfter)
      {
        m_expiredRPCResults.Add(rpcentry.Key);

        LocalPeer.Log.Error("Timing out RPC " + rpcentry.Key);
      }
    }
    for (int i = 0, iEnd = m_expiredRPCResults.Count; i < iEnd; ++i)
    {
      var id = m_expiredRPCResults[i];
      var result = m_processingRpcs[id];
      try
      {
        result.Fail("Timeout");
      }
      catch (Exception e)
      {
        LocalPeer.Log.Error("Caught exception timing out RPC", id, e, e.StackTrace);
      }
      finally
      {
        // Removal sits in finally so that an RPC whose Fail throws is still dropped and is not
        // timed out again on the next Update.
        m_processingRpcs.Remove(id);
      }
    }
    m_expiredRPCResults.Clear();
  }
  protected ushort GetNextRpcId()
  {
    var ret = s_nextRpcId;
    s_nextRpcId++;
    // Ids run from 1 to 0x7FFF and are never 0; for example, after 0x7FFF is returned the counter
    // wraps to 1.
    if (s_nextRpcId > 0x7FFF) s_nextRpcId = 1;
    return ret;
  }

  public static NetBufferPool Pool { get { return s_pool; } }

  public PackedMessage PackGeneric(string msgName, params object[] args)
  {
    return m_genericDispatcher.Pack(msgName, args);
  }

  public event Action<object, ushort, string, MessageInfo> OnMessageRejected;

  protected void RejectMessage(object obj, ushort key, string methodName, MessageInfo info)
  {
    if (OnMessageRejected != null) OnMessageRejected(obj, key, methodName, info);
  }

  public event Action<object, ushort, string, MessageInfo> OnMessageRateLimited;

  protected void RateLimitMessage(object obj, ushort key, string methodName, MessageInfo info)
  {
    if (OnMessageRateLimited != null) OnMessageRateLimited(obj, key, methodName, info);
  }

  /// <summary>
  /// With rate limiting on, counts the message against its sender's bucket for its id; true means
  /// the bucket is full and the message is to be dropped (OnMessageRateLimited is raised, with no
  /// handler object or name, as the message is not read).
  /// </summary>
  internal bool IsRateLimited(ushort key, MessageInfo info)
  {
    if (!IsRateLimitingEnabled) return false;
    Dictionary<ushort, LeakyBucket> buckets;
    if (!messageRateLimitBucketsPerPeer.TryGetValue(info.SenderId, out buckets))
    {
      buckets = new Dictionary<ushort, LeakyBucket>();
      messageRateLimitBucketsPerPeer[info.SenderId] = buckets;
    }
    LeakyBucket bucket;
    if (!buckets.TryGetValue(key, out bucket))
    {
      bucket = new LeakyBucket(RateLimitBurst, RateLimitPerSecond);
      buckets[key] = bucket;
    }
    if (bucket.TryAdd(NetTime.Now)) return false;
    RateLimitMessage(null, key, null, info);
    return true;
  }

  /// <summary>
  /// Without this call a disconnected peer's buckets stay in the dictionary, and a peer that
  /// reconnects with the same id keeps its old buckets.
  /// </summary>
  public void CleanupOnDisconnect(PeerId peerId)
  {
    this.messageRateLimitBucketsPerPeer.Remove(peerId);
  }
}
}
