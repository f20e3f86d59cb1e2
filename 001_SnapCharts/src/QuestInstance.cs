/*
 * Turns a QuestConfig and an integer seed into a playable quest. The QuestInstance constructor
 * works out the id, whether only admins can complete it, and its visibility window. It then builds
 * one QuestGoalInstance per configured goal and the quest's mod units. Each goal derives its own
 * seed, picks its item and units from a generator made from that seed, and creates
 * QuestSpawningInstance objects. Every goal, mod unit and spawning keeps a reference back to its
 * quest. Callers pass player and plane records plus stored PlayerQuestData progress in, and goals
 * compute completion factors and localized text through TextMachine; most properties just forward
 * to the config.
 */
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Every random goal choice comes from generators created from this instance's seed, so the config
/// and the seed together decide which items and units the goals use.
/// </summary>
public class QuestInstance
{
	public string id; // built from config id and seed

	public QuestConfig config;
	public int seed;

	public DateTime startTime; // instance may exist only after startTime
	/// <summary>
	/// The three-argument constructor passes DateTime.MaxValue here, and ToString prints that value
	/// as "never".
	/// </summary>
	public DateTime endTime; // and only before endTime (not quest completion)

	public bool adminsOnly; // if true, only admins can complete
	/// <summary>
	/// Set first to the giver id passed to the constructor, then replaced by config.completeAtGiver
	/// when that is non-empty; when null, GetReturnPseudoGoalString uses the "tavern" giver.
	/// </summary>
	public string completeAtGiver; // if not null, can only be completed at this giver

	public QuestRequirementsConfig requirements;

	public QuestGoalInstance[] goals;
	/// <summary>
	/// True when at least one goal ended up with a non-null units array, which lets
	/// GetLandmarkUnits skip the goal scan entirely.
	/// </summary>
	public bool goalsHaveUnits;

	public ModUnitInstance[] modUnits;

	/// <summary>
	/// Passes no giver and a DateTime.MaxValue end, so only the config time limit can shorten the
	/// window.
	/// </summary>
	public QuestInstance(QuestConfig config, int seed, DateTime startTime)
		: this(config, seed, startTime, DateTime.MaxValue)
	{
	}

    /// <summary>
    /// Order matters: seed must be assigned before the goals are built, because each
    /// QuestGoalInstance reads quest.seed while it is being constructed.
    /// </summary>
    public QuestInstance(QuestConfig config, int seed, DateTime startTime, DateTime endTime, string giverId = null)
	{
		this.config = config;
		this.seed = seed;

		// Example: config id "abc" with seed 7 gives INSTANCE_PREFIX followed by "abc-i-7".
		this.id = QuestManager.INSTANCE_PREFIX + config.id + "-i-" + seed;

		// The quest is admin-only if it's given at an admin-only giver.
		this.adminsOnly = false;
		// An unknown giver id, for which the lookup returns null, leaves the quest open to
		// everyone.
		if (giverId != null && !this.adminsOnly)
		{
			QuestGiverConfig giverConfig = QuestManager.Instance.GetQuestGiverConfig(giverId);
			if (giverConfig != null)
			{
				if (giverConfig.adminsOnly)
				{
					this.adminsOnly = true;
				}
			}
		}

		// Compute the end time using the time limit, if any.
		if (config.timeLimit != TimeSpan.Zero)
		{
			// The time limit was not zero, add it to the start time.
			DateTime configEndTime = startTime + config.timeLimit;
			
			// If this time is before the endTime specified in parameters use it instead.
			if (configEndTime < endTime)
			{
				// Example: a start plus a two-hour limit replaces the default MaxValue end, but an
				// explicit end time earlier than that is kept as is.
				endTime = configEndTime;
			}
		}
		// A zero timeLimit leaves the passed endTime unchanged.
		this.startTime = startTime;
		this.endTime = endTime;

		// config.goals must be non-null; goal index i matches slot i of
		// PlayerQuestData.goalProgress, which IsCompleted reads.
		int goalLength = config.goals.Length;
		this.goals = new QuestGoalInstance[goalLength];
		this.goalsHaveUnits = false;
		for (int i = 0; i < goalLength; i++)
		{
			// The goal reads this quest's seed during construction, and that field is already
			// assigned above.
			var goal = new QuestGoalInstance(this, i, config.goals[i]);
			goals[i] = goal;
			if (goal.units != null)
			{
				goalsHaveUnits = true;
			}
		}

		// modUnits stays null when the config has none or an empty array.
		if (config.modUnits != null && config.modUnits.Length > 0)
		{
			this.modUnits = new ModUnitInstance[config.modUnits.Length];
			for (int i = 0; i < modUnits.Length; i++)
			{
				var mod = new ModUnitInstance(this, config.modUnits[i]);
				modUnits[i] = mod;
			}
		}

		// A non-empty config completion giver overrides the offering giver, and it can also make
		// the quest admin-only if it was not already.
		this.completeAtGiver = giverId;
		if (!String.IsNullOrEmpty(config.completeAtGiver))
		{
			this.completeAtGiver = config.completeAtGiver;

			// If the config specified a completion place, and it's an admin, set it to admin-only.
			if (!adminsOnly)
			{
				QuestGiverConfig giverConfig = QuestManager.Instance.GetQuestGiverConfig(completeAtGiver);
				if (giverConfig != null)
				{
					if (giverConfig.adminsOnly)
					{
						this.adminsOnly = true;
					}
				}
			}
		}
	}

