/*
 * Sits between gameplay and UI code and Rewired player 0, and is reached through the static
 * Instance set in Awake. Gameplay axes and buttons are forwarded from a RewiredInputMediator, and
 * they read as neutral while the application is unfocused or a text field is selected. It asks an
 * InputMapsStateController to enable or disable named maps on behalf of several requesters (client
 * state, chill, focus), and Update turns map changes or steer-type changes into one TextMachine
 * refresh. Awake also applies versioned binding upgrades, tracked by a PlayerPrefs key, and then
 * keeps the preferred controller type in step with the last active controller.
 */
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using System.Text;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InputManager : MonoBehaviour, IInputMediator
{
	/// <summary>
	/// Created in Awake; every forwarding property and method below reads it, so they need Awake to
	/// have run first.
	/// </summary>
	private RewiredInputMediator mediator;
	/// <summary>
	/// Null until Awake, which is why UpdateFocusRelatedControlMaps returns early when it is
	/// missing.
	/// </summary>
	private InputMapsStateController mapsState;

	public ControllerType PreferredControllerType { get; private set; }
	/// <summary>
	/// Written only through the ActiveSteerType setter, so that a real change raises
	/// inputRefreshNecessary.
	/// </summary>
	private SteerType activeSteerType;

	public bool IsAnyKeyDown
	{
		get
		{
			// Counts a press from either Unity's legacy Input or any button on Rewired player 0.
			var rPlayer = ReInput.players.GetPlayer(0);
			return Input.anyKeyDown || (rPlayer != null && rPlayer.GetAnyButtonDown());
		}
	}

	/// <summary>
	/// Update stamps the frame of a key press, so this is true only during the following frame. A
	/// press stamped at frame 100 makes this true in frame 101 and false in frame 100 itself.
	/// </summary>
	public bool IsAnyKeyDownLastFrame
		=> frameOfLastIsAnyKeyDown + 1 == Time.frameCount;

	/// <summary>
	/// Assigned in Awake and cleared in OnDestroy; a second instance's Awake would overwrite it.
	/// </summary>
	private static InputManager s_singleton;

	public static InputManager Instance
	{
		get { return s_singleton; }
	}
	/// <summary>
	/// Each binding-upgrade table maps a Rewired action to a key and a layout name. UpgradeBindings
	/// applies a table only when the stored bindings version is below that table's step.
	/// </summary>
	private readonly Dictionary<int, Tup<KeyCode, string>> v1BindingsUpgrades = new Dictionary<int, Tup<KeyCode, string>>() {
		{ RewiredActions.Default_Quick_Chat_A, new Tup<KeyCode, string>(KeyCode.W, "Default") },
		{ RewiredActions.Default_Quick_Chat_B, new Tup<KeyCode, string>(KeyCode.E, "Default") },
		{ RewiredActions.Default_Quick_Chat_C, new Tup<KeyCode, string>(KeyCode.R, "Default") },
		{ RewiredActions.Default_Quick_Chat_D, new Tup<KeyCode, string>(KeyCode.T, "Default") }
	};
	private readonly Dictionary<int, Tup<KeyCode, string>> v2BindingsUpgrades = new Dictionary<int, Tup<KeyCode, string>>() {
		{ RewiredActions.System_Screenshot, new Tup<KeyCode, string>(KeyCode.F9, "Default") }
	};
	private readonly Dictionary<int, Tup<KeyCode, string>> v3BindingsUpgrades = new Dictionary<int, Tup<KeyCode, string>>() {
		{ RewiredActions.System_Capture_Gif, new Tup<KeyCode, string>(KeyCode.U, "Default") }
	};
	/// <summary>
	/// Both v5 tables hold the same two actions, one per layout. They are kept apart because a
	/// dictionary keyed by action can hold only one layout per action.
	/// </summary>
	private readonly Dictionary<int, Tup<KeyCode, string>> v5BindingsUpgradesRelative = new Dictionary<int, Tup<KeyCode, string>>() {
		{ RewiredActions.System_Change_Active_Mission, new Tup<KeyCode, string>(KeyCode.Minus, "Default") },
		{ RewiredActions.System_Mission_Log, new Tup<KeyCode, string>(KeyCode.Equals, "Default") }
	};
	private readonly Dictionary<int, Tup<KeyCode, string>> v5BindingsUpgradesAbsolute = new Dictionary<int, Tup<KeyCode, string>>() {
		{ RewiredActions.System_Change_Active_Mission, new Tup<KeyCode, string>(KeyCode.Minus, "Absolute") },
		{ RewiredActions.System_Mission_Log, new Tup<KeyCode, string>(KeyCode.Equals, "Absolute") }
	};
	/// <summary>
	/// Lists are used here because one action is bound once per layout, which an action-keyed
	/// dictionary could not hold.
	/// </summary>
	private readonly List<Tup<int, KeyCode, string>> v7BindingsUpgrades = new List<Tup<int, KeyCode, string>>() {
		new Tup<int, KeyCode, string>(RewiredActions.Inventory_Swap_Alt_Weapon_Slot, KeyCode.Q, "Default"),
		new Tup<int, KeyCode, string>(RewiredActions.Inventory_Swap_Alt_Weapon_Slot, KeyCode.R, "Absolute")
	};
	private readonly List<Tup<int, KeyCode, string>> v9BindingsUpgrades = new List<Tup<int, KeyCode, string>>() {
		new Tup<int, KeyCode, string>(RewiredActions.System_Open_Help, KeyCode.F1, "Default"),
		new Tup<int, KeyCode, string>(RewiredActions.System_Open_Help, KeyCode.F1, "Absolute")
	};

	public event Action ControlsRebound;

	/// <summary>
	/// Saves Rewired user data, notifies listeners and refreshes text. Binding upgrades, the reset
	/// to defaults and preferred-controller changes all route through here.
	/// </summary>
	public void OnReboundControls()
	{
		ReInput.userDataStore.Save();

		if (ControlsRebound != null)
		{
			ControlsRebound();
		}

		TextMachine.TriggerRefresh();
	}

	/// <summary>
	/// Under the Chill requester, turns Plane off and Chilling on. Chilling only becomes active in
	/// Rewired if every other requester also allows it.
	/// </summary>
	public void OnChillStart()
	{
		mapsState.SetEnabled(false, InputMap.Plane, MapsStateRequester.Chill, ActiveSteerType);
		mapsState.SetEnabled(true, InputMap.Chilling, MapsStateRequester.Chill, ActiveSteerType);
	}

	public void OnChillFinish()
	{
		mapsState.SetEnabled(true, InputMap.Plane, MapsStateRequester.Chill, ActiveSteerType);
		mapsState.SetEnabled(false, InputMap.Chilling, MapsStateRequester.Chill, ActiveSteerType);
	}

	/// <summary>
	/// Recomputes every focus-dependent map under the LeftMenu requester. It runs on navigation
	/// changes and on application focus changes.
	/// </summary>
	public void UpdateFocusRelatedControlMaps()
	{
		if (mapsState == null) return;

		bool gameHasControl = DoesGameHaveControl();

		mapsState.SetEnabled(IsChillShowingMenu, InputMap.Chilling, MapsStateRequester.LeftMenu, ActiveSteerType);
		mapsState.SetEnabled(gameHasControl, InputMap.Plane, MapsStateRequester.LeftMenu, ActiveSteerType);
		mapsState.SetEnabled(gameHasControl || IsChillShowingMenu, InputMap.ChillingAndPlane, MapsStateRequester.LeftMenu, ActiveSteerType);
		mapsState.SetEnabled(gameHasControl || IsChatOpen, InputMap.ChatAndPlane, MapsStateRequester.LeftMenu, ActiveSteerType);
		// Menu is on exactly when neither gameplay nor chat has input. For example, with chat open
		// behind a UI layer, gameHasControl is false and IsChatOpen is true, so ChatAndPlane stays
		// on while Plane and Menu are off.
		mapsState.SetEnabled(!gameHasControl && !IsChatOpen, InputMap.Menu, MapsStateRequester.LeftMenu, ActiveSteerType);

		// Stamping the frame makes MenuSelect, MenuBack, MenuAlternate and StillHasControl read
		// false for the rest of this frame, so the press that moved focus is not read a second
		// time.
		frameOfLastControlChange = Time.frameCount;
	}

	public void TriggerTeleport()
	{
		mediator.SetTeleportLatch();
	}

	/// <returns>true if some UI layer can receive input</returns>
	public bool DoesSomeUIHaveControl()
	{
		// Without application focus, neither the UI nor the game reports control.
		if (!applicationHasFocus)
		{
			return false;
		}

		return DoesSomeUIHaveControlIgnoringApplicationFocus();
	}

	public bool DoesSomeUIHaveControlIgnoringApplicationFocus()
	{
		return UICoreFocusManager.Instance != null && UICoreFocusManager.Instance.HasAnyLayer;
	}

	public bool DoesGameHaveControl()
	{
		if (!applicationHasFocus)
		{
			return false;
		}

		// The game has control when there is no focus manager or it holds no layer; this is the
		// inverse of DoesSomeUIHaveControlIgnoringApplicationFocus, gated by focus.
		return UICoreFocusManager.Instance == null || !UICoreFocusManager.Instance.HasAnyLayer;
	}

	/// <summary>
	/// This and the gameplay properties below return zero or false while unfocused or while a text
	/// field is selected, so typing does not steer or fire.
	/// </summary>
	public float Turn
		=> !applicationHasFocus || DoesTextFieldHaveFocus() ? 0.0f : mediator.Turn;

	public Vector2 WorldLean 
		=> !applicationHasFocus || DoesTextFieldHaveFocus() ? Vector2.zero: mediator.WorldLean;

	public Vector2 WorldAim 
		=> !applicationHasFocus || DoesTextFieldHaveFocus() ? Vector2.zero : mediator.WorldAim;

	public bool Boost
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.Boost;

	public bool Fire
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.Fire;

	public bool SecondaryFire
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.SecondaryFire;

	public bool Maneuver 
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.Maneuver;

	public bool Chill
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.Chill;

	public bool ReturnHome 
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.ReturnHome;

	public bool Teleport
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.Teleport;

	public bool QuickHeal
		=> applicationHasFocus && !DoesTextFieldHaveFocus() && mediator.QuickHeal;

	public bool HasControlChangedThisFrame
		=> frameOfLastControlChange == Time.frameCount;

	/// <summary>
	/// Because &amp;&amp; binds tighter than ||, the Invariant select action counts even inside a
	/// text field, while the plain select action counts only when no text field is focused.
	/// MenuBack follows the same rule.
	/// </summary>
	public bool MenuSelect
		=> applicationHasFocus && !HasControlChangedThisFrame && (GetActionUp(RewiredActions.UI_Menu_Select_Invariant) || GetActionUp(RewiredActions.UI_Menu_Select) && !DoesTextFieldHaveFocus());

	public bool MenuBack
		=> applicationHasFocus && !HasControlChangedThisFrame && (GetActionUp(RewiredActions.UI_Menu_Back_Invariant) || GetActionUp(RewiredActions.UI_Menu_Back) && !DoesTextFieldHaveFocus());

	public bool MenuAlternate
		=> applicationHasFocus && !HasControlChangedThisFrame && GetActionUp(RewiredActions.UI_Menu_Alternate);

	/// <summary>
	/// Only Joystick picks the joystick preference; every other preferred type uses the keyboard
	/// setting.
	/// </summary>
	public MainGunShootingType ActiveMainGunShootingType
	{
		get
		{
			if (PreferredControllerType == ControllerType.Joystick)
			{
				return GameClient.Instance.Preferences.MainGunShootingJoystick;
			}
			return GameClient.Instance.Preferences.MainGunShootingKeyboard;
		}
	}

	public SteerType ActiveSteerType
	{
		get
		{
			return activeSteerType;
		}
		// Only a real change flags a refresh; Update consumes the flag.
		set
		{
			if (value != activeSteerType)
			{
				inputRefreshNecessary = true;
			}

			activeSteerType = value;
		}
	}

	public string GetKeyDescriptionForAction(int rewiredActionID) => mediator.GetKeyDescriptionForAction(rewiredActionID);

	public InputActionInformation GetPreferredKeyDescriptionForAction(int rewiredActionID, bool isAxis) => mediator.GetPreferredKeyDescriptionForAction(PreferredControllerType, rewiredActionID, isAxis);

	/// <summary>
	/// True while a text field is focused and the preferred controller is not a joystick.
	/// </summary>
	public bool IsBindingMaybeMakingItHardToType() => DoesTextFieldHaveFocus() && PreferredControllerType != ControllerType.Joystick;

	public bool DoesThisActionGetConsumedByInputField(int rewiredActionID) => DoesTextFieldHaveFocus() && mediator.IsTextInputKey(PreferredControllerType, rewiredActionID);

	/// <summary>
	/// Inspects the EventSystem's selected object: a login text item counts first, then a Unity
	/// InputField, and either one must be active in the hierarchy. No selection gives false.
	/// </summary>
	public bool DoesTextFieldHaveFocus()
	{
		UGUIBase uGUIItemBase = (!(currentlySelectedItem != null)) ? null : currentlySelectedItem.GetComponent<UGUIBase>();
		if (uGUIItemBase != null && uGUIItemBase is UGUILoginTextItem && uGUIItemBase.gameObject.activeInHierarchy)
		{
			return true;
		}
		InputField inputField = (!(currentlySelectedItem != null)) ? null : currentlySelectedItem.GetComponent<InputField>();
		if (inputField != null && inputField.gameObject.activeInHierarchy)
		{
			return true;
		}
		return false;
	}

	public bool GetActionUp(int actionID) => mediator.GetActionUp(actionID);

	public float GetActionAxisRaw(int actionID) => mediator.GetActionAxisRaw(actionID);

	public bool GetAction(int actionID) => mediator.GetAction(actionID);

	/// <summary>
	/// Maps a Rewired action's categoryId onto another category number. Most actions follow their
	/// category, and named actions override it. For example, Default_Chill in category 0 gives 8,
	/// anything in category 5 gives 7, and an unlisted category gives 0.
	/// </summary>
	public int GetMapCategoryOfAction(InputAction actionToCategorise)
	{
		int categoryId = actionToCategorise.categoryId;

		if (categoryId == 0)
		{
			if (actionToCategorise.id == RewiredActions.Default_Chill)
			{
				return 8;
			}

			return 0;
		}
		else if (categoryId == 3)
		{
			if (actionToCategorise.id == RewiredActions.Inventory_Swap_Alt_Weapon_Slot)
			{
				return 8;
			}

			if (actionToCategorise.id == RewiredActions.Inventory_Drop_All)
			{
				return 8;
			}

			// At each index, checks both the cargo swap id and the cargo drop id; a match with
			// either gives 8.
			for (int i = 0; i < InventoryInput.cargoButtonInputDropIds.Length; i++)
			{
				int inputDropId = InventoryInput.cargoButtonInputSwapIds[i];
				if (actionToCategorise.id == inputDropId)
				{
					return 8;
				}
				if (actionToCategorise.id == InventoryInput.cargoButtonInputDropIds[i])
				{
					return 8;
				}
			}

			return 0;
		}
		else if (categoryId == 5)
		{
			return 7;
		}
		else if (categoryId == 2)
		{
			if (actionToCategorise.id == RewiredActions.System_Scroll_Chat_Down || actionToCategorise.id == RewiredActions.System_Scroll_Chat_Up)
			{
				return 3;
			}

			if (actionToCategorise.id == RewiredActions.System_Report_Bug || actionToCategorise.id == RewiredActions.System_Options || actionToCategorise.id == RewiredActions.System_Screenshot || actionToCategorise.id == RewiredActions.System_Mission_Log || actionToCategorise.id == RewiredActions.System_Open_Help)
			{
				return 4;
			}

			if ((actionToCategorise.id == RewiredActions.System_Chat || actionToCategorise.id == RewiredActions.System_Command) || actionToCategorise.id == RewiredActions.System_Open_Friend_List)
			{
				return 8;
			}

			if (actionToCategorise.id == RewiredActions.System_Open_Trade_Stall)
			{
				return 7;
			}

			return 0;
		}
		else if (categoryId == 1)
		{
			return 2;
		}
		else if (categoryId == 4)
		{
			if (actionToCategorise.id == RewiredActions.UI_Menu_Horizontal || actionToCategorise.id == RewiredActions.UI_Menu_Vertical || actionToCategorise.id == RewiredActions.UI_Menu_Select_Invariant || actionToCategorise.id == RewiredActions.UI_Menu_Back_Invariant)
			{
				return 4;
			}

			return 1;
		}
		else
		{
			return 0;
		}
	}


	/// <summary>
	/// True when the focus manager's current focus belongs to obj.
	/// </summary>
	public bool HasControl(GameObject obj)
	{
		return UICoreFocusManager.Instance.Focus != null && UICoreFocusManager.Instance.Focus.gameObject == obj;
	}

	/// <summary>
	/// The same as HasControl, except false on the frame in which focus-related maps were last
	/// recomputed.
	/// </summary>
	public bool StillHasControl(GameObject obj)
	{
		return HasControl(obj) && !HasControlChangedThisFrame; 
	}

	/// <summary>
	/// Reads Unity's legacy Input by button name rather than Rewired, and only while obj has focus.
	/// </summary>
	public bool GetButtonDownUI(GameObject obj, string buttonName)
	{
		if (!HasControl(obj))
		{
			return false;
		}
		return Input.GetButtonDown(buttonName);
	}

	public ControllerType GetCurrentController()
	{
		return mediator.GetCurrentController();
	}

	/// <summary>
	/// Reloads Rewired's default maps for keyboard, joystick and mouse on player 0, then saves and
	/// notifies through OnReboundControls.
	/// </summary>
	public void ResetControlsToDefaults()
	{
		var player = ReInput.players.GetPlayer(0);
		Player.ControllerHelper.MapHelper maps = player.controllers.maps;
		maps.LoadDefaultMaps(ControllerType.Keyboard);
		maps.LoadDefaultMaps(ControllerType.Joystick);
		maps.LoadDefaultMaps(ControllerType.Mouse);
		OnReboundControls();
	}

	private GameObject currentlySelectedItem
	{
		get
		{
			if (EventSystem.current != null)
			{
				return EventSystem.current.currentSelectedGameObject;
			}
			return null;
		}
	}

	/// <summary>
	/// Order matters here: mapsState must exist before EnableMapsForClientState and UpgradeBindings
	/// use it. The Initial state blocks all maps under the LoadingScreen requester until the client
	/// state moves on.
	/// </summary>
	private void Awake()
	{
		mapsState = new InputMapsStateController();

		s_singleton = this;
		mediator = new RewiredInputMediator();

		mediator.CurrentControllerChanged += OnCurrentControllerChanged;
		GameClient.GameClientCreated += OnGameClientCreated;
		EnableMapsForClientState(GameClient.ClientUIStateEnum.Initial);

		UpgradeBindings();
		SetSetPreferredControllerType(ControllerType.Keyboard);

		UICoreFocusManager.EvNavigationChanged += UpdateFocusRelatedControlMaps;
	}

	/// <summary>
	/// Each quick-chat or emote action has its own PlayerPrefs key and default text; any other
	/// action returns null.
	/// </summary>
	public string GetQuickChatForAction(int rewiredAction)
	{
		switch (rewiredAction)
		{
			case RewiredActions.Default_Quick_Chat_A:
				return PlayerPrefsCache.Instance.GetString("quickchat_a", "A");
			case RewiredActions.Default_Quick_Chat_B:
				return PlayerPrefsCache.Instance.GetString("quickchat_b", "B");
			case RewiredActions.Default_Quick_Chat_C:
				return PlayerPrefsCache.Instance.GetString("quickchat_c", "C");
			case RewiredActions.Default_Quick_Chat_D:
				return PlayerPrefsCache.Instance.GetString("quickchat_d", "D");
			case RewiredActions.Default_Secondary_Emote_1:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_1", "A");
			case RewiredActions.Default_Secondary_Emote_2:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_2", "A");
			case RewiredActions.Default_Secondary_Emote_3:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_3", "A");
			case RewiredActions.Default_Secondary_Emote_4:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_4", "A");
			case RewiredActions.Default_Secondary_Emote_5:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_5", "A");
			case RewiredActions.Default_Secondary_Emote_6:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_6", "A");
			case RewiredActions.Default_Secondary_Emote_7:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_7", "A");
			case RewiredActions.Default_Secondary_Emote_8:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_8", "A");
			case RewiredActions.Default_Secondary_Emote_9:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_9", "A");
			case RewiredActions.Default_Secondary_Emote_10:
				return PlayerPrefsCache.Instance.GetString("quickchat_2nd_10", "A");
		}

		return null;
	}

	/// <summary>
	/// Actions outside the quick-chat and emote set are ignored, and nothing is stored.
	/// </summary>
	public void SetQuickChatForAction(int rewiredAction, string quickChat)
	{
		switch (rewiredAction)
		{
			case RewiredActions.Default_Quick_Chat_A:
				PlayerPrefsCache.Instance.SetString("quickchat_a", quickChat);
				break;
			case RewiredActions.Default_Quick_Chat_B:
				PlayerPrefsCache.Instance.SetString("quickchat_b", quickChat);
				break;
			case RewiredActions.Default_Quick_Chat_C:
				PlayerPrefsCache.Instance.SetString("quickchat_c", quickChat);
				break;
			case RewiredActions.Default_Quick_Chat_D:
				PlayerPrefsCache.Instance.SetString("quickchat_d", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_1:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_1", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_2:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_2", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_3:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_3", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_4:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_4", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_5:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_5", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_6:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_6", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_7:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_7", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_8:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_8", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_9:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_9", quickChat);
				break;
			case RewiredActions.Default_Secondary_Emote_10:
				PlayerPrefsCache.Instance.SetString("quickchat_2nd_10", quickChat);
				break;
		}
	}

	/// <summary>
	/// Subscribes to client state changes once a client exists; OnDestroy unsubscribes through
	/// GameClient.Instance.
	/// </summary>
	private void OnGameClientCreated(GameClient client)
	{
		client.StateChanged += EnableMapsForClientState;
	}

	/// <summary>
	/// A controller switch re-raises ControlsRebound without saving, so listeners can redraw their
	/// binding text.
	/// </summary>
	private void OnCurrentControllerChanged(ControllerType controller)
	{
		if (ControlsRebound != null)
		{
			ControlsRebound();
		}
	}

	private void OnDestroy()
	{
		s_singleton = null;

		if (GameClient.Instance != null)
		{
			GameClient.Instance.StateChanged -= EnableMapsForClientState;
		}
	}

	// Map things
	private void EnableMapsForClientState(GameClient.ClientUIStateEnum newClientState)
	{
		// LoadingScreen blocks every map during Initial and JoiningServer; Plane is allowed by
		// ClientState only while PlayingGame.
		bool fixedMaps = newClientState != GameClient.ClientUIStateEnum.Initial && newClientState != GameClient.ClientUIStateEnum.JoiningServer;
		mapsState.SetAllEnabled(fixedMaps, MapsStateRequester.LoadingScreen, ActiveSteerType);

		bool planeMap = newClientState == GameClient.ClientUIStateEnum.PlayingGame;
		mapsState.SetEnabled(planeMap, InputMap.Plane, MapsStateRequester.ClientState, ActiveSteerType);
	}
	
	/// <summary>
	/// Chat counts as open when focus sits on the chat manager's input field; each link in the
	/// chain is null-checked first.
	/// </summary>
	private bool IsChatOpen => GameClient.Instance != null && GameClient.Instance.chatManager != null && GameClient.Instance.chatManager.inputField != null && HasControl(GameClient.Instance.chatManager.inputField.gameObject);
	/// <summary>
	/// The chill menu counts as showing while the HUD holds an inventory or a friend list.
	/// </summary>
	private bool IsChillShowingMenu => PlayerHud.Instance != null && (PlayerHud.Instance.wholeInventory != null || PlayerHud.Instance.friendList != null);
	// End of map things

	private void OnApplicationFocus(bool focus)
	{
		// Regaining or losing focus re-evaluates the maps, since DoesGameHaveControl depends on
		// it.
		applicationHasFocus = focus;
		UpdateFocusRelatedControlMaps();
	}

	/// <summary>
	/// Each frame: stamps key presses, advances the mediator's latches, tracks the preferred
	/// controller and triggers at most one text refresh.
	/// </summary>
	private void Update()
	{
		using (AnomalyScript.Detector.Block("InputManager.Update", 1, -1.0f, false))
		{
			if (IsAnyKeyDown)
			{
				frameOfLastIsAnyKeyDown = Time.frameCount;
			}

			mediator.UpdateLatches();

			if(ReInput.controllers != null)
			{
				var controllerType = ReInput.controllers.GetLastActiveControllerType();

				// Mouse and other controller types fall back to Keyboard, so the preferred type is
				// only ever Keyboard or Joystick here.
				if (controllerType == ControllerType.Joystick || controllerType == ControllerType.Keyboard)
				{
					SetSetPreferredControllerType(controllerType);
				}
				else
				{
					SetSetPreferredControllerType(ControllerType.Keyboard);
				}
			}

			// Because || short-circuits, the map snapshot is taken only when the flag was clear.
			// Changes made while it was set stay pending and cause one more refresh on the next
			// frame.
			inputRefreshNecessary = inputRefreshNecessary || mapsState.CheckAndResetChanged();

			if (inputRefreshNecessary)
			{
				inputRefreshNecessary = false;
				TextMachine.TriggerRefresh();
			}
		}
	}

	public void ResetLatches() => mediator.ResetLatches();

	/// <summary>
	/// A missing key reads as -1, so a fresh install runs every step, including both full resets at
	/// steps 4 and 8. A stored 5 runs steps 6 to 9 and then stores 9; a value above 9 runs nothing
	/// and is left unchanged.
	/// </summary>
	private void UpgradeBindings()
	{
		const string upgradeKey = "input_bindings_version";
		var version = PlayerPrefsCache.Instance.GetInt(upgradeKey, -1);

		if (version < 1)
		{
			UpgradeBindings(v1BindingsUpgrades);
		}

		if (version < 2)
		{
			UpgradeBindings(v2BindingsUpgrades);
		}

		if (version < 3)
		{
			UpgradeBindings(v3BindingsUpgrades);
		}

		if (version < 4)
		{
			ResetControlsToDefaults();
		}

		if (version < 5)
		{
			UpgradeBindings(v5BindingsUpgradesRelative);
			UpgradeBindings(v5BindingsUpgradesAbsolute);
		}

		if (version < 6)
		{
			ClearBinding(1, "Default", ControllerType.Mouse, RewiredActions.UI_Menu_Vertical);
			ClearBinding(1, "Absolute", ControllerType.Mouse, RewiredActions.UI_Menu_Vertical);
			OnReboundControls();
		}

		if (version < 7)
		{
			UpgradeBindings(v7BindingsUpgrades);
		}

		if (version < 8)
		{
			ResetControlsToDefaults();
		}

		if (version < 9)
		{
			UpgradeBindings(v9BindingsUpgrades);
		}

		int expectedVersion = 9;
		if (version < expectedVersion)
		{
			PlayerPrefsCache.Instance.SetInt(upgradeKey, expectedVersion);
		}
	}

	/// <summary>
	/// Deletes every element bound to actionId in player 0's map at index 0 for the given category,
	/// layout and controller type.
	/// </summary>
	private void ClearBinding(int actionMapCategory, string layout, ControllerType controllerType, int actionId)
	{
		var rPlayer = ReInput.players.GetPlayer(0);
		var constructedLayoutId = ReInput.mapping.GetLayoutId(controllerType, layout);
		var defaultControllerMapIndex = 0;
		ControllerMap controllerMap = rPlayer.controllers.maps.GetMap(controllerType, defaultControllerMapIndex, actionMapCategory, constructedLayoutId);
		controllerMap.DeleteElementMapsWithAction(actionId);
	}
	
	/// <summary>
	/// Tries each binding in turn, then saves and notifies once.
	/// </summary>
	private void UpgradeBindings(List<Tup<int, KeyCode, string>> newBindings)
	{
		Jot.Out("upgrading binding!");
		foreach (var binding in newBindings)
		{
			RewiredExtensions.TryGentleBind(binding.Item1, binding.Item2, binding.Item3);
		}
		OnReboundControls();
	}

	private void UpgradeBindings(Dictionary<int, Tup<KeyCode, string>> newBindings)
	{
		Jot.Out("upgrading binding!");
		foreach (var kvp in newBindings)
		{
			RewiredExtensions.TryGentleBind(kvp.Key, kvp.Value.Item1, kvp.Value.Item2);
		}
		OnReboundControls();
	}

	/// <summary>
	/// Does nothing when the type is unchanged; otherwise it raises the static event, refreshes
	/// text, and saves and notifies through OnReboundControls, which refreshes once more.
	/// </summary>
	private void SetSetPreferredControllerType(ControllerType controllerType)
	{
		if (PreferredControllerType == controllerType)
		{
			return;
		}

		PreferredControllerType = controllerType;
		Jot.Out("Preferred input is now", controllerType);

		if (PreferredControllerTypeChanged != null)
		{
			PreferredControllerTypeChanged(controllerType);
		}
		TextMachine.TriggerRefresh();
		OnReboundControls();
	}

	/// <summary>
	/// The first caller in a frame gets true and later callers in that frame get false. The initial
	/// value of -1 lets frame 0 succeed.
	/// </summary>
	public bool CheckAndConsumeGlobalInput()
	{
		if (Time.frameCount > frameOfLastGloballyConsumedInput)
		{
			frameOfLastGloballyConsumedInput = Time.frameCount;
			return true;
		}
		return false;
	}

	public static event Action<ControllerType> PreferredControllerTypeChanged;

	private bool applicationHasFocus = true;
	private Coroutine coroResetToTutorial;

	/// <summary>
	/// Written by UpdateFocusRelatedControlMaps and read by HasControlChangedThisFrame.
	/// </summary>
	private int frameOfLastControlChange;
	/// <summary>
	/// Starts true, so the first Update always triggers a text refresh.
	/// </summary>
	private bool inputRefreshNecessary = true;
	private int frameOfLastIsAnyKeyDown;

	private int frameOfLastGloballyConsumedInput = -1; //Remember the frame so we can use this to consume consistently.
}
