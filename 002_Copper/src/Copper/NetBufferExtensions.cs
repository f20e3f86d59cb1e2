using System.Collections.Generic;
using Lidgren.Network;

namespace Copper
{
/// <summary>
/// Reads and writes that the serializers call on NetBuffer.
/// </summary>
public static class NetBufferExtensions
{
  /// <summary>
  /// Write(string) sends null as the empty string; this reads the empty string back as null.
  /// </summary>
  public static string ReadStringWithNullEmpty(this NetBuffer buf)
  {
    string s = buf.ReadString();
    return s.Length == 0 ? null : s;
  }

  /// <summary>
  /// Eight flags in one byte, the first in the lowest bit.
  /// </summary>
  public static void WriteBoolBits(this NetBuffer buf, bool b0, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, bool b7)
  {
    int bits = (b0 ? 1 : 0) | (b1 ? 2 : 0) | (b2 ? 4 : 0) | (b3 ? 8 : 0)
      | (b4 ? 16 : 0) | (b5 ? 32 : 0) | (b6 ? 64 : 0) | (b7 ? 128 : 0);
    buf.Write((byte)bits);
  }

  /// <summary>
  /// Reads the byte WriteBoolBits wrote and gives its first three flags.
  /// </summary>
  public static void ReadBoolBits(this NetBuffer buf, out bool b0, out bool b1, out bool b2)
  {
    byte bits = buf.ReadByte();
    b0 = (bits & 1) != 0;
    b1 = (bits & 2) != 0;
    b2 = (bits & 4) != 0;
  }

  /// <summary>
  /// A flag for null, then the host's fields, its tags and its endpoints.
  /// </summary>
  public static void Write(this NetBuffer buf, RegisteredHost rh)
  {
    buf.Write(rh != null);
    if (rh == null) return;
    buf.Write(rh.hostName);
    buf.Write(rh.version);
    buf.Write(rh.numPlayers);
    buf.Write(rh.maxPlayers);
    buf.Write(rh.Id.Value);
    WriteStrings(buf, rh.tags);
    WriteStrings(buf, rh.endpoints);
  }

  public static RegisteredHost ReadRegisteredHost(this NetBuffer buf)
  {
    if (!buf.ReadBoolean()) return null;
    var rh = new RegisteredHost();
    rh.hostName = buf.ReadString();
    rh.version = buf.ReadString();
    rh.numPlayers = buf.ReadInt32();
    rh.maxPlayers = buf.ReadInt32();
    rh.Id = new PeerId(buf.ReadInt64());
    ReadStrings(buf, rh.tags);
    ReadStrings(buf, rh.endpoints);
    return rh;
  }

  private static void WriteStrings(NetBuffer buf, List<string> strings)
  {
    int count = strings == null ? 0 : strings.Count;
    buf.WriteVariableUInt32((uint)count);
    for (int i = 0; i < count; i++)
    {
      buf.Write(strings[i]);
    }
  }

  private static void ReadStrings(NetBuffer buf, List<string> strings)
  {
    uint count = buf.ReadVariableUInt32();
    if (count > (buf.LengthBits - buf.Position) / 8)
    {
      throw new NetException("String count " + count + " exceeds remaining message size");
    }
    for (uint i = 0; i < count; i++)
    {
      strings.Add(buf.ReadString());
    }
  }
}
}
