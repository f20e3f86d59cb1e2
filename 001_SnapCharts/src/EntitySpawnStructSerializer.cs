/*
 * Encodes an EntitySpawnStruct field by field in a fixed order: seven plain values, then the
 * player authority, the art replacement, the options buffer and the field update. The stream
 * carries no tags, so Read must visit the same fields in the same order and at the same widths.
 * templateHash, familyRootTemplateHash and artReplacement are read back as 16-bit values, so Write
 * only matches Read while those fields are shorts.
 */
using Copper;
using Lidgren.Network;

public class EntitySpawnStructSerializer : ICopperSerializer<EntitySpawnStruct>
{
    static readonly PeerIdCopperSerializer s_peerIdSerializer = new PeerIdCopperSerializer();
    static readonly NetBufferCopperSerializer s_optionsSerializer = new NetBufferCopperSerializer();
    static readonly FieldUpdateSerializer s_fieldsSerializer = new FieldUpdateSerializer();

    public void Write(NetBuffer buf, ref EntitySpawnStruct spawn)
    {
        buf.Write(spawn.spawnTime);
        buf.Write(spawn.prefabId);
        buf.Write(spawn.shortId);
        buf.Write(spawn.templateHash);
        buf.Write(spawn.familyRootTemplateHash);
        buf.Write(spawn.parentShortId);
        buf.Write(spawn.teamIndex);
        s_peerIdSerializer.Write(buf, ref spawn.playerAuthority);
        buf.Write(spawn.artReplacement);
        s_optionsSerializer.Write(buf, ref spawn.entOptions);
        s_fieldsSerializer.Write(buf, ref spawn.fields);
    }

    public void Read(NetBuffer buf, out EntitySpawnStruct spawn)
    {
        spawn = new EntitySpawnStruct();
        spawn.spawnTime = buf.ReadFloat();
        spawn.prefabId = buf.ReadInt32();
        spawn.shortId = buf.ReadInt32();
        spawn.templateHash = buf.ReadInt16();
        spawn.familyRootTemplateHash = buf.ReadInt16();
        spawn.parentShortId = buf.ReadInt32();
        spawn.teamIndex = buf.ReadInt32();
        s_peerIdSerializer.Read(buf, out spawn.playerAuthority);
        spawn.artReplacement = buf.ReadInt16();
        s_optionsSerializer.Read(buf, out spawn.entOptions);
        s_fieldsSerializer.Read(buf, out spawn.fields);
    }

    public int GetSize(ref EntitySpawnStruct spawn)
    {
        // The fixed part sums the plain fields: 4 + 4 + 4 for the float and two ints, 2 + 2 for
        // the hashes, 4 + 4 for parent and team, 8 for the player authority (counted without
        // asking its serializer) and 2 for the art replacement. That gives 34 bytes before the two
        // variable parts.
        return 4 + 4 + 4 + 2 + 2 + 4 + 4 + 8 + 2
            + s_optionsSerializer.GetSize(ref spawn.entOptions)
            + s_fieldsSerializer.GetSize(ref spawn.fields);
    }
}
