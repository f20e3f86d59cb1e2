/*
 * Builds and runs a nested options menu on a left-hand list panel. CreateOptionsHierarchy fills a
 * flat list of Submenu records, each holding MenuEntry rows that carry callbacks instead of UI;
 * PushMenu and OnButtonCancel move through a stack of those submenus. PopulateMenu turns the top
 * submenu into prefab rows, records in itemIndexToMenuIndex which entry each visible row came
 * from, and links explicit up/down navigation. Clicks and the advance and alternate buttons pass
 * through HandleItemClick or OnButtonAlternate, which act on the entry's ActionType: buttons run
 * callbacks, dropdowns push a generated list of DropdownItem rows whose chosen index goes to a
 * setter, toggles write preferences, and BindControl rows drive Rewired rebinding. Most values are
 * read from and written to GameClient.Instance.Preferences, so rows show current values each time
 * a page is rebuilt.
 */
using Allera;
using VeldeNia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rewired;

public class UGUIOptionsMenu : UGUILeftMenuList
{
	#region Variables

	/// <summary>
	/// One entry object shared by every list that needs a gap. Spacers create a row object but no
	/// selectable item, and AppendEntry leaves their ID untouched, so the same instance can appear
	/// many times across submenus.
	/// </summary>
	private MenuEntry spacer = new MenuEntry() { Action = ActionType.Spacer };

	/// <summary>
	/// Decides both the prefab AppendEntry instantiates and what HandleItemClick does. DropdownItem
	/// rows exist only inside the value lists built by AddDropdowns, and Label and Spacer have no
	/// click handling.
	/// </summary>
	private enum ActionType { MoveToSubmenu, Button, Label, Toggle, BindControl, Spacer, Dropdown, DropdownItem }

	// actions that are only offered for rebinding on the keyboard
	readonly int[] rewiredActionIdsOnlyInKeyboard = new int[] { 94, 95, 96, 97, 98, 99, 100, 101, 102, 103 };

	/// <summary>
	/// Every submenu of the options tree, including the generated dropdown value lists, in one flat
	/// list. Lookups go by ID through FindSubmenuByID, which returns the first match.
	/// </summary>
	private List<Submenu> menus = new List<Submenu>();
	/// <summary>
	/// The path from the root page to the page on screen. The top element is always the page being
	/// shown, and each element remembers which row was selected when a child page was pushed over
	/// it.
	/// </summary>
	private Stack<StackedMenu> menuStack = new Stack<StackedMenu>();
	/// <summary>
	/// Row GameObjects created for the page on screen, spacers included. PopulateMenu destroys all
	/// of them before it builds the next page, while the base class's items list keeps only the
	/// selectable rows.
	/// </summary>
	private List<GameObject> currentEntries = new List<GameObject>();

	#endregion Variables

	#region Init

	/// <summary>
	/// Runs the base setup, builds the whole menu tree and opens the root page with its first row
	/// selected.
	/// </summary>
	public override void Init(UGUIGenericLeftMenu leftMenu)
	{
		base.Init(leftMenu);

		ShowBuildVersion();

		// plumb in nested options entries
		CreateOptionsHierarchy();

		SanityCheckOptionsHierarchy();

		LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
		// menus[0] is the "main" submenu because CreateOptionsHierarchy adds it first, so that
		// order has to be kept.
		PushMenu(menus[0], SELECT_FIRST); // have to push, because PopulateMenu pulls from the stack
	}

	private void SanityCheckOptionsHierarchy()
	{
	}

