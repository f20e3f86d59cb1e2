using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DarkConfig;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// The game's texts. The config document "localization" lists the locales; each locale's text
/// tables are the documents Localization/{locale id}/{table} (ui, store, items, units, ...), read
/// through DarkConfig from the same bundle as the other configs. A table maps a key to a text, to
/// a list of variants (one is picked at random where the caller passes an Rng, else the first), or
/// to a dictionary of fields, which are looked up as "key.field". A key the current locale lacks is
/// looked up in the first locale; a key no locale has gives the fallback that each lookup names.
/// </summary>
public static partial class TextMachine
{
    public const string ConfigName = "localization";
    public const string TablesFolder = "Localization";
    const string SavedLocaleKey = "locale";

    const string UI = "ui";
    const string STORE = "store";
    const string ITEMS = "items";
    const string UNITS = "units";
    const string DUNGEONS = "dungeons";
    const string PLANES = "planes";
    const string SKILLS = "skills";
    const string SKILL_GROUPS = "skillGroups";
    const string STATS = "stats";
    const string MANEUVERS = "maneuvers";
    const string BUFFS = "buffs";
    const string BUILDINGS = "buildings";
    const string DECORATIONS = "decorations";
    const string QUICK_CHAT = "quickChat";
    const string QUESTS = "quests";
    const string QUEST_GIVERS = "questGivers";
    const string EVENTS = "events";
    const string LORE = "lore";
    const string BARKS = "barks";
    const string CONVERSATIONS = "conversations";
    const string CHARACTERS = "characters";
    const string LEGAL = "legal";
    const string STORES = "stores";
    const string STORE_SECTIONS = "storeSections";
    const string STORE_PRODUCTS = "storeProducts";
    const string CURRENCIES = "currencies";
    const string SETPIECES = "setpieces";
    const string TERRITORIES = "territories";
    const string REGIONS = "regions";
    const string ELEMENTS = "elements";
    const string RANKS = "ranks";
    const string CONTROLS = "controls";
    const string ACTIONS = "actions";

    /// <summary>
    /// Raised by TriggerRefresh (a locale was loaded, a key was rebound): shown texts look
    /// themselves up again.
    /// </summary>
    public static event Action RefreshNecessary;

    /// <summary>
    /// The locale the texts are in. It is chosen at Init and stays for the whole run.
    /// </summary>
    public static Locale CurrentLocale { get; private set; }

    /// <summary>
    /// The locale the player picked; it differs from CurrentLocale until the game restarts.
    /// </summary>
    public static Locale SavedLocale { get; private set; }

    static readonly List<Locale> locales = new List<Locale>();
    static Dictionary<string, Dictionary<string, string[]>> tables = new Dictionary<string, Dictionary<string, string[]>>();
    static Dictionary<string, Dictionary<string, string[]>> fallbackTables = tables;
    static readonly HashSet<string> reportedMissing = new HashSet<string>();

    static readonly Regex placeholderPattern = new Regex("<([A-Za-z]+):([^<>]+)>");
    static readonly Regex actionPattern = new Regex("<action:([^<>]+)>");

    #region locales
    /// <summary>
    /// Reads the locales and the tables of the current one from the preloaded configs. The current
    /// locale is the one given with -locale, else the saved one, else the first.
    /// </summary>
    public static void Init()
    {
        locales.Clear();
        DocNode doc = Config.Load(ConfigName);
        if (doc != null && doc.ContainsKey("locales"))
        {
            List<Locale> read = null;
            ConfigReifier.Reify(ref read, doc["locales"]);
            locales.AddRange(read);
        }
        if (locales.Count == 0)
        {
            Debug.LogError("TextMachine: no locales in the config " + ConfigName);
            locales.Add(new Locale { id = "en", name = "English" });
        }

        SavedLocale = FindLocale(PlayerPrefsCache.Instance.GetString(SavedLocaleKey, string.Empty)) ?? locales[0];
        CurrentLocale = FindLocale(CommandLine.Locale) ?? SavedLocale;

        tables = LoadTables(CurrentLocale);
        fallbackTables = CurrentLocale == locales[0] ? tables : LoadTables(locales[0]);
        reportedMissing.Clear();
        TriggerRefresh();
    }

