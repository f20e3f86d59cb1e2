/*
 * Holds a pilot skill's definition as read from DarkConfig documents and turns it into text for
 * the UI. SkillConfig.FromDoc fills the fields from a document node and then runs PostParse down
 * through passives and mods, which gives each mod's gun mounts a context string built from the
 * skill id. A skill's own conditions and volatile conditions are passed down to every passive and
 * trigger, and each combines them with its own when it builds text. There are two text paths: a
 * plain ToString form joined with "and" and "or", and a localized pretty form. The pretty form
 * cannot render nested "or" or "not" conditions, so it reports false, and passives then fall back
 * to the plain form. SkillModConfig shows a leveling and a non-leveling stat mod on the same stat
 * as one line.
 */
using System.Collections.Generic;
using System.Text;

/// <summary>
/// One configured skill with a mandatory id, category and maxLevel, plus the passives and triggers
/// that carry its effects. The conditions and volatileConditions here apply to the whole skill and
/// are handed to each passive and trigger whenever text is built.
/// </summary>
public class SkillConfig
{
    [ConfigMandatory]
    public string id;
    [ConfigMandatory]
    public SkillCategory category;
    public string icon;
    public string label;
    [ConfigMandatory]
    public int maxLevel = 1;
    public int cost = 1;
    /// <summary>
    /// Optional override of the per-level cost; GetCostPerLevel uses cost whenever this is null.
    /// </summary>
    public int? costPerLevel;

    public SkillConditionConfig[] conditions;
    public SkillVolatileConditionConfig[] volatileConditions;
    public SkillPassiveConfig[] passives;
    public SkillTriggerConfig[] triggers;

    /// <summary>
    /// Memo for HasCanEquipModCached: null until the first call, then holds the computed answer.
    /// ConfigIgnore keeps the reifier from setting it from a document.
    /// </summary>
    [ConfigIgnore]
    private bool? _hasCanEquipMod;

    /// <summary>
    /// Example: with cost 3 and costPerLevel unset the result is 3; with costPerLevel 2 it is 2
    /// whatever cost is. The null test and HasValue check the same thing.
    /// </summary>
    public int GetCostPerLevel()
    {
        return costPerLevel != null && costPerLevel.HasValue ? costPerLevel.Value : cost;
    }

    /// <summary>
    /// Fills the given instance, or a new one when existing is null. PostParse must run after the
    /// field fill, because it walks the passives and triggers just read and uses id as the root of
    /// every context string.
    /// </summary>
    public static SkillConfig FromDoc(SkillConfig existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
            existing = new SkillConfig();
        
        DarkConfig.ConfigReifier.SetFieldsOnObject(ref existing, doc);
        existing.PostParse(existing.id);

        return existing;
    }

    /// <summary>
    /// Builds a distinct context for each child from its index. With context "boost", the second
    /// passive gets "boost_passive_1" and that passive's first mod gets "boost_passive_1_mod_0".
    /// Null arrays are skipped.
    /// </summary>
    public void PostParse(string context)
    {
        if (passives != null)
        {
            for (int i = 0; i < passives.Length; i++)
            {
                passives[i].PostParse(context + "_passive_" + i);
            }
        }
        if (triggers != null)
        {
            for (int i = 0; i < triggers.Length; i++)
            {
                triggers[i].PostParse(context + "_trigger_" + i);
            }
        }
    }

    public string GetName()
    {
        return TextMachine.GetSkillName(id);
    }

    /// <summary>
    /// A maxLevel above 1 picks a format that includes the level, and with includeMaxLevel also the
    /// cap; the arguments are name, level and maxLevel in that order. A single-level skill shows
    /// only the name and ignores level. Example: maxLevel 3 and level 2 format pilot_skill_title
    /// with the name and 2.
    /// </summary>
    public string GetTitle(int level, bool includeMaxLevel = false)
    {
        if (maxLevel > 1)
        {
            if (includeMaxLevel)
            {
                return string.Format(TextMachine.GetUI("pilot_skill_title_maxlevel"), GetName(), level, maxLevel);
            }
            else
            {
                return string.Format(TextMachine.GetUI("pilot_skill_title"), GetName(), level);
            }
        }
        else
        {
            return string.Format(TextMachine.GetUI("pilot_skill_title_nolevel"), GetName());
        }
    }

    /// <summary>
    /// Appends and never clears, so the caller owns gunsOut and can gather several skills into one
    /// list. Passives are visited before triggers, so their guns come first.
    /// </summary>
    public void GatherGuns(ref List<GunMountConfig> gunsOut)
    {
        if (passives != null)
        {
            foreach (var passive in passives)
            {
                passive.GatherGuns(ref gunsOut);
            }
        }

        if (triggers != null)
        {
            foreach (var trigger in triggers)
            {
                trigger.GatherGuns(ref gunsOut);
            }
        }
    }

