/*
 * Serializes a possibly null List<T> compactly through the item delta serializer. The first item
 * is written in full and every later item as a delta against the one before it. Read decodes in
 * the same order, so each delta is applied to the item just decoded.
 */
using System;
using Lidgren.Network;
using System.Collections.Generic;

namespace Copper
{
public class ListDeltaCopperSerializer<T> : ICopperSerializer<List<T>>
{
  private ICopperDeltaSerializer<T> m_deltaItemSerializer;

  public ListDeltaCopperSerializer(ICopperDeltaSerializer<T> deltaSerializer)
  {
    m_deltaItemSerializer = deltaSerializer;
  }

  public void Write(NetBuffer buf, ref List<T> list)
  {
    if (list == null)
    {
      // special case for null lists
      buf.WriteVariableInt32(0);
      return;
    }
    int count = list.Count;
    // The count is stored plus one so that 0 can mean null; e.g. an empty list writes 1 and three
    // items write 4.
    buf.WriteVariableInt32(count+1);

    T old = default(T);
    for (int i = 0; i < count; i++)
    {
      T cur = list[i];
      if (i == 0)
      {
        this.m_deltaItemSerializer.Write(buf, ref cur);
      }
      else
      {
        this.m_deltaItemSerializer.WriteDelta(buf, ref old, ref cur);
      }
      old = cur;
    }
  }

  public void Read(NetBuffer buf, out List<T> list)
  {
    int count = buf.ReadVariableInt32();
    if (count == 0)
    {
      // special case for null lists
      list = null;
      return;
    }
    count--; // 0 reserved for null; see Write()
    // A count that is negative after the decrement, or larger than the remaining unread bits, is
    // rejected before allocation.
    if (count < 0 || count > buf.LengthBits - buf.Position)
    {
      throw new NetException("List count " + count + " exceeds remaining message size");
    }

    list = new List<T>(count);

    T old = default(T);
    for (int i = 0; i < count; i++)
    {
      T cur;
      if(i == 0)
      {
        this.m_deltaItemSerializer.Read(buf, out cur);
      }
      else
      {
        this.m_deltaItemSerializer.ReadDelta(buf, ref old, out cur);
      }
      list.Add(cur);
      old = cur;
    }
  }

  public int GetSize(ref List<T> lst)
  {
    // Null costs one byte; otherwise each item is counted at its full size, not its delta size.
    if (lst == null) return sizeof(byte);
    int size = sizeof(UInt32);
    for (int i = 0, iEnd = lst.Count; i < iEnd; ++i)
    {
      T item = lst[i];
      size += m_deltaItemSerializer.GetSize(ref item);
    }
    return size;
  }
}
}
