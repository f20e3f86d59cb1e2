/*
 * Shows the player's storage cargo beside the current plane's cargo in a left-side menu list, and
 * lets the player filter and sort the storage column and move items between the two inventories.
 * Items move through a context menu, a two-step "move" mode, or drag and drop, and each move goes
 * out as a request on a client-to-server transport. Init must run first: it creates the lists and
 * the transport, records the original sizes, subscribes to both inventories' add and remove
 * events, and builds the first view. Those event handlers queue at most one redisplay, deferred by
 * one frame, through a single stored coroutine. The display state decides what the cancel button
 * does.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


/// <summary>
/// Every entry, whether header button, toggle or item slot, is addressed by its insertion index
/// through the base list's InsertItemFromPrefab, GetItemAtIndex and SelectItemAtIndex, so index
/// order must match build order.
/// </summary>
public class UGUIStorage : UGUILeftMenuList {

  /// <summary>
  /// OnButtonCancel reads this. Both inventory states close the menu, while FilterSetup goes back
  /// to the inventory view.
  /// </summary>
  public enum StorageDisplayState {
    InventorySelection,
    StorageInventory,
    PlaneInventory,
    FilterSetup
  }

  /// <summary>
  /// Each value is a separate bit, so several can be set at once. The type bits widen the result
  /// (OR), and CurrentClass narrows it (AND), as GetFilteredInventory shows.
  /// </summary>
  [Flags]public enum StorageFilter {
    None = 0,
    CurrentClass = 1<<0,
    Weapon = 1<<1,
    Armor = 1<<2,
    Engine = 1<<3,
    SecondaryAbility = 1<<4,
    Consumable = 1<<5,
    Upgrade = 1<<6,
  }

  const int staticItemCount = 0;


  /// <summary>
  /// Sort and swap requests go through here. The view is not redrawn after these calls but from the
  /// inventory add and remove handlers.
  /// </summary>
  Inventory.ClientToServerTransport transport;

  /// <summary>
  /// Init overwrites this. While it is non-null, DisplayInventory adds the buy entry and sends the
  /// enter-store message on each full rebuild.
  /// </summary>
  private string storeId = "store_storage";


  private StorageDisplayState storageDisplayState;

  /// <summary>
  /// Non-null means a redisplay is already queued. This keeps several inventory events in one frame
  /// down to one DisplayInventory call.
  /// </summary>
  private Coroutine refreshCoroutine;

  private Inventory.StandardInventory storageInventory;
  private Inventory.StandardInventory planeInventory;

  /// <summary>
  /// DisplayInventory compares the current values with the previous ones to decide whether to
  /// rebuild every widget or reuse the existing ones. It then copies current into previous.
  /// </summary>
  private Inventory.InventorySortType currentSort;
  private Inventory.InventorySortType previousSort;
  private StorageFilter currentFilter;
  private StorageFilter previousFilter;

  /// <summary>
  /// Every bit except CurrentClass. A non-zero AND with a filter shows that at least one item type
  /// was picked.
  /// </summary>
  private StorageFilter typeFilters =
    StorageFilter.Weapon |
    StorageFilter.Armor |
    StorageFilter.Engine |
    StorageFilter.SecondaryAbility |
    StorageFilter.Consumable |
    StorageFilter.Upgrade
  ;

  /// <summary>
  /// Maps each toggle in the filter setup view to the bit or sort it controls. Both maps are
  /// cleared and refilled whenever that view is built, and OnCoreClick looks clicked toggles up
  /// here.
  /// </summary>
  private Dictionary<UGUIToggleItem, StorageFilter> toggleFilters;
  private Dictionary<UGUIToggleItem, Inventory.InventorySortType> toggleSorts;

  /// <summary>
  /// Width used for the filter setup view. The inventory view goes back to originalSize.
  /// </summary>
  private float standardWidth = 352;
  private RectTransform myRectTransform;

  private RectTransform scrollParent;
  /// <summary>
  /// x holds this menu's own width. y is reused to hold the scroll parent's original width, not a
  /// height, and is passed as SetWidth's second argument.
  /// </summary>
  private Vector2 originalSize;

  /// <summary>
  /// Index of the last item button chosen, or -1 for none. With a sort active, DisplayInventory
  /// selects this index again after a redisplay.
  /// </summary>
  private int previousSelection;

  /// <summary>
  /// A non-null moveInventory means "move" mode: the next chosen item button becomes the
  /// destination of MoveItem for the item at movePosition.
  /// </summary>
  private Inventory.StandardInventory moveInventory;
  private Inventory.InventoryPosition movePosition;

  private const float moveTextPopupOffset = 6.0f;

  [Header("Layout Elements")]
  public RectTransform navigationArea;
  public RectTransform itemSlots;
  public RectTransform rightItemSlots;
  public Text leftInventoryTitle;
  public Text rightInventoryTitle;

  public RectTransform footerArea;

  [Header("Prefabs")]
  public RectTransform listButtonPrefab;
  public RectTransform itemSlotPrefab;
  public RectTransform toggleButtonPrefab;
  public ItemIcon DraggingItem;

  private Vector3 beginDragLocalPosition;
  private float draggingPositionFactor;
  /// <summary>
  /// Icon the current drag started on. IsValidDrop reads it as the source of the drop test.
  /// </summary>
  private ItemIcon draggedItem;
  /// <summary>
  /// Passed by ref so the drop-highlight helper can track the highlighted slot across drag events.
  /// The end-drag call passes a null target.
  /// </summary>
  private UICoreInvSlot highlightedDropSlot;

  /// <summary>
  /// The order matters. base.Init has to run before LeftMenu is used, toggledThisFrame has to exist
  /// before any toggle is made or LateUpdate runs, and the sizes have to be read before the first
  /// SetWidth changes them.
  /// </summary>
  public void Init(UGUIGenericLeftMenu leftMenu, string _storeId) {
    sfxOpen = "UI rebelcity_enter_storage";
    sfxClose = "UI rebelcity_exit_all";

    base.Init(leftMenu);
    storeId = _storeId;

    toggledThisFrame = new List<UGUIToggleItem>();

    transport = new Inventory.ClientToServerTransport();

    myRectTransform = gameObject.GetComponent <RectTransform>();
    // ScrollContent may be null. scrollParent then stays null and SetWidth resizes only this
    // transform.
    if (LeftMenu.ScrollContent != null ) {
      scrollParent = LeftMenu.ScrollContent.parent.GetComponent<RectTransform>();
    }

    originalSize = myRectTransform.sizeDelta;
    if (scrollParent != null) {
      originalSize.y = scrollParent.sizeDelta.x;
    }

    PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
    planeInventory = player.currentPlaneRecord.stdInv;
    storageInventory = player.playerData.storageInv;
    moveInventory = null;

    #region event handlers

    // Both inventories share one handler per event. The handlers get the raising inventory as an
    // argument and tell the two apart by comparing it with the fields.
    planeInventory.OnAddItem += OnInventoryAddItem;
    storageInventory.OnAddItem += OnInventoryAddItem;

    planeInventory.OnRemoveItem += OnInventoryRemoveItem;
    storageInventory.OnRemoveItem += OnInventoryRemoveItem;
    #endregion

    previousSelection = -1;

    LeftMenu.TitleText = TextMachine.GetStoreName(_storeId);

    ShowAdvanceButton();
    LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
    LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_close");

    // Undoes Init when the menu closes. It removes the same method groups that were added, so no
    // inventory event reaches this menu afterwards.
    OnClose += () => {
      ClearWidgets();
      PlayerHud.Instance.itemSubmenu.PutAway();
      PlayerHud.Instance.CloseItemPanel(this);
      InventoryNotificationManager.Instance.OnlyShowTypes.Clear();

      planeInventory.OnAddItem -= OnInventoryAddItem;
      storageInventory.OnAddItem -= OnInventoryAddItem;

      planeInventory.OnRemoveItem -= OnInventoryRemoveItem;
      storageInventory.OnRemoveItem -= OnInventoryRemoveItem;
    };

    currentSort = Inventory.InventorySortType.None;
    currentFilter = StorageFilter.None;
    toggleFilters = new Dictionary<UGUIToggleItem, StorageFilter>();
    toggleSorts = new Dictionary<UGUIToggleItem, Inventory.InventorySortType>();

    storageDisplayState = StorageDisplayState.StorageInventory;

    // forceClear makes the first display build every widget and send the enter-store message.
    DisplayInventory(storageInventory, planeInventory, true);

    // A used count of zero or less means storage is empty, and only then is the intro line spoken.
    if (storageInventory.CargoUsedCount <= 0)
      GameClient.Instance.ShowBarkSpeech("storage_intro", "sergeant");
  }

  #region inventory display code

  /// <summary>
  /// Rebuilds the list as two sort toggles, seven filter toggles, a reset button and an apply
  /// button. Each one is set up with ItemCount - 1 right after it is inserted, so its index is its
  /// list position, for example 0 and 1 for the sort toggles and 9 for reset if the list starts
  /// empty. Move mode is left here as well.
  /// </summary>
  private void DisplayFilterSetupOptions() {

    ClearWidgets();
    toggleFilters.Clear();
    toggleSorts.Clear();

    moveInventory = null;

    SetWidth(standardWidth, standardWidth);
    HideAdvanceButton();
    HideAlternateButton();

    LeftMenu.TitleText = TextMachine.GetUI("title_inventory_filtering");
    LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");
    leftInventoryTitle.gameObject.SetActive(false);
    rightInventoryTitle.gameObject.SetActive(false);

    {
      string nameSort = TextMachine.GetUI("storage_menu_sort_by");
      // Each toggle starts switched on when its sort or bit is already active, so reopening the
      // view shows the current settings.
      toggleSorts.Add(MakeToggleButton(string.Format(nameSort, TextMachine.GetUI("menu_type")), toggleButtonPrefab, (currentSort == Inventory.InventorySortType.Type)), Inventory.InventorySortType.Type);
      toggleSorts.Add(MakeToggleButton(string.Format(nameSort, TextMachine.GetUI("menu_tier")), toggleButtonPrefab, (currentSort == Inventory.InventorySortType.Tier)), Inventory.InventorySortType.Tier);
    }

    {
      string nameFilter = TextMachine.GetUI("storage_menu_filter_by");
      toggleFilters.Add(MakeToggleButton(string.Format(nameFilter, TextMachine.GetUI("storage_menu_filter_current_class")), toggleButtonPrefab, (currentFilter & StorageFilter.CurrentClass) > 0), StorageFilter.CurrentClass);
      toggleFilters.Add(MakeToggleButton(string.Format(nameFilter, TextMachine.GetUI("item_info_gun")), toggleButtonPrefab, (currentFilter & StorageFilter.Weapon) > 0), StorageFilter.Weapon);
      toggleFilters.Add(MakeToggleButton(string.Format(nameFilter, TextMachine.GetUI("item_info_armor")), toggleButtonPrefab, (currentFilter & StorageFilter.Armor) > 0), StorageFilter.Armor);
      toggleFilters.Add(MakeToggleButton(string.Format(nameFilter, TextMachine.GetUI("item_info_engine")), toggleButtonPrefab, (currentFilter & StorageFilter.Engine) > 0), StorageFilter.Engine);
      toggleFilters.Add(MakeToggleButton(string.Format(nameFilter, TextMachine.GetUI("item_info_cloud")), toggleButtonPrefab, (currentFilter & StorageFilter.SecondaryAbility) > 0), StorageFilter.SecondaryAbility);
      toggleFilters.Add(MakeToggleButton(string.Format(nameFilter, TextMachine.GetUI("item_info_consumable")), toggleButtonPrefab, (currentFilter & StorageFilter.Consumable) > 0), StorageFilter.Consumable);
      toggleFilters.Add(MakeToggleButton(string.Format(nameFilter, TextMachine.GetUI("item_info_upgrade")), toggleButtonPrefab, (currentFilter & StorageFilter.Upgrade) > 0), StorageFilter.Upgrade);
    }

    //reset filters
    {
      // ResetFilters only changes state and toggle visuals. The list is rebuilt with the new
      // settings when cancel goes back to the inventory view.
      UGUIButtonItem resetButton = InsertItemFromPrefab(listButtonPrefab, navigationArea).GetComponent<UGUIButtonItem>();
      resetButton.Setup(ItemCount - 1, TextMachine.GetUI("login_reset"), TextMachine.GetUI("storage_menu_filter_clear"), ResetFilters);
    }

    //apply sort button
    {
      UGUIButtonItem resetButton = InsertItemFromPrefab(listButtonPrefab, navigationArea).GetComponent<UGUIButtonItem>();
      // TestApplySort asks for confirmation before the server is asked to reorder anything.
      resetButton.Setup(ItemCount - 1, TextMachine.GetUI("storage_menu_apply_sort"), TextMachine.GetUI("storage_menu_apply_sort_desc"), TestApplySort);
    }

    // Index 0 is the first sort toggle.
    SelectItemAtIndex(0);

    storageDisplayState = StorageDisplayState.FilterSetup;

    UpdateNavigation();
  }

  /// <summary>
  /// Builds the inventory view in index order: an optional buy button, the filter summary button,
  /// plane cargo slots in the right column, then the filtered storage slots in the left column.
  /// When forceClear is false and neither filter nor sort changed, the header buttons are not
  /// recreated but idx still counts them, and MakeInventoryItem reuses the slot already at each
  /// index. The highlight position picks which entry ends up selected.
  /// </summary>
  private void DisplayInventory(Inventory.StandardInventory sourceInventory, Inventory.StandardInventory switchInventory, bool forceClear = false, Inventory.InventoryPosition highlight = default(Inventory.InventoryPosition)) {
    bool clearWidgets = true;
    // if any of these are set, the view needs to be cleared to get picked up properly
    if (forceClear || currentFilter != previousFilter || currentSort != previousSort) {
      ClearWidgets();
    } else {
      clearWidgets = false;
    }
    SetWidth(originalSize.x, originalSize.y);
    HideAlternateButton();

    // This display replaces any queued refresh, so that refresh is stopped to avoid a second
    // redraw.
    if (refreshCoroutine != null)
      StopCoroutine(refreshCoroutine);
    refreshCoroutine = null;

    previousFilter = currentFilter;
    previousSort = currentSort;

    LeftMenu.TitleText = TextMachine.GetUI("title_inventory");
    LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
    LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_back");

    leftInventoryTitle.gameObject.SetActive(true);
    // The title key is built from the owner enum's name in lower case.
    leftInventoryTitle.text = TextMachine.GetUI("title_inventory_short_" + storageInventory.Owner.ToString().ToLower());
    rightInventoryTitle.gameObject.SetActive(true);
    rightInventoryTitle.text = TextMachine.GetUI("title_inventory_short_" + planeInventory.Owner.ToString().ToLower());

    int idx = 0;

    #region inventory stuff
    List<Inventory.InventoryPosition> filteredInventory = GetFilteredInventory(storageInventory, currentFilter, currentSort);

    //display a button to label the shop area (if we're at a store we should show the "top level" menu)
    if (storeId != null) {
      if (clearWidgets) {
        // Sent only on a full rebuild, never on a refresh that reuses widgets.
        GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerEnterStore(storeId));
        UGUIButtonItem item;
        item = InsertItemFromPrefab(listButtonPrefab, footerArea).GetComponent<UGUIButtonItem>();
        item.Setup(idx, TextMachine.GetUI("storage_menu_title_buy"), TextMachine.GetUI("storage_menu_description_buy"), OnBuyMenuSelected);

        UGUIBase buyItemInput = item.gameObject.GetComponent<UGUIBase>();
        buyItemInput.Setup(idx, OnBuyMenuSelected);
      }
      // Advanced even without a rebuild, so later indexes still line up with the kept widgets.
      idx++;
    }


    // The summary text lists the sort and then the filters. For example, a Tier sort with
    // Weapon|Armor gives sort+tier, spacer, filter label, gun, spacer, armor. Any sort other than
    // Tier is shown as type.
    UGUIButtonItem idxChangeResetButton;
    if (clearWidgets) {
      idxChangeResetButton = InsertItemFromPrefab(listButtonPrefab, navigationArea).GetComponent<UGUIButtonItem>();

      StringBuilder sb = new StringBuilder();
      string spacer = TextMachine.GetUI("storage_menu_filter_spacer");
      string sortString = TextMachine.GetUI("storage_menu_sort");

      if (currentSort != Inventory.InventorySortType.None) {
        sb.Append(currentSort != Inventory.InventorySortType.Tier ? sortString + TextMachine.GetUI("menu_type") : sortString + TextMachine.GetUI("menu_tier"));
      }
      if (currentFilter != StorageFilter.None) {
        if (currentSort != Inventory.InventorySortType.None) {
          sb.Append(spacer);
        }
        sb.Append(TextMachine.GetUI("storage_menu_filter"));

        int count = 0;
        if ((currentFilter & StorageFilter.CurrentClass) > 0) {
          sb.Append(TextMachine.GetUI("storage_menu_filter_class"));
          count++;
        }
        if ((currentFilter & StorageFilter.Weapon) > 0) {
          // count makes the spacer go only between names, never in front of the first one.
          sb.Append(count > 0 ? spacer : string.Empty);
          sb.Append(TextMachine.GetUI("item_info_gun"));
          count++;
        }
        if ((currentFilter & StorageFilter.Armor) > 0) {
          sb.Append(count > 0 ? spacer : string.Empty);
          sb.Append(TextMachine.GetUI("item_info_armor"));
          count++;
        }
        if ((currentFilter & StorageFilter.Engine) > 0) {
          sb.Append(count > 0 ? spacer : string.Empty);
          sb.Append(TextMachine.GetUI("item_info_engine"));
          count++;
        }
        if ((currentFilter & StorageFilter.SecondaryAbility) > 0) {
          sb.Append(count > 0 ? spacer : string.Empty);
          sb.Append(TextMachine.GetUI("item_info_cloud"));
          count++;
        }
        if ((currentFilter & StorageFilter.Consumable) > 0) {
          sb.Append(count > 0 ? spacer : string.Empty);
          sb.Append(TextMachine.GetUI("item_info_consumable"));
          count++;
        }
        if ((currentFilter & StorageFilter.Upgrade) > 0) {
          sb.Append(count > 0 ? spacer : string.Empty);
          sb.Append(TextMachine.GetUI("item_info_upgrade"));
          count++;
        }
      }
      idxChangeResetButton.Setup(idx, TextMachine.GetUI("storage_menu_sorting_plus_filters"), sb.ToString(), OnFilterSetupSelected);

      UGUIBase item = idxChangeResetButton.gameObject.GetComponent<UGUIBase>();
      item.Setup(idx, OnFilterSetupSelected);
    }
    idx++;

    // A value of 0 means no match yet. Index 0 is always a header entry, never a slot.
    int indexToSelect = 0;
    Inventory.InventoryPosition pos;
    //fill plane cargo first
    pos = Inventory.InventoryPosition.FirstIn(Inventory.InventoryLocation.Cargo);
    while (pos.IsValid) {
      MakeInventoryItem(idx, planeInventory, pos, rightItemSlots);

      // A plane highlight can only match here, because plane cargo is listed unfiltered.
      if (sourceInventory == planeInventory) {
        if (highlight.IsValid && pos == highlight) {
          indexToSelect = idx;
        }
      }

      idx++;
      pos = planeInventory.NextAfter(pos);
    }

    //if the item is new, and we're sorted by type (the default), the selection location is the first item
    if (indexToSelect == 0)
      indexToSelect = idx;

    // True when the highlighted position is not in the filtered list, for example after its item
    // was removed or filtered out. The selection then falls to the entry that follows it.
    bool highlightIsntBuyable = !filteredInventory.Contains(highlight);

    //sort and fill visible inventory
    for (int i = 0; i < filteredInventory.Count; ++i) {
      MakeInventoryItem(idx, storageInventory, filteredInventory[i], itemSlots);

      if (sourceInventory == storageInventory) {
        if (!highlightIsntBuyable) {
          if (highlight.IsValid && filteredInventory[i] == highlight) {
            indexToSelect = idx;
          }
        } else if (highlight.IsValid) {
          // Picks the first entry whose index passes the highlight while the one before it is
          // still below. Example: entries at indices 3, 5 and 8 with highlight 6 select the entry
          // for 8.
          Inventory.InventoryPosition invSlot = filteredInventory[i];
          if (invSlot.index > highlight.index) {
            if (i == 0) {
              indexToSelect = idx;
            } else {
              Inventory.InventoryPosition prevInvSlot = filteredInventory[i - 1];
              if (prevInvSlot.index < highlight.index) {
                indexToSelect = idx;
              }
            }
          }
        }
      }
      idx++;
    }

    if (sourceInventory == storageInventory) {
      // With a sort active, the last chosen index is kept. When it is greater than idx it becomes
      // idx - 1, the last entry.
      if (currentSort != Inventory.InventorySortType.None && previousSelection > -1) {
        indexToSelect = previousSelection;
        if (indexToSelect > idx) {
          indexToSelect = idx - 1;
        }
      } else if (highlight.IsValid && filteredInventory.Count > 0) {
        // Highlight past the last listed index selects the last entry. Example: entries 3, 5 and 8
        // with highlight 9.
        if (filteredInventory[filteredInventory.Count - 1].index < highlight.index) {
          indexToSelect = idx - 1;
        }
      }
    }

    //if there are any items left over, discard them
    if (currentFilter != StorageFilter.None) {
      // A filter can leave fewer entries than the kept widgets, so entries from idx onward are
      // removed and destroyed.
      if (idx < ItemCount) {
        for (int i = idx; i < ItemCount; ++i) {
          RectTransform item = RemoveAndReturnItemAt(i);
          Destroy(item.gameObject);
        }
      }
    }

    #endregion

    // Runs after every widget exists, so both calls see the final list.
    SelectItemAtIndex(indexToSelect);

    UpdateNavigation();
  }

  /// <summary>
  /// Walks every cargo position. With no filter and no sort, every position is kept, empty ones
  /// included. As soon as either is set, empty positions are dropped. If no type bit is set an item
  /// stays in, and CurrentClass then ANDs in whether the local unit allows the item's tag. Example:
  /// Weapon|CurrentClass keeps only main guns the class allows.
  /// </summary>
  private List<Inventory.InventoryPosition> GetFilteredInventory(Inventory.StandardInventory inventory, StorageFilter filter, Inventory.InventorySortType sort) {
    PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
    // Read only when the CurrentClass bit is set.
    UnitScript myUnitScript = player.entity as UnitScript;
    bool wantsToDisplayItem = false;

    InventoryItem item;
    List<Inventory.InventoryPosition> filteredInventoryList = new List<Inventory.InventoryPosition>();
    Inventory.InventoryPosition pos = Inventory.InventoryPosition.FirstIn(Inventory.InventoryLocation.Cargo);
    while (pos.IsValid) {
      wantsToDisplayItem = true;
      if (filter != StorageFilter.None || sort != Inventory.InventorySortType.None) {
        // with a type filter set, only items matching one of the selected types are displayed
        if ((filter & typeFilters) > 0) {
          // Starts false so that only matching slot types are turned back on by the ORs below.
          wantsToDisplayItem = false;
        }

        item = inventory.Get(pos);
        if (item != null) {
          if ((filter & StorageFilter.Consumable) > 0) {
            wantsToDisplayItem |= item.slot == EquipmentSlot.Consumable || item.slot == EquipmentSlot.ConsumableAction;
          }
          if ((filter & StorageFilter.Armor) > 0) {
            wantsToDisplayItem |= item.slot == EquipmentSlot.Armor;
          }
          if ((filter & StorageFilter.Weapon) > 0) {
            wantsToDisplayItem |= item.slot == EquipmentSlot.MainGun;
          }
          if ((filter & StorageFilter.Engine) > 0) {
            wantsToDisplayItem |= item.slot == EquipmentSlot.Engine;
          }
          if ((filter & StorageFilter.SecondaryAbility) > 0) {
            wantsToDisplayItem |= item.slot == EquipmentSlot.SecondaryAttack;
          }
          if ((filter & StorageFilter.Upgrade) > 0) {
            wantsToDisplayItem |= item.slot == EquipmentSlot.Upgrade || item.slot == EquipmentSlot.UserUpgrade;
          }
          if ((filter & StorageFilter.CurrentClass) > 0) {
            wantsToDisplayItem &= myUnitScript.AllowsItemTag(item.tag);
          }
        } else {
          wantsToDisplayItem = false;
        }
      }

      if (wantsToDisplayItem) {
        filteredInventoryList.Add(pos);
      }

      pos = inventory.NextAfter(pos);
    }

    // Highest tier first. List.Sort is not stable, so items of equal tier may not keep their cargo
    // order.
    if (sort == Inventory.InventorySortType.Tier) {
      filteredInventoryList.Sort((Inventory.InventoryPosition a, Inventory.InventoryPosition b)=> {
        InventoryItem itemA = inventory.Get(a);
        InventoryItem itemB = inventory.Get(b);
        int tierA = -2, tierB = -2;
        if (itemA != null) {
          tierA = itemA.GetTier();
        }
        if (itemB != null) {
          tierB = itemB.GetTier();
        }
        return tierB.CompareTo(tierA);
      });
    }

    // Ascending by the numeric value of the slot enum. As with tiers, equal slots may come out in
    // any order.
    if (sort == Inventory.InventorySortType.Type) {
      filteredInventoryList.Sort((Inventory.InventoryPosition a, Inventory.InventoryPosition b)=> {
        InventoryItem itemA = inventory.Get(a);
        InventoryItem itemB = inventory.Get(b);
        int typeA = 1000, typeB = 1000;
        if (itemA != null) {
          typeA = (int)itemA.slot;
        }
        if (itemB != null) {
          typeB = (int)itemB.slot;
        }
        return typeA.CompareTo(typeB);
      });
    }

    return filteredInventoryList;
  }

  /// <summary>
  /// In move mode a hint replaces the item panel, and a non-null item opens no panel. A null item
  /// always closes the panel.
  /// </summary>
  public void ShowItemInfo(InventoryItem itemToShow, UGUIStorageListButtonItem button = null) {
    PlayerHud.Instance.storePopupUI.Hide();
    LeftMenu.HideTooltip();

    if (moveInventory != null) {
      PlayerHud.Instance.ContextMenu.ShowTextOnly(TextMachine.GetUI("context_menu_inventory_move_info"), moveTextPopupOffset);
    }

    if (itemToShow == null) {
      PlayerHud.Instance.CloseItemPanel(this);

    } else if (moveInventory == null) {
      PlayerHud.Instance.ShowItemPanel(itemToShow, this, 10000);
    }
  }

  #endregion

  #region menu handlers

  /// <summary>
  /// Acts only on a click. It clears all bits and the sort, then sets every toggle to match.
  /// </summary>
  private void ResetFilters(UGUIEvent evt, int selectedItemIndex) {
    PlayerHud.Instance.storePopupUI.Hide();
    LeftMenu.HideTooltip();

    if (evt == UGUIEvent.Click) {
      currentFilter = StorageFilter.None;
      foreach (UGUIToggleItem tog in toggleFilters.Keys) {
        tog.IsToggled = (currentFilter & toggleFilters[tog]) > 0;
      }

      currentSort = Inventory.InventorySortType.None;
      foreach (UGUIToggleItem tog in toggleSorts.Keys) {
        tog.IsToggled = currentSort == toggleSorts[tog];
      }
    }
  }
  /// <summary>
  /// A one-option confirmation menu. Only Option0 goes on to ApplySort, and closing the menu any
  /// other way does nothing.
  /// </summary>
  private void TestApplySort(UGUIEvent evt, int selectedItemIndex) {
    List<string> swap = new List<string>();
    swap.Add(TextMachine.GetUI("storage_menu_apply_sort_affirm"));

    PlayerHud.Instance.ContextMenu.Open(TextMachine.GetUI("storage_menu_apply_sort_popup"), swap.ToArray(), (result) => {
      if (result != UIContextMenu.Result.Option0) return;
      ApplySort(evt, selectedItemIndex);
    }, 208f);
    ItemSubmenu sub = PlayerHud.Instance.itemSubmenu;
    sub.InfoArea.SetActive(true);
  }
  /// <summary>
  /// Asks the server to reorder storage by the chosen sort, then sets the view's sort back to None
  /// so the newly stored order is shown as it is, with all sort toggles off.
  /// </summary>
  private void ApplySort(UGUIEvent evt, int selectedItemIdex) {
    if (currentSort != Inventory.InventorySortType.None) {
      transport.Sort(storageInventory, currentSort);
      currentSort = Inventory.InventorySortType.None;
      foreach (UGUIToggleItem tog in toggleSorts.Keys) {
        tog.IsToggled = currentSort == toggleSorts[tog];
      }
    }
  }

  /// <summary>
  /// A click on the summary button opens the filter setup view.
  /// </summary>
  private void OnFilterSetupSelected(UGUIEvent evt, int selectedItemIndex) {
    PlayerHud.Instance.storePopupUI.Hide();
    LeftMenu.HideTooltip();

    if (evt == UGUIEvent.Click) {
      storageDisplayState = StorageDisplayState.FilterSetup;
      DisplayFilterSetupOptions();
    }
  }

  /// <summary>
  /// Both handlers set the state and redisplay with the matching inventory as the source.
  /// </summary>
  private void OnPermanentMenuSelected(UGUIEvent evt, int selectedItemIndex) {
    PlayerHud.Instance.storePopupUI.Hide();
    LeftMenu.HideTooltip();

    if (evt == UGUIEvent.Click) {
      storageDisplayState = StorageDisplayState.StorageInventory;
      DisplayInventory(storageInventory, planeInventory);
    }
  }

  private void OnPlaneMenuSelected(UGUIEvent evt, int selectedItemIndex) {
    PlayerHud.Instance.storePopupUI.Hide();
    LeftMenu.HideTooltip();

    if (evt == UGUIEvent.Click) {
      storageDisplayState = StorageDisplayState.PlaneInventory;
      DisplayInventory(planeInventory, storageInventory);
    }
  }

  /// <summary>
  /// Uses the first item on the first shelf of this store as the product. haveNecessaries is true
  /// only if that item exists. Click opens the purchase and does a full rebuild on success; Select
  /// shows the price popup and Deselect hides it.
  /// </summary>
  private void OnBuyMenuSelected(UGUIEvent evt, int selectedItemIndex) {
    moveInventory = null;
    SelectItemAtIndex(selectedItemIndex);

    StoreManager smngr = GameClient.Instance.StoreManager;
    StoreSection section = null;
    StoreProduct product = null;
    StoreShelveItem productItem = null;
    bool haveNecessaries = false;

    List<StoreShelve> shelves = smngr.GetShelvesOfStore(storeId);
    if (shelves != null && shelves.Count > 0) {
      StoreShelve shelve = shelves[0];
      if (shelve != null && shelve.items != null && shelve.items.Count > 0) {
        productItem = shelve.items[0];
        product = SBConfig.Instance.storeConfig.GetProduct(productItem.product);
        section = SBConfig.Instance.storeConfig.GetSection(shelve.store_id, shelve.section_id);
        haveNecessaries = true;
      }
    }

    switch (evt) {
      case UGUIEvent.Click: {
          //show the buy menu
          if (haveNecessaries) {
            UGUIStore.ShowBuyRequest(storeId, section, product, productItem, (ok, fault) => {
              if (ok) {
                DisplayInventory(storageInventory, planeInventory, true);
              }
            });
          }
          break;
        }
      case UGUIEvent.Select: {
          ShowItemInfo(null);
          LeftMenu.HideTooltip();
          if (haveNecessaries) {
            PlayerHud.Instance.storePopupUI.Show(storeId, product, productItem.discount, null);
          }
          break;
        }
      case UGUIEvent.Deselect: {
          PlayerHud.Instance.storePopupUI.Hide();
          LeftMenu.HideTooltip();
          break;
        }
      default:
        break;
    }
  }

  /// <summary>
  /// Leaving filter setup forces a rebuild so the new filter and sort take effect. From an
  /// inventory state, the menu closes.
  /// </summary>
  public override void OnButtonCancel() {
    base.OnButtonCancel();
    ShowItemInfo(null);

    switch (storageDisplayState) {
      case StorageDisplayState.PlaneInventory:
      case StorageDisplayState.StorageInventory: {
          PutSelfAway();
          break;
        }
      case StorageDisplayState.FilterSetup: {
          storageDisplayState = StorageDisplayState.StorageInventory;
          DisplayInventory(storageInventory, planeInventory, true);
          break;
        }
      default: {
          break;
        }
    }
  }

  /// <summary>
  /// Shows the panel for the selected slot's item, or closes the panel when the selection is not an
  /// item slot or the slot is empty.
  /// </summary>
  public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData) {
    base.OnCoreSelect(obj, eventData);

    bool showItem = true;

    RectTransform selectedItem = GetSelectedItem();
    if (selectedItem != null) {
      UGUIStorageListButtonItem itemButton = selectedItem.GetComponentInChildren<UGUIStorageListButtonItem>();
      if (itemButton != null && itemButton.Item != null) {
        ShowItemInfo(itemButton.Item, itemButton);
        showItem = false;

      }
    }

    if (showItem) {
      ShowItemInfo(null);
    }
  }

  /// <summary>
  /// Collects toggles handled during the current frame. LateUpdate empties it every frame.
  /// </summary>
  private List<UGUIToggleItem> toggledThisFrame;
  /// <summary>
  /// Main clicks only. Any open context menu is closed and the entry is selected. Then its callback
  /// fires (buttons), its bit or sort flips (toggles), or its item is chosen (slots).
  /// </summary>
  public override void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData) {
    base.OnCoreClick(obj, clickType, eventData);
    if (clickType != UICoreClickType.Main) {
      return;
    }
    int idx = obj.Index;

    if (PlayerHud.Instance.ContextMenu.IsOpen) {
      PlayerHud.Instance.ContextMenu.Close();
    }
    SelectItemAtIndex(idx);

    RectTransform item = GetSelectedItem();
    if (item == null) {
      return;
    }

    UGUIBase input = item.GetComponent<UGUIBase>();
    if (input != null) {
      if (input.HasCallback) {
        input.TriggerCallback(UGUIEvent.Click, idx);
      }
    }

    UGUIToggleItem tog = item.GetComponent<UGUIToggleItem>();
    if (tog != null) {
      if (toggleFilters.ContainsKey(tog)) {
        // XOR flips one bit. Example: Weapon plus a click on Armor gives Weapon|Armor, and a
        // second click gives Weapon again.
        currentFilter ^= toggleFilters[tog];
        tog.IsToggled = (currentFilter & toggleFilters[tog]) > 0;
      }
      if (toggleSorts.ContainsKey(tog)) {
        // Clicking the active sort turns it off, and any other sort replaces it. Refreshing every
        // sort toggle keeps at most one switched on.
        currentSort = currentSort == toggleSorts[tog] ? Inventory.InventorySortType.None : toggleSorts[tog];
        foreach (UGUIToggleItem tog2 in toggleSorts.Keys) {
          tog2.IsToggled = currentSort == toggleSorts[tog2];
        }
      }
      toggledThisFrame.Add(tog);
    }

    UGUIStorageListButtonItem itemButton = item.GetComponent<UGUIStorageListButtonItem>();
    if (itemButton != null) {
      ItemButtonChoose(idx, itemButton);
    }
  }
  #endregion

  /// <summary>
  /// Outside move mode, opens a context menu for the item with options built on the spot. Inside
  /// move mode, the clicked slot, empty or not, becomes the destination of MoveItem.
  /// </summary>
  private void ItemButtonChoose(int idx, UGUIStorageListButtonItem itemButton) {
    previousSelection = idx;

    if (moveInventory == null) {
      if (itemButton.Item != null) {

        Inventory.StandardInventory buttonInventory = itemButton.Inventory;

        Inventory.StandardInventory destInv = GetDestinationInventoryFrom(buttonInventory);

        int freeSpace = destInv.CargoFreeSpace;
        // The label for the other inventory is formatted with that inventory's current free cargo
        // space.
        string swapText = string.Format(TextMachine.GetUI("storage_menu_move_to_" + destInv.Owner.ToString().ToLower()), freeSpace);

        List<string> options = new List<string>();
        options.Add(swapText);

        // Manual placement is offered only while no sort is active.
        if (currentSort == Inventory.InventorySortType.None) {
          options.Add(TextMachine.GetUI("inventory_move"));
        }

        if (EquipmentSlotHelpers.IsActionableFromInventory(itemButton.Item.slot) &&
          UnitScript.localPlayerUnitScript != null &&
          UnitScript.localPlayerUnitScript.AllowsItem(itemButton.Item)) {
          if (!EquipmentSlotHelpers.IsPermanentUpgrade(itemButton.Item.slot) || (itemButton.Inventory != storageInventory)) {
            // Upgrades can be equipped only below the class cap for their stat. Example: cap 3 and
            // 3 used means no equip option.
            if (itemButton != null && itemButton.Item != null && GameClient.Instance != null && GameClient.Instance.GetLocalPlayerRecord() != null &&
                GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord != null && GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.playerClassConfig != null &&
                ((!itemButton.Item.IsUpgrade()) || (itemButton.Item.IsUpgrade() && GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.ClientGetUpgradeCapUsed(itemButton.Item.GetStatIDOfUpgrade()) < GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.playerClassConfig.GetUpgradeCap(itemButton.Item.GetStatIDOfUpgrade())))) {
                       options.Add(TextMachine.GetUI("storage_menu_equip_item"));
            }
          }
        }

        string swapDescription = PlayerHud.Instance.GetItemPickupPanelDescription();

        ShowItemInfo(null);
        // The result's integer value indexes options. The chosen label is then matched by text
        // against each action's label.
        PlayerHud.Instance.ContextMenu.Open(itemButton.Item.displayName, options.ToArray(), (UIContextMenu.Result result) => {
          int v = (int)result;
          if (v < options.Count && v >= 0) {
            if (options[v] == swapText) {
              SwapItemBetweenInventories(buttonInventory, buttonInventory.Find(itemButton.Item));
            }

            if (options[v] == TextMachine.GetUI("storage_menu_equip_item")) {
              EquipItemFromInventory(buttonInventory, itemButton.Position);
            }

            if (options[v] == TextMachine.GetUI("inventory_move")) {
              // Enters move mode, and the next ItemButtonChoose call performs the move.
              moveInventory = buttonInventory;
              movePosition = buttonInventory.Find(itemButton.Item);
              ShowItemInfo(null);
            }
          }
        }, moveTextPopupOffset);

        // The submenu is filled after the context menu opens, with the item's name and the pickup
        // panel description.
        ItemSubmenu sub = PlayerHud.Instance.itemSubmenu;
        sub.Title.text = itemButton.Item.displayName;
        sub.Description.text = swapDescription;
        sub.InfoArea.SetActive(true);
      }

    } else {
      MoveItem(moveInventory, movePosition, itemButton.Inventory, itemButton.Position);
    }
  }

  #region item handling code

  /// <summary>
  /// Sends the item to the first free cargo slot of the other inventory. It stops without a request
  /// if the position is invalid, the destination has no free slot, or either slot is locked.
  /// </summary>
  private void SwapItemBetweenInventories(Inventory.StandardInventory sourceInventory, Inventory.InventoryPosition sourcePos) {

    Jot.Msg("storage", "SwapItemBetweenInventories", sourcePos);

    if (!sourcePos.IsValid) {
      return;
    }

    InventoryItem thingySelect = sourceInventory.Get(sourcePos);
    Inventory.StandardInventory destInv = GetDestinationInventoryFrom(sourceInventory);

    Inventory.InventoryPosition freeSpace = destInv.GetFirstFreeSpaceCargoSpace();
    if (!freeSpace.IsValid) return;

    //Figure out if what they want to swap is locked
    if (destInv.IsLocked(freeSpace) || sourceInventory.IsLocked(sourcePos)) {
      return;
    }

    transport.Swap(sourceInventory, sourcePos, destInv, freeSpace, null);

    // A quest item placed into storage may trigger the storage tutorial.
    if (destInv == storageInventory && thingySelect.slot == EquipmentSlot.Quest) {
      MaybeShowTutorialQuestItemStorage();
    }
  }

  /// <summary>
  /// Swaps with the exact destination slot, and does nothing if either slot is locked. Move mode is
  /// not cleared here but by the next add event.
  /// </summary>
  private void MoveItem(Inventory.StandardInventory sourceInventory, Inventory.InventoryPosition sourcePos, Inventory.StandardInventory destInventory, Inventory.InventoryPosition destPos) {

    Jot.Msg("storage", "MoveItem", sourcePos, destPos);

    if (destInventory.IsLocked(destPos) || sourceInventory.IsLocked(sourcePos)) return;

    transport.Swap(sourceInventory, sourcePos, destInventory, destPos, null);
  }

  public override void OnButtonAlternate() {
  }

  /// <summary>
  /// An empty or locked slot is ignored. Otherwise equipping is handed to the game client with the
  /// local unit.
  /// </summary>
  private void EquipItemFromInventory(Inventory.StandardInventory inventory, Inventory.InventoryPosition sourcePos) {
    InventoryItem itemToEquip = inventory.Get(sourcePos);

    if (itemToEquip == null) return;

    //Figure out if what they want to swap is locked
    if (inventory.IsLocked(sourcePos)) {
      return;
    }

    UnitScript unit = UnitScript.localPlayerUnitScript;

    GameClient.Instance.TryEquippingItem(InventoryInput.GetPlayerInventory(), sourcePos, itemToEquip, unit, false, inventory, false);
  }

  /// <summary>
  /// Removes the item at the position and ignores empty positions.
  /// </summary>
  private void DiscardItemFromInventory(Inventory.StandardInventory inventory, Inventory.InventoryPosition position) {
    InventoryItem item = inventory.Get(position);

    if (item == null) {
      return;
    }

    inventory.Remove(position, true);
  }

  /// <summary>
  /// Add events refresh the view only in move mode. That event also ends move mode, and the refresh
  /// is queued only if none is pending.
  /// </summary>
  private void OnInventoryAddItem(Inventory.StandardInventory inventory, InventoryItem item, Inventory.InventoryPosition pos) {
    if (item == null) return;

    if (inventory == null) return;

    if (inventory == storageInventory && item.slot == EquipmentSlot.Quest) {
      MaybeShowTutorialQuestItemStorage();
    }

    if (moveInventory == null) return;

    if (pos.IsValid) {
      moveInventory = null;

      if (refreshCoroutine == null) {
        refreshCoroutine = StartCoroutine(RefreshItemIcons(inventory, pos));
      }
    }
  }

  /// <summary>
  /// Skipped in move mode, which the matching add event handles. Otherwise a valid position queues
  /// a refresh, again only if none is pending.
  /// </summary>
  private void OnInventoryRemoveItem(Inventory.StandardInventory inventory, Inventory.InventoryPosition pos, bool isToUpdate) {
    if (inventory == null || moveInventory != null) return;

    if (pos.IsValid && refreshCoroutine == null) {
      refreshCoroutine = StartCoroutine(RefreshItemIcons(inventory, pos));
    }
  }

  /// <summary>
  /// Waiting one frame lets the other events of the same frame find refreshCoroutine set and queue
  /// nothing. The field is cleared before DisplayInventory, which reuses widgets unless filter or
  /// sort changed, and highlights the affected position.
  /// </summary>
  private IEnumerator RefreshItemIcons(Inventory.StandardInventory inventory, Inventory.InventoryPosition pos) {
    yield return null;
    refreshCoroutine = null;
    DisplayInventory(inventory, GetDestinationInventoryFrom(inventory), false, pos);
  }
  #endregion

  /// <summary>
  /// Reuses the widget already at this index, which keeps the parent it was created under.
  /// Otherwise a new slot is inserted under parent. A null inventory or invalid position adds
  /// nothing.
  /// </summary>
  private void MakeInventoryItem(int itemIndex, Inventory.StandardInventory inv, Inventory.InventoryPosition pos, Transform parent) {
    if (inv == null) {
      return;
    }
    if (!pos.IsValid) {
      return;
    }

    RectTransform slotTransform = GetItemAtIndex(itemIndex);
    if (slotTransform == null) {
      slotTransform = InsertItemFromPrefab(itemSlotPrefab, parent);
    }
    UGUIStorageListButtonItem slotItem = slotTransform.GetComponent<UGUIStorageListButtonItem>();

    slotItem.Setup(itemIndex, pos, inv, null);
  }

  /// <summary>
  /// Inserted into the navigation area with index ItemCount - 1, its list position, and with null
  /// callbacks. OnCoreClick handles toggles through the toggle maps instead.
  /// </summary>
  private UGUIToggleItem MakeToggleButton(string title, RectTransform prefab, bool isToggled) {
    RectTransform item = InsertItemFromPrefab(prefab, navigationArea);
    UGUIToggleItem b = item.GetComponent<UGUIToggleItem>();
    b.Setup(ItemCount - 1, title, null);
    b.IsToggled = isToggled;

    UGUIBase temp = item.GetComponentInChildren<UGUIBase>();
    temp.Setup(ItemCount - 1, null);
    toggledThisFrame.Add(b);

    return b;
  }

  /// <summary>
  /// The plane maps to storage, and anything else maps to the plane.
  /// </summary>
  private Inventory.StandardInventory GetDestinationInventoryFrom(Inventory.StandardInventory sourceInv) {
    return (sourceInv != planeInventory ? planeInventory : storageInventory);
  }

  /// <summary>
  /// The anchored x is set to half the width. Example: 352 gives 176. The scroll parent's width is
  /// set only when it exists.
  /// </summary>
  private void SetWidth(float mainWidth, float scrollParentWidth) {
    Vector2 sizeDelta = myRectTransform.sizeDelta;
    sizeDelta.x = mainWidth;
    myRectTransform.sizeDelta = sizeDelta;

    Vector2 buttonDown = myRectTransform.anchoredPosition;
    buttonDown.x = mainWidth / 2f;
    myRectTransform.anchoredPosition = buttonDown;

    if (scrollParent != null) {
      sizeDelta = scrollParent.sizeDelta;
      sizeDelta.x = scrollParentWidth;
      scrollParent.sizeDelta = sizeDelta;
    }
  }
  private void LateUpdate() {
    toggledThisFrame.Clear();
  }

  /// <summary>
  /// Shown at most once per client through the flag, and only while the pilot level is at or below
  /// the configured rank.
  /// </summary>
  private void MaybeShowTutorialQuestItemStorage() {
    if (GameClient.Instance != null && GameClient.Instance.remindedNotToWasteStorage) {
      return;
    }

    var localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
    if (localPlayerRecord != null && localPlayerRecord.pilotLevel > SBConfig.Instance.GetGlobalConfig().showQuestItemStorageTutorialThroughRank) {
      return;
    }

    GameClient.Instance.StartConversationWithClientTrigger("tutorial-quest-item-storage", false, true);
    GameClient.Instance.remindedNotToWasteStorage = true;
  }

  /// <summary>
  /// With isDryRun true it only reports whether the drop is allowed. Plane-to-plane drops are
  /// allowed only between cargo slots and go through the inventory input. Any other pair is allowed
  /// only while no sort is active, for example storage to plane under a tier sort returns false.
  /// </summary>
  private bool ExchangeItemsByIndex(UGUIStorageListButtonItem src, UGUIStorageListButtonItem dst, bool isDryRun) {
    if (src == null || dst == null) {
      return false;
    }
    bool planeOnLeft = src.Inventory == planeInventory;
    bool planeOnRight = dst.Inventory == planeInventory;

    if (planeOnLeft) {
      if (planeOnRight) {
        if (src.Position.location == Inventory.InventoryLocation.Cargo && dst.Position.location == Inventory.InventoryLocation.Cargo) {
          if (!isDryRun) {
            PlayerHud.Instance.invInput.SwapItemInCargoSlot(src.Position.index, dst.Position.index);
          }
          return true;
        }
        return false;
      }
    }

    // Means: you can't move from cargo to filtered items.
    if (currentSort == Inventory.InventorySortType.None) {
      if (!isDryRun) {
        MoveItem(src.Inventory, src.Position, dst.Inventory, dst.Position);
      }
      return true;
    }
    return false;
  }

  /// <summary>
  /// Failures are logged instead of thrown, so a bad drop never breaks the UI event.
  /// </summary>
  public override void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData baseEventData) {
    try {
      var src = draggedControl.GetComponent<UGUIStorageListButtonItem>();
      var dst = obj.GetComponent<UGUIStorageListButtonItem>();
      ExchangeItemsByIndex(src, dst, false);
    } catch (Exception ex) {
      Jot.Warn("Drag'n'drop failed", ex.Message, ex.StackTrace);
    }
  }

  /// <summary>
  /// Predicate for drop highlighting. It runs the same rules as a real drop in dry-run mode.
  /// </summary>
  bool IsValidDrop(UICoreInvSlot slot) {
    try {
      var src = draggedItem.GetComponent<UGUIStorageListButtonItem>();
      var dst = slot.GetComponent<UGUIStorageListButtonItem>();
      return ExchangeItemsByIndex(src, dst, true);
    } catch (Exception ex) {
      Jot.Warn("Drag'n'drop check failed", ex.Message, ex.StackTrace);
      return false;
    }
  }

  /// <summary>
  /// Copies the dragged item into the shared preview icon, puts it at the pointer and shows it.
  /// </summary>
  public override void OnCoreBeginDrag(UICoreControl obj, PointerEventData eventData) {
    draggedItem = obj.GetComponent<ItemIcon>();
    DraggingItem.SetItemWithStandardScaling(draggedItem.Item);
    InventoryDisplay.SetDraggingItemPosition(DraggingItem, eventData);
    DraggingItem.gameObject.SetActive(true);
  }

  /// <summary>
  /// The preview follows the pointer and the slot under it is highlighted only if IsValidDrop
  /// allows it.
  /// </summary>
  public override void OnCoreDrag(UICoreControl obj, PointerEventData eventData) {
    InventoryDisplay.SetDraggingItemPosition(DraggingItem, eventData);
    InventoryDisplay.TryToHighlightDrop(ref highlightedDropSlot, eventData.pointerEnter, IsValidDrop);
  }

  /// <summary>
  /// Hides and clears the preview and, by passing a null target, lets the helper drop the current
  /// highlight.
  /// </summary>
  public override void OnCoreEndDrag (UICoreControl obj, PointerEventData eventData) {
    DraggingItem.gameObject.SetActive(false);
    DraggingItem.Kill();
    InventoryDisplay.TryToHighlightDrop(ref highlightedDropSlot, null, IsValidDrop);
  }
}
