/*
 * Drives the two-party trade panel. The main page shows both offers, the fee and the accept
 * states, and an item page lists tradeable cargo items for one of the local player's offer slots.
 * Local edits (typed currency, fee payer or fee currency cycled, slot contents, accept toggled)
 * change the shared offer object in place and are sent to the server with the last version
 * received. TradeUpdate and TradeResult apply the server's replies for the matching initiator and
 * target pair. Refresh rebuilds whichever page selectedSlot selects and restores the list
 * selection, and any change to fees or to either part locks accepting for three seconds, counted
 * down in Update.
 */
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SecureTrade;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UGUISecureTrade : UGUILeftMenuList
{
    /// <summary>
    /// The same object as LeftMenu, fetched in Init; Refresh does nothing until it is set.
    /// </summary>
    private UGUISecureTradeLeftMenu secureTradeLeftMenu;
    private string otherPlayerName;
    private int otherPlayerShortId;
    /// <summary>
    /// When null, the main page shows empty parts and closing sends no cancel.
    /// </summary>
    private SecureTrade.OfferComplete offer;
    /// <summary>
    /// Set after the local player cycles a fee setting, so the fee amount shows as "?" until the
    /// next TradeUpdate clears it.
    /// </summary>
    private bool feeUndefined;
    /// <summary>
    /// Last version received in TradeUpdate, echoed in every offer and accept message; zero until
    /// the first update.
    /// </summary>
    private int version;
    /// <summary>
    /// The own-offer slot being filled; non-null means the item page is open.
    /// </summary>
    private ItemIcon selectedSlot;
    private const float ACCEPT_COOLDOWN_SECONDS = 3f;
    /// <summary>
    /// Compared against Time.unscaledTime, so the countdown runs whatever the game's time scale is.
    /// </summary>
    private float acceptOnCooldownUntil;
    /// <summary>
    /// Lets Update redraw the main page once when the lock ends, replacing the countdown label it
    /// wrote.
    /// </summary>
    private bool wasJustOnCooldown;
    /// <summary>
    /// Snapshot of the last drawn offer for change detection in RefreshMain. The nullable fee
    /// fields start null, so the first draw always counts as a change and starts the lock.
    /// </summary>
    private SecureTrade.OfferPartSummary cachedSelfPart;
    private SecureTrade.OfferPartSummary cachedOtherPart;
    private SecureTrade.FeeMode? cachedOfferFeeMode;
    private SecureTrade.FeeCurrencyMode? cachedOfferFeeCurrency;

    /// <summary>
    /// The local player counts as initiator whenever the initiator is not the other player.
    /// </summary>
    private bool IsSelfInitiator => !(offer.Initiator.PlayerShortId == otherPlayerShortId);
    private bool IsMainOpen => selectedSlot == null;
    /// <summary>
    /// Reused buffer for the inventory listing, cleared before each fill.
    /// </summary>
    private readonly List<Inventory.InvItemPair> result = new List<Inventory.InvItemPair>();
    /// <summary>
    /// Matches any single non-digit character, so signs, separators and letters are stripped from
    /// typed currency.
    /// </summary>
    private static Regex regex = new Regex("[^0-9]");

    public void Init(UGUIGenericLeftMenu leftMenu, int _otherPlayerShortId, string _otherPlayerName, SecureTrade.OfferComplete _offer)
    {
        // Sounds are set before base.Init so they are in place when it runs.
        sfxOpen = "UI rebelcity_enter_store";
        sfxClose = "UI rebelcity_exit_all";
        base.Init(leftMenu);

        feeUndefined = false;

        offer = _offer;
        otherPlayerName = _otherPlayerName;
        otherPlayerShortId = _otherPlayerShortId;

        this.OnClose += delegate
        {
            this.ClearWidgets();
            PlayerHud.Instance.itemSubmenu.PutAway();
            InventoryNotificationManager.Instance.OnlyShowTypes.Clear();
            if (offer != null)
            {
                GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSecureTradeCancel(offer.Initiator.PlayerShortId, offer.Target.PlayerShortId));
            }
            PlayerHud.Instance.CloseItemPanel(this);
            PlayerHud.Instance.ContextMenu.Close();
        };

        secureTradeLeftMenu = leftMenu.GetComponent<UGUISecureTradeLeftMenu>();
        LeftMenu.TitleText = TextMachine.GetUI("trade_title");
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_close");

        UGUISecureTradeLeftMenu lm = secureTradeLeftMenu;
        lm.YourOfferCurrency.onEndEdit.AddListener(delegate(string text)
        {
            if (offer != null)
            {
                // Non-digits are removed and the field corrected to match, e.g. "1,500g" becomes
                // "1500". The value is applied and sent only if it parses and differs from the
                // current amount; an empty result or a number beyond int range fails to parse, so
                // nothing is sent.
                string newValue = regex.Replace(text, string.Empty);
                if (newValue != text) {
                    lm.YourOfferCurrency.text = newValue;
                }
                int val = 0;
                if (int.TryParse(newValue, out val))
                {
                    // The call with true is used throughout this class for the local player's own
                    // part.
                    SecureTrade.OfferPart op = offer.GetByShortId(otherPlayerShortId, true);
                    if (op.CurrencyVal != val)
                    {
                        op.CurrencyVal = val;
                        this.SendOfferUpdate();
                    }
                }
            }
        });

        // The fee type button starts non-interactable, and its label names the main fee currency
        // until RefreshMain replaces it.
        lm.FeeTypeButton.interactable = false;
        lm.FeeTypeButtonText.text = TextMachine.FormatSafeUI("trade_fee_button", TextMachine.GetStoreCurrencyName(SBConfig.Instance.tradeConfig.feeCurrencyKey));

        // The other player's accept button and currency field only mirror their state.
        lm.OtherAcceptButton.interactable = false;

        lm.OtherOfferCurrency.interactable = false;

        this.Refresh();
    }

    private void SendOfferUpdate()
    {
        // Sends only the local part plus the offer-wide fee settings, tagged with the last
        // received version; the reply comes back through TradeUpdate.
        Jot.Out("Send offer update");
        SecureTrade.OfferPart part = offer.GetByShortId(otherPlayerShortId, true);
        GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSecureTradeOffer(offer.Initiator.PlayerShortId, offer.Target.PlayerShortId, version,
            new SecureTrade.Offer
            {
                CurrencyKey = part.CurrencyKey,
                CurrencyVal = part.CurrencyVal,
                Fee = offer.Fee,
                FeeCurrency = offer.FeeCurrency,
                Items = part.Items,
                PlayerShortId = part.PlayerShortId
            }
        ));
    }

    private void Refresh()
    {
        if (secureTradeLeftMenu == null)
        {
            return;
        }

        // The current selection is kept across the rebuild; -1 means the list was empty.
        int preferredIndex = ItemCount <= 0 ? -1 : this.SelectedItemIndex;

        ClearWidgets();
        HideAlternateButton();

        UGUISecureTradeLeftMenu lm = secureTradeLeftMenu;
        lm.PageTrade.SetActive(IsMainOpen);
        lm.PageItems.SetActive(!IsMainOpen);

        if (IsMainOpen)
        {
            RefreshMain();
        } else
        {
            RefreshItems();
        }

        // Layout is rebuilt at once so new entries have positions before selection and navigation
        // are set.
        RectTransform rtParent = LeftMenu.transform as RectTransform;
        LayoutRebuilder.ForceRebuildLayoutImmediate(rtParent);

        if (preferredIndex >= 0)
        {
            // The old index is clamped to the new list: index 5 with 3 entries after the rebuild
            // selects entry 2.
            SelectItemAtIndex(preferredIndex < ItemCount ? preferredIndex : ItemCount - 1);
        }
        else
        {
            SelectItemAtIndex(0);
        }

        this.UpdateNavigation();
    }

    //  ==== ITEMS PAGE ====

    private void RefreshItems()
    {
        // Lists only cargo items the trade manager allows, and does nothing without a local
        // player, plane record or standard inventory.
        PlayerRecord local = GameClient.Instance.GetLocalPlayerRecord();

        if (local == null)
        {
            return;
        }

        PlaneRecord record = local.currentPlaneRecord;

        if (record == null || record.stdInv == null)
        {
            return;
        }

        UGUISecureTradeLeftMenu lm = secureTradeLeftMenu;

        // The first entry is a blank item prefab acting as the cancel choice: choosing it passes a
        // null item to SelectItemAndBackToMain, which empties the selected slot.
        GameObject cancelGameObject = UnityEngine.Object.Instantiate(lm.ItemPrefab);
        RectTransform cancelRT = cancelGameObject.GetComponentInChildren<RectTransform>();
        this.AddItem(cancelRT, lm.PageItems.GetComponent<RectTransform>());

        result.Clear();
        record.stdInv.AllItems(result);
        for (int i = 0; i < result.Count; i++)
        {
            Inventory.InvItemPair pair = result[i];
            InventoryItem item = pair.item;
            Inventory.InventoryPosition pos = pair.position;
            if (pos.location == Inventory.InventoryLocation.Cargo)
            {
                if (SecureTrade.Manager.IsPossibleToTrade(item))
                {
                    GameObject itemGameObject = UnityEngine.Object.Instantiate(lm.ItemPrefab);
                    RectTransform itemRT = itemGameObject.GetComponentInChildren<RectTransform>();
                    ItemIcon itemIcon = itemGameObject.GetComponentInChildren<ItemIcon>();
                    this.AddItem(itemRT, lm.PageItems.GetComponent<RectTransform>());
                    itemIcon.SetItemWithStandardScaling(item, 1f);
                }
            }
        }
    }

    //  ==== MAIN PAGE === 

    private void RefreshMain()
    {
        // Fills the description, the fee line, both offer parts and the fee button labels.
        TradeConfig config = SBConfig.Instance.tradeConfig;
        UGUISecureTradeLeftMenu lm = secureTradeLeftMenu;
        lm.TextDescription.text = TextMachine.FormatSafeUI("trade_description", otherPlayerName);

        if (offer != null)
        {
            (int initiatorFee, int targetFee) = offer.GetFeeInitiatorAndTarget();
            // The fee shown is the share this player pays, picked by whether they initiated.
            int selfFee = this.IsSelfInitiator ? initiatorFee : targetFee;

            if (this.feeUndefined)
            {
                lm.FeeText.text = TextMachine.FormatSafeUI("trade_fee_text", offer.FeeCurrencyKey, "?");
            }
            else
            {
                lm.FeeText.text = TextMachine.FormatSafeUI("trade_fee_text", offer.FeeCurrencyKey, selfFee);
            }

            SecureTrade.OfferPart selfPart = offer.GetByShortId(this.otherPlayerShortId, true);
            SecureTrade.OfferPart otherPart = offer.GetByShortId(this.otherPlayerShortId, false);

            SecureTrade.OfferPartSummary selfPartSum = new OfferPartSummary(selfPart);
            SecureTrade.OfferPartSummary otherPartSum = new OfferPartSummary(otherPart);

            // The offer counts as unchanged only if fee currency, fee mode and both part summaries
            // match what was last drawn.
            bool equal =
                (this.cachedOfferFeeCurrency != null && this.cachedOfferFeeCurrency.Value == offer.FeeCurrency)
                && (this.cachedOfferFeeMode != null && this.cachedOfferFeeMode.Value == offer.Fee)
                && selfPartSum.IsEquivalentTo(this.cachedSelfPart)
                && otherPartSum.IsEquivalentTo(this.cachedOtherPart);

            if (!equal)
            {
                // Any change restarts the lock, so nobody accepts an offer that just changed: a
                // change at 10.0 s blocks accepting until 13.0 s.
                this.acceptOnCooldownUntil = Time.unscaledTime + ACCEPT_COOLDOWN_SECONDS;
            }

            // The cache is updated after the comparison, so the next refresh compares against this
            // state.
            this.cachedSelfPart = selfPartSum;
            this.cachedOtherPart = otherPartSum;
            this.cachedOfferFeeMode = offer.Fee;
            this.cachedOfferFeeCurrency = offer.FeeCurrency;

            // Only the local part is editable; the other side is drawn read-only.
            this.RefreshPart(selfPart, true, lm.YourOfferItemSlots, lm.YourOfferCurrency, lm.YourOfferCurrencyIcon, lm.YourAcceptIcon, lm.YourAcceptButton, lm.YourAcceptButtonText);
            this.RefreshPart(otherPart, false, lm.OtherOfferItemSlots, lm.OtherOfferCurrency, lm.OtherOfferCurrencyIcon, lm.OtherAcceptIcon, lm.OtherAcceptButton, lm.OtherAcceptButtonText);
        }
        else
        {
            lm.FeeText.text = string.Empty;
            this.RefreshPart(null, true, lm.YourOfferItemSlots, lm.YourOfferCurrency, lm.YourOfferCurrencyIcon, lm.YourAcceptIcon, lm.YourAcceptButton, lm.YourAcceptButtonText);
            this.RefreshPart(null, false, lm.OtherOfferItemSlots, lm.OtherOfferCurrency, lm.OtherOfferCurrencyIcon, lm.OtherAcceptIcon, lm.OtherAcceptButton, lm.OtherAcceptButtonText);
        }

        // The fee labels need an offer, so they are left as they are when there is none.
        if (offer == null)
        {
            return;
        }
        switch (offer.Fee)
        {
            case SecureTrade.FeeMode.SPLIT:
                lm.FeePayerButtonText.text = TextMachine.GetUI("trade_fee_by_both");
                break;
            case SecureTrade.FeeMode.INITIATOR:
                if (this.IsSelfInitiator)
                {
                    lm.FeePayerButtonText.text = TextMachine.GetUI("trade_fee_by_you");
                }
                else
                {
                    lm.FeePayerButtonText.text = TextMachine.FormatSafeUI("trade_fee_by_name", otherPlayerName);
                }
                break;
            case SecureTrade.FeeMode.TARGET:
                if (this.IsSelfInitiator)
                {
                    lm.FeePayerButtonText.text = TextMachine.FormatSafeUI("trade_fee_by_name", otherPlayerName);
                }
                else
                {
                    lm.FeePayerButtonText.text = TextMachine.GetUI("trade_fee_by_you");
                }
                break;
        }

        switch (this.offer.FeeCurrency)
        {
            case SecureTrade.FeeCurrencyMode.MAIN:
                lm.FeeTypeButtonText.text = TextMachine.FormatSafeUI("trade_fee_type", TextMachine.GetStoreCurrencyName(config.feeCurrencyKey));
                break;
            case SecureTrade.FeeCurrencyMode.EXTRA:
                lm.FeeTypeButtonText.text = TextMachine.FormatSafeUI("trade_fee_type", TextMachine.GetStoreCurrencyName(config.feeExtraCurrencyKey));
                break;
        }
    }

    private void RefreshPart(SecureTrade.OfferPart part, bool interactable, List<ItemIcon> itemSlots, TMPro.TMP_InputField offerCurrency, TMPro.TextMeshProUGUI offerCurrencyIcon, Image acceptIcon, UGUIGridButtonItem acceptButton, Text acceptButtonText)
    {
        // Draws one side of the offer into the given widgets; a null part only empties the item
        // slots and leaves the other widgets as they were.
        var lm = secureTradeLeftMenu;

        if (part == null)
        {
            foreach (ItemIcon emptySlot in itemSlots)
            {
                emptySlot.Kill();
            }
            return;
        }

        // A part whose id is not the other player's is treated as the local player's own.
        bool offerPart = part.PlayerShortId != this.otherPlayerShortId;
        // The own currency field is not overwritten while focused, so text being typed is not
        // replaced; the other side's field always updates.
        if (!offerCurrency.isFocused || !offerPart)
        {
            offerCurrency.text = string.Format("{0}", part.CurrencyVal);
            // Builds a TextMeshPro sprite tag naming the icon "currency_" plus the key in the
            // textIconAtlas sprite asset.
            offerCurrencyIcon.text = string.Format("<sprite=\"textIconAtlas\" name=\"currency_{0}\">", part.CurrencyKey);
        }

        acceptIcon.sprite = part.Accepted ? lm.SpriteAccepted : lm.SpriteNotAccepted;

        bool fullfilled;
        SecureTrade.Manager.FulfilResult res;
        if (offerPart)
        {
            // The own accept button works only when the local player can fulfil the current offer;
            // otherwise its label gives the reason reported.
            fullfilled = SecureTrade.Manager.CanFulfilOffer(GameClient.Instance.GetLocalPlayerRecord(), this.IsSelfInitiator, this.offer, out res);
            acceptButton.interactable = interactable && fullfilled;
            if (!fullfilled)
            {
                switch (res)
                {
                    case SecureTrade.Manager.FulfilResult.NOT_ENOUGH_CURRENCY:
                        acceptButtonText.text = TextMachine.GetUI("trade_error_not_enough_currency");
                        break;
                    case SecureTrade.Manager.FulfilResult.NOT_ENOUGH_CARGO_SPACE:
                        acceptButtonText.text = TextMachine.GetUI("trade_error_not_enough_cargo_space");
                        break;
                    default:
                        acceptButtonText.text = TextMachine.GetUI("trade_error_unknown");
                        break;
                }
            }
            else
            {
                acceptButtonText.text = part.Accepted ? TextMachine.GetUI("trade_you_accepted") : TextMachine.GetUI("trade_you_have_not_accepted");
            }
        }
        else
        {
            acceptButton.interactable = interactable;
            acceptButtonText.text = part.Accepted ? TextMachine.FormatSafeUI("trade_name_accepted", otherPlayerName) : TextMachine.FormatSafeUI("trade_name_has_not_accepted", otherPlayerName);
        }

        offerCurrency.interactable = interactable;

        // Slots are filled in order and the rest emptied: with 4 slots and 2 items, slots 0 and 1
        // show items and slots 2 and 3 are killed. Items beyond the slot count are not shown.
        int usedItemListSlots = Mathf.Min(itemSlots.Count, part == null ? 0 : part.Items.Count);
        int j;
        for (j = 0; j < usedItemListSlots; j++)
        {
            ItemIcon itemIcon = itemSlots[j];
            InventoryItem item = part.Items[j];

            itemIcon.SetItemWithStandardScaling(item, 1f);
        }

        for(; j < itemSlots.Count; j++)
        {
            ItemIcon itemIcon = itemSlots[j];
            itemIcon.Kill();
        }
    }

    protected override void Update()
    {
        base.Update();

        // Runs every frame and sets the own accept button from the lock alone, after whatever
        // RefreshPart set.
        bool onCooldown = Time.unscaledTime < this.acceptOnCooldownUntil;
        secureTradeLeftMenu.YourAcceptButton.interactable = !onCooldown;
        if (onCooldown)
        {
            this.wasJustOnCooldown = true;
            float secondsRemaining = this.acceptOnCooldownUntil - Time.unscaledTime;
            // Remaining time is rounded up, so 2.3 s shows as 3 and the label never reads 0 while
            // still locked.
            secureTradeLeftMenu.YourAcceptButtonText.text = string.Format(TextMachine.GetUI("trade_error_on_cooldown"), Mathf.CeilToInt(secondsRemaining));
        } else
        {
            if (this.wasJustOnCooldown)
            {
                this.wasJustOnCooldown = false;
                this.RefreshMain();
            }
        }
    }

    //  ==== BUTTONS ====

    public override void OnButtonAdvance()
    {
        base.OnButtonAdvance();
    }

    protected override void OnButtonChoose(int idx, UICoreControl obj)
    {
        base.OnButtonChoose(idx, obj);

        if (obj == null)
        {
            return;
        }

        UGUISecureTradeLeftMenu lm = secureTradeLeftMenu;

        // On the item page any entry with an ItemIcon fills the selected slot, including the blank
        // cancel entry, whose icon holds no item.
        ItemIcon item = obj.GetComponentInChildren<ItemIcon>();
        if (item != null && !IsMainOpen)
        {
            SelectItemAndBackToMain(item.Item);
            return;
        }

        // On the main page, choosing one of the own slots opens the item page for it.
        foreach(ItemIcon slot in lm.YourOfferItemSlots)
        {
            if (slot.gameObject == obj.gameObject)
            {
                SelectAndOpenSlot(slot);
                return;
            }
        }

        if (obj.gameObject.HasParent(lm.FeePayerButton.gameObject))
        {
            if (offer != null)
            {
                // Cycles the fee payer through three values, wrapping from the last to the first;
                // the change shows at once with the amount as "?" and is then sent.
                offer.Fee = (SecureTrade.FeeMode)((int)(offer.Fee + 1) % 3);
                this.feeUndefined = true;
                this.Refresh();
                this.SendOfferUpdate();
            }
        }

        if (obj.gameObject.HasParent(lm.FeeTypeButton.gameObject))
        {
            if (offer != null)
            {
                // Toggles between the two fee currencies the same way.
                offer.FeeCurrency = (SecureTrade.FeeCurrencyMode)((int)(offer.FeeCurrency + 1) % 2);
                this.feeUndefined = true;
                this.Refresh();
                this.SendOfferUpdate();
            }
        }

        if (obj.gameObject.HasParent(lm.YourAcceptButton.gameObject))
        {
            SecureTrade.Manager.FulfilResult res;
            // Fulfilment is checked again here. Withdrawing acceptance works during the lock, but
            // accepting waits until it ends; the flag flips locally and is sent before the server
            // confirms.
            bool fullfilled = SecureTrade.Manager.CanFulfilOffer(GameClient.Instance.GetLocalPlayerRecord(), this.IsSelfInitiator, this.offer, out res);
            if (fullfilled && this.offer != null)
            {
                SecureTrade.OfferPart part = offer.GetByShortId(this.otherPlayerShortId, true);
                if (part.Accepted || Time.unscaledTime >= this.acceptOnCooldownUntil)
                {
                    part.Accepted = !part.Accepted;
                    GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSecureTradeAccept(offer.Initiator.PlayerShortId, offer.Target.PlayerShortId, version, part.Accepted));
                    this.Refresh();
                }
            }
        }
    }

    private void SelectItemCancel()
    {
        // Leaves the slot as it was and returns to the main page.
        selectedSlot = null;
        this.Refresh();
    }

    private void SelectItemAndBackToMain(InventoryItem item)
    {
        // Puts the chosen item into the slot being edited, or empties it for a null item, then
        // returns to the main page with that slot selected again.
        ItemIcon beforeSlot = selectedSlot;
        if (selectedSlot != null)
        {
            bool changed = selectedSlot.Item != item;

            SecureTrade.OfferPart part = offer.GetByShortId(this.otherPlayerShortId, true);

            //  Already in own offer's slots
            if (item != null && part.Items.Contains(item))
            {
                // The item already sits in the own offer, so this slot is emptied instead of
                // holding it twice, and no update is sent for this case.
                item = null;
                selectedSlot.Kill();
                changed = false;
            }

            if (item != null)
            {
                selectedSlot.SetItemWithStandardScaling(item, 1f);
            }
            else
            {
                selectedSlot.Kill();
            }
            if (changed)
            {
                UGUISecureTradeLeftMenu lm = secureTradeLeftMenu;
                // The own part's item list is rebuilt from the slots in slot order, skipping empty
                // ones, and then sent.
                part.Items.Clear();
                foreach (var item2 in lm.YourOfferItemSlots)
                {
                    if (item2.Item != null)
                    {
                        part.Items.Add(item2.Item);
                    }
                }

                this.SendOfferUpdate();
            }
        }
        selectedSlot = null;
        this.Refresh();

        // Reselects the slot that was being edited by its list index.
        TryToSelectItemSlot(beforeSlot.gameObject);
    }

    private void TryToSelectItemSlot(GameObject slot)
    {
        // Selects the list entry for a GameObject through its UGUIBase index, and does nothing if
        // it has none.
        if (slot != null)
        {
            UGUIBase slotItem = slot.GetComponent<UGUIBase>();
            if (slotItem != null)
            {
                this.SelectItemAtIndex(slotItem.Index);
            }
        }
    }

    private void SelectAndOpenSlot(ItemIcon it)
    {
        // Opens the item page for this slot and selects its first entry, the blank cancel entry.
        selectedSlot = it;
        this.Refresh();
        RectTransform firstItemRT = this.GetItemAtIndex(0);
        TryToSelectItemSlot(firstItemRT.gameObject);
    }

    public override void OnButtonCancel()
    {
        base.OnButtonCancel();

        // Cancel closes the panel from the main page, and from the item page it returns to the
        // main page.
        if (IsMainOpen)
        {
            this.PutSelfAway();
        }
        else
        {
            this.SelectItemCancel();
        }
    }

    protected void HandleItemEvent(UGUIEvent ev, int pressedItemIndex)
    {
        // Shows the item panel for the pressed entry if it holds an item and closes it otherwise;
        // ignored while the HUD is busy.
        if (PlayerHud.Instance.IsWorkInProgress)
        {
            return;
        }

        RectTransform itemRT = this.GetItemAtIndex(pressedItemIndex);
        if (itemRT != null)
        {
            ItemIcon item = itemRT.GetComponentInChildren<ItemIcon>();
            if (item != null && item.Item != null)
            {
                PlayerHud.Instance.ShowItemPanel(item.Item, this, 1000f);
            }
            else
            {
                PlayerHud.Instance.CloseItemPanel(this);
            }
        }
        else
        {
            PlayerHud.Instance.CloseItemPanel(this);
        }
    }

    protected override void PutSelfAway()
    {
        base.PutSelfAway();
    }

    public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreSelect(obj, eventData);
        // A null selection hides the store popup.
        if (obj == null)
        {
            PlayerHud.Instance.storePopupUI.Hide();
            return;
        }
        RectTransform rt = (RectTransform)obj.transform;
        Vector2 pos = rt.anchoredPosition;
        pos.y -= rt.rect.height / 2;
        pos.y += rt.parent.localPosition.y;
        // Selecting an entry with an item shows its panel, which OnCoreDeselect closes again.
        ItemIcon item = obj.GetComponent<ItemIcon>();
        if (item != null && item.Item != null)
        {
            PlayerHud.Instance.ShowItemPanel(item.Item, this, 1000f);
        }
    }

    public override void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreDeselect(obj, eventData);
        PlayerHud.Instance.CloseItemPanel(this);
    }

    //  ==== CALL BACKS ====

    public void TradeUpdate(int _initiatorShortId, int _targetShortId, int _version, SecureTrade.OfferComplete _offer)
    {
        // Messages for another initiator and target pair are ignored. The incoming offer replaces
        // the local one whole, dropping unsent local edits, and the "?" fee display is cleared.
        if (!this.IsCurrentOffer(_initiatorShortId, _targetShortId))
        {
            return;
        }

        this.offer = _offer;
        this.version = _version;
        this.feeUndefined = false;
        this.Refresh();
    }

    public void TradeResult(int initiatorShortId, int targetShortId, bool accepted)
    {
        if (!this.IsCurrentOffer(initiatorShortId, targetShortId))
        {
            return;
        }
        // Closes the panel and posts the outcome to chat in a positive or negative colour.
        this.PutSelfAway();
        if (accepted)
        {
            ChatPanel.Instance.AddText(TextMachine.GetUI("trade_complete_in_chat"), Magic.COLOR_POSITIVE);
        }
        else
        {
            ChatPanel.Instance.AddText(TextMachine.GetUI("trade_canceled_in_chat"), Magic.COLOR_NEGATIVE);
        }
    }

    private bool IsCurrentOffer(int initiatorShortId, int targetShortId)
    {
        // Both ids must match in their roles; a swapped pair is not the same trade.
        return offer != null &&
               offer.Initiator.PlayerShortId == initiatorShortId &&
               offer.Target.PlayerShortId == targetShortId;
    }
}
