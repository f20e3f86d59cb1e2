/*
 * Serializes a whole StandardInventory through GeneralIDSerializer and InventoryItemSerializer.
 * Read adds each item back through StandardInventory.Add at a position rebuilt from the stream.
 * Only after that does it call RebuildUpgradesFromAccumulatedItems, so upgrades come from the
 * restored counts. Every count it reads is bounded by ReadCount first.
 */
using System.Collections.Generic;
using Copper;
using Lidgren.Network;

namespace Inventory {

	/// <summary>
	/// A flag for null, then the owner's account and character, the owner kind and the cargo
	/// capacity; every cargo slot (empty ones as an empty item); the equipped, alternative and
	/// permanent items, each list with its count; and the accumulated counts. Read rebuilds the
	/// inventory by adding each item at its place.
	/// </summary>
	public class StandardInventorySerializer : ICopperSerializer<StandardInventory> {
		static readonly GeneralIDSerializer s_idSerializer = new GeneralIDSerializer();
		static readonly InventoryItemSerializer s_itemSerializer = new InventoryItemSerializer();

		public void Write(NetBuffer buf, ref StandardInventory inv) {
			buf.Write(inv != null);
			if (inv == null) {
				return;
			}
			var accountId = inv.AccountId;
			s_idSerializer.Write(buf, ref accountId);
			buf.Write(inv.CharacterId);
			buf.Write((byte)inv.Owner);
			buf.WriteVariableUInt32((uint)inv.CargoCapacity);
			// No count precedes the cargo items, because Read takes their number from
			// CargoCapacity; Cargo.Count must equal CargoCapacity or the stream falls out of step.
			for (int i = 0; i < inv.Cargo.Count; i++) {
				var item = inv.Cargo[i];
				s_itemSerializer.Write(buf, ref item);
			}
			// Equipped items are written without positions; Read places each one by its own
			// item.slot.
			WriteItems(buf, inv.Equipped.Values);
			WriteItems(buf, inv.EquippedAlternative.Values);
			WriteItems(buf, inv.Permanents_);
			buf.WriteVariableUInt32((uint)inv._accumulatedItems.Count);
			foreach (var kv in inv._accumulatedItems) {
				buf.Write(kv.Key);
				buf.WriteVariableInt32(kv.Value);
			}
		}

		public void Read(NetBuffer buf, out StandardInventory inv) {
			inv = null;
			if (!buf.ReadBoolean()) {
				return;
			}
			GeneralID accountId;
			s_idSerializer.Read(buf, out accountId);
			string characterId = buf.ReadString();
			var owner = (InventoryOwner)buf.ReadByte();
			// The capacity serves both as the number of cargo items to read and as the new
			// inventory's capacity.
			int capacity = (int)ReadCount(buf);
			inv = new StandardInventory(accountId, characterId, capacity, owner);
			for (int i = 0; i < capacity; i++) {
				InventoryItem item;
				s_itemSerializer.Read(buf, out item);
				// A null item leaves that cargo slot empty; non-null ones go back to their
				// original index i.
				if (item != null) {
					inv.Add(item, new InventoryPosition(InventoryLocation.Cargo, i));
				}
			}
			uint count = ReadCount(buf);
			for (uint i = 0; i < count; i++) {
				InventoryItem item;
				s_itemSerializer.Read(buf, out item);
				if (item != null) {
					// false puts the item in the main equipped set and true, below, in the
					// alternative set, both at the slot stored in the item.
					inv.Add(item, new InventoryPosition(item.slot, false));
				}
			}
			count = ReadCount(buf);
			for (uint i = 0; i < count; i++) {
				InventoryItem item;
				s_itemSerializer.Read(buf, out item);
				if (item != null) {
					inv.Add(item, new InventoryPosition(item.slot, true));
				}
			}
			count = ReadCount(buf);
			for (int i = 0; i < count; i++) {
				InventoryItem item;
				s_itemSerializer.Read(buf, out item);
				if (item != null) {
					// Permanents are placed by read order, so list order is their position.
					inv.Add(item, new InventoryPosition(InventoryLocation.Permanent, i));
				}
			}
			count = ReadCount(buf);
			for (uint i = 0; i < count; i++) {
				string defId = buf.ReadString();
				// Assigning by key means a repeated id keeps the last value read.
				inv._accumulatedItems[defId] = buf.ReadVariableInt32();
			}
			inv.RebuildUpgradesFromAccumulatedItems();
		}

		public int GetSize(ref StandardInventory inv) {
			if (inv == null) {
				return 1;
			}
			// 1 for the null flag, 16 for the account id, the character string, 1 for the owner
			// byte, and 4 for each of the five counts: capacity, equipped, alternative, permanent
			// and accumulated.
			int size = 1 + 16 + inv.CharacterId.GetCopperSerializedSize() + 1 + 4 * 5;
			foreach (var item in inv.Cargo) {
				var it = item;
				size += s_itemSerializer.GetSize(ref it);
			}
			foreach (var item in inv.Equipped.Values) {
				var it = item;
				size += s_itemSerializer.GetSize(ref it);
			}
			foreach (var item in inv.EquippedAlternative.Values) {
				var it = item;
				size += s_itemSerializer.GetSize(ref it);
			}
			foreach (var item in inv.Permanents_) {
				var it = item;
				size += s_itemSerializer.GetSize(ref it);
			}
			foreach (var kv in inv._accumulatedItems) {
				// Each accumulated entry is its key plus 5 bytes for the variable-length value.
				size += kv.Key.GetCopperSerializedSize() + 5;
			}
			return size;
		}

		/// <summary>
		/// Writes the count first, so ReadCount on the reading side knows how many items follow.
		/// </summary>
		static void WriteItems(NetBuffer buf, ICollection<InventoryItem> items) {
			buf.WriteVariableUInt32((uint)items.Count);
			foreach (var item in items) {
				var it = item;
				s_itemSerializer.Write(buf, ref it);
			}
		}

		static uint ReadCount(NetBuffer buf) {
			uint count = buf.ReadVariableUInt32();
			// Every entry takes at least a byte, which bounds a corrupt count.
			if (count > (buf.LengthBits - buf.Position) / 8) {
				throw new NetException("Count " + count + " exceeds remaining message size");
			}
			return count;
		}
	}
}
