/*
 * Resolves sprites by plain name or by http/https URL through a cache keyed by name. Init fills
 * the cache from the Sprites list on the first call to any public method. A name missing from the
 * cache resolves to Fallback. A URL is downloaded by a coroutine running on a hidden, persistent
 * GameObject, because StartCoroutine belongs to MonoBehaviour and a ScriptableObject cannot run
 * one. FreeDownloadSlots limits how many downloads run at once. A downloaded sprite is cached
 * under its URL, so later requests for that URL complete at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.Networking;
using UnityEngine.UI;
using VeldeNia.Common;

[CreateAssetMenu(fileName = "SpriteCatalog", menuName = "SO/SpriteCatalog", order = 1)]
public class SpriteCatalog : ScriptableObject
{
    private class CoroutineContext : MonoBehaviour
    { }

	public List<Sprite> Sprites;
	public Sprite Fallback, Loading, Failed;

    /// <summary>
    /// NonSerialized keeps the context, the init flag and the cache out of the saved asset, so they
    /// exist only at runtime.
    /// </summary>
    [NonSerialized]
    CoroutineContext coroutineContext;

    [NonSerialized]
    bool initialized = false;

    [NonSerialized]
    private Dictionary<string, Sprite> quickAccess = new Dictionary<string, Sprite>();

    public int FreeDownloadSlots = 1;

    private void Init()
    {
        if (!initialized)
        {
            initialized = true;

            GameObject cc = new GameObject("CoroutineContext");
            coroutineContext = cc.AddComponent<CoroutineContext>();
            cc.hideFlags = HideFlags.HideAndDontSave;

            DontDestroyOnLoad(cc);

            foreach (Sprite sp in Sprites)
            {
                if (sp == null)
                {
                    continue;
                }
                // Null entries are skipped, and a later sprite with the same name replaces an
                // earlier one in the cache.
                quickAccess[sp.name] = sp;            
            }
        }
    }

    private bool IsUrl(string name)
    {
        return !string.IsNullOrEmpty(name) && (name.StartsWith("http://") || name.StartsWith("https://"));
    }

    /// <summary>
    /// Removing an entry makes the next GetByUrlOrName download a cached URL again, or lets a name
    /// that GetByName cached as Fallback be looked up afresh.
    /// </summary>
    public void Invalidate(string name)
    {
        Init();

        if (quickAccess != null && quickAccess.ContainsKey(name))
        {
            quickAccess.Remove(name);
        }
    }

    public bool IsAvailableInQuickAcccess(string name)
    {
        Init();
        return quickAccess != null && quickAccess.ContainsKey(name);
    }

    /// <summary>
    /// Reuses the ImageLoader already on the image's object and adds one only when none exists; a
    /// null image does nothing.
    /// </summary>
    public void SetImageByUrlOrName(string name, Image image, Dictionary<string, string> headers = null)
    {
        Init();

        if (image == null)
        {
            return;
        }
        ImageLoader loader;
        loader = image.GetComponent<ImageLoader>();

        if (loader == null)
        {
            loader = image.gameObject.AddComponent<ImageLoader>();
        }

        loader.SetSprite(name, headers);
    }

    public UTask<Sprite> GetByUrlOrName(string name, Dictionary<string, string> headers = null)
    {
        Init();

        // The task completes before returning on a cache hit, or with Fallback for any name that
        // is not a URL, including null; only the URL path completes later from the coroutine.
        UTask<Sprite> t = new UTask<Sprite>(null);
        Sprite sp = null;
        if (quickAccess != null && name != null && quickAccess.TryGetValue(name, out sp))
        {
            t.CompleteResult(sp);
        }
        else
        {
            if (IsUrl(name))
            {
                coroutineContext.StartCoroutine(CoDownloadAndResolve(name, t, headers));
            }
            else
            {
                t.CompleteResult(Fallback);
            }
        }
        return t;
    }

    System.Collections.IEnumerator CoDownloadAndResolve(string url, UTask<Sprite> d, Dictionary<string, string> headers = null)
    {
        // Checks once per frame for a free slot and finishes from the cache if another download
        // has stored this URL meanwhile; with the default of 1 slot, downloads run one after
        // another.
        while (FreeDownloadSlots <= 0)
        {
            if (quickAccess.ContainsKey(url))
            {
                d.CompleteResult(quickAccess[url]);
                yield break;
            }
            yield return null;
        }
        Jot.Out("download sprite from", url);

        FreeDownloadSlots--;

        WWW w = new WWW(url, null, headers);
        yield return w;

        try
        {
            if (string.IsNullOrEmpty(w.error))
            {
                Texture2D texture = w.texture;
                Rect sr = new Rect(0, 0, texture.width, texture.height);
                Vector2 pivot = new Vector2(0.5f, 0.5f);
                Sprite sp = Sprite.Create(texture, sr, pivot);
                quickAccess[url] = sp;
                d.CompleteResult(sp);
            }
            else
            {
                Jot.Error("failed to download", url, w.error);
                d.CompleteFault(new Exception(w.error));
            }
        }
        catch (Exception e)
        {
            d.CompleteFault(e);
        }
        finally
        {
            // The slot is given back whether the sprite was built, the request failed, or sprite
            // creation threw.
            FreeDownloadSlots++;
        }
    }

    /// <summary>
    /// An empty or null name gives Fallback. On a miss, fallbackSprite is returned without caching
    /// it. A miss without one caches Fallback under the name, so HasSpriteByName and
    /// IsAvailableInQuickAcccess then report true for it.
    /// </summary>
    public Sprite GetByName(string name, Sprite fallbackSprite = null)
    {
        Init();
        if (string.IsNullOrEmpty(name))
        {
            return Fallback;
        }
        Sprite sp = null;
        if (quickAccess != null && name != null && quickAccess.TryGetValue(name, out sp))
        {
            return sp;
        }
        if (fallbackSprite != null)
        {
            return fallbackSprite;
        }
        quickAccess[name] = Fallback;
        return Fallback;
    }

    public bool HasSpriteByName(string name)
    {
        Init();
        return quickAccess != null && name != null && quickAccess.ContainsKey(name);
    }
    
}
