/*
 * Shows a catalog sprite on the attached Image: the loading sprite first, then the lookup result
 * or the failed sprite, dropping results for requests that a later call replaced.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

[RequireComponent(typeof(Image))]
public class ImageLoader : MonoBehaviour
{
    public SpriteCatalog SpriteCatalog;

    private Image image;
    private string currentSpriteNameOrUrl;

    private void Awake()
    {
        image = GetComponent<Image>();
    }

    public void SetSprite(string spriteNameOrUrl, Dictionary<string, string> headers = null)
    {
        // Asking again for the current name or URL starts no new lookup.
        if (currentSpriteNameOrUrl == spriteNameOrUrl)
            return;
        currentSpriteNameOrUrl = spriteNameOrUrl;

        // SetSprite may run before Awake.
        if (image == null)
            image = GetComponent<Image>();
        image.sprite = SpriteCatalog.Loading;
        var t = SpriteCatalog.GetByUrlOrName(spriteNameOrUrl, headers);
        t.OnComplete += delegate
        {
            if (!t.IsFaulted)
            {
                // A later SetSprite call changes the current value, so this stale result is
                // dropped.
                if (currentSpriteNameOrUrl != spriteNameOrUrl || image == null)
                    return;
                image.sprite = t.Result;
            }
            else
            {
                if (currentSpriteNameOrUrl != spriteNameOrUrl || image == null)
                    return;
                image.sprite = SpriteCatalog.Failed;
            }
        };
    }
}
