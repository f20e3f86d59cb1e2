/*
 * Scene references for the store's left panel: currency text, portrait, and containers with
 * prefabs for the banner, specials, section list and single-section view. The store screen
 * switches these containers on and off by page and inserts slot prefabs under the slot parents.
 * FallbackProductIcon names the icon used when a product has none.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UGUIStoreLeftMenu : MonoBehaviour
{
    public TextMeshProUGUI TextCurrency;
    public string FallbackProductIcon;

    public RectTransform ScrollContent;

    [Header("Portrait")]
    public ImageLoader PortraitImage;

    [Header("Banner")]
    public RectTransform BannerTransform;
    public RectTransform BannerPrefab;

    [Header("Specials")]
    public RectTransform SpecialsTransform;
    public TextMeshProUGUI SpecialsTitle;
    public UGUICountdownTimer SpecialsTime;
    public RectTransform SpecialsSlots;
    public RectTransform SpecialsSlotPrefab;

    [Header("Sections")]
    public RectTransform SectionsTransform;
    public RectTransform SectionsPrefab;

    [Header("Section")]
    public RectTransform SectionTransform;
    public TextMeshProUGUI SectionTitle;
    public RectTransform SectionSlots;
    public RectTransform SectionSlotPrefab;
}
