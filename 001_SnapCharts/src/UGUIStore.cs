/*
 * Builds a store screen inside a left-menu list. Init wires the currency transport, store-content
 * updates, the currency message and a close handler. SetupItems then clears every widget and
 * refills the list from currentPage and selectedSection: banner and specials, section buttons, the
 * selected section's product slots, and the currency, payment-method or package buttons. Clicks
 * and Cancel change pages through methods that set that state and call SetupItems again. Purchases
 * go through the static ShowBuyRequest, which opens the popup, sends a purchase RPC and reports ok
 * and a fault key. A coroutine re-enters the store after the nearest shelf refill ends.
 */
using Copper;
using DarkConfig;
using VeldeNia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Rewired;

public class UGUIStore : UGUILeftMenuList
{
    public RectTransform ButtonPrefab;

    string storeId;
    UGUIStoreLeftMenu storeLeftMenu;
    /// <summary>
    /// Handles currency buying; its OnRefresh, wired in Init, stores the latest package list and
    /// rebuilds the screen.
    /// </summary>
    BuyCurrencyTransport transport = new BuyCurrencyTransport();
    /// <summary>
    /// Which page SetupItems draws: MAIN shows banner, specials, section buttons and the currency
    /// button; SHELVE shows one section's products; the two currency pages show their method or
    /// package buttons.
    /// </summary>
    public enum PageType
    {
        MAIN,
        SHELVE,
        CURRENCY_METHODS,
        CURRENCY_PACKAGES,
    }

    /// <summary>
    /// Section whose shelves the SHELVE page shows, compared by reference with the sections the
    /// config returns; ShowMethods and LeaveSection reset it to null.
    /// </summary>
    StoreSection selectedSection;
    /// <summary>
    /// Earliest still-pending shelf refill end in unix seconds, starting at 0; SetupTimer maintains
    /// it and schedules a refresh for it.
    /// </summary>
    int nearestRefreshTimestamp;
    /// <summary>
    /// Packages from the last transport refresh; while null, the packages page lists nothing.
    /// </summary>
    List<StoreCurrencyPackage> currentPackages = null;
    PageType currentPage = PageType.MAIN;


    /// <summary>
    /// Product ids already placed per slot parent, so shelves that fill the same parent show each
    /// product once; cleared at the start of each SetupItems.
    /// </summary>
    Dictionary<RectTransform, HashSet<string>> sectionExistingProducts = new Dictionary<RectTransform, HashSet<string>>();

    /// <summary>
    /// Sets storeLeftMenu and storeId, which SetupItems needs, and then builds the first page, so
    /// it must run before the screen is used.
    /// </summary>
    public void Init(UGUIGenericLeftMenu leftMenu, string _storeId)
    {
        sfxOpen = "UI rebelcity_enter_store";
        sfxClose = "UI rebelcity_exit_all";

        Init(leftMenu);

        // Each transport refresh replaces the package list and redraws; the third argument is
        // ignored. A refresh that arrives before storeLeftMenu is set only stores the packages,
        // because SetupItems returns early.
        transport.OnRefresh += (_currentMethod, _currentPackages, _requestedPackage) =>
        {
            currentPackages = _currentPackages;
            SetupItems();
        };
        transport.Init(this.gameObject);

        // While the store is open only purchase notifications are shown; OnClose clears the filter
        // again.
        InventoryNotificationManager.Instance.OnlyShowTypes.Clear();
        InventoryNotificationManager.Instance.OnlyShowTypes.Add(InventoryNotificationType.Purchased);

        // On close: drop the widgets, put away the item submenu, lift the notification filter and
        // cancel any pending currency transaction.
        OnClose += () => {
            ClearWidgets();

            PlayerHud.Instance.itemSubmenu.PutAway();

            InventoryNotificationManager.Instance.OnlyShowTypes.Clear();

            transport.CancelTransaction();
        };

        // SetupItems and UpdateCurrency do nothing until this component is found, so it has to be
        // set before the SetupItems call below.
        storeLeftMenu = leftMenu.GetComponent<UGUIStoreLeftMenu>();
        storeId = _storeId;

        LeftMenu.TitleText = TextMachine.GetStoreName(_storeId);
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_close");

        SetupItems();

        PlayerHud.Instance.storePopupUI.ResetTryOn();

        // Redraws on content updates, which StoreUpdated filters to this store; PutSelfAway
        // removes this handler.
        GameClient.Instance.StoreManager.OnStoreContentUpdate += StoreUpdated;
        Messenger.AddListener("update_currency", this.gameObject, UpdateCurrency);
    }