    /// <summary>
    /// Passive text starts with a newline and a header, so Trim drops the leading blank line. The
    /// skill-level conditions are passed in so that each entry lists them next to its own.
    /// </summary>
    public string GetEffectsString(int level, PlayerClassConfig.GetLevelBySource levelBySource, bool levelup = false)
    {
        StringBuilder builder = new StringBuilder();
        if (passives != null)
        {
            foreach (var passive in passives)
            {
                builder.Append(passive.ToString(level, levelup, conditions, volatileConditions, levelBySource));
            }
        }
        if (triggers != null)
        {
            foreach (var trigger in triggers)
            {
                builder.Append(trigger.ToString(level, levelup, conditions, volatileConditions, levelBySource));
            }
        }
        return builder.ToString().Trim();
    }

	/// <summary>
	/// Keeps going after a child fails, so output still holds every entry; a failing passive
	/// supplies its plain ToString text in place of pretty text. The result is false if any passive
	/// or trigger reported false. Empty entries are skipped, each kept entry ends in a newline, and
	/// TrimEnd removes the last one.
	/// </summary>
	public bool GetPrettyEffectsString(out string output, int level, PlayerClassConfig.GetLevelBySource levelBySource, bool levelup = false)
	{
		StringBuilder builder = new StringBuilder();
        bool success = true, tmpSuccess;
        if (passives != null)
        {
            foreach (var passive in passives)
            {
                string effects;
                tmpSuccess = passive.ToPrettyString(out effects, level, levelup, conditions, volatileConditions, levelBySource, maxLevel);
                if (!tmpSuccess)
                    success = false;

                if (!string.IsNullOrEmpty(effects))
                {
                    builder.Append(effects);
                    builder.Append('\n');
                }
            }
        }
        if (triggers != null)
        {
            foreach (var trigger in triggers)
            {
                string effects;
                tmpSuccess = trigger.ToPrettyString(out effects, level, levelup, conditions, volatileConditions, levelBySource, maxLevel);
                if (!tmpSuccess)
                    success = false;

                if (!string.IsNullOrEmpty(effects))
                {
                    builder.Append(effects);
                    builder.Append('\n');
                }
            }
        }
        output = builder.ToString().TrimEnd();
        return success;
    }

