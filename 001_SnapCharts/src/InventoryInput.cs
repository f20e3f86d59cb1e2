/*
 * Turns the first Rewired player's button presses into inventory requests, sent through
 * GameClient, for the local player's current plane inventory. The owner creates an instance and
 * calls Update each frame. Update maps eight numbered slot buttons to drop or equip, one button to
 * swapping the main gun with its alternative, and a trash button to a sweep that drops cargo items
 * it judges unneeded. The drop, equip and swap methods are also public entry points: each looks up
 * the inventory through GetPlayerInventory, checks the slot on the client, sends the request,
 * plays a sound, and returns true once the request is sent. Equip refusals found on the client are
 * reported through EquipFailed with the cargo index.
 */
using Rewired;
using VeldeNia.Common;
using System;
using UnityEngine;

public class InventoryInput
{
    /// Gets invoked with an index when an equip action failed and an item needs to go.
    public event Action<int> EquipFailed = delegate { };
    /// <summary>
    /// Indexed by cargo slot: entry i is the swap action for slot i. Update walks this array's
    /// length and reads cargoButtonInputDropIds with the same index, so both arrays must stay the
    /// same length.
    /// </summary>
    public static int[] cargoButtonInputSwapIds = new int[]
    {
        RewiredActions.Inventory_Swap_Inventory_1,
        RewiredActions.Inventory_Swap_Inventory_2,
        RewiredActions.Inventory_Swap_Inventory_3,
        RewiredActions.Inventory_Swap_Inventory_4,
        RewiredActions.Inventory_Swap_Inventory_5,
        RewiredActions.Inventory_Swap_Inventory_6,
        RewiredActions.Inventory_Swap_Inventory_7,
        RewiredActions.Inventory_Swap_Inventory_8,
    };

    public static int[] cargoButtonInputDropIds = new int[]
    {
        RewiredActions.Inventory_Drop_Inventory_1,
        RewiredActions.Inventory_Drop_Inventory_2,
        RewiredActions.Inventory_Drop_Inventory_3,
        RewiredActions.Inventory_Drop_Inventory_4,
        RewiredActions.Inventory_Drop_Inventory_5,
        RewiredActions.Inventory_Drop_Inventory_6,
        RewiredActions.Inventory_Drop_Inventory_7,
        RewiredActions.Inventory_Drop_Inventory_8,
    };
    private Player playerInput;

    public InventoryInput()
    {
        // Fixed to the first Rewired player; every input read in Update goes through this player.
        playerInput = ReInput.players.GetPlayer(0);
    }

