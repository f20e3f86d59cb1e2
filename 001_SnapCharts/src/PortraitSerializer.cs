/*
 * Writes a portrait as a one-byte part count followed by, for each entry, a slot byte and a part
 * value that is read back as 16 bits.
 */
using Copper;
using Lidgren.Network;

public class PortraitSerializer : ICopperSerializer<Portrait> {

	#region ICopperSerializer<Portrait> Members

	public void Write(NetBuffer buf, ref Portrait p) {
        // The count is cast to a byte, so only up to 255 parts round-trip.
        buf.Write((byte)p.parts.Count);
        foreach (var item in p.parts) {
            buf.Write((byte)item.Key);
            buf.Write(item.Value);
        }
	}

	public void Read(NetBuffer buf, out Portrait p) {
        p = new Portrait();
        var cnt = buf.ReadByte();
        for (int i = 0; i < cnt; ++i) {
            var slot = (PortraitSlotEnum) buf.ReadByte();
            var part = buf.ReadUInt16();
            p.parts.Add(slot, part);
        }
	}

	public int GetSize(ref Portrait p) {
        // For example, 4 parts take 1 + 3*4 = 13 bytes.
        return 1 + 3 * p.parts.Count;
	}

	#endregion
}
