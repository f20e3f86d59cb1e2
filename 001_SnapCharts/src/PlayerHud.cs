/*
 * Runs the game's UGUI heads-up display as a singleton: Awake builds the help, suicide and
 * language canvases and the pools they need, Update polls timers, layout and input each frame, and
 * public methods open or close the inventory, friends list, left-side scrolling menus,
 * conversations, popups and report panels. Most openers follow one sequence: instantiate a prefab,
 * parent it, call Init, then push its control group onto a new UICoreFocusManager layer; closers
 * put the group away before destroying. Each single live panel is held in a field that is null
 * when absent, conversations wait in a FIFO queue, and a counter drives the work-in-progress
 * indicator. Much of the work is skipped when GlobalConfig.doesRender is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Copper;
using CodeStage.AntiCheat.Detectors;
using CodeStage.AntiCheat.ObscuredTypes;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using PathologicalGames;
using TMPro;
using UnityEngine.Serialization;
using Allera;
using VeldeNia.Common;

public class PlayerHud : MonoBehaviour {
	/// <summary>
	/// Backing field for Instance. Awake overwrites it with whichever PlayerHud awakens last, and
	/// nothing in this class resets it.
	/// </summary>
	private static PlayerHud _instance;

	// Start UGUI stuff
	[NonSerialized] public bool isItemPickupPanelEnabled = true; // dis for tutorial stuff

	public Animator Logo;
	public Animator PressAnyInput;
	public Animator EarlyAccessMessage;
	public UGUITextMachineText EarlyAccessMessageTitle;
	public UGUITextMachineText EarlyAccessMessageText;
	public Animator LoginQueueInfo;
	public TextMeshProUGUI LoginQueueInfoInfo;
	/// <summary>
	/// Set by ShowLoginQueueInfo. While it is non-null and the queue panel is active, Update
	/// rewrites the panel text every frame from its queue position and recheck time.
	/// </summary>
	QueueToken currentQueueToken;

	public GameObject Layout;
	public UGUIJoiningServer JoiningServerUI;

	/// <summary>
	/// Last XP value passed to SyncScore. ShowXpPopups subtracts it from the incoming value to get
	/// the popup amount, so SyncScore assigns it only after the popup has been shown.
	/// </summary>
	int _planeXp;
	public GameObject ribbonHitboxViz;


	/// <summary>
	/// ShowWholeInventory instantiates this prefab normally and fakeInventoryPrefab instead while
	/// isInventoryAndStuffHidden is true.
	/// </summary>
	public GameObject wholeInventoryPrefab;
	public GameObject fakeInventoryPrefab;

	[HideInInspector]
	public GameObject wholeInventory;

	public GameObject friendListPrefab;

	[HideInInspector]
	public GameObject friendList;

	/// <summary>
	/// Gate that ShowCornerHud(true) checks; EnableCornerHud also hides the corner HUD at once when
	/// this is turned off while it is visible.
	/// </summary>
	public bool isCornerHudEnabled = true;
	/// <summary>
	/// Last state applied by ShowCornerHud. Update reads it to turn the mini inventory display back
	/// on once the whole inventory and friends list are both closed.
	/// </summary>
	private bool isCornerHudVisible;

	public TMPro.TextMeshProUGUI helpInstruction;

	public EquipmentCornerDisplay cornerEquipment;
	public UGUIPlayerInfo playerInfoDisplay;
	public LevelUpNotificationScript levelUpNotification;

	public MiniRadar miniRadarDisplay;
	[FormerlySerializedAs("invCornerContainer")]
	public RectTransform invMiniDisplay;

	public InventoryFullScript invFullWarning;

	public UnitStatsDisplay unitStatsDisplay;

	public RectTransform rightSideOfInv;

	public Transform pilotSchoolContainer;
	public Transform conversationContainer;

	[Header("Prefabs")]
	public GameObject optionsPrefab;
	public GameObject scrollingInventoryPrefab;
	public GameObject scrollingPlanePrefab;
	public GameObject scrollingVariantPrefab;
	public GameObject scrollingSlotPrefab;
	public GameObject pilotSchoolPrefab;
	public GameObject scrollingLoginPrefab;
	public GameObject scrollingLoginRegisterPrefab;
	public GameObject scrollingLoginResetPrefab;
	public GameObject scrollingQuestLogPrefab;
	public GameObject scrollingQuestGiverPrefab;
	public GameObject scrollingStorePrefab;
	public GameObject genericLeftMenuPrefab;
	public GameObject storeLeftMenuPrefab;
	public GameObject firstClassChoiceMenuPrefab;
	public GameObject testLeftMenuPrefab;
	public GameObject scrollingTestPrefab;
	public GameObject nexusSelectionPrefab;
	public GameObject upcomingEventsPrefab;
	public GameObject storageLeftMenuPrefab;
	public GameObject portraitSelectorPrefab;
	public HelpCanvas helpCanvasPrefab;
	public SuicideCanvas suicideCanvasPrefab;
	public LanguageChangeRestartCanvas languageChangeRestartCanvasPrefab;
	public GameObject secureTradeLeftMenuPrefab;
	public GameObject conversationPrefab;

	[HideInInspector]
	public GameObject teleportTarget;

	public Canvas canvas;
	public Camera canvasCamera;
	/// <summary>
	/// The left element's minWidth is rewritten every frame by AdjustTriPanelLayout, and the right
	/// one is held at 0 there.
	/// </summary>
	public LayoutElement leftPanelElement;
	public LayoutElement visibleScreenElement;
	public LayoutElement rightPanelElement;

	[Header("Charts")]
	public GameObject chartsParent;
	public ServerTimeChart serverTimeChart;
	public SnapCharts.UpdateTimeChart updateTimeChart;
	public MeasurementDisplay pingChart;
	public MeasurementDisplay bandwidthChart;
	public MeasurementDisplay dropsChart;
	public MeasurementDisplay resendsChart;
	public MeasurementDisplay msgRecvChart;
	public MeasurementDisplay memoryChart;

	[Header("PopupUI")]
	public ItemSubmenu itemSubmenu;
	public StorePopupUI storePopupUI;
	public QuestPopupUI questPopupUI;
	public SuicideSubmenu suicideSubmenu;
	public LanguageChangeRestartMenu languageChangeRestartMenu;

	public PortraitDatabase portraitDatabase;

	/// <summary>
	/// Created in Awake only when rendering, so each of these stays null on a non-rendering build,
	/// which is why Start and the submenu methods null-check them.
	/// </summary>
	private HelpCanvas helpCanvas;
	private HelpMenu helpMenu;
	private SuicideCanvas suicideCanvas;
	private LanguageChangeRestartCanvas languageChangeRestartCanvas;

	/// <summary>
	/// Start runs after every Awake, so the canvases built there already exist. It hooks the
	/// "disconnected" message to clear the hidden-inventory flag, initializes the submenus, and
	/// fills the help instruction with its placeholders replaced.
	/// </summary>
	void Start() {
		Messenger.AddListener("disconnected", gameObject, () => {
			SetHideInventoryAndStuff(false);
		});

		// itemSubmenu comes from the inspector rather than from Awake, so it is initialized
		// without a null check even when not rendering.
		itemSubmenu.Init();
		// Without rendering, Awake returns before these menus are made.
		if (suicideSubmenu != null) {
			suicideSubmenu.Init();
		}
		if (languageChangeRestartMenu != null) {
			languageChangeRestartMenu.Init();
		}
		if (helpMenu != null) {
			helpMenu.Init();
		}
		helpInstruction.text = TextMachine.ReplacePlaceholders(TextMachine.GetUI("hud_help_instruction"));
	}

	/// <summary>
	/// While true, ShowWholeInventory uses the fake prefab, TryToOpenInventory and
	/// TryToOpenFriendsList close an already open panel instead of ignoring the request, and
	/// ShowInventory leaves the friends list open.
	/// </summary>
	bool isInventoryAndStuffHidden;
	public void SetHideInventoryAndStuff(bool isHidden) {
		isInventoryAndStuffHidden = isHidden;
	}

	public bool IsScrollingMenuOpen {
		get {
			return ActiveScrollingMenu != null;
		}
	}

	/// <summary>
	/// True only when a scrolling menu is active and its controller is of type T; for example
	/// IsLeftMenuOpen&lt;UGUIOptionsMenu&gt;() is false while the quest log is the open menu.
	/// </summary>
	public bool IsLeftMenuOpen<T>() where T : IUGUILeftMenuController {
		return IsScrollingMenuOpen && ActiveScrollingMenu.Controller is T;
	}

	/// <summary>
	/// Reads the static UGUIGenericLeftMenu.ActiveOne, so the HUD keeps no menu reference of its
	/// own; whatever that static holds counts as the open scrolling menu.
	/// </summary>
	public UGUIGenericLeftMenu ActiveScrollingMenu {
		get {
			return UGUIGenericLeftMenu.ActiveOne;
		}
	}

	/// <summary>
	/// The singleton, input handler and hidden corner HUD are set up before the render check, so a
	/// non-rendering build still gets a usable instance; the portrait database, store popup and the
	/// three helper canvases exist only when rendering.
	/// </summary>
	private void Awake() {
		_instance = this;
		_planeXp = 0;

		// Charts stay hidden until Enable(true) decides whether to show them.
		chartsParent.SetActive(false);

		invInput = new InventoryInput();

		ShowCornerHud(false);
		ShowInvFullWarning(false);

		if ( !GlobalConfig.doesRender ) {
			return;
		}

		// The portrait database draws its parts from the "PortraitParts" pool registered with
		// PoolManager.
		portraitDatabase = new PortraitDatabase(PoolManager.Pools["PortraitParts"]);

		storePopupUI = new StorePopupUI();

		// Each helper canvas is parented to the visible screen area with worldPositionStays false
		// so it keeps its prefab layout, and its menu is pulled out for Start to initialize.
		helpCanvas = (HelpCanvas) Instantiate(helpCanvasPrefab);
		helpCanvas.transform.SetParent(visibleScreenElement.GetComponent<RectTransform>(), false);
		helpMenu = helpCanvas.helpMenu;

		suicideCanvas = (SuicideCanvas) Instantiate(suicideCanvasPrefab);
		suicideCanvas.transform.SetParent(visibleScreenElement.GetComponent<RectTransform>(), false);
		suicideSubmenu = suicideCanvas.suicideSubmenu;

		languageChangeRestartCanvas = (LanguageChangeRestartCanvas) Instantiate(languageChangeRestartCanvasPrefab);
		languageChangeRestartCanvas.transform.SetParent(visibleScreenElement.GetComponent<RectTransform>(), false);
		languageChangeRestartMenu = languageChangeRestartCanvas.languageChangeRestartMenu;

		// The first terrain check waits 20 seconds after Awake; UpdateTerrainValues then
		// reschedules itself 10 seconds apart.
		timeOfNextTerrainUpdate = Time.time + 20f;
	}

	/// <summary>
	/// Minimum width wanted for the left panel; CloseScrollingMenu zeroes it and the next Update
	/// applies it.
	/// </summary>
	float targetLeftMinWidth;
	/// <summary>
	/// With a menu open the left width is half the menu's rect width plus its anchored x: a
	/// 400-wide menu at x 10 gives 200 + 10 = 210. A menu without a RectTransform falls back to 210
	/// and returns before the panel is written; with no menu the width is 0.
	/// </summary>
	private void AdjustTriPanelLayout() {
		if ( ActiveScrollingMenu != null ) {
			RectTransform layoutRect = ActiveScrollingMenu.GetComponent<RectTransform>();
			if (layoutRect == null) {
				targetLeftMinWidth = 210f;
				return;
			} else {
				targetLeftMinWidth = layoutRect.rect.width/2.0f + layoutRect.anchoredPosition.x;
			}
		}
		else {
			targetLeftMinWidth = 0f;
		}
		// NOTE: ok.  so the problem is when you enter a castle, a scrolling menu will open, calling this function which 
		// causes the layout element min width to be changed which changes the layout, meaning the menu controller doesn't know
		// which menu is hovered and doesn't set the focused menu. as a result, input processing doesn't work, among other things.
		//
		// the fix is to just not use minwidth to fix anytthing. lets just set it statically. it would actually make the most
		// sense to use the anchored position of the right menu to offset the right side panel.
		if (rightPanelElement.minWidth != 0f) {
			rightPanelElement.minWidth = 0f;
		}
		leftPanelElement.minWidth = targetLeftMinWidth;
	}

	/// <summary>
	/// When rendering, each frame runs the timed terrain check, expires the item and hint panels,
	/// resizes the tri-panel layout, moves rightSideOfInv to the inventory's right edge and hides
	/// or restores the mini display. Chill input and inventory input run whether or not rendering,
	/// and the login queue text is refreshed last.
	/// </summary>
	public void Update() {
		if (GlobalConfig.doesRender) {
			UpdateTerrainValues();

			// CloseItemPanel(null) closes the panel whichever source opened it.
			if (itemPickupPanel != null && Time.time > closeItemPanelAfter) {
				CloseItemPanel(null);
			}

			// CloseHint returns at once when no hint is open, so calling it every frame after the
			// deadline does nothing more.
			if (Time.time > closeHintPanelAfter) {
				CloseHint();	
			}

			AdjustTriPanelLayout();

			// Right edge of the inventory: the first active child with a CanvasRenderer stands in
			// for the inventory's rect, else the root rect is used, and the edge is anchored x
			// plus width; a child at x 20 that is 300 wide gives 320. Without a whole inventory
			// the mini display's width is used, or 0 when it is inactive.
			float invRightX = 0;
			if (wholeInventory != null) {
				RectTransform rTrf = wholeInventory.GetComponent<RectTransform>();

				Transform wiTrf = wholeInventory.transform;
				for ( int i = 0; i < wiTrf.childCount; i++ ) {
					Transform ct = wiTrf.GetChild(i);
					if ( ct.GetComponent<CanvasRenderer>() != null && ct.gameObject.activeSelf ) {
						rTrf = ct.GetComponent<RectTransform>();
						break;
					}
				}
				Vector2 pos = rTrf.anchoredPosition;
				invRightX = pos.x + rTrf.sizeDelta.x;
			} else if ( invMiniDisplay.gameObject.activeSelf ) {
				invRightX = invMiniDisplay.sizeDelta.x;
			}
			// SetX changes only x, so anything parented to rightSideOfInv, such as the item pickup
			// panel, follows the inventory's edge.
			rightSideOfInv.anchoredPosition = rightSideOfInv.anchoredPosition.SetX(invRightX);

			// if the inventory is active, hide the mini display. otherwise if the corner hud is
			// enabled, re-set active the mini display, as it could have been 
			if (IsWholeInventoryShowing() || IsFriendsListShowing()) {
				invMiniDisplay.gameObject.SetActive(false);
			} else if (isCornerHudVisible) {
				invMiniDisplay.gameObject.SetActive(true);
			}
		}

		// While chill is on, releasing the chill action, when no input field takes it, opens the
		// friends list; on every other chill frame TryToOpenInventory is called, which opens the
		// inventory unless chat, a scrolling menu or the early access message blocks it.
		if (InputManager.Instance.Chill) {
			if (InputManager.Instance.GetActionUp(RewiredActions.Default_Chill) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.Default_Chill)) {
				ShowFriendsList(true, true);
			} else {
				TryToOpenInventory();
			}
		} else if (InputManager.Instance.GetActionUp(RewiredActions.Default_Chill) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.Default_Chill)) {
			GameClient.Instance.TriggerClientEvent("chill", Vector3.zero, 0);
			ShowFriendsList(true, true);
		}

		invInput.Update();

		if (currentQueueToken != null && LoginQueueInfo.gameObject.activeInHierarchy) {
			// Seconds until the token says to check again, clamped at 0 and rounded up for
			// display: 2.3 seconds left shows 3, a time already past shows 0.
			TimeSpan timeTilCheckAgain = currentQueueToken.CheckAgainAt - DateTime.UtcNow;
			float countdown = (float)timeTilCheckAgain.TotalSeconds;
			if (countdown < 0) {
				countdown = 0;
			}

			LoginQueueInfoInfo.text = TextMachine.FormatSafeUI("login_queue_info_info", currentQueueToken.QueuePosition, Mathf.Ceil(countdown));
		}
	}

	public void SmallInventoryClick() {
	}

	/// <summary>
	/// Opens only when chat is not being typed in, no scrolling menu is open and the early access
	/// message is hidden. If the inventory is already open it closes it only in hidden mode;
	/// otherwise the call does nothing.
	/// </summary>
	public void TryToOpenInventory() {
		bool isChatFocused = GameClient.Instance.chatManager != null && GameClient.Instance.chatManager.chatInputActive;

		if (!isChatFocused &&
		    !IsScrollingMenuOpen &&
		    !EarlyAccessMessage.gameObject.activeInHierarchy) {
			if ( !IsWholeInventoryShowing() ) {
				ShowInventory(true, true);
			} else if(isInventoryAndStuffHidden) {
				ShowInventory(false, true);
			}
		}
	}

	/// <summary>
	/// Same gating and hidden-mode behavior as TryToOpenInventory, applied to the friends list.
	/// </summary>
	public void TryToOpenFriendsList() {
		bool isChatFocused = GameClient.Instance.chatManager != null && GameClient.Instance.chatManager.chatInputActive;

		if (!isChatFocused &&
		    !IsScrollingMenuOpen &&
		    !EarlyAccessMessage.gameObject.activeInHierarchy) {
			if ( !IsFriendsListShowing() ) {
				ShowFriendsList(true, true);
			} else if(isInventoryAndStuffHidden) {
				ShowFriendsList(false, true);
			}
		}
	}

	/// <summary>
	/// Last value asked of ShowHud, kept so the HUD comes back as requested when a conversation
	/// ends, since ShowHud turns the layout off while a conversation is open.
	/// </summary>
	bool desiredHudShown = true;

	[HideInInspector]
	public PilotSchoolUI currentPilotSchool;
	[HideInInspector]
	public UGUIPortraitSelector currentPortraitSelector;

	ConversationUI currentConversationUI;
	ConversationConfig currentConversationConfig;

	/// <summary>
	/// Conversations requested while another was on screen, served in arrival order by
	/// CloseConversationCleanup and by OpenConversation when a requested id has no config.
	/// </summary>
	Queue<QueuedConversation> queuedConversations = new Queue<QueuedConversation>();
	class QueuedConversation {
		public string conversationId;
		public Action closeCallback;
		public bool advanceWithAnyInput;
	}

	/// <summary>
	/// The requested state is stored before a live conversation overrides it, so the request is not
	/// lost while the conversation hides the layout.
	/// </summary>
	public void ShowHud(bool doesShow) {
		desiredHudShown = doesShow;
		if (currentConversationUI != null) {
			doesShow = false;
		}

		Layout.SetActive(doesShow);
	}

	/// <summary>
	/// Reapplies the last requested state; called after a conversation opens or closes so the
	/// conversation override is added or removed.
	/// </summary>
	void UpdateHudShown() {
		ShowHud(desiredHudShown);
	}
	
	/// <summary>
	/// Uses activeSelf, so an inactive parent of Layout still reports the HUD as shown.
	/// </summary>
	public bool IsHudShown() {
		return Layout.activeSelf;
	}

	/// <summary>
	/// Showing activates the object and sets the animator flag; hiding only clears the flag and
	/// leaves the object active so the animator can play its hide state.
	/// </summary>
	public void ShowLogo(bool doesShow) {
		if (doesShow) {
			Logo.gameObject.SetActive(true);
			Logo.SetBool("Visible", true);
		} else {
			Logo.SetBool("Visible", false);
		}
	}

	/// <summary>
	/// The object is activated even when hiding so the animator is alive before it receives the
	/// flag.
	/// </summary>
	public void ShowPressAnyInput(bool doesShow) {
		if (PressAnyInput != null) {
			PressAnyInput.gameObject.SetActive(true);
			// if you hide before the object is alive it blows up
			PressAnyInput.SetBool("Visible", doesShow);
		}
	}

	/// <summary>
	/// suicideSubmenu is null on a non-rendering build, since Awake builds its canvas only when
	/// rendering.
	/// </summary>
	public void ShowSuicideSubmenu(bool doesShow) {
		if (suicideSubmenu != null) {
			suicideSubmenu.Activate();
		}
	}

	public void ShowLanguageChangeRestartMenu(bool doesShow) {
		if (languageChangeRestartMenu != null) {
			languageChangeRestartMenu.Activate();
		}
	}

	/// <summary>
	/// When global and branch settings exist, the title and text are set from the current Steam
	/// beta branch's keys, and an empty key leaves that text as it was. Then the object's active
	/// state is set, a waiting legal notice may take focus, and the animator flag is set only on an
	/// active animator.
	/// </summary>
	public void ShowEarlyAccessMessage(bool doesShow) {
		if (EarlyAccessMessage != null) {
			if (SBConfig.Instance.GetGlobalConfig() != null &&
			    EarlyAccessMessageText != null  && EarlyAccessMessageTitle != null 
				) {

				var branchName = SteamWrapper.GetCurrentBetaBranchName();
				var settings = SBConfig.Instance.GetSteamBranchSettings(branchName);
				if (settings != null) {
					if ( !string.IsNullOrEmpty(settings.ea_msg_ui_title_key) ) {
						EarlyAccessMessageTitle.Set("ui", settings.ea_msg_ui_title_key);
					}

					if ( !string.IsNullOrEmpty(settings.ea_msg_ui_description_key) ) {
						EarlyAccessMessageText.Set("ui", settings.ea_msg_ui_description_key);
					}
				}
			}
			
			
			EarlyAccessMessage.gameObject.SetActive(doesShow);
			// Placed after SetActive because FocusLegalNotice checks whether this message is still
			// active; hiding it first lets a waiting legal notice take focus.
			FocusLegalNotice();
			if (EarlyAccessMessage.isActiveAndEnabled) {
				// if you hide before the object is alive it blows up
				EarlyAccessMessage.SetBool("Visible", doesShow);
			}
		}
	}

	/// <summary>
	/// The token is stored even when hiding, and calling with no token clears it; Update only
	/// refreshes the text while the panel is active in the hierarchy.
	/// </summary>
	public void ShowLoginQueueInfo(bool doesShow, QueueToken token=null) {
		if (LoginQueueInfo != null) {
			currentQueueToken = token;
			
			LoginQueueInfo.gameObject.SetActive(doesShow);
			if (LoginQueueInfo.isActiveAndEnabled) {
				// if you hide before the object is alive it blows up
				LoginQueueInfo.SetBool("Visible", doesShow);
			}
		}
	}

	public void AnimateCargoToHud(InventoryItem item, Inventory.InventoryPosition pos, Vector3 startPos) {
		if ( wholeInventory == null ) {
			return;
		}
	}

	public static PlayerHud Instance {
		get {
			return _instance;
		}
	}

	/// <summary>
	/// Resets per-server UI state: store popup, scrolling menu, corner HUD, radar, legal notice and
	/// unit stats.
	/// </summary>
	public void ClearForServerChange() {
		storePopupUI.Hide();
		CloseScrollingMenu();
		ShowCornerHud(false);
		// Cleared directly as well, since ShowCornerHud(false) clears the radar only when it is
		// still active.
		miniRadarDisplay.Clear();
		HideLegalNotice();
		unitStatsDisplay.Clear();
	}

	/// <summary>
	/// Showing is refused while the corner HUD is disabled, and that early return leaves
	/// isCornerHudVisible unchanged. The radar is set up only on an inactive-to-active change and
	/// cleared only on the reverse, so repeated calls do not reinitialize it.
	/// </summary>
	public void ShowCornerHud(bool shown) {
		if (shown) {
			if (!isCornerHudEnabled) {
				return;
			}

			// if the inventory is active don't show this while the shown bool is set true
			invMiniDisplay.gameObject.SetActive(!(IsWholeInventoryShowing() || IsFriendsListShowing()));

			if (!miniRadarDisplay.gameObject.activeSelf) {
				miniRadarDisplay.gameObject.SetActive(true);
				miniRadarDisplay.Setup();
			}
		} else {
			invMiniDisplay.gameObject.SetActive(false);

			if (miniRadarDisplay.gameObject.activeSelf) {
				miniRadarDisplay.Clear();
				miniRadarDisplay.gameObject.SetActive(false);
			}

			ShowInvFullWarning(false);
		}

		// Recorded after both branches so Update knows whether to restore the mini display once
		// full panels close.
		isCornerHudVisible = shown;

		if (playerInfoDisplay != null) {
			playerInfoDisplay.Show(shown);
		}

		// The help instruction shows only when the corner HUD is shown and the preference allows
		// it; before preferences load it defaults to showing.
		if (helpInstruction != null) {
			// NOTE(SS3D-1010): check this in case this is called before PlayerPreferences are loaded. 
			var doesShowHelpInstruction = true;
			if ( GameClient.Instance != null && GameClient.Instance.Preferences != null ) {
				doesShowHelpInstruction = GameClient.Instance.Preferences.DoesShowHelpInstruction;                
			}

			helpInstruction.gameObject.SetActive(!doesShowHelpInstruction ? false : shown);
		}
	}

	/// <summary>
	/// True from the moment the close tween starts until the list is destroyed;
	/// IsFriendsListShowing(strict: true) reports false in that window.
	/// </summary>
	bool friendListBeginHide;

	/// <summary>
	/// Opening makes at most one list, slides it in, focuses its control group on a new layer and
	/// closes the whole inventory silently. Closing first puts away any open submenus, even when no
	/// list exists, then tweens the list out and destroys it when the tween completes.
	/// </summary>
	public void ShowFriendsList(bool show, bool playSound=true) {
		// turn on
		if ( show ) {
			// skip when already there
			if ( friendList != null ) {
				return;
			}

			// instantiate friend list
			friendList = (GameObject) Instantiate(friendListPrefab);
			friendList.transform.SetParent(visibleScreenElement.GetComponent<RectTransform>(), false);
			friendListBeginHide = false;

			RectTransform friendListRect = friendList.GetComponent<RectTransform>();
			// With From() the tween starts at the offset and ends at the prefab position, so a
			// list 300 wide anchored at x 0 slides from -300 to 0 over 0.1 seconds.
			friendListRect.DOAnchorPos(friendListRect.anchoredPosition + new Vector2(friendListRect.rect.width * -1f, 0f), 0.1f).From().SetEase(Ease.InOutSine);


			// focus on the friendlist
			UGUIFriendList friendListComponent = friendList.GetComponent<UGUIFriendList>();
			friendListComponent.Init();
			UICoreControlGroup friendlistGroup = friendListComponent.GetComponent<UICoreControlGroup>();
			UICoreFocusManager.Instance.AddToNewLayerAndFocus(friendlistGroup);

			if (playSound) {
				Audio.PlaySoundAndForget("Inventory Open");
			}

			if (wholeInventory != null) {
				// The inventory closes without its own sound, since the open sound has just
				// played.
				ShowInventory(false, false);
			}
		}
		// turn off
		else {
			// These submenus are put away before the null check below so they close even when the
			// friends list is already gone.
			if ( itemSubmenu.IsOpen ) {
				itemSubmenu.PutAway();
			}
			if ( suicideSubmenu != null && suicideSubmenu.IsOpen ) {
				suicideSubmenu.PutAway();
			}
			if ( languageChangeRestartMenu != null && languageChangeRestartMenu.IsOpen ) {
				languageChangeRestartMenu.PutAway();
			}
			if (helpMenu != null && helpMenu.IsOpen ) {
				helpMenu.PutAway();
			}

			// skip when already not there
			if ( friendList == null ) {
				return;
			}

			// unfocus from the friendlist
			RectTransform friendListRect = friendList.GetComponent<RectTransform>();
			UGUIFriendList fl = friendList.GetComponent<UGUIFriendList>();
			fl.Finish();
			fl.FocusManager.ControlGroup.PutAway();

			friendListBeginHide = true;
			// friendList stays non-null until the tween completes, so a ShowFriendsList(true)
			// during the 0.1 second slide-out returns early; the completion callback destroys
			// whatever friendList holds at that time.
			friendListRect.DOAnchorPos(friendListRect.anchoredPosition + new Vector2(friendListRect.rect.width * -1f, 0f), 0.1f).SetEase(Ease.InOutSine).OnComplete(() => {
				Destroy(friendList);
				friendList = null;
			});

			if ( playSound ) {
				Audio.PlaySoundAndForget("Inventory Close");
			}
		}
	}

	/// <summary>
	/// Handles only building or putting away the inventory and its focus; client events, sounds,
	/// the friends list and the item panel are handled by ShowInventory.
	/// </summary>
	private void ShowWholeInventory(bool show) {
		// turn on
		if (show) {
			// skip when already there
			if (wholeInventory != null) {
				return;
			}

			// instantiate inventory
			// 'hidden inventory' version has close button disabled
			if (isInventoryAndStuffHidden) {
				wholeInventory = (GameObject)Instantiate(fakeInventoryPrefab);
			} else {
				wholeInventory = (GameObject)Instantiate(wholeInventoryPrefab);
			}

			wholeInventory.transform.SetParent(visibleScreenElement.GetComponent<RectTransform>(), false);

			// focus on the inventory as our control group
			UICoreControlGroup mainInvGroup = wholeInventory.GetComponent<UICoreControlGroup>();
			UICoreFocusManager.Instance.AddToNewLayerAndFocus(mainInvGroup);
		}
		// turn off
		else {
			// skip when already not there
			if (wholeInventory == null) {
				return;
			}

			// unfocus from the inventory
			UICoreControlGroup mainInvGroup = wholeInventory.GetComponent<UICoreControlGroup>();
			// Putting the group away first removes the inventory's focus layer, and Hide then lets
			// the inventory UI put away its own controllers.
			if ( mainInvGroup != null ) {
				mainInvGroup.PutAway();
			}
			
			// also inform the inventory display ui to put away all its controllers as our focus was just taken
			PlayerHUDInventoryUI hudInventoryUIComponent = wholeInventory.GetComponent<PlayerHUDInventoryUI>();
			if ( hudInventoryUIComponent != null ) {
				hudInventoryUIComponent.Hide();
			}
		}
	}

	public bool IsInvFullShowing() {
		return invFullWarning.IsShowing();
	}

	private void ShowInvFullWarning(bool isFull) {
		if (!isFull) {
			invFullWarning.Hide();
		}
	}

	public bool IsWholeInventoryShowing(bool strict = false) {
		return wholeInventory != null;
	}

	/// <summary>
	/// With strict set, a list in its close tween counts as not showing; without it, any existing
	/// instance counts.
	/// </summary>
	public bool IsFriendsListShowing(bool strict = false) {
		if ( strict && friendList != null ) {
			return !friendListBeginHide;
		}

		return friendList != null;
	}

	/// <summary>
	/// Opening fires "open_inventory", builds the panel, plays a sound and closes the friends list
	/// when the friends UI is enabled in global config and hidden mode is off. Closing fires
	/// "close_inventory", hides the panel, plays a sound and closes any item panel. Each direction
	/// returns early when already in that state.
	/// </summary>
	public void ShowInventory(bool show, bool playSound=true) {
		// turn on
		if ( show ) {
			if ( IsWholeInventoryShowing() ) {
				return;
			}

			GameClient.Instance.TriggerClientEvent("open_inventory", Vector3.zero, 0);

			ShowWholeInventory(true);

			if ( playSound ) {
				Audio.PlaySoundAndForget("Inventory Open");
			}

			if (IsFriendsListShowing() && SBConfig.Instance.GetGlobalConfig().doesShowFriendsUI && !isInventoryAndStuffHidden) {
				ShowFriendsList(false, false);
			}
		}
		// turn off
		else {
			// skip when already not there
			if ( !IsWholeInventoryShowing() ) {
				return;
			}

			GameClient.Instance.TriggerClientEvent("close_inventory", Vector3.zero, 0);

			ShowWholeInventory(false);

			if ( playSound ) {
				Audio.PlaySoundAndForget("Inventory Close");
			}

			CloseItemPanel(null);
		}
	}

	/// <summary>
	/// Skipped when not rendering. The open inventory's display and the corner equipment each
	/// receive the inventory, then a cargo free space of exactly 0 selects the full-warning call.
	/// </summary>
	public void SyncInventory(Inventory.StandardInventory inventory) {
		if ( !GlobalConfig.doesRender ) {
			return;
		}

		if ( wholeInventory != null ) {
			InventoryDisplay inventoryDisplay = wholeInventory.GetComponentInChildren<InventoryDisplay>();
			if ( inventoryDisplay != null ) {
				inventoryDisplay.SyncInventory(inventory);
			}
		}

		if ( cornerEquipment != null ) {
			cornerEquipment.SyncInventory(inventory);
		}

		if ( inventory.CargoFreeSpace == 0 ) {
			ShowInvFullWarning(true);
		} else {
			ShowInvFullWarning(false);
		}
	}

	/// <summary>
	/// Same targets as SyncInventory, emptied instead of filled.
	/// </summary>
	public void ClearInventory() {
		if ( !GlobalConfig.doesRender ) {
			return;
		}

		if ( wholeInventory != null ) {
			InventoryDisplay inventoryDisplay = wholeInventory.GetComponentInChildren<InventoryDisplay>();
			if ( inventoryDisplay != null ) {
				inventoryDisplay.ClearInventory();
			}
		}

		if ( cornerEquipment != null ) {
			cornerEquipment.ClearInventory();
		}
	}

	/// <summary>
	/// Initialized with an empty delegate so SyncUGUI can raise it without a null check.
	/// </summary>
	public event Action<PlayerRecord> PlayerRecordChanged = delegate {};

	/// <summary>
	/// Returns early when not rendering or before a local peer exists. The player info display
	/// receives the record even when it is null; the inventory's plane stats and
	/// PlayerRecordChanged are updated only while the whole inventory is open, and the event only
	/// for a non-null record.
	/// </summary>
	public void SyncUGUI() {
		if ( !GlobalConfig.doesRender ) {
			return;
		}

		// Not ready to show anything yet. This can happen onPlanesChanged() because PlayerScript is still null.
		if (GameClient.Instance.LocalPeer == null) { return; }

		PlayerRecord rec = GameClient.Instance.GetLocalPlayerRecord();

		playerInfoDisplay.Sync(rec);

		// Update the plane info inside the inventory
		if (wholeInventory != null) {
			UGUIMiniPlaneStats planeStats = wholeInventory.GetComponentInChildren<UGUIMiniPlaneStats>();
			if (planeStats != null) {
				planeStats.Sync(rec);
			}

			// Inform anyone interested that their Player Record was changed.
			if (rec != null) {
				PlayerRecordChanged(rec);
			}
		}
	}

	public bool IsCornerHudEnabled() {
		return isCornerHudEnabled;
	}

	/// <summary>
	/// Disabling hides a visible corner HUD at once; enabling only lifts the gate, and the corner
	/// HUD appears on the next ShowCornerHud(true).
	/// </summary>
	public void EnableCornerHud(bool enabled) {
		isCornerHudEnabled = enabled;
		if (isCornerHudVisible && !isCornerHudEnabled) {
			ShowCornerHud(false);
		}
	}

	/// <summary>
	/// Last state passed to Enable.
	/// </summary>
	public bool canRightHudBeEnabled;

	/// <summary>
	/// Enabling shows the corner HUD and resyncs the UI and the current plane's inventory. In
	/// either state, score is resynced when a plane record exists, charts follow the state, and
	/// chill is started or finished depending on whether a full panel is open.
	/// </summary>
	public void Enable(bool state) {
		// Track whether the right side hud should be shown or not. Sometimes other menus need to show
		// instead of this one being turned on by game events.
		this.canRightHudBeEnabled = state;

		if (state) {
			ShowCornerHud(true);
			SyncUGUI();
			PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
			if (playerRecord != null &&
				playerRecord.currentPlaneRecord != null) {
				Inventory.StandardInventory stdInv = playerRecord.currentPlaneRecord.stdInv;
				if (stdInv != null) {
					SyncInventory(stdInv);
				}
			}
		}

		if (GameClient.Instance.LocalPeer != null) {
			PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
			if (playerRecord != null &&
				playerRecord.currentPlaneRecord != null) {
				PlaneRecord planeRecord = playerRecord.currentPlaneRecord;
				// fromPersistence is true so reloading the stored XP shows no popup.
				SyncScore(planeRecord.XP, planeRecord.level, true);
			}
		}

		if (chartsParent != null) {
			chartsParent.SetActive(state && SystemHud.Instance.isRendering);
		}

		if (IsWholeInventoryShowing() && IsInvFullShowing()) {
			ShowInvFullWarning(false);
		}

		// Set the chill state to false any time you are in inventory, pilot school, friend list. (chill=true)
		if (IsWholeInventoryShowing() || IsFriendsListShowing()) {
			InputManager.Instance.OnChillStart();
		} else {
			InputManager.Instance.OnChillFinish();
		}
	}

	/// <summary>
	/// Closes the options menu only when the input manager gives control to that menu's object.
	/// Opens it only when no scrolling menu is open, the game has control and chat is not focused,
	/// so another open menu blocks the shortcut.
	/// </summary>
	public void ToggleOptionsMenu() {
		if (SBConfig.Instance.GetGlobalConfig().enableOptionsMenu == false) {
			return;
		}

		if ( IsLeftMenuOpen<UGUIOptionsMenu>() ) {
			if ( InputManager.Instance.HasControl(ActiveScrollingMenu.gameObject) ) {
				Audio.PlaySoundAndForget("Ui options_close");
				CloseScrollingMenu();
			}
		} else if ( !IsScrollingMenuOpen && InputManager.Instance.DoesGameHaveControl() ) {
			bool isChatFocused = GameClient.Instance.chatManager != null && GameClient.Instance.chatManager.chatInputActive;

			if (!isChatFocused) {
				OpenOptionsMenu();
			}
		}
	}

	// Place this in a new function in case other menus open up with shortcut keys. Otherwise you can end up with lots of
	// options menu that can't be closed because they're hidden behind another menu and don't have the right control group focus.
	public void ForceShowOptionsMenu() {
		// Unlike the toggle, any other scrolling menu is closed so the new options menu is the
		// only one and takes focus.
		if (SBConfig.Instance.GetGlobalConfig().enableOptionsMenu == false || IsLeftMenuOpen<UGUIOptionsMenu>()) {
			return;
		}

		if (IsScrollingMenuOpen) {
			CloseScrollingMenu();
		}

		OpenOptionsMenu();
	}

	// Open the Options Menu window (lays on top of any other left panel(s))
	private void OpenOptionsMenu() {
		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(optionsPrefab);

		// initialize it with the left panel
		UGUILeftMenuList scrollingMenu = gameObject.GetComponent<UGUILeftMenuList>();
		UGUIGenericLeftMenu genericLeftMenu = OpenScrollingMenuPrefab(genericLeftMenuPrefab);
		scrollingMenu.Init(genericLeftMenu);

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(scrollingMenu.ControlGroup);
	}

	// This is set up weird, becuase you're supposed to choose a class, and then for each class it does
	// a fetch planeclasses to get variants. But for the first choice it's skipping choosing variants!
	[Obsolete("First choice menu is retired, all players start with a fixed class now")]
	public void OpenPlaneFirstChoiceMenu(Action<string,string> cb) {
		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(firstClassChoiceMenuPrefab, canvas.transform);

		// initialize it with the callback
		UGUIFirstClassChoiceMenu firstPlaneSelectMenu = gameObject.GetComponent<UGUIFirstClassChoiceMenu>();
		firstPlaneSelectMenu.OnCompleted += cb;
		firstPlaneSelectMenu.Init();

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(firstPlaneSelectMenu.ControlGroup);
	}

	/// <summary>
	/// Each callback is attached before Init, so it is in place by the time the menu starts; focus
	/// then moves to the menu's control group on a new layer.
	/// </summary>
	public void OpenPlaneClassSelect(Action<PlayerClassConfig> cb) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( genericLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(scrollingPlanePrefab);

		// initialize it with the callback
		UGUIPlaneSelectMenu planeSelectMenu = gameObject.GetComponent<UGUIPlaneSelectMenu>();
		planeSelectMenu.OnCompleted += cb;
		planeSelectMenu.Init( leftMenu );

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(planeSelectMenu.ControlGroup);
	}

	public void OpenPlaneClassVariantSelect(PlayerClassConfig planeClassConfig, Action<VariantConfig> cb) {
		// Logs the call with its callback before opening.
		Jot.Out("OPEN VARIANT SELECT", cb);
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( genericLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(scrollingVariantPrefab);

		// initialize it with the callback
		UGUIPlaneVariantSelectMenu variantSelectMenu = gameObject.GetComponent<UGUIPlaneVariantSelectMenu>();
		variantSelectMenu.OnCompleted += cb;
		variantSelectMenu.Init(planeClassConfig, leftMenu);

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(variantSelectMenu.ControlGroup);
	}

	/// <summary>
	/// The cancel button is hidden only after Init has built the menu.
	/// </summary>
	public void OpenSlotSelect(Action<string> cb, bool shouldHideCancel=false) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( genericLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(scrollingSlotPrefab);

		// initialize it with the callback
		UGUISlotSelectMenu slotSelect = gameObject.GetComponent<UGUISlotSelectMenu>();
		slotSelect.OnCompleted += cb;
		slotSelect.Init(leftMenu);

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(slotSelect.ControlGroup);

		if (shouldHideCancel) {
			slotSelect.HideCancelButton();
		}
	}

	/// <summary>
	/// Only one pilot school exists at a time: a repeat call refreshes it and adds another close
	/// callback, ignoring the new death stats.
	/// </summary>
	public void OpenPilotSchool(PlayerDeathStats? deathStats = null, Action closeCallback = null) {
		if (currentPilotSchool != null) {
			currentPilotSchool.Refresh();
			currentPilotSchool.OnClose += closeCallback;
			return;
		}

		GameObject gameObject = (GameObject)Instantiate(pilotSchoolPrefab);
		gameObject.transform.SetParent(pilotSchoolContainer.transform, false);

		PilotSchoolUI pilotSchool = gameObject.GetComponent<PilotSchoolUI>();
		pilotSchool.Init(deathStats);

		UICoreFocusManager.Instance.AddToNewLayerAndFocus(pilotSchool.ControlGroup);

		pilotSchool.OnClose += closeCallback;

		currentPilotSchool = pilotSchool;
		// The intro starts last, after focus and currentPilotSchool are set.
		pilotSchool.InitIntro();
	}

	/// <summary>
	/// Does nothing without a prefab. A repeat call only adds another completion callback;
	/// otherwise the selector is created under the canvas, reparented to the pilot school container
	/// with its local layout kept, initialized and focused.
	/// </summary>
	public void OpenPortraitSelector(Portrait currentPortrait = null, Action<string> closeCallback = null) {
		if (portraitSelectorPrefab == null) {
			return;
		}

		if (currentPortraitSelector != null) {
			currentPortraitSelector.OnCompleted += closeCallback;
			return;
		}

		GameObject gameObject = (GameObject)Instantiate(portraitSelectorPrefab, canvas.transform);
		gameObject.transform.SetParent(pilotSchoolContainer.transform, false);

		UGUIPortraitSelector portraitSelector = gameObject.GetComponent<UGUIPortraitSelector>();
		portraitSelector.Init(currentPortrait);

		UICoreFocusManager.Instance.AddToNewLayerAndFocus(portraitSelector.ControlGroup);

		portraitSelector.OnCompleted += closeCallback;

		currentPortraitSelector = portraitSelector;
	}

	/// <summary>
	/// modal is passed through to the menu's Init.
	/// </summary>
	public void OpenNexusSelection(Action<ServerHost> cb, bool modal=false) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( genericLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(nexusSelectionPrefab);

		// initialize it with the callback
		UGUINexusSelectionMenu nexusSelectionMenu = gameObject.GetComponent<UGUINexusSelectionMenu>();
		nexusSelectionMenu.OnCompleted += cb;
		nexusSelectionMenu.Init( leftMenu, modal );

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(nexusSelectionMenu.ControlGroup);
	}

	public void OpenUpcomingEvents(Action<int> cb) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( genericLeftMenuPrefab );
		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(upcomingEventsPrefab);

		// initialize it with the callback
		UGUIUpcomingEventsList list = gameObject.GetComponent<UGUIUpcomingEventsList>();
		list.OnCompleted += cb;
		list.Init( leftMenu );

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(list.ControlGroup);
	}

	/// <summary>
	/// Does nothing on a non-rendering build, where helpMenu is never built.
	/// </summary>
	public void ToggleHelpMenu() {
		if (helpMenu != null) {
			if (helpMenu.IsOpen) {
				helpMenu.PutAway();
			} else {
				helpMenu.Activate();
			}
		}
	}

	/// <summary>
	/// questTypes and showDescriptions pass through to the log's Init.
	/// </summary>
	public void OpenQuestLog(QuestType questTypes, bool showDescriptions) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( genericLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(scrollingQuestLogPrefab);

		// initialize it with the callback
		UGUIQuestLog questLog = gameObject.GetComponent<UGUIQuestLog>();
		questLog.Init( leftMenu, questTypes, showDescriptions );

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(questLog.ControlGroup);
	}

	/// <summary>
	/// Closing goes through the menu's own cancel handler rather than CloseScrollingMenu, and only
	/// when input control belongs to that menu; opening is blocked while chat is focused.
	/// </summary>
	public void ToggleQuestLog() {
		if (IsLeftMenuOpen<UGUIQuestLog>()) {
			if ( InputManager.Instance.HasControl( ActiveScrollingMenu.gameObject ) ) {
				ActiveScrollingMenu.OnButtonCancel();
			}
		} else {
			bool isChatFocused = GameClient.Instance.chatManager != null && GameClient.Instance.chatManager.chatInputActive;

			// shortcut for the quest log
			if (!isChatFocused) {
				OpenQuestLog(QuestType.Normal, true);
			}
		}
	}

	/// <summary>
	/// The close callback is attached only when one is given.
	/// </summary>
	public void OpenQuestGiver(string giverId, Action closeCallback = null) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( genericLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(scrollingQuestGiverPrefab);

		// initialize it with the callback
		UGUIQuestGiver questGiver = gameObject.GetComponent<UGUIQuestGiver>();
		questGiver.Init( leftMenu, giverId);

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(questGiver.ControlGroup);

		if (closeCallback != null) {
			questGiver.OnClose += closeCallback;
		}
	}

	// storeid
	public void OpenStore(string storeId, Action closeCallback = null) {
		// Uses the store's own left menu prefab instead of the generic one.
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( storeLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(scrollingStorePrefab);

		// initialize it with the callback
		UGUIStore store = gameObject.GetComponent<UGUIStore>();
		store.Init( leftMenu, storeId );

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(store.ControlGroup);

		if (closeCallback != null) {
			store.OnClose += closeCallback;
		}
	}

	/// <summary>
	/// The trade panel is the left menu object's own UGUISecureTrade component, not a separate list
	/// prefab, and is returned so the caller can drive the trade.
	/// </summary>
	public UGUISecureTrade OpenSecureTrade(int otherPlayerShortId, string otherPlayerName,
		SecureTrade.OfferComplete offer, Action closeCallback = null) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( secureTradeLeftMenuPrefab );

		// initialize it with the callback
		var secureTrade = leftMenu.GetComponent<UGUISecureTrade>();
		secureTrade.Init(leftMenu, otherPlayerShortId, otherPlayerName, offer);

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(secureTrade.ControlGroup);

		if (closeCallback != null) {
			secureTrade.OnClose += closeCallback;
		}

		return secureTrade;
	}

	/// <summary>
	/// The storage component lives on the left menu object and is initialized with the
	/// "store_storage" id.
	/// </summary>
	public void OpenStorage(Action closeCallback = null) {
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab(storageLeftMenuPrefab);

		// initialize it with the callback
		var storage = leftMenu.GetComponent<UGUIStorage>();
		storage.Init(leftMenu, "store_storage");

		// focus on the list
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(storage.ControlGroup);

		if (closeCallback != null) {
			storage.OnClose += closeCallback;
		}
	}

	// This conversation will open as soon as any other current conversation is complete.
	public void OpenConversationIfNotDuplicate(String conversationId, Action closeCallback = null, bool advanceWithAnyInput=false) {
		// If the conversation is the one already running, ignore it.
		if (currentConversationConfig != null &&
		    currentConversationConfig.id == conversationId) {
			return;
		}
		else {
			// Or if it's already queued up (e.g. multiple story events in quick succession), ignore it.
			foreach (QueuedConversation q in queuedConversations) {
				if (q.conversationId == conversationId) {
					return;
				}
			}
		}

		// Otherwise go ahead and open up the conversation
		OpenConversation(conversationId, closeCallback, advanceWithAnyInput);
	}

	// This conversation will open as soon as any other current conversation is complete.
	public void OpenConversation(string conversationId, Action closeCallback = null, bool advanceWithAnyInput=false) {
		if (currentConversationUI != null) {
			// Some other conversation is currently playing.
			// Queue up this one to be put on screen as soon as possible.
			queuedConversations.Enqueue(new QueuedConversation{
				conversationId = conversationId,
				closeCallback = closeCallback,
				advanceWithAnyInput=advanceWithAnyInput
			});
			return;
		}

		ConversationConfig config = SBConfig.Instance.conversationsFile.GetConversation(conversationId);
		if (config == null) {
			// Recursion pops one entry per id without a config, so a run of unknown ids drains
			// until one opens or the queue is empty.
			if (queuedConversations.Count > 0) {
				QueuedConversation queuedConv = queuedConversations.Dequeue();
				OpenConversation(queuedConv.conversationId, queuedConv.closeCallback, queuedConv.advanceWithAnyInput);
			}
			return;
		}

		GameObject gameObject = (GameObject) Instantiate(conversationPrefab);
		gameObject.transform.SetParent(conversationContainer.transform, false);

		ConversationUI conversationUI = gameObject.GetComponent<ConversationUI>();
		conversationUI.Init(config, advanceWithAnyInput);

		UICoreFocusManager.Instance.AddToNewLayerAndFocus(conversationUI.ControlGroup, true);

		if (closeCallback != null) {
			conversationUI.OnClose += closeCallback;
		}

		currentConversationUI = conversationUI;
		currentConversationConfig = config;
		// With currentConversationUI now set, ShowHud turns the layout off while keeping the
		// requested state.
		UpdateHudShown();
	}

	/// <summary>
	/// Only starts the put-away; CloseConversationCleanup is the step that destroys the UI and
	/// moves the queue on.
	/// </summary>
	public void CloseConversation() {
		if (currentConversationUI == null) {
			return;
		}

		currentConversationUI.StartPuttingAway();
	}

	/// <summary>
	/// Clears the current conversation and restores the HUD before the next queued one opens, which
	/// hides the HUD again if there is one.
	/// </summary>
	public void CloseConversationCleanup(bool showChatPanel) {
		if (currentConversationUI == null) {
			return;
		}

		Destroy(currentConversationUI.gameObject);
		currentConversationUI = null;
		currentConversationConfig = null;

		UpdateHudShown();

		if (showChatPanel) {
			StartCoroutine(MakeChatPanelVisibleDelayed());
		}

		// If other conversation details are queued up, then show those afterwards.
		if (queuedConversations.Count > 0) {
			QueuedConversation queuedConv = queuedConversations.Dequeue();
			OpenConversation(queuedConv.conversationId, queuedConv.closeCallback, queuedConv.advanceWithAnyInput);
		}
	}

	IEnumerator MakeChatPanelVisibleDelayed() { 
		// Show the chatpanel again only if the conversation ui is really gone.
		// (If another conversation was started along with this one (i.e. turn in a quest and give reward), then don't turn it on.
		yield return new WaitForSeconds(0.5f);

		if (ChatPanel.Instance != null) {
			ChatPanel.Instance.Refresh();
			ChatPanel.Instance.MakeVisible();
		}
	}

	// Open the test window
	public void OpenTest(Action closeCallback=null) {
		// Uses the test left menu's own UGUITestLeftMenu component for Init, and selecting an item
		// logs it as a warning.
		UGUIGenericLeftMenu leftMenu = OpenScrollingMenuPrefab( testLeftMenuPrefab );

		// instantiate the options list
		GameObject gameObject = (GameObject)Instantiate(scrollingTestPrefab);

		// initialize it
		UGUITestMenu menu = gameObject.GetComponent<UGUITestMenu>();
		menu.Init( leftMenu.GetComponent<UGUITestLeftMenu>() );

		// focus on the stats
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(menu.ControlGroup);

		if (closeCallback != null) {
			menu.OnClose += closeCallback;
		}

		menu.OnSelect += (idx) => {
			Debug.LogWarning( menu.GetItemAtIndex(idx) );
		};
	}

	/// <summary>
	/// Closes any open menu, then instantiates the prefab. The return value is whatever
	/// UGUIGenericLeftMenu.ActiveOne holds after that instantiation; when it is non-null the new
	/// object is parented to the canvas.
	/// </summary>
	public UGUIGenericLeftMenu OpenScrollingMenuPrefab(GameObject prefab) {
		if ( ActiveScrollingMenu != null ) {
			CloseScrollingMenu( ActiveScrollingMenu );
		}

		GameObject gameObject = (GameObject)Instantiate(prefab);

		if ( ActiveScrollingMenu != null ) {
			gameObject.transform.SetParent(canvas.transform, false);
		}

		return ActiveScrollingMenu;
	}

	// Cleanly destroy any scrolling menu that exists.
	public void CloseScrollingMenu(UGUIGenericLeftMenu menu = null) {
		if ( menu == null ) {
			menu = ActiveScrollingMenu;
		}
		if ( menu == null ) {
			return;
		}

		UICoreControlGroup controlGroup = menu.ControlGroup;
		if ( controlGroup != null ) {
			controlGroup.PutAway();
		}

		GameObject.Destroy( menu.gameObject );

		targetLeftMinWidth = 0;
	}

	/// <summary>
	/// A popup shows only for a live change: stored 100 and incoming 130 shows +30, while an equal
	/// value or fromPersistence shows none. The stored value is then replaced and the UI resynced.
	/// </summary>
	public void SyncScore(int planeXp, int planeLevel, bool fromPersistence = false) {
		if (!fromPersistence && planeXp != _planeXp) {
			ShowXpPopups(planeXp);
		}

		_planeXp = planeXp;

		SyncUGUI();
	}

	/// <summary>
	/// Plays the step's sound, triggers or plays an animation, then spawns its effect prefab from
	/// the PFX pool, placed, rotated, scaled and optionally attached to the unit. Sound is skipped
	/// for a null unit, and nothing after the sound runs without one.
	/// </summary>
	public void ShowInstantStep(Entity unit, InstantEffectStep fxStep, Vector3 offset, float scale) {
		float volume = 1.0f;
		float pitch = 1.0f;

		// actually, just make everyone's noises quieter
		if (unit is PlayerScript && unit != UnitScript.localPlayerUnitScript) {
			volume = 0.4f;
			pitch = 0.8f;
		}

		string sound = null;
		if (fxStep.sfx != null) {
			sound = fxStep.sfx.sound;

			if (fxStep.sfx.IsPitchOverridden) {
				pitch = fxStep.sfx.pitch;
			}

			volume *= fxStep.sfx.volume;
		}

		// The literal "Null" counts as no sound, like an empty name.
		if (!string.IsNullOrEmpty(sound) && sound != "Null" && unit != null) {
			Audio.PlaySound3DFollowTransformAndForget(sound, unit.transform, volume, pitch);
		}

		if (unit == null) {
			return;
		}

		// A trigger name takes precedence; otherwise the named state is played from its start on
		// the default layer.
		if (!string.IsNullOrEmpty(fxStep.animationTriggerName)) {
			Animator animator = unit.GetAnimator();
			if (animator != null) {
				animator.SetTrigger(fxStep.animationTriggerName);
			}
		}
		else if (!string.IsNullOrEmpty(fxStep.animationStateToPlay)) {
			Animator animator = unit.GetAnimator();
			if (animator != null) {
				animator.Play(fxStep.animationStateToPlay, -1, 0.0f);
			}
		}

		string prefab = fxStep.prefab;
		if (string.IsNullOrEmpty(prefab)) {
			return;
		}
		
		ArtReplacementConfig artReplacement = null;
		UnitScript unitScript = unit as UnitScript;
		if (unitScript != null) {
			artReplacement = unitScript.GetArtReplacement();
		}
		// The prefab name may be swapped for the unit's art replacement before the pool lookup, so
		// the replaced name is what must exist in the PFX pool.
		prefab = ArtReplacementConfig.ApplyPrefab(prefab, artReplacement);
		var pool = PoolManager.Pools["PFX"];
		if (!pool.prefabs.ContainsKey(prefab)) {
			Jot.Error("Trying to spawn prefab " + prefab + " but it is not in PFX pool.");
			return;
		}

		float rot = 0f;
		if (fxStep.offset != null) {
			rot = fxStep.offset.addRotation;
			Vector3 offsetPos = fxStep.offset.pos;
			// The step's position offset is added to the caller's offset, and the combined value
			// is used for both placement and following.
			offset += offsetPos;
		}
		
		Quaternion additionalEuler = Utils.QuaternionFromRotation(rot);

		Transform prefabTrf = pool.prefabs[prefab];
		// Rotation is the prefab's own unless the effect rotates with the unit, in which case the
		// extra step rotation is applied on top of the unit's.
		Quaternion rotation = (!fxStep.doesRotateWithUnit) ? prefabTrf.rotation : unit.transform.rotation * additionalEuler;

		// The offset is in the unit's local space unless the step marks it as an absolute world
		// position.
		Vector3 position = (!fxStep.isOffsetAbsolutePosition)
			? unit.transform.TransformPoint(offset)
			: offset;

		Transform spawned = pool.Spawn(prefabTrf, position, rotation);
		// scale multiplies the prefab's own scale, so 2 on a prefab scaled 0.5 gives 1.
		spawned.localScale = prefabTrf.localScale * scale;

		FollowScript follow = spawned.GetComponent<FollowScript>();
		if (follow != null) {
			// The follow component is enabled only when the step follows the unit, and only then
			// gets the unit, offset and rotation.
			follow.enabled = fxStep.doesFollowUnit;

			if ( fxStep.doesFollowUnit ) {
				follow.SetFollow(unit);
				follow.SetOffsetVectorRelative(offset, true);

				follow.SetOffsetRotation(additionalEuler, fxStep.doesRotateWithUnit);
			}
		}
	}

	private void UpdateDisplays() {
		SyncUGUI();
	}

	public void UpdateHealthSteam() {
		SyncUGUI();
	}

	/// <summary>
	/// Runs only on a rendering client with a local player unit and a nonzero change; the
	/// difference is taken against the XP stored before SyncScore updates it.
	/// </summary>
	private void ShowXpPopups(int xp) {
		if (!GameClient.Instance.IsClient || !GlobalConfig.doesRender) {
			return;
		}

		int diff = xp - _planeXp;

		if (UnitScript.localPlayerUnit != null && diff != 0) {
			SpawnPool pool = PoolManager.Pools["PFX"];
			Transform spawned = pool.Spawn(pool.prefabs["XPNumber"], UnitScript.localPlayerUnit.transform.position, Quaternion.identity);
			FollowScript follow = spawned.GetComponent<FollowScript>();
			follow.SetFollow(UnitScript.localPlayerUnit);

			List<TextMesh> list = spawned.GetComponentsInChildrenBFS<TextMesh>();
			for (int i = 0; i < list.Count; i++) {
				TextMesh tm = list[i];
				// Each text shows the difference with a leading plus, stays opaque for one second,
				// then fades out over half a second.
				tm.text = string.Format("+{0}", diff);
				tm.color = tm.color.SetA(1f);

				Sequence seq = DOTween.Sequence();
				seq.AppendInterval(1f);
				seq.Append(DOTween.To(() => tm.color, (x) => tm.color = x, tm.color.SetA(0f), 0.5f));
			}

			// The number rises from 0.8 to 1.6 above the player over 1.5 seconds, the same time
			// the fade ends, and is returned to the pool on completion.
			Vector3 endOffset = new Vector3(0f, 1.6f, 0f);
			follow.SetOffsetVector(new Vector3(0f, 0.8f, 0f));
			DOTween.To(follow.GetOffsetVector, follow.SetOffsetVector, endOffset, 1.5f).SetEase(Ease.OutQuad).OnComplete(() => {
				pool.Despawn(spawned);
			});
		}
	}

	/// <summary>
	/// Both methods resync the whole inventory of the local player's current plane; the item
	/// argument is not used.
	/// </summary>
	public void UpdateInventory() {
		SyncInventory(GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.stdInv);
	}

	public void UpdateItemInInventory(InventoryItem item) {
		SyncInventory(GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.stdInv);
	}

	public void AnimateStatFromWorld(Vector3 startPos, EquipmentSlot slot) {
		Transform gem = null;
		string sound = null;
		SpawnPool pool = PoolManager.Pools["PFX"];
		// Health and Energy map to their pickup effect and sound; the sound plays only when one
		// was chosen.
		switch (slot) {
		case EquipmentSlot.Health:
			gem = pool.prefabs["healPickup"];
			sound = "Pickup Health";
			break;
		case EquipmentSlot.Energy:
			gem = pool.prefabs["steamPickup"];
			sound = "Pickup Energy";
			break;
		}

		pool.Spawn(gem, startPos, Quaternion.identity);

		if (!String.IsNullOrEmpty(sound)) {
			Audio.PlaySoundAndForget(sound);
		}
	}

	/// <summary>
	/// Trigger(false) reports a pickup that found no room, while OnItemPickup and
	/// OnPlayerPlaneCreated use Trigger(true) when cargo free space reaches 0.
	/// </summary>
	public void OnNoRoomForPickup() {
		Audio.PlaySoundAndForget("Player Drop Item");
		invFullWarning.Trigger(false);
	}

	public void OnItemPickup(Inventory.StandardInventory inv, InventoryItem item, Inventory.InventoryPosition pos) {
		if (inv.CargoFreeSpace == 0) {
			invFullWarning.Trigger(true);
		}
	}

	/// <summary>
	/// The object that opened the pickup panel; CloseItemPanel with a different non-null source
	/// leaves the panel open.
	/// </summary>
	private object currentItemPanelHolder;
	public bool IsShowingItemPanelFor(object source) {
		return currentItemPanelHolder == source;
	}

	public ItemPickupPanel itemPickupPanelPrefab;
	private ItemPickupPanel itemPickupPanel;
	private float closeItemPanelAfter;

	public string GetItemPickupPanelTitle() {
		if (itemPickupPanel == null) { return string.Empty; }

		return itemPickupPanel.Title.text;
	}

	public string GetItemPickupPanelDescription() {
		if (itemPickupPanel == null) { return string.Empty; }

		return itemPickupPanel.Description.text;
	}

	public InventoryId ItemPickupPanelLastItemId { get { return (itemPickupPanel == null) ? InventoryId.None : itemPickupPanel.LastItemId; } }

	/// <summary>
	/// Returns null when pickup panels are disabled. Otherwise any current panel is closed, a new
	/// one is spawned from the UI pool with an expiry time and holder, and it is either embedded in
	/// the given container at the prefab's pivot and position or pinned at the left-middle of
	/// rightSideOfInv.
	/// </summary>
	public RectTransform ShowItemPanel(InventoryItem item, object source, float duration, Transform containerTrf=null)
	{
		if ( !isItemPickupPanelEnabled ) {
			return null;
		}

		// if the container transform is not null, we will be showing the rectTrf "embedded" within this
		// parent transform
		bool isParentContainer = containerTrf != null;

		// Passing the current holder always matches, so any existing panel is closed whoever
		// opened it.
		CloseItemPanel(currentItemPanelHolder);
		closeItemPanelAfter = Time.unscaledTime+duration;
		currentItemPanelHolder = source;

		// sizeDelta represents the amount that the visible screen element's edges are offset from
		// the anchor.
		RectTransform panelTrf = (RectTransform) itemPickupPanelPrefab.transform;
		RectTransform newPanelTrf = (RectTransform) PoolManager.Pools["UI"].Spawn(panelTrf, panelTrf.position, panelTrf.rotation);
		newPanelTrf.sizeDelta = panelTrf.sizeDelta;

		// do this silly thing only if the panel is not going to be in the corner panel
		if ( isParentContainer ) {
			newPanelTrf.pivot = panelTrf.pivot;
			newPanelTrf.anchoredPosition = panelTrf.anchoredPosition;

			newPanelTrf.SetParent(containerTrf, false);
		} else {
			newPanelTrf.pivot = new Vector2(0, .5f);
			newPanelTrf.anchorMax = new Vector2(0, .5f);
			newPanelTrf.anchorMin = new Vector2(0, .5f);
			newPanelTrf.anchoredPosition = Vector2.zero;

			newPanelTrf.SetParent(rightSideOfInv.transform, false);
		}

		itemPickupPanel = newPanelTrf.GetComponent<ItemPickupPanel>();
		// Init receives the panel's anchored y after positioning: the prefab's value when
		// embedded, 0 when pinned.
		itemPickupPanel.Init(item, newPanelTrf.anchoredPosition.y);

		return newPanelTrf;
	}

	/// <summary>
	/// A null source closes any panel, a non-null one only its own. The panel is unparented before
	/// despawning so the pooled object no longer sits under the HUD.
	/// </summary>
	public void CloseItemPanel(object source) {
		if (source == null || source == currentItemPanelHolder) {
			if (itemPickupPanel == null) { return; }

			currentItemPanelHolder = null;
			itemPickupPanel.HideIcon();
			
			Transform spawnedTrf = itemPickupPanel.transform;
			spawnedTrf.SetParent(null, false);
			PoolManager.Pools["UI"].Despawn(spawnedTrf);
			itemPickupPanel = null;
		}
	}

	public RectTransform bugReporterPrefab;
	private RectTransform bugReporterInstance;
	/// <summary>
	/// Held from ShowBugReportUI until a submit calls it once and clears it.
	/// </summary>
	private Action<string, string> bugReporterCallback;
	
	public bool IsBugReporterShowing() {
		return bugReporterInstance != null;
	}

	/// <summary>
	/// A second call while the panel is open hides it instead, after the callback has already been
	/// replaced. A new panel slides in from 200 units below over 0.2 seconds, and any exception is
	/// logged along with a fallback message.
	/// </summary>
	public void ShowBugReportUI(Action<string, string> cb) {
		try {
			Audio.PlaySoundAndForget("Ui options_open");

			bugReporterCallback = cb;

			if (bugReporterInstance != null) {
				HideBugReportUI();
				return;
			}

			bugReporterInstance = (RectTransform) Instantiate(bugReporterPrefab);
			bugReporterInstance.transform.SetParent(canvas.transform, false);
			BugReporterPanel bugReporterComp = bugReporterInstance.GetComponent<BugReporterPanel>();
			bugReporterComp.ReportCancelled += HideBugReportUI;
			bugReporterComp.ReportSubmitted += SubmitBugReportUI;

			bugReporterInstance.DOAnchorPos(bugReporterInstance.anchoredPosition + new Vector2(0, 200f), 0.2f).From().SetEase(Ease.InOutSine);
		} catch (Exception e) {
			Debug.LogException(e);
			Utils.Log("Bug reporter UI ironically failed.  Paste your logs into an email to support@studio.example.");
		}
	}

	/// <summary>
	/// The callback is invoked once and cleared before the panel hides.
	/// </summary>
	private void SubmitBugReportUI(string subject, string message) {
		if (bugReporterInstance == null) { return; }

		Audio.PlaySoundAndForget("Ui activate selection");

		bugReporterCallback(subject, message);
		bugReporterCallback = null;

		HideBugReportUI();
	}

	/// <summary>
	/// bugReporterInstance stays set until the 0.2 second slide-out completes, so
	/// IsBugReporterShowing is still true during it and another call in that time hides again
	/// rather than opening.
	/// </summary>
	void HideBugReportUI() {
		if (bugReporterInstance == null) { return; }

		Audio.PlaySoundAndForget("Ui back");

		BugReporterPanel bugReporterComp = bugReporterInstance.GetComponent<BugReporterPanel>();
		bugReporterComp.OnHide();

		bugReporterInstance.DOAnchorPos(bugReporterInstance.anchoredPosition + new Vector2(0, 200f), 0.2f).SetEase(Ease.InOutSine).OnComplete(() => {
			Destroy(bugReporterInstance.gameObject);
			bugReporterInstance = null;
		});
	}

	// Abuse Report UI
	public RectTransform abuseReporterPrefab;
	private RectTransform abuseReporterInstance;
	private Action<RemotePlayerData, String, string> abuseReporterCallback;

	public bool IsAbuseReporterShowing() {
		return abuseReporterInstance != null;
	}

	/// <summary>
	/// Same toggle, slide and exception handling as the bug reporter, with the panel set up for the
	/// reported user and report type.
	/// </summary>
	public void ShowAbuseReportUI(RemotePlayerData reportedUser, string type, Action<RemotePlayerData, string, string> cb) {
		try {
			Audio.PlaySoundAndForget("Ui options_open");
			abuseReporterCallback = cb;
			if (abuseReporterInstance != null) {
				HideAbuseReportUI();
				return;
			}

			abuseReporterInstance = (RectTransform) Instantiate(abuseReporterPrefab);
			abuseReporterInstance.transform.SetParent(canvas.transform, false);

			AbuseReporterPanel abuseReporterComp = abuseReporterInstance.GetComponent<AbuseReporterPanel>();
			abuseReporterComp.Setup(reportedUser, type);
			abuseReporterComp.ReportCancelled += HideAbuseReportUI;
			abuseReporterComp.ReportSubmitted += SubmitAbuseReportUI;

			abuseReporterInstance.DOAnchorPos(abuseReporterInstance.anchoredPosition + new Vector2(0, 200f), 0.2f).From().SetEase(Ease.InOutSine);
		} catch (Exception e) {
			Debug.LogException(e);
			Utils.Log("Abuse reporter UI failed. Please send your report to support@studio.example.");
		}
	}

	/// <summary>
	/// The callback receives the user, type and reason from the panel, then is cleared before the
	/// panel hides.
	/// </summary>
	private void SubmitAbuseReportUI(RemotePlayerData reportedUser, string type, string reason) {
		if (abuseReporterInstance == null) { return; }

		Audio.PlaySoundAndForget("Ui activate selection");
		abuseReporterCallback(reportedUser, type, reason);
		abuseReporterCallback = null;

		HideAbuseReportUI();
	}

	/// <summary>
	/// abuseReporterInstance stays set until the slide-out completes, as with the bug reporter.
	/// </summary>
	void HideAbuseReportUI() {
		if (abuseReporterInstance == null) { return; }

		Audio.PlaySoundAndForget("Ui back");

		AbuseReporterPanel abuseReporterComp = abuseReporterInstance.GetComponent<AbuseReporterPanel>();
		abuseReporterComp.OnHide();

		abuseReporterInstance.DOAnchorPos(abuseReporterInstance.anchoredPosition + new Vector2(0, 200f), 0.2f).SetEase(Ease.InOutSine).OnComplete(() => {
			Destroy(abuseReporterInstance.gameObject);
			abuseReporterInstance = null;
		});
	}

	/// <summary>
	/// Created in Awake and updated every frame by Update, rendering or not.
	/// </summary>
	public InventoryInput invInput;

	public Transform hintPanelPrefab;
	private Transform hintPanel;
	/// <summary>
	/// Deadline checked by Update against Time.time; ShowHint sets it 15 seconds ahead.
	/// </summary>
	private float closeHintPanelAfter;


	public void ShowMissionComplete(Entity killedUnit, string unitTemplateName) {
	}

	public void SetBossesRemaining(int numBosses) {				
	}

	// For Cargo Full Dialog
	public Portrait GetLocalPortrait() {
		// Returns null before a local player record exists.
		PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();
		if (record == null) {
			return null;
		}

		return record.GetPortraitOrNull();
	}

	/// <summary>
	/// Gameobject prefab for panel that displays any errors
	/// </summary>
	public RectTransform errorDialogPrefab;
	
	/// <summary>
	/// Instantiate the error dialog
	/// </summary>
	/// <param name="textKey">Text key.</param>
	public void ShowErrorDialog(string textKey, string param = null) {
		// Each call creates a new dialog on the canvas; none are tracked or reused here.
		RectTransform instance = (RectTransform) Instantiate(errorDialogPrefab);
		instance.SetParent(canvas.transform, false);

		UGUIErrorDialog panel = instance.GetComponent<UGUIErrorDialog>();
		panel.Init(textKey, param);
	}

	/// <summary>
	/// Shows a hint message that gently descends from the upper right.
	/// </summary>
	/// <param name="text">Text.</param>
	public void ShowHint(string text) {
		// Any current hint is replaced. The new one gets its text from the UI text key and slides
		// in from 260 units to the right over 0.3 seconds.
		if ( hintPanel != null ) {
			CloseHint();	
		}

		hintPanel = (Transform) Instantiate(hintPanelPrefab);
		hintPanel.transform.SetParent(visibleScreenElement.transform, false);

		Text txt = hintPanel.Find("Description").GetComponent<Text>();
		txt.text = TextMachine.GetUI(text);

		RectTransform panelRect = hintPanel as RectTransform;
		panelRect.DOAnchorPos(panelRect.anchoredPosition + new Vector2(260f, 0f), .3f).From().SetEase(Ease.InOutSine);

		// the hint menu closes after this much time unless dismissed.
		closeHintPanelAfter = Time.time + 15;
	}

	/// <summary>
	/// Closes the hint panel if it is currently open.
	/// </summary>
	public void CloseHint() {
		if ( hintPanel == null ) {
			return;
		}
		
		RectTransform panelRect = hintPanel as RectTransform;
		// The field is cleared before the slide-out, so a new hint can open while the old one is
		// still leaving; the tween destroys the captured panel, not the field.
		hintPanel = null;

		panelRect.DOAnchorPos(panelRect.anchoredPosition + new Vector2(260f, 0f), .3f).SetEase(Ease.InOutSine).OnComplete(() => {
			Destroy(panelRect.gameObject);
		});
	}

	public void OnPlayerPlaneCreated(UnitScript unitScript, Inventory.StandardInventory inv) {
		// The full warning is raised at plane creation only when connected to a Game role server.
		if ( GameClient.Instance.ConnectedServerRole == Allera.ServerRoles.Game ) {
			if ( inv.CargoFreeSpace == 0 ) {
				invFullWarning.Trigger(true);
			}
		}
	}

	public void ShowLevelUpNotification(List<string> unlocks, List<PlayerClassConfig> unlockedNow) {
		levelUpNotification.Show(unlocks, unlockedNow);
	}

	// Terrain AntiCheat Manager
	public int terrainValue = 0;
	public float timeOfNextTerrainUpdate = 0f;
	/// <summary>
	/// Runs at most every 10 seconds and skips while there is no client, local peer or detector.
	/// With the detector stopped, one report is sent, and the inputResult guard keeps it to one.
	/// Otherwise both flags are set to fixed nonzero values, the hangar slot value is disturbed and
	/// restored, and if either flag is still nonzero a second report is sent before detection
	/// restarts.
	/// </summary>
	void UpdateTerrainValues() {
		if ( Time.time < timeOfNextTerrainUpdate ) {
			return;
		}

		timeOfNextTerrainUpdate = Time.time + 10f;

		if ( GameClient.Instance == null || GameClient.Instance.LocalPeer == null || ObscuredCheatingDetector.Instance == null ) {
			return;
		}

		if ( !ObscuredCheatingDetector.Instance.IsRunning ) {
			if ( GameClient.Instance.inputResult == 0 ) {
				GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReceivePlayerInputOld(5));
				GameClient.Instance.inputResult = 5;
			}
			return;
		}

		PlayerRecord rec = GameClient.Instance.GetLocalPlayerRecord();
		if ( rec == null || rec.playerData == null ) {
			return;
		}

		GameClient.Instance.statusFlag = 62237;

		terrainValue = 62236;

		// do a dumb thing to trick the code optimizer out of it
		ObscuredInt ignore = rec.playerData.numHangarSlots;
		// The fake copy is bumped and read, then put back from the value saved just above, so
		// numHangarSlots ends unchanged.
		rec.playerData.numHangarSlots.fakeValue += 1;
		rec.playerData.numHangarSlots.GetHashCode();
		rec.playerData.numHangarSlots.fakeValue = (int)ignore;

		if ( GameClient.Instance.statusFlag != 0 || terrainValue != 0) {
			GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReceivePlayerInputOld(4));
			GameClient.Instance.inputResult = 4;
		}

		// Detection restarts with the client callback after each check, so the next run finds it
		// running again.
		ObscuredCheatingDetector.StartDetection( GameClient.OnClientInputDown );
	}

	// Work In Whenever Ui
	public GameObject WorkInProgress;

	// Let people initialize their own jobs with a counter of some kind
	private int workInProgressCounter;
	/// <summary>
	/// True while at least one task or RPC started through ShowWorkInProgress is still pending.
	/// </summary>
	public bool IsWorkInProgress {
		get {
			return workInProgressCounter > 0;
		}
	}
	/// <summary>
	/// Overlapping tasks share one indicator through a counter: two pending tasks make it 2, and
	/// the indicator hides only after both complete. A missing indicator, a null task or a
	/// completed task is returned untouched.
	/// </summary>
	public UTask ShowWorkInProgress(UTask task) {

		// If the WorkInProgress UI doesn't exist, assume everything is running locally and just 
		// return the task. Some things *should* work offline.
		if ( WorkInProgress == null ) { 
			return task;
		}

		// A null task should do nothing.
		if ( task == null ) {
			return task;
		}

		// This task is already done and we shouldn't flash the UI for a job that's already done.
		if ( task.IsCompleted ) {
			return task;
		}

		workInProgressCounter++;

		WorkInProgress.SetActive(workInProgressCounter > 0);

		task.OnComplete += (_) => {
			workInProgressCounter--;

			WorkInProgress.SetActive(workInProgressCounter > 0);
		};
		
		return task;
	}

	// In the event something awaits magically resolves before we can get into this function, let's test 
	// it out instead.
	public RPCFuture<T> ShowWorkInProgress<T>(RPCFuture<T> rpcFuture) {		
		// If the WorkInProgress UI doesn't exist, assume everything is running locally and just 
		// return the task. Some things *should* work offline.
		if ( WorkInProgress == null || rpcFuture == null ) { 
			return rpcFuture;
		}

		workInProgressCounter++;

		WorkInProgress.SetActive(workInProgressCounter > 0);

		rpcFuture.OnResult += (_) => {
			workInProgressCounter--;

			WorkInProgress.SetActive(workInProgressCounter > 0);
		};
		
		return rpcFuture;
	}

	public LegalNoticeModalUI LegalNoticeModal;

	/// <summary>
	/// Focusing runs right after showing, so the notice takes input unless the early access message
	/// is still up.
	/// </summary>
	public void ShowLegalNotice(string legalNoticeId) {
		LegalNoticeModal.Show(legalNoticeId);
		FocusLegalNotice();
	}

	/// <summary>
	/// An open notice not yet in the focus manager takes the player's input once the menus open
	/// beside it are put away, but not under the early access message, which any key passes: it is
	/// called again when the message goes.
	/// </summary>
	void FocusLegalNotice() {
		UICoreControlGroup notice = LegalNoticeModal.GetComponent<UICoreControlGroup>();
		if (LegalNoticeModal.IsOpen() && notice.focusManager == null && !EarlyAccessMessage.gameObject.activeInHierarchy)
			UICoreFocusManager.Instance.AddToExistingTopLayer(notice, false);
	}

	/// <summary>
	/// The control group is put away only if it was added to a focus manager, while the modal is
	/// hidden in every case.
	/// </summary>
	public void HideLegalNotice() {
		UICoreControlGroup group = LegalNoticeModal.GetComponent<UICoreControlGroup>();
		if (LegalNoticeModal.IsOpen() && group.focusManager != null)
			group.PutAway();
		LegalNoticeModal.Hide();
	}

	public InvalidEmailModalUI InvalidEmailModal;

	public void ShowInvalidEMail() {
		InvalidEmailModal.Show();
	}

	public void HideInvalidEMail() {
		InvalidEmailModal.Hide();
	}

	public BannedNotice BannedNoticeModal;
	public void ShowBannedNotification() {
		BannedNoticeModal.Show();
	}

	public UIContextMenu ContextMenu;

	/// <summary>
	/// Messages go to chat in a color matching their severity when a chat panel exists, otherwise
	/// to the log; ShowError falls back to Jot.Warn, the same as ShowWarn.
	/// </summary>
	public static void ShowInfo(string text) {
		if ( ChatPanel.Instance != null ) {
			ChatPanel.Instance.AddText(text, Magic.COLOR_POSITIVE);
		} else {
			Jot.Out(text);
		}
	}

	public static void ShowWarn(string text) {
		if ( ChatPanel.Instance != null ) {
			ChatPanel.Instance.AddText(text, Magic.COLOR_WARN);
		} else {
			Jot.Warn(text);
		}
	}

	public static void ShowError(string text) {
		if ( ChatPanel.Instance != null ) {
			ChatPanel.Instance.AddText(text, Magic.COLOR_NEGATIVE);
		} else {
			Jot.Warn(text);
		}
	}
}
