/*
 * Writes an array as a variable-length count followed by each element through the item serializer.
 * Reading takes the same order, so the item serializer alone decides how each element is encoded.
 */
using System;
using Lidgren.Network;

namespace Copper
{
  // reads/writes arrays of copper-serialized items
  public class ArrayCopperSerializer<T> : ICopperSerializer<T[]>
  {
    private readonly ICopperSerializer<T> m_itemSerializer;

    public ArrayCopperSerializer(ICopperSerializer<T> serializer)
    {
      m_itemSerializer = serializer;
    }

    public void Write(NetBuffer buf, ref T[] lst)
    {
      uint count = (uint)lst.Length;
      buf.WriteVariableUInt32(count);
      for(int i = 0; i < count; i++)
      {
        T thisItem = lst[i];
        m_itemSerializer.Write(buf, ref thisItem);
      }
    }

    public void Read(NetBuffer buf, out T[] lst)
    {
      uint count = buf.ReadVariableUInt32();
      // A count larger than the number of unread bits is rejected before the array is allocated,
      // so a bad count cannot force a huge allocation.
      if (count > buf.LengthBits - buf.Position)
      {
        throw new NetException("Array length " + count + " exceeds remaining message size");
      }
      lst = new T[count];
      for (int i = 0; i < count; i++)
      {
        m_itemSerializer.Read(buf, out lst[i]);
      }
    }

    public int GetSize(ref T[] lst)
    {
      // Counts a fixed four bytes for the length, then adds each element's own size.
      int size = sizeof(UInt32);
      for (int i = 0, iEnd = lst.Length; i < iEnd; ++i)
      {
        T item = lst[i];
        size += m_itemSerializer.GetSize(ref item);
      }
      return size;
    }
  }
}
