/*
 * A list row that shows one inventory position. Setup binds the row to an index, a position, an
 * inventory and a click callback, then Refresh writes the description text and the icon for the
 * item currently at that position. While bound, the row listens to the inventory's lock-change
 * event. The subscription moves to the new inventory on each rebind and is dropped on destroy.
 * Clicks pass the row's index back to the callback.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

public class UGUIInventoryItemListItem : MonoBehaviour
{
	public GameObject BackgroundHighlight;
	public ItemIcon ItemIcon;
	public GameObject LockMarker;

	[HideInInspector]
	public int ParentIndex;
	[HideInInspector]
	public InventoryItem Item;
	[HideInInspector]
	public Inventory.InventoryPosition Position;

	public Text DescriptionField;
	private Action<int> m_cb;
	private Inventory.StandardInventory m_inv;
	private string m_descFormatKey;

	public void Setup(int index, Inventory.InventoryPosition pos, Inventory.StandardInventory inv, Action<int> cb, string descFormatKey = "inventory_list_titleformat")
	{
		InventoryItem inventoryItem = inv.Get(pos);
		// Returns early when the index, position, inventory and item all match the current
		// binding, so repeated list refreshes don't rebuild the text or the icon.
		if (index == ParentIndex && pos == Position && inv == m_inv && Item == inventoryItem)
		{
			return;
		}
		ParentIndex = index;
		Position = pos;
		m_cb = cb;
		if (m_inv != null)
		{
			m_inv.OnLocksChanged -= OnLockChanged;
		}
		m_inv = inv;
		m_descFormatKey = descFormatKey;
		Refresh(inventoryItem);
		// Removing before adding keeps a single handler even when the same inventory is bound
		// again.
		inv.OnLocksChanged -= OnLockChanged;
		inv.OnLocksChanged += OnLockChanged;
		LockMarker.SetActive(inv.IsLocked(Position));
	}

	private void Refresh(InventoryItem newItem)
	{
		Item = newItem;
		// Only equipped positions get a slot prefix: slot 3, for example, gives "[3]\n". Other
		// locations get an empty prefix.
		string arg = ((Position.location != Inventory.InventoryLocation.Equipped && Position.location != Inventory.InventoryLocation.Equipped_Alternative) ? 
			string.Empty : ("[" + Position.slot + "]\n"));
		// Ultra-rare is checked before elemental. Any other item, and an empty slot, use the slot
		// tier text with tier 0.
		string key = ((newItem != null && newItem.IsUltraRare()) ? "itempickup_tier_ultrarare_raw" : ((!(newItem != null) || !newItem.IsElemental()) ? 
			"itempickup_tier_slot_verbose_raw" : "itempickup_tier_elemental_raw"));
		int arg2 = ((newItem != null) ? newItem.GetTier() : 0);
		string arg3 = string.Format(TextMachine.GetUI(key), arg2);
		string uI = TextMachine.GetUI(m_descFormatKey);
		string uI2 = TextMachine.GetUI("inventory_list_empty");
		// For an empty slot, the row uses the empty-slot text, drops the tier part and clears the
		// icon.
		if (Item == null)
		{
			DescriptionField.text = string.Format(uI, arg, uI2, string.Empty);
			ItemIcon.Kill();
			return;
		}
		DescriptionField.text = string.Format(uI, arg, TextMachine.GetItemName(Item.defId), arg3); 
		// The icon is cleared first so the previous item's icon doesn't remain.
		ItemIcon.Kill();
		ItemIcon.SetItemWithStandardScaling(Item);
	}

	private void OnDestroy()
	{
		if (m_inv == null)
		{
			return;
		}
		// The handler is detached so the inventory's event no longer points at this destroyed row.
		m_inv.OnLocksChanged -= OnLockChanged;
	}

	public void OnClicked()
	{
		if (m_cb != null)
		{
			m_cb(ParentIndex);
		}
	}
	void OnLockChanged(Inventory.InventoryPosition changedPos, bool newState) {
		// The row reacts only to its own position, updating the lock marker and then redrawing
		// from the inventory's current item.
		if (changedPos == Position) {
			LockMarker.SetActive(newState); 
			Refresh(m_inv.Get(Position));
		}
		
	}
}
