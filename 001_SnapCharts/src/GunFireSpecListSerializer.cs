/*
 * Serializes GunFireSpec lists with the generated list encoding, hands each spec to one shared
 * GunFireSpecSerializer, and checks counts on read against the bytes left in the message.
 */
using System;
using System.Collections.Generic;
using Copper;
using Lidgren.Network;

/// <summary>
/// Lists of GunFireSpecs, in the generated list serializers' format: the count plus one (0 for
/// null), then the specs.
/// </summary>
public class GunFireSpecListSerializer : ICopperSerializer<List<GunFireSpec>>
{
    static readonly GunFireSpecSerializer s_specSerializer = new GunFireSpecSerializer();

    public void Write(NetBuffer buf, ref List<GunFireSpec> lst)
    {
        if (lst == null)
        {
            buf.WriteVariableUInt32(0);
            return;
        }
        buf.WriteVariableUInt32((uint)(lst.Count + 1));
        for (int i = 0; i < lst.Count; i++)
        {
            var spec = lst[i];
            s_specSerializer.Write(buf, ref spec);
        }
    }

    public void Read(NetBuffer buf, out List<GunFireSpec> lst)
    {
        uint count = buf.ReadVariableUInt32();
        if (count == 0)
        {
            lst = null;
            return;
        }
        // Undoes the plus-one encoding, so a wire value of 1 gives an empty list.
        count--;
        // Position and LengthBits are in bits, so the right side is the whole bytes left; with 10
        // bytes left a count of 50 throws before any list is allocated.
        if (count > (buf.LengthBits - buf.Position) / 8)
        {
            throw new NetException("List count " + count + " exceeds remaining message size");
        }
        lst = new List<GunFireSpec>((int)count);
        for (uint i = 0; i < count; i++)
        {
            GunFireSpec spec;
            s_specSerializer.Read(buf, out spec);
            lst.Add(spec);
        }
    }

    public int GetSize(ref List<GunFireSpec> lst)
    {
        if (lst == null) return 1;
        // The count prefix is budgeted as 4 bytes.
        int size = sizeof(UInt32);
        for (int i = 0; i < lst.Count; i++)
        {
            var spec = lst[i];
            size += s_specSerializer.GetSize(ref spec);
        }
        return size;
    }
}