    /// <summary>
    /// Rebuilds every widget for the current page. Items are inserted in display order, and each
    /// button gets ItemCount - 1, the index of the item just inserted, so its list index matches
    /// its position. On MAIN the order is banner, specials slots, section buttons, then the
    /// currency button.
    /// </summary>
    void SetupItems()
    {
        if (storeLeftMenu == null)
        {
            return;
        }
        
        sectionExistingProducts.Clear();

        // Remembers the cursor before ClearWidgets drops the items, using -1 for an empty list; it
        // is restored and clamped after the rebuild.
        int oldCursorIndex = ItemCount <= 0 ? -1 : SelectedItemIndex;
        ClearWidgets();

        // Hides the preview of the old selection, whose widget is about to be removed.
        PlayerHud.Instance.storePopupUI.Hide();

        StoreManager storeManager = GameClient.Instance.StoreManager;
        StoreConfig storeConfig = SBConfig.Instance.storeConfig;

        UpdateCurrency();

        StoreShelve bannerShelve = null;
        StoreShelve specialsShelve = null;
        StoreSection specialsSection = null;
        
        HideAlternateButton();

        // store is used without a null check, so storeId must name a configured store.
        StoreStore store = storeConfig.GetStore(storeId);
        if (!string.IsNullOrEmpty(store.portrait))
        {
            storeLeftMenu.PortraitImage.SetSprite(store.portrait);
        }

        //
        // obtain special/banner shelves
        foreach(var shelve in storeManager.GetShelvesOfStore(storeId))
        {
            // Empty shelves are skipped, and a later banner or special shelf replaces an earlier
            // one, so the last non-empty shelf of each type is kept.
            StoreSection section = SBConfig.Instance.storeConfig.GetSection(shelve.store_id, shelve.section_id);
            
            if (shelve.items == null || shelve.items.Count == 0)
            {
                continue;
            }
            if (section.type == StoreSection.Type.BANNER)
            {
                // this will work only if the banner is the last one
                bannerShelve = shelve;
            }
            else if(section.type == StoreSection.Type.SPECIAL)
            {
                specialsSection = section;
                specialsShelve = shelve;
            }
        }

        // The banner appears only on MAIN, and only if its first item's product exists in the
        // config; otherwise its container is hidden.
        if (bannerShelve != null && currentPage == PageType.MAIN && storeConfig.GetProduct(bannerShelve.items.First().product) != null)
        {
            // Banner

            var item = bannerShelve.items.First();
            var product = storeConfig.GetProduct(item.product);
            StoreSection section = SBConfig.Instance.storeConfig.GetSection(bannerShelve.store_id, bannerShelve.section_id);
            
            // It is inserted first after ClearWidgets, so the banner, when present, is item 0.
            var bannerButtonItem = InsertItemFromPrefab(storeLeftMenu.BannerPrefab, storeLeftMenu.BannerTransform).GetComponent<UGUIStoreListButtonItem>();
            var banner = bannerButtonItem.GetComponentInChildren<UGUIStoreBanner>();

            string productName = string.IsNullOrEmpty(product.name) ? product.id : product.name;
            bannerButtonItem.Setup(ItemCount - 1, UGUIStoreListButtonItem.ItemType.PRODUCT, store, section, product, item, productName, product.desc, null, null, null);

            banner.BannerImage.SetSprite(product.banner);
            // Also folds this shelf's refill end into the store-wide refresh schedule.
            SetupTimer(bannerShelve, banner.BannerTime);
            
            this.storeLeftMenu.BannerTransform.gameObject.SetActive(true);
            // With a discount of, for example, 20, the subtext formats the banner_sub_off text
            // with the name and 20; without a discount it is just the name.
            if (item.discount > 0)
            {
                banner.BannerSubText.text = TextMachine.FormatSafe(TextMachine.GetStore("banner_sub_off"), product.name, item.discount);
            }
            else
            {
                banner.BannerSubText.text = product.name;
            }
        }
        else
        {
            this.storeLeftMenu.BannerTransform.gameObject.SetActive(false);
        }

        // Specials appear only on MAIN; their slots go through FillInShelve, so a product repeated
        // within the special shelf is shown once.
        if (specialsShelve != null && currentPage == PageType.MAIN)
        {
            this.storeLeftMenu.SpecialsTransform.gameObject.SetActive(true);
            FillInShelve(store, specialsShelve, specialsSection, storeLeftMenu.SpecialsSlots, storeLeftMenu.SpecialsSlotPrefab, storeConfig);
            SetupTimer(specialsShelve, this.storeLeftMenu.SpecialsTime);
        }
        else
        {
            this.storeLeftMenu.SpecialsTransform.gameObject.SetActive(false);
        }


        // Containers by page: the section list on MAIN, the section view on SHELVE, and neither on
        // the currency pages.
        this.storeLeftMenu.SectionsTransform.gameObject.SetActive(currentPage == PageType.MAIN);
        this.storeLeftMenu.SectionTransform.gameObject.SetActive(currentPage == PageType.SHELVE);

        // Insert sections?
        if (this.currentPage == PageType.MAIN)
        {
            // One button per shelf whose section passes the pilot-level check, whose shelf is
            // non-empty, and which is a NORMAL section not shown inside another section.
            foreach (var shelve in storeManager.GetShelvesOfStore(storeId))
            {
                StoreSection section = SBConfig.Instance.storeConfig.GetSection(shelve.store_id, shelve.section_id);

                {
                    // Compare minimum pilot level requirement
                    PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();

                    // A min_pilot_level of 0 or less means no requirement; a requirement of 10
                    // hides the shelf from a level 9 player.
                    if (section.min_pilot_level > 0 && section.min_pilot_level > player.pilotLevel)
                    {
                        continue;
                    }
                }

                if (shelve.items == null || shelve.items.Count == 0)
                {
                    continue;
                }

                // Sections with show_within_other_section_in_ui set get no button of their own;
                // their shelves appear on the named section's page instead.
                if (section.type == StoreSection.Type.NORMAL && string.IsNullOrEmpty(section.show_within_other_section_in_ui))
                {
                    var button = InsertItemFromPrefab(this.ButtonPrefab, this.storeLeftMenu.ScrollContent).GetComponent<UGUIStoreListButtonItem>();

                    string name = section.name;
                    string desc = section.desc;
                    button.Setup(ItemCount - 1, UGUIStoreListButtonItem.ItemType.SECTION, store, section, null, null, name, desc, null, null, null);
                }
            }
        }

        // Insert shelves!
        foreach (var shelve in storeManager.GetShelvesOfStore(storeId))
        {
            // Runs on every page, but a shelf is shown only when its section is the selected one,
            // or when its show_within_other_section_in_ui names the selected section's id.
            // Selecting section A therefore shows A's shelves and those of any section B whose
            // show_within_other_section_in_ui is A.
            StoreSection shelveSection = SBConfig.Instance.storeConfig.GetSection(shelve.store_id, shelve.section_id);

            if (shelve.items == null || shelve.items.Count == 0)
            {
                continue;
            }

            bool shouldDisplay = false;
            if (shelveSection == this.selectedSection)
            {
                shouldDisplay = true;
            }
            if (this.selectedSection != null && shelveSection != null && shelveSection.show_within_other_section_in_ui == this.selectedSection.id)
            {
                shouldDisplay = true;
            }

            if (!shouldDisplay)
            {
                continue;
            }

            // Only the selected section's own shelf sets the title, so nested shelves never
            // overwrite it.
            if (shelveSection != null && string.IsNullOrEmpty(shelveSection.show_within_other_section_in_ui))
            {
                this.storeLeftMenu.SectionTitle.text = shelveSection.name;
            }

            // All matching shelves fill SectionSlots, so a product listed on both A's and B's
            // shelves appears once.
            FillInShelve(store, shelve, shelveSection, storeLeftMenu.SectionSlots, storeLeftMenu.SectionSlotPrefab, storeConfig);
        }

        //
        // Insert 'currency' button
        if (currentPage == PageType.MAIN)
        {
            // The currency entry goes last on MAIN and leads to the payment-method page.
            var button = InsertItemFromPrefab(this.ButtonPrefab, this.storeLeftMenu.ScrollContent).GetComponent<UGUIStoreListButtonItem>();
            string name = TextMachine.GetStore("buy_currency_button_title");
            string desc = TextMachine.GetStore("buy_currency_button_desc");
            button.Setup(ItemCount - 1, UGUIStoreListButtonItem.ItemType.CURRENCY, store, null, null, null, name, desc, null, null, null);
        }

        if (currentPage == PageType.CURRENCY_METHODS && transport != null && transport.Methods != null)
        {
            // One button per payment method; its label key is currency_method_name_ plus the
            // method, and the method string is stored on the button for ShowPackages.
            foreach (var method in transport.Methods)
            {
                var button = InsertItemFromPrefab(this.ButtonPrefab, this.storeLeftMenu.ScrollContent).GetComponent<UGUIStoreListButtonItem>();
                string name = TextMachine.GetStore("currency_method_name_" + method);
                string desc = string.Empty;
                button.Setup(ItemCount - 1, UGUIStoreListButtonItem.ItemType.METHOD, store, null, null, null, name, desc, null, method, null);
            }
        }

        if (currentPage == PageType.CURRENCY_PACKAGES && currentPackages != null)
        {
            foreach (var package in currentPackages)
            {
                // Each package title is formatted with its currency amount and its money price.
                var button = InsertItemFromPrefab(this.ButtonPrefab, this.storeLeftMenu.ScrollContent).GetComponent<UGUIStoreListButtonItem>();
                string name = string.Format(TextMachine.GetStore("buy_currency_package_title"), package.currency_val, package.money);
                string desc = string.Empty;
                button.Setup(ItemCount - 1, UGUIStoreListButtonItem.ItemType.PACKAGE, store, null, null, null, name, desc, package, null, null);
            }
        }

        // Lays the new widgets out now rather than at the next layout pass, before a selection is
        // made.
        LayoutRebuilder.ForceRebuildLayoutImmediate(this.LeftMenu.transform as RectTransform);

        // Restore original cursor if valid
        if (oldCursorIndex >= 0)
        {
            // Clamps to the new list: an old index 7 with 5 items selects index 4. A list that was
            // empty before the rebuild selects 0.
            SelectItemAtIndex((oldCursorIndex < ItemCount ? oldCursorIndex : ItemCount - 1));
        }
        else
        {
            SelectItemAtIndex(0);
        }

        // Advance reads purchase on the packages page; Cancel reads close on MAIN and back
        // elsewhere, matching OnButtonCancel.
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI(currentPage == PageType.CURRENCY_PACKAGES ? "menu_purchase" : "menu_select");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI(currentPage == PageType.MAIN ? "menu_close" : "menu_back");
        UpdateNavigation();

    }


