/*
 * Shows, for the local player's current plane, how many upgrades each stat has taken against its
 * class cap, plus an overall progress bar. On enable it fills a shared set with every stat name
 * that any upgrade item modifies, then rebuilds one row for each such stat that has a positive
 * cap. Each row's value comes from GameStatModifiers.ResolveUpgradesForStat. Each row's title adds
 * the combined percentage and flat bonus from ModifiersToString.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Text;

class UGUIUpgradesStatsMenu : MonoBehaviour
{
    [SerializeField]
    private Slider upgradesProgressBar;
    [SerializeField]
    private Text upgradesProgressLabel;
    [SerializeField]
    private UGUIKeyValueItem upgradePrefab;
    [SerializeField]
    private Color emptyUpgradeTint;
    [SerializeField]
    private Color fullUpgradeTint;

    private readonly List<UGUIKeyValueItem> spawnedItems = new List<UGUIKeyValueItem>();

    /// <summary>
    /// The set is static, so all instances share it, and it is filled only while it is empty.
    /// </summary>
    static HashSet<string> interestingStats = new HashSet<string>();

    void OnEnable()
    {
        if (interestingStats.Count == 0)
            PopulateInterestingStats();

        DisplayRecord(GameClient.Instance.GetLocalPlayerRecord());
    }

    void PopulateInterestingStats()
    {
        interestingStats.Clear();

        // Only the Upgrade slot's configs are read. If nothing is added, the set stays empty and
        // the next enable tries again.
        Dictionary<int, List<ItemConfig>> buckets = SBConfig.Instance.GetBucketedItemConfigs()[EquipmentSlot.Upgrade];
        foreach (var slotConfigs in buckets)
        {
            var slotActiveConfigs = slotConfigs.Value;
            for (int i = 0; i < slotActiveConfigs.Count; i++)
            {
                var config = slotActiveConfigs[i];

                if (config.statMods == null)
                    continue; // Skip stuff like Harmony Burst

                for (int statModIndex = 0; statModIndex < config.statMods.Length; ++statModIndex)
                {
                    string modifierName = config.statMods[statModIndex].name;
                    interestingStats.Add(modifierName);
                }
            }
        }
    }

    void DisplayRecord(PlayerRecord playerToDisplay)
    {
        if (playerToDisplay == null || playerToDisplay.currentPlaneRecord == null)
            return;

        // The prefab row stays hidden as a template. Rows spawned by an earlier display are
        // destroyed before the rebuild.
        upgradePrefab.gameObject.SetActive(false);
        for (int i = 0; i < spawnedItems.Count; i++)
            if (spawnedItems[i] != null)
                Destroy(spawnedItems[i].gameObject);
        spawnedItems.Clear();

        // Pull in some player data
        var planeClassConfig = SBConfig.Instance.GetPlayerClassConfig(playerToDisplay.currentPlaneRecord.planeClass);
        IEnumerable<IStatModifierProvider> upgradeItems = playerToDisplay.currentPlaneRecord.stdInv.Upgrades;

        // The count of increases for max
        int upgradeCounterMax = 0;
        // Count the increases completed
        int upgradeCounter = 0;
        GameStatModifiers runningResults = new GameStatModifiers();

        // Each possible upgrade
        for (int i = 0; i < SBConfig.allStatIDs.Length; i++)
        {
            string statID = SBConfig.allStatIDs[i];

            if (!interestingStats.Contains(statID))
                continue;

            int max = planeClassConfig.GetUpgradeCap(statID);
            // A stat with no cap on this plane class gets no row and adds nothing to the maximum.
            if (max <= 0)
                continue;

            upgradeCounterMax += max;

            // Make some stuff to display the number of upgrades
            UGUIKeyValueItem item = UnityEngine.Object.Instantiate(upgradePrefab);
            spawnedItems.Add(item);
            item.gameObject.SetActive(true);
            item.transform.SetParent(upgradePrefab.transform.parent, false);

            int level = (playerToDisplay == null || playerToDisplay.currentPlaneRecord == null) ? 1 : playerToDisplay.currentPlaneRecord.level;
            int pilotLevel = playerToDisplay == null ? 1 : playerToDisplay.pilotLevel;
            PlayerScript playerScript = (playerToDisplay == null || !playerToDisplay.entity) ? null : playerToDisplay.entity.GetComponent<PlayerScript>();
            int nearbyOtherPlayers = (playerScript == null ? 0 : playerScript.GetNearbyOtherPlayers());

            // Run the combination
            runningResults.Clear();
            // runningResults is cleared for each stat so a title shows only that stat's modifiers.
            int selectedTotal = runningResults.ResolveUpgradesForStat(statID, upgradeItems, max, level, pilotLevel, nearbyOtherPlayers);
            item.Key = TextMachine.GetStatName(statID) + ModifiersToString(statID, runningResults);
            // At the cap the row shows the max text in the full tint. At zero it gets the empty
            // tint, and partial rows keep whatever colour the clone started with.
            if (selectedTotal == max)
            {
                item.Value = TextMachine.GetUI("stats_menu_max_upgrades");
                item.Color = fullUpgradeTint;
            }
            else
            {
                item.Value = selectedTotal + "/" + max;
                if (selectedTotal == 0)
                {
                    item.Color = emptyUpgradeTint;
                }
            }

            // Accumilate
            upgradeCounter += selectedTotal;
        }

        // Deal with things like 25/29 and things which are 100% full
        if (upgradeCounter == upgradeCounterMax)
            // Display max so you know you can't do anymore, no matter the fact that they didn't completely upgrade
            upgradesProgressLabel.text = TextMachine.GetUI("stats_menu_max_upgrades");
        else
            // They are not 100% done, probably missing a token
            upgradesProgressLabel.text = upgradeCounter + "/" + upgradeCounterMax;

        // For example, 25 of 29 upgrades gives a bar value of about 0.86.
        upgradesProgressBar.value = (float)upgradeCounter / (float)upgradeCounterMax;
    }

    public static string ModifiersToString(string statID, GameStatModifiers mods)
    {
        StringBuilder sb = new StringBuilder();

        // A CombinedMultipliers value of 1 means no change. For example, 1.15 becomes 0.15 and
        // shows as +15%.
        float multiplier = mods.CombinedMultipliers - 1f;
        if (multiplier != 0f)
        {
            // From the player's point of view it's better to have a lower incoming damage
            if (statID.EndsWith("Susceptibility"))
                multiplier = -multiplier;
            sb.Append(" ");
            if (multiplier > 0f)
                sb.Append("+");
            sb.Append(Mathf.RoundToInt(100 * multiplier));
            sb.Append("%");
        }

        // Flat bonuses are rounded to whole numbers, so 2.6 shows as +3.
        float postAdd = mods.CombinedPostAddifiers;
        if (postAdd != 0f)
        {
            sb.Append(" ");
            if (postAdd > 0f)
                sb.Append("+");
            sb.Append(Mathf.RoundToInt(postAdd));
        }

        return sb.ToString();
    }
}
