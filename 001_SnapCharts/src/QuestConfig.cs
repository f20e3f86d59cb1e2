using System;
using System.Collections.Generic;
using System.Linq;
using DarkConfig;
using NCrontab;
using VeldeNia.Common;
using UnityEngine;

// Following convention of pre-existing quests configs, "queststable" configs are not prefixed by "quest" but a separate config type. 
public class QuestConfig : ReliablyHashable
{
    // NOTE: when changing the quest config layout, consider also Player.SetStartingDataForCharacter!

    [ConfigMandatory]
    // Ingame displayed as: PLAIN
    public string id;

    // Ingame displayed as:
    // This quest is offered as a daily / weekly chore.
    public QuestType type;

    // Ingame displayed as:
    // Inherit default settings from other quests.
    public string[] inherit;

    // Ingame displayed as:
    // Ingame config tool skips invalid quests (for example where quest requirements can't be met). 
    public bool template;

    // Ingame displayed as:
    // The tier of the quest: used, among other things, for selecting quests at random for a given tier of pilot.
    public int tier;

    // Ingame displayed as:
    // The source of quests: Auto to source quests automatically from any NPC which has them and their requirements satisfied. Trigger to only acquire quests from whitelisted Quest Givers.
    public QuestSource source;

    // Ingame displayed as:
    // Quest expires after being acquired for this amount of time. Leave unset for no timeout.
    public TimeSpan timeLimit;

    // Ingame displayed as:
    // Skill point gains for permanent quests will resume as soon as the player has other quests.
    public bool permanent;

    // Ingame displayed as:
    // Hidden from quest list, use for internal scripting.
    public bool invisible;

    // Ingame displayed as:
    // Quests are activated as soon as the player acquires them. Order is not guaranteed between other quests which are also instantly activated, nor are they prevented from failing.
    public bool activateOnAcquire;

    // Ingame displayed as:
    // If the player should be limited to a particular area, specify it here by its name in locations.xml. (E.g. "sunken_isle")
    public string limitToLocation;

    // Ingame displayed as:
    // Categorizes the quest only for use internally by quests or UI.
    public string category;

    // Ingame displayed as:
    // Toggle to insist to the player that they ought to complimetnt a quest before quest table seed rerolls.
    public bool interestingToAcquire;

    // Ingame displayed as:
    // Quest completes as soon as the final goal is satisfied (For example, picking up the last item or next kill). Otherwise, a quest giver is needed to complete the quest.
    public bool autoComplete;

    // Ingame displayed as:
    // NPC at which the player must turn in the quest. If not specified, the NPC giving the quest is attempted.
    public string completeAtGiver;

    // Ingame displayed as:
    // Provide additional units for guidance if the quest giver is not guarunteed to be findable. No complete-at provided if not enterprise.
    public string[] completeGuidanceTargets;

    // Ingame displayed as:
    // Quest completes straight into a reward selection window when finished, rather than waiting for the player to walk back and select it at the giver.
    public bool autoHandin;

    // Ingame displayed as:
    // Displays the quest to the player even if they don't currently meet the requirements (e.g. next tier)
    public bool showInaccessible;

    // Ingame displayed as:
    // This configures the quest for various checks to apply to the player attempting to acquire or start the quest.
    public QuestRequirementsConfig requirements;

    // Ingame displayed as:
    // The discrete goals to perform to complete the quest. Completes permanent quests, or permanent quests if none exist. Can only configure this once per config (inherits overridden whole).
    public QuestGoalConfig[] goals;

    // Ingame displayed as:
    // Units that will be treated as by the quest.
    public ModUnitConfig[] modUnits;

    // Ingame displayed as:
    // Dialogue events which should be played at the beginning and end of quest goals.
    public Dictionary<string, QuestDialogueConfig[]> dialogueOnStart;
    /// <summary>
    /// These are the keys expected in dialogueOnStart. Matching lists for the end dialogue and goal
    /// dialogue follow the same pattern.
    /// </summary>
    public static readonly string[] dialogueOnStartKeys = {"onStart"};
    public Dictionary<string, QuestDialogueConfig[]> dialogueOnEnd;
    public static readonly string[] dialogueOnEndKeys = {"onComplete", "onFail"};

    // Ingame displayed as:
    // If set, the reward rolled when certain quests will come from a table of this tier instead.
    public int rewardTier;

