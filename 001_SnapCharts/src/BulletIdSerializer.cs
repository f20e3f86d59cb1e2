/*
 * Writes and reads a BulletId as its raw 64-bit id, so its size is always 8 bytes.
 */
using Copper;
using Lidgren.Network;

public class BulletIdSerializer : ICopperSerializer<BulletId> {
    #region ICopperSerializer<BulletId> Members

    public void Write(NetBuffer buf, ref BulletId b) {
        buf.Write(b.id);
    }

    public void Read(NetBuffer buf, out BulletId b) {
        ulong id = buf.ReadUInt64();
        b = new BulletId(id);
    }

    public int GetSize(ref BulletId b) {
        return 8;
    }

    #endregion
}
