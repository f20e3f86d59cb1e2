/*
 * A store list entry that records what it stands for, whether a product, section, currency entry,
 * payment method or package, so the store's click and select handlers can read it back. Setup
 * passes the index and callback to the base, stores the references, fills the title and
 * description (a null description becomes empty) and picks an icon. When both an icon and an
 * ItemIcon exist, the icon is rendered through a placeholder inventory item; otherwise the
 * ItemIcon is hidden. Cleanup also kills the icon.
 */
using UnityEngine;
using TMPro;
using System;
using UnityEngine_Image = UnityEngine.UI.Image;

public class UGUIStoreListButtonItem : UGUIBase
{
    public TMP_Text TitleField;
    public TMP_Text DescriptionField;

    public GameObject IconHolder;
    public UnityEngine_Image Icon;

    public ItemIcon ItemIcon;

    /// <summary>
    /// Read by the store's click handler to choose an action; PRODUCT falls to its default branch.
    /// </summary>
    public ItemType Type { get; private set; }

    public StoreStore Store { get; private set; }
    public StoreSection Section { get; private set; }
    public StoreProduct Product { get; private set; }
    public StoreShelveItem Item { get; private set; }

    public StoreCurrencyPackage CurrencyPackage { get; private set; }
    public string CurrencyMethod { get; private set; }

    public enum ItemType
    {
        PRODUCT,
        CURRENCY,
        SECTION,
        METHOD,
        PACKAGE
    }


    public void Setup(int index, ItemType type, StoreStore store, StoreSection section, StoreProduct product, StoreShelveItem item, 
        string title, string desc, StoreCurrencyPackage currencyPackag, string currencyMethod, Action<UGUIEvent, int> cb)
    {
        base.Setup(index, cb);

        this.Type = type;

        this.Store = store;
        this.Section = section;
        this.Product = product;
        this.Item = item;
        this.CurrencyPackage = currencyPackag;
        this.CurrencyMethod = currencyMethod;

        if (this.TitleField != null)
            this.TitleField.text = title;
        if (this.DescriptionField != null)
            this.DescriptionField.text = desc == null? string.Empty: desc;

        string icon = null;
        
        // Later checks override earlier ones: CURRENCY, METHOD and PACKAGE always use the fixed
        // currency icon, while other types use the section's icon if it has one.
        if (section != null && !string.IsNullOrEmpty(section.icon))
        {
            icon = section.icon;
        }
        if (type == ItemType.CURRENCY)
        {
            icon = "ItemCurrencyProduct";
        }
        if (type == ItemType.METHOD)
        {
            icon = "ItemCurrencyProduct";
        }
        if (type == ItemType.PACKAGE)
        {
            icon = "ItemCurrencyProduct";
        }


        // Without an icon, as for a product entry whose section has none, the ItemIcon is hidden.
        if (this.ItemIcon != null && icon != null)
        {
            var itemConfig = new ItemConfig
            {
                id = "fake",
                icon = icon,
                hexColor = (section == null? null: section.iconHexColor),
                slot = EquipmentSlot.ConsumableAction,
                uses = 0
            };

            InventoryItem fake = new InventoryItem(InventoryId.None, itemConfig);
            this.ItemIcon.SetItemWithStandardScaling(fake);
            this.ItemIcon.SetVisible(true);
        }
        else if (this.ItemIcon != null)
        {
            this.ItemIcon.SetVisible(false);
        }
    }


    public override void Cleanup()
    {
        base.Cleanup();
        if (this.ItemIcon != null)
        {
            this.ItemIcon.Kill();
        }
    }
}
