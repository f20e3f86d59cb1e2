/*
 * Drives a store product popup shown in the HUD's item submenu, with buttons to buy, try on or go
 * back. Show stores the store id, discount and callback, then ShowPopupInfo fills the title,
 * description and prices and SetupPurchaseActions builds the buttons. A price button records its
 * price tag, then either swaps in post-purchase action buttons or calls FinishPurchase, which
 * reports to the callback and hides. Dye products get a try-on button backed by StoreTryOnState,
 * which keeps the preview decoration and the tried-on products. Update reopens the submenu while a
 * product is still set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VeldeNia.Common;
using UnityEngine;

public class StorePopupUI {
    ItemSubmenu itemSubmenu;
    [HideInInspector]
    private string storeId;
    private ShowCallback callback;
    private StoreProduct product;
    /// <summary>
    /// The price tags bound to the first two purchase buttons; SetupPurchaseActions resets both
    /// before rebinding, so a tag left from an earlier product cannot be chosen.
    /// </summary>
    private StorePriceTag priceTag0;
    private StorePriceTag priceTag1;
    private int discount;
    /// <summary>
    /// Set by OnConfirm0 or OnConfirm1 and read by FinishPurchase to build the callback's
    /// arguments.
    /// </summary>
    private StorePriceTag selectedPriceTag;
    /// <summary>
    /// Created lazily in Show from the player's current plane decoration and kept across Show
    /// calls, so try-ons survive refreshes until ResetTryOn clears it.
    /// </summary>
    private StoreTryOnState tryOnState;

    public StorePopupUI() {
        itemSubmenu = PlayerHud.Instance.itemSubmenu;
    }

    /// <summary>
    /// Null when no product is shown; callers check for null and for a count above zero before
    /// showing the post-purchase step.
    /// </summary>
    List<string> postPurchaseActions {
        get { return product == null ? null : product.postPurchaseActions; }
    }

    /// <summary>
    /// With post-purchase actions the purchase is held back until one is picked; without them it
    /// completes at once with a null action.
    /// </summary>
    void OnConfirm0() {
        selectedPriceTag = priceTag0;
        if (postPurchaseActions != null && postPurchaseActions.Count > 0) {
            ShowPostPurchaseActions();
        } else {
            FinishPurchase(null);
        }
    }

    void OnConfirm1() {
        selectedPriceTag = priceTag1;
        if (postPurchaseActions != null && postPurchaseActions.Count > 0) {
            ShowPostPurchaseActions();
        } else {
            FinishPurchase(null);
        }
    }

    /// <summary>
    /// Forces a refresh of the same product so the info is redrawn, then replaces the price buttons
    /// with one button per action plus a cancel.
    /// </summary>
    void ShowPostPurchaseActions() {
        ShowPopupInfo(product, discount, true);
        SetupPostPurchaseActions();
        itemSubmenu.ShowActionButtonsAndFocus(callback != null);
    }

    /// <summary>
    /// The callback gets ok as true when a price tag was chosen, the tag's id and the picked
    /// action, if any. Hide clears product and callback, so Update puts the popup away afterwards.
    /// </summary>
    void FinishPurchase(string postPurchaseAction) {
        if (callback != null) {
            callback(selectedPriceTag != null, selectedPriceTag.id, postPurchaseAction);
        }
        Hide();
        product = null;
    }

    /// <summary>
    /// Both try-on handlers change the preview decoration and then call Show with forceRefresh, so
    /// the plane preview and the TRY ON / TAKE OFF label are rebuilt.
    /// </summary>
    void OnTryOn() {
        if (product != null && tryOnState != null) {
            tryOnState.TryOn(product);
            Show(storeId, product, discount, callback,  true);
        }
    }

    private void OnTakeOff() {
        if (product != null && tryOnState != null) {
            tryOnState.TakeOff(product);
            Show(storeId, product, discount, callback, true);
        }
    }

    /// <summary>
    /// Reopens the same product without a callback, so the popup returns to plain info with
    /// purchase disabled for this session.
    /// </summary>
    public void OnButtonCancel() {
        Hide();
        Show(storeId, product, discount);
    }

    public void Update() {
        if (product == null) {
            Hide();
        } else if (!itemSubmenu.IsOpen) {
            // Reopens the submenu if something else closed it while a product is still set,
            // keeping the callback so the purchase can still complete.
            Show(storeId, product, discount, callback, true);
        }
    }

    public void Hide() {
        product = null;
        callback = null;
        if (itemSubmenu != null) {
            itemSubmenu.PutAway();
        }
    }

    /// <summary>
    /// Skips the rebuild when the same product id is already shown and no refresh is forced. A
    /// custom preview prefab takes priority; otherwise the first item is previewed on a plane.
    /// </summary>
    void ShowPopupInfo(StoreProduct _product, int discount, bool forceRefresh) {
        if (product != null && _product != null && product.id == _product.id && !forceRefresh) {
            return;
        }
        product = _product;
        itemSubmenu.Activate(true);
        itemSubmenu.Clear();
        itemSubmenu.SetHelpTexts(
            TextMachine.GetUIWithReplacements("store_popup_purchase_help"),
            TextMachine.GetUIWithReplacements("store_popup_confirm_help")
        );

        PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();

        string item = (product.items != null && product.items.Length > 0) ? product.items[0] : null;
        PlayerClassConfig playerClassConfig = null;
        VariantConfig variantConfig = null;
        Decoration storePreviewDecorations;
        bool hasPrefab = !string.IsNullOrEmpty(_product.preview_prefab_pool) && !string.IsNullOrEmpty(_product.preview_prefab_name);
        bool hasExtraPrefab = !string.IsNullOrEmpty(_product.preview_extra_prefab_pool) && !string.IsNullOrEmpty(_product.preview_extra_prefab_name);
        if (hasPrefab || hasExtraPrefab) {
            itemSubmenu.ShowItem(_product);
        } else if (item != null) {
            // The try-on decoration is passed in so the plane preview shows the tried-on dyes
            // along with this product.
            if (StoreManager.GuessPlayerVariantDecorationInfo(item,tryOnState != null ? tryOnState.deco : default(Decoration), out playerClassConfig, out variantConfig, out storePreviewDecorations)) {
                // If there is a class id set for this product (aka, it's a plane), let's preview how it'll look 
                // onto the player's current plane.
                if (localPlayerRecord != null && localPlayerRecord.currentPlaneRecord != null) {
                    // Configs the guess leaves unresolved fall back to the player's current plane
                    // class and variant.
                    if (playerClassConfig == null) {
                        playerClassConfig = SBConfig.Instance.GetPlayerClassConfig(localPlayerRecord.currentPlaneRecord.planeClass);
                    }
                    if (variantConfig == null && playerClassConfig != null) {
                        variantConfig = playerClassConfig.GetVariantById(localPlayerRecord.currentPlaneRecord.planeVariant);
                    }
                }

                itemSubmenu.ShowPlane(
                    (localPlayerRecord != null) ? localPlayerRecord.currentPlaneRecord : null,
                    playerClassConfig,
                    variantConfig,
                    storePreviewDecorations,
                    _product.preview_plane_scale
                );
            }
        }

        PathologicalGames.SpawnPool uiPool = PathologicalGames.PoolManager.Pools["UI"];

        StringBuilder sb = new StringBuilder();
        if (_product.desc != null) {
            sb.Append(_product.desc);
            sb.AppendLine();
        }
        // Maps the buyable result to one line of text: OK adds nothing, two known reasons get
        // their own message and any other result gets a generic not-buyable line.
        StoreManager.BuyableResult buyable = GameClient.Instance.StoreManager.IsProductBuyable(_product.id, GameClient.Instance.GetLocalPlayerRecord(), false);
        sb.AppendLine();
        if (_product.max_per_account > 0) {
            sb.AppendFormat(TextMachine.GetStore("product_popup_max_per_account"), _product.max_per_account);
            sb.AppendLine();
        }
        switch (buyable) {
            case StoreManager.BuyableResult.NO_INVENTORY_SPACE:
                sb.AppendLine(TextMachine.GetStore("product_popup_no_inventory"));
                break;
            case StoreManager.BuyableResult.LIMIT_EXCEEDED:
                sb.AppendLine(TextMachine.GetStore("product_popup_limit_exceeded"));
                break;
            case StoreManager.BuyableResult.OK:
                break;
            default:
                sb.AppendLine(TextMachine.GetStore("product_popup_not_buyable"));
                break;
        }
        itemSubmenu.Title.text = _product.name;
        itemSubmenu.Description.text = sb.ToString();
        // Lists what would be previewed if this product were tried on, computed on a copy so the
        // live try-on state is unchanged.
        itemSubmenu.Description2.text = (tryOnState != null ? tryOnState.PreviewingText(product) : string.Empty);
        itemSubmenu.SetPositionOffset(0.0f);

        PlayerRecord localPlayer = GameClient.Instance.GetLocalPlayerRecord();
        sb = new StringBuilder();

        // Builds the full price text for every price tag, one per line, with the trailing newline
        // trimmed.
        foreach (StorePriceTag priceTag in product.EnumPriceTags()) {
            StoreManager.AppendExtendedPriceToStringBuilder(sb, localPlayer, priceTag, discount, true, true);
            sb.AppendLine();
        }

        itemSubmenu.PopupText.text = sb.ToString().Trim();
    }

    /// <summary>
    /// A callback or forceRefresh makes ShowPopupInfo rebuild even for the same product. A null
    /// product hides the popup instead.
    /// </summary>
    public void Show(string _storeId, StoreProduct product, int _discount, ShowCallback _callback = null, bool forceRefresh = false) {
        storeId = _storeId;
        discount = _discount;
        callback = _callback;
        var localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();

        if (tryOnState == null) {
            tryOnState = new StoreTryOnState();
            if (localPlayerRecord != null && localPlayerRecord.currentPlaneRecord != null) {
                tryOnState.deco = Decoration.GetPlaneOrDefaultDecoration(localPlayerRecord.currentPlaneRecord, null, SBConfig.Instance);
            }
        }

        if (product == null) {
            Hide();
        } else {
            ShowPopupInfo(product, _discount, (_callback != null) || forceRefresh);
            SetupPurchaseActions();
            itemSubmenu.ShowActionButtonsAndFocus(callback != null);
        }
    }

    /// <summary>
    /// Uses one button per action plus one cancel, e.g. two actions give three buttons at indices
    /// 0, 1 and 2.
    /// </summary>
    void SetupPostPurchaseActions() {
        int i = 0;
        itemSubmenu.PrepareAndShowActionButtons(postPurchaseActions.Count + 1, true);
        foreach (string p in postPurchaseActions) {
            // The copy gives each lambda its own value, whatever the compiler's foreach capture
            // rules are.
            string postPurchaseAction = p;
            itemSubmenu.SetupAction(i, () => OnConfirmPostPurchaseAction(postPurchaseAction), TextMachine.GetStore(string.Format("post_purchase_action_{0}", postPurchaseAction)), string.Empty);
            i++;
        }
        itemSubmenu.SetupActionAsCancel(i, OnButtonCancel);
    }

    void OnConfirmPostPurchaseAction(string postPurchaseAction) {
        Jot.Out("OnConfirmPostPurchaseAction", postPurchaseAction);
        FinishPurchase(postPurchaseAction);
    }

    /// <summary>
    /// Button count is the number of price tags plus BACK, plus one for TRY ON or TAKE OFF on
    /// products whose id contains "dye". For example, two price tags on a dye product give buttons
    /// 0 and 1 for prices, 2 for try-on and 3 for back.
    /// </summary>
    void SetupPurchaseActions() {
        priceTag0 = null;
        priceTag1 = null;
        PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
        var pricePrefix = TextMachine.GetStore("product_popup_submenu_purchase");
        int buttonsCount = product.PriceTagsCount + 1; // +1 for BACK
        if (product.id.Contains("dye")) {
            // Also add another button for 'TRY ON'
            buttonsCount++;
        }

        // True only when the product has no post-purchase actions.
        bool actionsAsCancel = !(postPurchaseActions != null && postPurchaseActions.Count > 0);
        itemSubmenu.PrepareAndShowActionButtons(buttonsCount, actionsAsCancel);

        int i = 0;
        foreach (StorePriceTag priceTag in product.EnumPriceTags()) {
            StringBuilder sb = new StringBuilder();
            StoreManager.AppendExtendedPriceToStringBuilder(sb, localPlayerRecord, priceTag, discount, false, false);
            // Only the first two price tags get confirm handlers and are stored in priceTag0 and
            // priceTag1.
            if (i == 0) {
                itemSubmenu.SetupAction(i, OnConfirm0, pricePrefix, sb.ToString());
                priceTag0 = priceTag;
            } else if (i == 1) {
                itemSubmenu.SetupAction(i, OnConfirm1, pricePrefix, sb.ToString());
                priceTag1 = priceTag;
            }
            i++;
        }

        if (product.id.Contains("dye")) {
            // The label flips on whether this exact product object is currently tried on.
            if (tryOnState.HasProduct(product)) {
                itemSubmenu.SetupAction(i, OnTakeOff, TextMachine.GetStore("product_popup_submenu_takeoff"), string.Empty);
            } else {
                itemSubmenu.SetupAction(i, OnTryOn, TextMachine.GetStore("product_popup_submenu_tryon"), string.Empty);
            }
            i++;
        }

        itemSubmenu.SetupActionAsCancel(i, OnButtonCancel);
    }

    public void ResetTryOn() {
        tryOnState = null;
    }

    public string GetStoreId() {
        return storeId;
    }
    public bool IsFocusedWithActionButtons { get { return itemSubmenu != null && itemSubmenu.IsFocusedWithActionButtons; } }

    public delegate void ShowCallback(bool ok, string selectedPriceId, string postBuyAction);
}

/// <summary>
/// Holds the preview decoration and up to one tried-on product in each of the body, detail and
/// decal slots. baseDeco keeps the decoration from before the first try-on so removals can be
/// replayed from it.
/// </summary>
public class StoreTryOnState {
    public Decoration deco;
    public StoreProduct body;
    public StoreProduct detail;
    public StoreProduct decal;
    private Decoration baseDeco;

    public void TryOn(StoreProduct product) {
        // The base is captured only when no slot is filled, so stacked try-ons keep the original
        // decoration.
        if (!HasProductsOn()) {
            baseDeco = deco;
        }
        string item = (product.items != null && product.items.Length > 0) ? product.items[0] : null;
        PlayerClassConfig pcc = null;
        VariantConfig vc = null;
        Decoration storePreviewDecorations;
        if (item != null && StoreManager.GuessPlayerVariantDecorationInfo(item, deco, out pcc,out vc,out storePreviewDecorations)) {
            deco = storePreviewDecorations;
            // The slot is picked by substring match on the first item; an item matching several
            // substrings fills each of them.
            if (item.Contains("body")) {
                body = product;
            }
            if (item.Contains("detail")) {
                detail = product;
            }
            if (item.Contains("decal")) {
                decal = product;
            }
        }
    }

    /// <summary>
    /// Clears every slot holding this exact object, then rebuilds the decoration instead of undoing
    /// a single change.
    /// </summary>
    public void TakeOff(StoreProduct product) {
        if (!HasProduct(product)) { return; }

        if ((object)body == product) { body = null; }
        if ((object)detail == product) { detail = null; }
        if ((object)decal == product) { decal = null; }

        UpdateDeco();
    }

    /// <summary>
    /// Replays the remaining products onto baseDeco in body, detail, decal order using a scratch
    /// state. For example, with body and decal on, taking off body replays only decal.
    /// </summary>
    void UpdateDeco() {
        var newTryOns = new StoreTryOnState();
        newTryOns.deco = baseDeco;
        if (body != null) { newTryOns.TryOn(body); }
        if (detail != null) { newTryOns.TryOn(detail); }
        if (decal != null) { newTryOns.TryOn(decal); }

        deco = newTryOns.deco;
    }

    public string PreviewingText() {
        if (HasProductsOn()) {
            var sb = new StringBuilder();
            sb.AppendLine(TextMachine.GetStore("product_popup_previewing"));
            if (body != null) { sb.AppendLine(body.name); }
            if (detail != null) { sb.AppendLine(detail.name); }
            if (decal != null) { sb.AppendLine(decal.name); }
            return sb.ToString();
        } else {
            return string.Empty;
        }
    }

    public string PreviewingText(StoreProduct product) {
        // This is a shallow copy, and TryOn only reassigns the copy's fields, so this instance's
        // slots and decoration stay as they were.
        StoreTryOnState clonedWithTryOn = (StoreTryOnState)MemberwiseClone();

        clonedWithTryOn.TryOn(product);
        return clonedWithTryOn.PreviewingText();
    }

    public bool HasProductsOn() {
        return body != null || detail != null || decal != null;
    }

    public bool HasProduct(StoreProduct product) {
        // The object casts force reference comparison, so only the same product instance counts as
        // tried on.
        return (object)body == product || (object)detail == product || (object)decal == product;
    }

    public override string ToString() {
        return string.Format("[deco={0} body={1} detail={2} decal={3}]", deco, body, detail, decal);
    }
}
