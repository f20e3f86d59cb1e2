/*
 * Builds a left-side menu for choosing between a storage inventory and a plane inventory, plus a
 * buy entry when a store id is set. Init checks its inputs, sets the sounds and labels, and adds
 * buttons that show each inventory's used and total cargo. When a store id is set, it also tells
 * the server the player entered that store. Choices are reported through OnCompleted with one of
 * the MSG_ strings. Cancelling reports MSG_CANCEL before the base cancel runs.
 */
using UnityEngine;
using VeldeNia.Common;

using StandardInventory = Inventory.StandardInventory;

public class UGUIStorageMenu : UGUILeftMenuList
{
    public static readonly string MSG_STORAGE = "storage";
    public static readonly string MSG_PLANE = "plane";
    public static readonly string MSG_CANCEL = "cancel";

    /// <summary>
    /// Setting this to null skips both the store-entry message and the buy button.
    /// </summary>
    public string StoreId = "store_storage";

    /// <summary>
    /// Raised with MSG_STORAGE, MSG_PLANE or MSG_CANCEL. A listener must be attached before a click
    /// reaches the storage or plane handlers.
    /// </summary>
    public event System.Action<string> OnCompleted;

    public void Init(UGUIGenericLeftMenu leftMenu, StandardInventory storageInventory, StandardInventory planeInventory)
    {
        if (leftMenu == null || storageInventory == null || planeInventory == null)
        {
            Jot.Warn("Null in UGUIStorageMenu.Init", leftMenu, storageInventory, planeInventory);
            // On any null argument the menu cancels at once, which also raises OnCompleted with
            // MSG_CANCEL.
            OnButtonCancel();
            return;
        }

        sfxOpen = "UI rebelcity_enter_storage";
        sfxClose = "UI rebelcity_exit_all";

        Init(leftMenu); // base.Init

        // Menu

        var prefab = GetPrefab("ListButtonItem");
        MakeButton("storage_menu_title_storage", "storage_menu_description_storage", OnPermanentMenuSelected, prefab, storageInventory.CargoUsedCount, storageInventory.CargoCapacity);
        MakeButton("storage_menu_title_plane", "storage_menu_description_plane", OnPlaneMenuSelected, prefab, planeInventory.CargoUsedCount, planeInventory.CargoCapacity);
        // Selection goes to the first button, the storage entry, before the optional buy button is
        // added.
        SelectItemAtIndex(0);

        // Store id is different when from gate
        if (StoreId != null)
        {
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerEnterStore(StoreId));
            // The buy button's description reuses the storage inventory's cargo counts.
            MakeButton("storage_menu_title_buy", "storage_menu_description_buy", OnBuyMenuSelected, prefab, storageInventory.CargoUsedCount, storageInventory.CargoCapacity);
        }

        // UGUIGenericLeftMenu

        LeftMenu.TitleText = TextMachine.GetUI("title_inventory");
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_close");

        UpdateNavigation();
    }

    public override void OnButtonAdvance()
    {
        base.OnButtonAdvance();
    }

    public override void OnButtonCancel()
    {
        if (OnCompleted != null)
            OnCompleted(MSG_CANCEL);

        base.OnButtonCancel();
    }

    void OnPermanentMenuSelected(UGUIEvent evt, int selectedItemIndex)
    {
        PlayerHud.Instance.storePopupUI.Hide();
        LeftMenu.HideTooltip();
        // Select events only hide the store popup and the tooltip. Only a click completes the
        // menu.
        if (evt == UGUIEvent.Click)
            OnCompleted(MSG_STORAGE);
    }

    void OnPlaneMenuSelected(UGUIEvent evt, int selectedItemIndex)
    {
        PlayerHud.Instance.storePopupUI.Hide();
        LeftMenu.HideTooltip();
        if (evt == UGUIEvent.Click)
            OnCompleted(MSG_PLANE);
    }

    void OnBuyMenuSelected(UGUIEvent evt, int selectedItemIndex)
    {
        StoreManager sm = GameClient.Instance.StoreManager;
        // Only the first item on the first shelf that has items is used. The return after handling
        // it ends the search.
        foreach (var shelve in sm.GetShelvesOfStore(StoreId))
        {
            if (shelve.items != null)
            {
                foreach (var shelveItem in shelve.items)
                {
                    var si = shelveItem;
                    var product = SBConfig.Instance.storeConfig.GetProduct(si.product);
                    var section = SBConfig.Instance.storeConfig.GetSection(shelve.store_id, shelve.section_id);

                    if (evt == UGUIEvent.Click)
                    {
                        // A successful purchase cancels the menu, which reports MSG_CANCEL to
                        // listeners.
                        UGUIStore.ShowBuyRequest(StoreId, section, product, si, delegate (bool ok, string fault)
                        {
                            if (ok)
                                OnButtonCancel();
                        });
                    }
                    else if (evt == UGUIEvent.Select)
                    {
                        PlayerHud.Instance.storePopupUI.Show(StoreId, product, si.discount);
                        LeftMenu.InfoTooltipBig.gameObject.SetActive(false);
                        LeftMenu.InfoTooltipBigHolder.gameObject.SetActive(false);
                    }

                    return;
                }
            }
        }
    }

    void MakeButton(string title, string desc, System.Action<UGUIEvent, int> callback, RectTransform prefab, int storedCount, int capacity)
    {
        UGUIButtonItem item = InsertItemFromPrefab(prefab).GetComponent<UGUIButtonItem>();
        // storedCount and capacity fill the description's placeholders through FormatSafe.
        item.Setup(items.Count - 1, TextMachine.GetUI(title), TextMachine.FormatSafe(TextMachine.GetUI(desc), storedCount, capacity), callback);
    }
}