	private void CreateOptionsHierarchy()
	{
		// Init can run more than once. Clearing first keeps a rebuild from adding a second copy of
		// every submenu, which FindSubmenuByID would never reach because the first match wins.
		menus.Clear();

		// The root page. Entries whose Action is MoveToSubmenu or Dropdown must have an ID equal
		// to the ID of a submenu added later in this method, because HandleItemClick finds their
		// target by that ID.
		menus.Add(new Submenu()
		{
			ID = "main",
			Entries = new MenuEntry[]
			{
				new MenuEntry() { ID = "Return_Home", Action = ActionType.Button, IsVisibleCallback = () => GameClient.Instance == null || GameClient.Instance.ConnectedServerRole != ServerRole.Nexus, Callback = ReturnToHub },
				new MenuEntry() { ID = "teleport_nexus", Action = ActionType.Button, IsVisibleCallback = UGUINexusSelectionMenu.CanSwitchToOtherNexus, Callback = OpenNexusSelection },
				spacer,
				new MenuEntry() { ID = "chat", Action = ActionType.Button, Callback = OpenChat },
				new MenuEntry() { ID = "stats", Action = ActionType.Button, Callback = OpenStatsWindow },
				new MenuEntry() { ID = "quests", Action = ActionType.Button, Callback = OpenQuestLog },
				new MenuEntry() { ID = "quests_crafting", Action = ActionType.Button, Callback = OpenCraftingLog },
				new MenuEntry() { ID = "emotes_sub", Action = ActionType.MoveToSubmenu },
				new MenuEntry() { ID = "upcoming_events", Action = ActionType.Button, Callback = OpenUpcomingEvents },
				spacer,
				new MenuEntry() { ID = "controls", Action = ActionType.MoveToSubmenu },
				new MenuEntry() { ID = "graphics", Action = ActionType.MoveToSubmenu },
				new MenuEntry() { ID = "interface", Action = ActionType.MoveToSubmenu },
				new MenuEntry() { ID = "sound", Action = ActionType.MoveToSubmenu },
				spacer,
				new MenuEntry() { ID = "join_discord", Action = ActionType.Button, Callback = () => VisitURL(SBConfig.Instance.GetGlobalConfig().discordUrl), IsVisibleCallback = () => !string.IsNullOrEmpty(SBConfig.Instance.GetGlobalConfig().discordUrl) },
				new MenuEntry() { ID = "faq", Action = ActionType.Button, Callback = () => VisitURL(SBConfig.Instance.GetGlobalConfig().faqUrl), IsVisibleCallback = () => !string.IsNullOrEmpty(SBConfig.Instance.GetGlobalConfig().faqUrl) },
				new MenuEntry() { ID = "bug_report", Action = ActionType.Button, Callback = delegate()
				{
					// Looked up in the scene at click time. If no BugReporter exists, the entry
					// does nothing.
					BugReporter reporter = UnityEngine.Object.FindObjectOfType<BugReporter>();
					if (reporter != null)
					{
						reporter.PrepareReport();
					}
				} },
				spacer,
				new MenuEntry() { ID = "locale", Action = ActionType.Dropdown, FindDropdownSelection = GetLocale },
				spacer,
				new MenuEntry() { ID = "quit", Action = ActionType.Button, Callback = QuitGame }
			}.ToList()
		});

		// quick chat slots and the rewired actions they are bound to
		string[] quickChatIds = new string[] { "emote_a", "emote_b", "emote_c", "emote_d", "emote_2nd_1", "emote_2nd_2", "emote_2nd_3", "emote_2nd_4", "emote_2nd_5", "emote_2nd_6", "emote_2nd_7", "emote_2nd_8", "emote_2nd_9", "emote_2nd_10" };
		// Runs in step with quickChatIds above: slot i is bound to quickChatActions[i], so both
		// arrays need the same length and order (14 each). The last ten values are the same ids
		// listed in rewiredActionIdsOnlyInKeyboard.
		int[] quickChatActions = new int[] { 63, 66, 65, 64, 94, 95, 96, 97, 98, 99, 100, 101, 102, 103 };
		// Index of the first "emote_2nd_" slot. The emote page puts a spacer before it, so the
		// first four slots sit apart from the rest.
		const int firstSecondaryQuickChat = 4;

		for (int index = 0; index < quickChatIds.Length; index++)
		{
			// Copied into a variable declared inside the loop body so each delegate captures its
			// own action. A C# for-loop counter is one shared variable, so capturing index would
			// leave every delegate with the final value 14, past the end of the array.
			int rewiredAction = quickChatActions[index];
			// Builds one value list per slot, with the slot's ID as the submenu ID. Each list
			// holds the names of the quick chats that are available while Init runs, and the
			// chosen row index is mapped back to a config key by SetQuickChatName.
			AddDropdowns(quickChatIds[index], GetQuickChatNames(), delegate(int i, string x) { return x.ToString(); }, delegate(int idx) { SetQuickChatName(rewiredAction, idx); });
		}

		// The "emotes_sub" page: a link to the page that triggers quick chats, a spacer, then one
		// dropdown per slot.
		List<MenuEntry> emoteEntries = new List<MenuEntry>();
		emoteEntries.Add(new MenuEntry() { ID = "emotes", Action = ActionType.MoveToSubmenu });
		emoteEntries.Add(spacer);
		for (int index = 0; index < quickChatIds.Length; index++)
		{
			// When index reaches 4, a spacer goes in first, so the page reads: link, spacer, four
			// slots, spacer, ten slots.
			if (index == firstSecondaryQuickChat)
			{
				emoteEntries.Add(spacer);
			}
			int rewiredAction = quickChatActions[index];
			// The current value is looked up again each time the page is built, through the input
			// manager's binding for this slot's action.
			emoteEntries.Add(new MenuEntry() { ID = quickChatIds[index], Action = ActionType.Dropdown, FindDropdownSelection = () => GetQuickChatName(rewiredAction) });
		}
		menus.Add(new Submenu() { ID = "emotes_sub", Entries = emoteEntries });

		List<MenuEntry> quickChatEntries = new List<MenuEntry>();
		// Read once here and captured by the lambdas below, so the buttons keep using this
		// ChatManager instance.
		ChatManager chatManager = ChatPanel.Instance.chatManager;
		// One trigger button per configured quick chat. Visibility is checked again on every
		// rebuild, so unavailable quick chats drop out without rebuilding the tree.
		foreach (KeyValuePair<string, QuickChatConfig> each in SBConfig.Instance.QuickChatConfigs.configsByStringId)
		{
			string bindQuickChatKey = each.Key;
			QuickChatConfig bindQuickChatConfig = each.Value;
			// An entry keyed by the empty string gets no button.
			if (bindQuickChatKey == string.Empty) { continue; }

			quickChatEntries.Add(new MenuEntry()
			{
				ID = "emote_trigger_" + bindQuickChatKey,
				Title = TextMachine.GetQuickChat(bindQuickChatKey),
				Action = ActionType.Button,
				Callback = () => chatManager.DoQuickChat(bindQuickChatKey),
				IsVisibleCallback = () => chatManager.IsQuickChatAvailable(bindQuickChatConfig)
			});
		}
		// Its ID matches the first entry on the "emotes_sub" page, which is how that link finds
		// it.
		menus.Add(new Submenu() { ID = "emotes", Entries = quickChatEntries });

		// Adds the "controls" page plus every gamepad and keyboard rebinding page and their value
		// lists.
		CreateAndAddControlsSubmenu();

		// Toggle rows read through GetToggle when the row is built and write through SetToggle
		// when clicked, so each pair must address the same preference.
		menus.Add(new Submenu()
		{
			ID = "interface",
			Entries = new MenuEntry[]
			{
				new MenuEntry() { ID = "colorblind_mode", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.ColorblindMode, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.ColorblindMode = isSet; } },
				new MenuEntry() { ID = "screenshot_scale", Action = ActionType.Dropdown, FindDropdownSelection = GetScreenshotScale },
				new MenuEntry() { ID = "change_portrait", Action = ActionType.Button, Callback = delegate()
				{
					// Opens the portrait picker on the local pilot's current portrait. The picked
					// string is parsed into a Portrait and sent to the server on the reliable
					// channel, and nothing is stored locally here.
					PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
					Pilot pilot = player.GetPilot();
					PlayerHud.Instance.OpenPortraitSelector(pilot.portrait, delegate(string s)
					{
						Portrait portrait = Portrait.FromString(s);
						GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReceivePortrait(portrait));
					});
				} },
				spacer,
				new MenuEntry() { ID = "auto_equip", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.AutoEquip, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.AutoEquip = isSet; } },
				new MenuEntry() { ID = "show_news_interstitial", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowNewsInterstitial, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowNewsInterstitial = isSet; } },
				new MenuEntry() { ID = "show_early_access_message", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowEarlyAccessMessage, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowEarlyAccessMessage = isSet; } },
				new MenuEntry() { ID = "show_hud", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowHud, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowHud = isSet; } },
				new MenuEntry() { ID = "show_help_instruction", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowHelpInstruction, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowHelpInstruction = isSet; } },
				new MenuEntry() { ID = "show_chat", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowChat, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowChat = isSet; } },
				new MenuEntry() { ID = "show_radar", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowRadar, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowRadar = isSet; } },
				new MenuEntry() { ID = "click_to_teleport", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.ClickToTeleportToPlayer, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.ClickToTeleportToPlayer = isSet; } },
				new MenuEntry() { ID = "show_damage_indicators", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowDamageIndicators, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowDamageIndicators = isSet; } },
				new MenuEntry() { ID = "show_player_ranks", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.AlwaysShowPlayerRanks, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.AlwaysShowPlayerRanks = isSet; } },
				new MenuEntry() { ID = "show_player_plane_levels", Action = ActionType.Dropdown, FindDropdownSelection = () => ClientPreferences.PlayerPlaneLevelVisibilityShortName(GameClient.Instance.Preferences.PlayerPlaneLevelVisibilityMode) },
				new MenuEntry() { ID = "show_usernames_in_boss_battles", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.UsernamesInBossBattles, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.UsernamesInBossBattles = isSet; } },
				new MenuEntry() { ID = "debug_display", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowDebugInfo, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowDebugInfo = isSet; } },
				new MenuEntry() { ID = "show_unit_names", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowUnitNames, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowUnitNames = isSet; } },
				new MenuEntry() { ID = "low_bullet_alpha", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.UsesLowerPlayerBulletAlpha, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.UsesLowerPlayerBulletAlpha = isSet; } },
				new MenuEntry() { ID = "show_upgrade_fx", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.DoesShowUpgradeFX, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.DoesShowUpgradeFX = isSet; } },
				new MenuEntry() { ID = "filter_chat", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.FilterChat, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.FilterChat = isSet; } }
			}.ToList()
		});

		// Value list for the "locale" row on the main page. Item text is the locale name as
		// TextMachine gives it, and GetLocale returns SavedLocale.name, so the list opens on the
		// saved locale only when those two strings match.
		AddDropdowns("locale", TextMachine.GetLocaleNames(), delegate(int i, string x) { return x.ToString(); }, SetLocale);

		// Graphics settings. Most setters that change a rendering feature also turn off automatic
		// quality adjustment, so a manual choice is not undone by the monitor.
		menus.Add(new Submenu()
		{
			ID = "graphics",
			Entries = new MenuEntry[]
			{
				new MenuEntry() { ID = "graphics_resolution", Action = ActionType.Dropdown, FindDropdownSelection = () => Screen.width + "x" + Screen.height },
				new MenuEntry() { ID = "graphics_window_mode", Action = ActionType.Toggle, GetToggle = () => Screen.fullScreen, SetToggle = delegate(bool isSet)
				{
					// Same size, new fullscreen flag: this toggles the window mode only. The
					// cursor lock is applied again afterward for the new mode.
					Screen.SetResolution(Screen.width, Screen.height, isSet);
					GameClient.Instance.ReApplyCursorLockMode();
				} },
				new MenuEntry() { ID = "cursor_lock_mode", Action = ActionType.Dropdown, FindDropdownSelection = GetCursorLockMode },
				new MenuEntry() { ID = "display_number", Action = ActionType.Dropdown, FindDropdownSelection = () => Screen.fullScreen ? GameClient.Instance.Preferences.CurrentDisplayNumber.ToString() : "N/A" },
				new MenuEntry() { ID = "vsync", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.Vsync > 0, SetToggle = delegate(bool isSet)
				{
					// Vsync is stored as an int. The toggle writes only 0 or 1 and reads any
					// positive value as on.
					GameClient.Instance.Preferences.Vsync = isSet ? 1 : 0;
					DisableAutomaticQualityAdjustment("vsync");
				} },
				new MenuEntry() { ID = "force_30_fps", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.Force30FPS, SetToggle = delegate(bool isSet)
				{
					GameClient.Instance.Preferences.Force30FPS = isSet;
					DisableAutomaticQualityAdjustment("force_30_fps");
				} },
				new MenuEntry() { ID = "graphics_quality", Action = ActionType.Dropdown, FindDropdownSelection = GetGraphicsQuality },
				spacer,
				new MenuEntry() { ID = "SSAO", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.SSAO, SetToggle = delegate(bool isSet)
				{
					GameClient.Instance.Preferences.SSAO = isSet;
					DisableAutomaticQualityAdjustment("SSAO");
				} },
				new MenuEntry() { ID = "antialiasing", Action = ActionType.Dropdown, FindDropdownSelection = () => AALevelName(QualitySettings.antiAliasing) },
				new MenuEntry() { ID = "outline", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.Outline, SetToggle = delegate(bool isSet)
				{
					GameClient.Instance.Preferences.Outline = isSet;
					DisableAutomaticQualityAdjustment("outline");
				} },
				new MenuEntry() { ID = "motionblur", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.MotionBlur, SetToggle = delegate(bool isSet)
				{
					GameClient.Instance.Preferences.MotionBlur = isSet;
					DisableAutomaticQualityAdjustment("motionblur");
				} },
				new MenuEntry() { ID = "shadows", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.Shadows, SetToggle = delegate(bool isSet)
				{
					GameClient.Instance.Preferences.Shadows = isSet;
					DisableAutomaticQualityAdjustment("shadows");
				} },
				new MenuEntry() { ID = "autoAdjustQuality", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.AutoAdjustFramerate == 1, SetToggle = delegate(bool isSet)
				{
					// Turning this on starts the monitor. Turning it off disables it, and
					// GetToggle reads the result back from AutoAdjustFramerate on the next
					// rebuild.
					if (isSet)
					{
						AutomaticQualityAdjustment.BeginMonitoring();
					}
					else
					{
						AutomaticQualityAdjustment.Disable();
					}
				} }
			}.ToList()
		});

		// The namer looks up s_antialiasingLevels[i] again, so items read "None", "2x MSAA", "4x
		// MSAA", "8x MSAA". These match what AALevelName gives for the current
		// QualitySettings.antiAliasing.
		AddDropdowns("antialiasing", s_antialiasingLevels, delegate(int i, int x) { return AALevelName(s_antialiasingLevels[i]); }, delegate(int i) { GameClient.Instance.Preferences.AntiAliasingSamples = s_antialiasingLevels[i]; });
		// Rows are made from Screen.resolutions as it is at Init. The setter indexes
		// Screen.resolutions again when clicked, so row i and the resolution applied line up only
		// while that list keeps the same order.
		AddDropdowns("graphics_resolution", Screen.resolutions, delegate(int i, Resolution r) { return r.width + "x" + r.height + " " + r.refreshRate + "Hz"; }, delegate(int i) { SetResolution(Screen.resolutions[i]); });
		AddDropdowns("graphics_quality", LocalizedQualitySettings, delegate(int i, string q) { return q; }, SetGraphicsQuality);
		AddDropdowns("screenshot_scale", GameClient.s_screenshotScales, delegate(int i, int x) { return x.ToString(); }, SetScreenshotScale);
		// One row per connected display, named by its index: "0", "1" and so on. This matches
		// CurrentDisplayNumber.ToString() in fullscreen.
		AddDropdowns("display_number", Display.displays, delegate(int i, Display x) { return i.ToString(); }, SetCurrentDisplay);
		AddDropdowns("cursor_lock_mode", LocalizedCursorLockModes, delegate(int i, string m) { return m; }, SetCursorLockMode);
		// The setter casts the row index straight to the enum, and the namer also passes the cast
		// index rather than the array element, so the array here decides how many rows there are.
		AddDropdowns("show_player_plane_levels",
			new ClientPreferences.PlayerPlaneLevelVisibility[] { ClientPreferences.PlayerPlaneLevelVisibility.Never, ClientPreferences.PlayerPlaneLevelVisibility.HideDuringBossBattles, ClientPreferences.PlayerPlaneLevelVisibility.Always },
			delegate(int i, ClientPreferences.PlayerPlaneLevelVisibility x) { return ClientPreferences.PlayerPlaneLevelVisibilityName((ClientPreferences.PlayerPlaneLevelVisibility)i); },
			delegate(int i) { GameClient.Instance.Preferences.PlayerPlaneLevelVisibilityMode = (ClientPreferences.PlayerPlaneLevelVisibility)i; });

		// Volume rows show the current level rounded up to the next step name, and each row opens
		// an 11-step list.
		menus.Add(new Submenu()
		{
			ID = "sound",
			Entries = new MenuEntry[]
			{
				new MenuEntry() { ID = "master_volume", Action = ActionType.Dropdown, FindDropdownSelection = GetMasterVolume },
				new MenuEntry() { ID = "sfx_volume", Action = ActionType.Dropdown, FindDropdownSelection = GetWorldVolume },
				new MenuEntry() { ID = "ui_volume", Action = ActionType.Dropdown, FindDropdownSelection = GetUIVolume },
				new MenuEntry() { ID = "music_volume", Action = ActionType.Dropdown, FindDropdownSelection = GetMusicVolume }
			}.ToList()
		});

		// All four volume lists share s_volumeSteps. Row i writes s_volumeSteps[i], for example
		// row 5 writes 0.5.
		AddDropdowns("master_volume", s_volumeSteps, GetNameOfVolumeStep, SetMasterVolume);
		AddDropdowns("ui_volume", s_volumeSteps, GetNameOfVolumeStep, SetUIVolume);
		AddDropdowns("sfx_volume", s_volumeSteps, GetNameOfVolumeStep, SetWorldVolume);
		AddDropdowns("music_volume", s_volumeSteps, GetNameOfVolumeStep, SetMusicVolume);
	}

	#endregion Init

	#region PutAwayMenuPanels

	public override void OnButtonAdvance()
	{
		// Once the panel has started closing, a late advance press must not click a row on a page
		// that is going away.
		if (isBeingPutAway) { return; }

		// Acts on the selected row first, then lets the base class do its own advance handling.
		HandleItemClick(SelectedItemIndex);
		base.OnButtonAdvance();
	}

	public override void OnButtonAlternate()
	{
		// Returns null when nothing valid is selected or no page is open, and the alternate press
		// is then ignored.
		MenuEntry entry = GetEntryAtItemIndex(SelectedItemIndex);
		if (entry == null) { return; }

		// Rebind rows are the only kind that offer the alternate button ("options_unbind").
		// Pressing it clears the binding through the row's UGUIRebindKeyItem.
		if (entry.Action == ActionType.BindControl)
		{
			RectTransform rect = GetSelectedItem();
			UGUIRebindKeyItem rebindComponent = rect.GetComponent<UGUIRebindKeyItem>();
			if (rect != null)
			{
				rebindComponent.Unbind();
			}
		}
		else if (!IsAlternateButtonAvailable())
		{
			// Where the alternate button is hidden for this row, the press is dropped.
			return;
		}
		else
		{
			// Reached when the alternate button is shown on a row that is not a rebind row. Only
			// BindControl has an alternate action.
			throw new UnityException("unknown alternate" + entry.Action + " in menu " + menuStack.Peek().ID);
		}

		base.OnButtonAlternate();
	}

	#endregion PutAwayMenuPanels

	#region UGUIGenericLeftMenu implementation

	public override void OnButtonCancel()
	{
		// Cancel with no open page does nothing.
		if (menuStack.Count <= 0) { return; }
		// The top page is discarded. Its remembered selection is not needed again because the page
		// is rebuilt from scratch when pushed.
		menuStack.Pop();

		// Leaving the root page closes the whole panel.
		if (menuStack.Count == 0)
		{
			PutSelfAway();
		}
		else
		{
			// Rebuilds the parent page and reselects the row that was selected when the child was
			// pushed. After a dropdown pick, the parent row therefore shows the new value and
			// keeps the focus.
			PopulateMenu(menuStack.Peek());
		}
		base.OnButtonCancel();
	}

	#endregion UGUIGenericLeftMenu implementation

	#region External Callbacks

	public void VisitURL(string url)
	{
		Application.OpenURL(url);
	}

	public void QuitGame()
	{
		// Asks the client to quit, then closes the panel.
		GameClient.Instance.ApplicationDotQuit();
		PutSelfAway();
	}

	public void OpenChat()
	{
		// The chat is opened only after the panel has closed and the game has input focus again,
		// so the chat does not open under the menu.
		PutSelfAwayThen(GameClient.Instance.chatManager.TryShow);
	}

	public void ReturnToHub()
	{
		if (UnitScript.localPlayerUnitScript != null)
		{
			// When flying around normally.
			UnitScript.localPlayerUnitScript.TryReturnHome();
		}
		else
		{
			// In case we have lost our plane
			GameClient.Instance.SendPlayerToNexus();
		}
		PutSelfAway();
	}

	public void ResetControlsToDefaults()
	{
		// Resets Rewired bindings, then resets the steering preference for every player class back
		// to Default.
		InputManager.Instance.ResetControlsToDefaults();
		Dictionary<string, PlayerClassConfig> playerClasses = SBConfig.Instance.GetPlayerClassConfigs();
		foreach (KeyValuePair<string, PlayerClassConfig> each in playerClasses)
		{
		    	GameClient.Instance.Preferences.SetPreferredSteerType(each.Key, PreferredSteerType.Default);
		}
	}

	#endregion External Callbacks

	#region Control Rebinding

	public void HighlightRebindControlForAction(Rewired.InputAction actionToHighlight)
	{
		string actionTextSection = ReInput.mapping.GetActionCategory(actionToHighlight.categoryId).name;
        // Takes the device kind from the last row of the page on top of the stack. This expects a
        // page whose rows carry BindingInfo, such as a controls page.
        MenuEntry lastEntry = menuStack.Peek().Menu.Entries[menuStack.Peek().Menu.Entries.Count - 1];
        ControllerType controllerType = lastEntry.BindingInfo.Controller;
        string deviceType = controllerType == ControllerType.Joystick ? "gamepad" : "keyboard";
		// Without an InputManager, the code falls back to relative steering.
		SteerType resolvedSteerType = (InputManager.Instance != null) ? InputManager.Instance.ActiveSteerType : SteerType.Relative;
		// Any steering type other than Relative chooses the absolute page.
		string steerTypeToken = resolvedSteerType != SteerType.Relative ? "absolute_mech_controls" : "relative_plane_controls";
        // For example, the keyboard with relative steering prefers
        // "keyboard_controls_relative_plane_controls" when that submenu holds the action.
        string menuId = deviceType + "_controls_" + steerTypeToken;

		// Searches the keyboard or gamepad pages for one holding this action and prefers the page
		// for the current steering. If no page holds the action, menu is null and only the rows
		// already on screen are searched.
		Submenu menu = FindControlsSubmenuForAction(deviceType + "_controls", menuId, actionToHighlight.id);
		string currentMenuId = menuStack.Count > 0 ? menuStack.Peek().ID : null;
		// When the action's page is already on screen, nothing is pushed and the search below runs
		// on the current rows.
		if (menu != null && currentMenuId != menu.ID) //If we're in a different menu, switch to that menu
		{
			// A controls page on top (its ID contains "controls_", as in
			// "gamepad_controls_shared_controls") is replaced rather than stacked. Cancel then
			// goes back to the controls root, not to the page that was left.
			if (IsControlsSubmenu(currentMenuId))
			{
				menuStack.Pop();
			}
			// PushMenu rebuilds items, so the search below runs over the new page's rows.
			PushMenu(menu, UGUIOptionsMenu.SELECT_FIRST);
		}

		// Rows without a UGUIRebindKeyItem, such as buttons and toggles, are skipped.
		for (int i = 0; i < items.Count; i++)
		{
			//Take all of our rebind UI and find our rebind UI component
			if (items[i] == null) { continue; }
			UGUIRebindKeyItem itemRebindComponent = items[i].GetComponent<UGUIRebindKeyItem>();
			if (itemRebindComponent == null) { continue; }

			//Find any rebind UI with the same id as our rebind action (same ID = same action)
			bool highlightThis = itemRebindComponent.CurrentActionID == actionToHighlight.id;
			// Keyboard pages hold a keyboard row and a mouse row for each action. The first match,
			// the keyboard row, wins.
			if (highlightThis)
			{
				SelectItemAtIndex(i); //Select that UI
				return; //No need to check more or something unintentional will happen
			}
		}
	}

	/// <summary>
	/// Returns preferredId if that page holds a BindControl row for actionId, otherwise the first
	/// page under rootId that does, otherwise null. Only pages whose ID starts with rootId plus "_"
	/// are searched, so "keyboard_controls" itself and unrelated pages are never returned.
	/// </summary>
	private Submenu FindControlsSubmenuForAction(string rootId, string preferredId, int actionId)
	{
		Submenu found = null;
		for (int menuIndex = 0; menuIndex < menus.Count; menuIndex++)
		{
			Submenu candidate = menus[menuIndex];
			if (candidate.ID == null || !candidate.ID.StartsWith(rootId + "_")) { continue; }
			if (!candidate.Entries.Any(e => e.Action == ActionType.BindControl && e.BindingInfo.ActionId == actionId)) { continue; }
			// An exact match ends the search at once, even if an earlier page also held the
			// action.
			if (candidate.ID == preferredId) { return candidate; }
			if (found == null) { found = candidate; }
		}
		return found;
	}

	#endregion

	#region Dynamic Population

	/// <summary>
	/// Opens newMenu as a child of the current page. selectTarget is the ID of the row to select,
	/// or SELECT_FIRST.
	/// </summary>
	private void PushMenu(Submenu newMenu, string selectTarget)
	{
		if (menuStack.Count > 0)
		{
			// Remembers the parent's selected row so OnButtonCancel can restore it when this child
			// is closed.
			menuStack.Peek().Selected = SelectedItemIndex;
		}
		// Pushed before populating because PopulateMenu decides between the close and back labels
		// from the stack depth.
		menuStack.Push(new StackedMenu() { Menu = newMenu });
		PopulateMenu(newMenu, selectTarget);
	}

	/// <summary>
	/// Rebuilds a page that is already on the stack and restores its remembered selection. An index
	/// that no longer fits, for example after rows became hidden, keeps the first row selected.
	/// </summary>
	private void PopulateMenu(StackedMenu stackedMenu)
	{
		PopulateMenu(stackedMenu.Menu, SELECT_FIRST);
		if (stackedMenu.Selected >= 0 && stackedMenu.Selected < items.Count)
		{
			SelectItemAtIndex(stackedMenu.Selected);
		}
	}

	/// <summary>
	/// Rebuilds the top page in place and selects the row with ID selectTarget. With an empty stack
	/// it does nothing.
	/// </summary>
	private void RefreshSubmenu(string selectTarget)
	{
		if (menuStack.Count == 0) { return; }

		StackedMenu sm = menuStack.Peek();
		PopulateMenu(sm.Menu, selectTarget);
	}

	/// <summary>
	/// Throws away the current rows and builds one row per visible entry of newMenu. It then
	/// selects a row, links keyboard and gamepad navigation, and refreshes the panel buttons. The
	/// stack is not changed here.
	/// </summary>
	private void PopulateMenu(Submenu newMenu, string selectTarget)
	{
		for (int i = 0; i < currentEntries.Count; i++)
		{
			GameObject.Destroy(currentEntries[i].gameObject);
		}
		// Both lists are cleared together because itemIndexToMenuIndex and control indices are all
		// based on positions in items.
		items.Clear();
		currentEntries.Clear();

		// Generated pages, such as the steering override lists, carry a ready Title. Every other
		// page is titled by the localisation key "options_menu_" plus its ID.
		if (!string.IsNullOrEmpty(newMenu.Title))
		{
			LeftMenu.TitleText = newMenu.Title;
		}
		else
		{
			LeftMenu.TitleText = TextMachine.GetUI("options_menu_" + newMenu.ID);
		}

		const string BACK_LABEL = "menu_back";
		const string CLOSE_LABEL = "menu_close";
		// Counting 1 means this page is the root, because PushMenu pushes before it populates. The
		// root shows "menu_close" and deeper pages show "menu_back".
		bool isRoot = menuStack.Count == 1;
		string buttonLabel = isRoot ? CLOSE_LABEL : BACK_LABEL;
		LeftMenu.CancelButtonText.text = TextMachine.GetUI(buttonLabel);
		// Sized by the visible entry count, spacers included, so it always has room for the
		// selectable rows. Spacers and skipped rows leave unused slots at the end.
		itemIndexToMenuIndex = new int[newMenu.VisibleCount];

		// Without a match the first row is selected, which is how SELECT_FIRST works.
		int visibleEntryToSelect = 0;

		for (int entryIndex = 0; entryIndex < newMenu.Entries.Count; entryIndex++)
		{
			MenuEntry entry = newMenu.Entries[entryIndex];
			if (entry.IsVisible)
			{
				AppendEntry(entry, entryIndex);
				// The Spacer check keeps a null selectTarget (SELECT_FIRST) from matching the
				// shared spacer, whose ID is null. When several rows share an ID, as the keyboard
				// and mouse rows on a keyboard page do, the last one wins.
				if (entry.Action != ActionType.Spacer && entry.ID == selectTarget)
				{
					// Read right after AppendEntry, so this is the row just added. The check
					// assumes the entry produced a row.
					visibleEntryToSelect = items.Count - 1;
				}
			}
		}

		bool hasItems = items.Count > 0;
		if (hasItems)
		{
			SelectItemAtIndex(visibleEntryToSelect);
		}
		else
		{
			// An empty page offers nothing to select, so the advance label is blanked.
			LeftMenu.AdvanceButtonText.text = string.Empty;
		}

		// link up the new elements
		for (int i = 0; i < items.Count; i++)
		{
			// Only rows with a UICoreControl are linked. Each points down to the next row's
			// Selectable and up to the previous one, and the first and last rows get null on their
			// open side.
			UICoreControl explicitControl = items[i].GetComponentInChildren<UICoreControl>();
			if (explicitControl == null) { continue; }

			Selectable beforeSelectable = null;
			Selectable afterSelectable = null;
			if (i > 0) { beforeSelectable = items[i - 1].GetComponentInChildren<Selectable>(); }
			if (i < items.Count - 1) { afterSelectable = items[i + 1].GetComponentInChildren<Selectable>(); }

			explicitControl.SetExplicitNavigationWithAutomaticDefauls(afterSelectable, beforeSelectable);
		}

		// update buttons
		UpdateNavigation();
    }

	/// <summary>
	/// Creates the UI row for one entry under the scroll content and, unless it is a spacer, adds
	/// it to items. entryIndex is the entry's position in the page's Entries list, so the row can
	/// be traced back to it.
	/// </summary>
	private void AppendEntry(MenuEntry newEntry, int entryIndex)
	{
		// A null entry or the skipped row below creates nothing and takes no item index.
		if (newEntry == null) { return; }
		// Returning before the prefab is created means the row takes no slot in items or
		// currentEntries.
		if (newEntry.Action == ActionType.BindControl && newEntry.ID == "Move Vertical" && GameClient.Instance.Preferences.Steer == SteerType.Relative) { return; } //If the options are vertical controls and we are relative, this option is meaningless

		// An entry with only a Title gets that Title as its ID, so selection by ID and the row's
		// object name still work. This writes to the shared MenuEntry and lasts across rebuilds.
		if (newEntry.Action != ActionType.Spacer && string.IsNullOrEmpty(newEntry.ID) && !string.IsNullOrEmpty(newEntry.Title))
		{
			newEntry.ID = newEntry.Title;
		}

        string entryPrefabType = null;
		switch (newEntry.Action)
		{
			case ActionType.Label: entryPrefabType = "ListItemLabel"; break;
			case ActionType.Toggle: entryPrefabType = "ListItemToggle2"; break;
			case ActionType.BindControl: entryPrefabType = "ListItemRedefineKey"; break;
			case ActionType.Spacer: entryPrefabType = "ListItemSpacer"; break;
			case ActionType.Dropdown: entryPrefabType = "ListItemSelection"; break;
			default: entryPrefabType = "ListItemButtonShort"; break;
		}

		// The prefab is chosen by Action. Button and MoveToSubmenu rows, and DropdownItem rows,
		// use the short button prefab.
		RectTransform newItem = UnityEngine.Object.Instantiate(GetPrefab(entryPrefabType));
		currentEntries.Add(newItem.gameObject);
		// The object name is Action plus ID, for example "Toggle show_hud".
		newItem.gameObject.name = newEntry.Action + " " + newEntry.ID;
		newItem.SetParent(LeftMenu.ScrollContent, false);
		// Used below to detect a missing translation, where the lookup gives back the key text
		// unchanged.
		string placeholderText = "options_menu_" + newEntry.ID;

		string normalText = newEntry.Title;
		if (string.IsNullOrEmpty(normalText))
		{
			// With no Title, the text comes from the "options_menu_" plus ID key. Rebinding rows
			// carry Title "?", so this lookup is skipped for them.
			normalText = newEntry.ID != null ? TextMachine.GetUI("options_menu_" + newEntry.ID) : null;

			// After a language change that has not taken effect yet, the locale row adds the
			// "_old" text next to its label.
			if (newEntry.ID == "locale" && TextMachine.SavedLocale != TextMachine.CurrentLocale)
			{
				normalText += " " + TextMachine.GetUI("options_menu_" + newEntry.ID + "_old");
			}
			// When the translation is missing, the raw ID is shown instead of the key. Dropdown
			// value rows rely on this, since their IDs are the display text, such as "50" or "4x
			// MSAA".
			if (normalText == placeholderText)
			{
				normalText = newEntry.ID;
			}
		}

		if (newEntry.Action == ActionType.Label)
		{
			UGUIListItemLabel uglabel = newItem.GetComponent<UGUIListItemLabel>();
			uglabel.Content = normalText;
		}
		else if (newEntry.Action != ActionType.Spacer)
		{
			if (newEntry.Action == ActionType.Toggle)
			{
				UGUIToggleItem toggleItem = newItem.GetComponent<UGUIToggleItem>();
				toggleItem.Setup(items.Count, normalText);
				// Reads the current state through GetToggle, which gives false when the entry has
				// no getter.
				toggleItem.IsToggled = GetToggleState(newEntry);
			}
			else if (newEntry.Action == ActionType.BindControl)
			{
				UGUIRebindKeyItem rebindButton = newItem.GetComponent<UGUIRebindKeyItem>();
				// The kind of rebinder follows BindingInfo.Controller. Unknown controller kinds
				// get null.
				Rebinder rebinder = CreateRebinderForEntry(newEntry);
				rebindButton.SetupKeyboardButton(items.Count,  rebinder, null, this, newEntry.ID);
			}
			else if (newEntry.Action == ActionType.Dropdown)
			{
				UGUISelectionItem selector = newItem.GetComponent<UGUISelectionItem>();
				selector.Setup(items.Count, normalText);
				// The row shows the current value as returned by FindDropdownSelection at build
				// time. HandleItemClick later uses the same string to pick which value row to
				// select.
				selector.Selection = newEntry.FindDropdownSelection();
			}
			else
			{
				GameObject localPlayerUnit = UnitScript.localPlayerUnit;
				if (localPlayerUnit != null)
				{
					// A controls root row whose ID ends in the steering token matching the unit's
					// steering type gets the "current steering" flag. For example, with relative
					// steering, "keyboard_controls_relative_plane_controls" is marked. Without a
					// local unit nothing is marked.
					bool steerFreeControl = newEntry.ID.EndsWith("absolute_mech_controls") && GetActiveLocalPlaneSteeringTypeResolved() == SteerType.Absolute;
					bool steerRelativeControl = newEntry.ID.EndsWith("relative_plane_controls") && GetActiveLocalPlaneSteeringTypeResolved() == SteerType.Relative;
					bool steerActiveControl = steerFreeControl || steerRelativeControl;
					if (steerActiveControl)
					{
						normalText += TextMachine.GetUI("options_menu_controls_current_steering_flag");
					}
				}

				UGUIButtonItem button = newItem.GetComponent<UGUIButtonItem>();
				string shortcut = string.Empty;
				if (newEntry.IsRewiredShortcutAdded)
				{
					// The Rewired action name is the ID with underscores turned into spaces, for
					// example "quick_heal" becomes "quick heal". The shown key is the lower-cased
					// description of what the action is bound to.
					string actionTokenInRewired = newEntry.ID.Replace("_", " ");
					int actionId = Rewired.ReInput.mapping.GetActionId(actionTokenInRewired);
					shortcut = InputManager.Instance.GetKeyDescriptionForAction(actionId).ToLower();
				}
				button.Setup(items.Count, normalText, shortcut);
			}

			// The map is written before items.Add, so the slot used equals this row's new index.
			// For example, with Return_Home and teleport_nexus visible, the chat entry at entry
			// index 3 becomes row 2, because the spacer made no row.
			itemIndexToMenuIndex[items.Count] = entryIndex;
			items.Add(newItem);
		}
	}

	/// <summary>
	/// Picks the Rebinder subclass for the binding's controller kind, and returns null for any
	/// other kind.
	/// </summary>
	private Rebinder CreateRebinderForEntry(MenuEntry entry)
    {
		Rebinder.BindingInfo info = entry.BindingInfo;
		switch (info.Controller)
		{
			case ControllerType.Keyboard: return new KeyboardAndMouseRebinder(info);
			case ControllerType.Joystick: return new GamepadRebinder(info);
			case ControllerType.Mouse: return new MouseRebinder(info);
			default: return null;
		}
	}
    #endregion Dynamic Population

	#region Refresh and Select

	/// <summary>
	/// Null, so it matches no row ID in PopulateMenu and the first row is selected.
	/// </summary>
	private const string SELECT_FIRST = null;
	/// <summary>
	/// Non-null while a refresh is pending. It stops a second refresh from being queued in the same
	/// frame.
	/// </summary>
	Coroutine refreshAndSelect;

	/// <summary>
	/// Calls made while a refresh is pending are dropped, along with their selectTarget, so only
	/// the first caller's selection is used.
	/// </summary>
	public void RefreshAndSelect(string selectTarget)
	{
		if (refreshAndSelect == null)
		{
			refreshAndSelect = StartCoroutine(RefreshAndSelectCoroutine(selectTarget));
		}
	}

	IEnumerator RefreshAndSelectCoroutine(string selectTarget)
	{
		// Waits until the end of the frame, so the current page is not destroyed during the same
		// frame's event handling.
		yield return new WaitForEndOfFrame();
		RefreshSubmenu(selectTarget);
		refreshAndSelect = null;
	}

	#endregion Refresh and Select

	#region Helpers

	/// <summary>
	/// True for IDs containing "controls_", such as "keyboard_controls_menu". It is false for the
	/// "controls" and "keyboard_controls" pages themselves, which do not contain that text.
	/// </summary>
	static bool IsControlsSubmenu(string menuID)
	{
		return menuID != null && menuID.Contains("controls_");
	}

	static bool IsControlsSubmenu(Submenu candidate)
	{
		return IsControlsSubmenu(candidate.ID);
	}

	/// <summary>
	/// Turns a row index into its MenuEntry on the top page through itemIndexToMenuIndex. It gives
	/// null for an out-of-range index or an empty stack.
	/// </summary>
	private MenuEntry GetEntryAtItemIndex(int desiredItemIndex)
	{
		if (desiredItemIndex < 0 || desiredItemIndex >= itemIndexToMenuIndex.Length) { return null; }

		int entryIndex = itemIndexToMenuIndex[desiredItemIndex];
		if (menuStack.Count == 0) { return null; }

		StackedMenu stackedMenu = menuStack.Peek();
		return stackedMenu.Menu.Entries[entryIndex];
	}

	public delegate bool ControlMenuHideCallback(string rootID, string layoutName, ControllerType controllerType, Rewired.InputAction action);

	/// <summary>
	/// True when any player class's plane uses relative steering. CreateControlsRootMenuWithID2
	/// checks it once while building, to decide whether the relative steering pages exist at all.
	/// </summary>
	public static System.Func<bool> HasPlane = new System.Func<bool>(() =>
	{
		Dictionary<string, PlayerClassConfig> playerClasses = SBConfig.Instance.GetPlayerClassConfigs();
		foreach (KeyValuePair<string, PlayerClassConfig> each in playerClasses)
		{
			PlayerClassConfig planeClass = each.Value;
			UnitConfig planeConfig = SBConfig.Instance.GetUnitConfig(planeClass.planeName);
			if (planeConfig != null && planeConfig.steeringType == SteerType.Relative)
			{
				return true;
			}
		}

		return false;
	});
	
	/// <summary>
	/// One row's description. Only the fields that match its Action are used: Callback for buttons,
	/// GetToggle and SetToggle for toggles, BindingInfo for rebinding, FindDropdownSelection for
	/// dropdowns and DropdownResult for value rows.
	/// </summary>
	class MenuEntry
	{
		public ActionType Action = ActionType.Button;
		[TooltipAttribute("id used for localisation: options_menu_ID. Share ID with menu for submenu type")]
		public string ID;
		public string Title;
		public bool IsForcedHidden = false;
		public bool IsRewiredShortcutAdded = false;
		public System.Action Callback;
		public System.Func<bool> GetToggle;
		public System.Action<bool> SetToggle;
		public Rebinder.BindingInfo BindingInfo;
		public System.Action<int> DropdownResult;
		public System.Func<string> FindDropdownSelection;
		public System.Func<bool> IsVisibleCallback = null;

		/// <summary>
		/// Evaluated every time a page is built or counted. A row shows when its callback, if any,
		/// returns true and it is not forced hidden.
		/// </summary>
		public bool IsVisible
		{
			get
			{
				return (IsVisibleCallback == null || IsVisibleCallback()) && !IsForcedHidden;
			}
		}

		public override string ToString()
		{
			return string.Format("[MenuEntry ID={0} Title={1} Action={2}]", ID, Title, Action);
		}
	}

	class Submenu
	{
		[TooltipAttribute("ID used for localisation: options_menu_ID. If control_ then will autopopulate with rebinding controls")]
		public string ID;
		public string Title;
		public List<MenuEntry> Entries = new List<MenuEntry>();

		/// <summary>
		/// Counts visible entries, spacers included. PopulateMenu uses it only to size the
		/// row-to-entry map, so it may be larger than the number of rows.
		/// </summary>
		public int VisibleCount
		{
			get
			{
				int visibleCount = 0;
				for (int index = 0; index < Entries.Count; index++)
				{
					if (Entries[index].IsVisible) { visibleCount++; }
				}
				return visibleCount;
			}
		}

		public override string ToString()
		{
			return string.Format("[Submenu ID={0} Entries={1}]", ID, Entries == null ? 0 : Entries.Count);
		}
	}

	/// <summary>
	/// A page on the navigation stack with the row index that was selected when a child page was
	/// pushed over it.
	/// </summary>
	class StackedMenu
	{
		public string ID { get { return Menu.ID; } }

		public Submenu Menu;
		/// <summary>
		/// Starts at 0, so a new page with nothing saved restores to its first row.
		/// </summary>
		public int Selected;
	}

	#endregion Helpers

	#region Control Binding

	/// <summary>
	/// One generated rebinding page. Id becomes the page suffix, and IsVisibleCallback, when set,
	/// decides at build time whether the page is made.
	/// </summary>
	class InputMenu
	{
		public string Id;
		public InputMenuEntry[] Entries;
		public System.Func<bool> IsVisibleCallback;
	}

	/// <summary>
	/// One rebindable row. Two rows with the same ActionId and opposite TargetAxisContribution
	/// poles cover the two directions of one axis, as the move_right/move_left pair does.
	/// </summary>
	class InputMenuEntry
	{
		public string Id;
		public bool IsAbsolute;
		public bool IsRelative;
		public int CategoryId;
		public int ActionId;
		public Pole TargetAxisContribution;

		public bool IsBoth { get { return this.IsAbsolute && this.IsRelative; } }

		/// <summary>
		/// Chooses which Rewired layouts this row edits: both for shared rows, only the absolute
		/// layout for absolute rows, and otherwise the default layout. An entry with neither flag
		/// set also gets the default layout.
		/// </summary>
		public int[] GetLayoutIds(int layoutAbs, int layoutRel)
		{
			if (IsBoth)
			{
				return new int[] { layoutAbs, layoutRel };
			}
			else if (IsAbsolute)
			{
				return new int[] { layoutAbs };
			}
			else
			{
				return new int[] { layoutRel };
			}
		}
	}

	/// <summary>
	/// Table from which both the gamepad and keyboard pages are generated, one page per InputMenu
	/// in this order. A row's page ID becomes root + "_" + Id, and its row ID becomes root +
	/// "_action_" + entry Id.
	/// </summary>
	private InputMenu[] inputMenus = new InputMenu[]
	{
		new InputMenu()
		{
			Id = "absolute_mech_controls",
			Entries = new InputMenuEntry[]
			{
				new InputMenuEntry() { Id = "fire", ActionId = 2, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "secondary_fire", ActionId = 6, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "superspeed", ActionId = 1, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "maneuver", ActionId = 3, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "move_right", ActionId = 0, TargetAxisContribution = Pole.Positive, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "move_left", ActionId = 0, TargetAxisContribution = Pole.Negative, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "move_up", ActionId = 57, TargetAxisContribution = Pole.Positive, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "move_down", ActionId = 57, TargetAxisContribution = Pole.Negative, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "aim_right", ActionId = 88, TargetAxisContribution = Pole.Positive, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "aim_left", ActionId = 88, TargetAxisContribution = Pole.Negative, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "aim_up", ActionId = 89, TargetAxisContribution = Pole.Positive, CategoryId = 0, IsAbsolute = true },
				new InputMenuEntry() { Id = "aim_down", ActionId = 89, TargetAxisContribution = Pole.Negative, CategoryId = 0, IsAbsolute = true },
			},
		},
		new InputMenu()
		{
			Id = "relative_plane_controls",
			Entries = new InputMenuEntry[]
			{
				new InputMenuEntry() { Id = "fire", ActionId = 2, CategoryId = 0, IsRelative = true },
				new InputMenuEntry() { Id = "secondary_fire", ActionId = 6, CategoryId = 0, IsRelative = true },
				new InputMenuEntry() { Id = "superspeed", ActionId = 1, CategoryId = 0, IsRelative = true },
				new InputMenuEntry() { Id = "maneuver", ActionId = 3, CategoryId = 0, IsRelative = true },
				new InputMenuEntry() { Id = "turn_right", ActionId = 0, TargetAxisContribution = Pole.Positive, CategoryId = 0, IsRelative = true },
				new InputMenuEntry() { Id = "turn_left", ActionId = 0, TargetAxisContribution = Pole.Negative, CategoryId = 0, IsRelative = true }
			},
			IsVisibleCallback = HasPlane
		},
		new InputMenu()
		{
			Id = "shared_controls",
			Entries = new InputMenuEntry[]
			{
				new InputMenuEntry() { Id = "inventory", ActionId = 4, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "return_rebel_city", ActionId = 5, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "teleport", ActionId = 7, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_trash", ActionId = 33, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_alt_weapon", ActionId = 93, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "quick_heal", ActionId = 92, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_1", ActionId = 63, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_2", ActionId = 66, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_3", ActionId = 65, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_4", ActionId = 64, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_5", ActionId = 94, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_6", ActionId = 95, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_7", ActionId = 96, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_8", ActionId = 97, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_9", ActionId = 98, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_10", ActionId = 99, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_11", ActionId = 100, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_12", ActionId = 101, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_13", ActionId = 102, CategoryId = 0, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "emote_14", ActionId = 103, CategoryId = 0, IsAbsolute = true, IsRelative = true }
			},
		},
		new InputMenu()
		{
			Id = "menu",
			Entries = new InputMenuEntry[]
			{
				new InputMenuEntry() { Id = "menu_select", ActionId = 43, CategoryId = 1, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "menu_back", ActionId = 44, CategoryId = 1, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "menu_alt", ActionId = 73, CategoryId = 1, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "menu_tertiary", ActionId = 74, CategoryId = 1, IsAbsolute = true, IsRelative = true }
			},
		},
		new InputMenu()
		{
			Id = "system_controls",
			Entries = new InputMenuEntry[]
			{
				new InputMenuEntry() { Id = "chat", ActionId = 14, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "command", ActionId = 15, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "open_friends_list" , ActionId = 104 , CategoryId = 8 , IsAbsolute = true , IsRelative = true },
				new InputMenuEntry() { Id = "scroll_chat_up", ActionId = 38, CategoryId = 3, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "scroll_chat_down", ActionId = 39, CategoryId = 3, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "options", ActionId = 40, CategoryId = 4, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "report_bug", ActionId = 45, CategoryId = 4, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "screenshot", ActionId = 67, CategoryId = 4, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "capture_gif", ActionId = 72, CategoryId = 4, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "change_active_mission", ActionId = 90, CategoryId = 4, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "mission_log", ActionId = 91, CategoryId = 4, IsAbsolute = true, IsRelative = true }
			}
		},
		new InputMenu()
		{
			Id = "advanced_inventory_controls",
			Entries = new InputMenuEntry[]
			{
				new InputMenuEntry() { Id = "swap_inventory_1", ActionId = 16, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_inventory_2", ActionId = 17, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_inventory_3", ActionId = 18, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_inventory_4", ActionId = 19, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_inventory_5", ActionId = 20, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_inventory_6", ActionId = 21, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_inventory_7", ActionId = 22, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "swap_inventory_8", ActionId = 23, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_1", ActionId = 25, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_2", ActionId = 26, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_3", ActionId = 27, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_4", ActionId = 28, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_5", ActionId = 29, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_6", ActionId = 30, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_7", ActionId = 31, CategoryId = 8, IsAbsolute = true, IsRelative = true },
				new InputMenuEntry() { Id = "drop_inventory_8", ActionId = 32, CategoryId = 8, IsAbsolute = true, IsRelative = true },
			}
		},
	};

	/// <summary>
	/// Builds the "controls" page: links to the gamepad and keyboard roots, shared control
	/// preferences and a reset button. It also builds every rebinding page and the two main gun
	/// value lists those rows open.
	/// </summary>
	private void CreateAndAddControlsSubmenu()
	{
		ControlMenuHideCallback hideActionIfNotKeyboard = delegate(string rootID, string layoutName, ControllerType controllerType, Rewired.InputAction action)
		{
			return rewiredActionIdsOnlyInKeyboard.Contains(action.id) && controllerType != ControllerType.Keyboard;
		};

        CreateControlsRootMenuWithID2("gamepad_controls", new ControllerType[] { ControllerType.Joystick }, hideActionIfNotKeyboard);
        // Keyboard pages get a keyboard row and a mouse row per action. The true flag makes each
        // mouse row show only when the mouse already has a binding for that action.
        CreateControlsRootMenuWithID2("keyboard_controls", new ControllerType[] { ControllerType.Keyboard, ControllerType.Mouse }, hideActionIfNotKeyboard, new bool[] { false, true });
		// Rows are the enum names in GetNames order. The setter casts the chosen index to
		// MainGunShootingType, and the current value's ToString() is the name the list selects.
		AddDropdowns("maingunshooting_type_joystick", System.Enum.GetNames(typeof(MainGunShootingType)), delegate(int i, string r) { return r; }, SetMainGunShootingPrefJoystick);
        AddDropdowns("maingunshooting_type_keyboard", System.Enum.GetNames(typeof(MainGunShootingType)), delegate(int i, string r) { return r; }, SetMainGunShootingPrefKeyboard);

		List<MenuEntry> controls = new List<MenuEntry>();
		controls.AddRange(new MenuEntry[]
        {
            new MenuEntry() { ID = "gamepad_controls", Action = ActionType.MoveToSubmenu, IsVisibleCallback = (() => Rewired.ReInput.controllers.joystickCount > 0) },
            new MenuEntry() { ID = "keyboard_controls", Action = ActionType.MoveToSubmenu },
			spacer
		});

		controls.AddRange(new MenuEntry[]
        {
			new MenuEntry() { ID = "always_boost", Action = ActionType.Toggle, GetToggle = () => GameClient.Instance.Preferences.AlwaysBoost, SetToggle = delegate(bool isSet) { GameClient.Instance.Preferences.AlwaysBoost = isSet; } },
            new MenuEntry() { ID = "maingunshooting_type_joystick", Action = ActionType.Dropdown, FindDropdownSelection = GetMainGunShootingPrefJoystick},
            new MenuEntry() { ID = "maingunshooting_type_keyboard", Action = ActionType.Dropdown, FindDropdownSelection = GetMainGunShootingPrefKeyboard},
			spacer,
			new MenuEntry() { ID = "reset_controls", Action = ActionType.Button, Callback = ResetControlsToDefaults }
		});

		// Its ID matches the "controls" entry on the main page.
		menus.Add(new Submenu() { ID = "controls", Entries = controls });
	}

    /// <summary>
    /// Adds a value list with ID listID, holding one DropdownItem row per element, named by
    /// namer(index, element). Every row shares resultCallback, which receives the chosen row index.
    /// listID must equal the ID of the Dropdown entry that opens it.
    /// </summary>
    private void AddDropdowns<T>(string listID, IList<T> items, Func<int, T, string> namer, Action<int> resultCallback, string title = null)
    {
        Submenu submenu;
        menus.Add(submenu = new Submenu() { ID = listID, Title = title });

        for (int idx = 0; idx < items.Count; idx++)
        {
            // These rows have no visibility callback, so all of them show and a row's index always
            // equals its element's index in items.
            submenu.Entries.Add(new MenuEntry { ID = namer(idx, items[idx]), Action = ActionType.DropdownItem, DropdownResult = resultCallback });
        }
    }

    /// <summary>
    /// Builds a root page rootID linking to one page per InputMenu. Each page has one BindControl
    /// row per table entry per controller type, in the order the controller types are given.
    /// </summary>
    private void CreateControlsRootMenuWithID2(string rootID, ControllerType[] controllerTypes, ControlMenuHideCallback hideCallback, bool[] hideIfUnbound = null)
    {
		// Layout ids are looked up per controller type, since each kind has its own "Absolute" and
		// "Default" layouts.
		int[] layoutsAbs = new int[controllerTypes.Length];
		int[] layoutsRel = new int[controllerTypes.Length];
		for (int i = 0; i < controllerTypes.Length; i++)
        {
			layoutsAbs[i] = Rewired.ReInput.mapping.GetLayoutId(controllerTypes[i], "Absolute");
			layoutsRel[i] = Rewired.ReInput.mapping.GetLayoutId(controllerTypes[i], "Default");
		}

		Submenu rootMenu;
		menus.Add(rootMenu = new Submenu() { ID = rootID });
		foreach (InputMenu inputMenu in this.inputMenus)
        {
			// Pages whose callback returns false are left out entirely, and so is their link on
			// the root page.
			if (inputMenu.IsVisibleCallback != null && !inputMenu.IsVisibleCallback()) continue;

			List<MenuEntry> entries = new List<MenuEntry>();
			foreach (InputMenuEntry inputMenuEntry in inputMenu.Entries)
            {
				// For keyboard and mouse, each action gives two rows in a row with the same ID.
				// For example, the twelve-entry absolute page gets 24 rows there and 12 on the
				// gamepad root.
				for (int i = 0; i < controllerTypes.Length; i++)
                {
                    // Title "?" skips label localisation in AppendEntry. The rebind row is set up
                    // from BindingInfo and the ID instead.
                    MenuEntry entry = new MenuEntry()
                    {
                        ID = string.Format("{0}_action_{1}", rootID, inputMenuEntry.Id),
                        Title = "?",
                        Action = ActionType.BindControl,
                        BindingInfo = new Rebinder.BindingInfo
                        {
                            Controller = controllerTypes[i],
                    		LayoutIds = inputMenuEntry.GetLayoutIds(layoutsAbs[i], layoutsRel[i]),
                            CategoryId = InputManager.Instance.GetMapCategoryOfAction(ReInput.mapping.GetAction(inputMenuEntry.ActionId)),
                            ActionId = inputMenuEntry.ActionId,
                            TargetAxisContribution = inputMenuEntry.TargetAxisContribution,
                        }
                    };

                    // Only controller types flagged in hideIfUnbound get the alternate binding
                    // flag and the visibility check.
                    if (hideIfUnbound != null && hideIfUnbound[i])
                    {
                        entry.BindingInfo.isAlt = true;
                        // Evaluated on every rebuild, so a mouse row appears as soon as the mouse
                        // gets a binding for the action. entry is declared inside the loop, so
                        // each callback sees its own row.
                        entry.IsVisibleCallback = delegate()
                        {
                            Player player = Rewired.ReInput.players.GetPlayer(0);
                            // Uses Rewired player 0's maps in the row's category for the row's
                            // controller, keeping those that report element maps for the action
                            // and belong to one of the row's layouts.
                            var mapsInCategory = player.controllers.maps.GetAllMapsInCategory(entry.BindingInfo.CategoryId, entry.BindingInfo.Controller);
                            List <ControllerMap> validMaps = mapsInCategory.Where(map => map.GetElementMapsWithAction(entry.BindingInfo.ActionId) != null && entry.BindingInfo.HasLayoutId(map.layoutId)).ToList();
							if (validMaps.Count == 0) return false; // should never happen

							ControllerMap controllerMap = validMaps.FirstOrDefault();
							Rewired.ActionElementMap[] elementMaps = controllerMap.GetElementMapsWithAction(entry.BindingInfo.ActionId);
							// Only the first matching map is checked, and the row shows when that
							// map has at least one element bound to the action.
							return elementMaps.Length > 0;
						};
					}

					entries.Add(entry);
				}
			}

			Submenu subMenu;
			// For example "gamepad_controls_shared_controls". HighlightRebindControlForAction
			// relies on the "_" after the root when it searches.
			menus.Add(subMenu = new Submenu() { ID = rootID + "_" + inputMenu.Id, Entries = entries });
			rootMenu.Entries.Add(new MenuEntry() { ID = subMenu.ID, Action = ActionType.MoveToSubmenu });
		}
	}

	/// <summary>
	/// Builds one page per name in s_controlCategoryNames from Rewired's user-assignable actions in
	/// that category, with a single layout for one controller kind.
	/// </summary>
	private void CreateControlsRootMenuWithID(string rootID, ControllerType controllerType, string layoutName, ControlMenuHideCallback hideCallback)
	{
		int layout = Rewired.ReInput.mapping.GetLayoutId(controllerType, layoutName);

		Submenu rootMenu;
		menus.Add(rootMenu = new Submenu() { ID = rootID });

        for (int i = 0; i < s_controlCategoryNames.Length; i++)
		{
			string actionTextSection = s_controlCategoryNames[i];

			Submenu categoryMenu;
            menus.Add(categoryMenu = new Submenu() { ID = rootID + "_" + actionTextSection.Replace(" ", "_") });

			bool excludePredefinedUI = true;
			foreach (Rewired.InputAction action in Rewired.ReInput.mapping.UserAssignableActionsInCategory(actionTextSection, excludePredefinedUI))
            {
				// Actions rejected by the hide callback get no row.
				if (hideCallback != null && hideCallback(rootID, layoutName, controllerType, action)) continue;

				// On the "Default" layout the three listed action ids are left out.
				if (layoutName == "Default")
				{ 
					if (action.id == 57 || action.id == 88 || action.id == 89) { continue; }
				}

				categoryMenu.Entries.Add(new MenuEntry()
				{
					ID = string.Format("{0}_action_{1}", rootID, action.id),
					Title = "?",
					Action = ActionType.BindControl,
					BindingInfo = new Rebinder.BindingInfo
					{
						Controller = controllerType,
						LayoutIds = new int[] { layout },
						CategoryId = InputManager.Instance.GetMapCategoryOfAction(action),
						ActionId = action.id,
						TargetAxisContribution = 0
					}
				});

				// Axis actions get a second row with the negative pole. The first row uses pole 0.
				if (action.type == Rewired.InputActionType.Axis)
				{
					categoryMenu.Entries.Add(new MenuEntry()
					{
						ID = string.Format("{0}_action_{1}", rootID, action.id),
						Title = "?",
						Action = ActionType.BindControl,
						BindingInfo = new Rebinder.BindingInfo
						{
							Controller = controllerType,
							LayoutIds = new int[] { layout },
							CategoryId = InputManager.Instance.GetMapCategoryOfAction(action),
							ActionId = action.id,
							TargetAxisContribution = Pole.Negative
						}
					});
				}
			}

			// add submenu
			rootMenu.Entries.Add(new MenuEntry() { ID = categoryMenu.ID, Action = ActionType.MoveToSubmenu });
		}
	}

	#endregion Control Binding

	#region Menu Activation

	/// <summary>
	/// Closes the panel now and runs continuation once the game has input control again.
	/// </summary>
	void PutSelfAwayThen(System.Action continuation)
	{
		PutSelfAway();
		// Runs on GameClient.Instance rather than on this component, so the wait goes on after the
		// menu is put away.
		GameClient.Instance.StartCoroutine(WaitForClosedThen(continuation));
	}

	IEnumerator WaitForClosedThen(System.Action continuation)
	{
		// Checks once per frame. Without an InputManager the loop ends at once and continuation
		// runs right away.
		while (InputManager.Instance != null && !InputManager.Instance.DoesGameHaveControl())
		{
			yield return null;
		}
		continuation();
	}

	#endregion Menu Activation

	#region Toggles and Dropdowns

	/// <summary>
	/// Applies the resolution over several frames, so the menu can be rebuilt once the new size has
	/// taken effect.
	/// </summary>
	private void SetResolution(Resolution newResolution)
	{
		StartCoroutine(SettingResolution(newResolution));
	}

	/// <summary>
	/// Stores the preference first, then asks Unity for the size with the current fullscreen state
	/// and the chosen refresh rate.
	/// </summary>
	private IEnumerator SettingResolution(Resolution newRes)
	{
		GameClient.Instance.Preferences.CurrentResolution = newRes;

		Screen.SetResolution(newRes.width, newRes.height, Screen.fullScreen, newRes.refreshRate);
        // The editor does not report the new size here, so the wait, the cursor reapply and the
        // rebuild are skipped.
        if(Application.isEditor)
        {
            yield break;
        }
		// Polls each frame until Screen reports the requested size.
		while (Screen.width != newRes.width || Screen.height != newRes.height)
		{
			yield return null;
		}
		GameClient.Instance.ReApplyCursorLockMode();
		// Rebuilds the top page with its saved selection, so the resolution row shows the new
		// value.
		PopulateMenu(menuStack.Peek());
	}

	private string GetCursorLockMode()
	{
		// CursorLockState is used as an index into the enum names. The localized result matches an
		// item from LocalizedCursorLockModes, so the list opens on the current mode.
		string enumString = System.Enum.GetNames(typeof(GameClient.CursorLockModes))[GameClient.Instance.Preferences.CursorLockState];
		return TextMachine.GetCursorLockModeDescription(enumString.ToLower(), enumString);
	}

	private void SetCursorLockMode(int modeIndex)
	{
		GameClient.Instance.Preferences.CursorLockState = modeIndex;
	}

	private void SetCurrentDisplay(int displayIndex)
	{
		StartCoroutine(SettingCurrentDisplay(displayIndex));
	}

	/// <summary>
	/// Display.displays is read before the fullscreen check, so the index must be valid even in
	/// windowed mode.
	/// </summary>
	private IEnumerator SettingCurrentDisplay(int displayIndex)
	{
		//Get the info for the new display screen for our assumptions at the bottom.
		Display display = Display.displays[displayIndex];
		int screenWidth = display.systemWidth;
		int screenHeight = display.systemHeight;

		// In windowed mode the display number preference is not changed. Only the cursor lock is
		// applied again.
		if (!Screen.fullScreen)
		{
			//We aren't fullscreen, so just update our cursor.
			GameClient.Instance.ReApplyCursorLockMode();
			yield break;
		}

		// Stored before the resolution changes, so whatever reads the preference sees the new
		// display.
		GameClient.Instance.Preferences.CurrentDisplayNumber = displayIndex;

		// Drops to 800x600 for one frame, and the final size is applied on the next frame.
		Screen.SetResolution(800, 600, Screen.fullScreen);
		yield return null;

		// Raises each side to at least 1920x1080. For example, a 1280x720 display gives 1920x1080,
		// while a 2560x1440 display keeps its own size.
		screenWidth = Mathf.Max(screenWidth, 1920);
		screenHeight = Mathf.Max(screenHeight, 1080);

		// Saved without a refresh rate. Only width and height are set.
		GameClient.Instance.Preferences.CurrentResolution = new Resolution() { width = screenWidth, height = screenHeight };

		Screen.SetResolution(screenWidth, screenHeight, Screen.fullScreen);
		GameClient.Instance.ReApplyCursorLockMode();
	}

	/// <summary>
	/// Finds the name of the active Unity quality level, which matches its row in the
	/// "graphics_quality" list.
	/// </summary>
	private string GetGraphicsQuality()
	{
		return LocalizedQualitySettings[QualitySettings.GetQualityLevel()];
	}

	/// <summary>
	/// Saves the chosen level. When it differs from the previous one, it also sets the feature
	/// toggles from it and turns automatic adjustment off.
	/// </summary>
	private void SetGraphicsQuality(int selectedQualityIndex)
	{
		int prevSetting = GameClient.Instance.Preferences.QualitySetting;
		GameClient.Instance.Preferences.QualitySetting = selectedQualityIndex;

		if (prevSetting != selectedQualityIndex)
		{
			ClientPreferences preferences = GameClient.Instance.Preferences;

			// Motion blur only at index 4, SSAO at 3 and up, shadows above 1. For example, index 2
			// gives shadows only, and 0 or 1 turns all three off.
			preferences.MotionBlur = selectedQualityIndex == 4;
			preferences.SSAO = selectedQualityIndex >= 3;
			preferences.Shadows = selectedQualityIndex > 1;
			// Copies whatever anti-aliasing level QualitySettings reports at this point into the
			// preference.
			preferences.AntiAliasingSamples = QualitySettings.antiAliasing;

			// A manual level choice turns off automatic adjustment.
			if (preferences.AutoAdjustFramerate == 1)
			{
				preferences.AutoAdjustFramerate = 0;
			}
		}
	}

	private void SetScreenshotScale(int screenshotScaleIndex)
	{
		GameClient.Instance.Preferences.ScreenshotScaleIndex = screenshotScaleIndex;
	}

	/// <summary>
	/// The preference is an index into GameClient.s_screenshotScales. Its ToString() matches the
	/// item names built in CreateOptionsHierarchy.
	/// </summary>
	private string GetScreenshotScale()
	{
		return GameClient.s_screenshotScales[GameClient.Instance.Preferences.ScreenshotScaleIndex].ToString();
	}

	/// <summary>
	/// Stores the new locale as the saved one. If it now differs from the running locale, a restart
	/// prompt is shown, because the change does not apply in place.
	/// </summary>
	private void SetLocale(int localeIndex)
	{
		TextMachine.SetSavedLocaleToIndex(localeIndex);
		// Choosing the locale already running shows no prompt.
		if (TextMachine.SavedLocale != TextMachine.CurrentLocale)
		{
			PlayerHud.Instance.ShowLanguageChangeRestartMenu(true);
		}
	}

	/// <summary>
	/// Returns the saved locale, not the running one, so the list opens on the choice that takes
	/// effect after a restart.
	/// </summary>
	private string GetLocale()
	{
		return TextMachine.SavedLocale.name;
	}

	/// <summary>
	/// Localized names of the quick chats that are available now, in dictionary order. These become
	/// the rows of each quick chat slot list.
	/// </summary>
	private string[] GetQuickChatNames()
    {
        ChatManager chatManager = ChatPanel.Instance.chatManager;
        return SBConfig.Instance.QuickChatConfigs.configsByStringId.Where(it => 
            chatManager.IsQuickChatAvailable(it.Value)
        ).Select(it => TextMachine.GetQuickChat(it.Key)).ToArray();
    }

    /// <summary>
    /// Maps the chosen row back to a config key by running the same filter over the same
    /// dictionary. The index points at the right key only while the same quick chats are available
    /// as when the rows were built.
    /// </summary>
    private void SetQuickChatName(int rewiredAction, int idx)
    {
        ChatManager chatManager = ChatPanel.Instance.chatManager;
        string[] bindNames = SBConfig.Instance.QuickChatConfigs.configsByStringId.Where(it => 
            chatManager.IsQuickChatAvailable(it.Value)
        ).Select(it => it.Key).ToArray();

        InputManager.Instance.SetQuickChatForAction(rewiredAction, bindNames[idx]);
    }

    /// <summary>
    /// Turns the key bound to the action into the same localized text used for the rows, so the
    /// slot list opens on its current quick chat.
    /// </summary>
    private string GetQuickChatName(int rewiredAction)
    {
        return TextMachine.GetQuickChat(InputManager.Instance.GetQuickChatForAction(rewiredAction));
    }

    /// <summary>
    /// Casts the row index to SteerType, then rebuilds the top page so rows that depend on steering
    /// update.
    /// </summary>
    private void SetSteeringPref(int prefIndex)
	{
		GameClient.Instance.Preferences.Steer = (SteerType)prefIndex;
		PopulateMenu(menuStack.Peek());
    }

    private string GetSteeringPref()
	{
		return GameClient.Instance.Preferences.Steer.ToString();
	}

    /// <summary>
    /// Writes the joystick preference and rebuilds the top page. Because the value list is on top
    /// when this runs, the rebuild affects that list, and OnButtonCancel then rebuilds the parent.
    /// </summary>
    private void SetMainGunShootingPrefJoystick(int prefIndex)
    {
        GameClient.Instance.Preferences.MainGunShootingJoystick = (MainGunShootingType)prefIndex;
        PopulateMenu(menuStack.Peek());
    }

    private string GetMainGunShootingPrefJoystick()
    {
        return GameClient.Instance.Preferences.MainGunShootingJoystick.ToString();
    }

    private void SetMainGunShootingPrefKeyboard(int prefIndex)
    {
        GameClient.Instance.Preferences.MainGunShootingKeyboard = (MainGunShootingType)prefIndex;
        PopulateMenu(menuStack.Peek());
    }

    private string GetMainGunShootingPrefKeyboard()
    {
        return GameClient.Instance.Preferences.MainGunShootingKeyboard.ToString();
    }

	/// <summary>
	/// Eleven steps from 0 to 1 in tenths. Rows show 0 to 100 and setters store the step value.
	/// </summary>
	private static readonly float[] s_volumeSteps = new float[] { 0f, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1f };

	/// <summary>
	/// The step as a whole percent: 0.3 gives "30". The index argument is not used.
	/// </summary>
	private static string GetNameOfVolumeStep(int idx, float step)
	{
		return Mathf.RoundToInt(step * 100f).ToString();
	}

	private string GetUIVolume()
	{
		float vol = GameClient.Instance.Preferences.UIAudio;
		return GetVolumeName(vol);
	}

	private void SetUIVolume(int newVolIndex)
	{
		GameClient.Instance.Preferences.UIAudio = s_volumeSteps[newVolIndex];
	}

	private string GetMasterVolume()
	{
		float vol = GameClient.Instance.Preferences.MasterAudio;
		return GetVolumeName(vol);
	}

	private void SetMasterVolume(int newVolIndex)
	{
		GameClient.Instance.Preferences.MasterAudio = s_volumeSteps[newVolIndex];
	}

	private string GetWorldVolume()
	{
		float vol = GameClient.Instance.Preferences.GameAudio;
		return GetVolumeName(vol);
	}

	private void SetWorldVolume(int newVolIndex)
	{
		GameClient.Instance.Preferences.GameAudio = s_volumeSteps[newVolIndex];
	}

	private string GetMusicVolume()
	{
		float vol = GameClient.Instance.Preferences.MusicAudio;
		return GetVolumeName(vol);
	}

	private void SetMusicVolume(int newVolIndex)
	{
		GameClient.Instance.Preferences.MusicAudio = s_volumeSteps[newVolIndex];
	}

	/// <summary>
	/// Names a stored volume by the first step at or above it, so 0.45 shows as "50" and 0 as "0".
	/// The result matches a row name in the volume list.
	/// </summary>
	private string GetVolumeName(float vol)
	{
		for (int volIdx = 0; volIdx < s_volumeSteps.Length; volIdx++)
		{
			if (s_volumeSteps[volIdx] >= vol)
			{
				return GetNameOfVolumeStep(volIdx, s_volumeSteps[volIdx]);
			}
		}
		// A value above every step, which means above 1, is shown as its raw float text and
		// matches no row.
		return vol.ToString();
	}

	/// <summary>
	/// Opens the normal quest log with true as the second argument. The crafting log below passes
	/// false.
	/// </summary>
	private void OpenQuestLog()
	{
		PlayerHud.Instance.OpenQuestLog(QuestType.Normal, true);
	}

	private void OpenCraftingLog()
	{
		PlayerHud.Instance.OpenQuestLog(QuestType.Crafting, false);
	}

	private void OpenNexusSelection()
	{
		PlayerHud.Instance.OpenNexusSelection(OnNexusSelected, false);
	}

	/// <summary>
	/// Callback for the nexus selection window. A non-null pick leaves the options panel closed.
	/// </summary>
	private void OnNexusSelected(ServerHost nexus)
	{
		// null result when this closes means the user hit back
		if (nexus == null)
		{
			PlayerHud.Instance.ForceShowOptionsMenu();
		}
	}

	private void OpenUpcomingEvents()
	{
		PlayerHud.Instance.OpenUpcomingEvents(OnUpcomingEventSelected);
	}

	private void OnUpcomingEventSelected(int index)
	{
		// a negative result when this closes means the user hit back
		if (index < 0)
		{
			PlayerHud.Instance.ForceShowOptionsMenu();
		}
	}

	[SerializeField]
    private GameObject statsWindowPrefab;

	/// <summary>
	/// Opens the stats window from the serialized prefab and gives its control group a new focus
	/// layer, so input goes to it instead of this list.
	/// </summary>
	void OpenStatsWindow()
	{
		UGUIGenericLeftMenu basePanel = PlayerHud.Instance.OpenScrollingMenuPrefab(statsWindowPrefab);
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(basePanel.GetComponentInParent<UICoreControlGroup>(), false);
    }

    /// <summary>
    /// Row index to entry index for the page on screen. It is rebuilt by every PopulateMenu, and
    /// GetEntryAtItemIndex and OnCoreSelect check its length before using it.
    /// </summary>
    private int[] itemIndexToMenuIndex;
	#endregion Toggles and Dropdowns

	#region UICoreControl

	/// <summary>
	/// Mouse or pointer clicks on a row go through the same handler as the advance button.
	/// </summary>
	public override void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
	{
		base.OnCoreClick(obj, clickType, eventData);
		if (clickType == UICoreClickType.Main)
		{
			// obj.Index is the items.Count value given to the row's Setup in AppendEntry, so it
			// equals the row's index in items.
			HandleItemClick(obj.Index);
		}
	}

	/// <summary>
	/// Updates the advance and alternate button labels for the row just selected. Selections
	/// outside the map are ignored.
	/// </summary>
	public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
	{
		base.OnCoreSelect(obj, eventData);
		if (SelectedItemIndex < 0 || SelectedItemIndex >= itemIndexToMenuIndex.Length) { return; }

		MenuEntry entry = GetEntryAtItemIndex(SelectedItemIndex);
		if (entry == null) { return; }

		// The label comes from the row's Action. A Label row ends up in the exception branch of
		// GetActionTextSymbolFor.
		string textSym = GetActionTextSymbolFor(entry.Action);
		LeftMenu.AdvanceButtonText.text = TextMachine.GetUI(textSym);

		string altTextSym = GetAlternateTextSymbolFor(entry.Action);
		// Only rebind rows show the alternate button. It is hidden on every other row.
		if (altTextSym != null)
		{
			ShowAlternateButton();
			LeftMenu.AlternateButtonText.text = TextMachine.GetUI(altTextSym);
		}
		else
		{
			HideAlternateButton();
		}
	}

	#endregion UICoreControl

	#region IMenuEntryDescription


	/// <summary>
	/// Runs the action of the row at pressedItemIndex on the top page. Rows are rebuilt by whatever
	/// this starts, so it must not touch the old row afterwards except in the Toggle and
	/// BindControl branches, which do not rebuild.
	/// </summary>
	protected void HandleItemClick(int pressedItemIndex)
	{
		MenuEntry entry = GetEntryAtItemIndex(pressedItemIndex);
		if (entry == null) { return; }

		ActionType action = entry.Action;
		switch (action)
		{
			case ActionType.Button:
				entry.Callback();
				break;

			// Opens the value list whose ID equals the entry's ID. The current value string
			// selects the matching row, and a null value falls back to the first row.
			case ActionType.Dropdown:
				// Null when no submenu has this ID. PushMenu would then fail on newMenu.
				Submenu subData = FindSubmenuByID(entry.ID);
				string dropdownSelection = entry.FindDropdownSelection();
				if (dropdownSelection != null)
				{
					PushMenu(subData, dropdownSelection);
				}
				else
				{
					PushMenu(subData, SELECT_FIRST);
				}
				break;

			case ActionType.MoveToSubmenu:
				Submenu submenu = FindSubmenuByID(entry.ID);
				PushMenu(submenu, SELECT_FIRST);
				break;

			case ActionType.DropdownItem:
				// The row index equals the value's position in the list AddDropdowns built,
				// because every row of a value list is shown. Cancelling then pops the list and
				// rebuilds the parent, which reads the new value.
				entry.DropdownResult(pressedItemIndex);
				OnButtonCancel();
				break;

			case ActionType.Toggle:
				// The UI row is flipped first, and its new state is what gets written to the
				// preference, so the two cannot drift apart.
				UGUIToggleItem toggleItem = items[pressedItemIndex].GetComponent<UGUIToggleItem>();
				toggleItem.Toggle();
				SetToggleState(entry, toggleItem.IsToggled);
				// A toggle with this ID also tells the input manager that bindings changed.
				if (entry.ID == "enable_gamepad")
				{
					InputManager.Instance.OnReboundControls();
				}
				break;

			case ActionType.BindControl:
				// Starts listening for a new binding through the row's component. The row stays on
				// screen while it waits.
				UGUIRebindKeyItem rebindButton = items[pressedItemIndex].GetComponent<UGUIRebindKeyItem>();
				rebindButton.Rebind();
				break;

			default:
				// Label and Spacer rows and any unlisted action end here.
				throw new UnityException("unknown action type" + entry.Action + " on " + entry.ID);
		}
	}

	/// <summary>
	/// Linear search by ID with the first match winning, and null when none exists. Dropdown and
	/// MoveToSubmenu entries depend on their IDs being unique across menus.
	/// </summary>
	private Submenu FindSubmenuByID(string idToFind)
	{
		for (int menuIndex = 0; menuIndex < menus.Count; menuIndex++)
		{
			if (menus[menuIndex].ID == idToFind)
			{
				return menus[menuIndex];
			}
		}
		return null;
	}

	/// <summary>
	/// Localisation key for the advance button label on a row of this action type. Actions without
	/// a label throw.
	/// </summary>
	private string GetActionTextSymbolFor(ActionType actionToDescribe)
	{
		switch (actionToDescribe)
		{
			case ActionType.MoveToSubmenu:
			case ActionType.Button:
			case ActionType.Dropdown:
			case ActionType.DropdownItem:
				return "menu_select";

			case ActionType.Toggle:
				return "menu_toggle";

			case ActionType.BindControl:
				return "options_bind";

			default:
				throw new UnityException("unknown action" + actionToDescribe + " in menu " + menuStack.Peek().ID);
		}
	}

	/// <summary>
	/// Localisation key for the alternate button, or null when the row has no alternate action.
	/// Only rebind rows have one.
	/// </summary>
	private string GetAlternateTextSymbolFor(ActionType actionToDescribe)
	{
		switch (actionToDescribe)
		{
			case ActionType.BindControl:
			return "options_unbind";
		}
		return null;
	}

	#endregion

	/// <summary>
	/// Writes through the entry's setter. Toggles without a setter just flip on screen.
	/// </summary>
	private void SetToggleState(MenuEntry entry, bool isSet)
	{
		if (entry.SetToggle != null)
		{
			entry.SetToggle(isSet);
		}
	}

	/// <summary>
	/// False when the entry has no getter.
	/// </summary>
	private bool GetToggleState(MenuEntry entry)
	{
		return entry.GetToggle != null && entry.GetToggle();
	}

	/// <summary>
	/// Steering type of the local player's unit class from config. It gives Relative, with a
	/// warning, when any step of the lookup throws, for example when no unit exists yet.
	/// </summary>
	public SteerType GetActiveLocalPlaneSteeringTypeResolved()
	{
		try
		{
			PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
			UnitScript playerUnit = player.entity.GetComponent<UnitScript>();
			UnitConfig unitConfig = SBConfig.Instance.FindUnitConfig(playerUnit.playerClass);
			return unitConfig.steeringType;
		}
		catch (System.Exception)
		{
			// Note that this catch is not covering the assumption that the player unit is in fact a plane, so may break this behaviour if the UI is incorrect
			Jot.Warn("No active unit so we can not get the steering type for the option menu -> relative");
			return SteerType.Relative;
		}
	}

	/// <summary>
	/// Class id of the local player's unit, or null, with a warning, when any step throws.
	/// </summary>
	public string GetActiveLocalPlaneClassId()
	{
		try
		{
			PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
			UnitScript playerUnit = player.entity.GetComponent<UnitScript>();
			return playerUnit.playerClass.id;
		}
		catch (System.Exception)
		{
			// Note that this catch is not covering the assumption that the player unit is in fact a plane, so may break this behaviour if the UI is incorrect
			Jot.Warn("No active unit so we can not get the plane class id");
			return null;
		}
	}

	/// <summary>
	/// The steering the player has chosen for the current class. Default defers to the unit config,
	/// and Relative and Absolute are returned as they are.
	/// </summary>
	public SteerType GetActiveLocalPlanePreferredSteeringTypeResolved()
	{
		try
		{
			PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
			UnitScript playerUnit = player.entity.GetComponent<UnitScript>();

			PreferredSteerType preferredSteerType = GameClient.Instance.Preferences.GetPreferredSteerType(playerUnit.playerClass.id);
			switch (preferredSteerType)
			{
				case PreferredSteerType.Default:
                {
                    UnitConfig unitConfig = SBConfig.Instance.FindUnitConfig(playerUnit.playerClass);
				    return unitConfig.steeringType;
                }

				case PreferredSteerType.Relative:
				return SteerType.Relative;

				case PreferredSteerType.Absolute:
				return SteerType.Absolute;
			}

			// A PreferredSteerType value not handled above also falls back to the unit config.
			UnitConfig config = SBConfig.Instance.FindUnitConfig(playerUnit.playerClass);
			return config.steeringType;
		}
		catch (Exception)
		{
			// Note that this catch is not covering the assumption that the player unit is in fact a plane, so may break this behaviour if the UI is incorrect
			Jot.Warn("No active unit so we can not get the steering type for the option menu -> relative");
			return SteerType.Relative;
		}
	}

	/// <summary>
	/// Builds the "plane_steering_type_override" page with one PreferredSteerType list per player
	/// class that uses relative steering. Each row's value is that class's saved preference.
	/// </summary>
	private void CreateAndAddPlaneSteeringOverride()
	{
		Dictionary<string, PlayerClassConfig> playerClasses = SBConfig.Instance.GetPlayerClassConfigs();
		List<MenuEntry> entries = new List<MenuEntry>();

		foreach (KeyValuePair<string, PlayerClassConfig> each in playerClasses)
		{
			string playerClassId = each.Key;
			PlayerClassConfig playerClassConfig = each.Value;

			UnitConfig planeConfig = SBConfig.Instance.GetUnitConfig(playerClassConfig.planeName);
			if (planeConfig == null || planeConfig.steeringType != SteerType.Relative)
			{
				continue; // This class is not relative steer specific; we can't switch away from relative steering; the option doesn't exist.
			}

			string title = TextMachine.GetUI("options_menu_gamepad_steering_type_override");
			// For example, class "x" gets the list "plane_steering_type_override_x". The row and
			// its list share that ID so FindSubmenuByID can connect them.
			string dropdownIdForClass = ("plane_steering_type_override_" + playerClassId);

			// playerClassId is the foreach variable, which C# gives a new copy on each loop, so
			// each list writes its own class. The list title is the shared localized title.
			AddDropdowns(dropdownIdForClass, System.Enum.GetNames(typeof(PreferredSteerType)), delegate(int i, string r) { return r; }, delegate(int idx)
			{
				GameClient.Instance.Preferences.SetPreferredSteerType(playerClassId, (PreferredSteerType) idx);
			}, title);

			entries.Add(new MenuEntry
			{
				Title = title,
				ID = dropdownIdForClass,
				Action = ActionType.Dropdown,
				FindDropdownSelection = delegate()
				{
					return GameClient.Instance.Preferences.GetPreferredSteerType(playerClassId).ToString();
				}
			});
		}

		Submenu submenu;
		// Rows are sorted by Title. Every row here has the same title, so this sort does not
		// change which rows are present.
		menus.Add(submenu = new Submenu
		{
			ID = "plane_steering_type_override",
			Entries = entries.OrderBy(it => it.Title).ToList()
		});
	}

	private static string[] _localizedQualitySettings = null;

	/// <summary>
	/// Built once per process from QualitySettings.names and kept in a static. Later language
	/// changes do not update it until restart, which matches the restart prompt in SetLocale.
	/// </summary>
	private static string[] LocalizedQualitySettings
	{
		get
		{
			if (_localizedQualitySettings == null)
			{
				_localizedQualitySettings = new string[QualitySettings.names.Length];
				for (int qualityIndex = 0; qualityIndex < QualitySettings.names.Length; qualityIndex++)
				{
					string qualityVal = QualitySettings.names[qualityIndex];
					// The key is the level name in lower case with spaces turned into underscores,
					// so a level called "Very High" looks up "very_high". The untranslated name is
					// the fallback.
					string qualityId = qualityVal.ToLower().Replace(' ', '_');
					_localizedQualitySettings[qualityIndex] = TextMachine.GetQualityDescription(qualityId, qualityVal);
				}
			}
			return _localizedQualitySettings;
		}
	}

	private static string[] _localizedCursorLockModes = null;

	/// <summary>
	/// Localized names of GameClient.CursorLockModes in enum order, built once and kept in a
	/// static.
	/// </summary>
	private static string[] LocalizedCursorLockModes
	{
		get
		{
			if (_localizedCursorLockModes == null)
			{
				// Enum.GetNames returns a new array, so filling it in place below changes only
				// this cached copy.
				_localizedCursorLockModes = Enum.GetNames(typeof(GameClient.CursorLockModes));
				for (int i = 0; i < _localizedCursorLockModes.Length; i++)
				{
					_localizedCursorLockModes[i] = TextMachine.GetCursorLockModeDescription(_localizedCursorLockModes[i].ToLower(), _localizedCursorLockModes[i]);
				}
			}
			return _localizedCursorLockModes;
		}
	}

	/// <summary>
	/// Anti-aliasing sample counts offered in the list, with 0 meaning off.
	/// </summary>
	private static readonly int[] s_antialiasingLevels = new int[] { 0, 2, 4, 8 };

	/// <summary>
	/// Returns the localized "none" text for 0, otherwise text such as "4x MSAA".
	/// </summary>
	private static string AALevelName(int level)
	{
		return level != 0 ? level.ToString() + "x MSAA" : TextMachine.GetUI("generic_none");
	}

	/// <summary>
	/// When automatic adjustment is on, turns it off and rebuilds the top page with the calling row
	/// selected, so the autoAdjustQuality toggle redraws as off and focus stays on the row just
	/// changed.
	/// </summary>
	private void DisableAutomaticQualityAdjustment(string callingID)
	{
		if (GameClient.Instance.Preferences.AutoAdjustFramerate == 1)
		{
			AutomaticQualityAdjustment.Disable();
			RefreshSubmenu(callingID);
		}
	}

    /// <summary>
    /// Rewired category names read by CreateControlsRootMenuWithID. Spaces in a name become
    /// underscores in the page ID.
    /// </summary>
    private static readonly string[] s_controlCategoryNames = new string[] { "default", "UI", "inventory", "system" };
}