    public void Update()
    {
        // Read before the slot loop, but the sweep it starts runs only after the slot and
        // alt-weapon buttons have been handled.
        bool trashMenu = playerInput.GetButtonDown(RewiredActions.Inventory_Drop_All);

        // Inventory buttons
        for (int i = 0; i < cargoButtonInputSwapIds.Length; i++)
        {
            // Drop wins over equip: if both buttons for a slot go down in the same frame, only the
            // drop is sent.
            if (playerInput.GetButtonDown(cargoButtonInputDropIds[i]))
            {
                DropItemInCargoSlot(i);
            }
            else if (playerInput.GetButtonDown(cargoButtonInputSwapIds[i]))
            {
                EquipItemInCargoSlot(i);
            }
        }

        // Alternative inventory buttons
        if (playerInput.GetButtonDown(RewiredActions.Inventory_Swap_Alt_Weapon_Slot))
        {
            TryToSwapAltSlot(EquipmentSlot.MainGun);
        }

        // Discard trash when the trash button is pressed
        if (trashMenu)
        {
            Inventory.StandardInventory inventory = GetPlayerInventory();
            if (inventory != null)
            {
                // Each cargo item goes through the rules in order and the first match decides.
                // Never keeps the item and Always drops it. Then ultra-rare, elemental,
                // non-equippable or soulbound items are kept, and with no local unit the remaining
                // rules are skipped. Items with a tag the unit disallows are dropped, items
                // comparing below the equipped one are dropped, and duplicates are dropped.
                for (int i = 0; i < inventory.Cargo.Count; i++)
                {
                    InventoryItem item = inventory.Cargo[i];
                    if (item == null)
                    {
                        continue;
                    }

                    // Never
                    if (item.dropTrashMode == ItemDropTrashMode.Never)
                    {
                        continue;
                    }
                    // Always
                    else if (item.dropTrashMode == ItemDropTrashMode.Always)
                    {
                        DropItemInCargoSlot(i);
                        continue;
                    }

                    // The rest are drop trash's children
                    // Drop Trash - Ignore!
                    if (item.IsUltraRare() || item.IsElemental() || !EquipmentSlotHelpers.IsEquippable(item.slot) ||
                        item.soulbound)
                    {
                        continue;
                    }

                    var player = UnitScript.localPlayerUnitScript;
                    if (player == null)
                    {
                        continue;
                    }

                    // Drop Trash - Drop
                    if (!player.AllowsItemTag(item.tag))
                    {
                        DropItemInCargoSlot(i);
                        continue;
                    }

                    // Cant fit equippable lmao
                    if (inventory.CompareToEquipped(item) < 0)
                    {
                        // Any negative result from CompareToEquipped drops the item; zero or a
                        // positive result falls through to the duplicate check.
                        DropItemInCargoSlot(i);
                        continue;
                    }

                    // Check if its the same defID as an equipped thing
                    bool sameID = false;
                    InventoryItem equippedItem = null;
                    // Equipped is looked up by the item's own slot, so only the item equipped in
                    // that same slot counts as a match.
                    if (inventory.Equipped.TryGetValue(item.slot, out equippedItem))
                    {
                        sameID = item.defId == equippedItem.defId;
                    }

                    // Check if its the same defID as something previous in your own cargo
                    if (!sameID)
                    {
                        // Only entries before i are compared, so the first copy of a defId in
                        // cargo survives this rule and later copies are dropped; e.g. cargo [A, B,
                        // A] with no A equipped drops only index 2.
                        for (int j = 0; j < i; j++)
                        {
                            InventoryItem cargoItem = inventory.Cargo[j];
                            if (cargoItem != null && item.defId == cargoItem.defId)
                            {
                                sameID = true;
                                break;
                            }
                        }
                    }

                    // Drop if it's the same
                    if (sameID)
                    {
                        DropItemInCargoSlot(i);
                        continue;
                    }
                }
            }
        }
    }

    private void TryToSwapAltSlot(EquipmentSlot slot)
    {
        // Needs a client, a local record with a unit and player data, the inventory and a
        // UnitScript; if any of these is missing, the method returns without doing anything.
        if (GameClient.Instance == null)
        {
            return;
        }

        PlayerRecord myRecord = GameClient.Instance.GetLocalPlayerRecord();
        if (myRecord == null || myRecord.unit == null || myRecord.playerData == null)
        {
            return;
        }

        Inventory.StandardInventory inventory = GetPlayerInventory();
        if (inventory == null)
        {
            return;
        }

        UnitScript myUnit = myRecord.unit.GetComponent<UnitScript>();
        if (myUnit == null)
        {
            return;
        }

        InventoryItem itemMain = null;
        InventoryItem itemAlt = null;
        // A swap needs items in both the main and alternative positions of the slot, with neither
        // position locked. The request equips the alternative item from its alternative position.
        if (inventory.Equipped.TryGetValue(slot, out itemMain) && inventory.EquippedAlternative.TryGetValue(slot, out itemAlt))
        {
            Inventory.InventoryPosition invPosSlot = new Inventory.InventoryPosition(slot, false);
            Inventory.InventoryPosition invPosSlotAlt = new Inventory.InventoryPosition(slot, true);
            if (itemAlt != null && itemMain != null && !inventory.IsLocked(invPosSlot) && !inventory.IsLocked(invPosSlotAlt))
            {
                // Server-side checks if this is a valid operation. If it returns false, we just do nothing
                bool altSlotAllowsEquip = GameServer.IsAlternativeEquipmentSlotAvailable(slot, myRecord.playerData);
                // When no alternative slot is available for this player data, only a warning is
                // logged and no request is sent.
                if (altSlotAllowsEquip)
                {
                    GameClient.Instance.TryEquippingItem(inventory, invPosSlotAlt, itemAlt, myUnit);
                }
                else
                {
                    Jot.Warn("No alternative slot available so we dont allow swapping");
                }
            }
        }
    }