	public QuestType type { get { return config.type; } }
	/// <summary>
	/// Crafting quests choose separate UI text keys in both the return line and the collect goal
	/// text.
	/// </summary>
	public bool crafting { get { return type == QuestType.Crafting; } }
	public bool template { get { return config.template; } }
	public string title { get { return TextMachine.GetQuestTitle(config.id); } }
	public int tier { get { return config.tier; } }

	public string label
	{
		get
		{
			// A negative tier shows the bare title; otherwise the title is formatted together with
			// the plane level mapped from the tier.
			if (tier < 0)
			{
				return title;
			}
			else
			{
				int planeLevel = PlayerRecord.PlayerPlaneLevelByTier(tier);
				return string.Format(TextMachine.GetUI("quest_label"), title, planeLevel);
			}
		}
	}

	/// <summary>
	/// Placeholders are replaced on every read, not cached.
	/// </summary>
	public string description { get { return TextMachine.ReplacePlaceholders(TextMachine.GetQuestDescription(config.id)); } }
	public QuestSource source { get { return config.source; } }
	public bool permanent { get { return config.permanent; } }

	public bool invisible { get { return config.invisible; } }
	public bool activateOnAcquire { get { return config.activateOnAcquire; } }
	public string limitToLocation { get { return config.limitToLocation; } }

	public string category { get { return config.category; } }
	public bool interestingToAcquire { get { return config.interestingToAcquire; } }
	public bool autoComplete { get { return config.autoComplete; } }
	public bool autoHandin { get { return config.autoHandin; } }
	public bool showInaccessible { get { return config.showInaccessible; } }

	public Dictionary<string, QuestDialogueConfig[]> dialogueOnStart { get { return config.dialogueOnStart; } }
	public Dictionary<string, QuestDialogueConfig[]> dialogueOnEnd { get { return config.dialogueOnEnd; } }

	public int rewardTier { get { return config.rewardTier; } }
	public QuestRewardDestination rewardDestination { get { return config.rewardDestination; } }

	public string[] joinActivateUnits { get { return config.joinActivateUnits; } }
	public bool joinActivateGoalUnits { get { return config.joinActivateGoalUnits; } }
	public float joinTimeout { get { return config.joinTimeout; } }
	public bool joinIfNoPlayers { get { return config.joinIfNoPlayers; } }
	/// <summary>
	/// Reads config.joinRequirementsWithDefault rather than a raw requirements field.
	/// </summary>
	public QuestRequirementsConfig joinRequirements { get { return config.joinRequirementsWithDefault; } }

	public float activateTimeout { get { return config.activateTimeout; } }

	public QuestReplay replayConfig { get { return config.replayConfig; } }
	public TimeSpan replayConfigTimeout { get { return config.replayConfigTimeout; } }
	public QuestReplay replayInstance { get { return config.replayInstance; } }
	public TimeSpan replayInstanceTimeout { get { return config.replayInstanceTimeout; } }

