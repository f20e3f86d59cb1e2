/*
 * Writes a GeneralID as its high and then its low 64-bit half and reads them back in that order
 * into a new GeneralID, always 16 bytes.
 */
using Copper;
using Lidgren.Network;

public class GeneralIDSerializer : ICopperSerializer<GeneralID>
{
    public void Write(NetBuffer buf, ref GeneralID id)
    {
        buf.Write(id.high);
        buf.Write(id.low);
    }

    public void Read(NetBuffer buf, out GeneralID id)
    {
        ulong high = buf.ReadUInt64();
        ulong low = buf.ReadUInt64();
        id = new GeneralID(high, low);
    }

    public int GetSize(ref GeneralID id)
    {
        return 16;
    }
}
