/*
 * Describes an item read from config: its slot, tier, trade values, look and the actions it
 * grants, and turns those actions into short stat lines for display. FromDoc fills the fields,
 * picks the action list and applies slot-based defaults for soulbound, tradable and trash mode;
 * PostReify then gives unnamed actions IDs and folds the gun mounts into the action list.
 * GetShortStats reads the bound actions, through the Gather helpers and a type switch, into a
 * dictionary of labelled numbers and a set of text labels. StatMod holds one stat change and
 * formats it at a level.
 */
using System;
using System.Collections.Generic;
using DarkConfig;
using UnityEngine;
using VeldeNia.Common;

public class ItemConfig
{
    /// <summary>
    /// One display value; isResistancesChange marks a multiplicative susceptibility mod rather than
    /// a plain stat.
    /// </summary>
    public class StatModDescription
    {
        public bool isResistancesChange;
        public float statValue;

        public StatModDescription(float value, bool isResist = false)
        {
            statValue = value;
            isResistancesChange = isResist;
        }
    }

    /// <summary>
    /// Slot and id must be present in the doc; FromDoc lets every other field be missing.
    /// </summary>
    [ConfigMandatory] public EquipmentSlot slot;

    [ConfigMandatory] public string id;

    public bool obsolete;
    public string obsoleteMigrateTo; // Item ID String to store item under
    public bool overrideTradeValue = false;
    public int overrideTradeValueNormal = 0;
    public int overrideTradeValueSoulbound = 0;
    public int overrideTradeValueExtraSoulbound = 0;
    public int overrideTradeValueExtraNormal = 0;

    public int tier;
    public string tag;
    public TagSet extraTags;
    public string icon;
    public string unlock;
    public bool soulbound;
    public bool summarizeStats;
    public ItemDropTrashMode dropTrashMode;
    public bool devourOnPickup;

    public string hexColor;
    /// <summary>
    /// White when no hex string is set, and also when the string fails to parse into a colour.
    /// </summary>
    public Color color { get { if (!hasColor) return Color.white; var c = hexColor.HexToColor(); return c != null ? c.Value : Color.white; } }
    public bool hasColor { get { return !String.IsNullOrEmpty(hexColor); } }

    public string plane;
    public int amount;
    public int uses;
    public StatMod[] statMods;
    GunMountConfig[] gunMounts;

    public IList<IActionableConfig> boundActions;
    /// <summary>
    /// Zero rather than an exception when no actions were read.
    /// </summary>
    public int BoundActionCount { get { return (boundActions != null ? boundActions.Count : 0); } }
    public bool preRelease;

    public bool tradable = true;

    public override string ToString()
    {
        return String.Format("ItemConfig({0}, {1}, {2})", id, tag, tier);
    }

    public void GatherGuns(ref List<GunMountConfig> gunsOut)
    {
        IActionableConfigHelpers.GatherGuns(boundActions, ref gunsOut);
    }

    public void GatherUnitSpawnHashes(ref HashSet<int> unitSpawnHashes)
    {
        IActionableConfigHelpers.GatherUnitSpawnHashes(boundActions, ref unitSpawnHashes);
    }

    public void GatherCloudSpawnHashes(ref HashSet<int> cloudSpawnHashes)
    {
        IActionableConfigHelpers.GatherCloudSpawnHashes(boundActions, ref cloudSpawnHashes);
    }

    /// <summary>
    /// Needs FromDoc to have run first: names unnamed actions with the item id as base, then
    /// appends gunMounts, but only when boundActions is a List. When FromDoc set boundActions to
    /// the gunMounts array itself, that type check fails, so the guns are not added a second time.
    /// Nothing happens when the item has no actions.
    /// </summary>
    public void PostReify(SBConfig config)
    {
        if (boundActions == null) return;
        IActionableConfigHelpers.AddMissingActionIDs(boundActions, id, config);
        if (gunMounts != null && gunMounts.Length > 0)
        {
            if (boundActions is List<IActionableConfig>)
            {
                (boundActions as List<IActionableConfig>).AddRange(gunMounts);
            }
        }
    }

