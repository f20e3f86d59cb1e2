/*
 * Serializes a buff list as a 32-bit count followed by each BuffInstance written through one
 * shared BuffSerializer, and reads it back into a new BuffList. GetSize adds the 4-byte count to
 * each element's own size.
 */
using System;
using System.Collections.Generic;
using Allera;
using Copper;
using Lidgren.Network;

public class BuffListSerializer : ICopperSerializer<BuffList> {

    BuffSerializer buffSerializer = new BuffSerializer();

    /// <summary>
    /// A count passes only if it is non-negative and no larger than the whole bytes left, since
    /// each element takes at least one byte; e.g. with 80 bits left, a count of 11 throws.
    /// </summary>
    private static int CheckCount(NetBuffer buf, int count) {
        if (count < 0 || count > (buf.LengthBits - buf.Position) / 8) {
            throw new NetException("Element count exceeds remaining message data");
        }
        return count;
    }

    #region ICopperSerializer<BuffList> Members

    public void Write(NetBuffer buf, ref BuffList bl) {
        buf.Write(bl.Count);
        for (int i = 0; i < bl.Count; ++i) {
            BuffInstance bi = bl[i];
            buffSerializer.Write(buf, ref bi);
        }
    }

    public void Read(NetBuffer buf, out BuffList bl) {
        int n = CheckCount(buf, buf.ReadInt32());
        List<BuffInstance> bis = new List<BuffInstance>(n);
        for (int i = 0; i < n; ++i) {
            BuffInstance bi;
            buffSerializer.Read(buf, out bi);
            // Entries whose buff id has no config come back null and are dropped, so the list can
            // be shorter than the count read.
            if (bi != null) {
                bis.Add(bi);
            }
        }
        bl = new BuffList(bis);
    }

    public int GetSize(ref BuffList bl) {
        int value = 4; //count
        for (int i = 0; i < bl.Count; ++i) {
            BuffInstance bi = bl[i];
            value += buffSerializer.GetSize(ref bi);
        }
        return value;
    }

    #endregion
}
