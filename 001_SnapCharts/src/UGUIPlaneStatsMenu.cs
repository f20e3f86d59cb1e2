/*
 * Shows the local player's current plane each time the component is enabled: the class name, a
 * spinning 3D icon, level and XP progress, stats read from the player's unit, and the equipment
 * slots. The spawned icon is kept in planeArtInstance, so the next display tears it down before
 * spawning another, and Update spins it.
 */
using UnityEngine;
using UnityEngine.UI;
using VeldeNia.Common;

internal class UGUIPlaneStatsMenu : MonoBehaviour
{
	[SerializeField]
	Slider planeXPBar;

	[SerializeField]
	Text planeClassLabel;

	[SerializeField]
	Text planeLevelLabel;

	[SerializeField]
	Text planeXPValueLabel;

	[SerializeField]
	Transform planeArtContainer;

	[Tooltip("Each gameobject should be id of stat to display")]
	[SerializeField]
	UGUIKeyValueItem[] statLabels;

	[SerializeField]
	UGUIInventoryItemListItem[] equipmentUISlots;

	Transform planeArtInstance = null;

	void OnEnable()
	{
		DisplayRecord(GameClient.Instance.GetLocalPlayerRecord());
	}

	void DisplayRecord(PlayerRecord playerToDisplay) {
		// With no record or no current plane, nothing is updated and the previous contents stay on
		// screen.
		if (playerToDisplay == null) {
			return;
		}

		PlaneRecord plane = playerToDisplay.currentPlaneRecord;
		if (plane == null) {
			return;
		}

		PlayerClassConfig planeClassConfig = SBConfig.Instance.GetPlayerClassConfig(plane.planeClass);
		VariantConfig variant = planeClassConfig.GetVariantById(plane.planeVariant);
		// An unknown variant id falls back to the class's default variant after a warning.
		if (variant == null) {
			Jot.Warn("Don't know about variant", plane.planeClass, plane.planeVariant);
			variant = planeClassConfig.GetDefaultVariant();
		}

		planeClassLabel.text = TextMachine.GetPlaneClassName(planeClassConfig.id);
		string art = UGUIPlaneListItem.GetArt(planeClassConfig, variant);
		if (planeArtInstance != null) {
			UGUIPlaneListItem.TeardownPlaneIcon(planeArtInstance);
		}
		planeArtInstance = UGUIPlaneListItem.SetupPlaneIcon(planeArtContainer, art, 0.5f, 2.2f, Color.clear,
			playerToDisplay.currentPlaneRecord.decoration, planeClassConfig.id);

		var okcList = GameClient.Instance.planeXpLevelTargets;

		planeLevelLabel.text = string.Format(TextMachine.GetUI("stats_menu_generic_level"), plane.level);
		// At max level the bar is full. Otherwise the bar shows XP into the level divided by the
		// level's span; e.g. 150 of 400 gives 0.375 and the label "150/400".
		if (okcList.IsMaxLevel(plane.level)) {
			planeXPBar.value = 1;
			planeXPValueLabel.text = TextMachine.GetUI("stats_menu_max_upgrades");
		} else {
			float prevLevel = okcList.XpSincePrevLevel(plane.XP);
			float curLevelSpan = okcList.XpFromCurLevelStartToFinish(plane.XP);
			planeXPBar.value = prevLevel / curLevelSpan;
			planeXPValueLabel.text = prevLevel + "/" + curLevelSpan;
		}


		DisplayStats(playerToDisplay);

		DisplayEquipment(playerToDisplay.currentPlaneRecord.stdInv);
	}

    void DisplayStats(PlayerRecord playerToDisplay) {
        var playerUnit = playerToDisplay.entity as PlayerScript;
        for (int i = 0; i < statLabels.Length; ++i)
        {
            var statObj = statLabels[i];
            // Each label's GameObject name is the stat id looked up in GetStat.
            var statId = statObj.gameObject.name;
            statObj.Key = TextMachine.GetStatName(statId);

            var isRegen = statId == "healthRegenRate" || statId == "energyRegenRate";
            // Regen rates show two decimals and other stats one; e.g. 1.234 gives "1.23", while
            // 12.34 gives "12.3".
            var floatStr = isRegen ? "0.00" : "0.0";

            statObj.Value = GetStat(statId, playerUnit).ToString(floatStr);
        }
    }

    void DisplayEquipment(Inventory.StandardInventory equipmentContainer) {
        var equipmentSlots = Inventory.StandardInventory.UsedEquipmentSlots;
        // UI slot i shows equipment slot i, so equipmentUISlots needs at least as many entries as
        // UsedEquipmentSlots.
        for (int i = 0; i < equipmentSlots.Count; i++)
        {
            var pos = new Inventory.InventoryPosition(equipmentSlots[i]);
            equipmentUISlots[i].Setup(i, pos, equipmentContainer, null);
        }
    }

    private float GetStat(string statID, PlayerScript playerUnit)
    {
        // If the record's entity isn't a PlayerScript, every stat shows 0; unknown ids also fall
        // through to 0.
        if (playerUnit == null)
            return 0.0f;

        switch (statID)
        {
            case "maxHitPoints": return playerUnit.maxHitPoints;
            case "healthRegenRate": return playerUnit.healthRegenRate;
            case "gunDamageMod": return playerUnit.GetDamageRating();
            case "maxTurnRate": return playerUnit.maxTurnRate;
            case "energyRegenRate": return playerUnit.energyRegenRate;
            case "maxSpeed": return playerUnit.maxSpeed;
            // Shown as an absolute speed: e.g. a factor of 1.5 with a max speed of 20 gives 30.
            case "superspeedFactor": return (playerUnit.superspeedFactor * playerUnit.maxSpeed);
        }
        return 0.0f;
    }

    void Update()
    {
        if (planeArtInstance == null)
            return;
        // The same orientation as SetupPlaneIcon, turning 10° per second about the forward axis.
        planeArtInstance.rotation = Quaternion.AngleAxis(-45, Vector3.left) * Quaternion.AngleAxis(135 + Time.time * 10, Vector3.forward);
    }
}