    // Ingame displayed as:
    // The destination the quest will be delivered to on completion. If you select a destination which is not associated with the player, for example the cargo bay while not carrying any cargo, a valid destination will be chosen.
    public QuestRewardDestination rewardDestination = QuestRewardDestination.InventoryOrStorageOrGround;

    // Ingame displayed as:
    // If two quests which are displayed in the quest list are sorted into the same categories they will be sorted by this priority. Quests of higher priority will therefore get shown higher in the list. If left unfilled sorting will be alphabetical. 
    public float listSortPriority;

    // Ingame displayed as:
    // Quests that have these units will be joined automatically when any player enters the instance.
    public string[] joinActivateUnits;

    // Ingame displayed as:
    // Even if some or all of the goals for joinActivateUnits do match units, activate the quest for all players if it also has a match on joinActivateGoalUnits.
    public bool joinActivateGoalUnits = true;

    // Ingame displayed as:
    // If joinActivateUnits has units in it but no players enter the instance within this time, the quest will fail for players within range.
    public float joinTimeout = 8;

    // Ingame displayed as:
    // This requires players already in the instance before the join take to join.
    public bool joinIfNoPlayers;

    // Ingame displayed as:
    // Can only join an instance if satisfied by the player. Defaults to active quest requirements if only a tier requirement is used -- otherwise, must be explicitly set.
    public QuestRequirementsConfig joinRequirements;

    /// <summary>
    /// Returns the global default join requirements whenever none are configured on the quest. A
    /// non-null value on the quest always replaces the default entirely rather than merging with
    /// it.
    /// </summary>
    public QuestRequirementsConfig joinRequirementsWithDefault
    {
        get {
            if (joinRequirements == null) {
                return SBConfig.Instance.GetGlobalConfig().questJoinDefaultRequirements;
            } else {
                return joinRequirements;
            }
        }
    }

    // Ingame displayed as:
    // Determines if quest is available to accept again to replay -- "OnCeAPlayerDied" immediately, or "AfterTimeout" with the time.
    public QuestReplay replayConfig;

    // Ingame displayed as:
    // Prevents the player from taking the quest again until they die, or for this timeout.
    public TimeSpan replayConfigTimeout;

    // Ingame displayed as:
    // Quest activates automatically if all goals are met (including enter instance). Once inactive, determines if quest is available to activate again to replay -- "OnCeAPlayerDied" destroys and recreates immediately, or "AfterTimeout" untill the timeout" until the timeout.
    public QuestReplay replayInstance;

    // Ingame displayed as:
    // Prevents the instance quest from repeating for all players until they die, or until this timeout elapses.
    public TimeSpan replayInstanceTimeout;

    /// <summary>
    /// Builds a quest by applying its inherited quests first, depth-first and in listed order, and
    /// then its own document, so later entries in the inherit list override earlier ones and the
    /// quest's own fields override them all. The existing object is passed by ref and filled in
    /// place on every level of the recursion.
    /// </summary>
    public static void SetFieldsWithInheritance(ref QuestConfig existing, DocNode doc, HashSet<string> inheritStack = null)
    {
        // Only documents with an inherit key take part in the cycle check. A document without one
        // is applied directly.
        if (doc.ContainsKey("inherit"))
        {
            var id = doc["id"].StringValue;
            // The stack is created by the outermost call and shared through the recursion. It
            // holds only the ids on the current inheritance path.
            if (inheritStack == null)
                inheritStack = new HashSet<string>();
            else if (inheritStack.Contains(id))
                throw new Exception("Circular reference with quest inheritance: " + id + " at " + doc.SourceInformation);
            // The id is added before recursing into the parents, so a parent that leads back to
            // this quest throws instead of recursing forever.
            inheritStack.Add(id);
            var inheritNode = doc["inherit"];
            foreach (var inheritNodeValue in inheritNode.Values)
            {
                var configId = inheritNodeValue.StringValue;
                var inheritDoc = SBConfig.Instance.GetQuestConfigDoc(configId);
                SetFieldsWithInheritance(ref existing, inheritDoc, inheritStack);
            }
            // Removing the id on the way out allows diamond inheritance. Two parents may share a
            // common ancestor without that being reported as circular, although the ancestor's
            // fields are then applied once per path.
            inheritStack.Remove(id);
        }
        // This is reset before each document is applied, so a parent marked as a template does not
        // pass that flag on. The final quest is a template only when its own document sets
        // template.
        existing.template = false;
        ConfigReifier.SetFieldsOnObject(ref existing, doc);
    }

