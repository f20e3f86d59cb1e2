/*
 * Encodes nullable int lists for Copper's serializer interface. Write puts the length header and
 * then each int as 32 bits. Read undoes it and rejects a count the unread bits can't hold. GetSize
 * estimates the encoded bytes.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;

namespace Copper
{
/// <summary>
/// Lists of ints, in the generated list serializers' format: the count plus one (0 for null),
/// then the elements.
/// </summary>
public class IntListCopperSerializer : ICopperSerializer<List<int>>
{
  public void Write(NetBuffer buf, ref List<int> lst)
  {
    if (lst == null)
    {
      buf.WriteVariableUInt32(0);
      return;
    }
    buf.WriteVariableUInt32((uint)(lst.Count + 1));
    for (int i = 0; i < lst.Count; i++)
    {
      buf.Write(lst[i]);
    }
  }

  public void Read(NetBuffer buf, out List<int> lst)
  {
    uint count = buf.ReadVariableUInt32();
    if (count == 0)
    {
      lst = null;
      return;
    }
    count--;
    // Each element needs 32 bits, so a count above the unread bits divided by 32 can't be genuine;
    // for example, 100 unread bits allow at most 3 elements. Checking before the list is sized
    // stops a bad header from asking for a huge allocation.
    if (count > (buf.LengthBits - buf.Position) / 32)
    {
      throw new NetException("List count " + count + " exceeds remaining message size");
    }
    lst = new List<int>((int)count);
    for (uint i = 0; i < count; i++)
    {
      lst.Add(buf.ReadInt32());
    }
  }

  public int GetSize(ref List<int> lst)
  {
    if (lst == null) return 1;
    return sizeof(UInt32) + lst.Count * sizeof(int);
  }
}
}
