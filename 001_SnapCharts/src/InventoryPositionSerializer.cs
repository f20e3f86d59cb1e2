/*
 * Packs an inventory position into one flag byte, plus a variable-length index for locations that
 * have one.
 */
using Copper;
using Lidgren.Network;

public class InventoryPositionSerializer : ICopperSerializer<Inventory.InventoryPosition> {

    /// <summary>
    /// Equipped locations carry no index, and Read gives them -1.
    /// </summary>
    static bool HasIndex(Inventory.InventoryLocation location) {
        if (location == Inventory.InventoryLocation.Equipped
                    || location == Inventory.InventoryLocation.Equipped_Alternative) {
            return false;
        }
        return true;
    }

	#region ICopperSerializer<Inventory.InventoryPosition> Members

	public void Write(NetBuffer buf, ref Inventory.InventoryPosition p) {
        // Bit 7 is validity, bits 5-6 the location and bits 0-4 the slot, so the location must be
        // 0-3 and the slot 0-31; e.g. valid, location 1, slot 3 gives 0x80|0x20|0x03 = 0xA3.
        var mask = (byte)((p.IsValid ? 0x80 : 0x00) | ((int)p.location & 0x03) << 5 | (int)p.slot & 0x1f);
        buf.Write(mask);
        if (p.IsValid && HasIndex(p.location)) {
            buf.WriteVariableInt32(p.index);
        }
	}


	public void Read(NetBuffer buf, out Inventory.InventoryPosition p) {
        var mask = buf.ReadByte();
        // An invalid position is only the flag byte, with no index after it.
        if ((mask & 0x80) == 0) {
            p = Inventory.InventoryPosition.Invalid;
            return;
        }
        var location = (Inventory.InventoryLocation)((mask >> 5) & 0x03);
        var slot = (EquipmentSlot)(mask & 0x1f);
        var index = HasIndex(location) ? buf.ReadVariableInt32() : -1;
        p = new Inventory.InventoryPosition(location, slot, index);
	}

	public int GetSize(ref Inventory.InventoryPosition ip) {
		// Returns a fixed 3 bytes whatever the location or index.
		return sizeof(byte) + 2;
	}

	#endregion
}