    /// <summary>
    /// Reports whether a field is written anywhere in the inheritance chain, either in the document
    /// itself or in any ancestor. This lets defaults in FromDoc tell "left unset" apart from
    /// "explicitly set to the default value", such as an explicit rewardTier of 0.
    /// </summary>
    public static bool HasKey(DocNode doc, string fieldId)
    {
        if (doc.ContainsKey(fieldId))
            return true;
        // There is no cycle guard here. FromDoc calls SetFieldsWithInheritance first, and that
        // method throws on circular inheritance before this is reached.
        if (doc.ContainsKey("inherit"))
        {
            var inheritNode = doc["inherit"];
            foreach (var inheritNodeValue in inheritNode.Values)
            {
                var configId = inheritNodeValue.StringValue;
                var inheritDoc = SBConfig.Instance.GetQuestConfigDoc(configId);
                if (HasKey(inheritDoc, fieldId))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The passed-in object is ignored and a fresh config is always built, so reloading a quest
    /// never keeps stale fields from a previous load.
    /// </summary>
    public static QuestConfig FromDoc(QuestConfig existing, DocNode doc)
    {
        existing = new QuestConfig();
        SetFieldsWithInheritance(ref existing, doc);
        // Templates are returned before the defaults and warnings below. Their values stay exactly
        // as written so the quests that inherit them can apply their own defaults.
        if (existing.template)
            return existing;

        if (existing.tier == 0)
            Jot.Warn("Quest", existing.id, "is tier 0, which is probably wrong!");

        // The reward tier follows the quest tier unless it is set somewhere in the chain. For
        // example, a tier 3 quest with no rewardTier rolls rewards from tier 3.
        if (!HasKey(doc,"rewardTier"))
            existing.rewardTier = existing.tier;

        // These flags must be read from the documents rather than from the field values, because
        // an enum or TimeSpan left unset cannot be told apart from one set to its zero value.
        var replayConfigSpecified = HasKey(doc, "replayConfig");
        var replayConfigTimeoutSpecified = HasKey(doc, "replayConfigTimeout");
        var replayInstanceSpecified = HasKey(doc, "replayInstance");
        var replayInstanceTimeoutSpecified = HasKey(doc, "replayInstanceTimeout");

        // Replay defaults depend on the source. Auto quests never replay. Trigger quests can be
        // retaken as soon as they end. Non-permanent giver quests replay immediately. Values
        // set explicitly anywhere in the chain are always kept.
        switch (existing.source)
        {
            case QuestSource.Auto:
                if (!replayConfigSpecified)
                    existing.replayConfig = QuestReplay.Never;
                if (!replayInstanceSpecified)
                    existing.replayInstance = QuestReplay.Never;
                break;
            case QuestSource.Trigger:
                if (!replayConfigSpecified)
                {
                    // AfterTimeout with a zero timeout means a triggered quest can be acquired
                    // again as soon as the previous run ends.
                    existing.replayConfig = QuestReplay.AfterTimeout;
                    if (!replayConfigTimeoutSpecified)
                        existing.replayConfigTimeout = TimeSpan.Zero;
                    // The defaulted timeout is treated as explicitly specified, so the
                    // permanent-quest copy below carries it over as a deliberate value.
                    replayConfigTimeoutSpecified = true;
                }
                if (!replayInstanceSpecified)
                    existing.replayInstance = QuestReplay.Never;
                break;
            case QuestSource.Giver:
                // Permanent giver quests get no replay defaults here. Their instance replay is
                // derived from replayConfig below.
                if (!existing.permanent)
                {
                    if (!replayConfigSpecified)
                        existing.replayConfig = QuestReplay.Immediate;
                    if (!replayInstanceSpecified)
                        existing.replayInstance = QuestReplay.Never;
                }
                break;
        }
        
        // Sanity checks for things people often forget
        if (existing.permanent && !replayInstanceSpecified)
        {
            // If something is a permanent quest then it will attempt to start immediately in the instance
            existing.replayInstance = existing.replayConfig;
            // A permanent quest with no instance replay of its own reuses the config replay rule
            // and timeout, so it restarts in the instance on the same terms as it is reacquired.
            existing.replayInstanceTimeout = existing.replayConfigTimeout;
            replayInstanceTimeoutSpecified = replayConfigTimeoutSpecified;
        }

        return existing;
    }

    /// <summary>
    /// Folds each field into the hash in a fixed order: multiply by 397, then xor. The result
    /// depends on the order, so reordering these lines changes every quest's hash. New fields
    /// should be appended. The int arithmetic wraps on overflow in the default unchecked context.
    /// </summary>
    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(id);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(type);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(inherit);
        // The resolved configs of the inherited quests are hashed as well, so editing a parent
        // quest changes the hash of every quest that inherits from it.
        if (inherit != null)
        {
            foreach (var k in inherit)
            {
                QuestConfig quest = SBConfig.Instance.GetQuestConfig(k);
                // Uses the null-checking variant because a listed parent id may not resolve to a
                // config.
                hash = (hash * 397) ^ ReliableHash.GetReliableHashNullCheck(quest);
            }
        }
        hash = (hash*397) ^ ReliableHash.GetReliableHash(template);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(tier);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(source);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(timeLimit);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(permanent);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(invisible);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(activateOnAcquire);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(limitToLocation);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(autoComplete);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(completeAtGiver);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(autoHandin);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(showInaccessible);
        hash = (hash * 397) ^ ReliableHash.GetReliableHashNullCheck(requirements);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(goals);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(dialogueOnStart);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(dialogueOnEnd);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(rewardTier);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(rewardDestination);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(listSortPriority);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(replayConfig);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(replayConfigTimeout);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(replayInstance);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(replayInstanceTimeout);

        hash = (hash * 397) ^ ReliableHash.GetReliableHash(joinActivateUnits);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(joinActivateGoalUnits);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(joinTimeout);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(joinIfNoPlayers);
        hash = (hash * 397) ^ ReliableHash.GetReliableHashNullCheck(joinRequirements);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(activateTimeout);

        return hash;
    }

    public float activateTimeout = 10;

    public QuestAllowedEnvironment allowedEnv;
}


public class QuestRequirementsConfig : ReliablyHashable
{
    public RequireQuestConfig[] quests;
    public bool? finishedTutorial;
    public int? pilotLevelMin;
    public int? pilotLevelMax;
    public int? planeLevelMin;
    public int? planeLevelMax;
    public string planeClass;
    public string[] unlocks;
    public string[] events;
    public bool? isAdmin;

    /// <summary>
    /// Checks are combined with AND, and the first one that fails returns false. A requirement
    /// field left null or empty imposes no check at all.
    /// </summary>
    public bool IsSatisfied(PlayerRecord playerRecord, DateTime now)
    {
        // With no player record every requirement is skipped and the result is true.
        if (playerRecord != null)   // admin can accept quests if there is no player data
        {
            var playerData = playerRecord.playerData;
            if (quests != null)
            {
                var prevQuests = playerData.prevQuests;
                foreach (var requireQuest in quests)
                {
                    var prevQuest = prevQuests.GetDefault(requireQuest.id);
                    // A prerequisite quest counts only if it was recorded and completed
                    // successfully. An attempt that was recorded but failed blocks the
                    // requirement.
                    if (prevQuest == null || !prevQuest.successful)
                        return false;
                    // The delay is measured from the prerequisite's last completion time. For
                    // example, a delay of 1h with a lastTime of 12:00 passes from 13:00 onwards. A
                    // zero delay skips this check.
                    if (requireQuest.delay > TimeSpan.Zero && now < prevQuest.lastTime.Add(requireQuest.delay))
                        return false;
                }
            }
        
            if (finishedTutorial.HasValue)
            {
                bool hf = finishedTutorial.Value;
                if (hf != playerData.hasFinishedAnyTutorial)
                    return false;
            }

            // Both level bounds are inclusive. With min 5 and max 10, levels 5 through 10 pass.
            if (pilotLevelMin.HasValue)
            {
                int l = pilotLevelMin.Value;
                if (playerRecord.pilotLevel < l)
                    return false;
            }
            if (pilotLevelMax.HasValue)
            {
                int l = pilotLevelMax.Value;
                if (l < playerRecord.pilotLevel)
                    return false;
            }

            if (planeLevelMin.HasValue)
            {
                int l = planeLevelMin.Value;
                var planeRecord = playerRecord.currentPlaneRecord;
                // Any plane requirement fails when the player has no current plane, whatever the
                // bound is.
                if (planeRecord == null || planeRecord.level < l)
                    return false;
            }

            if (planeLevelMax.HasValue)
            {
                int l = planeLevelMax.Value;
                var planeRecord = playerRecord.currentPlaneRecord;
                if (planeRecord == null || l < planeRecord.level)
                    return false;
            }

            // The plane class is compared with an exact, case-sensitive string match.
            if (!string.IsNullOrEmpty(planeClass))
            {
                var planeRecord = playerRecord.currentPlaneRecord;
                if (planeRecord == null || planeClass != planeRecord.planeClass)
                    return false;
            }

            if (unlocks != null)
            {
                // Every listed unlock must be present. An empty array passes.
                foreach (var v in unlocks)
                {
                    if (!playerData.unlocks.Contains(v))
                        return false;
                }
            }

            if (isAdmin.HasValue)
            {
                var v = isAdmin.Value;
                // Player data isn't available for remote players. The value is preserved in PlayerNetworkData (IsAdmin())
                var remotePlayerData = GameClient.Instance.GetPlayerData(playerRecord.accountId);
                var thatIsAdmin = remotePlayerData.isAdmin;
                if (v != thatIsAdmin)
                    return false;
            }
        }
        return true;
    }


    /// <summary>
    /// Uses the same order-dependent multiply-and-xor fold as the other configs. Fields should be
    /// appended rather than reordered.
    /// </summary>
    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash*397) ^ ReliableHash.GetReliableHash(quests);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(finishedTutorial);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(pilotLevelMin);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(pilotLevelMax);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(planeLevelMin);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(planeLevelMax);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(unlocks);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(events);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(isAdmin);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(planeClass);
        return hash;
    }
}


