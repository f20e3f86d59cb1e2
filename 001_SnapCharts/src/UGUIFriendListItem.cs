/*
 * Fills one friend-list row from a RemotePlayerData: a title made from the player's name and
 * status, and a portrait parented into the row. SetPlayerData skips all work when handed the same
 * record object again. Otherwise it hands the previous portrait back through Portrait before
 * building a new one, so the row keeps at most one portrait transform at a time. StatusOf is
 * static and needs no row instance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Smooth.Pools;
using VeldeNia.Common;

internal class UGUIFriendListItem : UGUIBase
{

	public RemotePlayerData remotePlayerData = null;

	[SerializeField] Text title;
	[SerializeField] RectTransform portraitHolder;
	Transform portraitTransform = null;

	public string Title {
		get {
			return title.text;
		}
		set {
			title.text = value;
		}
	}

	public void SetPlayerData(RemotePlayerData rpd, float distanceFromPlayer = -1)
	{
        if (rpd == remotePlayerData &&
            rpd.unitShortId == remotePlayerData.unitShortId)
        {
            //leave, we're the same.
            return;
        }

		Jot.Msg("rpd", "Player Is Online", rpd.IsOnline(GameClient.Instance), rpd);
		Title = string.Format(TextMachine.GetUI("friend_list_item_format"), rpd.playerName, StatusOf(rpd));
        remotePlayerData = rpd;

        // Hand the old portrait back before SetupPortrait overwrites portraitTransform, or the
        // earlier transform would no longer be reachable from this row.
        if (portraitTransform != null) {
            Portrait.PutPortraitTransform(portraitTransform);
			portraitTransform = null;
		}

        SetupPortrait(rpd);
	}

	/// <summary>
	/// Where the player plays, as its row and the panel beside it show it: online here, on which
	/// server, or offline.
	/// </summary>
	public static string StatusOf(RemotePlayerData rpd)
	{
		// Online wins over any server name. A null or empty server name means offline. Otherwise a
		// dungeon name is looked up for the whole server name, then for its last '_' segment (e.g.
		// "a_b_c" is retried as "c"), and finally the raw server name is used.
		string titleString = rpd.serverName;

		if (rpd.IsOnline(GameClient.Instance)) {
			titleString = TextMachine.GetUI("friend_list_item_online");
		} else if (rpd.serverName == null || rpd.serverName == string.Empty)
		{
			titleString = TextMachine.GetUI("friend_list_item_offline");
		} else {
			string mapNameTextKey = TextMachine.GetDungeonNameOrNull(rpd.serverName);

			// fallback!
			if (mapNameTextKey == null && rpd.serverName.Contains("_")) {
				string[] serverNameSplit = rpd.serverName.Split('_');
				mapNameTextKey = TextMachine.GetDungeonNameOrNull(serverNameSplit[serverNameSplit.Length - 1]);
			}

			if (mapNameTextKey == null) {
				mapNameTextKey = rpd.serverName;
			}

			titleString = string.Format(TextMachine.GetUI("friend_list_item_server"), mapNameTextKey);
		}

		return titleString;
	}

    void SetupPortrait(RemotePlayerData rpd) {
		Portrait portraitInfo = rpd.pilot.portrait;

		portraitTransform = portraitInfo.GetPortraitTransform(PlayerHud.Instance.portraitDatabase);
		portraitTransform.SetParent(portraitHolder, false);
		portraitTransform.localPosition = Vector3.zero;
		portraitTransform.localRotation = Quaternion.identity;
		// Portrait scale follows the holder's height at 520/2560 of it; e.g. a holder 128 high
		// gives a scale of 26.
		portraitTransform.localScale = Vector3.one * (520.0f / 2560.0f * portraitHolder.sizeDelta.y);
		portraitTransform.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);
	}

}
