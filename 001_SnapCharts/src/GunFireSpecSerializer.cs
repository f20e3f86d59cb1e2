/*
 * Writes and reads a GunFireSpec field by field and hands the player authority to the peer id
 * serializer. Read rebuilds ownerPos from the two floats written for it, and it must follow
 * Write's order exactly.
 */
using Copper;
using Lidgren.Network;
using UnityEngine;

public class GunFireSpecSerializer : ICopperSerializer<GunFireSpec>
{
    static readonly PeerIdCopperSerializer s_peerIdSerializer = new PeerIdCopperSerializer();

    public void Write(NetBuffer buf, ref GunFireSpec spec)
    {
        buf.Write(spec.ownerId);
        buf.Write(spec.time);
        buf.Write(spec.isPlayer);
        // The peer id sits between isPlayer and ownerPos, so both sides must call its serializer
        // at the same point.
        s_peerIdSerializer.Write(buf, ref spec.playerAuthority);
        buf.Write(spec.ownerPos.x);
        buf.Write(spec.ownerPos.y);
        buf.Write(spec.ownerRotation);
        buf.Write(spec.mountIndex);
        buf.Write(spec.mountId);
        buf.Write(spec.mountRotation);
        buf.Write(spec.jitterSeed);
        buf.Write(spec.targetShortId);
        buf.Write(spec.multiple);
        buf.Write(spec.idCounter);
    }

    public void Read(NetBuffer buf, out GunFireSpec spec)
    {
        // A fresh spec is built and every field is then overwritten from the buffer.
        spec = new GunFireSpec();
        spec.ownerId = buf.ReadInt32();
        spec.time = buf.ReadFloat();
        spec.isPlayer = buf.ReadBoolean();
        s_peerIdSerializer.Read(buf, out spec.playerAuthority);
        float x = buf.ReadFloat();
        float y = buf.ReadFloat();
        spec.ownerPos = new Vector2(x, y);
        spec.ownerRotation = buf.ReadFloat();
        spec.mountIndex = buf.ReadByte();
        spec.mountId = buf.ReadUInt32();
        spec.mountRotation = buf.ReadFloat();
        spec.jitterSeed = buf.ReadByte();
        spec.targetShortId = buf.ReadInt32();
        spec.multiple = buf.ReadByte();
        spec.idCounter = buf.ReadInt32();
    }

    /// <summary>
    /// The sum is 48: the peer id counts as 8, mountIndex, jitterSeed and multiple count as 1 each,
    /// and the remaining fields count as 4.
    /// </summary>
    public int GetSize(ref GunFireSpec spec)
    {
        // ints and floats, the bool, the peer id and three bytes
        return 4 + 4 + 1 + 8 + 4 + 4 + 4 + 1 + 4 + 4 + 1 + 4 + 1 + 4;
    }
}
