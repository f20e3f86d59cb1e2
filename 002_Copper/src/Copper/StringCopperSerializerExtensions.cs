using System.Text;

namespace Copper
{
public static class StringCopperSerializerExtensions
{
  /// <summary>
  /// The bytes NetBuffer.Write(string) takes for s: the variable-length byte count, then the UTF-8
  /// bytes. Null is written as the empty string, one byte.
  /// </summary>
  public static int GetCopperSerializedSize(this string s)
  {
    if (string.IsNullOrEmpty(s)) return 1;
    int bytes = Encoding.UTF8.GetByteCount(s);
    int countBytes = 1;
    for (uint rest = (uint)bytes >> 7; rest != 0; rest >>= 7)
    {
      countBytes++;
    }
    return countBytes + bytes;
  }
}
}