    /// <summary>
    /// Keys each mod by its localised stat name, so a later mod on the same stat, or a key
    /// GetShortStats already wrote, is overwritten. A mod counts as a resistance change only when
    /// it multiplies a stat whose name ends in Susceptibility.
    /// </summary>
    void GetShortStatMods(Dictionary<string, StatModDescription> modDescriptions, StatMod[] statMods)
    {
        if (statMods != null)
        {
            foreach (var mod in statMods)
            {
                var name = TextMachine.GetStatName(mod.name);
                var value = mod.amount;
                var isResist = false;
                if (mod.math == StatModMath.Multiply && mod.name.EndsWith("Susceptibility"))
                {
                    isResist = true;
                }

                modDescriptions[name] = new StatModDescription(value, isResist);
            }
        }
    }

    /// <summary>
    /// Generates descriptions used to show stats in a compact format.
    /// </summary>
    /// <param name="shortStats">Adds stats (as damage numbers, percentages, etc.) and the values they modify in the dictionary to this parameter.</param>
    public void GetShortStats(Dictionary<string, StatModDescription> shortStats, HashSet<string> shortLabels)
    {
        // All guns are summed as one weapon: damage is the total DPS, while cooldown and range are
        // averages weighted by each gun's DPS. Example: guns with DPS 10 and 30 and cooldowns 0.5
        // and 0.1 give (5 + 3) / 40 = 0.2.
        List<GunMountConfig> guns = new List<GunMountConfig>();
        GatherGuns(ref guns);
        if (guns.Count > 0)
        {
            float totalDps = 0.0f;
            float totalGunCooldown = 0.0f;
            float totalGunRange = 0.0f;
            foreach (var gun in guns)
            {
                var cfg = gun.GetGunConfig(SBConfig.Instance);
                float dps = cfg.getDPS();
                totalDps += dps;
                totalGunCooldown += cfg.cooldown * dps;
                // Range is speed times lifetime, the distance a shot travels, weighted by DPS in
                // the same way as the cooldown.
                totalGunRange += (cfg.speed * cfg.lifetime * dps);
                if (cfg.isIgnoringWalls)
                    shortLabels.Add(TextMachine.GetUI("item_stats_ignores_walls"));

                if (cfg.isPiercing)
                    shortLabels.Add(TextMachine.GetUI("item_stats_piercing"));

                if (cfg.isRicocheting)
                    shortLabels.Add(TextMachine.GetUI("item_stats_ricochet"));

                // shortLabels is a set, so a trait shared by several guns is listed once.
                if (cfg.effect != EffectType.None) shortLabels.Add(TextMachine.GetElement(cfg.effect));
            }
            // Keys are localised UI strings, so entries are grouped by their display text.
            shortStats[TextMachine.GetUI("item_stats_damage")] = new StatModDescription(totalDps);
            shortStats[TextMachine.GetUI("item_stats_cooldown")] = new StatModDescription(totalGunCooldown / totalDps);
            shortStats[TextMachine.GetUI("item_stats_range")] = new StatModDescription(totalGunRange / totalDps);
        }
        // Item-level stat mods run after the gun totals and replace any entry with the same label.
        if (statMods != null) GetShortStatMods(shortStats, statMods);

        if (boundActions != null)
        {
            // For each action only the first cast that succeeds picks a branch; guns are skipped
            // because they were summed above, and soulbound and player-buff actions add nothing.
            foreach (var action in boundActions)
            {
                var gun = action as GunMountConfig;
                var soulbound = action as SoulboundAction;
                var unlock = action as UnlockAction;
                var currency = action as CurrencyAction;
                var dungeon = action as DungeonAction;
                var decoration = action as DecorationAction;
                var variant = action as VariantAction;
                var planeXpBoost = action as PlaneXpBoostAction;
                var healthenergy = action as HealthEnergyAction;
                var cloud = action as CloudConfig;
                var maneuver = action as ManeuverConfig;
                var superspeed = action as SuperSpeedConfig;
                var statmod = action as StatModActionConfig;
                var spawn = action as SpawnActionConfig;
                var playerbuff = action as PlayerBuffAction;

                if (gun != null) { /* treat the guns as a whole; handled above */ }
                else if (soulbound != null) { /* not relevant */ }
                else if (unlock != null)
                {
                    var tooltip = TextMachine.GetUI("action_info_unlock_short");
                    // The unlock label is left out when its localised text is missing; otherwise
                    // {0} is replaced with the unlocked item's name.
                    if (!string.IsNullOrEmpty(tooltip))
                    {
                        var po = TextMachine.GetItemName(unlock.item_id);
                        shortLabels.Add(tooltip.Replace("{0}", po));
                    }

                }
                else if (currency != null)
                {
                    if(!string.IsNullOrEmpty(currency.currency_id)) {
                        var currencyName = TextMachine.GetStoreCurrencyName(currency.currency_id);
                        shortLabels.Add(String.Format(TextMachine.GetUI("action_info_currency_short"), currency.inc_amount, currencyName));
                    }
                }
                else if (dungeon != null)
                {
                    // Dungeon actions add a label only when they name a type.
                    if (!string.IsNullOrEmpty(dungeon.type)) shortLabels.Add(String.Format(TextMachine.GetUI("action_info_dungeon_short_extra"), TextMachine.GetDungeonName(dungeon.type)));
                }
                else if (decoration != null)
                {
                    var deco = decoration.GetDecoration(SBConfig.Instance);
                    // One label for each colour, livery or trail the decoration actually has.
                    if (deco.hasColor1) shortLabels.Add(String.Format(TextMachine.GetUI("action_info_decoration_short_extra"), deco.hexColor1));
                    if (deco.hasColor2) shortLabels.Add(String.Format(TextMachine.GetUI("action_info_decoration_short_extra"), deco.hexColor2));
                    if (deco.hasColor3) shortLabels.Add(String.Format(TextMachine.GetUI("action_info_decoration_short_extra"), deco.hexColor3));
                    if (deco.hasLivery) shortLabels.Add(String.Format(TextMachine.GetUI("action_info_decoration_short_livery"), deco.livery));
                    if (deco.hasNormalTrail) shortLabels.Add(TextMachine.FormatSafeUI("action_info_decoration_short_normalTrail", TextMachine.GetDecorationTitle(deco.GetNormalTrailFXName(SBConfig.Instance))));
                    if (deco.hasSuperTrail) shortLabels.Add(TextMachine.FormatSafeUI("action_info_decoration_short_superTrail", TextMachine.GetDecorationTitle(deco.GetSuperTrailFXName(SBConfig.Instance))));
                }
                else if (variant != null)
                {
                    shortLabels.Add(TextMachine.FormatSafeUI("action_info_variant_short", TextMachine.GetPlaneClassName(variant.planeClass), TextMachine.GetPlaneVariantName(variant.planeClass, variant.variantId)));
                }
                else if (planeXpBoost != null)
                {
                    shortLabels.Add(TextMachine.FormatSafe(TextMachine.GetUI("action_info_planexpboost_short"), planeXpBoost.additionalPercentage, TextMachine.GetDuration(planeXpBoost.duration)));
                }
                else if (healthenergy != null)
                {
                    // Health and energy labels appear only for positive amounts.
                    if(healthenergy.health > 0) shortLabels.Add(string.Format(TextMachine.GetUI("action_info_healthenergy_short_health"), healthenergy.health));
                    if(healthenergy.energy > 0) shortLabels.Add(string.Format(TextMachine.GetUI("action_info_healthenergy_short_energy"), healthenergy.energy));
                }
                else if (cloud != null)
                {
                    var prefab = cloud.cloudPrefab;
                    // The prefab name decides which labels cloud.effect and the second value,
                    // either the starting radius or the buff time, are shown under; any other
                    // prefab shows its item summary text as a label instead.
                    if (prefab == "poisonCloud" || prefab == "poisonBlast")
                    {
                        shortStats[TextMachine.GetUI("item_stats_cloud_dps")] = new StatModDescription(cloud.effect);
                        shortStats[TextMachine.GetUI("item_stats_cloud_radius")] = new StatModDescription(cloud.initialRadius);
                    }
                    else if (prefab == "damageCloud")
                    {
                        shortStats[TextMachine.GetUI("item_stats_cloud_multi")] = new StatModDescription(cloud.effect);
                        shortStats[TextMachine.GetUI("item_stats_cloud_duration")] = new StatModDescription(cloud.bufftime);
                    }
                    else if (prefab == "damageResistAura")
                    {

                        shortStats[TextMachine.GetUI("item_stats_cloud_shield")] = new StatModDescription(cloud.effect);
                        shortStats[TextMachine.GetUI("item_stats_cloud_duration")] = new StatModDescription(cloud.bufftime);
                    }
                    else if (prefab == "healCloud" || prefab == "healAura")
                    {
                        shortStats[TextMachine.GetUI("item_stats_cloud_hps")] = new StatModDescription(cloud.effect);
                        shortStats[TextMachine.GetUI("item_stats_cloud_radius")] = new StatModDescription(cloud.initialRadius);
                    }
                    else if (prefab == "rechargeCloud")
                    {
                        shortStats[TextMachine.GetUI("item_stats_cloud_sps")] = new StatModDescription(cloud.effect);
                        shortStats[TextMachine.GetUI("item_stats_cloud_radius")] = new StatModDescription(cloud.initialRadius);
                    }
                    else
                    {
                        shortLabels.Add(TextMachine.GetItemSummary(prefab));
                    }
                }
                else if (maneuver != null)
                {
                    var name = maneuver.name;
                    shortLabels.Add(TextMachine.GetManeuverName(name));
                }
                else if (superspeed != null)
                {
                    shortLabels.Add(TextMachine.GetManeuverName("superspeed"));
                }
                else if (statmod != null)
                {
                    // Stat-mod actions write the same cooldown key as the gun totals, so when both
                    // exist their cooldown replaces the guns' weighted average.
                    shortStats[TextMachine.GetUI("item_stats_duration")] = new StatModDescription(statmod.duration);
                    shortStats[TextMachine.GetUI("item_stats_cooldown")] = new StatModDescription(statmod.cooldown);
                    GetShortStatMods(shortStats, statmod.mods);
                }
                else if (spawn != null)
                {
                    shortStats[TextMachine.GetUI("item_stats_spawn")] = new StatModDescription(spawn.count);
                    shortStats[TextMachine.GetUI("item_stats_cooldown")] = new StatModDescription(spawn.cooldown);
                }
                else if (playerbuff != null)
                {
                }
            }
        }
    }

