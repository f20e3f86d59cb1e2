using Lidgren.Network;

namespace Copper
{
/// <summary>
/// Embeds one buffer in another: its length in bits plus one (0 for null), then its bits. Read
/// gives a buffer from Pool, which its holder may put back.
/// </summary>
public class NetBufferCopperSerializer : ICopperSerializer<NetBuffer>
{
  public static NetBufferPool Pool { get { return CopperDispatcher.Pool; } }

  public void Write(NetBuffer buf, ref NetBuffer inner)
  {
    if (inner == null)
    {
      buf.WriteVariableUInt32(0);
      return;
    }
    buf.WriteVariableUInt32((uint)inner.LengthBits + 1);
    buf.Write(inner);
  }

  public void Read(NetBuffer buf, out NetBuffer inner)
  {
    uint bits = buf.ReadVariableUInt32();
    if (bits == 0)
    {
      inner = null;
      return;
    }
    bits--;
    if (bits > buf.LengthBits - buf.Position)
    {
      throw new NetException("Embedded buffer of " + bits + " bits exceeds remaining message size");
    }
    inner = Pool.Get((int)(bits + 7) / 8);
    inner.Write(buf.ReadBytes((int)(bits / 8)));
    for (uint i = 0; i < bits % 8; i++)
    {
      inner.Write(buf.ReadBoolean());
    }
  }

  public int GetSize(ref NetBuffer inner)
  {
    if (inner == null) return 1;
    return sizeof(uint) + inner.LengthBytes;
  }
}
}
