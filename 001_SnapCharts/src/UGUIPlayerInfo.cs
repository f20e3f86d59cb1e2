/*
 * Drives a player info panel from a PlayerRecord. Sync copies plane level and XP progress, armor
 * and steam from the player's entity, rank badges, and then either currencies or skills depending
 * on the connected server role. Awake must run before Sync, because it builds the UpdatableText
 * and UpdatableTwo wrappers that Sync writes to and subscribes to messenger events. The "welcome",
 * "update_plane_xp_boost" and "update_buffs" messages all end in UpdateBuffs for the local
 * player's record, which rebuilds the buff widgets from the "UI" spawn pool.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CodeStage.AntiCheat.ObscuredTypes;
using DarkTonic.MasterAudio;
using PathologicalGames;
using VeldeNia;
using VeldeNia.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// All the UI for displaying player info, versions for the hud and the leaderboard.
public class UGUIPlayerInfo : MonoBehaviour {
	public Text planeLevelField;
	public Text planeXpField;
	public Text armorField;
	public Text steamField;
	public Text planeXpLabel;
	public Text armorLabel;
	public Text steamLabel;
	public ProgressBarFilled experienceProgressBar;
	public ProgressBarFilled armorProgressBar;
	public ProgressBarFilled steamProgressBar;
	// Using a TMP text field since it seems to have much better formatting options for several currencies.
	public TextMeshProUGUI currencyText;
	public UGUISkillInfo skillInfo;
	public UGUICountdownTimer planeXpBoostCountdown;
	public RectTransform buffsContainer;
	public Transform buffInfoPrefab;
	/* portraits */
	public Transform portraitAnchor;
	private Transform portraitInstance;
	[HideInInspector]
	public UpdatableText<int> planeLevel;
	[HideInInspector]
	public UpdatableTwo<int> planeXp;
	[HideInInspector]
	public UpdatableTwo<int> armor;
	[HideInInspector]
	public UpdatableTwo<int> steam;
	private List<BuffInfoUI> buffInfos = new List<BuffInfoUI>();

	public UIBadges Badges;

	public float portraitScale = 30f;
	
	/// <summary>
	/// Holds the currency amounts as plain ints as they were last rendered. It stays null until the
	/// first render, and that null is what forces the first update.
	/// </summary>
	Dictionary<string, int> lastShowCurrency = null; // to avoid extra string generation for ObscuredDict on each update

	
	bool AreFloatsCloseEnough(float a, float b) {
		return Mathf.Abs (a - b) < .01f;
	}
	
	private void Awake() {
		planeLevel = new UpdatableText<int>(planeLevelField, 0, "L{0}");
		planeXp = new UpdatableTwo<int>(planeXpField, 0, 0);
		armor = new UpdatableTwo<int>(armorField, 0, 0);
		steam = new UpdatableTwo<int>(steamField, 0, 0);
		
		planeXpLabel.text = TextMachine.GetUI("player_info_xp");
		armorLabel.text = TextMachine.GetUI("player_info_armor");
		steamLabel.text = TextMachine.GetUI("player_info_steam");
		currencyText.text = string.Empty;
		// The XP boost countdown is hidden here, and nothing in this class turns it back on.
		planeXpBoostCountdown.gameObject.SetActive(false);

		// Each listener is registered with this gameObject as its owner, so every one of these
		// messages only ever triggers a buff rebuild.
		Messenger.AddListener("welcome", gameObject, UpdateOnWelcome);
		Messenger.AddListener("update_plane_xp_boost", gameObject, UpdatePlaneXpBoostFromLocal);
		Messenger.AddListener("update_buffs", gameObject, UpdateBuffsFromLocal);
	}

	void UpdateOnWelcome() {
		UpdatePlaneXpBoostFromLocal();
		UpdateBuffsFromLocal();
	}

	void UpdatePlaneXpBoostFromLocal() {
		PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
		UpdatePlaneXpBoost(player);
	}

	void UpdateBuffsFromLocal() {
		PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
		UpdateBuffs(player);
	}
	
	public void Sync(PlayerRecord record) {
		// If any part of the record is missing, Sync returns before touching any field, so the
		// panel keeps its previous values.
		if (record == null || record.playerData == null || record.currentPlaneRecord == null) {
			return;
		}
		PlaneRecord planeRecord = record.currentPlaneRecord;
		planeLevel.Value = planeRecord.level;

		XpTargetList planeXpLevelTargets = GameClient.Instance.planeXpLevelTargets;
		// At max level the panel shows the plane's total XP and a full bar. Below max it shows XP
		// earned within the current level: for example, 150 XP into a 400-XP level displays 150
		// with a bar at 0.375.
		if (planeXpLevelTargets.IsMaxLevel(planeRecord.level)) {
			planeXp.Value = planeRecord.XP;
			experienceProgressBar.Value = 1;
		} else {
			float baseXp = planeXpLevelTargets.XpSincePrevLevel(planeRecord.XP);
			
			float xpRangeForLevel = planeXpLevelTargets.XpFromCurLevelStartToFinish(planeRecord.XP);

			planeXp.Value = (int) baseXp;
			experienceProgressBar.Value = baseXp / xpRangeForLevel;
		}

		if (record.unit != null) {
			PlayerScript playerScript = record.entity as PlayerScript;
			// Returning here also skips the badge, currency and skill updates for this call.
			if (playerScript == null) {
				return;	// apparently the player scripts aren't always initialized yet, so just ignore updates until then
			}			
			armorProgressBar.Value = playerScript.GetVisibleHitPoints() / playerScript.maxHitPoints;
			steamProgressBar.Value = playerScript.GetVisibleEnergyPoints() / playerScript.maxEnergyPoints;
			
			float visibleHitPoints = playerScript.GetVisibleHitPoints();
			// Casting to int truncates, so 0.4 hit points would read 0. Any value in (0, 1] is
			// raised to 1 so a plane that still has hit points never shows zero, while exactly 0
			// stays 0.
			if (0 < visibleHitPoints && visibleHitPoints <= 1) {
				visibleHitPoints = 1;
			}
			armor.Value = (int) visibleHitPoints;
			armor.Value2 = (int) playerScript.maxHitPoints;

			steam.Value = (int) playerScript.GetVisibleEnergyPoints();
			steam.Value2 = (int) playerScript.maxEnergyPoints;

			PutUpPortrait(record);
		} else {
			armor.Value = 0;
			armor.Value2 = 0;
			steam.Value = 0;
			steam.Value2 = 0;
		}

		if (Badges != null && SBConfig.Instance.GetGlobalConfig().showRankInHUD) {
			Badges.SetBadgesFromString(SBConfig.Instance.GetRankBadges(record.pilotLevel));
		}

		// Nexus servers show currencies and hide skills; every other role shows skills and hides
		// the currency text.
		if (GameClient.Instance.ConnectedServerRole == ServerRole.Nexus) {
			UpdateCurrencies(record);
			if (skillInfo != null) {
				skillInfo.Hide();
			}
		} else {
			UpdateSkills(record);
			if (currencyText != null) {
				currencyText.gameObject.SetActive(false);
			}
		}
	}

	private void UpdatePlaneXpBoost(PlayerRecord record) {
		UpdateBuffs(record);
	}

	private void UpdateBuffs(PlayerRecord record) {
		// Every widget from the previous rebuild goes back to the pool first, and each is detached
		// from the container before it is despawned.
		SpawnPool uiPool = PoolManager.Pools["UI"];
		foreach (BuffInfoUI buffInfo in this.buffInfos) {
			Transform t = buffInfo.transform;
			t.SetParent(null, false);
			uiPool.Despawn(t);
		}
		this.buffInfos.Clear();

		// A null record or null buff list is replaced by an empty BuffList, so the old widgets are
		// cleared and no new ones are spawned.
		BuffList playerBuffList = record == null ? null : record.buffs;
		if (playerBuffList == null) {
			playerBuffList = new BuffList(null);
		}

		List<BuffList.BuffHudStack> sortedStacks = playerBuffList.GetSortedHudStacks(record);
        foreach (BuffList.BuffHudStack stack in sortedStacks) {
			// Pooled instances can come back with old parent and rotation state, so both are reset
			// before Init.
			Transform t = uiPool.Spawn(this.buffInfoPrefab);
			t.SetParent(this.buffsContainer, false);
			t.localRotation = Quaternion.identity;
			BuffInfoUI buffInfoUi = t.GetComponent<BuffInfoUI>();
			buffInfoUi.Init(stack.buff, stack.count);
			buffInfos.Add(buffInfoUi);
		}
	}

	private void UpdateCurrencies(PlayerRecord record) {
		if (currencyText == null) {
			return;
		}
		// If any link in the record or store configuration chain is missing, the currency text is
		// hidden.
		if (record != null && record.playerData != null && SBConfig.Instance != null && SBConfig.Instance.storeConfig != null && SBConfig.Instance.storeConfig.currencies != null) {
			// show the currency text
			currencyText.gameObject.SetActive(true);

			// figure out if we need to update currencies. we don't normally get a message from the server saying it's changed, but we can assume
			// that if they had less currency than before then they used some
			bool updateUi = false;
			if (lastShowCurrency == null) {
				updateUi = true;
			}
			// A null currency dictionary on the record leaves updateUi false once a first render
			// has happened, so the old text stays.
			if (lastShowCurrency != null && record.playerData.currencies != null) {
				if (!ObscuredDictionaryPlus.IsStructurallyEqual(lastShowCurrency, record.playerData.currencies)
				    || lastShowCurrency.Count != record.playerData.currencies.Count) {
					updateUi = true;
				}
			}

			if (updateUi) {
				if (lastShowCurrency == null) {
					lastShowCurrency = new Dictionary<string, int>();
				} else {
					lastShowCurrency.Clear();
				}
				StringBuilder sb = new StringBuilder();
				// The obscured currencies are copied into StoreManager's shared static temp
				// dictionary, then formatted one per line with the red and white color codes.
				ObscuredDictionaryPlus.AssignDictionary(record.playerData.currencies, StoreManager.s_tmpCurrencies);
				StoreManager.AppendCurrenciesToStringBuilder(StoreManager.s_tmpCurrencies, sb, "\n", null, "ff0000" /* red */, "ffffff" /* white */);

				// The snapshot is refilled with the decrypted values so that the next Sync
				// compares against exactly what was rendered.
				foreach (KeyValuePair<string, ObscuredInt> kvp in record.playerData.currencies) {
					lastShowCurrency[kvp.Key] = kvp.Value;
				}

				currencyText.text = sb.ToString();
				// The broadcast fires only when the text was actually rebuilt.
				Messenger.Broadcast("update_currency");
			}
		} else {
			currencyText.gameObject.SetActive(false);
		}
	}

	private void UpdateSkills(PlayerRecord record) {
		if (skillInfo == null) {
			return;
		}
		skillInfo.ShowAndUpdate(record);
	}

	private void PutUpPortrait(PlayerRecord playerToDisplay) {
		Portrait p = PlayerHud.Instance.GetLocalPortrait();
		// The portrait is built only while no instance is held; if the local portrait is null, the
		// next Sync tries again.
		if (p != null && portraitInstance == null) {
			portraitInstance = p.GetPortraitTransform(PlayerHud.Instance.portraitDatabase);
			portraitInstance.SetParent(portraitAnchor, false);
			portraitInstance.localPosition = Vector3.zero;
			portraitInstance.localRotation = Quaternion.identity;
			// The portrait is scaled uniformly by portraitScale, which defaults to 30.
			portraitInstance.localScale = Vector3.one * portraitScale;
			portraitInstance.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);
		}
	}

	/// <summary>
	/// This destroys the portrait's GameObject but leaves the portraitInstance reference in place.
	/// </summary>
	public void ClearPortrait() {
		if (portraitInstance != null) {
			GameObject.Destroy(portraitInstance.gameObject);
		}
	}

	public void Show(bool doesShow) {
		gameObject.SetActive(doesShow);
	}

	/// <summary>
	/// activeSelf reports only this object's own flag, so IsShown can return true while an inactive
	/// parent keeps the panel hidden.
	/// </summary>
	public bool IsShown() {
		return gameObject.activeSelf;
	}
}