public class RequireQuestConfig : ReliablyHashable
{
    public string id;
    /// <summary>
    /// A delay of zero means the prerequisite only has to be completed, with no waiting period
    /// afterwards.
    /// </summary>
    public TimeSpan delay = TimeSpan.Zero;

    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(id);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(delay);
        return hash;
    }
}


// Goals have two general forms: a singular goal (a heart, a monster, etc.) and a range (energy, pilot level, etc.) with a target quantity.
public class QuestGoalConfig : ReliablyHashable
{
    // Ingame displayed as:
    // Type of quest goal to measure.
    public QuestGoalType type;

    // Ingame displayed as:
    // Generic target field for various goal types.
    public int target;

    // Ingame displayed as:
    // Which items to test (item picked up or has been asked for) to qualify for the goal.
    public Item[] items;

    // Ingame displayed as:
    // Which inventories to count item collections for unless we return them. (If the player brings an item to a questgiver which satisfies the quest.)
    public Inventory.InventoryLocation[] itemLocations;

    // Ingame displayed as:
    // Specifies if the player should have the items in this collect goal taken away once the quest is completed.
    public bool consumeItems = true;

    // Ingame displayed as:
    // Which units to test (which ones are spawned in the level, or encountered by the player) to qualify for the goal.
    public UnitGoalConfig[] units;

