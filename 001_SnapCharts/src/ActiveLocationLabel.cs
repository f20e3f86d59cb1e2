/*
 * Shows the player's current location in a HUD label, refreshed at most twice a second on unscaled
 * time. A dungeon name for the connected scenario wins. Otherwise the territory tile under the
 * player's ground position supplies a localized name and, when the tile has a minimum level, a
 * level line. Each text change fades out, swaps the text and fades back in.
 */
using UnityEngine;
using DG.Tweening;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class ActiveLocationLabel : MonoBehaviour {
    TextMeshProUGUI Text;

    /// <summary>
    /// Starts at 0, so the first Update refreshes immediately.
    /// </summary>
    float nextUpdateTime;
    const float updateInterval = 0.5f;

    void Awake() {
        Text = GetComponent<TextMeshProUGUI>();
    }

    void Update() {
        if (Time.unscaledTime >= nextUpdateTime) {
            UpdateTerritoryName();
            // Scheduled from now rather than from the previous due time, so a long frame doesn't
            // cause catch-up refreshes.
            nextUpdateTime = Time.unscaledTime + updateInterval;
        }
    }

    void UpdateTerritoryName() {
		var dungeonName = TextMachine.GetDungeonNameOrNull(GameClient.Instance.ConnectedServerScenario);
        if (! string.IsNullOrEmpty(dungeonName)) {
			// The trailing newline gives the same two-line shape as a territory with no level
			// text.
			SetText(string.Format(TextMachine.GetUI("hud_location"), dungeonName) + "\n");
			return;
		}

		var groundPosition = LUTManager.GetPlayerGroundPosition();
        if (!groundPosition.HasValue) {
            SetText(string.Empty);
            return;
        }

        var territoryTileConfig = GameClient.Instance.GetTerritoryConfig(groundPosition.Value);
        if (territoryTileConfig == null) {
            SetText(string.Empty);
            return;
        }

        // A fresh generator seeded with 0 on each refresh keeps any random choice in the lookup
        // the same, so SetText sees identical text and doesn't fade.
        var rng = VeldeNia.Common.Rng.Create(0);
        string name = TextMachine.ResolveTextEntry("lore", "territory_tile_" + territoryTileConfig.name + "_name", null, ref rng);
        if (string.IsNullOrEmpty(name)) {
            SetText(string.Empty);
            return;
        }

        string levelText = string.Empty;
        // Both bounds give a range line and a minimum alone gives a single-level line; with no
        // minimum there is no level line, even if a maximum is set.
        if (territoryTileConfig.minLevel.HasValue) {
            if (territoryTileConfig.maxLevel.HasValue) {
                levelText = string.Format(TextMachine.GetUI("hud_location_levels"), territoryTileConfig.minLevel.Value, territoryTileConfig.maxLevel.Value);
            } else {
                levelText = string.Format(TextMachine.GetUI("hud_location_level"), territoryTileConfig.minLevel.Value);
            }
        }

        SetText(string.Format(TextMachine.GetUI("hud_location"), name) + "\n" + levelText);
    }

    void SetText(string newText) {
        // Skipping unchanged text keeps the twice-a-second refresh from fading constantly.
        if (Text.text != newText) {
            float sec = 0.45f;
            var seq = DOTween.Sequence();
            // SetUpdate(true) runs both 0.225 s halves on unscaled time, so the fade also plays
            // while timeScale is 0.
            seq.Append(Text.DOFade(0.0f, sec / 2.0f).SetUpdate(true));
            seq.AppendCallback(() => { Text.text = newText; });
            seq.Append(Text.DOFade(1.0f, sec / 2.0f).SetUpdate(true));
            seq.SetUpdate(true);
            seq.Play();
        }
    }
}
