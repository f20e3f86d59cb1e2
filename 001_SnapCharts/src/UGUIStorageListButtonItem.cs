/*
 * Shows the item stored at one inventory position as an icon in a list row. Setup passes the row
 * index and callback to the base class. It rebuilds the icon only when the slot's item or the
 * inventory differs from the last call, and an empty slot just clears the icon. Cleanup clears the
 * icon as well.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VeldeNia.Common;

public class UGUIStorageListButtonItem : UGUIBase
{
	public TMP_Text TitleField;
	public TMP_Text DescriptionField;
	public GameObject IconHolder;
	public Image Icon;
	[HideInInspector] public InventoryItem Item = null;
	[HideInInspector] public Inventory.InventoryPosition Position;
	public ItemIcon ItemIcon;
	private Inventory.StandardInventory inventory;

	public Inventory.StandardInventory Inventory { get { return inventory; } }

	public void Setup(int index, Inventory.InventoryPosition position, Inventory.StandardInventory inventory, System.Action<UGUIEvent, int> cb)
	{
		base.Setup(index, cb);
		this.Position = position;

		var item = inventory.Get(position);
		// An unchanged item and inventory leave the current icon in place.
		if (this.Item == item && position == this.Position && this.inventory == inventory)
			return;

		this.Item = item;
		this.Position = position;
		this.inventory = inventory;
		if (this.Item != null)
		{
			// The old icon is killed before the new one is set, so the two never overlap.
			ItemIcon.Kill();
			ItemIcon.SetItemWithStandardScaling(this.Item, 1.0f);
		}
		else
		{
			if (ItemIcon != null)
			{
				ItemIcon.Kill();
			}
		}
	}

	public override void Cleanup()
	{
		base.Cleanup();
		if (ItemIcon != null)
		{
			ItemIcon.Kill();
		}
	}

}