    public static string[] GetLocaleNames()
    {
        return locales.ConvertAll(l => l.name).ToArray();
    }

    /// <summary>
    /// Saves the choice for the next start; the texts stay in CurrentLocale until then.
    /// </summary>
    public static void SetSavedLocaleToIndex(int index)
    {
        if (index < 0 || index >= locales.Count)
        {
            return;
        }
        SavedLocale = locales[index];
        PlayerPrefsCache.Instance.SetString(SavedLocaleKey, SavedLocale.id);
        PlayerPrefsCache.Instance.Save();
    }

    public static void TriggerRefresh()
    {
        if (RefreshNecessary != null)
        {
            RefreshNecessary();
        }
    }

    static Locale FindLocale(string id)
    {
        return string.IsNullOrEmpty(id) ? null : locales.Find(l => l.id == id);
    }

    static Dictionary<string, Dictionary<string, string[]>> LoadTables(Locale locale)
    {
        var result = new Dictionary<string, Dictionary<string, string[]>>();
        string prefix = TablesFolder + "/" + locale.id + "/";
        foreach (string file in Config.FileManager.GetFilesByGlob(prefix + "*"))
        {
            var table = new Dictionary<string, string[]>();
            AddEntries(table, string.Empty, Config.Load(file));
            result[file.Substring(prefix.Length)] = table;
        }
        if (result.Count == 0)
        {
            Debug.LogError("TextMachine: no text tables for the locale " + locale.id);
        }
        return result;
    }

    /// <summary>
    /// Nested dictionaries become dotted keys; a list keeps its items as variants.
    /// </summary>
    static void AddEntries(Dictionary<string, string[]> table, string prefix, DocNode node)
    {
        if (node == null || node.Type != DocNodeType.Dictionary)
        {
            return;
        }
        foreach (var pair in node.Pairs)
        {
            string key = prefix + pair.Key;
            switch (pair.Value.Type)
            {
                case DocNodeType.Dictionary:
                    AddEntries(table, key + ".", pair.Value);
                    break;
                case DocNodeType.List:
                    var variants = new List<string>();
                    foreach (DocNode v in pair.Value.Values)
                    {
                        variants.Add(v.StringValue);
                    }
                    table[key] = variants.ToArray();
                    break;
                default:
                    table[key] = new[] { pair.Value.StringValue };
                    break;
            }
        }
    }
    #endregion

    #region lookup
    static string[] FindEntry(string table, string key)
    {
        if (key == null)
        {
            return null;
        }
        return FindEntry(tables, table, key) ?? FindEntry(fallbackTables, table, key);
    }

    static string[] FindEntry(Dictionary<string, Dictionary<string, string[]>> from, string table, string key)
    {
        Dictionary<string, string[]> entries;
        string[] entry;
        if (from.TryGetValue(table, out entries) && entries.TryGetValue(key, out entry) && entry.Length > 0)
        {
            return entry;
        }
        return null;
    }

    /// <summary>
    /// The text (the first variant) of key, or null.
    /// </summary>
    static string Find(string table, string key)
    {
        string[] entry = FindEntry(table, key);
        return entry == null ? null : entry[0];
    }

    static string Field(string table, string id, string field)
    {
        return Find(table, id + "." + field);
    }

    /// <summary>
    /// The text of key, or fallback, with a warning the first time a key is missing.
    /// </summary>
    static string Text(string table, string key, string fallback, bool warnIfMissing = true)
    {
        string text = Find(table, key);
        if (text != null)
        {
            return text;
        }
        if (warnIfMissing && reportedMissing.Add(table + ":" + key))
        {
            Debug.LogWarning("TextMachine: no " + table + " text for " + key + " in " + CurrentLocale);
        }
        return fallback;
    }

    /// <summary>
    /// One variant of the entry, picked with rng; fallback when the table has no such key.
    /// </summary>
    public static string ResolveTextEntry(string table, string key, string fallback, ref Rng rng)
    {
        string[] entry = FindEntry(table, key);
        if (entry == null)
        {
            return fallback;
        }
        return entry.Length == 1 ? entry[0] : entry[rng.GetNext(entry.Length)];
    }

