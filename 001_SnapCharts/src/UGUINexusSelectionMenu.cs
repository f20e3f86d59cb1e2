/*
 * Shows nexus servers in a left menu list and reports the chosen one through OnCompleted. Init
 * wires the select and choose handlers, builds the list from the client's cached nexus list and,
 * unless modal, requests a fresh copy. Update requests a new copy again once nextRefreshTime
 * passes, and isRefreshing blocks overlapping requests. RefreshUI filters and ranks the servers,
 * rebuilds one row per server and restores a selection. Choosing a server that isn't full records
 * it as preferred and, outside modal use, sends the player to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using VeldeNia.Common;

using Allera;

public class UGUINexusSelectionMenu : UGUILeftMenuList {

	/// <summary>
	/// Invoked with null on cancel and with the chosen server on choose.
	/// </summary>
	public Action<ServerHost> OnCompleted;

	public RectTransform ListItemPrefab;


	// Behavior Flags
	private bool isModalProcess = false; // allow back/cancel menu or forbid?

	private bool isRefreshing = false;
	private float nextRefreshTime = 0f;
	private const float refreshTime = 30f;


	/// <summary>
	/// The cached list is shown first so the menu is filled at once. Modal use hides cancel and
	/// skips the immediate fetch, though Update still refreshes once refreshTime elapses.
	/// </summary>
	public void Init(UGUIGenericLeftMenu leftMenu, bool modal) {
		base.Init (leftMenu);
		this.isModalProcess = modal;

		OnChoose += this.ChooseImpl;
		OnSelect += this.SelectImpl;
		LeftMenu.TitleText = TextMachine.GetUI("nexus_selection_title");
		LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("nexus_selection_advance");
		LeftMenu.AdvanceButton.gameObject.SetActive( false );
		
		LeftMenu.CancelButtonText.text = TextMachine.GetUI("nexus_selection_back");
		if (isModalProcess) {
			HideCancelButton();
		}

		string connProcID = GameClient.Instance != null ? GameClient.Instance.ConnectedServerProcId : null;
		string preferProcID = GameClient.Instance != null ? GameClient.Instance.GetPreferredNexusProcId() : null;

		RefreshUI(connProcID, preferProcID);
		this.isRefreshing = false;
		this.nextRefreshTime = Time.realtimeSinceStartup + refreshTime;

		if (!isModalProcess) { // initiate a fresh copy of the servers
			RefreshList(connProcID, preferProcID);
		}
	}
	
	public override void OnButtonAdvance() {
		if (isBeingPutAway) {
			return;
		}
		base.OnButtonAdvance();
	}
	
	/// <summary>
	/// In modal use cancel is ignored, so the menu closes only by choosing a server.
	/// </summary>
	public override void OnButtonCancel() {
		if (isBeingPutAway) {
			return;
		}
		if (isModalProcess) {
			return;
		}
		if (OnCompleted != null) {
			OnCompleted(null);
		}
		PutSelfAway();
		base.OnButtonCancel();
	}

	/// <summary>
	/// True when there is no client instance, or when its connected server role is Nexus.
	/// </summary>
	public static bool CanSwitchToOtherNexus() {
		// if we are on a nexus, we can switch to another one
		bool isConnectedToNexus = GameClient.Instance == null || (GameClient.Instance.ConnectedServerRole == ServerRole.Nexus);

		return isConnectedToNexus;
	}

	private ServerHost GetNexus(int itemIndex) {
		RectTransform itemTransform = GetItemAtIndex(itemIndex);
		if (itemTransform == null) {
			return null;
		}
		UGUINexusSelectionListItem listItem = itemTransform.GetComponent<UGUINexusSelectionListItem>();
		if (listItem == null) {
			return null;
		}

		return listItem.Nexus;
	}

	private ServerHost GetSelectedNexus() {
		return GetNexus(SelectedItemIndex);
	}

	/// <summary>
	/// Advance is shown only when the selected row has a server that isn't full, judged by
	/// playersConnected.
	/// </summary>
	public void SelectImpl(int selectedIndex) {
		ServerHost listItemData = GetNexus(selectedIndex);
		if (listItemData == null) {
			LeftMenu.AdvanceButton.gameObject.SetActive( false );
			return;
		}
		bool isFull = listItemData.playersConnected >= listItemData.playersMax;
		LeftMenu.AdvanceButton.gameObject.SetActive( !isFull );
	}

	public void ChooseImpl() {
		ServerHost listItemData = GetSelectedNexus();
		if (listItemData == null ) {
			return;
		}
		bool isFull = listItemData.playersConnected >= listItemData.playersMax;
		if (isFull) {
			return;
		}

		PutSelfAway();

		// Without a client instance, or outside modal use when not on a nexus, only the warning is
		// logged, but OnCompleted still fires.
		if (GameClient.Instance != null && (isModalProcess || CanSwitchToOtherNexus())) {
			GameClient.Instance.SetPreferredNexusProcId(listItemData.procId);
			// In modal use only the preference is stored, and the player is moved only when the
			// target is a different process.
			if (!isModalProcess && listItemData.procId != GameClient.Instance.ConnectedServerProcId) {
				GameClient.Instance.SendPlayerToOtherNexus(listItemData.procId);
			}
		} else {
			Jot.Warn("Direct nexus connect is only supported from a nexus or during login");
		}

		if (OnCompleted != null) {
			OnCompleted(listItemData);
		}

	}

	protected override void Update() {
		base.Update();

		if (this.nextRefreshTime <= Time.realtimeSinceStartup ) {
			RefreshList();
		}
	}



	/// <summary>
	/// Periodic refreshes from Update pass no ids, so after them the selection falls back to the
	/// previous selection or the first row.
	/// </summary>
	private void RefreshList(string connectedProcId = null, string preferredProcId = null) {
		if (isRefreshing) {
			return;
		}
		// Setting the time to twice refreshTime keeps Update from calling here every frame while
		// the request is pending. A successful callback resets it to one refreshTime.
		nextRefreshTime = Time.realtimeSinceStartup + refreshTime * 2f; // don't try to refresh again in twice that time if we freeze this time...

		if (GameClient.Instance != null) {
			isRefreshing = true;
			GameClient.Instance.RefreshNexusList((bool success) => {
				// Once the menu's ControlGroup is gone, the callback returns without touching the
				// UI, isRefreshing or the timer.
				if (this.ControlGroup == null) {
					return;
				}
				if (success) {
					RefreshUI(connectedProcId, preferredProcId);
				}
				isRefreshing = false;
				nextRefreshTime = Time.realtimeSinceStartup + refreshTime;
				
			});
		}
	}


	/// <summary>
	/// Length of the shared leading run of characters, for example 3 for "EU.DE" and "EU.FR", or 0
	/// when either string is null.
	/// </summary>
	private int CountCommonPrefix( string a, string b ) {
		if (a == null || b == null) {
			return 0;
		}
		int maxLen = Mathf.Min(a.Length, b.Length);
		int count = 0;
		for (int i = 0; i < maxLen; ++i) {
			if (a[i] != b[i]) {
				break;
			}
			++count;
		}
		return count;
	}

	/// <summary>
	/// The current selection is read before ClearWidgets, so it can be restored after the rebuild.
	/// </summary>
	private void RefreshUI(string connectedProcId = null, string preferredProcId = null) {
		ServerHost curListItemData = GetSelectedNexus();

		ClearWidgets();
		List<ServerHost> nexusList = new List<ServerHost>();

		if (GameClient.Instance != null && GameClient.Instance.KnownNexusList != null) {
			nexusList.AddRange(GameClient.Instance.KnownNexusList);
		}

		//	protocol version			"319"
		int protocolHash = "319".GetHashCode();

		float desiredFillRate = 0.75f;

		// Keeps servers that are ready, not closing, have addresses and a matching protocol
		// version hash. It orders servers with room first, then by a longer region prefix shared
		// with the client's region, then by descending fill score, then by procName and procId.
		var filteredList = nexusList
			.Where( it => it.isReadyAndNotClosing && it.ips != null && it.ips.Length > 0 && it.protocolVersion.GetHashCode() == (protocolHash))
			.OrderBy(it => it.PlayersConnectedOrInFamily < it.playersMax ? 0 : 1 )
			.ThenByDescending(it => CountCommonPrefix(it.region, GameClient.Instance.Region))
			.ThenByDescending(it => {
				// Fill scores peak at 0.75. For example, fill 0.5 scores 0.667, 0.75 scores 1.0,
				// 0.8 scores 1 − 0.05/0.15 = 0.667 and 0.9 scores 0. Each connection error for the
				// server subtracts 0.2.
				float fillRate = it.PlayersConnectedOrInFamily / (float)(it.playersMax);
				float bonus = GameClient.Instance == null ? 0f : (GameClient.Instance.GetServerConnectionErrors(it) * 0.2f);

				if (fillRate <= desiredFillRate) {
					// higher fill rate is better
					return (fillRate / desiredFillRate) - bonus;
				}
				// deduct the amount over desiredFillRate from top of scale...
				return 1.0f - ((fillRate - desiredFillRate) / (0.9f - desiredFillRate)) - bonus;

			})
			.ThenBy(it => it.procName)
			.ThenBy(it => it.procId);

		int selectedItemIdx = -1;
		int connectedItemIdx = -1;
		int preferredItemIdx = -1;
		var itemIdx = 0;
		foreach (var nexus in filteredList) {
			RectTransform itemPrefab = Instantiate(ListItemPrefab);
			UGUINexusSelectionListItem nexusListItem = itemPrefab.GetComponent<UGUINexusSelectionListItem>();
			items.Add(itemPrefab);
			// The first row in ranked order is marked recommended.
			nexusListItem.Setup(index: itemIdx, nexus: nexus, recommended: itemIdx == 0);

			itemPrefab.SetParent(LeftMenu.ScrollContent, false);
			if (curListItemData != null && nexus.procId == curListItemData.procId) {
				selectedItemIdx = itemIdx;
			}
			if (nexus.procId == connectedProcId) {
				connectedItemIdx = itemIdx;
			}
			if (nexus.procId == preferredProcId) {
				preferredItemIdx = itemIdx;
			}

			itemIdx++;
		}

		// Selection precedence is the previously selected server, then the connected one, then the
		// preferred one, otherwise row 0.
		if (curListItemData != null && selectedItemIdx >= 0) {
			SelectItemAtIndex(selectedItemIdx);
		} else if (connectedItemIdx >= 0) {
			SelectItemAtIndex(connectedItemIdx);
		} else if (preferredItemIdx >= 0) {
			SelectItemAtIndex(preferredItemIdx);
		} else {
			SelectItemAtIndex(0);
		}
		UpdateNavigation();
	}
}

internal class UGUINexusSelectionListItem : UGUIBase {

	[SerializeField] private TMP_Text title = null;
	[SerializeField] private TMP_Text info = null;

	[SerializeField] private Color colorNormal;
	[SerializeField] private Color colorRecommended;
	[SerializeField] private Color colorFull;

	[HideInInspector] public ServerHost Nexus = null;

	/// <summary>
	/// Title color precedence is recommended, then full, then normal. Here fullness counts
	/// PlayersConnectedOrInFamily.
	/// </summary>
	public void Setup(int index, ServerHost nexus, bool recommended) {
		base.Setup(index, null);
		Nexus = nexus;

		bool isFull = nexus.PlayersConnectedOrInFamily >= nexus.playersMax;

		title.text = nexus.procName;
		title.color = recommended ? colorRecommended : (isFull ? colorFull : colorNormal);

		string playerCount;
		if (isFull) {
			playerCount = TextMachine.GetUI("nexus_selection_item_info_full");
		} else {
			playerCount = TextMachine.FormatSafeUI("nexus_selection_item_info_players", new object[] { nexus.PlayersConnectedOrInFamily, nexus.playersMax });
		}

		string info = playerCount;
		// The region suffix is omitted when the region is empty or equal to "UN.UN".
		if (!String.IsNullOrEmpty(nexus.region) && nexus.region != "UN.UN") {
			info = info + " [" + TextMachine.GetRegion(nexus.region) + "]";
		}

		if (recommended) {
			info = info + TextMachine.GetUI("nexus_selection_item_info_recommended");
		}
		this.info.text = info;
	}
}
