using System.Collections.Generic;

namespace Copper
{
/// <summary>
/// When messages of one kind went through, and how many bytes each took, over the last minute.
/// </summary>
public class MessageHistory
{
  private const double KeepSeconds = 60.0;

  private struct Entry
  {
    public double time;
    public int bytes;
  }

  private readonly Queue<Entry> m_entries = new Queue<Entry>();

  internal void Add(double now, int bytes)
  {
    m_entries.Enqueue(new Entry { time = now, bytes = bytes });
    while (m_entries.Peek().time < now - KeepSeconds)
    {
      m_entries.Dequeue();
    }
  }

  /// <summary>Messages at or after time (NetTime seconds).</summary>
  public int GetCountSince(double time)
  {
    int count = 0;
    foreach (var entry in m_entries)
    {
      if (entry.time >= time) count++;
    }
    return count;
  }

  /// <summary>Bytes of the messages at or after time (NetTime seconds).</summary>
  public long GetBytesSince(double time)
  {
    long bytes = 0;
    foreach (var entry in m_entries)
    {
      if (entry.time >= time) bytes += entry.bytes;
    }
    return bytes;
  }
}
}
