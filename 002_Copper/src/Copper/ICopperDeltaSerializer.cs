using Lidgren.Network;

namespace Copper
{
/// <summary>
/// A serializer that can also write a value as its difference from an earlier one; ReadDelta
/// needs that same earlier value.
/// </summary>
public interface ICopperDeltaSerializer<T> : ICopperSerializer<T>
{
  void WriteDelta(NetBuffer buf, ref T old, ref T cur);
  void ReadDelta(NetBuffer buf, ref T old, out T cur);
}
}