    /// <summary>
    /// Missing fields are allowed except the mandatory ones. An item without an actions key uses
    /// its gunMounts array as its action list.
    /// </summary>
    public static ItemConfig FromDoc(ItemConfig existing, DocNode doc)
    {
        if(existing == null) existing = new ItemConfig();
        ConfigReifier.SetFieldsOnObject(ref existing, doc, ConfigOptions.AllowMissing_ExceptMandatory);

        if (doc.ContainsKey ("actions")) {
			ConfigReifier.Reify(ref existing.boundActions, doc["actions"]);
		} else {
			existing.boundActions = existing.gunMounts;
		}

        // The defaults below apply only when the doc leaves the key out, so an explicit value
        // always wins. Equippable here means an equippable slot at tier 1 or lower; for example, a
        // tier 2 item in a non-Quest slot gets none of these defaults, while a Quest item becomes
        // soulbound and untradable at any tier.
        bool equippable = existing.slot.IsEquippable() && existing.tier <= 1; // For now, don't apply this to consumeables
        if (!doc.ContainsKey("soulbound"))
        {
            if (existing.slot == EquipmentSlot.Quest || equippable) existing.soulbound = true;
        }

        if (!doc.ContainsKey("tradable"))
        {
            if (existing.slot == EquipmentSlot.Quest) existing.tradable = false;
        }

        if (!doc.ContainsKey("dropTrashMode"))
        {
            if (equippable)
            {
                existing.dropTrashMode = ItemDropTrashMode.Always;
            }
        }

        return existing;
    }
}

