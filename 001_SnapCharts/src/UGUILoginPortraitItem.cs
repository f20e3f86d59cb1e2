/*
 * Shows a description and a portrait image built from a Portrait value, and swaps the displayed
 * image when a new portrait is set. Setup must run first, because it stores the database that
 * SetPortrait uses to build the image.
 */
using UnityEngine;
using UnityEngine.UI;

using System;

public class UGUILoginPortraitItem : UGUIBase {
        
    public Text descriptionField;
    public RectTransform portraitHolder;

    PortraitDatabase portraitDatabase;
    RectTransform portraitRect;

    Portrait currentPortrait;
    public Portrait Portrait {
        get {
            return currentPortrait;
        }
    }

    public void Setup(int index, string description, Portrait portrait, PortraitDatabase db, System.Action<UGUIEvent, int> cb) {
        base.Setup(index, cb);

        portraitDatabase = db;

        if(!String.IsNullOrEmpty(description)) {
            descriptionField.text = description;
        }

        SetPortrait(portrait);
    }

    public void SetPortrait(Portrait portrait) {
        // Rebuilds only when the portrait differs as judged by !=. The previous image object is
        // destroyed, so the holder keeps a single image.
        if(currentPortrait != portrait) {
            currentPortrait = portrait;

            if(portraitRect != null) {
                GameObject.Destroy(portraitRect.gameObject);
            }
            portraitRect = portrait.GetPortraitRectTransform(portraitDatabase);
            portraitRect.SetParent(portraitHolder, false);
            portraitRect.transform.localPosition = Vector3.zero;
            // A uniform scale fits the portrait's width to the holder: a 100-wide holder and a
            // 200-wide portrait give a scale of 0.5.
            portraitRect.transform.localScale = Vector3.one * (portraitHolder.sizeDelta.x / portraitRect.sizeDelta.x);
        }
    }
}
