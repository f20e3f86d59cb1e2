/*
 * Writes a FriendData to a network buffer and reads it back. The buffer holds a count, which is 0
 * for null and otherwise one more than the number of entries, then each account id with its
 * relation as a variable-length integer. Mutes go out as entries typed Muted, and Read rebuilds
 * both relations and mutes through FriendData.Set.
 */
using System.Collections.Generic;
using Copper;
using Lidgren.Network;

/// <summary>
/// The number of relations and mutes plus one (0 for null), then each account id and its
/// FriendType, a muted account with Muted.
/// </summary>
public class FriendDataSerializer : ICopperSerializer<FriendData>
{
    static readonly GeneralIDSerializer s_idSerializer = new GeneralIDSerializer();

    public void Write(NetBuffer buf, ref FriendData data)
    {
        if (data == null)
        {
            buf.WriteVariableUInt32(0);
            return;
        }
        // The +1 keeps 0 free to mean null, so an empty FriendData writes 1.
        buf.WriteVariableUInt32((uint)(data.relations.Count + data.muted.Count + 1));
        foreach (var relation in data.relations)
        {
            var id = relation.Key;
            s_idSerializer.Write(buf, ref id);
            buf.WriteVariableInt32((int)relation.Value);
        }
        foreach (var muted in data.muted)
        {
            var id = muted;
            s_idSerializer.Write(buf, ref id);
            buf.WriteVariableInt32((int)FriendType.Muted);
        }
    }

    public void Read(NetBuffer buf, out FriendData data)
    {
        uint count = buf.ReadVariableUInt32();
        if (count == 0)
        {
            data = null;
            return;
        }
        count--;
        // Each entry's relation takes at least one byte, so a count larger than the bytes left
        // cannot be genuine and is refused before anything is allocated.
        if (count > (buf.LengthBits - buf.Position) / 8)
        {
            throw new NetException("Relation count " + count + " exceeds remaining message size");
        }
        data = new FriendData();
        for (uint i = 0; i < count; i++)
        {
            GeneralID id;
            s_idSerializer.Read(buf, out id);
            data.Set(id, (FriendType)buf.ReadVariableInt32());
        }
    }

    public int GetSize(ref FriendData data)
    {
        if (data == null) return 1;
        // 16 bytes of id and up to 5 of type per relation
        return 4 + (data.relations.Count + data.muted.Count) * (16 + 5);
    }
}