/// <summary>
/// One stat change read from config: a stat name, an amount and whether it adds or multiplies,
/// optionally scaled by a level taken from the chosen source.
/// </summary>
public class StatMod {
    [ConfigMandatory] public string name;
    [ConfigMandatory] public float amount;
    [ConfigMandatory] public StatModMath math;
    public bool leveling;

    // Tells GameServer where to get the level to use when calculating stat mods.  If a given stat shouldn't be leveling, make sure to set leveling=false
    public enum LevelingSource
    {
        Context, // Use the 'contextLevel' variable as the level to use.  Presumed to come from pilot or plane, unless a function chooses to override this, i.e. BossMods
        Plane,
        Pilot,
        NearbyPlayers
    }
    /// <summary>
    /// Passed to the level delegate in GetTotalAtLevel to choose which level is used.
    /// </summary>
    public LevelingSource levelingSource;

    public static StatMod FromDoc(StatMod existing, DocNode doc)
    {
        if (existing == null) {
            existing = new StatMod();
        }
        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }

    // This assumes only level=1 ever needs additional amount to be added.  If that changes, this function might not make sense.  ALSO - BOSSMODS are STILL multiplicative with additiveSkillMod, but are exempt from 0.01 cap on the additiveSkillMod due to zero stat plane being intentional
    public float GetTotalAtLevel(int contextLevel, PlayerClassConfig.GetLevelBySource levelBySource)
    {
        // Without a delegate the level is 0. Multiply mods go to the multiplicative formula and
        // every other math kind to the additive one, with the leveling flag passed through.
        var level = levelBySource == null ? 0 : levelBySource(contextLevel, levelingSource);
        return math != StatModMath.Multiply ? UnitScript.ComputeAdditiveSkillMod(amount, level, leveling) : UnitScript.ComputeMultiplicativeSkillMod(amount, level, leveling);
    }