    public bool SwapItemInCargoSlot(int srcCargoIndex, int destCargoIndex)
    {
        Inventory.StandardInventory inventory = GetPlayerInventory();
        if (inventory == null)
        {
            return false;
        }

        Inventory.InventoryPosition posSrc = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, srcCargoIndex);
        Inventory.InventoryPosition posDest = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, destCargoIndex);

        // Returns false only when both slots are empty; if just one is empty, the swap request is
        // still sent.
        if (inventory.Get(posSrc) == null && inventory.Get(posDest) == null)
        {
            return false;
        }

        GameClient.Instance.TrySwappingCargoItems(inventory, posSrc, posDest, UnitScript.localPlayerUnitScript);
        Audio.PlaySoundAndForget("Player Swap Item");
        // True means the request was sent, not that it succeeded.
        return true;
    }

    public bool DropItemInCargoSlot(int cargoIndexToDrop)
    {
        Inventory.StandardInventory inventory = GetPlayerInventory();
        if (inventory == null)
        {
            return false;
        }

        Inventory.InventoryPosition cargoPosition = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, cargoIndexToDrop);
        InventoryItem itemToDrop = inventory.Get(cargoPosition);
        // An empty slot returns before any request is sent or the drop sound plays.
        if (itemToDrop == null)
        {
            return false;
        }

        GameClient.Instance.TryRemovingItem(inventory, cargoPosition, UnitScript.localPlayerUnitScript, GameServer.ItemDestination.Drop);
        Audio.PlaySoundAndForget("Player Drop Item");
        return true;
    }

    public bool EquipItemInCargoSlot(int cargoIndexToEquip, bool isAlternative = false)
    {
        Inventory.StandardInventory inventory = GetPlayerInventory();
        if (inventory == null)
        {
            return false;
        }

        // Cargo is indexed directly, so the index must be a valid cargo position.
        InventoryItem itemToEquip = inventory.Cargo[cargoIndexToEquip];
        if (itemToEquip == null)
        {
            return false;
        }

        UnitScript myUnit = UnitScript.localPlayerUnitScript;
        // With no local unit the permission check is skipped, and the null unit is passed on to
        // TryEquippingItem.
        if (myUnit != null && !myUnit.AllowsItem(itemToEquip))
        {
            EquipFailed(cargoIndexToEquip);
            return false;
        }

        Inventory.InventoryPosition cargoPosition = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, cargoIndexToEquip);

        // Items whose slot cannot be acted on from the inventory are refused on the client and
        // reported through EquipFailed.
        if (!EquipmentSlotHelpers.IsActionableFromInventory(itemToEquip.slot))
        {
            EquipFailed(cargoIndexToEquip);
            return false;
        }

        // Player-controlled upgrades: annoying edge case. Determine whether the upgrade is actually "upgradable"
        // here and do nothing if not. Server will also enforce an upgrade cap, but the client needs to also check
        // this for anim/sfx consistency.
        if (itemToEquip.IsUpgrade())
        {
            string statId = itemToEquip.GetStatIDOfUpgrade();
            PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
            if (playerRecord != null && playerRecord.currentPlaneRecord != null && playerRecord.currentPlaneRecord.playerClassConfig != null)
            {
                int currentCount = playerRecord.currentPlaneRecord.ClientGetUpgradeCapUsed(statId);
                int maxCount = playerRecord.currentPlaneRecord.playerClassConfig.GetUpgradeCap(statId);
                // The equip fails once the used count reaches the cap, e.g. 3 used of a cap of 3.
                // If the record, plane or class config is missing, the cap check is skipped.
                if (currentCount >= maxCount)
                {
                    EquipFailed(cargoIndexToEquip);
                    return false;
                }
            }
        }

        GameClient.Instance.TryEquippingItem(inventory, cargoPosition, itemToEquip, myUnit, false, null, isAlternative);
        Audio.PlaySoundAndForget("Player Equip");
        return true;
    }

    /// <summary>
    /// Static, so it can be used without an instance. It returns null while there is no local
    /// record or current plane record, and every caller here treats null as nothing to do.
    /// </summary>
    static public Inventory.StandardInventory GetPlayerInventory()
    {
        PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
        if (player == null)
        {
            return null;
        }
        if (player.currentPlaneRecord == null)
        {
            return null;
        }
        Inventory.StandardInventory inventory = player.currentPlaneRecord.stdInv;
        return inventory;
    }
}
