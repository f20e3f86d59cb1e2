/*
 * Turns a space-separated badge string into a list of entries and passes it to the ContentTable
 * base through Set. Parsed lists are cached by their exact input string. SetContent then applies
 * each entry: it takes the sprite from SpriteCatalog by name and sets it, with the entry's color,
 * on an Image and/or SpriteRenderer. It can also place the entry along Axis, optionally centered,
 * and copy this object's layer.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIBadges : ContentTable<UIBadges.Entry>
{
    /// <summary>
    /// The cache is keyed by the full badge string, and the shown code never removes entries.
    /// Repeated strings reuse the same list instance.
    /// </summary>
    Dictionary<string, List<Entry>> badgesCache = new Dictionary<string, List<Entry>>();

    public struct Entry
    {
        public string Sprite;
        public Color Color;
        public int Idx;
    }

    public SpriteCatalog SpriteCatalog;
    public bool IsTransformCalculated;
    public bool IsCentered;
    public bool IsSetChildLayer;
    public bool UseImage;
    public bool UseSpriteRenderer;
    public Vector3 Axis;

    //Format: "spriteName em|f0484a titan"
    public void SetBadgesFromString(string badges)
    {
        // A null string clears the table through Set(null).
        if (badges == null)
            Set((List<UIBadges.Entry>)null);
        else
        {
            List<UIBadges.Entry> result = null;
            if (!this.badgesCache.TryGetValue(badges, out result))
            {
                result = new List<UIBadges.Entry>();
                ParseBadgesString(badges, ref result);
                // The list is cached even when parsing returned false, keeping whatever entries
                // were added before the failure.
                this.badgesCache[badges] = result;
            }
            this.Set(result);
        }
    }

    /// <summary>
    /// Splits on single spaces. A token "name|hex" takes its color from the hex part and falls back
    /// to white if that fails to parse; a bare token is white. Idx is the entry's position, so
    /// "star em|f0484a" gives star at 0 and em at 1. Null or empty input adds nothing and returns
    /// true. On an exception the error is logged, false is returned, and earlier entries stay in
    /// result.
    /// </summary>
    public static bool ParseBadgesString(string badges, ref List<Entry> result)
    {
        try
        {
            if (string.IsNullOrEmpty(badges))
            {
                return true;
            }
            string[] tags = badges.Split(' ');
            foreach (string tag in tags)
            {
                if (tag.Contains("|"))
                {
                    var parts = tag.Split('|');
                    var colorParsed = parts[1].HexToColor();
                    result.Add(new UIBadges.Entry()
                    {
                        Idx = result.Count,
                        Sprite = parts[0],
                        Color = colorParsed.HasValue ? colorParsed.Value : Color.white
                    });
                }
                else
                {
                    result.Add(new UIBadges.Entry()
                    {
                        Idx = result.Count,
                        Sprite = tag,
                        Color = Color.white
                    });
                }
            }
            return true;
        }
        catch (Exception exc)
        {
            Jot.Error(exc);
            return false;
        }
    }

    /// <summary>
    /// Idx is part of equality, so the same badge at a different position counts as changed.
    /// </summary>
    protected override bool IsContentEntryEqual(Entry a, Entry b) 
    {
        return (a.Sprite == b.Sprite) && (a.Color == b.Color) && (a.Idx == b.Idx);
    }

    protected override UTask SetContent(int idx, Entry entry, GameObject contentEntry, int entryCount)
    {
        Sprite sprite = this.SpriteCatalog.GetByName(entry.Sprite);

        if (this.UseImage)
        {
            Image image = contentEntry.GetComponent<Image>();
            if ((UnityEngine.Object)image != (UnityEngine.Object)null)
            {
                image.sprite = sprite;
                image.color = entry.Color;
            }
        }

        if (this.UseSpriteRenderer)
        {
            SpriteRenderer spriteRenderer = contentEntry.GetComponent<SpriteRenderer>();
            if ((UnityEngine.Object)spriteRenderer != (UnityEngine.Object)null)
            {
                spriteRenderer.sprite = sprite;
                spriteRenderer.color = entry.Color;
            }
        }

        if (this.IsTransformCalculated) //ignore prefab defaults -- may not need to center
        {
            // Example: Axis (1,0,0) and 3 entries give center (1,0,0), so Idx 0, 1 and 2 land at x
            // = -1, 0 and 1. Without IsCentered, Idx 0 sits at the origin.
            Vector3 center = !this.IsCentered ? Vector3.zero : (this.Axis * (float)(entryCount - 1) * 0.5f);
            contentEntry.transform.localPosition = this.Axis * (float)entry.Idx - center;
        }

        if (this.IsSetChildLayer)
            contentEntry.layer = this.gameObject.layer;

        // No asynchronous work is done, so a null task is returned.
        return (UTask)null;
    }
}
