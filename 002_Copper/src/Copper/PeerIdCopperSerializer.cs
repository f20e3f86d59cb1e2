/*
 * Sends a PeerId as its raw 64-bit Value and reads it back into a new PeerId, always eight bytes.
 */
using Lidgren.Network;

namespace Copper
{
public class PeerIdCopperSerializer : ICopperSerializer<PeerId>
{
  public void Write(NetBuffer buf, ref PeerId peerId)
  {
    buf.Write(peerId.Value);
  }

  public void Read(NetBuffer buf, out PeerId peerId)
  {
    peerId = new PeerId(buf.ReadInt64());
  }

  public int GetSize(ref PeerId peerId)
  {
    return sizeof(long);
  }
}
}