    /// <summary>
    /// A missing key gives the key itself.
    /// </summary>
    public static string GetUI(string key, bool warnIfMissing = true)
    {
        return Text(UI, key, key, warnIfMissing);
    }

    public static string GetUIWithReplacements(string key, bool warnIfMissing = true)
    {
        return ReplacePlaceholders(GetUI(key, warnIfMissing));
    }

    public static string GetStore(string key)
    {
        return Text(STORE, key, key);
    }
    #endregion

    #region formatting
    /// <summary>
    /// string.Format that never throws: a format that does not fit its arguments comes back
    /// unformatted, with a warning.
    /// </summary>
    public static string FormatSafe(string format, params object[] args)
    {
        if (format == null)
        {
            return null;
        }
        try
        {
            return string.Format(format, args);
        }
        catch (FormatException e)
        {
            Debug.LogWarning("TextMachine: cannot format \"" + format + "\": " + e.Message);
            return format;
        }
    }

    public static string FormatSafeUI(string key, params object[] args)
    {
        return FormatSafe(GetUI(key), args);
    }

    /// <summary>
    /// Replaces each placeholder &lt;table:key&gt; by that entry's text and each &lt;action:name or
    /// id&gt; by the control bound to that input action. Unknown placeholders stay as they are.
    /// </summary>
    public static string ReplacePlaceholders(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return placeholderPattern.Replace(text, m =>
        {
            if (m.Groups[1].Value == "action")
            {
                return GetInputActionBinding(m.Groups[2].Value);
            }
            return Find(m.Groups[1].Value, m.Groups[2].Value) ?? m.Value;
        });
    }

    /// <summary>
    /// Replaces only the &lt;action:name or id&gt; placeholders.
    /// </summary>
    public static string ReplaceInputActions(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return actionPattern.Replace(text, m => GetInputActionBinding(m.Groups[1].Value));
    }

    /// <summary>
    /// The description of the control bound to the action, or the "none" control's.
    /// </summary>
    static string GetInputActionBinding(string action)
    {
        string binding = null;
        FindInputActionBinding(action, ref binding);
        return binding ?? GetControlDescription("none");
    }

    /// <summary>
    /// Sets binding to the name of the control that the action (a name or an id) is bound to.
    /// </summary>
    static partial void FindInputActionBinding(string action, ref string binding);

    /// <summary>
    /// For example 3 gives "3rd": the suffix for the last two digits, else for the last digit,
    /// else the general one.
    /// </summary>
    public static string GetNth(int n)
    {
        string suffix = Find(UI, "nth_suffix_" + (n % 100)) ?? Find(UI, "nth_suffix_" + (n % 10)) ?? GetUI("nth_suffix");
        return n + suffix;
    }

    /// <summary>
    /// Seconds as days and hours, hours and minutes, minutes and seconds, or seconds.
    /// </summary>
    public static string GetDuration(int seconds)
    {
        if (seconds >= 86400)
        {
            return FormatSafeUI("duration_days", seconds / 86400, seconds % 86400 / 3600);
        }
        if (seconds >= 3600)
        {
            return FormatSafeUI("duration_hours", seconds / 3600, seconds % 3600 / 60);
        }
        if (seconds >= 60)
        {
            return FormatSafeUI("duration_minutes", seconds / 60, seconds % 60);
        }
        return FormatSafeUI("duration_seconds", seconds);
    }

    /// <summary>
    /// The text for an error's message ("error_" + message), or the message itself.
    /// </summary>
    public static string GetError(Exception error)
    {
        return Text(UI, "error_" + error.Message, error.Message, false);
    }
    #endregion

    #region items, units and places
    public static string GetItemName(string id)
    {
        return Field(ITEMS, id, "name") ?? id;
    }

    public static string GetItemDescription(string id, string fallback = "")
    {
        return Field(ITEMS, id, "description") ?? fallback;
    }

    public static string GetItemSummary(string id)
    {
        return Field(ITEMS, id, "summary") ?? GetItemName(id);
    }

