/*
 * A left-menu list for choosing the class of a new plane. Init adds a header, fills the list with
 * one row per visible class, unlocked classes first, and hooks OnCompleted to tear down and close
 * the menu. Selecting a row spawns two spinning preview icons, one in the header and one in the
 * big tooltip; deselecting removes them, and Update keeps them turning. Advance reports the
 * selected unlocked class through OnCompleted, Cancel reports null, and advancing on a locked row
 * does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Smooth.Pools;
using Smooth.Algebraics;
using VeldeNia.Common;

public class UGUIPlaneSelectMenu : UGUILeftMenuList
{
    public RectTransform ListItemPrefab;
    public Action<PlayerClassConfig> OnCompleted;

    private RectTransform HeaderIconHolder;
    private Text HeaderDescription;
    public RectTransform HeaderPrefab;
    private Transform IconTrf;
    private Transform IconBigTrf;

    public override void Init(UGUIGenericLeftMenu leftMenu) {
        base.Init(leftMenu);
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_newplane_advance");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("button_hangar_newplane_cancel");

        RectTransform header = (RectTransform)GameObject.Instantiate(HeaderPrefab);
        header.SetParent(LeftMenu.transform, false);
        // Sibling index 1 places the header as the left menu's second child.
        header.SetSiblingIndex(1);
        HeaderIconHolder = header.FindDescendant("IconHolder") as RectTransform;
        HeaderDescription = header.FindDescendant("Description").GetComponent<Text>();

        LeftMenu.TitleText = string.Format(TextMachine.GetUI("title_hangar_newplane"));
        var playerRecord = GameClient.Instance.GetLocalPlayerRecord();

        // Show preview planes (locked) for all plane classes
        var playerClassConfigs = new List<PlayerClassConfig>(SBConfig.Instance.GetPlayerClassConfigs().Count);
    	var dict = SBConfig.Instance.GetPlayerClassConfigs();
        foreach (var kvp in dict) {
			var planeClassConfig = kvp.Value;
			// Pre-release classes are listed only while pre-release content is shown; hideIfLocked
			// classes are listed only once unlocked.
			if (planeClassConfig.preRelease == true && SBConfig.IsShowingPreleaseContent() == false) {
				continue;
			}

			if (planeClassConfig.hideIfLocked == true && playerRecord.playerData.HasUnlockedPlane(planeClassConfig) == false) {
                continue;
			}

            playerClassConfigs.Add(planeClassConfig);
        }

		// Unlocked before locked, then ascending sortKey, then id. E.g. a locked class with
		// sortKey 1 still comes after an unlocked class with sortKey 5.
		playerClassConfigs.Sort((a, b) => {
			var aLocked = !playerRecord.playerData.HasUnlockedPlane(a);
			var bLocked = !playerRecord.playerData.HasUnlockedPlane(b);
			if (aLocked != bLocked) {
				return !bLocked ? 1 : -1;
			}

			if (a.sortKey != b.sortKey) {
				return a.sortKey.CompareTo(b.sortKey);
			}

			return a.id.CompareTo(b.id);
		});

        for (int i = 0; i < playerClassConfigs.Count; ++i)
        {
            var planeClassConfig = playerClassConfigs[i];

            var isLocked = !playerRecord.playerData.HasUnlockedPlane(planeClassConfig);
            var listItem = (RectTransform)GameObject.Instantiate(ListItemPrefab);
            var listItemData = listItem.GetComponent<UGUIPlaneListItem>();
            items.Add(listItem);
            // The index matches this row's position in items, which is how OnCoreSelect finds it
            // again. With no plane record and no variant, locked rows show their unlock
            // requirement.
            listItemData.Setup(i, planeClassConfig, null, null, isLocked, null);
            listItem.SetParent(LeftMenu.ScrollContent, false);
        }

        SelectItemAtIndex(SelectedItemIndex);

        // Added with +=, so it runs for both outcomes: a class on advance and null on cancel.
        OnCompleted += (planeClassConfig) =>
        {
            TeardownPopup();
            LeftMenu.InfoTooltipBig.gameObject.SetActive(false);
            PutSelfAway();
        };
        UpdateNavigation();
    }

    private void TeardownPopup() {
        if (IconTrf != null) {
            UGUIPlaneListItem.TeardownPlaneIcon(IconTrf);
            IconTrf = null;
        }
        if (IconBigTrf != null) {
            UGUIPlaneListItem.TeardownPlaneIcon(IconBigTrf);
            IconBigTrf = null;
        }
    }

    void ShowPopupInfo(UGUIPlaneListItem item) {
        PlayerClassConfig classConfig = item.ClassConfig;
        // Removing the previous icons first keeps a change of selection from leaving earlier icons
        // spawned.
        TeardownPopup();
        string art = UGUIPlaneListItem.GetArt(classConfig, classConfig.GetDefaultVariant());
        // Scale 2.2 is above PLANE_SCALE_HIGH_POLY, so both preview icons use high-poly art.
        IconTrf = UGUIPlaneListItem.SetupPlaneIcon(HeaderIconHolder, art, 0.5f, 2.2f, item.IsLocked ? item.LockedIconTint : Color.clear,
            item.PlaneDecoration, classConfig.id);
        
        art = UGUIPlaneListItem.GetArt(classConfig, classConfig.GetDefaultVariant());
        LeftMenu.InfoTooltipBig.gameObject.SetActive(true);
        LeftMenu.InfoTooltipBigHolder.gameObject.SetActive(true);
        IconBigTrf = UGUIPlaneListItem.SetupPlaneIcon(LeftMenu.InfoTooltipBigHolder, art, 0.5f, UGUIPlaneListItem.PLANE_SCALE_LARGE, item.IsLocked ? item.LockedIconTint : Color.clear,
            item.PlaneDecoration, classConfig.id);
        LeftMenu.InfoTooltipBigTitle.text = TextMachine.GetPlaneClassName(classConfig.id);
        LeftMenu.InfoTooltipBigDescriptionHolder.gameObject.SetActive(false);

        var record = GameClient.Instance.GetLocalPlayerRecord();

        HeaderDescription.text = TextMachine.GetPlaneHangarBulletList(
			record,
            classConfig,
            item
            );
    }

    protected override void Update()
    {
        base.Update();
        if (IconTrf != null) {
            // The same orientation as SetupPlaneIcon, plus a spin of 10° per second about the
            // forward axis.
            IconTrf.rotation = Quaternion.AngleAxis(-45, Vector3.left) * Quaternion.AngleAxis(135 + Time.time * 10, Vector3.forward);
        }
        if (IconBigTrf != null) {
            IconBigTrf.rotation = Quaternion.AngleAxis(-45, Vector3.left) * Quaternion.AngleAxis(135 + Time.time * 10, Vector3.forward);
        }
    }

    void ChoseImpl() {
        if (this.isBeingPutAway)
            return;
        OnButtonAdvance();
    }

    public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData) {
        base.OnCoreSelect(obj, eventData);
        UGUIPlaneListItem item = GetItemAtIndex(obj.Index).GetComponent<UGUIPlaneListItem>();
        if (item != null) {
            ShowPopupInfo(item);
        }
    }

    public override void OnCoreDeselect(UICoreControl obj, BaseEventData eventData) {
        base.OnCoreDeselect(obj, eventData);
        TeardownPopup();
    }


    public override void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData) {
        base.OnCoreClick(obj, clickType, eventData);
        OnButtonAdvance();
    }

    /// <summary>
    /// The isBeingPutAway check stops a second completion once OnCompleted has started putting the
    /// menu away.
    /// </summary>
    public override void OnButtonAdvance()
    {
        if (this.isBeingPutAway)
            return;
        var item = GetSelectedItem();
        if (item != null) {
            var itemData = item.GetComponent<UGUIPlaneListItem>();
            // Returns before base.OnButtonAdvance, so a locked row neither completes nor advances.
            if (itemData.IsLocked) {
                return;
            }
            if (OnCompleted != null)
            {
                OnCompleted(itemData.ClassConfig);
            }
        }
        base.OnButtonAdvance();
    }

    public override void OnButtonCancel()
    {
        if (this.isBeingPutAway)
            return;
        
        if (OnCompleted != null)
        {
            // Null tells listeners that no class was chosen.
            OnCompleted(null);
        }
        base.OnButtonCancel();
    }
}