	public float listSortPriority { get { return config.listSortPriority; } }

	/// <summary>
	/// Compares against DateTime.UtcNow.
	/// </summary>
	public bool IsVisible()
	{
		DateTime time = DateTime.UtcNow;
		return IsVisible(time);
	}

	/// <summary>
	/// Both bounds are inclusive: a time equal to startTime or to endTime counts as visible.
	/// </summary>
	public bool IsVisible(DateTime time)
	{
		if (time < startTime) return false;
		if (endTime < time) return false;
		return true;
	}

	/// <summary>
	/// Every goal must be satisfied, and a quest with no goals counts as completed. A missing pqd
	/// or goalProgress means zero progress, so goals that need stored progress fail unless their
	/// target is zero.
	/// </summary>
	public bool IsCompleted(PlayerRecord playerRecord, PlaneRecord planeRecord, PlayerQuestData pqd)
	{
		for (int i = 0; i < goals.Length; i++)
		{
			var goal = goals[i];
			// goalProgress is indexed by goal index and must have at least goals.Length entries.
			var progress = ((pqd == null || pqd.goalProgress == null) ? 0f : pqd.goalProgress[i]);

			if (!goal.IsSatisfied(playerRecord, planeRecord, progress)) return false;
		}
		return true;
	}

	/// <summary>
	/// Returns true as soon as any Collect goal has consumeItems set.
	/// </summary>
	public bool DoesConsumeItems()
	{
		foreach (var goal in goals)
		{
			if (goal.DoesConsumeItems()) return true;
		}
		return false;
	}

	/// <summary>
	/// Adds every goal unit id into the caller's set, so duplicates across goals collapse; the set
	/// is not cleared first.
	/// </summary>
	public void GetLandmarkUnits(HashSet<string> unitNames)
	{
		if (goalsHaveUnits)
		{
			foreach (var goal in goals)
			{
				if (goal.units != null)
				{
					foreach (var unit in goal.units)
					{
						unitNames.Add(unit.id);
					}
				}
			}
		}
	}

	public override string ToString()
	{
		return ToString(null, null);
	}

	/// <summary>
	/// Each goal goes on its own indented line, and progress is included only when pqd and its
	/// goalProgress both exist.
	/// </summary>
	public string ToString(PlayerRecord playerRecord, PlayerQuestData pqd)
	{
		var goalStr = string.Empty;
		for (int i = 0; i < goals.Length; i++)
		{
			var goal = goals[i];
			goalStr += String.Format("\n    - {0}",
				(pqd == null || pqd.goalProgress == null) ? goal.ToString() : goal.ToString(playerRecord, pqd.goalProgress[i]));
		}

		var server = "[client]";

		return String.Format("{0}\n  Title: {1}\n  Tier: {2}\n  Desc: {3}\n  Ends: {4}\n  Goals:{5}\n  Rewards:{6}",
			id, title, tier, description,
			endTime < DateTime.MaxValue ? endTime.ToString() : "never",
			goalStr, server);
	}

	/// <summary>
	/// Crafting quests use their own UI keys, and the location variant is chosen when the giver's
	/// location resolves to a dungeon name.
	/// </summary>
	public string GetReturnPseudoGoalString()
	{
		// With no completion giver set, the tavern giver id is used for both the name and the
		// config lookup.
		var place = this.completeAtGiver ?? "tavern";

		var giverName = TextMachine.GetQuestGiverTitle(place);
		var config = QuestManager.Instance.GetQuestGiverConfig(place);
		if (config == null)
		{
			// This should never happen, but just in case.
			return string.Format(TextMachine.GetUI(this.crafting ? "quest_goal_return_crafting" : "quest_goal_return"),
				giverName);
		}

		var dungeonName = TextMachine.GetDungeonNameOrNull(config.location);
		if (dungeonName != null)
		{
			return string.Format(TextMachine.GetUI(this.crafting ? "quest_goal_return_crafting_location" : "quest_goal_return_location"),
				giverName, dungeonName);
		}
		else
		{
			return string.Format(TextMachine.GetUI(this.crafting ? "quest_goal_return_crafting" : "quest_goal_return"),
				giverName);
		}
	}
}


