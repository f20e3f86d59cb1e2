using Lidgren.Network;

namespace Copper
{
/// <summary>
/// A serializer for values held as object, as the reflection dispatcher passes arguments.
/// </summary>
public interface INetSerializer
{
  void Write(NetBuffer buf, object obj);
  object Read(NetBuffer buf);
}
}
