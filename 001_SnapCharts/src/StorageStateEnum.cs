/*
 * Storage screen states, starting from None, the zero default.
 */
using Inventory;

public enum StorageStateEnum {
	None,
	ShowingTop,
	ShowingInventory,
	SwappingInventory,
	RefreshingCurrentInventory
}
