/*
 * Enumerates item locations, owner kinds and inventory sort modes.
 */
namespace Inventory {

	public enum InventoryLocation {
		Cargo,
		Equipped,
		Permanent,
		Equipped_Alternative
	}
	public enum InventoryOwner {
		Storage,
		Plane
	}

	public enum InventorySortType {
		None,
		Type,
		Tier
	}
}