    /// <summary>
    /// Writes the local player's currencies into TextCurrency, one per line. The player's
    /// currencies are first copied into the shared static StoreManager.s_tmpCurrencies, which each
    /// call overwrites.
    /// </summary>
    void UpdateCurrency()
    {
        if (storeLeftMenu == null)
        {
            return;
        }

        var sbCurrency = new System.Text.StringBuilder();
        PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
        ObscuredDictionaryPlus.AssignDictionary(player.playerData.currencies, StoreManager.s_tmpCurrencies);
        StoreManager.AppendCurrenciesToStringBuilder(StoreManager.s_tmpCurrencies, sbCurrency, "\n", null, "ff0000", "ffffff", true);
        this.storeLeftMenu.TextCurrency.text = sbCurrency.ToString();
    }
    
    /// <summary>
    /// Shelves without a positive refill end get no timer. Otherwise the timer counts down to that
    /// end, and nearestRefreshTimestamp becomes the earlier of the stored and new ends. If the
    /// stored end has already passed, including the initial 0, the new end replaces it. At now
    /// 1000, stored 1200 and shelf 1100 give 1100; stored 900 and shelf 1500 give 1500.
    /// </summary>
    void SetupTimer(StoreShelve shelve, UGUICountdownTimer timer)
    {
        if (shelve.filler_end_timestamp > 0)
        {
            if (this.nearestRefreshTimestamp <= Utils.GetUnixTime())
            {
                this.nearestRefreshTimestamp = shelve.filler_end_timestamp;
            }
            else
            {
                this.nearestRefreshTimestamp = Mathf.Min(this.nearestRefreshTimestamp, shelve.filler_end_timestamp);
            }

            timer.Format = TextMachine.GetStore("timer");
            timer.SetUntilTimestamp(shelve.filler_end_timestamp);
            // Restarts the scheduled refresh for the possibly earlier timestamp.
            RefreshAtTimestamp(this.nearestRefreshTimestamp);
        }
    }