    // Ingame displayed as:
    // The number of instances of units.
    public int unitsPerInstance = 1;

    // Ingame displayed as:
    // The probability that any given instance of a modUnit will be spawned.  If all are spawned, multiple instances may be necessary; specify unitsPerInstance=unitMultiplier to ensure that it can be matched.
    public float unitDropChance = 1.0f;

    // Ingame displayed as:
    // Include this quest as a Pig, Encounter, or Kill goal in Quest Guidance. Do not set for goals which involve actions the player performs in the overworld (for instance, most Kill goals.)
    public bool guidanceEnabled = true;

    // Ingame displayed as:
    // If no modUnits are provided, guidance can fall back to units already in the world which match one of these ids. These units will be provided guidance even if they do not match modUnits.
    public string[] fallbackGuidanceTargets;

    // Can be overridden in modUnits dialogue sections
    // Ingame displayed as:
    // Dialogue events which should be played before quest completion criteria is met. Useful for lead-in (Placeholder!)
    public Dictionary<string, QuestDialogueConfig[]> dialogueBeforeComplete;
    /// <summary>
    /// These are the keys the dialogue dictionaries are expected to use. The before and after lists
    /// match, while the always list adds onComplete.
    /// </summary>
    public static readonly string[] dialogueBeforeCompleteKeys = {"onFirstEncounter","onEncounter","onFirstKill","onKill","onFirstCollect","onCollect"};

    // Can be overridden in modUnits dialogue sections
    // Ingame displayed as:
    // Dialogue events which should be played after quest completion critera is met. Useful for rewarding the player if they meet the encounter requirements afterwards.
    public Dictionary<string, QuestDialogueConfig[]> dialogueAfterComplete;
    public static readonly string[] dialogueAfterCompleteKeys = {"onFirstEncounter","onEncounter","onFirstKill","onKill","onFirstCollect","onCollect"};
    
