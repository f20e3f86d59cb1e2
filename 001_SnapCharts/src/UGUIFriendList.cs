/*
 * Drives the friends list panel: it builds rows for three categories (nearby, friends, recent)
 * inside a focus-managed scroll list and shows a pooled info panel beside the selected friend.
 * Init wires focus events, spawns the info panel, requests friend data and builds the list; Finish
 * must be called later to unsubscribe from the friend list and return the panel to the pool. The
 * list is rebuilt when the friend list changes, deferred to LateUpdate, and every 10 seconds while
 * the list lacks focus. Choosing a category toggles whether it is expanded. Choosing a friend
 * opens a context menu of actions that depend on that player's friend, mute, block and online
 * state.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using VeldeNia.Common;

public class UGUIFriendList : MonoBehaviour
{
	public Text Title;
	public RectTransform ListItemPrefab;
	public RectTransform ListCategoryPrefab;
	public RectTransform EmptyLabelPrefab;
	public RectTransform ContentRoot;
	public RectTransform FriendPanelPrefab;
	/// <summary>
	/// While a context menu is open, the info panel is moved here; its previous position is
	/// restored when the menu resolves.
	/// </summary>
	public Vector2 FriendPanelFlyoutPosition = new Vector2(636, -347);

	private RectTransform FriendPanelRect;
	private FriendInfoPanel FriendPanel;
	/// <summary>
	/// While true, HideInfoPanel does nothing, so the panel survives focus loss caused by the
	/// context menu. It is set in ChooseFriendItem and cleared by the menu callbacks.
	/// </summary>
	private bool preserveFriendPanel = false;

	public ListFocusManager FocusManager;
	public UGUIChillNavigation ChillNavigation;

	/// <summary>
	/// Row instances are reused by position across refreshes; RefreshList destroys only the
	/// surplus.
	/// </summary>
	private List<UGUIFriendListItem> listItems;
	private List<UGUIFriendListCategory> listCategories;
	private ScrollRect scrollRect;
	private bool doRefreshList = false;
	private RectTransform emptyLabel;
	private float lastRefreshedTime = 0;

	/// <summary>
	/// FocusManager and the row lists must be set up before the RefreshList call at the end, which
	/// reads and fills both.
	/// </summary>
	public void Init()
	{
		Title.text = TextMachine.GetUI("friend_list_title_friends");

		listItems = new List<UGUIFriendListItem>();
		listCategories = new List<UGUIFriendListCategory>();

		scrollRect = GetComponentInChildren<ScrollRect>();

		// Scrolling moves the info panel along with the selected row, or hides it once that row
		// leaves view.
		scrollRect.onValueChanged.AddListener(ScrollValueChanged);

		ChillNavigation.focusManager = FocusManager;
		FocusManager.ControlGroup = GetComponent<UICoreControlGroup>();
		FocusManager.OnClose += OnClose;
		FocusManager.OnChoose += OnChoose;
		FocusManager.OnAlternate += OnAlternate;
		FocusManager.OnTertiary += OnTertiary;
		FocusManager.OnBack += OnClose;
		FocusManager.OnSelect += OnSelect;
		FocusManager.OnBlur += HideInfoPanel;

		SetupInfoPanel();

		GameClient.Instance.friendList.RequestFriendData();
		GameClient.Instance.friendList.OnFriendsChanged += DoRefreshList;

		RefreshList();
	}

	private void ScrollValueChanged(Vector2 value)
	{
		RectTransform currentListItem = FocusManager.GetSelectedItem();

		if (currentListItem == null)
		{
			return;
		}
		SetInfoPanelPosition(currentListItem);
	}

	/// <summary>
	/// The item's y is converted into viewport space, with 0 at the top and minus the viewport
	/// height at the bottom. The item counts as visible if any part overlaps that range. Example:
	/// with a 400-high viewport, pivot 0.5 and a 50-high item at itemY -100, the bottom is -125 and
	/// the top is -75, so it is visible. At itemY 30 the bottom is 5, so it is not.
	/// </summary>
	private bool IsVisibleInScrollRect(RectTransform rect)
	{
		float itemY = rect.anchoredPosition.y + scrollRect.content.anchoredPosition.y;

		// Test the bottom edge of the button
		if (itemY - (1 - rect.pivot.y) * rect.sizeDelta.y < 0
			// Test the top edge of the button
			&& itemY + rect.pivot.y * rect.sizeDelta.y > -scrollRect.GetComponent<RectTransform>().sizeDelta.y)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Rows without friend data, such as category headers, and rows scrolled out of view hide the
	/// panel. Otherwise the panel sits 20 units right of the list and 200 below the row. Example: a
	/// list 600 wide with itemY -150 places it at (620, -350).
	/// </summary>
	private void SetInfoPanelPosition(RectTransform listItem)
	{
		if (FriendPanel == null || FriendPanelRect == null)
		{
			return;
		}

		float itemY = listItem.GetComponent<RectTransform>().anchoredPosition.y + scrollRect.content.anchoredPosition.y;

		var itemEntry = listItem.GetComponent<UGUIFriendListItem>();
		if (itemEntry == null || !IsVisibleInScrollRect(listItem))
		{
			HideInfoPanel();
			return;
		}

		var rpd = itemEntry.remotePlayerData;
		if (rpd == null)
		{
			return;
		}

		FriendPanel.gameObject.SetActive(true);

		RectTransform myTransform = GetComponent<RectTransform>();
		
		if (myTransform == null)
		{
			return;
		}

		FriendPanelRect.anchoredPosition = new Vector2(myTransform.sizeDelta.x + 20, -200 + itemY);

		FriendPanel.Show(rpd, FriendPanelRect.anchoredPosition.y);
	}

	public void OnSelect(int selectedIndex)
	{
		RectTransform currentListItem = FocusManager.GetSelectedItem();

		if (currentListItem == null)
		{
			return;
		}

		// Items of other kinds that remain in the focus manager hide the panel. Category rows
		// scroll into view and then also hide it, because they carry no friend data.
		if (currentListItem.GetComponent<UGUIFriendListItem>() != null ||
			currentListItem.GetComponent<UGUIFriendListCategory>() != null)
		{
			FocusManagerHelper.ScrollToSelected(this.scrollRect, this.scrollRect.content, currentListItem);
			SetInfoPanelPosition(currentListItem);
		}
		else
		{
			HideInfoPanel();
		}
	}

	public void OnClose()
	{
		PlayerHud.Instance.ShowFriendsList(false, true);
	}

	public void Finish()
	{
		// The friend list outlives this panel, so the handler must be detached here.
		GameClient.Instance.friendList.OnFriendsChanged -= DoRefreshList;

		CleanupInfoPanel();
	}

	private void SetupInfoPanel()
	{
		if (FriendPanel != null)
			return;

		// The panel is taken from the "UI" pool and parented beside this list, not inside it. The
		// prefab's scale is copied back after parenting, and the panel starts hidden until a
		// friend row is selected.
		Transform panelTransform = PathologicalGames.PoolManager.Pools["UI"].Spawn(FriendPanelPrefab);

		panelTransform.SetParent(transform.parent, false);

		panelTransform.localScale = FriendPanelPrefab.localScale;

		FriendPanelRect = panelTransform as RectTransform;
		FriendPanel = panelTransform.GetComponent<FriendInfoPanel>();
		FriendPanel.gameObject.SetActive(false);
	}

	private void CleanupInfoPanel()
	{
		if (FriendPanel == null)
			return;

		// Components on the panel get a Finish message before it returns to the pool.
		// DontRequireReceiver keeps this quiet when none handles it.
		FriendPanelRect.gameObject.BroadcastMessage("Finish", SendMessageOptions.DontRequireReceiver);

		FriendPanelRect.transform.SetParent(null);

		PathologicalGames.PoolManager.Pools["UI"].Despawn(FriendPanelRect);

		// Clearing both fields lets SetupInfoPanel spawn a fresh panel later.
		FriendPanel = null;
		FriendPanelRect = null;
	}

	private void HideInfoPanel()
	{
		// Kind of hacky, but we need to raise a context menu so don't destroy our friend
		// panel and instead just make it invisible.
		if (preserveFriendPanel)
			return;

		if (FriendPanel != null)
		{
			FriendPanel.gameObject.SetActive(false);
		}
	}

	public void OnChoose()
	{
		var curItem = FocusManager.GetSelectedItem();

		// A choice is ignored when the selected row is scrolled out of view.
		if (!IsVisibleInScrollRect(curItem))
			return;

		var listItem = curItem.GetComponent<UGUIFriendListItem>();
		if (listItem != null)
		{
			ChooseFriendItem(listItem.remotePlayerData);
			return;
		}

		var listCategoryItem = curItem.GetComponent<UGUIFriendListCategory>();
		if (listCategoryItem != null)
		{
			ChooseFriendCategory(listCategoryItem);
			return;
		}
	}

	private void ChooseFriendCategory(UGUIFriendListCategory category)
	{
		var friendList = GameClient.Instance.friendList;
		// The numbers follow the order in which RefreshList creates the categories: 0 nearby, 1
		// friends, 2 recent. Reordering those calls changes which flag a header toggles.
		switch (category.categoryNumber)
		{
			case 0:
				friendList.nearbyExpanded = !friendList.nearbyExpanded;
				break;
			case 1:
				friendList.friendsExpanded = !friendList.friendsExpanded;
				break;
			case 2:
				friendList.recentExpanded = !friendList.recentExpanded;
				break;
		}
		RefreshList();
	}

	private void ChooseFriendItem(RemotePlayerData selected)
	{
		if (selected == null)
			return;

		var friendList = GameClient.Instance.friendList;

		// Dirty, but we need the friend panel to stay open, make it invisible, and close
		// it when the context menu related to it closes.
		preserveFriendPanel = true;

		// Example: an online, unblocked, unmuted non-friend gets add, teleport, trade, mute, block
		// and report. A blocked, muted player gets only unmute, unblock and report.
		var options = new List<string>();
		var isFriend = friendList.IsFriendByAccountId(selected.accountId);
		var isOnline = selected.IsOnline(GameClient.Instance);
		var isMuted = friendList.IsMuted(selected.accountId);
		var isBlocked = friendList.IsBlocked(selected.accountId);

		if (isMuted)
			options.Add("friend_info_cmd_unmute");

		if (isBlocked)
			options.Add("friend_info_cmd_unblock");

		if (!isBlocked)
		{
			if (!isFriend)
			{
				options.Add("friend_info_cmd_add");
			}

			if (isOnline)
			{
				options.Add("friend_info_cmd_teleport");
				options.Add("friend_info_cmd_trade");
			}
			else if (!String.IsNullOrEmpty(selected.serverName) && selected.isJoinable)
			{
				options.Add("friend_info_cmd_join");
			}

			if (isFriend)
				options.Add("friend_info_cmd_remove");

			if (!isMuted)
				options.Add("friend_info_cmd_mute");

			options.Add("friend_info_cmd_block");
		}

		options.Add("friend_info_cmd_report");

		// The localized labels keep the same order as the keys, so the index the menu returns maps
		// straight back into options.
		var localizedOptions = new string[options.Count];
		for (int i = 0; i < options.Count; ++i)
		{
			localizedOptions[i] = TextMachine.GetUI(options[i]);
		}

		// The panel's position is captured before it moves to the flyout spot, so the callbacks
		// can put it back.
		var friendPanelPosition = FriendPanelRect.anchoredPosition;
		PlayerHud.Instance.ContextMenu.Open(TextMachine.GetUI("friend_info_cmd_title"), localizedOptions,
			(result) =>
			{
				// Only the report choice sets this, because it opens a second menu whose own
				// callback restores the panel.
				bool takeContro = false;
				// Any index outside the option list runs no action, but the panel is still
				// restored below.
				if ((int)result >= 0 && (int)result < options.Count)
				{
					string resultStr = options[(int)result];
					switch (resultStr)
					{
						case "friend_info_cmd_unmute": friendList.UnmutePlayer(selected.accountId); break;
						case "friend_info_cmd_unblock": friendList.UnblockPlayer(selected.accountId); break;
						case "friend_info_cmd_add": friendList.AddFriend(selected); break;
						case "friend_info_cmd_teleport":
							{
								PlayerHud.Instance.ShowFriendsList(false, true);
								TeleportTo(selected);
							}
							break;
						case "friend_info_cmd_trade":
							{
								PlayerHud.Instance.ShowFriendsList(false, true);
								TradeWith(selected);
							}
							break;
						case "friend_info_cmd_join":
							{
								PlayerHud.Instance.ShowFriendsList(false, true);
								JoinServer(selected);
							}
							break;
						case "friend_info_cmd_remove": friendList.RemoveFriend(selected); break;
						case "friend_info_cmd_mute": friendList.MutePlayer(selected.accountId); break;
						case "friend_info_cmd_block": friendList.BlockPlayer(selected.accountId); break;
						case "friend_info_cmd_report":
							{
								StartCoroutine(CoroOpenReportMenu(selected, friendPanelPosition));
								takeContro = true;
							}
							break;
					}
				}

				if (!takeContro)
				{
					preserveFriendPanel = false;
					if (FriendPanelRect != null)
						FriendPanelRect.anchoredPosition = friendPanelPosition;
				}
			});

		FriendPanelRect.anchoredPosition = FriendPanelFlyoutPosition;
	}

	private IEnumerator CoroOpenReportMenu(RemotePlayerData reportedUser, Vector2 friendPanelPosition)
	{
		// The report submenu opens one frame later, outside the first menu's result callback.
		yield return null;

		var subOptions = new List<string>();
		subOptions.Add("report_cmd_cheating");
		subOptions.Add("report_cmd_chat");
		subOptions.Add("report_cmd_other");
		var localizedSubOptions = new string[subOptions.Count];
		for (int i = 0; i < subOptions.Count; ++i)
		{
			localizedSubOptions[i] = TextMachine.GetUI(subOptions[i]);
		}

		PlayerHud.Instance.ContextMenu.Open(TextMachine.GetUI("report_cmd_title"), localizedSubOptions,
			(subResult) =>
			{
				if ((int)subResult >= 0 && (int)subResult < subOptions.Count)
				{
					string subResultStr = subOptions[(int)subResult];
					switch (subResultStr)
					{
						case "report_cmd_cheating":
							PlayerHud.Instance.ShowFriendsList(false, true);
							GameClient.Instance.abuseReporter.PrepareReport(reportedUser, "cheat");
							break;
						case "report_cmd_chat":
							PlayerHud.Instance.ShowFriendsList(false, true);
							GameClient.Instance.abuseReporter.PrepareReport(reportedUser, "chat");
							break;
						case "report_cmd_other":
							PlayerHud.Instance.ShowFriendsList(false, true);
							GameClient.Instance.abuseReporter.PrepareReport(reportedUser, "other");
							break;
					}
				}

				// The flag and the position are restored whatever was chosen in the submenu.
				preserveFriendPanel = false;
				if (FriendPanelRect != null)
					FriendPanelRect.anchoredPosition = friendPanelPosition;
			});
	}

	public void OnAlternate()
	{
	}

	public void OnTertiary()
	{
	}

	private RemotePlayerData GetSelectedPlayer()
	{
		RectTransform currentListItem = FocusManager.GetSelectedItem();
		if (currentListItem == null)
		{
			return null;
		}

		UGUIFriendListItem listItem = currentListItem.GetComponent<UGUIFriendListItem>();

		if (listItem == null || listItem.remotePlayerData == null)
		{
			return null;
		}

		return listItem.remotePlayerData;
	}

	/// <summary>
	/// The trade request names the target by unit short id, so it only means something while that
	/// unit exists. It is sent on the reliable channel.
	/// </summary>
	private void TradeWith(RemotePlayerData rpd)
	{
		if (rpd == null)
			return;


		// Send a trade request to the specified user.
		GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerInitiateSecureTrade(rpd.unitShortId));
	}

	private void TeleportTo(RemotePlayerData rpd)
	{
		if (rpd == null)
			return;

		// The target unit is resolved locally without a request. Nothing happens if it is not
		// loaded or there is no local player unit.
		var allEntitiesLookedUp = GameClient.Instance.EntHand._lookupUnitNoRequest(rpd.unitShortId);
		if (allEntitiesLookedUp == null)
			return;

		if (UnitScript.localPlayerUnitScript == null)
			return;

		UnitScript.localPlayerUnitScript.TeleportToObject(allEntitiesLookedUp.gameObject);
	}

	private void JoinServer(RemotePlayerData rpd)
	{
		if (rpd == null)
			return;

		if (UnitScript.localPlayerUnitScript == null)
			return;

		// Joining goes by account id rather than unit id, so it works for players on another
		// server.
		UnitScript.localPlayerUnitScript.TeleportToPlayerServer(rpd.accountId);
	}

	void ManageInput()
	{
		Player player = ReInput.players.GetPlayer(0);

		if (player != null)
		{
			if (player.GetButtonUp((int)GAME_ACTION.CANCEL) || player.GetButtonUp((int)GAME_ACTION.UICancel)/* mobile */)
			{
				PlayerHud.Instance.ShowFriendsList(false, true);
			}
            
            // The friends toggle closes the list only if no text field claims the key and global
            // input can be consumed. The focused UI must also be this object or one of its
            // ancestors. Because of the && order, input is consumed only after the text-field
            // check passes.
            if (player.GetButtonUp((int)GAME_ACTION.TOGGLE_FRIENDS) || player.GetButtonUp((int)GAME_ACTION.UI_FRIENDS) || player.GetButtonUp((int)GAME_ACTION.UI_ACCOUNTMENU)/* Mobile */)
            {
				if (!InputManager.Instance.DoesThisActionGetConsumedByInputField((int)GAME_ACTION.TOGGLE_FRIENDS) &&
					InputManager.Instance.CheckAndConsumeGlobalInput() &&
					UICoreFocusManager.Instance != null &&
					UICoreFocusManager.Instance.Focus != null)
				{
	                if (gameObject.HasParent(UICoreFocusManager.Instance.Focus.gameObject) ||
	                    gameObject == UICoreFocusManager.Instance.Focus.gameObject)
	                {
	                    PlayerHud.Instance.ShowFriendsList(false, true);
	                }
				}
            }
		}
	}

	public void Update()
	{

		ManageInput();

		var curTime = Time.time;
		// lastRefreshedTime starts at 0, so the first timed refresh comes once Time.time passes
		// 10. The timer never rebuilds the list while its control group has focus.
		if (curTime - lastRefreshedTime > 10 && !FocusManager.ControlGroup.HasFocus)
		{
			lastRefreshedTime = curTime;
			RefreshList();
		}
	}

	private void LateUpdate()
	{
		// Doing this late, because the NotifyComponenUpdated is coming asynchronously sometimes, and we need the comp before doing our refresh.
		if (doRefreshList)
			RefreshList();
		// Several OnFriendsChanged events within one frame collapse into a single refresh.
		doRefreshList = false;
	}

	private void DoRefreshList()
	{
		// Do it later.
		doRefreshList = true;
	}

	public void RefreshList()
	{
		var friendList = GameClient.Instance.friendList;

		// Clean up the existing list to a reasonable state.
		var oldListItems = new List<RectTransform>();
		// Items are walked from the end. Friend and category rows are removed, and any other item
		// is kept in its original order. Each pass either removes an item or adds one to the kept
		// list, so the computed index is always the last unvisited item. Example: [Header, Cat,
		// Row] leaves [Header].
		while (FocusManager.items.Count > oldListItems.Count)
		{
			var item = FocusManager.GetItemAtIndex(FocusManager.items.Count - oldListItems.Count - 1);
			if (item.GetComponent<UGUIFriendListCategory>() != null ||
				item.GetComponent<UGUIFriendListItem>() != null)
			{
				FocusManager.RemoveAndReturnItemAt(FocusManager.items.Count - oldListItems.Count - 1);
			}
			else
			{
				oldListItems.Insert(0, item);
			}
		}

		// The kept items are renumbered 0..n-1, because removing rows left gaps in their indices.
		for (int i = 0; i < oldListItems.Count; ++i)
		{
			var control = oldListItems[i].GetComponentInChildren<UICoreControl>();
			if (control != null)
			{
				control.Index = i;
			}
		}

		// Row counters run across all three sections, so the pooled rows are shared between
		// categories, not tied to any one of them.
		int nextFriend = 0;
		int nextCategory = 0;

		// Refresh the nearby category.
		s_tmpFriendResults.Clear();
		friendList.GetNearby(ref s_tmpFriendResults, 14f);
		var buttonText = String.Format(TextMachine.GetUI("friend_list_category_nearby"), s_tmpFriendResults.Count);
		nextCategory = RefreshCategory(nextCategory, buttonText, friendList.nearbyExpanded);

		if (friendList.nearbyExpanded)
		{
			nextFriend = RefreshFriendsSection(ref s_tmpFriendResults, nextFriend);
		}

		// Refresh the friends category.
		s_tmpFriendResults.Clear();
		friendList.GetFriends(ref s_tmpFriendResults);
		buttonText = String.Format(TextMachine.GetUI("friend_list_category_friends"), s_tmpFriendResults.Count);
		nextCategory = RefreshCategory(nextCategory, buttonText, friendList.friendsExpanded);

		if (friendList.friendsExpanded)
		{
			nextFriend = RefreshFriendsSection(ref s_tmpFriendResults, nextFriend);
		}

		// Refresh the recent list.
		s_tmpFriendResults.Clear();
		friendList.GetRecent(ref s_tmpFriendResults, 20);
		buttonText = String.Format(TextMachine.GetUI("friend_list_category_recent"), s_tmpFriendResults.Count);
		nextCategory = RefreshCategory(nextCategory, buttonText, friendList.recentExpanded);

		if (friendList.recentExpanded)
		{
			nextFriend = RefreshFriendsSection(ref s_tmpFriendResults, nextFriend);
		}

		// Cleanup the categories.
		while (listCategories.Count > nextCategory)
		{
			var item = listCategories[listCategories.Count - 1];
			listCategories.RemoveAt(listCategories.Count - 1);
			Destroy(item.gameObject);
		}

		// Cleanup the friends.
		while (listItems.Count > nextFriend)
		{
			var item = listItems[listItems.Count - 1];
			listItems.RemoveAt(listItems.Count - 1);
			Destroy(item.gameObject);
		}

		// Final Cleanup.
		FocusManager.ControlGroup.UpdateNavigation();
	}

	/// <summary>
	/// Reuses the header at this position or instantiates a new one. Its categoryNumber is set to
	/// its position, and the header is re-added to the focus manager under ContentRoot. Returns the
	/// next position.
	/// </summary>
	private int RefreshCategory(int categories, string title, bool expanded)
	{
		UGUIFriendListCategory item;
		if (listCategories.Count > categories)
		{
			item = listCategories[categories];
		}
		else
		{
			var itemRect = (RectTransform)Instantiate(ListCategoryPrefab);
			item = itemRect.GetComponent<UGUIFriendListCategory>();
			listCategories.Add(item);
		}
		item.Title = title;
		item.ExpandState(expanded);
		item.categoryNumber = categories;
		FocusManager.AddItem(item.GetComponent<RectTransform>(), ContentRoot);
		categories++;

		return categories;
	}

	/// <summary>
	/// Null entries and the local player's own unit are skipped. Each remaining player fills the
	/// next pooled row and is re-added to the focus manager. Returns the running row count.
	/// </summary>
	private int RefreshFriendsSection(ref List<RemotePlayerData> s_tmpFriendResults, int friends)
	{
		foreach (var rpd in s_tmpFriendResults)
		{
			if (rpd == null) continue;
			if (UnitScript.localPlayerUnitScript != null &&
				rpd.unitShortId == UnitScript.localPlayerUnitScript.shortId)
			{
				// Not interested in seeing yourself.
				continue;
			}
			UGUIFriendListItem item;
			if (listItems.Count > friends)
			{
				item = listItems[friends];
			}
			else
			{
				var itemRect = (RectTransform)Instantiate(ListItemPrefab);
				item = itemRect.GetComponent<UGUIFriendListItem>();
				listItems.Add(item);
			}

			item.SetPlayerData(rpd);

			FocusManager.AddItem(item.GetComponent<RectTransform>(), ContentRoot);
			friends++;
		}

		return friends;
	}

	public void Clear()
	{
		FocusManager.Clear(true);
	}

    /// <summary>
    /// One static buffer serves every instance and each category query. RefreshList clears it
    /// before each query.
    /// </summary>
    static List<RemotePlayerData> s_tmpFriendResults = new List<RemotePlayerData>(20);
}
