/*
 * Shows the player's equipped items on a row of item icons and drives one cooldown slider per
 * visible slot. SyncInventory has to run first: it caches the inventory, subscribes to its lock
 * events and fills each primary button from Equipped, and until then Update returns at once. Each
 * frame Update sets every meter either to the slot's unlock progress or to the player unit's
 * remaining cooldown. InventoryDisplay maps slots to indices, and slots whose index falls outside
 * a button list are skipped. Alternative buttons are changed only by lock-change events.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VeldeNia.Common;
using Inventory;

public class EquipmentCornerDisplay : MonoBehaviour
{
    //Equipment data to show known as an array of buttons, in the order of the visible inventory slots
    public List<ItemIcon> equipmentButtons;
    /// <summary>
    /// Indexed like equipmentButtons; only lock changes for the Equipped_Alternative location reach
    /// these icons.
    /// </summary>
    public List<ItemIcon> equipmentAlternativeButtons;

    /// <summary>
    /// Update reads indices 0 to VISIBLE_SLOT_COUNT - 1, so this list must hold at least that many
    /// meters.
    /// </summary>
    public List<Slider> equipmentCooldownMeters;

    /// <summary>
    /// Null until SyncInventory runs; Update checks it first, and the lock handler is only
    /// subscribed once it is set.
    /// </summary>
    private StandardInventory cachedInv;

    // Allow smaller icons
    public float scaleInvItems = 1.0f;

    /// <summary>
    /// Every EquipmentSlot value, read once; SyncInventory and ClearInventory walk it and skip
    /// slots without a button.
    /// </summary>
    public static EquipmentSlot[] allEquipmentEnums = EnumPlus.GetAllValues<EquipmentSlot>();

    private void Awake()
    {
    }

    private void Update()
    {
        if (cachedInv == null)
        {
            return;
        }

        UnitScript playerUnitScript = UnitScript.localPlayerUnitScript;
        if (playerUnitScript == null)
        {
            return;
        }

        for (int i = 0; i < InventoryDisplay.VISIBLE_SLOT_COUNT; i++)
        {
            Slider cooldownMeter = equipmentCooldownMeters[i];
            InventoryPosition slotPosition = new InventoryPosition(InventoryDisplay.GetSlotFromIndex(i).Value);
            // A locked slot shows how far the unlock has progressed instead of a cooldown.
            if (cachedInv.IsLocked(slotPosition))
            {
                cooldownMeter.value = cachedInv.GetEstimatedUnlockCompletion(slotPosition);
            }
            else
            {
                EquipmentSlot slot = InventoryDisplay.GetSlotFromIndex(i).Value;
                // The unit's remaining cooldown for this slot goes to the slider unchanged.
                float cr = playerUnitScript.GetPublicCooldownRemainingOnSlot(slot, 1, playerUnitScript.GetPlaneLevel());
                cooldownMeter.value = cr;
            }
        }
    }

    private ItemIcon GetEquipmentButtonBySlot(EquipmentSlot slot)
    {
        int slotIdx = InventoryDisplay.GetSlotIndex(slot);
        // A negative index means the slot has no visible position; any index outside the list
        // returns null so callers skip the slot.
        if (slotIdx < 0 || slotIdx >= equipmentButtons.Count)
        {
            return null;
        }
        else
        {
            return equipmentButtons[slotIdx];
        }
    }

    private ItemIcon GetEquipmentAlternativeButtonBySlot(EquipmentSlot slot)
    {
        int slotIdx = InventoryDisplay.GetSlotIndex(slot);
        if (slotIdx < 0 || slotIdx >= equipmentAlternativeButtons.Count)
        {
            return null;
        }
        else
        {
            return equipmentAlternativeButtons[slotIdx];
        }
    }

    public static bool IsValidEquipmentSlot(EquipmentSlot slot)
    {
        // Valid means InventoryDisplay gives the slot a non-negative index, whether or not a
        // button exists for it.
        return InventoryDisplay.GetSlotIndex(slot) >= 0;
    }

    //Refreshes the display with the current inventory
    public void SyncInventory(StandardInventory inventory)
    {
        // The object cast forces a plain reference comparison, so the event is rewired only when a
        // different inventory arrives, and the old one is unsubscribed so it stops driving these
        // buttons; syncing the same inventory again only refreshes icons.
        if ((object)cachedInv != inventory)
        {
            // Cheating, cannot setup as construction time "gameObject.GetComponent<EquipmentCornerDisplay>()"
            // is not yet attached.
            if (cachedInv != null)
            {
                cachedInv.OnLocksChanged -= OnInventoryLocksChanged;
            }

            cachedInv = inventory;
            cachedInv.OnLocksChanged += OnInventoryLocksChanged;
        }

        foreach (var slot in allEquipmentEnums)
        {
            ItemIcon eqButton = GetEquipmentButtonBySlot(slot);
            if (eqButton == null)
            {
                continue;
            }

            // A missing key and a null entry both empty the button.
            if (inventory.Equipped.ContainsKey(slot) && inventory.Equipped[slot] != null)
            {
                UpdateButtonIcon(eqButton, inventory.Equipped[slot]);
            }
            else
            {
                UpdateButtonIcon(eqButton, null);
            }

            // Lock state is read on every sync, so locks set before subscribing are still shown.
            eqButton.IsLocked = inventory.IsLocked(new InventoryPosition(slot));
        }
    }

    private void OnInventoryLocksChanged(InventoryPosition pos, bool isLocked)
    {
        // Lock events for other locations are ignored, since only the two equipped rows have
        // buttons here.
        if (pos.location == InventoryLocation.Equipped)
        {
            var slotIdx = InventoryDisplay.GetSlotIndex(pos.slot);
            if (slotIdx < 0 || slotIdx >= equipmentButtons.Count)
            {
                return;
            }

            equipmentButtons[slotIdx].IsLocked = isLocked;
        }
        else if (pos.location == InventoryLocation.Equipped_Alternative)
        {
            var slotIdx = InventoryDisplay.GetSlotIndex(pos.slot);
            if (slotIdx < 0 || slotIdx >= equipmentAlternativeButtons.Count)
            {
                return;
            }

            equipmentAlternativeButtons[slotIdx].IsLocked = isLocked;
        }
    }

    // Kill all items, reset backgrounds.
    public void ClearInventory()
    {
        foreach (var slot in allEquipmentEnums)
        {
            ItemIcon eqButton = GetEquipmentButtonBySlot(slot);
            if (eqButton == null)
            {
                continue;
            }

            UpdateButtonIcon(eqButton, null);
        }
    }

    /// <summary>
    /// Puts the item on the icon, or empties it for null, switching the BackgroundIcon placeholder
    /// between white while empty and clear once an item is set.
    /// </summary>
    private void UpdateButtonIcon(ItemIcon itemIcon, InventoryItem item)
    {
        //Early-out optimization
        if (itemIcon.Item == item)
        {
            // Same item as before: refresh what it shows and its layer without tearing the icon
            // down.
            itemIcon.RefreshWithItemUpdate(item);
            itemIcon.SetLayer(StaticLayers.tk2dUI);
            return;
        }

        //Clean up the preexisting item in the icon
        CleanupItemHolder(itemIcon, itemIcon);

        // Reset background icon
        Transform backgroundIcon = itemIcon.transform.Find("BackgroundIcon");
        // The background is reset to white before it is known whether an item follows, so an empty
        // slot keeps it visible.
        Image image = null;
        if (backgroundIcon != null)
        {
            image = backgroundIcon.GetComponent<Image>();
            if (image != null)
            {
                image.color = UnityEngine.Color.white;
            }
        }

        //If the new item is null, leave it empty
        if (item == null)
        {
            return;
        }

        //Setup the item in the icon
        itemIcon.SetItemWithStandardScaling(item, scaleInvItems);

        // Get rid of the background icon, it acts as a way to find item placement.
        if (image != null)
        {
            image.color = UnityEngine.Color.clear;
        }
    }

    /// <summary>
    /// Only the second argument is used: Kill is called on it.
    /// </summary>
    private void CleanupItemHolder(ItemIcon itemHolder, ItemIcon itemIcon)
    {
        itemIcon.Kill();
    }
}
