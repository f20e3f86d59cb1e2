/*
 * Shows the local player's name, pilot rank and portrait on a card. Awake builds the text wrappers
 * before OnEnable runs. OnEnable subscribes to the HUD's record-changed event when a HUD exists,
 * then draws the current record at once, and OnDisable unsubscribes. Later records update the
 * text, but the portrait is built once and is not rebuilt for a different record.
 */
using System;
using UnityEngine;
using VeldeNia.Common;
using UnityEngine.UI;

internal class UGUIPilotIDCard : MonoBehaviour
{
	[SerializeField] private Text nameText;
	[SerializeField] private Text rankText;
	[SerializeField] private Transform portraitAnchor;
	[SerializeField] private float portraitScale = 14f;

	UpdatableText<string> nameLabel;
	UpdatableText<int> rankLabel;
	private Transform portraitInstance;

	private void Awake()
	{
		this.nameLabel = new UpdatableText<string>(this.nameText, string.Empty, "{0}");
		this.rankLabel = new UpdatableText<int>(this.rankText, 0, "{0}");
		// The rank label shows the result of TextMachine.GetPilotRank for the level, not the raw
		// number.
		this.rankLabel.ObjToString = TextMachine.GetPilotRank;
	}

	private void OnEnable()
	{
		if(PlayerHud.Instance != null)
		{
			PlayerHud.Instance.PlayerRecordChanged += new Action<PlayerRecord>(this.DisplayRecord);
		}
		this.DisplayRecord(GameClient.Instance.GetLocalPlayerRecord());
	}

	private void OnDisable()
	{
		if(PlayerHud.Instance != null)
		{
			// A new delegate for the same method and target still removes the earlier
			// subscription, since delegates compare by target and method.
			PlayerHud.Instance.PlayerRecordChanged -= new Action<PlayerRecord>(this.DisplayRecord);
		}
	}

	private void DisplayRecord(PlayerRecord playerToDisplay)
	{
		this.nameLabel.Value = playerToDisplay.playerData.playerName;
		this.rankLabel.Value = playerToDisplay.pilotLevel;
		
		Portrait portrait = playerToDisplay.GetPortraitOrNull();
		if(portrait != null && this.portraitInstance == null && PlayerHud.Instance != null)
		{
			// Instantiate the portrait
			this.portraitInstance = portrait.GetPortraitTransform(PlayerHud.Instance.portraitDatabase);
			// Passing false keeps the local values, so the next lines place, rotate and scale it
			// relative to the anchor.
			this.portraitInstance.SetParent(this.portraitAnchor, false);
			this.portraitInstance.localPosition = Vector3.zero;
			this.portraitInstance.localRotation = Quaternion.identity;
			this.portraitInstance.localScale = Vector3.one * this.portraitScale;
			// The layer is applied to all children so the whole portrait renders on the same UI
			// layer.
			this.portraitInstance.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);
		}
	}
}
