using Lidgren.Network;

namespace Copper
{
/// <summary>
/// A message ready to send: its id, its name (for logs and stats) and the pooled buffer that
/// holds the id and the fields. Sending gives the buffer back to the pool.
/// </summary>
public class PackedMessage
{
  public ushort MsgId;
  public string Name;
  public NetBuffer Buffer;

  public override string ToString()
  {
    return Name + "(" + MsgId + ")";
  }
}
}