    /// <summary>
    /// Stops at the first passive or trigger that reports a leveling mod. It returns false when
    /// both arrays are null or when none does.
    /// </summary>
    public bool HasLevelingMod()
    {
        if (passives != null)
        {
            foreach (var passive in passives)
            {
                if (passive.HasLevelingMod())
                    return true;
            }
        }

        if (triggers != null)
        {
            foreach (var trigger in triggers)
            {
                if (trigger.HasLevelingMod())
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Plain multi-line summary made of the id, the localized name and description, the level, and
    /// the GetEffectsString text.
    /// </summary>
    public string ToString(int level, PlayerClassConfig.GetLevelBySource levelBySource, bool levelup = false)
    {
        return string.Format("ID: {0}\nName: {1}\nDesc: {2}\nLevel: {3}\n{4}",
            id,
            GetName(),
            TextMachine.GetSkillDescription(id),
            level,
            GetEffectsString(level, levelBySource, levelup));
    }

    /// <summary>
    /// first is shared across calls. The first non-empty group sets it to false, and each later
    /// non-empty group is preceded by a newline and an indented "and". A null or empty group
    /// appends nothing and leaves first unchanged.
    /// </summary>
    public static void AppendConditionsString(ref StringBuilder builder, SkillConditionConfig[] conds, ref bool first)
    {
        if (conds == null)
            return;
        var text = SkillConditionConfig.ToString(conds);
        if (!string.IsNullOrEmpty(text))
        {
            if (first)
                first = false;
            else
                builder.Append("\n    and ");
        }
        builder.Append(text);
    }

    /// <summary>
    /// Same joining rule as AppendConditionsString. It shares the same first flag, so static and
    /// volatile groups can follow one another on one If line.
    /// </summary>
    public static void AppendVolatileConditionsString(ref StringBuilder builder, SkillVolatileConditionConfig[] conds, ref bool first)
    {
        if (conds == null)
            return;
        var text = SkillVolatileConditionConfig.ToString(conds);
        if (!string.IsNullOrEmpty(text))
        {
            if (first)
                first = false;
            else
                builder.Append("\n    and ");
        }
        builder.Append(text);
    }

    /// <summary>
    /// Null conditions count as success with nothing added. On failure the array method leaves text
    /// null, so nothing is appended and false is passed back to the caller.
    /// </summary>
    public static bool AppendPrettyConditionsString(ref StringBuilder builder, SkillConditionConfig[] conds)
    {
        if (conds == null)
            return true;
        string text;
        bool success = SkillConditionConfig.ToPrettyString(conds, out text);
        if (!string.IsNullOrEmpty(text))
        {
            builder.Append(text);
        }
        return success;
    }

    /// <summary>
    /// Volatile counterpart of AppendPrettyConditionsString, with the same null and failure
    /// handling.
    /// </summary>
    public static bool AppendPrettyVolatileConditionsString(ref StringBuilder builder, SkillVolatileConditionConfig[] conds)
    {
        if (conds == null)
            return true;
        string text;
        bool success = SkillVolatileConditionConfig.ToPrettyString(conds, out text);
        if (!string.IsNullOrEmpty(text))
        {
            builder.Append(text);
        }
        return success;
    }

    /// <summary>
    /// Returns true as soon as any mod under a passive or trigger has a non-empty canEquip.
    /// </summary>
    public bool HasCanEquipMod()
    {
        if (passives != null)
        {
            foreach (var passive in passives)
            {
                if (passive.HasCanEquipMod())
                    return true;
            }
        }
        if (triggers != null)
        {
            foreach (var trigger in triggers)
            {
                if (trigger.HasCanEquipMod())
                    return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Computes HasCanEquipMod once and reuses the answer, so changes made to passives or triggers
    /// on this instance after the first call are not seen.
    /// </summary>
    public bool HasCanEquipModCached()
    {
        if (_hasCanEquipMod == null)
        {
            _hasCanEquipMod = HasCanEquipMod();
        }
        return _hasCanEquipMod.Value;
    }
}

/// <summary>
/// Static condition built from optional fields. Each field that is set adds one clause, and or, not
/// and and hold nested condition lists.
/// </summary>
public class SkillConditionConfig
{
    public string planeClass;
    public int? skillLevelAboveOrEq;
    public int? planeLevelAboveOrEq;
    public string itemTag;
    public string item;
    public int? itemTier;

    public SkillConditionConfig[] or;
    public SkillConditionConfig[] not;
    public SkillConditionConfig[] and;

    /// <summary>
    /// Creates an instance when existing is null and fills its fields from doc. Unlike
    /// SkillConfig.FromDoc, it runs no PostParse.
    /// </summary>
    public static SkillConditionConfig FromDoc(SkillConditionConfig existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
            existing = new SkillConditionConfig();
        
        DarkConfig.ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }

    /// <summary>
    /// Joins each set field in a fixed order, with " or " when isOr is true and " and " otherwise.
    /// Example: planeClass set and skillLevelAboveOrEq 3 with isOr false gives the class name, "
    /// and ", then "Skill L3".
    /// </summary>
    public string ToString(bool isOr = false)
    {
        StringBuilder builder = new StringBuilder();
        // first suppresses the separator before the first clause only.
        bool first = true;
        if (!string.IsNullOrEmpty(planeClass))
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("{0}", TextMachine.GetPlaneClassName(planeClass)));
        }
        if (skillLevelAboveOrEq != null && skillLevelAboveOrEq.HasValue)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("Skill L{0}", skillLevelAboveOrEq.Value));
        }
        if (planeLevelAboveOrEq != null && planeLevelAboveOrEq.HasValue)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("Plane L{0}", planeLevelAboveOrEq.Value));
        }
        if (!string.IsNullOrEmpty(itemTag))
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("{0}", TextMachine.GetItemSummary(itemTag)));
        }
        if (!string.IsNullOrEmpty(item))
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("{0}", TextMachine.GetItemName(item)));
        }
        if (itemTier != null && itemTier.HasValue)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("T{0} item", itemTier.Value));
        }
        if (or != null)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            // The nested or list is joined with "or" inside its parentheses, whatever isOr is at
            // this level.
            builder.Append(string.Format("({0})", ToString(or, true)));
        }
        if (not != null)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            // The not and and lists are always joined with "and" inside, because isOr is not
            // passed on to them.
            builder.Append(string.Format("not ({0})", ToString(not)));
        }
        if (and != null)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("({0})", ToString(and)));
        }
        return builder.ToString();
    }
    /// <summary>
    /// Uses the same joining word between conditions as inside each one. So with isOr true, [A, B]
    /// joins all clauses of A and B with "or". A null or empty array gives an empty string.
    /// </summary>
    public static string ToString(SkillConditionConfig[] conds, bool isOr = false)
    {
        if (conds == null || conds.Length == 0)
            return string.Empty;

        bool first = true;
        StringBuilder ret = new StringBuilder();
        foreach (var cond in conds)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    ret.Append(" or ");
                else
                    ret.Append(" and ");
            }
            ret.Append(cond.ToString(isOr));
        }
        return ret.ToString();
    }

	/// <summary>
	/// Writes one localized line per set field, each ending in a newline. Nested or and not have no
	/// pretty form, so the method returns false with output null and throws away the lines already
	/// built. A nested and list is flattened into further lines, and a failure inside it makes this
	/// call fail too.
	/// </summary>
	public bool ToPrettyString(out string output)
	{
		StringBuilder builder = new StringBuilder();
        output = null;
		if (!string.IsNullOrEmpty(planeClass))
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_class"), TextMachine.GetPlaneClassName(planeClass)));
			builder.Append('\n');
		}
		if (skillLevelAboveOrEq != null && skillLevelAboveOrEq.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_skill_level"), skillLevelAboveOrEq.Value));
			builder.Append('\n');
		}
		if (planeLevelAboveOrEq != null && planeLevelAboveOrEq.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_plane_level"), planeLevelAboveOrEq.Value));
			builder.Append('\n');
		}
		if (!string.IsNullOrEmpty(itemTag))
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_itemtag"), TextMachine.GetItemSummary(itemTag)));
			builder.Append('\n');
		}
		if (!string.IsNullOrEmpty(item))
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_item"), TextMachine.GetItemName(item)));
			builder.Append('\n');
		}
        if (itemTier != null && itemTier.HasValue)
        {
            builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_itemtier"), itemTier.Value));
            builder.Append('\n');
        }
		if (or != null)
		{
            return false;
        }
		if (not != null)
		{
            return false;
        }
		// Lines from the nested and list come after this condition's own lines, with nothing to
		// mark the nesting.
		if (and != null)
		{
            string str;
            if (ToPrettyString(and, out str))
            {
                if (!string.IsNullOrEmpty(str))
                {
                    builder.Append(str);
                    builder.Append('\n');
                }
            }
            else
                return false;
		}
        output = builder.ToString();
        return true;
    }
	/// <summary>
	/// A null or empty array returns true with output null, which callers treat as nothing to add.
	/// Otherwise it concatenates each condition's lines; the first failure returns false and leaves
	/// output null.
	/// </summary>
	public static bool ToPrettyString(SkillConditionConfig[] conds, out string output)
	{
        output = null;
		if (conds == null || conds.Length == 0)
			return true;

		StringBuilder ret = new StringBuilder();
		foreach (var cond in conds)
		{
            string str;
            if (cond.ToPrettyString(out str))
            {
                ret.Append(str);
            }
            else
                return false;
		}
        output = ret.ToString();
        return true;
    }
}

