/*
 * Encodes an EntityUpdateStruct as a variable-length shortId, a float time override and the field
 * update, and reads them back in that order. GetSize charges 5 bytes for the shortId, the most a
 * 32-bit variable-length number can take, so the result is an upper bound.
 */
using Copper;
using Lidgren.Network;

public class EntityUpdateStructSerializer : ICopperSerializer<EntityUpdateStruct>
{
    static readonly FieldUpdateSerializer s_fieldsSerializer = new FieldUpdateSerializer();

    public void Write(NetBuffer buf, ref EntityUpdateStruct update)
    {
        buf.WriteVariableUInt32(update.shortId);
        buf.Write(update.timeOverride);
        s_fieldsSerializer.Write(buf, ref update.fields);
    }

    public void Read(NetBuffer buf, out EntityUpdateStruct update)
    {
        update = new EntityUpdateStruct();
        update.shortId = buf.ReadVariableUInt32();
        update.timeOverride = buf.ReadFloat();
        s_fieldsSerializer.Read(buf, out update.fields);
    }

    public int GetSize(ref EntityUpdateStruct update)
    {
        return 5 + 4 + s_fieldsSerializer.GetSize(ref update.fields);
    }
}
