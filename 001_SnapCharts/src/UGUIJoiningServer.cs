using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The screen shown while the client logs in, joins a server or goes through a portal: a status
/// title with an optional subtitle, the pilot's portrait and a loading picture for the
/// destination.
/// </summary>
public class UGUIJoiningServer : MonoBehaviour
{
    [Serializable]
    public struct LoadingImage
    {
        public LoadingImageEnum Type;
        public GameObject Image;
    }

    public Text Title;
    public Text Subtitle;
    public RectTransform PortraitHolder;
    public LoadingImage[] LoadingImages;

    Portrait shownPortrait;
    RectTransform portraitRect;

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// textKey is a UI text key.
    /// </summary>
    public void SetText(string textKey)
    {
        SetText(textKey, string.Empty);
    }

    /// <summary>
    /// titleKey is a UI text key, whose placeholders are filled in; subtitle is shown as given,
    /// and hidden when empty.
    /// </summary>
    public void SetText(string titleKey, string subtitle)
    {
        Title.text = TextMachine.GetUIWithReplacements(titleKey);
        if (Subtitle != null)
        {
            Subtitle.text = subtitle ?? string.Empty;
            Subtitle.gameObject.SetActive(!string.IsNullOrEmpty(subtitle));
        }
    }

    /// <summary>
    /// Shows the picture of that type and hides the others; None hides them all.
    /// </summary>
    public void SetLoadingImage(LoadingImageEnum type)
    {
        if (LoadingImages == null)
        {
            return;
        }
        foreach (LoadingImage image in LoadingImages)
        {
            if (image.Image != null)
            {
                image.Image.SetActive(image.Type == type && type != LoadingImageEnum.None);
            }
        }
    }

    /// <summary>
    /// Builds the portrait in the holder, scaled to its width; the same portrait again is kept.
    /// </summary>
    public void ShowPortrait(Portrait portrait)
    {
        if (portrait == shownPortrait || PortraitHolder == null)
        {
            return;
        }
        shownPortrait = portrait;
        if (portraitRect != null)
        {
            Destroy(portraitRect.gameObject);
            portraitRect = null;
        }
        if (portrait == null)
        {
            return;
        }
        portraitRect = portrait.GetPortraitRectTransform(PlayerHud.Instance.portraitDatabase);
        portraitRect.SetParent(PortraitHolder, false);
        portraitRect.localPosition = Vector3.zero;
        portraitRect.localScale = Vector3.one * (PortraitHolder.sizeDelta.x / portraitRect.sizeDelta.x);
    }
}
