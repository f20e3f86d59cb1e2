/*
 * Fills a tooltip-style panel that describes one inventory item for the local player. Init is the
 * entry point: it first returns any previously spawned 3D icon and plane preview to their pools,
 * then decides whether the title and slot text are grayed, then fills the text fields from the
 * Generate and Append helpers, and finally spawns a pooled 3D item icon and, for dye items, a
 * plane preview. The description text is built in a StringBuilder from fixed and dynamic stat
 * mods, weapon summaries, per-action text, trade and soulbound notes, and use counts.
 * GenerateItemDescription records a stat ID that SetUpgradePanelFields later reads, so Init must
 * build the description before it fills the upgrade progress fields. Two static lists are shared
 * between calls and are cleared at the start of each use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VeldeNia.Common;
using PathologicalGames;
using Smooth.Algebraics;

/// <summary>
/// Each public field below is a scene reference assigned in the inspector. The RectTransform is
/// required because ShowPlanePreview reads this panel's sizeDelta to place the preview beside it.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ItemPickupPanel : MonoBehaviour
{
	public TextMeshProUGUI Title;
	public TextMeshProUGUI Description;
    public TextMeshProUGUI Rarity;
    public TextMeshProUGUI Slot;
	public TextMeshProUGUI Flavor;
	public TextMeshProUGUI Restrictions;

	/// <summary>
	/// Shown only for items where item.IsUpgrade() is true, and hidden for every other item and for
	/// a null item.
	/// </summary>
	public GameObject UpgradeProgressLayout;
	public TextMeshProUGUI UpgradeProgressPanelLabel;
	public TextMeshProUGUI UpgradeProgressUpgradeNameAndPercent;
	public TextMeshProUGUI UpgradeProgressCurrentOverMax;

	/// <summary>
	/// Parent for the pooled 3D item icon while this panel shows it. HideIcon unparents the icon
	/// again before returning it to the pool.
	/// </summary>
	public Transform IconHolder;
    public Image ComparisonIcon;
    public Sprite BetterIconSprite;
    public Sprite WorseIconSprite;
    public Sprite UnusableIconSprite;

	/// <summary>
	/// Init calls this on both the null-item path and the normal path, with the caller's targetY,
	/// after the text has changed size.
	/// </summary>
	public PanToFit screenFitter;

    /// <summary>
    /// Used only as the prefab key for spawning from the "UI" pool in ShowPlanePreview. It is never
    /// instantiated directly.
    /// </summary>
    public PlaneIconPanel planeIconPanelPrefab;

    /// <summary>
    /// The item being shown. It is null after Init(null, ...), and it is read by every non-static
    /// helper below.
    /// </summary>
    private InventoryItem item;
	/// <summary>
	/// Set by GenerateItemDescription to the name of the last fixed stat mod that produced text,
	/// and read by SetUpgradePanelFields to look up the upgrade cap and the stat name.
	/// </summary>
	private string statID = string.Empty;
	/// <summary>
	/// Passed by ref to ItemIcon.ApplyExtra1Color, so whatever that call stores here is kept on the
	/// panel and handed back on the next Init.
	/// </summary>
	private EntityMaterialPropertyBlock empb;

	/// <summary>
	/// The icon spawned from the "Items" pool. It is non-null only between a successful spawn in
	/// Init and the next HideIcon.
	/// </summary>
	private Transform spawnedItemIcon;

	/// <summary>
	/// Returns InventoryId.None after Init was given a null item or before Init has run, and
	/// otherwise returns the id of the item last shown.
	/// </summary>
	public InventoryId LastItemId
	{
		get
		{
			return item != null ? item.id : InventoryId.None;
		}
	}

    /// <summary>
    /// Captured in Awake from the inspector colors, so Init can restore them after an earlier item
    /// left the title or slot gray.
    /// </summary>
    private Color baseTitleColor;
    private Color baseSlotColor;
    /// <summary>
    /// The spawned preview panel. HidePlanePreview uses a non-null value as the sign that there is
    /// something to despawn.
    /// </summary>
    PlaneIconPanel planeIconPanel;
	
	/// <summary>
	/// Rebuilds the whole panel for inventoryItem, passing targetY through to the screen fitter.
	/// The icon teardown always runs first, so showing a new item never leaves the old icon or
	/// preview on screen.
	/// </summary>
	public void Init(InventoryItem inventoryItem, float targetY)
	{
		this.item = inventoryItem;

		// Runs before the null check, so Init(null, ...) also clears the icon and any plane
		// preview.
		HideIcon();

		// The null-item path blanks the title, description, slot and flavor text, hides the
		// comparison icon and the upgrade section, and then refits the panel.
		if (item == null)
		{
			Title.text = Description.text = Slot.text = Flavor.text = string.Empty;
            ComparisonIcon.enabled = false;
			UpgradeProgressLayout.SetActive(false);
            screenFitter.RefreshForTargetY(targetY);
			return;
		}

        // Determine whether the local player class has the appropriate tier unlocked to
        // be able to equip this item.
        bool playerCanUse = true;
        // Set only when the unit rejects the item and also rejects its tier.
        // GenerateUsabilityRestrictionsText uses it to choose the level-requirement message over
        // the class list.
        bool isTierLimited = false;
        if (UnitScript.localPlayerUnit == null)
        {
            playerCanUse = false;
        }
        else
        {
            UnitScript playerUnitScript = UnitScript.localPlayerUnitScript;
            if (playerUnitScript == null)
            {
                playerCanUse = false;
            }
            else if (!playerUnitScript.AllowsItem(item))
            {
                playerCanUse = false;

                // Example: an item the class could use, but whose tier is not yet allowed, sets
                // playerCanUse false and isTierLimited true.
                if(!playerUnitScript.AllowsItemTier(item.GetTier()))
                    isTierLimited = true;
            }
        }

        // If the player can't use this item then any color on the title is a lie. Set it to gray instead.
        if (playerCanUse)
        {
            // A consumable-action item that IsConsumable rejects right now is grayed like an
            // unusable item. The same check is repeated in GenerateUsabilityRestrictionsText to
            // produce the reason text.
            PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
            UnitScript playerUnitScript = playerRecord.entity as UnitScript;
            PlaneRecord playerPlaneRecord = playerRecord.currentPlaneRecord;
            string reason;
            if (item.slot == EquipmentSlot.ConsumableAction && !item.IsConsumable(playerUnitScript, playerRecord, playerPlaneRecord, out reason))
            {
                Title.color = Color.grey;
                Slot.color = Color.grey;
            }
            else
            {
                Title.color = baseTitleColor;
                Slot.color = baseSlotColor;
            }
        }
        else
        {
            Title.color = Color.grey;
            Slot.color = Color.grey;
        }

        // The text fields depend on the local player record and its current plane. Without both,
        // Init stops here after only the colors have been set.
        PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();

        if (record == null || record.currentPlaneRecord == null)
            return;
        
        Title.text = item.displayName;
		// Must run before SetUpgradePanelFields below, because this call is what sets statID.
		Description.text = GenerateItemDescription();
        Rarity.text = GenerateRarityText();
        Slot.text = GenerateSlotText();
        Flavor.text = item.flavorText;
        Restrictions.text = GenerateUsabilityRestrictionsText(playerCanUse, isTierLimited);
        
        // For upgrade items the progress fields are filled before the layout is activated.
        if(item.IsUpgrade())
        {
            SetUpgradePanelFields();
            UpgradeProgressLayout.SetActive(true);
        }
        else
        {
            UpgradeProgressLayout.SetActive(false);
        }

        // FindComparisonIcon returns null for any comparison result it does not map to a sprite,
        // and a null sprite disables the Image rather than drawing an empty one.
        ComparisonIcon.sprite = FindComparisonIcon();
        ComparisonIcon.enabled = ComparisonIcon.sprite != null;

        // Refits the panel after all the text is set but before the 3D icon is spawned, so the fit
        // depends only on the UI layout.
        screenFitter.RefreshForTargetY(targetY);

		// Icons are looked up by item.displayArtName among the prefabs of the "Items" pool. An
		// item whose art name has no prefab there simply shows no 3D icon.
		var pool = PoolManager.Pools["Items"];

        if (pool.prefabs.ContainsKey(item.displayArtName))
        {
            spawnedItemIcon = pool.Spawn(pool.prefabs[item.displayArtName]);
            // The spawned model is moved onto the UI layer and then into IconHolder. HideIcon
            // reverses the layer, scale, position, rotation and parent before despawning, so the
            // pooled instance goes back in its normal state.
            spawnedItemIcon.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);
            spawnedItemIcon.SetParent(IconHolder);
            // Example: scale 55 on every axis, and a local position of (0, -1, 0) * 4 = (0, -4, 0)
            // inside IconHolder.
            spawnedItemIcon.localScale = Vector3.one * 55;
            spawnedItemIcon.localPosition = new Vector3(0, -1, 0) * 4;
			spawnedItemIcon.localRotation = Quaternion.AngleAxis(-45, Vector3.left); // High fidelity icons need an angled perspective view, rather than the more flat top-down models.

            ArtInfo ai = spawnedItemIcon.GetComponent<ArtInfo>();
			// Applies the item's extra color to the spawned art, reusing the cached property block
			// in empb.
			ItemIcon.ApplyExtra1Color(ai, item, ref empb);
        }

        // Any defId containing the substring "dye" gets a dyed plane preview beside the panel.
        if(item.defId.Contains("dye"))
        {
            ShowPlanePreview();
        }
	}

    /// <summary>
    /// Fills the three upgrade progress labels for the stat in statID on the local player's current
    /// plane. The label shows how many upgrades have been resolved against the class's cap for that
    /// stat.
    /// </summary>
    void SetUpgradePanelFields()
    {
        PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();
        PlayerClassConfig playerClassConfig = SBConfig.Instance.GetPlayerClassConfig(record.currentPlaneRecord.planeClass);
        // The cap comes from the current plane class's config for statID. It is used both as a
        // limit in the resolve call and as the denominator in the label.
        var cap = playerClassConfig.GetUpgradeCap(statID);

        var gameStatModifiers = new GameStatModifiers();
        gameStatModifiers.Clear();
        var upgrades = record.currentPlaneRecord.stdInv.Upgrades;

        // Falls back to level 1 when there is no record or current plane.
        int planeLevel =
            record == null || record.currentPlaneRecord == null ? 1 : record.currentPlaneRecord.level;

        int pilotLevel =
            record == null ? 1 : record.pilotLevel;

        var ps = record == null ||
                 record.entity == false
            ? null
            : record.entity.GetComponent<PlayerScript>();

        int nearbyOtherPlayers =
            ps == null ? 0 : ps.GetNearbyOtherPlayers();

        // Resolves the plane's owned upgrades for this stat within the cap, using the plane level,
        // pilot level and nearby-player count. The returned count goes into the "current over max"
        // label, and the filled gameStatModifiers become the percentage text.
        var increases = gameStatModifiers.ResolveUpgradesForStat(statID, upgrades, cap, planeLevel, pilotLevel, nearbyOtherPlayers);

        UpgradeProgressPanelLabel.text = TextMachine.GetUI("plane_upgrade_progress");
        // Concatenating with string.Empty turns the numbers into strings. Example: 3 resolved
        // upgrades against a cap of 5 fills the format with "3" and "5".
        UpgradeProgressCurrentOverMax.text = string.Format(TextMachine.GetUI("quest_goal_progress"), string.Empty + increases, string.Empty + cap);
        UpgradeProgressUpgradeNameAndPercent.text = TextMachine.GetStatName(statID) + UGUIUpgradesStatsMenu.ModifiersToString(statID, gameStatModifiers);
    }

    /// <summary>
    /// One row of the gun summary: a representative gun config plus the summed multi of every mount
    /// that matched it. Because this is a struct, an updated row has to be written back into the
    /// list by index.
    /// </summary>
    private struct GunTypeInstances
    {
        public GunTypeConfig Config;
        public int Count;
    }

    /// <summary>
    /// Shared by both gun-stat methods and cleared at the start of each one, so their results must
    /// be consumed before either method is called again.
    /// </summary>
    private static readonly List<GunTypeInstances> gunTypesCache = new List<GunTypeInstances>();

    /// <summary>
    /// Groups the mounts into roughly similar gun types and appends a single combined stat line,
    /// with a gun header when more than one gun is involved. Damage and effect damage are summed
    /// across types, while range and rate of fire use the maximum.
    /// </summary>
    public static void AppendSummarizedGunStats(List<GunMountConfig> gunMounts, StringBuilder descriptionText)
    {
        var configCache = SBConfig.Instance;
        gunTypesCache.Clear();
        foreach (GunMountConfig gunMount in gunMounts)
        {
            // Mounts whose gun config has hideInUI set add nothing to the counts. If every mount
            // is hidden, the method returns before appending anything.
            GunTypeConfig gunConfig = gunMount.GetGunConfig(configCache, true);
            if (gunConfig.hideInUI)
                continue;
            bool found = false;
            for (int i = 0; i < gunTypesCache.Count; i++)
            {
                var cached = gunTypesCache[i];
                // Each new gun joins the first cached type it is roughly similar to. Example: two
                // mounts of similar guns, each with multi 2, end up as one row with Count 4.
                if (cached.Config.IsRoughlySimilarTo(gunConfig))
                {
                    cached.Count += gunConfig.multi;
                    // Writes the modified copy back, because cached is a copy of the struct held
                    // in the list.
                    gunTypesCache[i] = cached;
                    found = true;
                    break;
                }
            }

            if (!found)
                gunTypesCache.Add(new GunTypeInstances { Config = gunConfig, Count = gunConfig.multi });
        }

        // maxRange and totalRateOfFire start at -1, so the first Mathf.Max always takes that gun's
        // value.
        float totalDamage = 0;
        float maxRange = -1;
        float totalRateOfFire = -1;
        float totalEffectDamage = 0;
        EffectType effect = EffectType.None;

        foreach (GunTypeInstances gunTypeInstance in gunTypesCache)
        {
            GunTypeConfig gunConfig = gunTypeInstance.Config;
            totalDamage += gunConfig.damage;
            // Range is bullet lifetime times speed. Example: lifetime 0.5 and speed 40 give 20.
            maxRange = Mathf.Max(maxRange, gunConfig.lifetime * gunConfig.speed);
            totalRateOfFire = Mathf.Max(totalRateOfFire, gunConfig.rof);

            if (gunConfig.effect != EffectType.None)
            {
                // The use of max rof above assumes that there's only one effect-enabled gun.
                // Bad assumption.
                effect = gunConfig.effect;
                totalEffectDamage += gunConfig.effectDamage;
            }
        }

        // When every gun is hidden in the UI there is nothing to summarize.
        if (gunTypesCache.Count == 0)
            return;

        descriptionText.AppendLine();

        // Reads the first entry, which exists because the empty case returned above. The header
        // is skipped only when there is exactly one gun type and it has a count of 1.
        int count = gunTypesCache[0].Count;
        if (gunTypesCache.Count != 1 || count != 1)
        {
            // Example: a single row with Count 4 gets the header with "x4". Two rows whose first
            // Count is 1 get the header with an empty count string.
            string countStr = count != 1 ? "x" + count : string.Empty;
            descriptionText.AppendFormat(GetActionHeader("action_info_gun"), countStr);
            descriptionText.AppendLine();
        }

        // The effect version of the line is used only when the summed effect damage is positive,
        // and the element shown is the one from the last effect gun seen.
        if (totalEffectDamage > 0)
        {
            // Show effect description
            descriptionText.AppendFormat(TextMachine.GetUI("itempickup_gun_stats_effects"),
                totalDamage,
                TextMachine.GetElementColor(effect),
                TextMachine.GetElement(effect),
                totalEffectDamage, maxRange, totalRateOfFire);
        }
        else
        {
            descriptionText.AppendFormat(TextMachine.GetUI("itempickup_gun_stats"), totalDamage, maxRange, totalRateOfFire);
        }

        descriptionText.AppendLine();
    }

    /// <summary>
    /// Same grouping as AppendSummarizedGunStats, but appends one stat block per gun type. The
    /// first type gets the main gun header and later types get the minor gun header.
    /// </summary>
    public static void AppendGunStats(List<GunMountConfig> gunMounts, StringBuilder descriptionText)
    {
        var configCache = SBConfig.Instance;
        gunTypesCache.Clear();
        foreach (GunMountConfig gunMount in gunMounts)
        {
            GunTypeConfig gunConfig = gunMount.GetGunConfig(configCache, true);
            if (gunConfig.hideInUI)
                continue;
            bool found = false;
            for (int i = 0; i < gunTypesCache.Count; i++)
            {
                var cached = gunTypesCache[i];
                if (cached.Config.IsRoughlySimilarTo(gunConfig))
                {
                    cached.Count += gunConfig.multi;
                    gunTypesCache[i] = cached;
                    found = true;
                    break;
                }
            }

            if (!found)
                gunTypesCache.Add(new GunTypeInstances { Config = gunConfig, Count = gunConfig.multi });
        }

        for (int i = 0; i < gunTypesCache.Count; i++)
        {
            var gunTypeInstance = gunTypesCache[i];
            descriptionText.AppendLine();

            // The header is skipped only for a single type with Count 1. Otherwise every block
            // gets one, with "xN" only when N is not 1.
            bool singleGun = gunTypesCache.Count == 1 && gunTypeInstance.Count == 1;
            if (!singleGun)
            {
                string header = i == 0 ? "action_info_gun" : "action_info_minor_gun";
                string countStr = gunTypeInstance.Count != 1 ? "x" + gunTypeInstance.Count : string.Empty;
                descriptionText.AppendFormat(GetActionHeader(header), countStr);
                descriptionText.AppendLine();
            }

            GunTypeConfig gunConfig = gunTypeInstance.Config;
            // Per type, damage and rate of fire come straight from the config and are not
            // multiplied by Count.
            float totalDamage = gunConfig.damage;
            float maxRange = gunConfig.lifetime * gunConfig.speed;

            // Unlike the summarized version, each type needs both an effect and positive effect
            // damage to use the effect format.
            if (gunConfig.effect != EffectType.None && gunConfig.effectDamage > 0)
            {
                // Show effect description
                descriptionText.AppendFormat(TextMachine.GetUI("itempickup_gun_stats_effects"),
                    totalDamage,
                    TextMachine.GetElementColor(gunConfig.effect),
                    TextMachine.GetElement(gunConfig.effect),
                    gunConfig.effectDamage, maxRange, gunConfig.rof);
            }
            else
            {
                descriptionText.AppendFormat(TextMachine.GetUI("itempickup_gun_stats"), totalDamage, maxRange, gunConfig.rof);
            }

            descriptionText.AppendLine();
        }
    }

    /// <summary>
    /// Returns the spawned 3D icon to the "Items" pool and removes the plane preview. Safe to call
    /// when nothing is spawned, and Init relies on that.
    /// </summary>
    public void HideIcon()
	{
        var pool = PoolManager.Pools["Items"];

        if (spawnedItemIcon != null)
		{
			// Moves the model back to the Default layer before it is reused outside this panel.
			spawnedItemIcon.gameObject.SetLayerOnChildren(StaticLayers.Default);

			// Scale UI icons back to normal size for other uses
			spawnedItemIcon.localScale = Vector3.one;
            spawnedItemIcon.localPosition = Vector3.zero;
            spawnedItemIcon.localRotation = Quaternion.identity;

            // Put it back in the object pool
            spawnedItemIcon.SetParent(null, false);
            pool.Despawn(spawnedItemIcon);
		}

		// Cleared unconditionally, so a later HideIcon or Init never despawns the same transform
		// twice.
		spawnedItemIcon = null;
        HidePlanePreview();
	}

    /// <summary>
    /// Runs before any Init call can recolor the labels, so these are the untouched inspector
    /// colors.
    /// </summary>
    void Awake()
    {
        baseTitleColor = Title.color;
        baseSlotColor = Slot.color;
    }


    /// <summary>
    /// Picks the rarity from the item config's extra tags, checking rare, then epic, then
    /// legendary, and falling back to common. An item with no tag set or none of these tags reads
    /// as common.
    /// </summary>
    private string GenerateRarityText()
    {
        string colorHex = null;
        string str;
        // Rarity comes from the item definition's config, found by defId, not from the inventory
        // instance.
        TagSet tags = SBConfig.Instance.GetItemConfig(item.defId).extraTags;
        if (tags != null && tags.Has(VeldeNia.Common.Tag.Create("rare")))
        {
            colorHex = TextMachine.GetUI("itempickup_rarity_color_rare");
            str = TextMachine.GetUI("itempickup_rarity_rare");
        }
        else if (tags != null && tags.Has(VeldeNia.Common.Tag.Create("epic")))
        {
            colorHex = TextMachine.GetUI("itempickup_rarity_color_epic");
            str = TextMachine.GetUI("itempickup_rarity_epic");
        }
        else if (tags != null && tags.Has(VeldeNia.Common.Tag.Create("legendary")))
        {
            colorHex = TextMachine.GetUI("itempickup_rarity_color_legendary");
            str = TextMachine.GetUI("itempickup_rarity_legendary");
        }
        else
        {
            colorHex = TextMachine.GetUI("itempickup_rarity_color_common");
            str = TextMachine.GetUI("itempickup_rarity_common");
        }

        // The color string from the UI table is inserted after '#', so the table is expected to
        // store the hex digits without the leading '#'.
        return string.Format("<color=#{0}>{1}</color>", colorHex, str);
    }
    
    /// <summary>
    /// Chooses a localized slot format. In order: ultra-rare elemental, ultra-rare, elemental, then
    /// a plain tier format. Each format is filled with the tier as {0} and the slot name as {1}.
    /// </summary>
    private string GenerateSlotText()
    {
        int tier = item.GetTier();
        string slotText = "{1}"; // This matches the default values, so if it doesn't get overridden then it just uses the default strings.
        
        if (item.IsUltraRare() && item.IsElemental())
        {
            slotText = TextMachine.GetUI("itempickup_special_elemental_slot");
        }
        else if (item.IsUltraRare())
        {
            slotText = TextMachine.GetUI("itempickup_special_slot");

        }
        else if (item.IsElemental())
        {
            slotText = TextMachine.GetUI("itempickup_elemental_slot");

        }
        else if (tier >= 0 && tier <= 10 && item.uses <= 0)
        {
            // Only tiers 0 through 10 on items without uses get the tier format. Example: a tier 3
            // weapon with 0 uses shows its tier, while a consumable with 2 uses falls through to
            // the slot name alone.
            slotText = TextMachine.GetUI("itempickup_tier_slot");

        }

        return String.Format(slotText, item.GetTier(), TextMachine.GetUIStringForSlot(item.slot));
    }

    /// <summary>
    /// Returns the restriction line under the description. It is empty when the player can use the
    /// item and it is not a blocked consumable.
    /// </summary>
    private string GenerateUsabilityRestrictionsText(bool localPlayerCanUse, bool isTierLimited)
    {
        if (localPlayerCanUse)
        {
            PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
            UnitScript playerUnitScript = playerRecord.entity as UnitScript;
            PlaneRecord playerPlaneRecord = playerRecord.currentPlaneRecord;
            string reason;
            // Mirrors the graying check in Init. A blocked consumable shows a generic message with
            // the localized reason on the next line.
            if (item.slot == EquipmentSlot.ConsumableAction && !item.IsConsumable(playerUnitScript, playerRecord, playerPlaneRecord, out reason))
            {
                return TextMachine.GetUI("consumable_item_unusable") + "\n" + TextMachine.GetUI(reason);
            }
        }
        else
        {
            // If this item is too high a tier for the player, tell them what level they'll need to be.
            if(isTierLimited)
            {
                // Converts the item's tier, minus the global allowed tier gap, into the plane
                // level the player needs. Example: tier 5 with a gap of 2 asks for the level of
                // tier 3.
                int planetier = PlayerRecord.PlayerPlaneLevelByTier(item.GetTier() - SBConfig.Instance.GetGlobalConfig().allowedItemTierGap);
                return String.Format(TextMachine.GetUI("itempickup_tierlimited"), planetier);
            }
            else
            {
                List<PlayerClassConfig> playerClassConfigs = item.GetUsableClasses();
                if (playerClassConfigs != null && playerClassConfigs.Count > 0)
                {
                    // Sort alphabetically, but favor unlocked classes first to avoid promoting the roster size for this class.
                    PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
                    // Orders the classes that can use the item for display. Classes the player has
                    // unlocked come first, then lower sortKey, then ordinal id.
                    playerClassConfigs.Sort((PlayerClassConfig a, PlayerClassConfig b) =>
                    {
                        bool aNotUnlocked = !(playerRecord != null && playerRecord.playerData.HasUnlockedPlane(a));
                        bool bNotUnlocked = !(playerRecord != null && playerRecord.playerData.HasUnlockedPlane(b));
                        if(aNotUnlocked != bNotUnlocked)
                        {
                            // When only one of the two is unlocked, a returns 1 (sorted after b)
                            // if b is the unlocked one, and -1 otherwise.
                            return !bNotUnlocked ? 1 : -1;
                        }

                        if(a.sortKey != b.sortKey)
                        {
                            return a.sortKey.CompareTo(b.sortKey);
                        }

                        // The ordinal comparison on id gives a fixed order for equal sort keys.
                        return String.Compare(a.id, b.id, StringComparison.Ordinal);
                    });
                    
                    StringBuilder restrictions = new StringBuilder();
                    for (int i = 0; i < playerClassConfigs.Count; i++)
                    {
                        PlayerClassConfig c = playerClassConfigs[i];
                        if (i > 0) restrictions.Append(", ");
                        restrictions.Append(TextMachine.GetPlaneClassName(c.id));
                    }
                    // The class names are joined with ", " and passed as the single format
                    // argument.
                    return String.Format(TextMachine.GetUI("itempickup_unusable_classes"), restrictions);
                }
                else
                {
                    // Used when the item reports no usable classes, or a null list.
                    return TextMachine.GetUI("itempickup_unusable");
                }
            }
        }

        // Reached when the player can use the item and no consumable block applies.
        return String.Empty;
    }

    /// <summary>
    /// Builds the full description in order: fixed stat mods, dynamic stat mods, action text, the
    /// trade and soulbound note, and the uses line. The result is trimmed at the end.
    /// </summary>
    private string GenerateItemDescription()
    {
        StringBuilder descriptionText = new StringBuilder();

        #region statmods
        // Keys pair a stat name with its math type. Only entries that DescribeStatMod can describe
        // are appended, and each such entry overwrites statID.
        foreach (KeyValuePair<Smooth.Algebraics.Tuple<string, StatModMath>, float> kvp in item.fixedStatModsByNameType)
        {
            float value = kvp.Value;
            string statName = kvp.Key.Item1;
            string statModText = DescribeStatMod(value, kvp.Key.Item2, statName);

            if (!string.IsNullOrEmpty(statModText))
            {
                descriptionText.AppendLine(statModText);
                statID = kvp.Key.Item1;
            }
        }

        // Dynamic mods use their own format keys. Any math type DescribeStatModDynamic does not
        // handle returns null and is skipped.
        if (item.dynamicStatMods != null)
        {
            foreach (var mod in item.dynamicStatMods)
            {
                string statModText = DescribeStatModDynamic(mod);
                if (!string.IsNullOrEmpty(statModText))
                    descriptionText.AppendLine(statModText);
            }
        }
        #endregion
        // Gun summaries, the firing pattern and per-action blocks are appended to the same builder
        // after the stat lines.
        AppendActionText(descriptionText);

        // tradable is filled only when the game item exists and is marked tradable, and its text
        // differs depending on whether the item is also soulbound.
        string tradable = string.Empty;
        var gameItem = GameBase.GetItem(item.defId);
        if (gameItem != null && gameItem.tradable)
        {
            if (item.soulbound)
            {
                // Tradable, soulbound items will show a special string to acknowledge both properties
                tradable = TextMachine.GetUI("itempickup_soulbound_and_tradable");
            }
            else
            {
                tradable = TextMachine.GetUI("itempickup_tradable_only");
            }
        }

        string soulbound = !item.soulbound ? null : TextMachine.GetUI("itempickup_soulbound");
        string tradeAndSoul = string.Empty;
        // When both texts exist they are combined with a localized format. Otherwise whichever one
        // is present is used alone.
        if (!string.IsNullOrEmpty(soulbound) && !string.IsNullOrEmpty(tradable))
        {
            string format = TextMachine.GetUI("itempickup_soulbound_and_tradable_format");
            tradeAndSoul = string.Format(format, tradable, soulbound);
        }
        else if (!string.IsNullOrEmpty(soulbound))
        {
            tradeAndSoul = soulbound;
        }
        else if (!string.IsNullOrEmpty(tradable))
        {
            tradeAndSoul = tradable;
        }

        // Trims the built text before adding the note, so the note sits exactly one blank line
        // below the last stat or action line.
        string desc = descriptionText.ToString().Trim();
        if (!string.IsNullOrEmpty(tradeAndSoul))
            desc += "\n\n" + tradeAndSoul + "\n\n";

		// Only items with a positive use count get the uses line.
		if (item.uses > 0)
		{
			desc += string.Format(TextMachine.GetUI("itempickup_uses"), item.uses);
		}

        // The final Trim removes the trailing blank lines added with the note.
        return desc.Trim();
    }

    /// <summary>
    /// Same formatting as DescribeStatMod, but reads its values from a StatMod and uses the
    /// "_dynamic" format keys.
    /// </summary>
    private static string DescribeStatModDynamic(StatMod mod)
    {
        switch (mod.math)
        {
            case StatModMath.Multiply:
                // A multiplier is shown as a percent change. Example: 1.25 gives 25, and 0.9 gives
                // -10.
                float valueMultiplierPercent = 100 * (mod.amount - 1);
                // Stat names ending in "Susceptibility" flip the sign. Example: 0.8 is shown as
                // +20 instead of -20.
                if (mod.name.EndsWith("Susceptibility"))
                    valueMultiplierPercent = -valueMultiplierPercent;
                return string.Format(TextMachine.GetUI("itempickup_mod_mult_dynamic"),
                                     TextMachine.GetStatName(mod.name),
                                     valueMultiplierPercent >= 0 ? "+" : string.Empty,
                                     valueMultiplierPercent);
            case StatModMath.Add:
                return string.Format(TextMachine.GetUI("itempickup_mod_add_dynamic"),
                                     TextMachine.GetStatName(mod.name),
                                     mod.amount >= 0 ? "+" : string.Empty,
                                     mod.amount);
            case StatModMath.PostAdd:
                return string.Format(TextMachine.GetUI("itempickup_mod_postadd_dynamic"),
                                     TextMachine.GetStatName(mod.name),
                                     mod.amount >= 0 ? "+" : string.Empty,
                                     mod.amount);
        }
        // Math types other than the three handled here produce null, and callers skip null text.
        return null;
    }

    /// <summary>
    /// Formats one stat mod as localized text. Multiply becomes a signed percent, while Add and
    /// PostAdd show the raw signed amount. Example: Add with 15 gives "+" and 15, and -5 gives an
    /// empty sign and -5.
    /// </summary>
    private static string DescribeStatMod(float value, StatModMath statMath, string statName)
    {
        switch (statMath)
        {
            case StatModMath.Multiply:
                // Example: a value of 1.15 gives 100 * 0.15, which is 15 percent, shown with a "+"
                // sign.
                float valueMultiplierPercent = 100 * (value - 1);
                if (statName.EndsWith("Susceptibility"))
                    valueMultiplierPercent = -valueMultiplierPercent;
                return string.Format(TextMachine.GetUI("itempickup_mod_mult"),
                                     TextMachine.GetStatName(statName),
                                     valueMultiplierPercent >= 0 ? "+" : string.Empty,
                                     valueMultiplierPercent);
            case StatModMath.Add:
                return string.Format(TextMachine.GetUI("itempickup_mod_add"),
                                     TextMachine.GetStatName(statName),
                                     value >= 0 ? "+" : string.Empty,
                                     value);
            case StatModMath.PostAdd:
                return string.Format(TextMachine.GetUI("itempickup_mod_postadd"),
                                     TextMachine.GetStatName(statName),
                                     value >= 0 ? "+" : string.Empty,
                                     value);
        }
        return null;
    }

    #region action description stuff

    /// <summary>
    /// Scratch list filled by GatherGuns for each description. It is shared across panels and
    /// cleared on each use.
    /// </summary>
    static List<GunMountConfig> gunCache = new List<GunMountConfig>();

    /// <summary>
    /// Appends gun stats first, then the firing pattern, then a block for each non-gun action,
    /// where each block is a header line plus details. Guns are summarized once up front, so the
    /// per-action loop skips them.
    /// </summary>
    private void AppendActionText(StringBuilder sb)
    {
        gunCache.Clear();
        // Collects every gun mount among the item's actions. summarizeStats chooses between one
        // combined line and one block per gun type.
        IActionableConfigHelpers.GatherGuns(item.actions, ref gunCache);
        if (gunCache.Count > 0)
        {
            if (item.summarizeStats)
                AppendSummarizedGunStats(gunCache, sb);
            else
                AppendGunStats(gunCache, sb);
        }

        // An empty string fallback means no firing pattern line when the item has no entry.
        string firingPattern = TextMachine.GetItemFiringPattern(item.defId, string.Empty);
        if (!string.IsNullOrEmpty(firingPattern))
        {
            sb.AppendLine(string.Format(TextMachine.GetUI("itempickup_stats_firingPattern_format"), firingPattern));
        }

        // Iterates ActionCount entries of item.actions.
        for (int i = 0; i < item.ActionCount; i++)
        {
            IActionableConfig action = item.actions[i];
            // The blank line is appended before the type checks, so skipped gun and player-buff
            // actions still add an empty line, which the Trim in GenerateItemDescription only
            // removes at the ends.
            sb.AppendLine();
            if (action is GunMountConfig)
            {
                continue;
            }
            else if (action is CloudConfig)
            {
                var cloudAction = (CloudConfig)action;

                // The cloud summary text is used as the header as written, so lookup is turned
                // off.
                sb.AppendLine(GetActionHeader(GetCloudDescription(cloudAction.name), false));
                sb.AppendLine(GetCloudStats(cloudAction.name));
            }
            else if (action is UnlockAction)
            {
                sb.AppendLine(GetActionHeader("action_info_unlock"));
                AppendUnlockDescription(action as UnlockAction, sb);
            }
            else if (action is DecorationAction)
            {
                sb.AppendLine(GetActionHeader("action_info_decoration"));
                AppendDecorationDescription(action as DecorationAction, sb);
            }
            else if (action is VariantAction)
            {
                VariantAction variantAction = action as VariantAction;
                sb.AppendLine(GetActionHeader("action_info_variant"));
                sb.AppendLine(TextMachine.FormatSafeUI("action_info_variant_info", TextMachine.GetPlaneClassName(variantAction.planeClass), TextMachine.GetPlaneVariantName(variantAction.planeClass, variantAction.variantId)) );
            }
            else if (action is PlaneXpBoostAction)
            {
                PlaneXpBoostAction planeXpBoostAction = action as PlaneXpBoostAction;
                sb.AppendLine(GetActionHeader("action_info_planexpboost"));
                sb.AppendLine(String.Format(TextMachine.GetUI("action_info_planexpboost_info"), planeXpBoostAction.additionalPercentage, TextMachine.GetDuration(planeXpBoostAction.duration)));
            }
            else if (action is HealthEnergyAction)
            {
                HealthEnergyAction healthEnergyAction = action as HealthEnergyAction;
                sb.AppendLine(GetActionHeader("action_info_healthenergy"));
                if (healthEnergyAction.health > 0)
                    sb.AppendLine(String.Format(TextMachine.GetUI("action_info_healthenergy_health"), healthEnergyAction.health));
                if (healthEnergyAction.energy > 0)
                    sb.AppendLine(String.Format(TextMachine.GetUI("action_info_healthenergy_energy"), healthEnergyAction.energy));
            }
            else if (action is DungeonAction)
            {
                sb.AppendLine(GetActionHeader("action_info_dungeon"));
                AppendDungeonDescription(action as DungeonAction, sb);
            }
            else if (action is CurrencyAction)
            {
                sb.AppendLine(GetActionHeader("action_info_currency"));
                AppendCurrencyDescription(action as CurrencyAction, sb);
            }
            else if (action is SoulboundAction)
            {
                sb.AppendLine(GetActionHeader("action_info_soulbound"));
                AppendSoulboundDescription(action as SoulboundAction, sb);
            }
            else if (action is ManeuverConfig)
            {
                sb.AppendLine(GetActionHeader("action_info_maneuver"));
                string maneuverName = ((ManeuverConfig)action).name;
                sb.AppendLine(TextMachine.GetManeuverName(maneuverName));
            }
            else if (action is SuperSpeedConfig)
            {
                sb.AppendLine(GetActionHeader("action_info_maneuver"));
                sb.AppendLine(TextMachine.GetManeuverName("superspeed"));
            }
            else if (action is StatModActionConfig)
            {
                sb.AppendLine(GetActionHeader("action_info_statboost"));
                var buffAction = action as StatModActionConfig;
                sb.AppendFormat(TextMachine.GetUI("itempickup_buff_stats"), buffAction.duration, buffAction.cooldown);
                AppendStatsDescription(buffAction.mods, sb);
            }
            else if (action is PlayerBuffAction)
            {
                // Player-buff actions get no description of their own.
                continue;
            }
            else if (action is SpawnActionConfig)
            {
                // The header is appended without a newline, so a count larger than 1 appears on
                // the same line in the same bold style as " xN".
                sb.Append(GetActionHeader("action_info_spawn"));
                var spawnAction = action as SpawnActionConfig;
                if (spawnAction.count > 1)
                    sb.AppendLine(GetActionHeader(" x" + spawnAction.count, false));
                else
                    sb.AppendLine(); // Newline after header, since no quantity specified

                sb.AppendFormat(TextMachine.GetUI("itempickup_spawn_stats"), TextMachine.GetUnitName(spawnAction.unit), spawnAction.cooldown);
            }
        }
    }

    /// <summary>
    /// Resolves the unlocked item's display name and puts it into either the action's own text key
    /// or the default unlock text. A custom key that looks up to empty appends nothing.
    /// </summary>
    private static void AppendUnlockDescription(UnlockAction unlockAction, StringBuilder sb)
    {
        string item = TextMachine.GetItemName(unlockAction.item_id);
        string text;
        if (!String.IsNullOrEmpty(unlockAction.text))
            text = TextMachine.GetUI(unlockAction.text);
        else
            text = TextMachine.GetUI("action_info_unlock_text");
        // Uses a plain Replace of "{0}" rather than string.Format, so any other braces in the text
        // are left as written.
        if (!String.IsNullOrEmpty(text))
            sb.AppendLine(text.Replace("{0}", item));
    }

    /// <summary>
    /// Writes "amount name" on its own line. A zero amount or a missing currency id writes nothing.
    /// </summary>
    private static void AppendCurrencyDescription(CurrencyAction currencyAction, StringBuilder sb)
    {
        if (currencyAction.inc_amount != 0 && !String.IsNullOrEmpty(currencyAction.currency_id))
        {
            sb.AppendFormat("{0} {1}\n", currencyAction.inc_amount, TextMachine.GetStoreCurrencyName(currencyAction.currency_id));
        }
    }

    /// <summary>
    /// Appends one line, from the add key or the remove key depending on state.
    /// </summary>
    private static void AppendSoulboundDescription(SoulboundAction soulboundAction, StringBuilder sb)
    {
        if (soulboundAction.state)
            sb.AppendLine(TextMachine.GetUI(TextMachine.GetUI("action_info_soulbound_add")));
        else
            sb.AppendLine(TextMachine.GetUI(TextMachine.GetUI("action_info_soulbound_remove")));
    }

    /// <summary>
    /// Appends the dungeon name line only when the action names a dungeon type.
    /// </summary>
    private static void AppendDungeonDescription(DungeonAction dungeonAction, StringBuilder sb)
    {
        if (!String.IsNullOrEmpty(dungeonAction.type))
        {
            sb.AppendLine(string.Format(TextMachine.GetUI("action_info_dungeon_short_extra"), TextMachine.GetDungeonName(dungeonAction.type)));
        }
    }

    /// <summary>
    /// Lists what the decoration clears (colors, livery, trails) and then what it applies. Each
    /// part comes from the decoration resolved from the config and is written only when its flag is
    /// set.
    /// </summary>
    private static void AppendDecorationDescription(DecorationAction decorationAction, StringBuilder sb)
    {
        if (decorationAction.cleanColors)
            sb.AppendLine(TextMachine.GetUI("action_info_decoration_clean_colors"));
        if (decorationAction.cleanLivery)
            sb.AppendLine(TextMachine.GetUI("action_info_decoration_clean_livery"));
        if (decorationAction.cleanTrails)
            sb.AppendLine(TextMachine.GetUI("action_info_decoration_clean_trails"));
        // The decoration is resolved from SBConfig, and its has-flags decide which extra color,
        // livery and trail lines appear.
        Decoration decoration = decorationAction.GetDecoration(SBConfig.Instance);
        if (decoration.hasColor2)
            sb.AppendLine(string.Format(TextMachine.GetUI("action_info_decoration_extra2"), decoration.hexColor2));
        if (decoration.hasColor3)
            sb.AppendLine(string.Format(TextMachine.GetUI("action_info_decoration_extra3"), decoration.hexColor3));
        if (decoration.hasLivery)
            sb.AppendLine(string.Format(TextMachine.GetUI("action_info_decoration_livery"), decoration.livery));
        if (decoration.hasNormalTrail)
            sb.AppendLine(TextMachine.FormatSafeUI("action_info_decoration_normalTrail",
                TextMachine.GetDecorationTitle(decoration.GetNormalTrailFXName(SBConfig.Instance))));
        if (decoration.hasSuperTrail)
            sb.AppendLine(TextMachine.FormatSafeUI("action_info_decoration_superTrail",
                TextMachine.GetDecorationTitle(decoration.GetSuperTrailFXName(SBConfig.Instance))));
    }

    /// <summary>
    /// Wraps text in bold white rich-text tags. With lookup true the argument is a UI text key.
    /// With false it is shown as given, for cloud summaries and spawn counts.
    /// </summary>
    private static string GetActionHeader(string actionHeaderID, bool lookup = true)
    {
        string text = lookup ? TextMachine.GetUI(actionHeaderID) : actionHeaderID;
        return string.Format("<color=#ffffff><b>{0}</b></color>", text);
    }

    /// <summary>
    /// Appends one line for each stat mod in a stat-boost action. A null array appends nothing, and
    /// mods that DescribeStatMod returns null for are skipped.
    /// </summary>
    private static void AppendStatsDescription(StatMod[] mods, StringBuilder text)
    {
        if (mods == null)
            return;

        foreach (StatMod mod in mods)
        {
            string modText = DescribeStatMod(mod.amount, mod.math, mod.name);
            if (!string.IsNullOrEmpty(modText))
                text.AppendLine(modText);
        }
    }

    private static string GetCloudDescription(string cloudName)
    {
        // A null cloud name returns a fixed placeholder string instead of looking anything up.
        if (cloudName == null)
            return "TODO: describe non-cloud secondaries";

        var clouds = SBConfig.Instance.GetCloudConfigs();
        // An unknown cloud name logs a warning and returns an empty string, which still gets
        // wrapped as an empty bold header.
        CloudConfig cloud = clouds.GetDefault(cloudName, null);
        if (cloud == null)
        {
            Jot.Warn("No config for cloud", cloudName);
            return string.Empty;
        }

        string cloudID = cloud.cloudPrefab;
        string summary = TextMachine.GetItemSummary(cloudID);
        // GetItemSummary returning the id unchanged is treated as "no summary entry". The warning
        // is logged, but the id is still returned as the text.
        if (summary == cloudID)
        {
            Jot.Warn("No item_summaries entry in text.bytes for", cloudID);
        }

        return summary;
    }

    /// <summary>
    /// Formats the stats line for a cloud action by its prefab name, with the effect, radius or
    /// buff time, lifetime and cost. Unknown names, prefabs not listed below and missing configs
    /// all give an empty string.
    /// </summary>
    private static string GetCloudStats(string cloudName)
    {
        var clouds = SBConfig.Instance.GetCloudConfigs();
        CloudConfig cloud = clouds.GetDefault(cloudName, null);
        if (cloud == null)
        {
            Jot.Warn("No config for cloud", cloudName);
            return string.Empty;
        }

        string cloudID = cloud.cloudPrefab;

        if (cloudID != null)
        {
            // Summarize effect, duration and firing rate
            switch (cloudID)
            {
                case "poisonCloud":
                case "poisonBlast":
                    {
                        string format = TextMachine.GetUI("itempickup_cloud_poison_stats");
                        return string.Format(format, cloud.effect, cloud.initialRadius, cloud.lifetime, cloud.cost);
                    }
                case "damageCloud":
                    {
                        string format = TextMachine.GetUI("itempickup_cloud_damage_stats");
                        return string.Format(format, cloud.effect, cloud.bufftime, cloud.lifetime, cloud.cost);
                    }
                case "damageResistAura":
                    {
                        // Converts the stored coefficient into a percent reduction. Example:
                        // effect 1.25 gives 100 - 100/1.25 = 20, rounded to 20.
                        string format = TextMachine.GetUI("itempickup_cloud_resist_stats");
                        // Numbers are kept in per unit decimal coefficient form (not percentages like stat mods), but for readability we convert them back to percentages.
                        return string.Format(format, Mathf.RoundToInt(100f - 100f / cloud.effect), cloud.bufftime, cloud.lifetime, cloud.cost);
                    }
                case "healCloud":
                    {
                        string format = TextMachine.GetUI("itempickup_cloud_heal_stats");
                        return string.Format(format, cloud.effect, cloud.initialRadius, cloud.lifetime, cloud.cost);
                    }
                case "rechargeCloud":
                    {
                        string format = TextMachine.GetUI("itempickup_cloud_recharge_stats");
                        return string.Format(format, cloud.effect, cloud.initialRadius, cloud.lifetime, cloud.cost);
                    }
                case "healAura":
                    {
                        string format = TextMachine.GetUI("itempickup_cloud_healaura_stats");
                        return string.Format(format, cloud.effect, cloud.initialRadius, cloud.lifetime, cloud.cost);
                    }
            }
        }

        // Reached for a null prefab name or one the switch does not list.
        return string.Empty;
    }

    #endregion

    /// <summary>
    /// Maps the comparison of the item against the player's current gear to a sprite: Better, Worse
    /// or Unusable. Every other result gives null, which Init uses to hide the icon.
    /// </summary>
    Sprite FindComparisonIcon()
    {
        ItemIcon.ComparisonResultEnum compareResult = ItemIcon.Compare(item);
        Sprite icon =
            compareResult == ItemIcon.ComparisonResultEnum.Better ? BetterIconSprite :
            compareResult == ItemIcon.ComparisonResultEnum.Worse ? WorseIconSprite :
            compareResult == ItemIcon.ComparisonResultEnum.Unusable ? UnusableIconSprite :
            null;
        return icon;
    }

    /// <summary>
    /// Shows the local player's plane with the dye applied, in a pooled preview panel placed beside
    /// this one. Nothing spawns if the store guess for this defId fails.
    /// </summary>
    void ShowPlanePreview()
    {
        string dyeItemDefId = item.defId;
        
        PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
        
        // Starts from the default Decoration when there is no current plane, so the dye guess
        // still has a base to work from.
        Decoration currentDecoration = default(Decoration);
        if(localPlayerRecord != null && localPlayerRecord.currentPlaneRecord != null)
        {
            currentDecoration = Decoration.GetPlaneOrDefaultDecoration(localPlayerRecord.currentPlaneRecord, null, SBConfig.Instance);
        }
        
        // This code is copied from the store code in UGUIStoreItemDetails.cs. Requires that
        // only dye items contain the substring "dye" so that we don't generate a dyed preview of
        // every store item.
        PlayerClassConfig planeToApply;
        VariantConfig variantToApply;
        Decoration newDecoration;
        // The store helper returns the plane class, variant and resulting decoration to preview.
        // Any class or variant it leaves null is filled from the player's current plane below,
        // when one exists.
        if (dyeItemDefId != null
            && StoreManager.GuessPlayerVariantDecorationInfo(
                dyeItemDefId,
                currentDecoration,
                out planeToApply,
                out variantToApply,
                out newDecoration))
        {
            if(localPlayerRecord != null && localPlayerRecord.currentPlaneRecord != null)
            {
                if (planeToApply == null)
                    planeToApply = SBConfig.Instance.GetPlayerClassConfig(localPlayerRecord.currentPlaneRecord.planeClass);

                if (variantToApply == null && planeToApply != null)
                    variantToApply = planeToApply.GetVariantById(localPlayerRecord.currentPlaneRecord.planeVariant);
            }

            RectTransform holder = planeIconPanelPrefab.transform as RectTransform;
            // Spawned from the "UI" pool under this panel's parent, not under the panel itself.
            // HidePlanePreview despawns it into the same pool.
            RectTransform rt = (RectTransform)PoolManager.Pools["UI"].Spawn(holder, transform.parent.transform);
            rt.localScale = holder.localScale;

            //pivot is where you get moved around from.
            rt.pivot = new Vector3(0f, .5f);
            
            // Anchored at the right-middle of the parent with a left-middle pivot, then shifted
            // right by this panel's width.
            rt.anchorMax = rt.anchorMin = new Vector3(1, .5f);
            rt.anchoredPosition = new Vector2(GetComponent<RectTransform>().sizeDelta.x, 0f);

            // The art path comes from the chosen class and variant, and ShowIcon draws it with the
            // new decoration.
            string picpath = UGUIPlaneListItem.GetArt(planeToApply, variantToApply);

            planeIconPanel = rt.GetComponent<PlaneIconPanel>();
            planeIconPanel.ShowIcon(rt, picpath, newDecoration);
        }
    }

    /// <summary>
    /// Hides the preview and returns it to the "UI" pool. The reference is cleared so a second call
    /// does nothing.
    /// </summary>
    void HidePlanePreview()
    {
        if (planeIconPanel != null)
        {
            planeIconPanel.HideIcon();
            PoolManager.Pools["UI"].Despawn(planeIconPanel.transform);
            planeIconPanel = null;
        }
    }
}
