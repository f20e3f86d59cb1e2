/*
 * Keeps a peer's traffic history. RecordSent and RecordReceived file each message's byte count
 * under its name and also into a running total, stamping both with the same NetTime.Now. The
 * getters either expose the per-name maps or sum the totals over a trailing window of seconds.
 */
using System.Collections.Generic;
using Lidgren.Network;

namespace Copper
{
/// <summary>
/// A peer's traffic by message name: what it sent and what it dispatched, with the bytes.
/// </summary>
public class PeerStats
{
  private readonly Dictionary<string, MessageHistory> m_sent = new Dictionary<string, MessageHistory>();
  private readonly Dictionary<string, MessageHistory> m_recv = new Dictionary<string, MessageHistory>();
  private readonly MessageHistory m_sentBytes = new MessageHistory();
  private readonly MessageHistory m_recvBytes = new MessageHistory();

  /// <summary>
  /// Returns the field itself, so callers see later records, and any change they make alters the
  /// stats.
  /// </summary>
  public Dictionary<string, MessageHistory> GetSentHistory()
  {
    return m_sent;
  }

  public Dictionary<string, MessageHistory> GetRecvHistory()
  {
    return m_recv;
  }

  /// <summary>Bytes sent in the last seconds.</summary>
  public long GetSentBytes(float seconds)
  {
    // The cut-off is now minus seconds; for example, at NetTime 120.0 with seconds 5 the history
    // is asked for bytes since 115.0.
    return m_sentBytes.GetBytesSince(NetTime.Now - seconds);
  }

  /// <summary>Bytes received in the last seconds.</summary>
  public long GetRecvBytes(float seconds)
  {
    return m_recvBytes.GetBytesSince(NetTime.Now - seconds);
  }

  internal void RecordSent(string name, int bytes)
  {
    Record(m_sent, m_sentBytes, name, bytes);
  }

  internal void RecordReceived(string name, int bytes)
  {
    Record(m_recv, m_recvBytes, name, bytes);
  }

  private static void Record(Dictionary<string, MessageHistory> byName, MessageHistory total, string name, int bytes)
  {
    double now = NetTime.Now;
    // A null name is filed under "unnamed" because a Dictionary can't take a null key.
    name = name ?? "unnamed";
    MessageHistory history;
    if (!byName.TryGetValue(name, out history))
    {
      history = new MessageHistory();
      byName[name] = history;
    }
    history.Add(now, bytes);
    total.Add(now, bytes);
  }
}
}