    /// <summary>
    /// Adds one slot per shelf item under root. Items whose product is not in the config are logged
    /// and skipped. A product id already placed under root during this rebuild is also skipped, so
    /// the first shelf to list it wins.
    /// </summary>
    private void FillInShelve(StoreStore store, StoreShelve shelve, StoreSection section, RectTransform root, RectTransform prefab, StoreConfig config)
    {
        HashSet<string> existing;

        if (!sectionExistingProducts.TryGetValue(root, out existing))
        {
            existing = new HashSet<string>();
            sectionExistingProducts[root] = existing;
        }

        foreach (var item in shelve.items)
        {
            var product = config.GetProduct(item.product);
            if (product == null)
            {
                Jot.Warn("Unknown product", item.product, "so we ignore it");
                continue;
            }

            if (existing.Contains(product.id))
            {
                continue;
            }

            existing.Add(product.id);

            var button = InsertItemFromPrefab(prefab, root).GetComponent<UGUIStoreListButtonItem>();
            string name = string.IsNullOrEmpty(product.name) ? product.id : product.name;
            button.Setup(ItemCount - 1, UGUIStoreListButtonItem.ItemType.PRODUCT, store, section, product, item, name, product.desc, null, null, null);

            // Slots with an ItemIcon render the product through a placeholder inventory item; an
            // empty product icon uses FallbackProductIcon.
            var icon = button.GetComponentInChildren<ItemIcon>();
            if (icon != null)
            {
                var itemConfig = new ItemConfig
                {
                    id = product.id,
                    icon = string.IsNullOrEmpty(product.icon) ? this.storeLeftMenu.FallbackProductIcon: product.icon,
                    hexColor = product.iconHexColor,
                    slot = EquipmentSlot.ConsumableAction,
                    uses = 0
                };
                
                var fake = new InventoryItem(InventoryId.Create(product.id), itemConfig);
                fake.uses = 0;
                icon.SetItemWithStandardScaling(fake);
            }
        }
    }