    public string ToString(int contextLevel, PlayerClassConfig.GetLevelBySource levelBySource, 
        string format = "{0}: {1}", // {0} is stat name {1} is stat value
        float additionalAmount = 0)
    {
        float value = GetTotalAtLevel(contextLevel, levelBySource);
        if (additionalAmount != 0) // For now, this function appears to only take context level as "1"
        {
            // For Multiply the two bonuses add rather than multiply: a value of 1.2 with
            // additionalAmount 1.1 gives 1 + 0.2 + 0.1 = 1.3, which is shown as +30%.
            if (math == StatModMath.Multiply)
            {
                value = 1 + (value - 1) + (additionalAmount - 1); // Make sure above statement won't return 'onlyMultiplyBonus' since we already did this math once above
            }
            else
            {
                value += additionalAmount;
            }
        }

        // Additive values print signed with up to two decimals (2.5 gives +2.5); Multiply values
        // print as a signed percentage of the bonus over 1 (0.9 gives -10%).
        var valueStr = math != StatModMath.Multiply ? value.ToString("+0.##;-0.##") : (100f*(value-1)).ToString("+0.##;-0.##") + "%";

        return string.Format(format, TextMachine.GetStatName(name), valueStr);
    }

    public string GetLevelUpString()
    {
        // Null for mods that don't level; otherwise the raw amount is formatted the same way
        // ToString formats a total.
        if (!leveling) return null;
        if (math != StatModMath.Multiply) return amount.ToString("+0.##;-0.##");
        return (100f * (amount - 1)).ToString("+0.##;-0.##") + "%";
    }
}
