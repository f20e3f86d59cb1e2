/*
 * Converts buff instances to and from a network buffer as id, start ticks, start proc id and start
 * character id, and Read must consume the fields in the same order Write emits them.
 */
using System;
using VeldeNia.Common;
using Copper;
using Lidgren.Network;

public class BuffSerializer : ICopperSerializer<BuffInstance> {
    #region ICopperSerializer<BuffInstance> Members

    public void Write(NetBuffer buf, ref BuffInstance b) {
        buf.Write(b.id);
        buf.Write(b.startTime.Ticks);
        buf.Write(b.startProcId);
        buf.Write(b.startCharacterId);
    }

    public void Read(NetBuffer buf, out BuffInstance b) {
        // We don't use the ReadStringInterned here because buff id strings may include quest ids, which aren't static items.
        string id = buf.ReadString();
        // The start time is rebuilt from raw ticks, so its DateTimeKind is not carried over.
        DateTime startTime = new DateTime(buf.ReadInt64());
        string startProcId = buf.ReadString();
        string startCharacterId = buf.ReadStringWithNullEmpty();
        BuffConfig bc = SBConfig.Instance.GetBuffConfig(id);
        // An unknown id yields null only after every field has been read, which keeps the buffer
        // aligned.
        if (bc == null) {
            Jot.Warn("Cannot find buff", id);
            b = null;
            return;
        }
        b = new BuffInstance(bc, startTime, startProcId, startCharacterId);
    }

    public int GetSize(ref BuffInstance b) {
        // The 8 is the Int64 ticks, and a null character id counts as 4 bytes.
        return b.id.GetCopperSerializedSize() + 8 + b.startProcId.GetCopperSerializedSize() + (b.startCharacterId == null ? 4 : b.startCharacterId.GetCopperSerializedSize());
    }

    #endregion
}