/// <summary>
/// Condition on values such as health, energy, nearby players, superspeed, firing and maneuvering.
/// The pretty form multiplies health and energy by 100, so 0.25 shows as 25, while the plain form
/// prints 0.25 as it is.
/// </summary>
public class SkillVolatileConditionConfig
{
    public float? healthAboveOrEq;
    public float? healthBelow;
    public float? energyAboveOrEq;
    public float? energyBelow;
    public bool? superspeed;
    public int? nearbyPlayersAboveOrEq;
    public int? nearbyPlayersBelow;
    public bool? firingMainGun;

    public bool? maneuvering;
    /// <summary>
    /// Read only by ToPrettyString, and only when maneuvering is set, where it picks a suffix for
    /// the UI key.
    /// </summary>
    public SkillManeuveringType maneuverType = SkillManeuveringType.Default;

    public SkillVolatileConditionConfig[] or;
    public SkillVolatileConditionConfig[] not;
    public SkillVolatileConditionConfig[] and;

    /// <summary>
    /// Same clause joining as SkillConditionConfig.ToString, with raw values; nearby players are
    /// listed before energy. Booleans print as "on" or "off", and maneuverType does not appear.
    /// </summary>
    public string ToString(bool isOr = false)
    {
        StringBuilder builder = new StringBuilder();
        bool first = true;
        if (healthAboveOrEq != null && healthAboveOrEq.HasValue)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("Health >= {0}", healthAboveOrEq.Value));
        }
        if (healthBelow != null && healthBelow.HasValue)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("Health < {0}", healthBelow.Value));
        }
        if (nearbyPlayersAboveOrEq != null && nearbyPlayersAboveOrEq.HasValue)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("NearbyPlayers >= {0}", nearbyPlayersAboveOrEq.Value));
        }
        if (nearbyPlayersBelow != null && nearbyPlayersBelow.HasValue)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("NearbyPlayers < {0}", nearbyPlayersBelow.Value));
        }
        if (energyAboveOrEq != null && energyAboveOrEq.HasValue)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("Energy >= {0}", energyAboveOrEq.Value));
        }
        if (energyBelow != null && energyBelow.HasValue)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("Energy < {0}", energyBelow.Value));
        }
        if (superspeed != null && superspeed.HasValue)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("Superspeed {0}", superspeed.Value ? "on" : "off"));
        }
        if (firingMainGun != null && firingMainGun.HasValue)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("Firing Main Gun {0}", firingMainGun.Value ? "on" : "off"));
        }
        if (maneuvering != null && maneuvering.HasValue)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    builder.Append(" or ");
                else
                    builder.Append(" and ");
            }
            builder.Append(string.Format("Maneuvering {0}", maneuvering.Value ? "on" : "off"));
        }
        if (or != null)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("({0})", ToString(or, true)));
        }
        if (not != null)
        {
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("not ({0})", ToString(not)));
		}
		if (and != null)
		{
			if (first)
				first = false;
			else
			{
				if (isOr)
					builder.Append(" or ");
				else
					builder.Append(" and ");
			}
            builder.Append(string.Format("({0})", ToString(and)));
        }
        return builder.ToString();
    }
    /// <summary>
    /// Uses the same joining word between conditions as inside each one; a null or empty array
    /// gives an empty string.
    /// </summary>
    public static string ToString(SkillVolatileConditionConfig[] conds, bool isOr = false)
    {
        if (conds == null || conds.Length == 0)
            return string.Empty;

        bool first = true;
        StringBuilder ret = new StringBuilder();
        foreach (var cond in conds)
        {
            if (first)
                first = false;
            else
            {
                if (isOr)
                    ret.Append(" or ");
                else
                    ret.Append(" and ");
            }
            ret.Append(cond.ToString(isOr));
        }
        return ret.ToString();
    }

	/// <summary>
	/// Scales health and energy thresholds by 100 before formatting. It follows the same failure
	/// rules as SkillConditionConfig: a nested or or not returns false with output null, and a
	/// failing nested and fails the call.
	/// </summary>
	public bool ToPrettyString(out string output)
	{
		StringBuilder builder = new StringBuilder();
        output = null;
		if (healthAboveOrEq != null && healthAboveOrEq.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_health_above"), healthAboveOrEq.Value * 100f));
			builder.Append('\n');
		}
		if (healthBelow != null && healthBelow.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_health_below"), healthBelow.Value * 100f));
			builder.Append('\n');
		}
		if (nearbyPlayersAboveOrEq != null && nearbyPlayersAboveOrEq.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_players_above"), nearbyPlayersAboveOrEq.Value));
			builder.Append('\n');
		}
		if (nearbyPlayersBelow != null && nearbyPlayersBelow.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_players_below"), nearbyPlayersBelow.Value));
			builder.Append('\n');
		}
		if (energyAboveOrEq != null && energyAboveOrEq.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_energy_above"), energyAboveOrEq.Value * 100f));
			builder.Append('\n');
		}
		if (energyBelow != null && energyBelow.HasValue)
		{
			builder.Append(string.Format(TextMachine.GetUI("pilot_skill_condition_energy_below"), energyBelow.Value * 100f));
			builder.Append('\n');
		}
		if (superspeed != null && superspeed.HasValue)
		{
            if (superspeed.Value)
                builder.Append(TextMachine.GetUI("pilot_skill_condition_superspeed_on"));
            else
                builder.Append(TextMachine.GetUI("pilot_skill_condition_superspeed_off"));
			builder.Append('\n');
        }
        if (firingMainGun != null && firingMainGun.HasValue)
        {
            if (firingMainGun.Value)
                builder.Append(TextMachine.GetUI("pilot_skill_condition_firingmaingun_on"));
            else
                builder.Append(TextMachine.GetUI("pilot_skill_condition_firingmaingun_off"));
            builder.Append('\n');
        }
        if (maneuvering != null && maneuvering.HasValue)
        {
            string suffix = string.Empty;
            // Default adds no suffix and Siege adds "_siege"; any other value also leaves the
            // suffix empty. Example: maneuvering true with Siege reads the key
            // pilot_skill_condition_maneuvering_on_siege.
            switch (maneuverType)
            {
                case SkillManeuveringType.Default:
                    suffix = string.Empty;
                    break;
                case SkillManeuveringType.Siege:
                    suffix = "_siege";
                    break;
            }

            builder.Append(TextMachine.GetUI("pilot_skill_condition_maneuvering_" + (maneuvering.Value ? "on" : "off") + suffix ));
            builder.Append('\n');
        }
        if (or != null)
		{
            return false;
        }
		if (not != null)
		{
            return false;
        }
		if (and != null)
		{
            string str;
            if (ToPrettyString(and, out str))
            {
                if (!string.IsNullOrEmpty(str))
                {
                    builder.Append(str);
                    builder.Append('\n');
                }
            }
            else
                return false;
		}
        output = builder.ToString();
        return true;
    }
	/// <summary>
	/// Same contract as the array form of SkillConditionConfig.ToPrettyString: true with null
	/// output for null or empty input, and false with null output on the first failure.
	/// </summary>
	public static bool ToPrettyString(SkillVolatileConditionConfig[] conds, out string output)
	{
        output = null;
		if (conds == null || conds.Length == 0)
			return true;

		StringBuilder ret = new StringBuilder();
		foreach (var cond in conds)
		{
            string str;
            if (cond.ToPrettyString(out str))
            {
                ret.Append(str);
            }
            else
                return false;
		}
        output = ret.ToString();
        return true;
    }
}
/// <summary>
/// A group of mods with its own static and volatile conditions, shown together with the skill-level
/// conditions that callers pass in as otherConditions and otherVolatileConditions.
/// </summary>
public class SkillPassiveConfig
{
    public SkillConditionConfig[] conditions;
    public SkillVolatileConditionConfig[] volatileConditions;
    [ConfigMandatory]
    public SkillModConfig[] mods;

