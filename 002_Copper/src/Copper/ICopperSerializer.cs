using Lidgren.Network;

namespace Copper
{
/// <summary>
/// Writes and reads one type to and from a NetBuffer. GetSize is the most bytes Write takes, used
/// to size the pooled buffer before writing.
/// </summary>
public interface ICopperSerializer<T>
{
  void Write(NetBuffer buf, ref T value);
  void Read(NetBuffer buf, out T value);
  int GetSize(ref T value);
}
}