/// <summary>
/// One goal of a quest holding its seed-derived item and unit choices; progress is not stored here
/// but passed in by callers.
/// </summary>
public class QuestGoalInstance
{
	public QuestInstance quest;
	public int index;
	public QuestGoalConfig config;

	public int seed;

	public Item item;
	public UnitGoalConfig[] units;
	public QuestSpawningInstance[] spawnings;

	public List<LootTableDef> extraLoot;

	public ModUnitInstance[] modUnitsBeforeComplete;
	public ModUnitInstance[] modUnitsAfterComplete;

	public QuestGoalInstance(QuestInstance quest, int index, QuestGoalConfig config)
	{
		this.quest = quest;
		this.index = index;
		// config must be set before the unit selection below, because unitsPerInstance reads it.
		this.config = config;

		// Each goal gets its own generator: quest seed 100 gives goal 2 the seed 102. The same rng
		// draws the item before the units, so reordering those draws changes the choices made for
		// an existing seed.
		seed = quest.seed + index;
		var rng = Rng.Create(seed);

		if (config.items != null)
		{
			this.item = RandomPlus.Choose(config.items, ref rng);
		}

		if (config.units != null)
		{
			// If unitsPerInstance isn't specified, pick directly but without randomization.
			if (unitsPerInstance <= 0 || unitsPerInstance >= config.units.Length)
			{
				// The goal shares the config's own array rather than a copy.
				this.units = config.units;
			}
			else if (unitsPerInstance == 1)
			{
				var unit = RandomPlus.Choose(config.units, ref rng);
				this.units = new UnitGoalConfig[]{ unit };
			}
			else // unitsPerInstance >= 2 && unitsPerInstance < config.units.Length
			{
				// Draws without replacement from a copy: with 5 config units and unitsPerInstance
				// 3, three picks are made and each is removed before the next. Remove drops one
				// matching entry, so a unit listed twice in the config can be picked twice.
				var pool = new List<UnitGoalConfig>();
				pool.AddRange(config.units);
				this.units = new UnitGoalConfig[unitsPerInstance];
				for (int i = 0; i < unitsPerInstance; i++)
				{
					var unit = RandomPlus.Choose(pool, ref rng);
					pool.Remove(unit);
					units[i] = unit;
				}
			}
		}

		// Generate spawning data for each unit of the goal.
		if (units != null && units.Length > 0)
		{
			// One spawning per chosen unit, all sharing this goal's spawning config; an empty
			// units array leaves spawnings null.
			this.spawnings = new QuestSpawningInstance[units.Length];
			for (int i = 0; i < units.Length; i++)
			{
				spawnings[i] = new QuestSpawningInstance(this.quest, this.config.spawning, units[i].id);
			}
		}

		// Create goal-related mod units.
		if (config.modUnitsBeforeComplete != null && config.modUnitsBeforeComplete.Length > 0)
		{
			// These mod units are attached to the quest rather than the goal, and they stay null
			// when none are configured.
			modUnitsBeforeComplete = new ModUnitInstance[config.modUnitsBeforeComplete.Length];
			for (int i = 0; i < config.modUnitsBeforeComplete.Length; i++)
			{
				var mod = new ModUnitInstance(quest, config.modUnitsBeforeComplete[i]);
				modUnitsBeforeComplete[i] = mod;
			}
		}
		if (config.modUnitsAfterComplete != null && config.modUnitsAfterComplete.Length > 0)
		{
			modUnitsAfterComplete = new ModUnitInstance[config.modUnitsAfterComplete.Length];
			for (int i = 0; i < config.modUnitsAfterComplete.Length; i++)
			{
				var mod = new ModUnitInstance(quest, config.modUnitsAfterComplete[i]);
				modUnitsAfterComplete[i] = mod;
			}
		}
	}