    /// <summary>
    /// Adds the mod index to the context, so each mod's gun mounts get a context distinct from
    /// their siblings'.
    /// </summary>
    public void PostParse(string context)
    {
        if (mods != null)
        {
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i].PostParse(context + "_mod_" + i);
            }
        }
    }

    public void GatherGuns(ref List<GunMountConfig> gunsOut)
    {
        if (mods != null)
        {
            foreach (var mod in mods)
            {
                mod.GatherGuns(ref gunsOut);
            }
        }
    }

    public bool HasLevelingMod()
    {
        if (mods != null)
        {
            foreach (var mod in mods)
            {
                if (mod.HasLevelingMod())
                    return true;
            }
        }
        return false;
    }

    public bool HasCanEquipMod()
    {
        if (mods != null)
        {
            foreach (var mod in mods)
            {
                if (mod.HasCanEquipMod())
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The If line lists skill conditions, own conditions, skill volatile conditions, then own
    /// volatile conditions, all sharing one first flag so separators appear only between non-empty
    /// groups. The header is written whenever any array is non-null, even if all of them render
    /// empty. Mods are indented by two spaces.
    /// </summary>
    public string ToString(int level, bool levelup, SkillConditionConfig[] otherConditions, SkillVolatileConditionConfig[] otherVolatileConditions, PlayerClassConfig.GetLevelBySource levelBySource)
    {
		StringBuilder builder = new StringBuilder();
		builder.Append("\nPassive:");
		if (conditions != null || otherConditions != null || volatileConditions != null || otherVolatileConditions != null)
		{
			builder.Append("\n  If: ");
            bool first = true;
            SkillConfig.AppendConditionsString(ref builder, otherConditions, ref first);
            SkillConfig.AppendConditionsString(ref builder, conditions, ref first);
            SkillConfig.AppendVolatileConditionsString(ref builder, otherVolatileConditions, ref first);
            SkillConfig.AppendVolatileConditionsString(ref builder, volatileConditions, ref first);
        }
		if (mods != null)
		{
			foreach (var mod in mods)
			{
				builder.Append(mod.ToString(level, levelup, 2, levelBySource));
            }
        }
        return builder.ToString();
    }


    /// <summary>
    /// Renders all condition groups inside one color tag, each condition on its own line. If any
    /// group has a nested or or not, the whole output is replaced by the plain ToString text and
    /// false is returned, dropping the pretty mod text as well. Mods go through the grouped
    /// SkillModConfig.ToPrettyString.
    /// </summary>
    public bool ToPrettyString(out string output, int level, bool levelup, SkillConditionConfig[] otherConditions, SkillVolatileConditionConfig[] otherVolatileConditions, PlayerClassConfig.GetLevelBySource levelBySource, int maxLevel)
    {
		StringBuilder builder = new StringBuilder();
		if (conditions != null || otherConditions != null || volatileConditions != null || otherVolatileConditions != null)
		{
            builder.Append("<color=#E5C46B>");
            if (!SkillConfig.AppendPrettyConditionsString(ref builder, otherConditions))
            {
                output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
                return false;
            }
            if (!SkillConfig.AppendPrettyConditionsString(ref builder, conditions))
            {
                output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
                return false;
            }
            if (!SkillConfig.AppendPrettyVolatileConditionsString(ref builder, otherVolatileConditions))
            {
                output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
                return false;
            }
            if (!SkillConfig.AppendPrettyVolatileConditionsString(ref builder, volatileConditions))
            {
                output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
                return false;
            }
            builder.Append("</color>");
        }
		if (mods != null)
		{
            builder.Append(SkillModConfig.ToPrettyString(mods, level, levelup, levelBySource, maxLevel));
		}
        output = builder.ToString();
        return true;
    }
}

/// <summary>
/// One effect inside a passive: an optional stat mod, an optional canEquip item tag and optional
/// continuous gun mounts.
/// </summary>
public class SkillModConfig
{
    public StatMod statMod;
    public string effectIcon;
    public string canEquip;
    public List<GunMountConfig> continuousGunMounts;
    
    public static SkillModConfig FromDoc(SkillModConfig existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
            existing = new SkillModConfig();

        DarkConfig.ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }

    /// <summary>
    /// Passes the context built from the skill id to AddMissingActionIDs for the gun mounts;
    /// without gun mounts it does nothing.
    /// </summary>
    public void PostParse(string context)
    {
        if (continuousGunMounts != null)
            continuousGunMounts.AddMissingActionIDs(context, SBConfig.Instance);
    }

    public void GatherGuns(ref List<GunMountConfig> gunsOut)
    {
        continuousGunMounts.GatherGuns(ref gunsOut);
    }

    public bool HasLevelingMod()
    {
        // A null statMod counts as not leveling.
        return statMod != null ? statMod.leveling : false;
    }

    public bool HasCanEquipMod()
    {
        return !string.IsNullOrEmpty(canEquip);
    }

    /// <summary>
    /// Each part goes on a new line, prefixed by indentChars spaces and a dash. The level-up note
    /// is added only when levelup is requested and the stat mod levels.
    /// </summary>
    public string ToString(int level, bool levelup, int indentChars, PlayerClassConfig.GetLevelBySource levelBySource)
    {
        StringBuilder builder = new StringBuilder();
        string spaces = new string(' ', indentChars);
        if (!string.IsNullOrEmpty(canEquip))
        {
            builder.Append(string.Format("\n{0} - Can Equip: {1}", spaces, TextMachine.GetItemSummary(canEquip)));
        }
		if (statMod != null)
		{
			builder.Append(string.Format("\n{0} - {1}", spaces, statMod.ToString(level, levelBySource)));
            if (levelup && statMod.leveling)
            {
                builder.Append(" <color=#B5AC96>(" + statMod.GetLevelUpString() + ")</color>");
            }
        }
        if (continuousGunMounts != null)
        {
            builder.Append(string.Format("\n{0} - Continuous Gun Mounts", spaces));
            StringBuilder gunBuilder = new StringBuilder();
            ItemPickupPanel.AppendGunStats(continuousGunMounts, gunBuilder);
            // Gun stats are built in a separate builder and trimmed before splitting, so the outer
            // newlines leave no empty first or last entry. Each line is then trimmed and indented
            // one step deeper.
            string[] split = gunBuilder.ToString().Trim().Split('\n');
            foreach (var line in split)
            {
                builder.Append(string.Format("\n{0}   - {1}", spaces, line.Trim()));
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// skipStatMod hides the stat line but still shows canEquip and gun mounts. baseStatMod, when
    /// given, passes its amount as an extra argument to StatMod.ToString for both the current value
    /// and the cap.
    /// </summary>
    public string ToPrettyString(int level, bool levelup, PlayerClassConfig.GetLevelBySource levelBySource, int maxLevel, bool skipStatMod = false, StatMod baseStatMod = null)
    {
        StringBuilder builder = new StringBuilder();
        if (!string.IsNullOrEmpty(canEquip))
        {
            builder.Append("  ");
            builder.AppendFormat(TextMachine.GetUI("pilot_skill_mod_canequip"), TextMachine.GetItemSummary(canEquip));
            builder.Append('\n');
        }
        if( !skipStatMod && statMod != null)
		{
            builder.Append("  ");
            string formatString;
            // Add and PostAdd on healthRegenRate or energyRegenRate use the rate format; every
            // other stat or math uses the standard one.
            if (statMod.math == StatModMath.Add || statMod.math == StatModMath.PostAdd)
            {
                if (statMod.name == "healthRegenRate" || statMod.name == "energyRegenRate")
                {
                    formatString = TextMachine.GetUI("pilot_skill_mod_rate");
                }
                else
                    formatString = TextMachine.GetUI("pilot_skill_mod_standard");
            }
            else
                formatString = TextMachine.GetUI("pilot_skill_mod_standard");

            if (baseStatMod != null)
            {
                builder.Append(statMod.ToString(level, levelBySource, formatString, baseStatMod.amount));
            }
            else
            {
                builder.Append(statMod.ToString(level, levelBySource, formatString));
            }

            if (levelup && statMod.leveling)
            {
                builder.Append(string.Format(TextMachine.GetUI("pilot_skill_mod_levelup"), statMod.GetLevelUpString()));
            }
            // For a leveling mod below the cap, this adds its value at maxLevel. The value uses
            // only argument {1} of StatMod.ToString, with the partner's base amount or 0. Example:
            // level 2 of maxLevel 5 shows the level-5 value, and at level 5 nothing is added.
            if( statMod.leveling && level < maxLevel)
            {
                float baseAmount = baseStatMod == null ? 0f : baseStatMod.amount;
                string maxLevelText = statMod.ToString(maxLevel, levelBySource, "{1}", baseAmount);
                builder.Append(string.Format(TextMachine.GetUI("pilot_skill_mod_cap"), maxLevelText, maxLevel));
            }
            builder.Append('\n');
        }
        // The gun stats block sits under a header line, with each stat line indented by four
        // spaces.
        if (continuousGunMounts != null)
		{
            builder.Append("  ");
            builder.Append(TextMachine.GetUI("pilot_skill_mod_continuousgunmount"));
            builder.Append('\n');
            StringBuilder gunBuilder = new StringBuilder();
            ItemPickupPanel.AppendGunStats(continuousGunMounts, gunBuilder);
            string[] split = gunBuilder.ToString().Trim().Split('\n');
            foreach (var line in split)
            {
                builder.Append("    ");
                builder.Append(line.Trim());
                builder.Append('\n');
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Groups mods that share a stat name and math before rendering. A group of exactly two where
    /// one levels and the other does not becomes a pair: the leveling mod is drawn with the other
    /// as its base, and the other's stat line is hidden. A larger group, or two mods with the same
    /// leveling flag, is marked as multiples, and each is drawn on its own. A null array returns
    /// null.
    /// </summary>
    public static string ToPrettyString(SkillModConfig[] mods, int level, bool levelup, PlayerClassConfig.GetLevelBySource levelBySource, int maxLevel)
    {
        if (mods == null) // invalid!
            return null;

        StringBuilder builder = new StringBuilder();
        Dictionary<SkillModConfig, SkillModConfig> pairs = new Dictionary<SkillModConfig, SkillModConfig>();
        HashSet<SkillModConfig> multiples = new HashSet<SkillModConfig>();
        // Compares each mod with every earlier one, so a later mod can break up a pair formed
        // earlier.
        for (int i = 0; i < mods.Length; i++)
        {
            SkillModConfig mod = mods[i];
            // A mod without a statMod shares no stat, so it takes no part in grouping and is later
            // rendered alone.
            if (mod.statMod == null)
                continue;
            StatMod statMod = mod.statMod;
            for (int j = 0; j < i; j++)
            {
                SkillModConfig otherMod = mods[j];
                if (otherMod.statMod == null)
                    continue;
                StatMod otherStatMod = otherMod.statMod;
                // Example: A is damage Add non-leveling and B is damage Add leveling. At i=1, j=0
                // the flags differ and neither mod has been seen, so A and B are paired both ways.
                // A third damage Add mod C then finds A in pairs, which moves A, B and C into
                // multiples and removes the pair entries.
                if (statMod.name == otherStatMod.name && statMod.math == otherStatMod.math)
                {
                    bool allMatch = statMod.leveling == otherStatMod.leveling;
                    // Once either mod is in multiples, every further match on this stat also goes
                    // to multiples.
                    if (multiples.Contains(mod) || multiples.Contains(otherMod))
                    {
                        allMatch = true;
                    }
                    // mod already has a partner: that partner moves to multiples and its entry is
                    // dropped here, while mod's own entry is dropped below.
                    if (pairs.ContainsKey(mod))
                    {
                        // we already have a multi
                        allMatch = true;
                        multiples.Add(pairs[mod]);
                        pairs.Remove(pairs[mod]);
                    }
                    // Same handling when the earlier mod is the one already paired.
                    if (pairs.ContainsKey(otherMod))
                    {
                        // we already have a multi
                        allMatch = true;
                        multiples.Add(pairs[otherMod]);
                        pairs.Remove(pairs[otherMod]);
                    }
                    if (allMatch)
                    {
                        multiples.Add(mod);
                        multiples.Add(otherMod);
                        pairs.Remove(mod);
                        pairs.Remove(otherMod);
                    }
                    else
                    {
                        // Both directions are stored so either mod can look up its partner when
                        // rendering.
                        pairs.Add(mod, otherMod);
                        pairs.Add(otherMod, mod);
                    }
                }
            }
        }

        foreach (var mod in mods)
        {
            // The multiples check makes sure only true pairs take the merged path.
            if (pairs.ContainsKey(mod) && !multiples.Contains(mod))
            {
                var statMod = mod.statMod;
                var otherMod = pairs[mod];
                var otherStatMod = otherMod.statMod;
                // The leveling side carries the combined line, with the non-leveling partner's
                // stat as its base. The non-leveling side renders only its canEquip and gun
                // mounts.
                if (statMod.leveling)
                    builder.Append(mod.ToPrettyString(level, levelup, levelBySource, maxLevel, false, otherStatMod));
                else
                    builder.Append(mod.ToPrettyString(level, levelup, levelBySource, maxLevel, true));
            }
            else
                builder.Append(mod.ToPrettyString(level, levelup, levelBySource, maxLevel));
        }

        return builder.ToString();
    }
}
