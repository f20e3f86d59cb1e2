/*
 * Adapts a typed copper serializer to the untyped INetSerializer that GenericDispatcher keeps per
 * type; Write casts the object to T and throws if it is not one.
 */
using Lidgren.Network;

namespace Copper
{
// Wraps a ICopperSerializer<T> in an INetSerializer
public class ObjectSerializer<T> : INetSerializer
{

  private ICopperSerializer<T> m_serializer;

  public ObjectSerializer(ICopperSerializer<T> innerSerializer)
  {
    this.m_serializer = innerSerializer;
  }

  public void Write(NetBuffer buf, object obj)
  {
    var val = (T)obj;
    this.m_serializer.Write(buf, ref val);
  }

  public object Read(NetBuffer buf)
  {
    T val;
    this.m_serializer.Read(buf, out val);
    return val;
  }
}
}
