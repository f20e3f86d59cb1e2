/*
 * Writes and reads an InstantEffectRequest as fixed-width fields in one order: id, effect id,
 * offset as three floats, scale and server time.
 */
using Copper;
using Lidgren.Network;
using UnityEngine;

public class InstantEffectRequestSerializer : ICopperSerializer<InstantEffectRequest>
{
    public void Write(NetBuffer buf, ref InstantEffectRequest req)
    {
        buf.Write(req.shortID);
        buf.Write(req.fxID);
        buf.Write(req.offset.x);
        buf.Write(req.offset.y);
        buf.Write(req.offset.z);
        buf.Write(req.scale);
        buf.Write(req.serverTime);
    }

    public void Read(NetBuffer buf, out InstantEffectRequest req)
    {
        req = new InstantEffectRequest();
        req.shortID = buf.ReadInt32();
        // fxID is read as a 16-bit value, which matches its 2 bytes in GetSize.
        req.fxID = buf.ReadInt16();
        float x = buf.ReadFloat();
        float y = buf.ReadFloat();
        float z = buf.ReadFloat();
        req.offset = new Vector3(x, y, z);
        req.scale = buf.ReadFloat();
        req.serverTime = buf.ReadFloat();
    }

    public int GetSize(ref InstantEffectRequest req)
    {
        // 26 bytes in all, 12 of them for the three offset floats.
        return 4 + 2 + 12 + 4 + 4;
    }
}
