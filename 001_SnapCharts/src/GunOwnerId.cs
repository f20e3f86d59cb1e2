/*
 * Names what owns a gun: either an inventory item or a named slot outside the inventory, with the
 * other part left empty.
 */
using System;

public struct GunOwnerId : IEquatable<GunOwnerId> {
	private InventoryId inventoryId;
	private string nonItemSlot;

	public static GunOwnerId Create(InventoryId inventoryId) {
		return new GunOwnerId {
			inventoryId = inventoryId,
			nonItemSlot = null
		};
	}

	public static GunOwnerId Create(string nonItemSlot) {
		return new GunOwnerId {
			inventoryId = InventoryId.None,
			nonItemSlot = nonItemSlot
		};
	}

	public bool Equals(GunOwnerId other) {
		return inventoryId == other.inventoryId && nonItemSlot == other.nonItemSlot;
	}

	public override bool Equals(object obj) {
		if(base.Equals(obj)) {
			return true;
		}
		return obj is GunOwnerId && Equals((GunOwnerId)obj);
	}

	/// <summary>
	/// Hashes the slot name when set, otherwise the inventory id, so values that compare equal
	/// always hash equal.
	/// </summary>
	public override int GetHashCode() {
		if(nonItemSlot != null) {
			return nonItemSlot.GetHashCode();
		} else {
			return inventoryId.GetHashCode();
		}
	}

	/// <summary>
	/// Valid when it names a slot or a valid inventory id.
	/// </summary>
	public bool IsValid { get { return nonItemSlot != null || inventoryId.IsValid; } }

	public static GunOwnerId None = new GunOwnerId {
		inventoryId = InventoryId.None,
		nonItemSlot = null
	};

	public static bool operator == (GunOwnerId a, GunOwnerId b) {
		return (a.inventoryId == b.inventoryId) && (a.nonItemSlot == b.nonItemSlot);
	}

	public static bool operator != (GunOwnerId a, GunOwnerId b) {
		return (a.inventoryId != b.inventoryId) || (a.nonItemSlot != b.nonItemSlot);
	}

	public override string ToString() {
		return string.Format("[inventoryId={0} nonItemSlot={1}]", inventoryId, nonItemSlot);
	}
}