    /// <summary>
    /// StopAllCoroutines cancels the previously scheduled refresh, so only the latest timestamp is
    /// waited for.
    /// </summary>
    void RefreshAtTimestamp(int timestamp)
    {
        this.StopAllCoroutines();
        StartCoroutine(CoRefreshAtTimestamp(timestamp));
    }

    /// <summary>
    /// Waits until three seconds past the timestamp, then re-sends the enter-store request for this
    /// store. A timestamp of 1100 at now 1000 waits 103 seconds; a timestamp already passed sends
    /// nothing.
    /// </summary>
    IEnumerator CoRefreshAtTimestamp(int timestamp)
    {
        var timeLeft = timestamp - StoreAlgorithms.UnixTimestamp();
        if (timeLeft > 0)
        {
            yield return new WaitForSeconds(timeLeft + 3);
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerEnterStore(storeId));
        }
    }

    /// <summary>
    /// The store popup's Update is driven from here each frame.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        PlayerHud.Instance.storePopupUI.Update();
    }

    public override void OnButtonAdvance()
    {
        base.OnButtonAdvance();
    }

    /// <summary>
    /// Only main clicks act. The store button is looked up from the clicked item or its parents,
    /// and its Type picks the action: METHOD opens packages, CURRENCY the methods page, PACKAGE
    /// starts a currency purchase, SECTION opens the section, and everything else, that is
    /// products, opens a buy request.
    /// </summary>
    public override void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
    {
        if (clickType == UICoreClickType.Main)
        {
            var item = GetItemAtIndex(obj.Index);
            if (item != null)
            {
                var listButton = item.GetComponentInParent<UGUIStoreListButtonItem>();
                if (listButton != null)
                {
                    StoreProduct storeProduct = listButton.Product;
                    StoreSection section = listButton.Section;

                    switch (listButton.Type)
                    {
                        case UGUIStoreListButtonItem.ItemType.METHOD:
                            ShowPackages(listButton.CurrencyMethod);
                            break;
                        case UGUIStoreListButtonItem.ItemType.CURRENCY:
                            ShowMethods();
                            break;
                        case UGUIStoreListButtonItem.ItemType.PACKAGE:
                            transport.RequestBuyPackage(listButton.CurrencyPackage);
                            break;
                        case UGUIStoreListButtonItem.ItemType.SECTION:
                            ShowSection(section);
                            break;

                        default:
                            ShowBuyRequest(storeId, section, storeProduct, listButton.Item, (ok, fault) => {

                                // A purchase that fails for lack of currency jumps to the
                                // payment-method page.
                                if (!ok && fault == "purchase_error_no_currency")
                                {
                                    this.ShowMethods();
                                }
                            });
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Back navigation: MAIN closes the store, packages go back to methods, methods go back to
    /// MAIN, and a section view goes back to MAIN.
    /// </summary>
    public override void OnButtonCancel()
    {
        base.OnButtonCancel();

        switch (currentPage)
        {
            case PageType.MAIN:
                PutSelfAway();
                break;
            case PageType.CURRENCY_PACKAGES:
                ShowMethods();
                break;
            case PageType.CURRENCY_METHODS:
                ShowMain();
                break;
            case PageType.SHELVE:
                LeaveSection();
                break;
        }
    }

    /// <summary>
    /// Finds the price tag with id priceId (First throws if none matches) and computes the local
    /// player's price after discount. Through the ref parameters it reports the count and effective
    /// discount from StoreManager, whether the player can pay, and whether the product is buyable.
    /// Returns the amount per currency.
    /// </summary>
    public static Dictionary<string, int> CalculateEffectivePriceForLocalPlayer(GameBase game, StoreProduct product, int discount, string priceId, 
        ref int count, ref bool hasEnough, ref StoreManager.BuyableResult isBuyable, ref int effectiveDiscount)
    {
        StorePriceTag priceTag = product.EnumPriceTags().First(it => it.id == priceId);
        var player = GameClient.Instance.GetLocalPlayerRecord();

        Dictionary<string, int> money = StoreManager.CalculateEffectivePriceTag(player.playerData, priceTag, discount, ref count, ref effectiveDiscount);
        hasEnough = StoreManager.HasEnoughCurrency(player, money);
        isBuyable = game.StoreManager.IsProductBuyable(product.id, player, false);

        return money;
    }


    /// <summary>
    /// Opens the popup for a product and, once the player confirms, asks the server to buy it.
    /// callbackOkFault, if given, gets false and purchase_error_unknown for missing arguments or an
    /// exception while sending, and false and purchase_error_cancel on cancel. It gets false and
    /// the server's fault key on failure, and true and null on success.
    /// </summary>
    public static void ShowBuyRequest(string storeId, StoreSection section, StoreProduct product, StoreShelveItem item, Action<bool, string> callbackOkFault = null)
    {
        if (product == null || item == null || section == null || storeId == null)
        {
            Jot.Error("Invalid buy request data.", "product", product, "item", item, "section", section, "storeId", storeId);
            if (callbackOkFault != null)
            {
                callbackOkFault(false, "purchase_error_unknown");
            }
            return;
        }

        PlayerHud.Instance.storePopupUI.Show(storeId, product, item.discount, (ok, selectedPriceId, postBuyAction) =>
        {
            try
            {
                // Cancel hides the popup and sends no request.
                if (!ok)
                {
                    PlayerHud.Instance.storePopupUI.Hide();
                    if (callbackOkFault != null)
                    {
                        callbackOkFault(false, "purchase_error_cancel");
                    }
                    return;
                }

                // The request carries the store, section, product, the price id chosen in the
                // popup and its post-buy action.
                RPCFuture future = GameClient.Instance.LocalPeer.RPCToServer(ChannelIndex.BaseReliable,
                                                                                GeneratedDispatcher.Pack_ServerPurchaseInStore(storeId, section.id, product.id, 
                                                                                    selectedPriceId, postBuyAction));
                // ok is reused here: a faulted result sets it to false before the callback runs.
                PlayerHud.Instance.ShowWorkInProgress((RPCFuture<string>)future).OnResult += (fut) =>
                {
                    string fault = null;
                    if (fut.IsFaulted)
                    {
                        ok = false;
                        fault = fut.Fault;
                        // The fault string doubles as a store text key for the chat message.
                        if (ChatPanel.Instance != null) ChatPanel.Instance.AddText(TextMachine.GetStore(fut.Fault), Magic.COLOR_NEGATIVE);
                    }
                    else
                    {
                        if (ChatPanel.Instance != null) ChatPanel.Instance.AddText(TextMachine.FormatSafe(TextMachine.GetStore("purchase_ok"), product.name), Magic.COLOR_POSITIVE);
                        InventoryNotificationManager.Instance.NotifyPurchase(product.id, product.icon, product.iconHexColor, product.name);
                    }

                    if (callbackOkFault != null)
                    {
                        callbackOkFault(ok, fault);
                    }
                };
            }
            catch (Exception ex)
            {
                if (callbackOkFault != null)
                {
                    callbackOkFault(false, "purchase_error_unknown");
                }

                // The exception is rethrown after the caller has been told.
                throw ex;
            }
        });
    }

    /// <summary>
    /// This and the page methods below set selectedSection and/or currentPage and then rebuild,
    /// since SetupItems reads both.
    /// </summary>
    void ShowSection(StoreSection section)
    {
        this.selectedSection = section;
        this.currentPage = PageType.SHELVE;

        SetupItems();
    }

    void ShowMethods()
    {
        this.selectedSection = null;
        this.currentPage = PageType.CURRENCY_METHODS;
        SetupItems();
    }

    void ShowMain()
    {
        this.currentPage = PageType.MAIN;
        SetupItems();
    }

    /// <summary>
    /// Requests the method's packages first. They arrive through the transport's OnRefresh, which
    /// rebuilds again, so this first rebuild lists whatever packages were held before.
    /// </summary>
    void ShowPackages(string method)
    {
        transport.RequestPaymentMethod(method);
        this.currentPage = PageType.CURRENCY_PACKAGES;
        SetupItems();
    }

    public void LeaveSection()
    {
        this.selectedSection = null;
        this.currentPage = PageType.MAIN;
        SetupItems();
    }

    /// <summary>
    /// Content updates for other stores are ignored.
    /// </summary>
    void StoreUpdated(string _storeId)
    {
        if (this.storeId == _storeId)
        {
            SetupItems();
        }
    }

    /// <summary>
    /// Resets the popup's try-on state and hides the popup, and removes the content-update handler
    /// added in Init.
    /// </summary>
    protected override void PutSelfAway()
    {
        base.PutSelfAway();

        PlayerHud.Instance.storePopupUI.ResetTryOn();
        PlayerHud.Instance.storePopupUI.Hide();

        GameClient.Instance.StoreManager.OnStoreContentUpdate -= StoreUpdated;
    }

    /// <summary>
    /// Previews the selected entry in the popup, using the shelf item's discount, or 0 when the
    /// entry has no item. No selection, or a selection that is not a store button, hides the popup.
    /// </summary>
    public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreSelect(obj, eventData);

        if (obj == null)
        {
            PlayerHud.Instance.storePopupUI.Hide();
            return;
        }

        var listButton = obj.GetComponent<UGUIStoreListButtonItem>();
        if (listButton == null)
        {
            PlayerHud.Instance.storePopupUI.Hide();
            return;
        }
        StoreProduct product = listButton.Product;
        StoreShelveItem item = listButton.Item;
        int discount = item == null ? 0 : item.discount;

        PlayerHud.Instance.storePopupUI.Show(storeId, product, discount, null, true);
    }

    /// <summary>
    /// Keeps the popup open when focus has moved onto its action buttons; otherwise deselecting
    /// hides it.
    /// </summary>
    public override void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreDeselect(obj, eventData);

        StorePopupUI popup = PlayerHud.Instance.storePopupUI;
        if (!popup.IsFocusedWithActionButtons)
        {
            PlayerHud.Instance.storePopupUI.Hide();
        }
    }
}
