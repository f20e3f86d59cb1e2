/*
 * Hangar menu that lists the local player's plane slots, with an optional buy row taken from a
 * store. Init adds the header, builds the list and, when StoreId is set, subscribes to store
 * content updates and asks the server to enter that store. It also listens for "update_slots" to
 * rebuild the list. Refresh recreates every row: one per slot, filled from a plane record or left
 * empty, plus a buy row once StoreUpdated has found a shelf item. Selecting a row fills the header
 * with plane stats or a prompt. Advancing reports a character id or EMPTY_SLOT_SENTINEL through
 * OnCompleted, or opens a buy request, and cancel reports null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DarkTonic.MasterAudio;
using JetBrains.Annotations;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class UGUISlotSelectMenu : UGUILeftMenuList
{
	public RectTransform ListItemPrefab;
	public RectTransform BuyPrefab;
    /// <summary>
    /// When null, Init skips the store subscription and server request, so storeItem stays null and
    /// no buy row appears.
    /// </summary>
    public string StoreId = "store_hangar";
    /// <summary>
    /// Gets a plane's character id, EMPTY_SLOT_SENTINEL for an empty slot, or null on cancel.
    /// </summary>
    public System.Action<string> OnCompleted;
	private Transform IconBigTrf;
	private RectTransform HeaderIconHolder;
	private Text HeaderDescription;
	private Image HeaderShadow;
	private Image HeaderIconNewPlane;
	public RectTransform HeaderPrefab;
	/// <summary>
	/// These three fields hold the first shelf item StoreUpdated found; a non-null storeItem is
	/// what makes Refresh append the buy row.
	/// </summary>
	private StoreSection storeSection;
	private StoreProduct storeProduct;
	private StoreShelveItem storeItem;
	private Transform IconTrf;

	/// <summary>
	/// Lets subscribers tell an empty slot choice apart from null, which means cancel.
	/// </summary>
	public const string EMPTY_SLOT_SENTINEL = "_____EMPTY_SLOT_____";	

	/// <summary>
	/// Builds the header, fills the list, hooks store updates and slot updates, and adds the
	/// closing handler to OnCompleted.
	/// </summary>
	public override void Init(UGUIGenericLeftMenu leftMenu)
	{
        // Sound names are assigned before base.Init runs.
        sfxOpen = "UI rebelcity_enter_hanger";
        sfxClose = "UI rebelcity_exit_all";

		base.Init(leftMenu);

		LeftMenu.TitleText = TextMachine.GetUI("title_hangar");

		LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_select");
		LeftMenu.CancelButtonText.text = TextMachine.GetUI("button_hangar_exit");

		RectTransform newHeader = Instantiate(HeaderPrefab) as RectTransform;
		newHeader.SetParent(LeftMenu.transform, false);
		newHeader.SetSiblingIndex(1);

		HeaderIconHolder = newHeader.FindDescendant("IconHolder") as RectTransform;
		HeaderDescription = newHeader.FindDescendant("Description").GetComponent<Text>();
		HeaderShadow = newHeader.FindDescendant("Shadow").GetComponent<Image>();
		HeaderIconNewPlane = newHeader.FindDescendant("IconNewPlane").GetComponent<Image>();

		// The first build has no buy row; it appears only after StoreUpdated sees content for
		// StoreId.
		Refresh();

        if (StoreId != null)
        {
            GameClient.Instance.StoreManager.OnStoreContentUpdate += StoreUpdated;
            // Unsubscribes on close, so the store manager stops calling into this menu.
            OnClose += () => GameClient.Instance.StoreManager.OnStoreContentUpdate -= StoreUpdated;
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerEnterStore(StoreId));            
        }

        OnCompleted += (string _) =>
		{
			TeardownPopup();
			LeftMenu.InfoTooltipBig.gameObject.SetActive(false);
			PutSelfAway();
			PlayerHud.Instance.storePopupUI.Hide();
		};

		// A "update_slots" message rebuilds the whole list, keeping the selection index where
		// possible.
		Messenger.AddListener("update_slots", gameObject, Refresh);
	}

    /// <summary>
    /// Ignores updates for other stores, then keeps only the first item of the first shelf that has
    /// items.
    /// </summary>
    private void StoreUpdated(string storeId)
    {        
        if (StoreId != storeId)
        {
            return;
        }

        // Cleared first, so the next Refresh drops the buy row if no shelf holds an item.
        storeProduct = null;
        storeSection = null;
        storeItem = null;

        StoreManager storeManager = GameClient.Instance.StoreManager;
        List<StoreShelve> shelves = storeManager.GetShelvesOfStore(StoreId);

        foreach (StoreShelve shelf in shelves)
        {
            if (shelf.items == null)
            {
                continue;
            }

            // Returns after the first item, so at most one buy row is ever offered.
            foreach (StoreShelveItem item in shelf.items)
            {
                storeItem = item;
                storeProduct = SBConfig.Instance.storeConfig.GetProduct(item.product);
                storeSection = SBConfig.Instance.storeConfig.GetSection(shelf.store_id, shelf.section_id);
                Refresh();
                return;
            }
        }
    }


    /// <summary>
    /// Destroys and rebuilds all rows, then restores the old selection index, clamped to the new
    /// row count.
    /// </summary>
    private void Refresh()
	{
		// Captured before ClearWidgets, since clearing may reset the selection.
		int newSelection = SelectedItemIndex;

		ClearWidgets();

		if (LeftMenu == null || LeftMenu.ScrollContent == null)
		{
			return;
		}

		PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();

		List<PlaneRecord> planes = playerRecord.playerData.planes;

		// The row count is the larger of the slot count and the plane count: 3 slots with 4 planes
		// gives 4 rows, and 5 slots with 2 planes gives 2 filled rows and 3 empty ones.
		int count = (int)playerRecord.playerData.numHangarSlots;
		if (planes.Count > count)
		{
			count = planes.Count;
		}

		for (int i = 0; i < count; ++i)
		{
			RectTransform itemRT = Instantiate(ListItemPrefab) as RectTransform;
			UGUIPlaneListItem item = itemRT.GetComponent<UGUIPlaneListItem>();

			items.Add(itemRT);

			itemRT.SetParent(LeftMenu.ScrollContent, false);

			if (i < planes.Count)
			{
				PlaneRecord planeRecord = planes[i];
				PlayerClassConfig playerClassConfig = SBConfig.Instance.GetPlayerClassConfig(planeRecord.planeClass);
				if (playerClassConfig == null)
				{
					// A plane of an unknown class is shown as an empty slot rather than being
					// dropped, so the row indices still match positions in planes.
					Jot.Warn("SlotSelectMenu unable to find config for plane class", planeRecord.planeClass);
					item.SetupEmptySlot(i);
					continue;
				}
				VariantConfig variant = playerClassConfig.GetVariantById(planeRecord.planeVariant);
				if (variant == null)
				{
					Jot.Warn("Don't know about variant", planeRecord.planeClass, planeRecord.planeVariant);
					// An unknown variant falls back to the class default, so the row still shows
					// the plane.
					variant = playerClassConfig.GetDefaultVariant();
				}

				item.Setup(i, playerClassConfig, variant, planeRecord, planeRecord.characterId);
			}
			else
			{
				item.SetupEmptySlot(i);
			}
		}

		if (storeItem != null)
		{
			RectTransform itemRT = Instantiate(BuyPrefab) as RectTransform;
			UGUIPlaneListItem item = itemRT.GetComponent<UGUIPlaneListItem>();

            // The buy row's index is items.Count before the Add, which is its position at the end
            // of the list.
            item.SetupBuySlot(items.Count, StoreId, storeSection, storeProduct, storeItem);
			items.Add(itemRT);

			itemRT.SetParent(LeftMenu.ScrollContent, false);
		}

		// With 4 rows and an old index of 5 this gives 3; if the list is empty, Mathf.Clamp
		// returns -1.
		newSelection = Mathf.Clamp(newSelection, 0, items.Count - 1);
		SelectItemAtIndex(newSelection);
		UpdateNavigation();
	}

	/// <summary>
	/// Returns the equipped item's name for the slot, or def when the inventory is null or the slot
	/// is empty.
	/// </summary>
	private string GetSlotDefaulted(Inventory.StandardInventory stdInv, EquipmentSlot slot, string def)
	{
		string s = def;
		if (stdInv != null)
		{
			if (stdInv.Equipped.ContainsKey(slot))
			{
				s = TextMachine.GetItemName(stdInv.Equipped[slot].defId);
			}
		}
		return s;
	}

	/// <summary>
	/// Returns null when nothing is equipped in the slot, so the format gets a null tier argument.
	/// </summary>
	private string GetSlotTierLabel(Inventory.StandardInventory stdInv, EquipmentSlot slot)
	{
		if (stdInv != null && stdInv.Equipped.ContainsKey(slot))
		{
			return GetSlotTierLabel(stdInv.Equipped[slot]);
		}
		return null;
	}

	private string GetSlotTierLabel(InventoryItem item)
	{
		if (item == null)
		{
			return null;
		}

		// Ultra-rare takes precedence over elemental, and only items that are neither show a
		// numeric tier.
		return item.IsUltraRare() ? TextMachine.GetUI("hangar_ultrarare_short") : item.IsElemental() ? TextMachine.GetUI("hangar_elemental_short") : string.Format(TextMachine.GetUI("hangar_tier_short"), item.GetTier());
	}

	/// <summary>
	/// Picks the maneuver name to show for a plane. Returns null if the equipped armor has more
	/// than one action, or if the class appends actions and has its own armor actions. Returns the
	/// name if the armor's single action is a ManeuverConfig, and null if it is any other action.
	/// With no armor, or armor without actions, it uses the class's name only when the class has
	/// exactly one Armor action and that action is a ManeuverConfig.
	/// </summary>
	private string GetManeuverName(PlayerClassConfig planeClass, Inventory.StandardInventory planeInv)
	{
		IList<IActionableConfig> actions = planeClass.GetActions(EquipmentSlot.Armor);
		int numActions = (actions != null ? actions.Count : 0);

		if (planeInv != null)
		{
			InventoryItem armorItem = planeInv.Equipped.GetDefault(EquipmentSlot.Armor);
			if (armorItem != null)
			{
				if (armorItem.ActionCount > 1)
				{
					return null;
				}

				if (planeClass.itemActionCombo == ActionCombo.Append && numActions > 0)
				{
					return null;
				}

				if (armorItem.ActionCount == 1 && armorItem.actions[0] is ManeuverConfig)
				{
					var config = armorItem.actions[0] as ManeuverConfig;
					return config.name;
				}

				if (armorItem.ActionCount > 0)
				{
					return null;
				}
			}
		}

		bool defaultHasManeuver = numActions == 1 && actions[0] is ManeuverConfig;
		if (defaultHasManeuver)
		{
			var config = actions[0] as ManeuverConfig;
			return config.name;
		}

		return null;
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
	/// Fills the header for one of three row kinds: a buy row, an empty slot, or an owned plane.
	/// </summary>
	private void ShowPopupInfo(UGUIPlaneListItem item)
	{
		TeardownPopup();
		// A buy row has a StoreProduct; it shows the store popup with the shelf item's discount
		// and hides the big tooltip.
		if (item.StoreProduct != null)
		{

			HeaderDescription.text = TextMachine.GetUI("plane_select_buyslot_header");

			HeaderShadow.enabled = false;
			HeaderIconNewPlane.enabled = true;

            PlayerHud.Instance.storePopupUI.Show(item.StoreId, item.StoreProduct, item.StoreItem.discount);
			LeftMenu.InfoTooltipBig.gameObject.SetActive(false);
			LeftMenu.InfoTooltipBigHolder.gameObject.SetActive(false);

			LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_select");
			LeftMenu.CancelButtonText.text = TextMachine.GetUI("button_hangar_exit");
		}
		else if (item.CharacterId == null)
		{ 
			PlayerHud.Instance.storePopupUI.Hide();
			HeaderDescription.text = TextMachine.GetUI("header_hangar_empty");

			HeaderShadow.enabled = false;
			HeaderIconNewPlane.enabled = true;
			
			LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_select");
			LeftMenu.CancelButtonText.text = TextMachine.GetUI("button_hangar_exit");

			LeftMenu.InfoTooltipBig.gameObject.SetActive(false);
			LeftMenu.InfoTooltipBigHolder.gameObject.SetActive(false);
		}
		else
		{
			PlayerHud.Instance.storePopupUI.Hide();

			// An owned plane shows spinning icons and a stats summary built from its record.
			PlayerClassConfig playerClassConfig = item.ClassConfig;
			var variant = item.VariantConfig;

			string art = UGUIPlaneListItem.GetArt(playerClassConfig, variant);
			IconTrf = UGUIPlaneListItem.SetupPlaneIcon(HeaderIconHolder, art, 0.5f, 2.2f, item.IsLocked ? item.LockedIconTint : Color.clear, item.PlaneDecoration, playerClassConfig.id);

			art = UGUIPlaneListItem.GetArt(playerClassConfig, variant);
			LeftMenu.InfoTooltipBig.gameObject.SetActive(true);
			LeftMenu.InfoTooltipBigHolder.gameObject.SetActive(true);
			IconBigTrf = UGUIPlaneListItem.SetupPlaneIcon(LeftMenu.InfoTooltipBigHolder, art, 0.5f, 6f, item.IsLocked ? item.LockedIconTint : Color.clear, item.PlaneDecoration, playerClassConfig.id);

			LeftMenu.InfoTooltipBigTitle.text = TextMachine.GetPlaneClassName(playerClassConfig.id);
			LeftMenu.InfoTooltipBigDescriptionHolder.gameObject.SetActive(false);

			PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();
			PlayerData playerData = record.playerData;
			PlaneRecord planeRecord = item.Plane;

			StringBuilder headerText = new StringBuilder();
			// The title format gets the variant name and the plane record's level.
			headerText.AppendFormat(TextMachine.GetUI("header_hangar_select_title"), TextMachine.GetPlaneVariantName(playerClassConfig.id, variant.id), planeRecord.level);
			// The maneuver line is added only when GetManeuverName finds a name.
			string maneuverName = GetManeuverName(playerClassConfig, planeRecord.stdInv);
			if (!string.IsNullOrEmpty(maneuverName))
			{
				string friendlyManeuverName = TextMachine.GetManeuverName(maneuverName);
				headerText.AppendFormat(TextMachine.GetUI("header_hangar_select_maneuver"), friendlyManeuverName);
			}

			// With nothing equipped, the primary line falls back to the summary of the class's
			// starting main gun, and its tier argument is null.
			string primaryName = GetSlotDefaulted(planeRecord.stdInv, EquipmentSlot.MainGun, TextMachine.GetItemSummary(playerClassConfig.StartingMainGunID));
			headerText.AppendFormat(TextMachine.GetUI("header_hanger_select_primary"), GetSlotTierLabel(planeRecord.stdInv, EquipmentSlot.MainGun), primaryName);

			// Here stdInv may be null, as in the helpers above.
			InventoryItem specialWeapon = planeRecord.stdInv != null ? planeRecord.stdInv.Equipped.GetDefault(EquipmentSlot.SecondaryAttack) : null;
			string startingSecondaryName = playerClassConfig.StartingSecondaryID;
			string specialName = TextMachine.GetItemSummary(specialWeapon != null ? specialWeapon.defId : startingSecondaryName);

			if (specialWeapon == null)
			{
				// With no secondary equipped, the tier and name arguments are empty strings and
				// only the starting secondary's summary is shown.
				headerText.AppendFormat(TextMachine.GetUI("header_hangar_select_secondary"), specialName, string.Empty, string.Empty);
			}
			else
			{
				string friendlySpecialName = TextMachine.GetItemName(specialWeapon.defId);
				headerText.AppendFormat(TextMachine.GetUI("header_hangar_select_secondary"), specialName, GetSlotTierLabel(specialWeapon), friendlySpecialName);
			}
			string engineName = GetSlotDefaulted(planeRecord.stdInv, EquipmentSlot.Engine, TextMachine.GetUI("hangar_engine_generic"));
			headerText.AppendFormat(TextMachine.GetUI("header_hangar_select_engine"), GetSlotTierLabel(planeRecord.stdInv, EquipmentSlot.Engine), engineName);

			string armorName = GetSlotDefaulted(planeRecord.stdInv, EquipmentSlot.Armor, TextMachine.GetUI("hangar_armor_generic"));
			headerText.AppendFormat(TextMachine.GetUI("header_hangar_select_armor"), GetSlotTierLabel(planeRecord.stdInv, EquipmentSlot.Armor), armorName);
			// Shows the player's highest level for this class, or 0 if there is none.
			headerText.AppendFormat(TextMachine.GetUI("header_hangar_select_level"), playerData.highestLevels.GetDefault(playerClassConfig.id, 0));

			HeaderDescription.text = headerText.ToString();

			// The shadow is shown only for owned planes, and the new-plane icon only for the other
			// two row kinds.
			HeaderShadow.enabled = true;
			HeaderIconNewPlane.enabled = false;

			LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("button_hangar_start_flying");
			LeftMenu.CancelButtonText.text = TextMachine.GetUI("button_hangar_exit");
		}
	}


	protected override void Update()
	{
		base.Update();

		if (IconTrf != null)
		{
			// Same tilted spin as the variant menu: 10 degrees per second about forward, starting
			// at 135.
			IconTrf.rotation = Quaternion.AngleAxis(-45f, Vector3.left) * Quaternion.AngleAxis(135f + Time.time * 10f, Vector3.forward);
		}
		if (IconBigTrf != null)
		{
			IconBigTrf.rotation = Quaternion.AngleAxis(-45f, Vector3.left) * Quaternion.AngleAxis(135f + Time.time * 10f, Vector3.forward);
		}
	}

	private int FindGoalForClass([NotNull] PlayerData playerData, [NotNull] string playerClassId)
	{
		int playerLevel = playerData.highestLevels.GetDefault(playerClassId, 0);

		int lowestGoalSoFar = int.MaxValue;

		ClassUnlocks unlocks = SBConfig.Instance.GetClassUnlockConfig();
		foreach (ClassUnlock unlock in unlocks.unlocks)
		{
			if (playerData.unlocks.Contains(unlock.classToUnlock))
			{
				continue;
			}
			foreach (UnlockCondition condition in unlock.conditions)
			{
				if (condition.type != UnlockConditionType.ClassLevelGreater)
				{
					continue;
				}
				if (condition.classname != playerClassId)
				{
					continue;
				}
				if (condition.amount <= playerLevel)
				{
					continue;
				}
				if (condition.amount < lowestGoalSoFar)
				{
					lowestGoalSoFar = (int)condition.amount;
				}
			}
		}

		return lowestGoalSoFar;
	}


	private void ChoseImpl()
	{
		if (isBeingPutAway) { return; }
		OnButtonAdvance();
	}


	//
	// ICoreAPI interface methods
	//
	public override void OnCoreSelect(UICoreControl obj, UnityEngine.EventSystems.BaseEventData eventData) { base.OnCoreSelect(obj, eventData);

		// obj.Index is the row's position in items, which Refresh assigns in order.
		UGUIPlaneListItem item = GetItemAtIndex(obj.Index).GetComponent<UGUIPlaneListItem>();

		if (item != null)
		{		
			ShowPopupInfo(item);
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
		// A click uses the same path as the advance button.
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

			// Locked rows return before base.OnButtonAdvance, so nothing happens.
			if (item.IsLocked)
			{
				return;
			}

			if (OnCompleted != null)
			{
				// A buy row opens a buy request and does not call OnCompleted, so the menu stays
				// open; its result callback is empty.
				if (item.StoreId != null)
				{
					UGUIStore.ShowBuyRequest(item.StoreId, item.StoreSection, item.StoreProduct, item.StoreItem, (bool ok, string fault) => { });
				}
				else if (item.CharacterId == null)
				{
					// An empty slot is reported as the sentinel, not as null, which would read as
					// cancel.
					OnCompleted(EMPTY_SLOT_SENTINEL);
				}
				else
				{
					OnCompleted(item.CharacterId);
				}
			}
		}

		// Runs after every branch above, including the buy request, and also when no row is
		// selected.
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
			// Null tells subscribers the player left the hangar without choosing.
			OnCompleted(null);
		}

		base.OnButtonCancel();
	}
}
