/*
 * Holds the inspector-assigned references for the trade panel that UGUISecureTrade reads and
 * writes: two pages, each side's currency field, currency icon, item slots and accept widgets, and
 * the fee line and buttons. It has no behaviour of its own.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UGUISecureTradeLeftMenu : MonoBehaviour
{
    public string FallbackProductIcon;
    public RectTransform ScrollContent;
    public Sprite SpriteAccepted;
    public Sprite SpriteNotAccepted;
    public TextMeshProUGUI TextDescription;   

    [Header("Prefabs")]
    public GameObject ItemPrefab;

    [Header("Pages")]
    public GameObject PageTrade;
    public GameObject PageItems;

    [Header("YourOffer")]
    public TextMeshProUGUI YourOfferCurrencyIcon;
    /// <summary>
    /// The own slots, in this order, are what the local part's item list is rebuilt from after a
    /// slot changes.
    /// </summary>
    public List<ItemIcon> YourOfferItemSlots;
    public TMP_InputField YourOfferCurrency;

    [Header("OtherOffer")]
    public TextMeshProUGUI OtherOfferCurrencyIcon;
    public List<ItemIcon> OtherOfferItemSlots;
    public TMP_InputField OtherOfferCurrency;

    [Header("Fee")]
    public TextMeshProUGUI FeeText;
    public UGUIGridButtonItem FeeTypeButton;
    public Text FeeTypeButtonText;
    public UGUIGridButtonItem FeePayerButton;
    public Text FeePayerButtonText;

    [Header("Accept")]
    public Image YourAcceptIcon;
    public UGUIGridButtonItem YourAcceptButton;
    public Text YourAcceptButtonText;
    public Image OtherAcceptIcon;
    public UGUIGridButtonItem OtherAcceptButton;
    public Text OtherAcceptButtonText;
}