    public static string GetItemFiringPattern(string id, string fallback)
    {
        return Field(ITEMS, id, "firingPattern") ?? fallback;
    }

    /// <summary>
    /// A unit with no name gives its id back, which callers take as "no unit of that name".
    /// </summary>
    public static string GetUnitName(string id)
    {
        return Field(UNITS, id, "name") ?? id;
    }

    /// <summary>
    /// A dungeon with no name gives "name" (the field asked for), which callers take as no match.
    /// </summary>
    public static string GetDungeonName(string id)
    {
        return Field(DUNGEONS, id, "name") ?? "name";
    }

    public static string GetDungeonNameOrNull(string id)
    {
        return Field(DUNGEONS, id, "name");
    }

    /// <summary>
    /// 0 when the dungeon has no tier.
    /// </summary>
    public static int GetDungeonTier(string id)
    {
        int tier;
        return int.TryParse(Field(DUNGEONS, id, "tier"), out tier) ? tier : 0;
    }

    public static string GetTerritoryName(string name)
    {
        return Find(TERRITORIES, name) ?? name;
    }

    public static string GetRegion(string region)
    {
        return Find(REGIONS, region) ?? region;
    }

    public static string GetBuildingTitle(string id)
    {
        return Find(BUILDINGS, id) ?? id;
    }

    public static string GetDecorationTitle(string id)
    {
        return Find(DECORATIONS, id) ?? id;
    }

    public static string GetPopupSetpieceField(string template, string field)
    {
        return Field(SETPIECES, template, field) ?? string.Empty;
    }

    public static string GetUIStringForSlot(EquipmentSlot slot)
    {
        return GetUI("slot_" + slot.ToString().ToLowerInvariant());
    }

    public static string GetElement(EffectType effect)
    {
        return Field(ELEMENTS, effect.ToString().ToLowerInvariant(), "name") ?? effect.ToString();
    }

    /// <summary>
    /// The element's colour as hex digits without '#', for rich text.
    /// </summary>
    public static string GetElementColor(EffectType effect)
    {
        return Field(ELEMENTS, effect.ToString().ToLowerInvariant(), "color") ?? "ffffff";
    }
    #endregion

    #region planes, pilots and skills
    public static string GetPlaneClassName(string id)
    {
        return Field(PLANES, id, "name") ?? id;
    }

    public static string GetPlaneVariantName(string planeId, string variantId)
    {
        return Field(PLANES, planeId, "variants." + variantId + ".name") ?? variantId;
    }

    public static string GetPlaneVariantFlavor(string planeId, string variantId)
    {
        return Field(PLANES, planeId, "variants." + variantId + ".flavor") ?? string.Empty;
    }

    public static string GetPlaneTutorialInfo(string id)
    {
        return Field(PLANES, id, "tutorial") ?? string.Empty;
    }

    /// <summary>
    /// The rank title of a pilot level, or the level itself.
    /// </summary>
    public static string GetPilotRank(int level)
    {
        return Find(RANKS, level.ToString()) ?? level.ToString();
    }

    public static string GetSkillName(string id)
    {
        return Field(SKILLS, id, "name") ?? id;
    }

    public static string GetSkillDescription(string id)
    {
        return Field(SKILLS, id, "description") ?? string.Empty;
    }

    public static string GetSkillGroupName(string id)
    {
        return Find(SKILL_GROUPS, id) ?? id;
    }

    /// <summary>
    /// The UI key of the category's name.
    /// </summary>
    public static string GetSkillCategory(SkillCategory category)
    {
        return "skill_category_" + category.ToString().ToLowerInvariant();
    }

    public static string GetStatName(string stat)
    {
        return Find(STATS, stat) ?? stat;
    }

    public static string GetManeuverName(string id)
    {
        return Find(MANEUVERS, id) ?? id;
    }

    public static string GetBuffTitle(string id)
    {
        return Find(BUFFS, id) ?? id;
    }
    #endregion

    #region quests, events and dialogue
    public static string GetQuestTitle(string id)
    {
        return Field(QUESTS, id, "title") ?? id;
    }

    public static string GetQuestDescription(string id)
    {
        return Field(QUESTS, id, "description") ?? string.Empty;
    }

