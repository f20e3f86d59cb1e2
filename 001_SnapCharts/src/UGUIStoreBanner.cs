/*
 * Exposes a store banner's image, title, countdown timer and subtext to the store screen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UGUIStoreBanner : MonoBehaviour
{
    public ImageLoader BannerImage;
    public TextMeshProUGUI BannerTitle;
    public UGUICountdownTimer BannerTime;
    public TextMeshProUGUI BannerSubText;
}