    //Can be overridden in modUnits dialogue sections
    // Ingame displayed as:
    // Dialogue events which should be played when any part of this goal is completed.
    public Dictionary<string, QuestDialogueConfig[]> dialogueAlways;
    public static readonly string[] dialogueAlwaysKeys = { "onFirstEncounter","onEncounter","onFirstKill","onKill","onFirstCollect","onCollect","onComplete" };

    // Ingame displayed as:
    // If the goal is specifically about a plane class match (kill, encounter, etc.) this is the plane class to match against.
    public string planeClass;

    // Ingame displayed as:
    // For QuestComplete goals, the quest which much be completed to fulfill this goal.
    public string questId;

    // Ingame displayed as:
    // EncounterLevel can be required to spawn in the level, this provides clusters of units to track on a minimap. If unset, various sensible defaults are used.
    public QuestSpawningConfig spawning;

    // Dungeon in which this goal takes place.
    public QuestDungeonConfig dungeon;

    // Ingame displayed as:
    // The display name of a location to send the player to for this goal.
    public string setpiece;

    // Units controlled by the quest while this goal is not yet complete.
    public ModUnitConfig[] modUnitsBeforeComplete;

    // Units controlled by the quest once this goal is complete.
    public ModUnitConfig[] modUnitsAfterComplete;

    // Ingame displayed as:
    // if set, the goal will not be displayed when fewer than required players are within range.
    public int? nearbyPlayersAboveOrEq;

    /// <summary>
    /// Always builds a fresh goal and ignores the passed-in object, so goals are never merged field
    /// by field. A goals array from inheritance is replaced as a whole.
    /// </summary>
    public static QuestGoalConfig FromDoc(QuestGoalConfig existing, DocNode doc)
    {
        existing = new QuestGoalConfig();
        ConfigReifier.SetFieldsOnObject(ref existing, doc);
        return existing;
    }

    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(type);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(target);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(items);
        // Item locations are hashed with the struct-array variant, unlike the reference-type
        // arrays around it.
        hash = (hash * 397) ^ ReliableHash.GetReliableHashStructArray(itemLocations);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(consumeItems);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(units);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(unitDropChance);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(planeClass);
        hash = (hash * 397) ^ ReliableHash.GetReliableHashNullCheck(spawning);
        hash = (hash * 397) ^ ReliableHash.GetReliableHashNullCheck(dungeon);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(setpiece);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(guidanceEnabled);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(fallbackGuidanceTargets);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(dialogueBeforeComplete);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(dialogueAfterComplete);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(dialogueAlways);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(nearbyPlayersAboveOrEq);
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(unitsPerInstance);
        return hash;
    }

    /// <summary>
    /// A goal counts as invariant when it can be matched in only one way. That means at most one
    /// item, and no more units listed than the number required per instance. For example, 3 units
    /// with unitsPerInstance 3 is invariant, while 4 is not. A unitsPerInstance of zero or less
    /// also counts as invariant.
    /// </summary>
    public bool IsInvariant()
    {
        var itemsInvariant = items == null || items.Length <= 1;
        var unitsInvariant = units == null || unitsPerInstance <= 0 || units.Length <= unitsPerInstance;
        return itemsInvariant && unitsInvariant;
    }
}


public class UnitGoalConfig : ReliablyHashable
{
    public string id;

    public static UnitGoalConfig FromDoc(UnitGoalConfig existing, DocNode doc)
    {
        existing = new UnitGoalConfig();
        ConfigReifier.SetFieldsOnObject(ref existing, doc);
        return existing;
    }

    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash * 397) ^ ReliableHash.GetReliableHash(id);
        return hash;
    }
}


// QuestSpawning assumes that it's inches to the edge of the encounter and retries until a spawn is not in danger of despawning next tick.
public class QuestSpawningConfig : ReliablyHashable
{
    // Ingame displayed as:
    // All spawn rules must produce spawns, even if both are "OptionalBoost" and the player gets neither. This setting is not recommended to use on things the player would think magically spawned.
    public string[] spawnRuleIds;

    // Ingame displayed as:
    // Whether the spawn rule should defaultBoost or respect "Quest" source mods to change its odds to zero or some other value.
    public bool defaultBoost = true;

