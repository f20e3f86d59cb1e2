/*
 * Builds a left-menu list of one plane class's variants so the player can pick an unlocked one.
 * Init fills the list from the class config and skips variants that are locked and flagged
 * hideIfLocked. Selecting a row shows two spinning preview icons, one in the header and one in the
 * big tooltip. Advancing on an unlocked row calls OnCompleted with that variant, and cancelling
 * calls it with null. The handler Init adds to OnCompleted clears the icons, hides the tooltip and
 * puts the menu away, so Init must run before any button callback.
 */
using System;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class UGUIPlaneVariantSelectMenu : UGUILeftMenuList
{
	/// <summary>
	/// Prefab cloned once per shown variant; it must carry a UGUIPlaneListItem, since Init and the
	/// callbacks fetch that component from it.
	/// </summary>
	public RectTransform ListItemPrefab;
	/// <summary>
	/// Gets the chosen variant, or null on cancel; Init adds its own teardown handler, so every
	/// subscriber, added before or after, runs on completion.
	/// </summary>
	public System.Action<VariantConfig> OnCompleted;
	private RectTransform HeaderIconHolder;
	private Text HeaderDescription;
	public RectTransform HeaderPrefab;
	/// <summary>
	/// Preview icons exist only while a row's popup is shown; Update rotates whichever is non-null.
	/// </summary>
	private Transform IconTrf;
	private Transform IconBigTrf;

	/// <summary>
	/// Sets button and title texts, adds the header, then fills the list before selecting and
	/// wiring navigation.
	/// </summary>
	public void Init(PlayerClassConfig planeClassConfig, UGUIGenericLeftMenu leftMenu)
	{
		Init(leftMenu);

		LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_variant_advance");
		LeftMenu.CancelButtonText.text = TextMachine.GetUI("button_hangar_variant_cancel");

		RectTransform newHeader = Instantiate(HeaderPrefab) as RectTransform;
		newHeader.SetParent(LeftMenu.transform, false);
		// Sibling index 1 makes the header the left menu's second child.
		newHeader.SetSiblingIndex(1);

		HeaderIconHolder = newHeader.FindDescendant("IconHolder") as RectTransform;
		HeaderDescription = newHeader.FindDescendant("Description").GetComponent<Text>();

		LeftMenu.TitleText = string.Format(TextMachine.GetUI("title_hangar_variant"));

		PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();

		VariantConfig[] variants = planeClassConfig.variants;

		// i counts only rows actually added, so the index given to Setup matches the row's
		// position in items; with three variants where the second is hidden, the third gets index
		// 1.
		int i = 0;
		foreach (VariantConfig variantConfig in variants)
		{
			bool variantLocked = !playerRecord.playerData.HasUnlockedVariant(variantConfig);
			if (variantConfig.hideIfLocked && variantLocked)
			{
				continue;
			}

			RectTransform itemRT = Instantiate(ListItemPrefab) as RectTransform;
			UGUIPlaneListItem item = itemRT.GetComponent<UGUIPlaneListItem>();

			items.Add(itemRT);

			// Variant rows carry no plane record or character id, so both are null.
			item.Setup(i, planeClassConfig, variantConfig, null, null, variantLocked);

			itemRT.SetParent(LeftMenu.ScrollContent, false);

			++i;
		}

		// Selects whatever index the base already holds, which also triggers the popup for that
		// row.
		SelectItemAtIndex(SelectedItemIndex);


		// Runs on both advance and cancel, so the menu closes either way.
		OnCompleted += (VariantConfig retVariant) =>
		{
			TeardownPopup();
			LeftMenu.InfoTooltipBig.gameObject.SetActive(false);
			PutSelfAway();
		};

		UpdateNavigation();
	}

	protected void Refresh()
	{
		SelectItemAtIndex(SelectedItemIndex);
	}


	/// <summary>
	/// Can be called repeatedly; nulling the fields stops Update from rotating icons that were torn
	/// down.
	/// </summary>
	private void TeardownPopup()
	{
		if (IconTrf != null)
		{
			UGUIPlaneListItem.TeardownPlaneIcon(IconTrf);
			IconTrf = null;
		}
		if (IconBigTrf != null)
		{
			UGUIPlaneListItem.TeardownPlaneIcon(IconBigTrf);
			IconBigTrf = null;
		}
	}

	/// <summary>
	/// Replaces both preview icons and fills the tooltip title and header text for the given row.
	/// </summary>
	private void ShowPopupInfo(UGUIPlaneListItem item)
	{
		PlayerClassConfig playerClassConfig = item.ClassConfig;

		// Clears the previous row's icons first so only one pair is ever rotated.
		TeardownPopup();

		string art = UGUIPlaneListItem.GetArt(playerClassConfig, item.VariantConfig);
		// Locked rows get the item's LockedIconTint; unlocked rows get Color.clear.
		IconTrf = UGUIPlaneListItem.SetupPlaneIcon(HeaderIconHolder, art, 0.5f, 2.2f, item.IsLocked ? item.LockedIconTint : Color.clear, item.PlaneDecoration, playerClassConfig.id);

		art = UGUIPlaneListItem.GetArt(playerClassConfig, item.VariantConfig);
		LeftMenu.InfoTooltipBig.gameObject.SetActive(true);
		LeftMenu.InfoTooltipBigHolder.gameObject.SetActive(true);
		IconBigTrf = UGUIPlaneListItem.SetupPlaneIcon(LeftMenu.InfoTooltipBigHolder, art, 0.5f, 6f, item.IsLocked ? item.LockedIconTint : Color.clear, item.PlaneDecoration, playerClassConfig.id);

		LeftMenu.InfoTooltipBigTitle.text = TextMachine.GetPlaneClassName(playerClassConfig.id);
		LeftMenu.InfoTooltipBigDescriptionHolder.gameObject.SetActive(false);

		// The header is the formatted variant title, a blank line, then the variant's flavor text.
		string headerDescription = string.Format("{0}\n\n{1}", string.Format(TextMachine.GetUI("header_hangar_variant_title"), TextMachine.GetPlaneVariantName(playerClassConfig.id, item.VariantConfig.id)), TextMachine.GetPlaneVariantFlavor(playerClassConfig.id, item.VariantConfig.id));

		HeaderDescription.text = headerDescription;
	}


	protected override void Update()
	{
		base.Update();

		if (IconTrf != null)
		{
			// Tilts the icon 45 degrees about the left axis and spins it about forward at 10
			// degrees per second from 135; at Time.time 9 the spin angle is 225.
			IconTrf.rotation = Quaternion.AngleAxis(-45f, Vector3.left) * Quaternion.AngleAxis(135f + Time.time * 10f, Vector3.forward);
		}
		if (IconBigTrf != null)
		{
			IconBigTrf.rotation = Quaternion.AngleAxis(-45f, Vector3.left) * Quaternion.AngleAxis(135f + Time.time * 10f, Vector3.forward);
		}
	}


	private void ChoseImpl()
	{
		if (isBeingPutAway) { return; }
		OnButtonAdvance();
	}


	//
	// ICoreAPI interface methods
	//
	public override void OnCoreSelect(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData)
	{ 
		base.OnCoreSelect(obj, eventData);

		// obj.Index is the row's position in items, which matches the index given to Setup in
		// Init.
		UGUIPlaneListItem item = GetItemAtIndex(obj.Index).GetComponent<UGUIPlaneListItem>();

		if (item != null)
		{		
			ShowPopupInfo(item);

			// Locked rows show a different advance label, since advancing on them does nothing.
			if (item.IsLocked)
			{
				LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_variant_advance_locked");
			}
			else
			{
				LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_variant_advance");
			}
		}
	}
	public override void OnCoreDeselect(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData) { 
		base.OnCoreDeselect(obj, eventData);

		// Drops the preview icons when a row loses selection.
		TeardownPopup();
	}
	public override void OnCoreClick(UICoreControl obj, UICoreClickType clickType, UnityEngine.EventSystems.BaseEventData eventData)
	{
		base.OnCoreClick(obj, clickType, eventData);
		// A click uses the same path as the advance button, including the lock check.
		OnButtonAdvance();
	}
	//
	// Button callbacks
	//

	public override void OnButtonAdvance()
	{
		if (isBeingPutAway)
		{
			return;
		}
		RectTransform selectedRT = GetSelectedItem();
		if (selectedRT != null)
		{
			UGUIPlaneListItem item = selectedRT.GetComponent<UGUIPlaneListItem>();

			// Locked rows return before base.OnButtonAdvance, so nothing happens at all.
			if (item.IsLocked)
			{
				return;
			}

			if (OnCompleted != null)
			{
				OnCompleted(item.VariantConfig);
			}


		}

		// Reached also when no row is selected; then only the base behavior runs.
		base.OnButtonAdvance();
	}

	public override void OnButtonCancel()
	{
		if (isBeingPutAway)
		{
			return;
		}

		if (OnCompleted != null)
		{
			// Null tells subscribers the player cancelled without choosing.
			OnCompleted(null);
		}

		base.OnButtonCancel();
	}

	void OnDestroy()
	{
	}
}
