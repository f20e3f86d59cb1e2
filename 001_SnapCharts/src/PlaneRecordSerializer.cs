/*
 * Writes a plane record as account id, character id, plane class and variant, level, XP,
 * decoration and standard inventory. Reads them back in the same order into a PlaneRecord built
 * from the account id.
 */
using Copper;
using Lidgren.Network;
using Inventory;

public class PlaneRecordSerializer : ICopperSerializer<PlaneRecord> {
    StandardInventorySerializer stdInvSerializer = new StandardInventorySerializer();
    DecorationSerializer decoSerializer = new DecorationSerializer();
    GeneralIDSerializer genIdSerializer = new GeneralIDSerializer();
    #region ICopperSerializer<PlaneRecord> Members
    public void Write(NetBuffer buf, ref PlaneRecord pr) {
        GeneralID tmpId = pr.AccountId;
        genIdSerializer.Write(buf, ref tmpId);

        buf.Write(pr.characterId);
        buf.Write(pr.planeClass);
        buf.Write(pr.planeVariant);
        // The level is sent as one byte, so only values from 0 to 255 round-trip; e.g. 300 is cut
        // to 44.
        buf.Write((byte)pr.level);
        // XP uses a variable-length int of 1 to 5 bytes, while GetSize budgets 4 for it.
        buf.WriteVariableInt32(pr.XP);
        decoSerializer.Write(buf, ref pr.decoration);
        stdInvSerializer.Write(buf, ref pr.stdInv);
    }
    public void Read(NetBuffer buf, out PlaneRecord pd) {

        GeneralID aid;
        genIdSerializer.Read(buf, out aid);
        pd = new PlaneRecord(aid);
        pd.characterId = buf.ReadString();
        pd.planeClass = buf.ReadString();
        pd.planeVariant = buf.ReadString();
        pd.level = buf.ReadByte();
        pd.XP = buf.ReadVariableInt32();
        decoSerializer.Read(buf, out pd.decoration);
        stdInvSerializer.Read(buf, out pd.stdInv);
    }

    public int GetSize(ref PlaneRecord pr) {
        // The three strings are sized exactly, and the other fields use fixed byte counts.
        return 16 + // account
            pr.characterId.GetCopperSerializedSize() + pr.planeClass.GetCopperSerializedSize() + pr.planeVariant.GetCopperSerializedSize()
            + 1 // level
            + decoSerializer.GetSize(ref pr.decoration)
            + 4 // xp
            + stdInvSerializer.GetSize(ref pr.stdInv);
    }
    #endregion
}