    // Ingame displayed as:
    // The number of spawns each player would have to get if left alone for a long time.
    public float unitsBase = 1.0f;

    // Ingame displayed as:
    // The add to unitsBase for each additional player.
    public float unitsPerPlayer = 0.33f;

    // Ingame displayed as:
    // Maximum number of inches away from clusterToken a spawn can materialize.
    public float clusterRadius = 120.0f;

    // Ingame displayed as:
    // Minimum number of inches away from spawning players to spawn.
    public float minPlayerSpawnDist;

    /// <summary>
    /// The hash order differs from the declaration order; minPlayerSpawnDist is folded before
    /// clusterRadius. Changing that order changes the hash.
    /// </summary>
    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash*397) ^ ReliableHash.GetReliableHash(spawnRuleIds);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(defaultBoost);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(unitsBase);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(unitsPerPlayer);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(minPlayerSpawnDist);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(clusterRadius);
        return hash;
    }
}

public class QuestDungeonConfig : ReliablyHashable
{
    [ConfigMandatory]
    public string id;

    // Ingame displayed as:
    // Configuration
    public string[] spawnRuleIds;

    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash*397) ^ ReliableHash.GetReliableHash(id);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(spawnRuleIds);
        return hash;
    }
}

public class ModUnitConfig : ReliablyHashable
{
    /// <summary>
    /// ModUnit dialogue accepts only encounter and kill keys, not the collect keys that goal
    /// dialogue also allows.
    /// </summary>
    static public readonly string[] dialogueKeys = {"onFirstEncounter","onEncounter","onFirstKill","onKill"};

    // Ingame displayed as:
    // Unit config which will be controlled in some way by the quest. All units which match these ids will be controlled, while they are alive during the quest.
    [ConfigMandatory]
    public string unit;

    public QuestSpawningConfig spawning;

    public Dictionary<string, QuestDialogueConfig[]> dialogue;

    public static ModUnitConfig FromDoc(ModUnitConfig existing, DocNode doc)
    {
        existing = new ModUnitConfig();
        ConfigReifier.SetFieldsOnObject(ref existing, doc);
        return existing;
    }
    
    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash*397) ^ ReliableHash.GetReliableHash(unit);
        hash = (hash*397) ^ ReliableHash.GetReliableHashNullCheck(spawning);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(dialogue);
        return hash;
    }
}

public class QuestDialogueConfig : ReliablyHashable
{
    // Ingame displayed as:
    // A valid dialogue snippet to be said in a wrapped dialogue-style bubble above a unit, moving up and away from the monster and then disappearing.
    [ConfigMandatory]
    public SpeechOption[] speechOptions;

    // Ingame displayed as:
    // Length of time dialogue is displayed; Can be lengthened automatically for long strings. -1 for automatic default.
    public float time = -1.0f;

    // Ingame displayed as:
    // Delay before dialogue appears and can be spoken by a particular unit. -1000 is a sentinel value to choose a reasonable random number.
    public float delay = -1000.0f;

    public int GetReliableHash()
    {
        int hash = 0;
        hash = (hash*397) ^ ReliableHash.GetReliableHash(speechOptions);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(time);
        hash = (hash*397) ^ ReliableHash.GetReliableHash(delay);
        return hash;
    }
}

public class QuestGiverConfig
{
    // Ingame displayed as:
    // Default hangar dialogue will be shown when selected in the hangar. Available dialogue from quests in the hangar will be shown, along with any selectable rewards.
    [ConfigMandatory]
    public string id;

    // Ingame displayed as:
    // Quests will be available to the player as they arrive at the named location. These locations must have quest/encounter support.
    [ConfigMandatory]
    public string location;

    // Ingame displayed as:
    // Locks the quest giver to admin players only. Not intended for anything real, but you can test hangar dialogue.
    public bool adminsOnly;

    // Ingame displayed as:
    // Removes the requirements section of the quest giver: This can prevent accidentally sorting in a completed quest if you know the player will never have the same quest active in a later map run once they approach another questgiver.
    public bool ignoreRequirements;

    // Ingame displayed as:
    // When showing a list of quests, sort already-acquired quests above other ones in the set.
    public bool sortAcquiredAboveOther;

    // Ingame displayed as:
    // Formats "turn-in" and "start quest" classes differently in SB_Alert quest text (per GDD)
    public bool categorize;

    // Ingame displayed as:
    // Hide description text from handin list items (for compact lists)
    public bool showDescriptions = true;

