using System.Collections.Generic;
using Lidgren.Network;

namespace Copper
{
/// <summary>
/// Reuses NetBuffers. Get hands out an empty buffer (nothing written, read position 0) with room
/// for at least the given bytes; Put takes it back, after which its holder must not use it.
/// </summary>
public class NetBufferPool
{
  private readonly Stack<NetBuffer> m_free;

  public NetBufferPool(int initialCount)
  {
    m_free = new Stack<NetBuffer>(initialCount);
    for (int i = 0; i < initialCount; i++)
    {
      m_free.Push(new NetBuffer());
    }
  }

  public NetBuffer Get(int minCapacityBytes)
  {
    NetBuffer buf = m_free.Count > 0 ? m_free.Pop() : new NetBuffer();
    // Lengthening the buffer makes room; the length then goes back to zero.
    buf.LengthBytes = minCapacityBytes;
    buf.LengthBits = 0;
    buf.Position = 0;
    return buf;
  }

  public void Put(NetBuffer buf)
  {
    m_free.Push(buf);
  }
}
}
