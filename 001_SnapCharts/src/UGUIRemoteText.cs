/*
 * Fills a Text or TextMeshPro label with text downloaded from Url. It shows the bundled Fallback
 * first, and shows it again on a network or HTTP error. Each enable restarts the download
 * coroutine and each disable stops it. With DisableSelfOnEmptyText set, an empty result hides the
 * whole object.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;

using UnityEngine.Networking;

public class UGUIRemoteText : MonoBehaviour
{
    [Tooltip("If you don't want a remote text leave this empty")]
    public string Url;
    
    [Tooltip("Gets displayed if offline or error")]
    public TextAsset Fallback;
    [Tooltip("Where should we place the text")]
    public GameObject Text;
    
    public bool DisableSelfOnEmptyText = true;
    
    void SetText(string text)
    {
        if (Text != null)
        {
            var top = Text.GetComponent<Text>();
            if (top != null)
                top.text = text;

            // Both component types are written when present, so either kind of label works.
            var tmpro = Text.GetComponent<TMPro.TextMeshProUGUI>();
            if (tmpro != null)
                tmpro.text = text;
        }
            

        if (DisableSelfOnEmptyText)
            gameObject.SetActive(!String.IsNullOrEmpty(text));
    }

    void OnEnable()
    {
        StopAllCoroutines();
        StartCoroutine(CoUpdateText());
    }

    void OnDisable()
    {
        StopAllCoroutines();
    }

    IEnumerator CoUpdateText()
    {
        // The fallback is shown up front when there is no URL or when the fallback has content, so
        // the label is not blank while the request runs.
        if (Fallback != null && (String.IsNullOrEmpty(Url) || !String.IsNullOrEmpty(Fallback.text)))
            SetText(Fallback.text);
        if (!String.IsNullOrEmpty(Url))
        {
            var handler = new DownloadHandlerBuffer();
            var req = new UnityWebRequest(Url, "GET", handler, null);

            yield return req.SendWebRequest();
            
            if (!req.isNetworkError && !req.isHttpError)
                SetText(handler.text);
            else if (Fallback != null)
                SetText(Fallback.text);
        }
    }
}