    // Ingame displayed as:
    // Dialogue events which should be played at the beginning and end of quest goals.
    public Dictionary<string, QuestDialogueConfig[]> dialogue;

    // Ingame displayed as:
    // The other methods of providing quests are sufficient here.
    public QuestTableEntryConfig[] permanentQuests;

    // Ingame displayed as:
    // A quest table can be rolled at a given time, or randomly a number of times. Each quest table is refreshed if the last refresh was due by the time the player visits.
    public Dictionary<string, QuestTableConfig> questTables;

    // Ingame displayed as:
    // If the quest giver is unguidable but won't spawn, provide specific units to guide the player to for quest completion. This is used if the quest doesn't specify a different completeAtGiver. If none provided, giver is used. Active quests with completeAtGiver using this questgiver override whatever they specify.
    public string[] completeGuidanceTargets;

    /// <summary>
    /// Searches the permanent quests and then every quest table. It returns true on the first id
    /// that matches.
    /// </summary>
    public bool HasQuestConfig(string configId)
    {
        if (permanentQuests != null)
        {
            foreach (var questTableEntryConfig in permanentQuests)
            {
                if (configId == questTableEntryConfig.id)
                    return true;
            }
        }
        
        if (questTables != null)
        {
            foreach (var kv in questTables)
            {
                var questTable = kv.Value;
                // This assumes every table has a quests array, which ConfigMandatory requires.
                foreach (var questTableEntry in questTable.quests)
                {
                    if (configId == questTableEntry.id)
                        return true;
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// Unlike the other FromDoc methods, this one fills an existing object when one is given, so
    /// fields that the document leaves out are kept.
    /// </summary>
    public static QuestGiverConfig FromDoc(QuestGiverConfig existing, DocNode doc)
    {
        if (existing == null)
            existing = new QuestGiverConfig();
        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        // Warns only for givers that are placed at a real location. A giver at "nowhere" may be
        // admin-only or skip requirements without a warning.
        if (existing.location != "nowhere")
        {
            if (existing.adminsOnly)
                Jot.Warn("Quest giver", existing.id, "has a location that isn't 'nowhere' and is for admins only!");
            if (existing.ignoreRequirements)
                Jot.Warn("Quest giver", existing.id, "has a location that isn't 'nowhere' and is ignoring quest requirements!");
        }

        if (existing.permanentQuests != null) {
            foreach (var entry in existing.permanentQuests)
            {
                // See if the id is valid
                SBConfig.Instance.GetQuestConfig(entry.id);
            }
        }

        if (existing.questTables != null)
        {
            foreach (var kv in existing.questTables)
            {
                var questTable = kv.Value;
                foreach (var entry in questTable.quests)
                {
                    // See if the id is valid
                    SBConfig.Instance.GetQuestConfig(entry.id);
                }
            }
        }

        return existing;
    }
}

public class QuestTableConfig
{
    // Ingame displayed as:
    // Choose this many from quests available from this questgiver at the "scheduled" time. Typically 1-3
    [ConfigMandatory]
    public QuestTableEntryConfig[] quests;

    // Ingame displayed as:
    // Currently displayed with schedule, since it doesn't meaningfully matter! Choose this many from quests available from this questgiver
    [ConfigMandatory]
    public int genCount;

    // Ingame displayed as:
    // The schedule on which quests from this table will roll. Happens once charted if the time has elapsed since the last time the town was entered and the quests were rolled.
    [ConfigMandatory]
    public CrontabSchedule schedule;
    
    // Ingame displayed as:
    // The longest amount of time which you can fail quests from this table and have the quests persist, brought to the player upon town-entry. Longer than this time will cause quests to be re-rolled and completed tasks to be lost
    [ConfigMandatory]
    public TimeSpan maxDuration;
}

// Ingame displayed as:
// Quests that will be rolled for a questgiver if enough weight is rolled for the quest to be selected. 
public class QuestTableEntryConfig
{
    /// <summary>
    /// Must name a loadable quest config. QuestGiverConfig.FromDoc looks up each entry's id when
    /// the giver is loaded.
    /// </summary>
    [ConfigMandatory]
    public string id;

    // Ingame displayed as:
    // This quest's chance to be rolled is normally equal to the sum of all other weights, divided by this value. Higher weights mean the quest is more likely to be chosen. Negative weights have no meaningful affect on the entry---each must only be zero or positive.
    public float weight = 1;
}
