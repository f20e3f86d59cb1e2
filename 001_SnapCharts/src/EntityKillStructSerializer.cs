/*
 * Encodes an EntityKillStruct as a float time, a 32-bit shortId and then the kill info through one
 * shared KillInfoSerializer. Read takes them back in the same order. GetSize adds the 8 fixed
 * bytes to the size the kill info reports.
 */
using Copper;
using Lidgren.Network;

public class EntityKillStructSerializer : ICopperSerializer<EntityKillStruct>
{
    static readonly KillInfoSerializer s_killInfoSerializer = new KillInfoSerializer();

    public void Write(NetBuffer buf, ref EntityKillStruct kill)
    {
        buf.Write(kill.time);
        buf.Write(kill.shortId);
        s_killInfoSerializer.Write(buf, ref kill.killInfo);
    }

    public void Read(NetBuffer buf, out EntityKillStruct kill)
    {
        kill = new EntityKillStruct();
        kill.time = buf.ReadFloat();
        kill.shortId = buf.ReadInt32();
        s_killInfoSerializer.Read(buf, out kill.killInfo);
    }

    public int GetSize(ref EntityKillStruct kill)
    {
        return 4 + 4 + s_killInfoSerializer.GetSize(ref kill.killInfo);
    }
}
