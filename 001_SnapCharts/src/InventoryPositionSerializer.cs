using Copper;
using Lidgren.Network;

public class InventoryPositionSerializer : ICopperSerializer<Inventory.InventoryPosition> {

    static bool HasIndex(Inventory.InventoryLocation location) {
        if (location == Inventory.InventoryLocation.Equipped
                    || location == Inventory.InventoryLocation.Equipped_Alternative) {
            return false;
        }
        return true;
    }

	#region ICopperSerializer<Inventory.InventoryPosition> Members

	public void Write(NetBuffer buf, ref Inventory.InventoryPosition p) {
        var mask = (byte)((p.IsValid ? 0x80 : 0x00) | ((int)p.location & 0x03) << 5 | (int)p.slot & 0x1f);
        buf.Write(mask);
        if (p.IsValid && HasIndex(p.location)) {
            buf.WriteVariableInt32(p.index);
        }
	}


	public int GetSize(ref Inventory.InventoryPosition ip) {
		return sizeof(byte) + 2;
	}

	#endregion
}