	public QuestGoalType type { get { return config.type; } }
	public int target { get { return config.target; } }
	public Inventory.InventoryLocation[] itemLocations { get { return config.itemLocations; } }
	public bool consumeItems { get { return config.consumeItems; } }
	public int unitsPerInstance { get { return config.unitsPerInstance; } }
	public float unitDropChance { get { return config.unitDropChance; } }
	public int? nearbyPlayersAboveOrEq { get { return config.nearbyPlayersAboveOrEq; } }
	public QuestDungeonConfig dungeon { get { return config.dungeon; } }
	public string setpiece { get { return config.setpiece; } }
	public string planeClass { get { return config.planeClass; } }
	public string questId { get { return config.questId; } }

	public bool guidanceEnabled { get { return config.guidanceEnabled; } }
	public string[] fallbackGuidanceTargets { get { return config.fallbackGuidanceTargets; } }

	public Dictionary<string, QuestDialogueConfig[]> dialogueBeforeComplete { get { return config.dialogueBeforeComplete; } }
	public Dictionary<string, QuestDialogueConfig[]> dialogueAfterComplete { get { return config.dialogueAfterComplete; } }
	public Dictionary<string, QuestDialogueConfig[]> dialogueAlways { get { return config.dialogueAlways; } }

	/// <summary>
	/// A null units array makes no unit relevant. An empty array accepts any non-allied unit that
	/// is hittable and shown on radar. Otherwise the unit's template name must equal a goal unit
	/// id.
	/// </summary>
	public bool IsRelevantUnit(UnitScript us)
	{
		if (units != null)
		{
			// If goal doesn't define relevant units, there are units, and unit is not player, it's relevant.
			if (units.Length == 0)
			{
				if (us.team.isAlly(Team.playerTeam)) return false;

				var config = us.unitConfig;
				return config.isHittable && config.isVisibleInRadar;
			}

			string templateName = us.unitConfig.templateName;
			foreach (var goalUnit in units)
			{
				if (goalUnit.id == templateName) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Counts one per matching inventory entry, then adds the accumulated quota for the item id. A
	/// null itemLocations scans cargo only. Equipped and Equipped_Alternative both scan the one
	/// Equipped dictionary, so listing both does not count it twice. Returns 0 without an item or a
	/// plane record.
	/// </summary>
	private int GetItemCount(PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
		if (item == null || planeRecord == null)
			return 0;
		int count = 0;
		var inv = planeRecord.stdInv;
		if (itemLocations == null || itemLocations.Contains(Inventory.InventoryLocation.Cargo))
		{
			foreach (var invItem in inv.Cargo)
				if (invItem != null && item.IsMatch(invItem))
					count++;
		}
		if (itemLocations != null && (itemLocations.Contains(Inventory.InventoryLocation.Equipped) || itemLocations.Contains(Inventory.InventoryLocation.Equipped_Alternative)))
		{
			foreach (var kv in inv.Equipped)
			{
				var invItem = kv.Value;
				if (invItem != null && item.IsMatch(invItem))
					count++;
			}
		}
		if (itemLocations != null && itemLocations.Contains(Inventory.InventoryLocation.Permanent))
		{
			foreach (var invItem in inv.Permanents_)
				if (invItem != null && item.IsMatch(invItem))
					count++;
		}

		// "Accumulated" items represent a quota that is split between multiple containers,
		// e.g. when collecting 50 scrap but having 2 x 30 in your inventory.
		// This is different from having a single inventory item with a stacked amount!
		count += inv.GetAccumulatedItemCount(item.id);

		return count;
    }

	// Returns a value from 0 to 1, which is fed into the reward interpolation.
	public float GetCompletionFactor(PlayerRecord playerRecord, PlaneRecord planeRecord, float progress, bool useUncommitedProgress = true)
	{
		switch (type)
		{
		case QuestGoalType.Collect:
			// Committed progress decides first; otherwise held items are added unless
			// useUncommitedProgress is false. Example: target 10, progress 4 and three matching
			// items give 0.7.
			if (Mathf.RoundToInt(progress) >= target) return 1f;
			float totalCount = progress;
			if (useUncommitedProgress)
			{
				totalCount += GetItemCount(playerRecord, planeRecord);
			}
			if (totalCount >= target) return 1f;
			return ((float)totalCount) / target;

		case QuestGoalType.Kill:
		case QuestGoalType.Encounter:
		case QuestGoalType.QuestComplete:
			// NOTE: Due to save file storage, progress is a double and needs to be rounded.
			if (Mathf.RoundToInt(progress) >= target) return 1f;
			return progress / target;

		case QuestGoalType.PilotLevel:
			// playerRecord must be non-null for PilotLevel goals.
			if (playerRecord.pilotLevel >= target) return 1f;
			return ((float) playerRecord.pilotLevel) / target;

		case QuestGoalType.PlaneLevel:
			if (planeRecord == null) return 0;
			bool matched = true;
			// When planeClass is set it must match the plane's class, otherwise the factor is 0
			// whatever the level.
			if (planeClass != null)
			{
				matched = planeClass == planeRecord.planeClass;
			}
			if (matched)
			{
				if (planeRecord.level >= target) return 1f;
				return ((float) planeRecord.level) / target;
			}
			return 0;
		}

		// Goal types not listed return 0 and so are never satisfied.
		return 0;
	}

	public bool IsSatisfied(PlayerRecord playerRecord, PlaneRecord planeRecord, float progress)
	{
		// Uses the default useUncommitedProgress, so matching items still held count toward
		// satisfaction.
		return GetCompletionFactor(playerRecord, planeRecord, progress) >= 1.0f;
	}

	/// <summary>
	/// True only for an unfinished Collect goal while matching items are still held; every other
	/// type returns false.
	/// </summary>
	public bool HasOutstandingItems(PlayerRecord playerRecord, PlaneRecord planeRecord, float progress)
	{
		switch (type)
		{
		case QuestGoalType.Collect:
			if (Mathf.RoundToInt(progress) >= target)
				return false;
			var totalCount = GetItemCount(playerRecord, planeRecord);
			return totalCount > 0;

		case QuestGoalType.Kill:
		case QuestGoalType.PilotLevel:
		case QuestGoalType.PlaneLevel:
		case QuestGoalType.Encounter:
		case QuestGoalType.QuestComplete:
			// No outstanding items so far with those types.
			return false;
		}
		return false;
	}

	public bool DoesConsumeItems()
	{
		switch (type)
		{
		case QuestGoalType.Collect:
			return this.consumeItems;

		case QuestGoalType.Kill:
		case QuestGoalType.PilotLevel:
		case QuestGoalType.PlaneLevel:
		case QuestGoalType.Encounter:
		case QuestGoalType.QuestComplete:
			return false;
		}
		return false;
	}

	/// <summary>
	/// Count goals weigh their target and level goals weigh 1, so a 20-kill goal weighs twenty
	/// times a level goal; unlisted types weigh 0.
	/// </summary>
	public float GetProgressWeight()
	{
		switch (type)
		{
		case QuestGoalType.Collect:
		case QuestGoalType.Kill:
		case QuestGoalType.Encounter:
		case QuestGoalType.QuestComplete:
			return target;

		case QuestGoalType.PilotLevel:
		case QuestGoalType.PlaneLevel:
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Example: units A, B and C give A, then delim, then B, then delim_last, then C; a single unit
	/// uses no delimiter.
	/// </summary>
	public string GetRelevantUnitsString()
	{
		if (units == null) return null;

		if (units.Length == 0)
		{
			return TextMachine.GetUI("quest_goal_units_any");
		}
		else if (units.Length == 1)
		{
			return string.Format(TextMachine.GetUI("quest_goal_units_unit"), TextMachine.GetUnitName(units[0].id));
		}
		else
		{
			StringBuilder s = new StringBuilder();
			for (int i = 0; i < units.Length; i++)
			{
				var unit = units[i];
				s.AppendFormat(TextMachine.GetUI("quest_goal_units_unit"), TextMachine.GetUnitName(unit.id));
				if (i < units.Length - 1)
				{
					if (i < units.Length - 2)
					{
						s.Append(TextMachine.GetUI("quest_goal_units_delim"));
					}
					else
					{
						s.Append(TextMachine.GetUI("quest_goal_units_delim_last"));
					}
				}
			}
			return s.ToString();
		}
	}

	/// <summary>
	/// Collect adds rounded progress, then held items, and caps the sum at target: progress 6 with
	/// 7 held and target 10 shows 10 of 10. With neither a plane record nor progress, only the
	/// target is shown.
	/// </summary>
	public string GetTargetString(PlayerRecord playerRecord, float? progress)
	{
		switch (type)
		{
		case QuestGoalType.Collect:
			PlaneRecord planeRecord = playerRecord == null ? null : playerRecord.currentPlaneRecord;
			if (planeRecord != null || progress != null)
			{
				int count = 0;
				if (count < target && progress != null)
				{
					count += Mathf.RoundToInt(progress.Value);
				}
				if (count < target && planeRecord != null)
				{
					count += GetItemCount(playerRecord, planeRecord);
				}
				if (count > target)
					count = target;
				return string.Format(TextMachine.GetUI("quest_goal_progress"), count, target);
			}
			return string.Format(TextMachine.GetUI("quest_goal_target"), target);

		case QuestGoalType.Kill:
		case QuestGoalType.Encounter:
			if (progress == null)
			{
				return string.Format(TextMachine.GetUI("quest_goal_target"), target);
			}
			// NOTE: Due to save file storage, progress is a double and needs to be rounded.
			return string.Format(TextMachine.GetUI("quest_goal_progress"), Mathf.RoundToInt(progress.Value), target);

		case QuestGoalType.PilotLevel:
		case QuestGoalType.PlaneLevel:
			// Level goals show only the target, and types such as QuestComplete fall through to
			// "0".
			return target.ToString();
		}
		return "0";
	}

	public string ToString(PlayerRecord playerRecord, float? progress)
	{
		// A localized text for this quest and goal index overrides the generated text, and its {0}
		// placeholder receives the target string.
		var altText = TextMachine.GetQuestGoal(quest.config.id, this.index);
		if (altText != null)
		{
			if (altText.Contains("{0}"))
			{
				altText = altText.Replace("{0}", GetTargetString(playerRecord, progress));
			}
			return altText;
		}

		switch (type)
		{
		case QuestGoalType.Collect:
			// The name comes from the item id, else from tier plus slot, else from tier plus a
			// default label; item must be non-null for Collect goals.
			string itemName = "?";
			if (!string.IsNullOrEmpty(item.id))
			{
				itemName = TextMachine.GetItemName(item.id);
			}
			else if (item.slot != null)
			{
				itemName = string.Format(TextMachine.GetUI("quest_item_format"), item.tier, TextMachine.GetUIStringForSlot(item.slot.Value));
			}
			else
			{
				itemName = string.Format(TextMachine.GetUI("quest_item_format"), item.tier, TextMachine.GetUI("quest_item_default"));
			}
			string countString = GetTargetString(playerRecord, progress);
			if (this.quest.crafting)
			{
				return string.Format(TextMachine.GetUI("quest_goal_collect_crafting"), countString, itemName);
			}
			else
			{
				string result;
				// Goals with units list them, and a dungeon adds a suffix after either form.
				if (this.units != null)
				{
					result = string.Format(TextMachine.GetUI("quest_goal_collect_unit"), countString, itemName, GetRelevantUnitsString());
				}
				else
				{
					result = string.Format(TextMachine.GetUI("quest_goal_collect"), countString, itemName);
				}
				if (dungeon != null)
				{
					result += string.Format(TextMachine.GetUI("quest_goal_suffix_dungeon"), TextMachine.GetDungeonName(dungeon.id));
				}
				return result;
			}

		case QuestGoalType.Kill:
			string targetString = GetTargetString(playerRecord, progress);
			string killStr = string.Format(TextMachine.GetUI("quest_goal_kill"), targetString, GetRelevantUnitsString());
			if (! string.IsNullOrEmpty(planeClass))
			{
				killStr += string.Format(TextMachine.GetUI("quest_goal_suffix_class"), TextMachine.GetPlaneClassName(planeClass));
			}
			if (nearbyPlayersAboveOrEq != null)
			{
				killStr += string.Format(TextMachine.GetUI("quest_goal_suffix_nearbyplayers"), nearbyPlayersAboveOrEq.Value);
			}
			if (dungeon != null)
			{
				killStr += string.Format(TextMachine.GetUI("quest_goal_suffix_dungeon"), TextMachine.GetDungeonName(dungeon.id));
			}
			return killStr;

		case QuestGoalType.PilotLevel:
			return string.Format(TextMachine.GetUI("quest_goal_pilot"), target);

		case QuestGoalType.PlaneLevel:
			string planeStr = string.Format(TextMachine.GetUI("quest_goal_plane"), target);
			if (! string.IsNullOrEmpty(planeClass))
			{
				planeStr += string.Format(TextMachine.GetUI("quest_goal_suffix_class"), TextMachine.GetPlaneClassName(planeClass));
			}
			return planeStr;

		case QuestGoalType.Encounter:
			string encountTargetString = GetTargetString(playerRecord, progress);
			string encounterStr = string.Format(TextMachine.GetUI("quest_goal_encounter"), encountTargetString, GetRelevantUnitsString());
			if (! string.IsNullOrEmpty(planeClass))
			{
				encounterStr += string.Format(TextMachine.GetUI("quest_goal_suffix_class"), TextMachine.GetPlaneClassName(planeClass));
			}
			if (nearbyPlayersAboveOrEq != null)
			{
				encounterStr += string.Format(TextMachine.GetUI("quest_goal_suffix_nearbyplayers"), nearbyPlayersAboveOrEq.Value);
			}
			if (dungeon != null)
			{
				encounterStr += string.Format(TextMachine.GetUI("quest_goal_suffix_dungeon"), TextMachine.GetDungeonName(dungeon.id));
			}
			return encounterStr;
		case QuestGoalType.QuestComplete:
			string questStr = string.Format(TextMachine.GetUI("quest_goal_quest"), TextMachine.GetQuestTitle(questId));
			if (!string.IsNullOrEmpty(planeClass))
			{
				questStr += string.Format(TextMachine.GetUI("quest_goal_suffix_class"), TextMachine.GetPlaneClassName(planeClass));
			}
			return questStr;
		}
		// Fallback for goal types that have no text of their own.
		return String.Format("Goal({0}, {1}, {2})", type, target, item);
	}

	/// <summary>
	/// Without a player or progress, counts show only their targets.
	/// </summary>
	public override string ToString()
	{
		return ToString(null, null);
	}
}


/// <summary>
/// Wraps a quest's spawning settings; a null config is replaced by a new QuestSpawningConfig, so
/// the getters below never read through null.
/// </summary>
public class QuestSpawningInstance
{
	public QuestInstance quest;
	public QuestSpawningConfig config;

	public QuestSpawningInstance(QuestInstance quest, QuestSpawningConfig config, string unit)
	{
		this.quest = quest;
		if (config == null)
		{
			config = new QuestSpawningConfig();
		}
		this.config = config;
	}

	private string[] spawnRuleIds { get { return config.spawnRuleIds; } }
	private bool defaultBoost { get { return config.defaultBoost; } }
	private float unitsBase { get { return config.unitsBase; } }
	private float unitsPerPlayer { get { return config.unitsPerPlayer; } }
	private float minPlayerSpawnDist { get { return config.minPlayerSpawnDist; } }
	private float clusterRadius { get { return config.clusterRadius; } }

	private int GetSpawnTargetUnits(int players)
	{
		if (players > 0)
		{
			// Example: unitsBase 2 and unitsPerPlayer 1.5 with 3 players give ceil(6.5) = 7; zero
			// or negative players give 0.
			return (int) Mathf.Ceil(unitsBase + unitsPerPlayer * players);
		}
		else
		{
			return 0;
		}
	}
}

public class ModUnitInstance
{
	public QuestInstance quest;
	public ModUnitConfig config;
	public QuestSpawningInstance spawning;
	public List<LootTableDef> extraLoot;

	public ModUnitInstance(QuestInstance quest, ModUnitConfig config)
	{
		this.quest = quest;
		this.config = config;

		// The unit getter reads config, so config has to be assigned before this line.
		this.spawning = new QuestSpawningInstance(quest, config.spawning, this.unit);
	}

	public string unit { get { return config.unit; } }

	public Dictionary<string, QuestDialogueConfig[]> dialogue { get { return config.dialogue; } }
}