    /// <summary>
    /// The quest's own text for goal number index, or null to use the generated one.
    /// </summary>
    public static string GetQuestGoal(string id, int index)
    {
        string[] goals = FindEntry(QUESTS, id + ".goals");
        return goals != null && index >= 0 && index < goals.Length ? goals[index] : null;
    }

    public static string GetQuestGiverTitle(string id)
    {
        return Find(QUEST_GIVERS, id) ?? id;
    }

    public static string GetQuestType(QuestType type)
    {
        return GetUI("quest_type_" + type.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// A missing field gives the event's id, which callers take as "none".
    /// </summary>
    public static string GetEventField(string id, string field)
    {
        return Text(EVENTS, id + "." + field, id);
    }

    public static string GetEventFieldWithDefault(string id, string field, string fallback)
    {
        return Field(EVENTS, id, field) ?? fallback;
    }

    public static string GetLoreText(string key, ref Rng rng)
    {
        return ResolveTextEntry(LORE, key, key, ref rng);
    }

    /// <summary>
    /// Null when there is no such bark.
    /// </summary>
    public static string GetBark(string key, ref Rng rng)
    {
        return ResolveTextEntry(BARKS, key, null, ref rng);
    }

    public static string GetConversationText(string key)
    {
        return Find(CONVERSATIONS, key) ?? key;
    }

    public static string GetConversationCharacterName(string character)
    {
        return Find(CHARACTERS, character) ?? character;
    }

    public static string GetDialogueName(string portrait)
    {
        return Find(CHARACTERS, portrait) ?? portrait;
    }

    public static string GetQuickChat(string key)
    {
        return Find(QUICK_CHAT, key) ?? key;
    }

    public static string GetLegalTitle(string id)
    {
        return Field(LEGAL, id, "title") ?? id;
    }

    public static string GetLegalBody(string id)
    {
        return Field(LEGAL, id, "body") ?? string.Empty;
    }

    /// <summary>
    /// Null past the last checkbox.
    /// </summary>
    public static string GetLegalCheckboxLabel(string id, int index)
    {
        string[] labels = FindEntry(LEGAL, id + ".checkboxes");
        return labels != null && index >= 0 && index < labels.Length ? labels[index] : null;
    }
    #endregion

    #region store
    public static string GetStoreName(string id)
    {
        return Field(STORES, id, "name") ?? id;
    }

    public static string GetStoreSectionName(string id)
    {
        return Field(STORE_SECTIONS, id, "name") ?? id;
    }

    public static string GetStoreSectionDesc(string id)
    {
        return Field(STORE_SECTIONS, id, "description") ?? string.Empty;
    }

    /// <summary>
    /// A product with no name gives an empty text, so that other guesses get a chance, or its id
    /// when emptyIfMissing is false.
    /// </summary>
    public static string GetStoreProductName(string id, bool emptyIfMissing = true)
    {
        return Field(STORE_PRODUCTS, id, "name") ?? (emptyIfMissing ? string.Empty : id);
    }

    public static string GetStoreProductDesc(string id)
    {
        return Field(STORE_PRODUCTS, id, "description") ?? string.Empty;
    }

    public static string GetStoreCurrencyName(string id)
    {
        return Find(CURRENCIES, id) ?? id;
    }
    #endregion

    #region controls and options
    public static string GetControlDescription(string control)
    {
        return Find(CONTROLS, control) ?? control;
    }

    public static string GetActionDescription(string action)
    {
        return Find(ACTIONS, action) ?? action;
    }

    /// <summary>
    /// The fixed key of an action that cannot be rebound, or null.
    /// </summary>
    public static string GetButtonTextFromActionId(int actionId, bool isAxis)
    {
        return Find(CONTROLS, "action_" + actionId + (isAxis ? "_axis" : string.Empty));
    }

    public static string GetCursorLockModeDescription(string mode, string fallback)
    {
        return Text(UI, "options_menu_cursor_lock_" + mode, fallback, false);
    }

    public static string GetQualityDescription(string quality, string fallback)
    {
        return Text(UI, "options_menu_quality_" + quality, fallback, false);
    }
    #endregion
}
