/*
 * A scrollable picker for the base part of a player portrait, built on the list focus manager.
 * Awake wires the manager's close, back, choose and select events. Init finds the control group
 * and scroll view, builds a portrait database from the "PortraitParts" pool and creates one item
 * per base part, highlighting the one matching the current portrait. Choosing stores the item's
 * portrait and puts the group away, while cancelling first restores the starting portrait. On
 * close the object destroys itself and reports the chosen portrait's string, or an empty string
 * when none is set, through OnCompleted.
 */
using DarkConfig;
using Lidgren.Network;
using PathologicalGames;
using Rewired;
using VeldeNia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using UI = UnityEngine.UI;


public class UGUIPortraitSelector : ListFocusManager
{
    [Header("Content")]
    [SerializeField]
    private RectTransform portraitDisplayPrefab;

    [SerializeField]
    private RectTransform scrollContent;
    private ScrollRect scrollRect;

    [SerializeField]
    private RectTransform selectionHighlight;


    [Header("Controls")]
    [SerializeField]
    private Text titleText;

    [SerializeField]
    private GameObject ActionButton;

    [SerializeField]
    private GameObject AlternateButton;

    [SerializeField]
    private GameObject CancelButton;

    [SerializeField]
    private Text ActionButtonText;

    [SerializeField]
    private Text AlternateButtonText;

    [SerializeField]
    private Text CancelButtonText;

    private PortraitDatabase portraitDatabase;

    public Action<string> OnCompleted;

    private Portrait selectedPortrait;
    /// <summary>
    /// Kept so cancelling can restore the portrait the picker opened with.
    /// </summary>
    private Portrait initialPortrait;

    protected void Awake()
    {
        // Called by base FocusManager class
        OnClose += delegate
        {
            Cleanup();

            if (OnCompleted != null)
            {
                OnCompleted(selectedPortrait == null ? string.Empty : selectedPortrait.ToString());
            }
        };

        OnBack += OnButtonCancel;
        OnChoose += OnItemChoose;
        OnSelect += OnSelectItem;
    }


    public void Init(Portrait currentPortrait)
    {
        ControlGroup = base.GetComponent<UICoreControlGroup>();
        scrollRect = base.GetComponentInChildren<ScrollRect>();

        portraitDatabase = new PortraitDatabase(PoolManager.Pools["PortraitParts"]);

        initialPortrait = currentPortrait;
        selectedPortrait = initialPortrait;

        PopulatePortraits();

        titleText.text = TextMachine.GetUI("portrait_header");
        ActionButtonText.text = TextMachine.GetUI("menu_select");
    }

    private void PopulatePortraits()
    {
        List<PortraitPart> baseParts = portraitDatabase.GetParts(PortraitSlotEnum.Base);
        for (int b = 0; b < baseParts.Count; ++b)
        {
            // Each candidate portrait holds only a base part.
            Portrait portrait = new Portrait();
            portrait.parts.Add(PortraitSlotEnum.Base, baseParts[b].PartId);

            RectTransform portraitDisplay = portrait.GetPortraitRectTransform(portraitDatabase);
            RectTransform item = GameObject.Instantiate(portraitDisplayPrefab, scrollContent);
            // The scale makes the display's width match the item's: an item 100 wide holding a
            // display 400 wide gives 0.25 on every axis.
            portraitDisplay.transform.localScale= Vector3.one* (item.sizeDelta.x / portraitDisplay.sizeDelta.x );

            portraitDisplay.SetParent(item, false);

            UGUIPortraitSelectorItem selectItem = item.GetComponent<UGUIPortraitSelectorItem>();
            selectItem.portrait = portrait;

            // Matching compares string forms, so the current portrait is highlighted only if it
            // matches a base-only candidate.
            if (selectItem.isPortrait(selectedPortrait))
            {
                SelectPortrait(selectItem);

                // The highlight moves now, but focus selection waits a frame, by which time
                // AddItem below has run for this item.
                StartCoroutine(SelectionCoroutine(selectItem));
            }

            AddItem(item, null);
        }
    }

    private IEnumerator SelectionCoroutine(UGUIPortraitSelectorItem selection)
    {
        yield return null; // Wait a frame for all to initialize

        if (selection != null)
        {
            SelectItemAtIndex(selection.Index);
        }
    }


    private void SelectPortrait(UGUIPortraitSelectorItem item)
    {
        if(selectionHighlight == null)
        {
            return;
        }

        selectionHighlight.gameObject.SetActive(true);
			
        // There is a single highlight; it is moved under the chosen item and centred on it.
        selectionHighlight.SetParent(item.transform, false);
        selectionHighlight.transform.localPosition = Vector3.zero;

    }

    private void OnItemChoose()
    {
        RectTransform item = GetSelectedItem();
        UGUIPortraitSelectorItem portraitItem = item.GetComponent<UGUIPortraitSelectorItem>();
        // The chosen item's portrait becomes the result reported on close.
        selectedPortrait = portraitItem.portrait;

        SelectPortrait(portraitItem);

        OnButtonAdvance();
    }

    public void OnSelectItem(int selectedItem)
    {
        RectTransform selectedElement = GetSelectedItem();
        if (selectedElement == null)
        {
            return;
        }

        // Scrolls so the newly selected item is kept visible in the scroll view.
        FocusManagerHelper.ScrollToSelected(this.scrollRect, this.scrollRect.content, selectedElement);
    }

    public void OnButtonCancel()
    {
        // Reverting before putting the group away means a later close reports the starting
        // portrait.
        selectedPortrait = initialPortrait;
        PutSelfAway();
    }

    public void OnButtonAdvance()
    {
        PutSelfAway();
    }

    public void OnButtonAlternate()
    {
    }

    private void PutSelfAway()
    {
        ControlGroup.PutAway();
    }

    private void Cleanup()
    {
        // Destroys the whole picker object, including every spawned item.
        Destroy(gameObject);
    }
}
