/*
 * Serializes a List<T> as a variable-length count followed by each item through the item
 * serializer. Reading rebuilds it into a list pre-sized to that count.
 */
using System;
using Lidgren.Network;
using System.Collections.Generic;

namespace Copper
{
  public class ListCopperSerializer<T> : ICopperSerializer<List<T>>
  {
    private ICopperSerializer<T> m_itemSerializer;

    public ListCopperSerializer(ICopperSerializer<T> serializer)
    {
      m_itemSerializer = serializer;
    }

    public void Write(NetBuffer buf, ref List<T> lst)
    {
      uint count = (uint)lst.Count;
      buf.WriteVariableUInt32(count);
      for(int i = 0; i < count; i++)
      {
        T thisItem = lst[i];
        m_itemSerializer.Write(buf, ref thisItem);
      }
    }

    public void Read(NetBuffer buf, out List<T> lst)
    {
      uint count = buf.ReadVariableUInt32();
      // A count above the remaining unread bits is rejected before the list is sized, so a bad
      // count cannot trigger a huge allocation.
      if (count > buf.LengthBits - buf.Position)
      {
        throw new NetException("List count " + count + " exceeds remaining message size");
      }
      lst = new List<T>((int)count);
      for (int i = 0; i < count; i++)
      {
        T item;
        m_itemSerializer.Read(buf, out item);
        lst.Add(item);
      }
    }

    public int GetSize(ref List<T> lst)
    {
      // Adds each item's own size to a fixed four bytes for the count.
      int size = sizeof(UInt32);
      for (int i = 0, iEnd = lst.Count; i < iEnd; ++i)
      {
        T item = lst[i];
        size += m_itemSerializer.GetSize(ref item);
      }
      return size;
    }
  }
}
