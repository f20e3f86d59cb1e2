using System;
using Lidgren.Network;

namespace Copper
{
// reads/writes byte arrays: the length, then the bytes as they are
public class ByteArrayCopperSerializer : ICopperSerializer<byte[]>
{
  public void Write(NetBuffer buf, ref byte[] bytes)
  {
    buf.WriteVariableUInt32((uint)bytes.Length);
    buf.Write(bytes);
  }

  public void Read(NetBuffer buf, out byte[] bytes)
  {
    uint count = buf.ReadVariableUInt32();
    // Bounds the allocation by what is left of the message, as the other array readers do.
    if (count > (buf.LengthBits - buf.Position) / 8)
    {
      throw new NetException("Byte array length " + count + " exceeds remaining message size");
    }
    bytes = buf.ReadBytes((int)count);
  }

  public int GetSize(ref byte[] bytes)
  {
    return sizeof(UInt32) + bytes.Length;
  }
}
}
