/*
 * Shows a player's equipped items, alternative equipment and cargo as icon buttons, and turns
 * selection, clicks, context-menu choices and drag-and-drop on them into calls on the HUD's
 * inventory input. SyncInventory binds to one inventory, subscribes to its add, remove and lock
 * events, resizes the cargo buttons to its capacity and refills every icon; after that, the events
 * patch single icons. Every button carries one integer index in a shared space, non-negative for
 * cargo and negative for equipment, which flows from button setup into OnButtonEvent, highlighting
 * and ExchangeItemsByIndex. Update refreshes the cooldown meters each frame, and markedSlot
 * carries a chosen cargo slot between two clicks so the items can be swapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using VeldeNia.Common;
using DG.Tweening;
using PathologicalGames;
using Smooth.Algebraics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;


public class InventoryDisplay : MonoBehaviour, IUICoreEvent, IUICoreEventDrag {
	public static readonly int VISIBLE_SLOT_COUNT = 4; //number of pips showing in the small part of the inventory screen
    
    /// <summary>
    /// Instance field initializers run after static ones, so s_invalidSlot already holds -200 when
    /// this line runs, even though it is declared below. This field holds the button index last
    /// placed successfully by HighlightSlotByIndex, or the sentinel after a deselect.
    /// </summary>
    private int lastInventoryHighlightSlot = s_invalidSlot;
    /// <summary>
    /// Sentinel meaning no remembered highlight. Decoded by ButtonIdxToArrayIdx it becomes
    /// alternative index 99 (-101 - (-200)), which has no button, so HighlightSlotByIndex would
    /// just return; OnTakeFocus replaces it with 0 before highlighting.
    /// </summary>
    private static readonly int s_invalidSlot = -200;
    public float inventoryControllerHighlightDuration = 10000.0f;
    
	/// <summary>
	/// Built at runtime by SetupCargoButtons with one button per cargo slot; the list position is
	/// both the cargo index and the button index.
	/// </summary>
	[NonSerialized]
	public List<ItemIcon> cargoButtons;

	/// <summary>
	/// Indexed by GetSlotIndex, so the order must be MainGun, SecondaryAttack, Engine, Armor; the
	/// cooldown meter lists and the alternative lists follow the same order.
	/// </summary>
	public List<ItemIcon> equipmentButtons;
	/// <summary>
	/// Update reads GetSlotFromIndex(i).Value for each meter, so this list and the alternative
	/// meter list may hold at most four entries; a fifth entry would make Value throw.
	/// </summary>
	public List<Slider> equipmentCooldownMeters;
    public List<ItemIcon> equipmentAlternativeButtons;
    public List<Slider> equipmentAlternativeCooldownMeters;
    /// <summary>
    /// Read once; SyncInventory and ClearInventory iterate every enum value and skip the values
    /// that GetSlotIndex maps to -1.
    /// </summary>
    public static System.Array allEquipmentEnums = System.Enum.GetValues(typeof(EquipmentSlot));

    public GameObject cargoButtonPrefab;
	public Transform cargoButtonRoot;

	public Transform inventoryHighlight;	//the transparent square that follows around your currently selected item
	public Transform inventoryMarker;	//marks which item you are about to equip

	public Text equipmentLabel;
	public Text cargoLabel;
	[FormerlySerializedAs("equipLabel")]
	public Text interactLabel;
	public Text hideLabel;

	public GameObject inventoryFullControls;

    //Used for controlling controller navigation
    public GameObject InWorldDropZone;

    //Used for cargo items drag and drop
    public ItemIcon DraggingItem;

    public GameObject equipmentAlternativeGroup;


    /**
     * Converts an inventory array index and location to the index of the corresponding ItemIcon in
     * the cargoButtons or equipmentButtons arrays (which are made up of both equipment and cargo slots).
     *
     * Off limits indices are exchanged between equipment and cargo. The off-limits space is (3,-1), (-2,-101).
     * This is so that cargo buttons always have non-negative indices.
     * Also, the equipment buttons all have negative indices, which is useful for knowing if a given button is an
     * equipment or cargo button.
     */
    public static int ArrayIdxToButtonIdx(int arrayIdx, Inventory.InventoryLocation location)
    {
        // Examples: Equipped index 0 gives -1 and index 3 gives -4; Equipped_Alternative index 0
        // gives -101 and index 3 gives -104; cargo index 5 stays 5. Main equipment round-trips
        // through ButtonIdxToArrayIdx only for indices 0 to 99, because index 100 would land on
        // -101.
        if (location == Inventory.InventoryLocation.Equipped)
        {
            return -arrayIdx - 1;
        }
        else if (location == Inventory.InventoryLocation.Equipped_Alternative)
        {
            return -arrayIdx - 1 - 100;
        }

        return arrayIdx;
    }
    
    /**
     * Converts an inventory ItemIcon index (button index) to an equipment array index and
     * an inventory location enum.
     *
     * Off limits indices are exchanged between equipment and cargo. The off-limits space is (3,-1), (-2,-101).
     * This is so that cargo buttons always have non-negative indices.
     * Also, the equipment buttons all have negative indices, which is useful for knowing if a given button is an
     * equipment or cargo button.
     */
    public static Smooth.Algebraics.Tuple<int, Inventory.InventoryLocation> ButtonIdxToArrayIdx(int buttonIdx)
    {
        // Decodes in the reverse order of the encoding. Values of -101 and below are checked
        // first, so -103 gives alternative index 2. Values from -1 to -100 give main index -1 - b,
        // so -3 gives 2. Everything from 0 up is cargo and is returned unchanged.
        if (buttonIdx <= -100 - 1)
        {
            return new Smooth.Algebraics.Tuple<int, Inventory.InventoryLocation>(-100 - 1 - buttonIdx, Inventory.InventoryLocation.Equipped_Alternative);
        }
        else if (buttonIdx <= - 1)
        {
            return new Smooth.Algebraics.Tuple<int, Inventory.InventoryLocation>(-1 - buttonIdx, Inventory.InventoryLocation.Equipped);
        }

        return new Smooth.Algebraics.Tuple<int, Inventory.InventoryLocation>(buttonIdx, Inventory.InventoryLocation.Cargo);
    }

    public static EquipmentSlot? GetEquipmentSlotFromButtonIdx(int buttonIdx)
    {
        // Uses the same decoding as ButtonIdxToArrayIdx and then maps through GetSlotFromIndex, so
        // -3 and -103 both give Engine. Cargo indices give null, and so do equipment indices past
        // 3, such as -5.
        if (buttonIdx <= -100 - 1)
        {
            return GetSlotFromIndex(-100 - 1 - buttonIdx);
        }
        else if (buttonIdx <= - 1)
        {
            return GetSlotFromIndex(-1 - buttonIdx);
        }

        return null;
    }


    /// <summary>
    /// Found among the parent's children in Awake. It supplies the confirmation item that
    /// EnableCustomNavigation links the last cargo buttons to, and it routes cancel to
    /// OnCoreCancel.
    /// </summary>
    private UGUIChillNavigation chillNavigation;

    /// <summary>
    /// The inventory last passed to SyncInventory. Its events stay subscribed until another
    /// inventory replaces it or this object is destroyed.
    /// </summary>
    private Inventory.StandardInventory cachedInv;
    /// <summary>
    /// Cargo button index picked with the context menu's mark option. While it is set, the next
    /// click swaps with it, the interact label reads the move text, and item panels stay closed. It
    /// is cleared on enable, on disable and after the swap click.
    /// </summary>
    private int? markedSlot;
        private Vector3 beginDragLocalPosition;
    private float draggingPositionFactor;
    /// <summary>
    /// The inventory button where the current drag started, read by IsValidDrop; DraggingItem is
    /// the floating copy shown under the pointer.
    /// </summary>
    private ItemIcon draggedItem;

    /// <summary>
    /// Each icon's holder local position taken at setup; ShakeItem uses it to put the holder back
    /// after the punch animation.
    /// </summary>
    private Dictionary<ItemIcon, Vector3> originalPositions  = new Dictionary<ItemIcon, Vector3>();
    /// <summary>
    /// The slot currently showing a drop highlight during a drag; it is changed only through
    /// TryToHighlightDrop.
    /// </summary>
    private UICoreInvSlot highlightedDropSlot;

    private void Awake()
    {
        equipmentLabel.text = TextMachine.GetUI("inventory_equipment");
        cargoLabel.text = TextMachine.GetUI("inventory_cargo");
        interactLabel.text = TextMachine.GetUI("inventory_interact");
        hideLabel.text = TextMachine.GetUI("inventory_hide");
        // GetComponentInChildren on the parent also searches this object's siblings. The cancel
        // callback passes nulls because OnCoreCancel reads neither argument.
        chillNavigation = transform.parent.GetComponentInChildren<UGUIChillNavigation>();
        chillNavigation.cancelCallback = () => OnCoreCancel(null, null);

        // Creates the base set of cargo buttons before any inventory is synced; SyncInventory
        // later resizes them to the real capacity.
        SetupCargoButtons(Persist.BASE_INV_CAPACITY);

        for (int i = 0; i < equipmentButtons.Count; ++i)
        {
            ItemIcon icon = equipmentButtons[i];
            ItemIcon ic = icon.GetComponent<ItemIcon>();
            if (ic != null)
            {
                // Taken before any item is set, so this is the resting position that ShakeItem
                // restores.
                originalPositions[icon] = ic.HolderTrf.localPosition;
            }

            var slot = icon.GetComponent<UGUIBase>();
            if (slot == null)
            {
                Jot.Warn("No UGUIBase on equipment slot", slot, i);
                continue;
            }

            // Registers the negative button index, so array slot 2 becomes -3 and events from this
            // button decode back to Equipped slot 2.
            slot.Setup(ArrayIdxToButtonIdx(i, Inventory.InventoryLocation.Equipped), OnButtonEvent);
        }

        for (int i = 0; i < equipmentAlternativeButtons.Count; ++i)
        {
            ItemIcon icon = equipmentAlternativeButtons[i];
            ItemIcon ic = icon.GetComponent<ItemIcon>();
            if (ic != null)
            {
                originalPositions[icon] = ic.HolderTrf.localPosition;
            }

            var slot = icon.GetComponent<UGUIBase>();
            if (slot == null)
            {
                Jot.Warn("No UGUIBase on equipment slot", slot, i);
                continue;
            }

            // Alternative buttons register at -101 and below, so slot 2 becomes -103.
            slot.Setup(ArrayIdxToButtonIdx(i, Inventory.InventoryLocation.Equipped_Alternative), OnButtonEvent);
        }

        // Focus starts on cargo slot 0, whose button index is 0.
        lastInventoryHighlightSlot = 0;
        OnTakeFocus(MoveDirection.None);
    }

    /// <summary>
    /// Grows or shrinks cargoButtons to cargoCapacity, destroying buttons from the end or
    /// instantiating new ones under cargoButtonRoot. With 8 buttons and capacity 6, indices 7 and
    /// then 6 are destroyed. With 4 buttons and capacity 6, buttons 4 and 5 are created, labelled
    /// "5" and "6", and registered with button indices 4 and 5. If the count changed, the highlight
    /// is placed again at end of frame; navigation is relinked on every call while the object is
    /// active.
    /// </summary>
    private void SetupCargoButtons(int cargoCapacity)
    {
        if(cargoButtons == null)
        {
            cargoButtons = new List<ItemIcon>();
        }

        // Set whenever a button is added or removed, because the remembered highlight may then sit
        // on a moved or destroyed button.
        bool needToHighlight = false;
        
        while (cargoButtons.Count > cargoCapacity) {
            int lastIdx = cargoButtons.Count-1;
            GameObject go = cargoButtons[lastIdx].gameObject;
            cargoButtons.RemoveAt(lastIdx);
            GameObject.Destroy(go);
            needToHighlight = true;
        }
        while (cargoButtons.Count < cargoCapacity) {
            int index = cargoButtons.Count;
            var go = GameObject.Instantiate(cargoButtonPrefab, cargoButtonRoot);
            cargoButtons.Add(go.GetComponent<ItemIcon>());
            var descr = go.transform.Find("Description");
            if (descr != null) {
                 // Labels are one-based for display, so index 0 is labelled "1".
                 MultiText.SetText(descr.gameObject, (index+1).ToString());
            }

            var item = cargoButtons[index];
            if (item != null)
            {
                originalPositions[cargoButtons[index]] = item.HolderTrf.localPosition;
            }
    
            var slot = cargoButtons[index].GetComponent<UGUIBase>();
            if (slot == null) {
                Jot.Warn("No UGUIBase on slot", index);
                continue;
            }

            // Cargo buttons use their list index directly as the button index, which matches
            // ArrayIdxToButtonIdx for cargo.
            slot.Setup(index, OnButtonEvent);
            needToHighlight = true;
        }

        // Coroutines can only be started on an active GameObject, so while the object is hidden
        // neither the re-highlight nor the navigation relink runs here.
        if (gameObject.activeInHierarchy)
        {
            if (needToHighlight == true)
            { 
                StartCoroutine(CoroDelayedHighlight());
            }
            StartCoroutine(SetNavigationCoroutine());
        }
    }

    private IEnumerator SetNavigationCoroutine()
    {
        // Waits until end of frame, so the links are set after this frame's added and removed
        // buttons have been processed.
        yield return new WaitForEndOfFrame();
        EnableCustomNavigation();
    }

    /// <summary>
    /// Links the last cargo buttons to the first item of chillNavigation, so controller navigation
    /// can leave the cargo grid. It does nothing until that item exists.
    /// </summary>
    public void EnableCustomNavigation()
    {
        // Set Cargo input navigation
        if (chillNavigation != null)
        {
            // Item 0 of the chill navigation is the shared target of both links below. With more
            // than three cargo buttons, the last button and the one four places before it are
            // linked to that item; with more than seven buttons, each also gets neighbours. For 8
            // buttons, button 7 links to buttons 3 and 6, and button 4 links to buttons 0 and 5.
            var confirmation = chillNavigation.GetChillItem(0);
            if (confirmation == null)
            {
                return;
            }


            //Last item is odd
            if (cargoButtons.Count > 3)
            {
                (cargoButtons[cargoButtons.Count - 1].GetComponentInChildren<UICoreControl>()).SetExplicitNavigationWithAutomaticDefauls(
                    confirmation.Selectable,
                    cargoButtons.Count > 7 ? cargoButtons[cargoButtons.Count - 5].GetComponentInChildren<Selectable>() : null,
                    cargoButtons.Count > 7 ? cargoButtons[cargoButtons.Count - 2].GetComponentInChildren<Selectable>() : null,
                    null);

                (cargoButtons[cargoButtons.Count - 4].GetComponentInChildren<UICoreControl>()).SetExplicitNavigationWithAutomaticDefauls(
                    confirmation.Selectable,
                    cargoButtons.Count > 7 ? cargoButtons[cargoButtons.Count - 8].GetComponentInChildren<Selectable>() : null,
                    null,
                    cargoButtons.Count > 7 ? cargoButtons[cargoButtons.Count - 3].GetComponentInChildren<Selectable>() : null);
            }
        }
    }

    /// <summary>
    /// Hides the highlight, waits until end of frame, then places it on lastInventoryHighlightSlot
    /// using the buttons as they stand after this frame's changes. The self check skips the
    /// highlight if the object was destroyed while waiting.
    /// </summary>
    private IEnumerator CoroDelayedHighlight()
    {
        var self = gameObject;
        inventoryHighlight.gameObject.SetActive(false);
        yield return new WaitForEndOfFrame();
        if (self != null)
        {
            HighlightSlotByIndex(lastInventoryHighlightSlot);
        }
	}

	protected void OnTakeFocus(MoveDirection moveDir)
	{
		// A remembered index is reused; the sentinel falls back to cargo slot 0.
		HighlightSlotByIndex(lastInventoryHighlightSlot == s_invalidSlot ? 0 : lastInventoryHighlightSlot);
	}

	protected void OnLoseFocus(MoveDirection moveDir)
	{
		inventoryHighlight.gameObject.SetActive(false);
	}

	void OnEnable () {
        // Marking never survives a hide and show cycle; Refresh then resets the interact label
        // text.
        markedSlot = null;
		Refresh();

		// The handler is added only while the object is enabled and removed in OnDisable. A failed
		// equip therefore shakes the cargo button at the reported index once per failure, and
		// repeated enables do not stack handlers.
		PlayerHud.Instance.invInput.EquipFailed += ShakeItem;
	}

	void OnDisable () {
        markedSlot = null;
		PlayerHud.Instance.ContextMenu.Close();
		Refresh();
		// An index of -1 hides the marker.
		MarkCargoSlotByIndex(-1);

		PlayerHud.Instance.invInput.EquipFailed -= ShakeItem;
    }

    void OnDestroy() {
		// Detaching from the cached inventory stops its events from calling into this destroyed
		// component.
		if (cachedInv != null) {
			cachedInv.OnLocksChanged -= OnInventoryLocksChanged;
            cachedInv.OnAddItem -= OnInventoryAddItem;
            cachedInv.OnRemoveItem -= OnInventoryRemoveItem;
		}

		foreach (ItemIcon icon in equipmentButtons) {
			icon.Kill();
		}
		foreach (ItemIcon icon in cargoButtons) {
			icon.Kill();
		}
        foreach (ItemIcon icon in equipmentAlternativeButtons)
        {
            icon.Kill();
        }
	}

	void Update () {
        // Input is polled before the inventory check, so the close button works even before any
        // inventory has been synced.
        ManageInput();

        if (cachedInv == null) {
            return;
        }
        
        var playerUnitScript = UnitScript.localPlayerUnitScript;
        // Cooldowns come from the local player's unit; without one, the meters keep their last
        // values.
        if (playerUnitScript == null) { return; }
        
        for (int i = 0; i < equipmentCooldownMeters.Count; ++i) {
            var meter = equipmentCooldownMeters[i];
            
            // Meter i maps to slots in the order 0 MainGun, 1 SecondaryAttack, 2 Engine, 3 Armor;
            // the false flag selects the main equipment position.
            var pos = new Inventory.InventoryPosition(GetSlotFromIndex(i).Value, false);
            // A locked slot shows how far its unlock has progressed instead of the weapon
            // cooldown.
            if (cachedInv.IsLocked(pos)) {
                meter.value = cachedInv.GetEstimatedUnlockCompletion(pos);
            } else {
                var slot = GetSlotFromIndex(i).Value;

                // The meter takes the returned remaining cooldown directly, so the slider's range
                // decides how that value reads on screen.
                var cooldownRemaining = playerUnitScript.GetPublicCooldownRemainingOnSlot(slot, 1f, playerUnitScript.GetPlaneLevel());
                meter.value = cooldownRemaining;
            }
        }

        for (int i = 0; i < equipmentAlternativeCooldownMeters.Count; ++i)
        {
            var meter = equipmentAlternativeCooldownMeters[i];
            // The true flag selects the alternative position for the lock check. The cooldown
            // below is looked up by slot alone, as for the main meter.
            var pos = new Inventory.InventoryPosition(GetSlotFromIndex(i).Value, true);
            if (cachedInv.IsLocked(pos))
            {
                meter.value = cachedInv.GetEstimatedUnlockCompletion(pos);
            }
            else
            {
                var slot = GetSlotFromIndex(i).Value;
                var cooldownRemaining = playerUnitScript.GetPublicCooldownRemainingOnSlot(slot, 1f, playerUnitScript.GetPlaneLevel());
                meter.value = cooldownRemaining;
            }
        }

        // Keep showing the move hint while a slot is marked and the context menu isn't open
        if (markedSlot.HasValue && !PlayerHud.Instance.ContextMenu.IsOpen)
        {
            // Shown again on every frame the menu is closed, so the hint comes back as soon as any
            // other use of the menu closes it.
            PlayerHud.Instance.ContextMenu.ShowTextOnly(
                TextMachine.GetUI("context_menu_inventory_move_info"),
                208f);
        }
	}

	/// <summary>
	/// Returns null for slots that have no display position; the list index comes from
	/// GetSlotIndex.
	/// </summary>
	private ItemIcon GetEquipmentButtonBySlot(EquipmentSlot slot)
    {
		int idx = GetSlotIndex(slot);
		if (idx < 0) {
			return null;
		}
		return equipmentButtons[idx];
	}

    private ItemIcon GetEquipmentAlternativeButtonBySlot(EquipmentSlot slot)
    {
        int idx = GetSlotIndex(slot);
        if (idx < 0)
        {
            return null;
        }

        return equipmentAlternativeButtons[idx];
	}

	/// <summary>
	/// Fixed display order: MainGun 0, SecondaryAttack 1, Engine 2, Armor 3. Any other slot gets
	/// -1, which callers treat as having no button. GetSlotFromIndex must stay its exact inverse.
	/// </summary>
	public static int GetSlotIndex(EquipmentSlot slot) {
		switch(slot) {
            case EquipmentSlot.Armor:
                return 3;
            case EquipmentSlot.Engine:
                return 2;
            case EquipmentSlot.MainGun:
                return 0;
            case EquipmentSlot.SecondaryAttack:
                return 1;
		}
		return -1;
	}

	/// <summary>
	/// Inverse of GetSlotIndex; indices outside 0 to 3 give null.
	/// </summary>
	public static EquipmentSlot? GetSlotFromIndex(int index)
    {
		switch(index) {
            case 3:
                return EquipmentSlot.Armor;
            case 2:
                return EquipmentSlot.Engine;
            case 0:
                return EquipmentSlot.MainGun;
            case 1:
                return EquipmentSlot.SecondaryAttack;
		}
		return null;
	}

	public static bool IsValidEquipmentSlot(EquipmentSlot slot) {
        return GetSlotIndex(slot) >= 0;
	}

	/// <summary>
	/// Out-of-range indices, including the negative equipment button indices, give null instead of
	/// throwing.
	/// </summary>
	private ItemIcon GetCargoButtonByIndex(int index) {
        if (index < 0 || index >= cargoButtons.Count) {
			return null;
		}
		return cargoButtons[index];
	}


    // Assuming inventory is not null, sync the inventory to the icons.
    private void SyncInventoryEquipmentHelper(ItemIcon button, EquipmentSlot slot,
        Dictionary<EquipmentSlot, InventoryItem> equipment, Inventory.StandardInventory inventory,
        bool isAlternative)
    {
        // Slots without a button, where GetSlotIndex gave -1, stop here.
        if (button == null)
        {
            return;
        }
		
		// A missing key and a null entry both empty the icon.
		if (equipment.ContainsKey(slot) && equipment[slot] != null) {
			UpdateButtonIcon(button, equipment[slot]);
		} else {
			UpdateButtonIcon(button, null);
		}

		// Lock state is read per position, so the main and alternative buttons of one slot can
		// differ.
		button.IsLocked = inventory.IsLocked(new Inventory.InventoryPosition(slot, isAlternative));
    }

	public void SyncInventory(Inventory.StandardInventory inventory) {
		// Rebinding only when the instance changes keeps one set of handlers per inventory;
		// syncing the same inventory again only refreshes the icons.
		if (cachedInv != inventory) {
			if (cachedInv != null) {
				cachedInv.OnLocksChanged -= OnInventoryLocksChanged;
                cachedInv.OnAddItem -= OnInventoryAddItem;
                cachedInv.OnRemoveItem -= OnInventoryRemoveItem;
            }

			cachedInv = inventory;
			cachedInv.OnLocksChanged += OnInventoryLocksChanged;
			cachedInv.OnAddItem += OnInventoryAddItem;
			cachedInv.OnRemoveItem += OnInventoryRemoveItem;
		}

        // This may be null, in which case every alternative button is hidden.
        PlayerRecord localPlayerRec = GameClient.Instance.GetLocalPlayerRecord();
		foreach (EquipmentSlot slot in allEquipmentEnums) {
			SyncInventoryEquipmentHelper(GetEquipmentButtonBySlot(slot), slot, inventory.Equipped, inventory, false);
            SyncInventoryEquipmentHelper(GetEquipmentAlternativeButtonBySlot(slot), slot,
                inventory.EquippedAlternative, inventory, true);
		    var altButton = GetEquipmentAlternativeButtonBySlot(slot);
            if (altButton != null)
		    {
		        // The alternative button is shown only when the server rule allows that slot for
		        // this player's data.
		        altButton.gameObject.SetActive(localPlayerRec != null &&
		                                       GameServer.IsAlternativeEquipmentSlotAvailable(slot, localPlayerRec.playerData));
		    }
        }

		// The buttons are resized before filling, so a button exists for every cargo index.
		// inventory.Cargo.Count must not exceed CargoCapacity, because the loop below indexes
		// cargoButtons directly.
		SetupCargoButtons(inventory.CargoCapacity);

		//Update cargo items
		for (int i = 0; i < inventory.Cargo.Count; ++i) {
			SendItemToCargoIndex(inventory.Cargo[i], i);
			cargoButtons[i].IsLocked = inventory.IsLocked(new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, i));
		}

		//Erase cargo items if we have fewer items than we have buttons
		for (int i = inventory.Cargo.Count; i < cargoButtons.Count; ++i) {
			// With capacity 6 and 4 items, the loop above fills buttons 0 to 3 and this loop
			// empties buttons 4 and 5.
			SendItemToCargoIndex(null, i);
		}

		// Checked again after every change to the cargo.
		ShowInventoryFullControls();
	}


	//Used when an item is deleted from cargo
	private void OnInventoryRemoveItem(Inventory.StandardInventory inventory, Inventory.InventoryPosition pos, bool isToUpdate) {
		// Only cargo removals touch an icon here; an equipment removal changes no icon in this
		// handler.
		if (pos.location == Inventory.InventoryLocation.Cargo) {
			ItemIcon icon = GetCargoButtonByIndex(pos.index);

            // The id is read before the icon is killed and is compared with the item panel below.
            // It stays None when the button or its item is missing.
            InventoryId itemId = InventoryId.None;
			if (icon != null) {
				if(icon.Item != null)
                {
					itemId = icon.Item.id;
				}
				icon.Kill();
			}

			//if the item is removed (due to being destroyed)
			//clear the item panel if this item happened to be on it
			//BUT NOT if it was just moving to another panel
			if (!isToUpdate) {
                // Matching on the id closes the panel and the context menu only when they show
                // this exact item.
                if (PlayerHud.Instance != null && PlayerHud.Instance.ItemPickupPanelLastItemId == itemId) {
                    PlayerHud.Instance.CloseItemPanel(this);
                    PlayerHud.Instance.ContextMenu.Close();
                }
			}
		}

		ShowInventoryFullControls();
	}

	//Used when a new item is added to cargo
    private void OnInventoryAddItem(Inventory.StandardInventory inventory, InventoryItem item, Inventory.InventoryPosition pos) {
        // Null items are ignored entirely, so the full-controls state is not checked again for
        // them.
        if (item == null) {
            return;
        }

		if (pos.location == Inventory.InventoryLocation.Cargo) {
			ItemIcon icon = GetCargoButtonByIndex(pos.index);

			if (icon != null) {
				icon.SetItemWithStandardScaling(item);
			}

            //Open the pickup panel for the latest item picked up
            if (PlayerHud.Instance != null && PlayerHud.Instance.ItemPickupPanelLastItemId == item.id) {
                // While a slot is marked, the pickup panel stays closed, in line with
                // OnButtonEvent closing panels while marking.
                if (!markedSlot.HasValue) {
                    PlayerHud.Instance.ShowItemPanel(item, this, 1000f);
                }
            }
		}

		ShowInventoryFullControls();
	}

	/// <summary>
	/// Sends a lock change to the one button at that position, through GetSlotIndex for equipment
	/// and by index for cargo. Positions with no button are ignored.
	/// </summary>
	private void OnInventoryLocksChanged(Inventory.InventoryPosition pos, bool isLocked) {
		if (pos.location == Inventory.InventoryLocation.Equipped) {
			int index = GetSlotIndex(pos.slot);
			if (index < 0) {
				return;
			}
			equipmentButtons[index].IsLocked = isLocked;
        }
        else if (pos.location == Inventory.InventoryLocation.Equipped_Alternative)
        {
            int index = GetSlotIndex(pos.slot);
            if (index < 0)
            {
                return;
            }
            equipmentAlternativeButtons[index].IsLocked = isLocked;
		} else if (pos.location == Inventory.InventoryLocation.Cargo) {
			// Cargo positions past the current button count, such as those before a resize, are
			// ignored.
			if (pos.index < cargoButtons.Count) {
				cargoButtons[pos.index].IsLocked = isLocked;
			}
		}
	}

	//Clear the inventory on reset
	public void ClearInventory() {
        // Empties the main equipment icons and every cargo icon; lock states and button counts
        // stay unchanged.
        foreach (EquipmentSlot slot in allEquipmentEnums) {
            var button = GetEquipmentButtonBySlot(slot);
			if(button == null)
            {
				continue;
			}
			UpdateButtonIcon(button, null);
		}

		for (int i = 0; i < cargoButtons.Count; ++i) {
			SendItemToCargoIndex(null, i);
		}

		ShowInventoryFullControls();
	}

	private void SendItemToCargoIndex(InventoryItem item, int index) {
		ItemIcon icon = GetCargoButtonByIndex(index);
		if (icon == null) {
			return;
		}
		UpdateButtonIcon(icon, item);
	}

	//Reusable code to update an equipment icon to hold the given item
	private void UpdateButtonIcon(ItemIcon itemIcon, InventoryItem item) {
		// For the same item reference, the icon is refreshed in place and the UI layer applied
		// again instead of rebuilding the icon's contents.
		if (itemIcon.Item == item) {
			itemIcon.RefreshWithItemUpdate(item, false);
			itemIcon.SetLayer(StaticLayers.tk2dUI);
			return;
		}

		// For a different item or null, the old contents are killed first.
		CleanupItemHolder(itemIcon, itemIcon);

		Transform backgroundIcon = itemIcon.transform.Find("BackgroundIcon");
		Image backgroundImage = null;
		if (backgroundIcon != null) {
			backgroundImage = backgroundIcon.GetComponent<Image>();
			if (backgroundImage != null) {
				// The background icon is made visible (white) for an empty slot, and hidden
				// (clear) again below once an item is set.
				backgroundImage.color = Color.white;
			}
		}

		if (item == null) {
			return;
		}

		itemIcon.SetItemWithStandardScaling(item); //Create new item in m_itemHolder

		if (backgroundImage != null) {
			backgroundImage.color = Color.clear;
		}

		itemIcon.Refresh();
	}

	private void CleanupItemHolder(ItemIcon itemHolder, ItemIcon itemIcon) {
		itemIcon.Kill();
	}

	private void ManageInput() {
		// Only player 0 is read. GetButtonUp fires on the frame the button is released, and the
		// HUD then closes the inventory.
		Rewired.Player player = Rewired.ReInput.players.GetPlayer(0);
		if (player != null && player.GetButtonUp(RewiredActions.Default_Chill)) {
			PlayerHud.Instance.ShowInventory(false, true);
		}
	}

    private bool IsCargoSlotOccupied(int slotIdx)
    {
        var cargoButton = GetCargoButtonByIndex(slotIdx);
        // Null for out-of-range or negative indices means unoccupied, so equipment buttons always
        // count as empty here.
        return cargoButton != null && cargoButton.Item != null;
    }
    
	/// <summary>
	/// Only the interact label depends on markedSlot; call this after changing it.
	/// </summary>
	private void Refresh() {
        if (interactLabel != null)
        {
            if (markedSlot.HasValue)
            {
                interactLabel.text = TextMachine.GetUI("inventory_move");
            }
            else
            {
                interactLabel.text = TextMachine.GetUI("inventory_interact");
            }
        }
    }

    private void ShowInventoryFullControls()
    {
        if (inventoryFullControls != null && cachedInv != null) {
            // Shown only when the free cargo space is exactly zero.
            inventoryFullControls.SetActive(cachedInv.CargoFreeSpace == 0);
        }
    }

    private void OnControllerInventoryMovement()
    {
    }

    private void ShakeItem(int cargoIndex)
    {
        // cargoIndex comes from the EquipFailed event and is used directly as a list index.
        ShakeItem(cargoButtons[cargoIndex]);
    }

    private void ShakeItem(ItemIcon itemIcon) {
        if (itemIcon == null || itemIcon.HolderTrf == null) { 
            return;
        }
        // DOTween.Restart returns how many tweens on the holder it restarted. If there are any,
        // that shake is replayed instead of stacking a second sequence.
        if (DOTween.Restart(itemIcon.HolderTrf, true) > 0)
        {
            return;
        }

        // Timeline: a 0.01 s wait, then two 0.1 s punches of 7 units along x with vibrato 3, about
        // 0.21 s in total.
        Sequence seq = DOTween.Sequence();
        seq.AppendInterval(0.01f);
        seq.Append(itemIcon.HolderTrf.DOPunchPosition(new Vector3(7.0f, 0.0f), 0.1f, 3));
        seq.Append(itemIcon.HolderTrf.DOPunchPosition(new Vector3(7.0f, 0.0f), 0.1f, 3));
        // After the punches, the holder goes back to the position recorded in originalPositions.
        seq.OnComplete(() =>
        {
            (itemIcon.HolderTrf as RectTransform).anchoredPosition = originalPositions.GetDefault(itemIcon);
        });
        Audio.PlaySoundAndForget("Ui back");
    }

    /// <summary>
    /// Flies a pooled copy of the item icon from a world position to the cargo button at pos, for
    /// cargo positions only. The copy is parented to the HUD canvas, placed where startPos appears
    /// on screen, and moved to the button's holder over 0.6 s while scaling. Each null check ends
    /// the method before anything is spawned.
    /// </summary>
    public void AnimateCargoToHud(InventoryItem item, Inventory.InventoryPosition pos, Vector3 startPos)
    {
        var localPlayerRec = GameClient.Instance.GetLocalPlayerRecord();
        if (localPlayerRec == null) { return; }

        var cargo = localPlayerRec.currentPlaneRecord.stdInv;
        if (cargo == null) { return; }

        if (pos.location != Inventory.InventoryLocation.Cargo)
        {
            return;
        }
		
        var index = pos.index;
        if (index >= cargoButtons.Count)
        {
            return;
        }
		
        var iconInInv = cargoButtons[index];
        if (iconInInv == null) { return; }

        var canvas = PlayerHud.Instance.canvas;
        if (canvas == null) { return; }

        var itemIconInInv = iconInInv.GetComponent<ItemIcon>();
        if (itemIconInInv == null) { return; }

        // The target is the holder's world position at call time; it does not follow the button if
        // the button moves during the flight.
        var endPos = itemIconInInv.HolderTrf.position;

        // Base scale of 60 per axis. The flight starts at 0.2 of it (12), grows to 180 by
        // mid-flight and ends at 60.
        var scale = Vector3.one * 60f;

        SpawnPool poolInstance = PoolManager.Pools["UI"];
        Transform itemIconPrefab = poolInstance.prefabs["ItemIcon"];

        // Item Icon
        var animationTrf = poolInstance.Spawn(itemIconPrefab);
        ItemIcon animationItemIcon = animationTrf.GetComponent<ItemIcon>();
        animationItemIcon.SetItemWithStandardScaling(item);

        animationTrf.localScale = scale;
        animationTrf.localRotation = Quaternion.AngleAxis(-45, Vector3.left);
        // worldPositionStays false keeps the local scale and rotation just set, now relative to
        // the canvas.
        animationTrf.SetParent(canvas.transform, false);
        animationTrf.name = "AnimateCargoToHud";

        animationTrf.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);

        // Animate
        Vector3 screenPoint = Camera.main.WorldToScreenPoint(startPos);
        // startPos goes to screen space through the main camera and then back to world space
        // through the camera on the canvas's parent, so the copy appears over the world point.
        var canvasCam = canvas.transform.parent.GetComponent<Camera>();
        animationTrf.position = canvasCam.ScreenToWorldPoint(screenPoint);
        animationTrf.localScale = scale*0.2f;

        var moveSeconds = 0.6f;
        animationTrf.DOMove(endPos, moveSeconds).OnComplete(() =>
        {
            // Layer, scale, rotation and parent are reset before despawning, so the pooled
            // instance is reused in a neutral state.
            animationTrf.gameObject.SetLayerOnChildren(StaticLayers.Default);
            animationTrf.localScale = Vector3.one;
            animationTrf.localRotation = Quaternion.identity;
            animationTrf.SetParent(null, false);
            animationItemIcon.Kill();
            poolInstance.Despawn(animationTrf);
        });

        //hack to make the scaling look more organic
        Sequence scaling = DOTween.Sequence();
        // Each half takes 0.3 s, so the grow-then-shrink ends together with the move.
        scaling.Append(animationTrf.DOScale(scale * 3, moveSeconds/2.0f));
        scaling.Append(animationTrf.DOScale(scale, moveSeconds/2.0f));
    }
	
	public static void PlayPickupSFFor(InventoryItem item) {
    
        var comparison = ItemIcon.Compare(item);	//returns an enum (better, worse, same, unusable)

        string sfx;
		// Unusable items share the lower-tier sound; Same and any other result use the
		// current-tier sound.
		switch(comparison) {
            case ItemIcon.ComparisonResultEnum.Better:
                sfx = "Pickup Higher Tier";
                break;
            case ItemIcon.ComparisonResultEnum.Worse:
                sfx = "Pickup Lower Tier";
                break;
            case ItemIcon.ComparisonResultEnum.Unusable:
                sfx = "Pickup Lower Tier";
                break;
            default:
                sfx = "Pickup Current Tier";
                break;
		}

        Audio.PlaySoundAndForget(sfx);
	}

	/// <summary>
	/// Shows the move marker over a cargo button, or hides it for any negative or out-of-range
	/// index.
	/// </summary>
	public void MarkCargoSlotByIndex(int index) {
		ItemIcon icon = null;
		if (index >= 0) {
			icon = GetCargoButtonByIndex(index);
		}

        if (icon == null)
        {
            inventoryMarker.gameObject.SetActive(false);
        }
        else
        {
            inventoryMarker.gameObject.SetActive(true);
            // The button's world position is converted into the marker parent's local space, so
            // the marker lines up however the two are nested.
            inventoryMarker.localPosition = inventoryMarker.parent.InverseTransformPoint(icon.transform.position);
        }
    }

    /// <summary>
    /// Decodes a button index, moves the highlight over that button and remembers the index.
    /// Equipment indices past the end of their list, such as the -200 sentinel (alternative index
    /// 99), leave the highlight and the remembered index as they were.
    /// </summary>
    public void HighlightSlotByIndex(int index) {
		Transform highlightedSlot = null;
        var slotInfo = ButtonIdxToArrayIdx(index);
        int arrayIdx = slotInfo.Item1;
        switch (slotInfo.Item2)
        {
            case Inventory.InventoryLocation.Cargo:
                highlightedSlot = GetCargoButtonByIndex(arrayIdx).transform;
                break;
            case Inventory.InventoryLocation.Equipped:
                highlightedSlot = (arrayIdx >= equipmentButtons.Count) ? null : equipmentButtons[arrayIdx].transform;
                break;
            case Inventory.InventoryLocation.Equipped_Alternative:
                highlightedSlot = (arrayIdx >= equipmentAlternativeButtons.Count) ? null : equipmentAlternativeButtons[arrayIdx].transform;
                break;
            default:
                Jot.Error("Invalid inventory location in highlight slot index", index, arrayIdx, slotInfo.Item2);
                return;
        }

        if (highlightedSlot == null) {
            return;
        }

        inventoryHighlight.gameObject.SetActive(true);
		inventoryHighlight.localPosition = inventoryHighlight.parent.InverseTransformPoint(highlightedSlot.position);
        // Recorded only after a button was found.
        lastInventoryHighlightSlot = index;
    }

    /// <summary>
    /// Central handler for button events, where index is the shared button index. Select shows the
    /// highlight together with the matching item panel or a hint. Deselect hides them and forgets
    /// the highlight. Click either completes a pending move or opens the context menu for an
    /// occupied cargo slot.
    /// </summary>
    public void OnButtonEvent(UGUIEvent evt, int index)
    {
        if (inventoryHighlight == null)
        {
            return;
        }

        if (evt == UGUIEvent.Select)
        {
			// The highlight is hidden first; if the player record or the inventory is missing, the
			// method returns and the highlight stays hidden.
			inventoryHighlight.gameObject.SetActive(false);
            var localPlayerRec = GameClient.Instance.GetLocalPlayerRecord();
            if (localPlayerRec == null || localPlayerRec.currentPlaneRecord == null) { return; }

            var cargo = localPlayerRec.currentPlaneRecord.stdInv;
            if (cargo == null) { return; }

            // The item is read from the live inventory, not from the button's icon.
            InventoryItem item = null;
            var slotInfo = ButtonIdxToArrayIdx(index);
            switch (slotInfo.Item2)
            {
                case Inventory.InventoryLocation.Cargo:
                    // Buttons past the current cargo count map to no item.
                    if (slotInfo.Item1 < cargo.Cargo.Count)
                    {
                        item = cargo.Cargo[slotInfo.Item1];
                    }
                    break;
                case Inventory.InventoryLocation.Equipped:
                {
                    var slotIdx = GetSlotFromIndex(slotInfo.Item1);
                    if (slotIdx != null)
                    {
                        item = cargo.Equipped.GetDefault(slotIdx.Value);
                    }
                    break;
                }

                case Inventory.InventoryLocation.Equipped_Alternative:
                {
                    var slotIdx = GetSlotFromIndex(slotInfo.Item1);
                    if (slotIdx != null)
                    {
                        item = cargo.EquippedAlternative.GetDefault(slotIdx.Value);
                    }
                    break;
                }

                default:
                    Jot.Error("Invalid inventory location in on button event", index, slotInfo.Item1, slotInfo.Item2);
                    break;
            }
            HighlightSlotByIndex(index);

            // For an empty alternative slot with no move pending, the alternative-slot hint is
            // shown instead of an item panel.
            if (item == null && !markedSlot.HasValue &&
                slotInfo.Item2 == Inventory.InventoryLocation.Equipped_Alternative)
            {
                PlayerHud.Instance.CloseItemPanel(this);
                PlayerHud.Instance.ContextMenu.ShowTextOnly(
                    TextMachine.ReplaceInputActions(TextMachine.GetUI("context_menu_inventory_alt_slot_info")),
                    208f);
            }
            else if (item == null || markedSlot.HasValue)
            {
                // For an empty slot, or while a move is pending, both the panel and the menu are
                // closed.
                PlayerHud.Instance.CloseItemPanel(this);
                PlayerHud.Instance.ContextMenu.Close();
            }
            else
            {
                // An occupied slot outside marking mode shows its item panel.
                PlayerHud.Instance.ShowItemPanel(item, this, 1000f);
                PlayerHud.Instance.ContextMenu.Close();
            }
		} else if (evt == UGUIEvent.Deselect) {
			inventoryHighlight.gameObject.SetActive(false);
			PlayerHud.Instance.CloseItemPanel(this);
			PlayerHud.Instance.ContextMenu.CloseIfNotOpenAndFocused();
			// Resetting to the sentinel makes the next OnTakeFocus start from cargo slot 0.
			lastInventoryHighlightSlot = s_invalidSlot;

		} else if (evt == UGUIEvent.Click) {
            if (markedSlot.HasValue)
            {
                //this person already marked a slot, and now wants to move items in cargo
                if (markedSlot.Value != index)
                {
                    // Both values are button indices, which for cargo equal the cargo indices.
                    // Clicking the marked slot itself only cancels the move.
                    PlayerHud.Instance.invInput.SwapItemInCargoSlot(markedSlot.Value, index);
                }
                OnControllerInventoryMovement();

                // The mark is cleared whether or not a swap happened.
                markedSlot = null;
                PlayerHud.Instance.ContextMenu.Close();
                Refresh();
                MarkCargoSlotByIndex(-1);
            }
            else
            {
                // Equipment buttons have negative indices and never count as occupied, so clicking
                // them does nothing when no slot is marked.
                if (IsCargoSlotOccupied(index))
                {
                    // The menu depends on the item. An equippable item with the alternative slot
                    // available gets four options, and other equippable items get three. An
                    // upgrade whose stat has reached its cap gets only drop and mark; anything
                    // else gets use, drop and mark.
                    EquipmentSlot itemEquipmentSlot = GetCargoButtonByIndex(index).Item.slot;
                    bool isItemEquippable = EquipmentSlotHelpers.IsEquippable(itemEquipmentSlot);
                    var localPlayerRec = GameClient.Instance.GetLocalPlayerRecord();
                    // A missing player record passes null player data to the availability check.
                    bool isSecondaryEquipmentAvailable =
                        GameServer.IsAlternativeEquipmentSlotAvailable(itemEquipmentSlot, localPlayerRec == null ? null : localPlayerRec.playerData);
                    if (isItemEquippable && isSecondaryEquipmentAvailable)
                    {
                        // Open the context menu with four options: equip to the main slot, equip to the alternative slot,
                        // drop the item, or mark it
                        PlayerHud.Instance.ContextMenu.Open(TextMachine.GetUI("context_menu_inventory_title"),
                            TextMachine.GetUI("context_menu_inventory_equip"),
                            TextMachine.GetUI("context_menu_inventory_equip_alt"),
                            TextMachine.GetUI("context_menu_inventory_drop"),
                            TextMachine.GetUI("context_menu_inventory_mark"),
                            (UIContextMenu.Result result) =>
                            {
                                // Results are numbered in the order the option texts are passed to
                                // Open, so Option1 means a different action in each menu below.
                                // The handler runs later, when the menu reports a choice, and uses
                                // the captured index.
                                switch (result)
                                {
                                    case UIContextMenu.Result.Option0:
                                        if (PlayerHud.Instance.invInput.EquipItemInCargoSlot(index, false))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option1:
                                        if (PlayerHud.Instance.invInput.EquipItemInCargoSlot(index, true))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option2:
                                        if (PlayerHud.Instance.invInput.DropItemInCargoSlot(index))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option3:
                                        markedSlot = index;
                                        Refresh();
                                        MarkCargoSlotByIndex(index);
                                        OnControllerInventoryMovement();
                                        break;
                                }
                            });
                    }
                    else if (isItemEquippable && !isSecondaryEquipmentAvailable)
                    {
                        // Open the context menu with three options: equip to the main slot, drop the item, or mark it
                        PlayerHud.Instance.ContextMenu.Open(
                            TextMachine.GetUI("context_menu_inventory_title"),
                            TextMachine.GetUI("context_menu_inventory_equip"),
                            TextMachine.GetUI("context_menu_inventory_drop"),
                            TextMachine.GetUI("context_menu_inventory_mark"),
                            (UIContextMenu.Result result) =>
                            {
                                // Here Option1 is drop, because the alternative-slot option is
                                // absent.
                                switch (result)
                                {
                                    case UIContextMenu.Result.Option0:
                                        if (PlayerHud.Instance.invInput.EquipItemInCargoSlot(index, false))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option1:
                                        if (PlayerHud.Instance.invInput.DropItemInCargoSlot(index))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option2:
                                        markedSlot = index;
                                        Refresh();
                                        MarkCargoSlotByIndex(index);
                                        OnControllerInventoryMovement();
                                        break;
                                }
                            });
                    }
                    else if (GetCargoButtonByIndex(index) != null
                        && GetCargoButtonByIndex(index).Item != null
                        && localPlayerRec != null
                        && localPlayerRec.currentPlaneRecord != null
                        && localPlayerRec.currentPlaneRecord.playerClassConfig != null
                        && GetCargoButtonByIndex(index).Item.IsUpgrade()
                        && localPlayerRec.currentPlaneRecord.ClientGetUpgradeCapUsed(
                            GetCargoButtonByIndex(index).Item.GetStatIDOfUpgrade()) >= localPlayerRec.currentPlaneRecord.playerClassConfig.GetUpgradeCap(GetCargoButtonByIndex(index).Item.GetStatIDOfUpgrade()))
                    {
                        // Open the context menu with two options, one where the item is deleted and the other whre the item is marked
                        PlayerHud.Instance.ContextMenu.Open(
                            TextMachine.GetUI("context_menu_inventory_title"),
                            TextMachine.GetUI("context_menu_inventory_drop"),
                            TextMachine.GetUI("context_menu_inventory_mark"),
                            (UIContextMenu.Result result) =>
                            {
                                // Only reached for non-equippable upgrades whose used count for
                                // their stat is at least the class cap, so use is not offered.
                                switch (result)
                                {
                                    case UIContextMenu.Result.Option0:
                                        if (PlayerHud.Instance.invInput.DropItemInCargoSlot(index))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option1:
                                        markedSlot = index;
                                        Refresh();
                                        MarkCargoSlotByIndex(index);
                                        OnControllerInventoryMovement();
                                        break;
                                }
                            });
                    }
                    else
                    {
                        // Open the context menu with three options: use the item, drop it, or mark it
                        PlayerHud.Instance.ContextMenu.Open(
                            TextMachine.GetUI("context_menu_inventory_title"),
                            TextMachine.GetUI("context_menu_inventory_use"),
                            TextMachine.GetUI("context_menu_inventory_drop"),
                            TextMachine.GetUI("context_menu_inventory_mark"),
                            (UIContextMenu.Result result) =>
                            {
                                // Use goes through the same call as equipping to the main slot.
                                switch (result)
                                {
                                    case UIContextMenu.Result.Option0:
                                        if (PlayerHud.Instance.invInput.EquipItemInCargoSlot(index, false))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option1:
                                        if (PlayerHud.Instance.invInput.DropItemInCargoSlot(index))
                                        {
                                            OnControllerInventoryMovement();
                                        }
                                        break;
                                    case UIContextMenu.Result.Option2:
                                        markedSlot = index;
                                        Refresh();
                                        MarkCargoSlotByIndex(index);
                                        OnControllerInventoryMovement();
                                        break;
                                }
                            });
                    }
                }
            }
		}
	}

    public void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        // The index is the one given to this button by Setup in Awake or SetupCargoButtons.
        OnButtonEvent(UGUIEvent.Select, obj.GetComponent<UGUIBase>().Index);
	}

    public void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
    {
        OnButtonEvent(UGUIEvent.Deselect, obj.GetComponent<UGUIBase>().Index);
    }

    public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData) {
        // A main click goes through OnButtonEvent; an alternate click drops the item directly,
        // without a menu.
        if (clickType == UICoreClickType.Main) {
            OnButtonEvent(UGUIEvent.Click, obj.GetComponent<UGUIBase>().Index);
        } else if (clickType == UICoreClickType.Alternate) {
            DropCargoItem(obj);
        }
    }

    /// <summary>
    /// Only cargo buttons drop anything; equipment buttons decode to another location and are
    /// ignored.
    /// </summary>
    private void DropCargoItem(UICoreControl obj) {
        int index = obj.GetComponent<UGUIBase>().Index;
        var slotInfo = ButtonIdxToArrayIdx(index);
        if (slotInfo.Item2 == Inventory.InventoryLocation.Cargo && PlayerHud.Instance.invInput.DropItemInCargoSlot(slotInfo.Item1))
        {
            OnControllerInventoryMovement();
        }
    }

    public void OnCoreCancel(UICoreControl obj, BaseEventData baseEventData)
    {
        // Also used as the chill navigation cancel callback, which passes null for both arguments.
        PlayerHud.Instance.ShowInventory(false, true);
    }


    /**
     * Exchanges two items in the cargo.
     * @param srcIdx Button/cargo index of the item to drop
     * @param dstIdx Button/cargo index of where the item was dragged and dropped onto.
     * @param isDryRun If true, the function will return whether this could succeed,
     *                 but won't actually perform the action
     * @return Whether the exchange is possible
     */
    private bool ExchangeItemsByIndex(int srcIdx, int dstIdx, bool isDryRun)
    {
        var srcArrIdxAndLocation = ButtonIdxToArrayIdx(srcIdx);
        var dstArrIdxAndLocation = ButtonIdxToArrayIdx(dstIdx);

        // Cargo to cargo always succeeds; button and cargo indices are equal here, so they are
        // passed straight to the swap.
        if (srcArrIdxAndLocation.Item2 == Inventory.InventoryLocation.Cargo
            && dstArrIdxAndLocation.Item2 == Inventory.InventoryLocation.Cargo)
        {
            if (!isDryRun)
            {
                PlayerHud.Instance.invInput.SwapItemInCargoSlot(srcIdx, dstIdx);
            }
            return true;
        }

        if (srcArrIdxAndLocation.Item2 == Inventory.InventoryLocation.Cargo
            && (dstArrIdxAndLocation.Item2 == Inventory.InventoryLocation.Equipped
                || dstArrIdxAndLocation.Item2 == Inventory.InventoryLocation.Equipped_Alternative))
        {
            var itemEquipmentSlot = GetCargoButtonByIndex(srcIdx).Item.slot;
            if (IsCargoSlotOccupied(srcArrIdxAndLocation.Item1))
            {
                var localPlayerRec = GameClient.Instance.GetLocalPlayerRecord();
                bool isSecondaryEquipmentAvailable =
                    GameServer.IsAlternativeEquipmentSlotAvailable(itemEquipmentSlot, localPlayerRec == null ? null : localPlayerRec.playerData);
                bool isTryingToEquipToAlternative = dstArrIdxAndLocation.Item2 == Inventory.InventoryLocation.Equipped_Alternative;
                
                // Return if the destination is not the same slot than that the item can be equipped to.
                var itemDropSlot = GetEquipmentSlotFromButtonIdx(dstIdx);
                // The drop target must be the slot the item belongs to. A cargo Engine item
                // dropped on -3 decodes to Engine and is accepted; dropped on -1 (MainGun), it is
                // refused.
                if (!itemDropSlot.HasValue || itemDropSlot.Value != itemEquipmentSlot) { return false; }
                
                // A drop on an alternative button, such as -103 for Engine, equips there only when
                // the server rule allows it; otherwise the method falls through to false.
                if (isSecondaryEquipmentAvailable && isTryingToEquipToAlternative)
                {
                    if (!isDryRun)
                    {
                        PlayerHud.Instance.invInput.EquipItemInCargoSlot(srcArrIdxAndLocation.Item1, true);
                    }
                    return true;
                }
                else if (!isTryingToEquipToAlternative)
                {
                    if (!isDryRun)
                    {
                        // A main-slot target always succeeds once the slot matches.
                        PlayerHud.Instance.invInput.EquipItemInCargoSlot(srcArrIdxAndLocation.Item1, false);
                    }
                    return true;
                }
            }
        }

        // Equipment sources, drops from equipment to cargo, and every refused case end here.
        return false;
    }

    public void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData baseEventData) {
		// Any exception from the index lookups or the exchange is logged as a warning and not
		// rethrown.
		try {
            int draggedIndex = draggedControl.GetComponent<UGUIBase>().Index;
            int targetIndex = obj.GetComponent<UGUIBase>().Index;
            ExchangeItemsByIndex(draggedIndex, targetIndex, false);
        } catch (Exception e) {
            Jot.Warn("Drag'n'drop failed", e.Message, e.StackTrace);
        }
    }

    /**
     * Called when an item is grabbed in an invslot.
     */
    public void OnCoreBeginDrag(UICoreControl obj, PointerEventData eventData) {
        // The in-world drop zone is shown only while dragging; OnCoreEndDrag hides it again.
        if (InWorldDropZone != null) {
            InWorldDropZone.SetActive(true);
        }

        // Remembered for IsValidDrop; the floating DraggingItem gets a copy of its item and
        // follows the pointer.
        draggedItem = obj.GetComponent<ItemIcon>();
        DraggingItem.SetItemWithStandardScaling(draggedItem.Item);
        SetDraggingItemPosition(DraggingItem, eventData);
        DraggingItem.gameObject.SetActive(true);

        PlayerHud.Instance.CloseItemPanel(this);
    }

    public void OnCoreDrag(UICoreControl obj, PointerEventData eventData) {
        SetDraggingItemPosition(DraggingItem, eventData);
        // Validity is checked again only when the pointer enters a different slot; see
        // TryToHighlightDrop.
        TryToHighlightDrop(
            ref highlightedDropSlot,
            eventData.pointerEnter,
            IsValidDrop);
    }

    public void OnCoreEndDrag(UICoreControl obj, PointerEventData eventData) {
        if (DraggingItem != null) {
            DraggingItem.gameObject.SetActive(false);
            DraggingItem.Kill();
        }
        // Passing no object clears any remaining drop highlight.
        TryToHighlightDrop(
            ref highlightedDropSlot,
            null,
            IsValidDrop);

        // The zone is hidden before the check, which compares the pointer's recorded enter object
        // instead of making a new raycast. Releasing over the zone drops the dragged item in the
        // same way as an alternate click.
        if (InWorldDropZone != null)
        {
            InWorldDropZone.SetActive(false);
            // if the player stops dragging while on the in world drop zone then just drop the item
            if (eventData != null && eventData.pointerEnter != null && eventData.pointerEnter.gameObject == InWorldDropZone)
            {
                DropCargoItem(obj);
            }
        }
    }

    /**
     * Returns whether the item being dragged can be dropped onto the given slot.
     */
    private bool IsValidDrop(UICoreInvSlot slot) {
        // A dry run of ExchangeItemsByIndex, so validity follows the same rules as the real drop;
        // any exception counts as invalid.
        try {
            int draggedIndex = draggedItem.GetComponent<UGUIBase>().Index;
            int targetIndex = slot.GetComponent<UGUIBase>().Index;
            return ExchangeItemsByIndex(draggedIndex, targetIndex, true);
        } catch (Exception e) {
            Jot.Warn("Drag'n'drop check failed", e.Message, e.StackTrace);
            return false;
        }
    }


    /**
     * Set the static global drop highlight to the given object
     * and the corresponding isValidDrop for that control
     */
    public static void TryToHighlightDrop(
            ref UICoreInvSlot highlightedDropSlot,
            GameObject obj,
            Func<UICoreInvSlot, bool> isValidDrop) {
        // GetComponentInParent means that pointing at any child of a slot counts as that slot;
        // null objects, or objects with no slot, give null.
        UICoreInvSlot newSlot = null;
        if (obj != null) {
        	newSlot = obj.GetComponentInParent<UICoreInvSlot>();
        }

        // For an unchanged target nothing is computed again, so validity is checked once per slot
        // entered rather than on every drag frame.
        if (newSlot == highlightedDropSlot) {
            return;
        }

        // The three branches cover entering, leaving and switching slots. The old slot's highlight
        // is always cleared before a new one is set, so at most one slot is highlighted.
        if (newSlot != null && highlightedDropSlot == null) {
            highlightedDropSlot = newSlot;
            highlightedDropSlot.IsDropHighlighted = isValidDrop(newSlot);
        }
        else if (newSlot == null && highlightedDropSlot != null) {
            highlightedDropSlot.IsDropHighlighted = false;
            highlightedDropSlot = null;
        }
        else if (newSlot != null && highlightedDropSlot != null) {
            highlightedDropSlot.IsDropHighlighted = false;
            highlightedDropSlot = newSlot;
            highlightedDropSlot.IsDropHighlighted = isValidDrop(newSlot);
        }
    }

    /**
     * Sets the dragging item's position to that of the drag pointer.
     */
    public static void SetDraggingItemPosition(ItemIcon draggingItem, PointerEventData eventData) {
        Vector2 pos;
        var parentRect = draggingItem.transform.parent as RectTransform;
        // Converts the pointer's screen position into the parent rect's local space using the
        // event's camera, then back into world space, so the floating icon sits under the pointer.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parentRect,
            eventData.position,
            eventData.enterEventCamera,
            out pos);
        draggingItem.transform.position = parentRect.TransformPoint(pos);
    }

}
