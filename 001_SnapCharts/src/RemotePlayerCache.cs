/*
 * Keeps client-side data about other players, keyed by account id and filled from server replies
 * passed to ReceivePlayerData. GetPlayerData returns what is cached and may send a new request
 * through RefreshPlayerData. A new request goes out when nothing is cached and none is pending,
 * when a pending request is older than 2.5 seconds, or when the cached player's unit can no longer
 * be looked up. Receiving data clears the pending entry and raises OnCacheChanged.
 * UpdatePlayerUnit also raises OnCacheChanged, but only when a cached player's unit or plane class
 * changes.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class RemotePlayerData
{
	public int unitShortId;
	public GeneralID accountId;
	public string playerName;
	public bool isAdmin;
	public int lastSeenPlaneLevel;
	public string lastSeenPlaneClass;
	public Pilot pilot;
	public Inventory.StandardInventory stdInv;
	public string serverName;           // If we have this, and isJoinable, let's display a join option.
	public bool isJoinable;             // If true, the remote player is in a state that we can allow people to join them.
	
	public string GetLabelWithFlair(UnitScript unitScript)
	{
		string flairColor = SBConfig.Instance.GetGlobalConfig().flairColor;
		string flairColorLevel = SBConfig.Instance.GetGlobalConfig().flairColorPilotLevel;

		string label = unitScript.GetLabelText ();
		label = label.Replace ("<", "<b></b>");

		if (String.IsNullOrEmpty(label))
			return String.Empty;

		// Determine whether the player is the local player.
		PlayerRecord localPlayer = GameClient.Instance.GetLocalPlayerRecord();
		bool isLocal = localPlayer != null && localPlayer.entity != null && unitScript.shortId == localPlayer.entity.shortId;

		// The level is shown when the global display setting allows it, and always on the local
		// player's own label.
		bool showPlaneLevel = UnitStatsDisplay.ShowPlaneLevel() || isLocal;

		// Admins always get flair, picking the no-level text when levels are hidden. Non-admins
		// get flair only when the level is shown, so a non-admin with levels hidden gets an empty
		// string here.
		string flair = String.Empty;
		if (this.isAdmin)
		{
			flair = TextMachine.FormatSafeUI(!showPlaneLevel? "player_label_admin_no_level" : "player_label_admin", this.lastSeenPlaneLevel, flairColor);
		}
		else if (showPlaneLevel)
		{
			flair = TextMachine.FormatSafeUI("player_label", this.lastSeenPlaneLevel, flairColor);
		}
		// The rank is appended whatever branch ran above, so with this setting on, pilot must not
		// be null.
		if (SBConfig.Instance.GetGlobalConfig().showRankInNamesOnPlane)
		{
			flair += TextMachine.FormatSafeUI("col", this.pilot.level, flairColorLevel);
		}
		return label + flair;
	}

	/// <summary>
	/// Uses a lookup that does not trigger a unit request, so an unknown unit just counts as
	/// offline.
	/// </summary>
	public bool IsOnline(GameBase gameBase)
	{
		return gameBase.EntHand._lookupUnitNoRequest(unitShortId) != null;
	}

	public override string ToString()
	{
		return string.Format("RemotePlayer({0}, {1}, {2}, {3}, {4})", accountId, playerName, unitShortId, lastSeenPlaneLevel, GetHashCode());
	}
}

public class RemotePlayerCache
{
	public event Action<RemotePlayerData> OnCacheChanged; // Client has received new data about a remote player.

	private GameBase gameBase;

	private Dictionary<GeneralID, RemotePlayerData> cachedPlayerInfo = new Dictionary<GeneralID, RemotePlayerData>();
	/// <summary>
	/// Maps each account id to the realtime at which its last request was sent. The entry is
	/// removed on receipt or by StopRequestingThisPlayersData.
	/// </summary>
	private Dictionary<GeneralID, float> pendingPlayerInfoRequests = new Dictionary<GeneralID, float>();

	public RemotePlayerCache(GameBase gameBase)
	{
		this.gameBase = gameBase;
	}

	public bool HasPlayerData(GeneralID accountId)
	{
		return cachedPlayerInfo.ContainsKey(accountId);
	}

	private float Clock()
	{
		// Unity's realtimeSinceStartup is not scaled by Time.timeScale, so the retry window is
		// measured in real seconds.
		return Time.realtimeSinceStartup;
	}

	public RemotePlayerData GetPlayerData(GeneralID accountId)
	{
		float now = Clock();

		float requestTime;
		var alreadyRequesting = pendingPlayerInfoRequests.TryGetValue(accountId, out requestTime);

		var data = cachedPlayerInfo.GetDefault(accountId);
		// Example: a request is sent at 10.0. A call at 11.0 does not resend, because 10.0 is not
		// below 8.5. A call at 13.0 resends, because 10.0 is below 10.5. A cached but offline
		// player is refreshed on every call.
		if ((alreadyRequesting && requestTime < now - 2.5f) ||
		    (!alreadyRequesting && data == null) || (data != null && !data.IsOnline(gameBase)))
		{
			RefreshPlayerData(accountId);
		}
		// The request is answered later, so this returns the old cached entry, or null when none
		// exists yet.
		return cachedPlayerInfo.GetDefault(accountId);
	}

	public void ReceivePlayerData(RemotePlayerData remotePlayerData)
	{
		if (remotePlayerData == null)
			return;

		var accountId = remotePlayerData.accountId;

		Jot.Msg("rpd", "Receiving remote player data", this.GetHashCode(), remotePlayerData, cachedPlayerInfo.GetDefault(accountId));

		// An update with level 0 keeps the portrait from the previously cached pilot instead of
		// losing it.
		if (remotePlayerData.lastSeenPlaneLevel == 0 && cachedPlayerInfo.ContainsKey(accountId) && remotePlayerData.pilot != null)
		{
			var cachedData = cachedPlayerInfo[accountId];
			if (cachedData.pilot != null)
				remotePlayerData.pilot.portrait = cachedData.pilot.portrait;
		}

		// The whole object is replaced, so callers still holding the old instance will not see
		// later in-place changes.
		cachedPlayerInfo[accountId] = remotePlayerData;
		pendingPlayerInfoRequests.Remove(accountId);

		if (OnCacheChanged != null)
		{
			OnCacheChanged(remotePlayerData);
		}
	}

	public void StopRequestingThisPlayersData(GeneralID accountId)
	{
		Jot.Msg("rpd", "Stop requesting player data", this.GetHashCode(), accountId, cachedPlayerInfo.GetDefault(accountId));

		pendingPlayerInfoRequests.Remove(accountId);
	}

	/// <summary>
	/// Only players that are already cached are updated. The stored object is changed in place, and
	/// listeners are told only when the unit id or plane class actually changed.
	/// </summary>
	public void UpdatePlayerUnit(GeneralID accountId, UnitScript playerUnit)
	{
		if (!cachedPlayerInfo.ContainsKey(accountId))
			return;
		if (playerUnit == null || playerUnit.playerClass == null)
			return;

		var remotePlayerData = cachedPlayerInfo[accountId];

		Jot.Msg("rpd", "UpdatePlayerUnit", this.GetHashCode(), accountId, playerUnit.shortId, playerUnit.playerClass.id, playerUnit, remotePlayerData);
		if (remotePlayerData.unitShortId != playerUnit.shortId || remotePlayerData.lastSeenPlaneClass != playerUnit.playerClass.id)
		{
			remotePlayerData.unitShortId = playerUnit.shortId;
			remotePlayerData.lastSeenPlaneClass = playerUnit.playerClass.id;

			if (OnCacheChanged != null)
			{
				OnCacheChanged(remotePlayerData);
			}
		}
	}

	public void RefreshPlayerData(GeneralID accountId)
	{
		Jot.Msg("rpd", "Refreshing remote player data", accountId);
		// The timestamp is stored even when nothing can be sent, so GetPlayerData keeps retrying
		// every 2.5 seconds until a peer exists.
		pendingPlayerInfoRequests[accountId] = Clock();

		// Might be null, if this is pre-login in which case just stop.
		if (gameBase != null && gameBase.LocalPeer != null)
		{
			// The request goes on the unreliable channel. A lost request is sent again by
			// GetPlayerData once its pending entry is older than 2.5 seconds.
			gameBase.LocalPeer.SendToServer(ChannelIndex.Unreliable, GeneratedDispatcher.Pack_ServerRequestRemotePlayerData(accountId));
		}
	}

	public void ClearCache(GeneralID accountId)
	{
		Jot.Msg("rpd", "Clearing cache", this.GetHashCode(), accountId);
		// Only the cached data is dropped. A pending request for this account stays recorded.
		cachedPlayerInfo.Remove(accountId);
	}

	public Dictionary<GeneralID, RemotePlayerData> GetCachedPlayers()
	{
		// Returns the live dictionary, not a copy, so changes made by callers change the cache
		// itself.
		return cachedPlayerInfo;
	}

	public void ClearShortIds()
	{
		Jot.Msg("rpd", "Clear shortIds");
		foreach (var p in cachedPlayerInfo)
			p.Value.unitShortId = 0;
	}

	public RemotePlayerData GetPlayerByName(string name)
	{
		if (name == null)
			return null;

		foreach (var p in cachedPlayerInfo)
		{
			var player = p.Value;
			if (player == null)
				continue;
			// An exact match is tried first, then a case-insensitive one. The first hit in
			// dictionary enumeration order wins.
			if (player.playerName == name ||
			    player.playerName.ToLower() == name.ToLower())
			{
				return player;
			}
		}
		return null;
	}

	public int GetPlayerShortIdByName(string name)
	{
		var player = GetPlayerByName(name);
		// Returns 0 when no cached player has this name.
		if (player != null)
			return player.unitShortId;
		else
			return 0;
	}
}
