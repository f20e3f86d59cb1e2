/*
 * Tracks the quest instances the client knows about, which quests each quest giver offers, and the
 * reward list per quest, and decides whether a player may accept a quest. Instances arrive through
 * ProcessInstancesFromPlayerData and ProcessInstancesFromGiverQuests, which rebuild each one from
 * its config and saved seed and keep it only when the rebuilt id matches the stored key; events
 * then notify listeners. Update runs at most once per configured period and, in order, purges
 * instances past their end time plus a grace period along with their rewards, expires the local
 * player's current quests that are no longer visible or allowed, and prunes giver lists of ids no
 * longer held. Init must run first, because it sets the static Instance that Update checks, and it
 * removes environment-restricted quest configs from the shared config store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static AnomalyScript;
using VeldeNia.Common;
using UnityEngine;

public class QuestManager : MonoBehaviour
{
    /// <summary>
    /// Raised once at the end of ProcessInstancesFromPlayerData, after every current quest has been
    /// registered and its progress data patched.
    /// </summary>
    public event Action<PlayerRecord> PlayerQuestsUpdated;

    /// <summary>
    /// Raised with the giver id after ProcessInstancesFromGiverQuests has registered that giver's
    /// quests.
    /// </summary>
    public event Action<string> QuestGiverUpdated;

    /// <summary>
    /// Raised only the first time rewards are stored for a quest id, because later calls for the
    /// same id return early.
    /// </summary>
    public event Action<string> QuestRewardsReceived;

    /// <summary>
    /// Null until Init runs, and Update does nothing while it is null.
    /// </summary>
    public static QuestManager Instance
    {
        get
        {
            return _instance;
        }
    }

    private static QuestManager _instance = null;

    public static readonly string INSTANCE_PREFIX = "Q-";
    public static readonly string ISLAND_QUEST_PSEUDO_ID = "island";
    /// <summary>
    /// GetConnectedIslandQuestId appends either the connected server's proc id or
    /// ISLAND_QUEST_FINAL to this, giving for example "Q-island-final-boss".
    /// </summary>
    public static readonly string ISLAND_QUEST_PREFIX = INSTANCE_PREFIX + ISLAND_QUEST_PSEUDO_ID + "-";
    public static readonly string ISLAND_QUEST_FINAL = "final-boss";

    public static readonly string ISLAND_QUEST_ACTIVE_REQ = "tut_complete";

    /// <summary>
    /// Keyed by instance id; permanent quests are stored under the id their PermanentQuestInstance
    /// reports. Entries are removed by UpdateQuestInstances once they end more than the grace
    /// period ago.
    /// </summary>
    private Dictionary<string, QuestInstance> questInstances = new Dictionary<string, QuestInstance>();
    /// <summary>
    /// Starting at negative infinity means the first Update after Init is never throttled.
    /// </summary>
    private float lastUpdateTime = float.NegativeInfinity;
    /// <summary>
    /// Giver id to quest ids in arrival order. Ids whose instance has left questInstances are
    /// pruned by UpdateQuestGivers.
    /// </summary>
    private Dictionary<string, List<string>> questGiverQuests = new Dictionary<string, List<string>>();
    /// <summary>
    /// Quest id to reward list. A quest's entry is removed together with its instance in
    /// UpdateQuestInstances.
    /// </summary>
    private Dictionary<string, List<QuestRewardData>> questRewards = new Dictionary<string, List<QuestRewardData>>();

	/// <summary>
	/// Compares the connection config with the test and beta configs: TestOnly quests are kept only
	/// on test, TestOrBeta quests on test or beta, and Any (or any other value) is never filtered.
	/// </summary>
	public void Init() {
		_instance = this;
		Jot.Msg("quests", "Initializing QuestManager");

		// QuestAllowedEnvironment quest filters, we need to include BETA quests
		List<QuestConfig> allQuests = SBConfig.Instance.GetQuestConfigs();
		GameConfig _config = GameClient.Instance.EntHand.gameConfig;
		bool _test = _config.ConnectionConfig == GameConfig.TEST_CONFIG;
		bool _beta = _config.ConnectionConfig == GameConfig.BETA_CONFIG;
		List<QuestConfig> filterThese = new List<QuestConfig>();
		foreach (var quest in allQuests) {
			// Skip Any, aggressive error checking check for implemented cases only
			if (quest.allowedEnv == QuestAllowedEnvironment.Any) {
				continue;
			}

			// This should only prune constant TEST/BETA only quests from production configs
			if (quest.allowedEnv == QuestAllowedEnvironment.TestOnly && !_test) {
				filterThese.Add(quest);
			} else if (quest.allowedEnv == QuestAllowedEnvironment.TestOrBeta && !(_test || _beta)) {
				filterThese.Add(quest);
			}
		}

		// Removal happens in a second loop, after enumeration of allQuests has finished.
		foreach (var quest in filterThese) {
			SBConfig.Instance.FilterOutQuestConfig(quest);
		}
	}

    public QuestConfig GetQuestConfig(string id)
    {
        return SBConfig.Instance.GetQuestConfig(id);
    }

    public QuestGiverConfig GetQuestGiverConfig(string id)
    {
        return SBConfig.Instance.GetQuestGiverConfig(id);
    }

    /// <summary>
    /// A null id returns null before the dictionary lookup is reached; unknown ids also yield null.
    /// </summary>
    public QuestInstance GetQuest(string id)
    {
        if (id == null)
        {
            return null;
        }

        return questInstances.GetDefault(id, null);
    }

    /// <summary>
    /// Returns null for a giver that has never been processed. With onlyVisible false the stored
    /// list itself is returned, so changes by the caller alter internal state; otherwise a new list
    /// is built that skips ids with no registered instance or not visible at the current UTC time.
    /// </summary>
    public List<string> GetGiverQuests(string giverId, bool onlyVisible = true)
    {
        List<string> quests = questGiverQuests.GetDefault(giverId, null);
        if (quests == null)
        {
            return null;
        }

        if (!onlyVisible)
        {
            return quests;
        }

        DateTime now = DateTime.UtcNow;
        List<string> resultQuests = new List<string>(quests.Count);
        foreach (string questId in quests)
        {
            QuestInstance quest = GetQuest(questId);
            if (quest == null || !quest.IsVisible(now))
            {
                continue;
            }

            resultQuests.Add(questId);
        }
        return resultQuests;
    }

    /// <summary>
    /// Rebuilds an instance from the config and the saved seed and times. It is kept only when the
    /// id the new QuestInstance reports equals the stored key; otherwise null is returned and the
    /// caller logs a warning.
    /// </summary>
    private QuestInstance UnpackQuestInstance(string questId, PlayerQuestData pqd)
    {
        QuestConfig config = GetQuestConfig(pqd.configId);
        if (config == null)
        {
            return null;
        }

        QuestInstance quest = new QuestInstance(config, pqd.seed, pqd.startTime, pqd.endTime, pqd.completeAtGiver);
        if (quest.id == questId)
        {
            return quest;
        }
        return null;
    }

    /// <summary>
    /// Same matching rule as the player-data overload, but the giver id is passed to the
    /// constructor in the position where player data passes completeAtGiver.
    /// </summary>
    private QuestInstance UnpackQuestInstance(string giverId, string questId, GiverQuestData gqd)
    {
        QuestConfig config = GetQuestConfig(gqd.configId);
        if (config == null)
        {
            return null;
        }

        QuestInstance quest = new QuestInstance(config, gqd.seed, gqd.startTime, gqd.endTime, giverId);
        if (quest.id == questId)
        {
            return quest;
        }
        return null;
    }

    /// <summary>
    /// Repeated calls for the same config are harmless: if the id is already present the newly
    /// built instance is discarded.
    /// </summary>
    private void InitPermanentQuest(QuestConfig config)
    {
        PermanentQuestInstance perm = new PermanentQuestInstance(config);
        if (questInstances.ContainsKey(perm.id))
        {
            return;
        }

        questInstances.Add(perm.id, perm);
    }

    /// <summary>
    /// Expires stale quests before returning, so the dictionary reflects current visibility.
    /// Returns null when the record has no player data.
    /// </summary>
    public Dictionary<string, PlayerQuestData> GetPlayerQuests(PlayerRecord playerRecord)
    {
        if (playerRecord.playerData == null)
        {
            return null;
        }

        UpdatePlayerQuests(playerRecord);
        return playerRecord.playerData.currentQuests;
    }

    /// <summary>
    /// Throttled by questUpdatePeriod: with a period of 5 and the last update at 100.0 s, calls
    /// before 105.0 return early. Instances are purged before player quests are checked, so quests
    /// whose instances were just dropped are expired in the same pass, and giver lists are pruned
    /// last against the reduced set. lastUpdateTime is set only after all three steps.
    /// </summary>
    private void Update()
    {
        if (_instance == null)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (now - lastUpdateTime < SBConfig.Instance.GetGlobalConfig().questUpdatePeriod)
        {
            return;
        }

        using (Detector.Block("QuestManager.Update"))
        {
            DateTime nowTime = DateTime.UtcNow;

            using (Detector.Block("UpdateQuestInstances"))
            {
                UpdateQuestInstances(nowTime);
            }

            using (Detector.Block("UpdatePlayerQuests"))
            {
                var playerRecord = GameClient.Instance.GetLocalPlayerRecord();
                UpdatePlayerQuests(playerRecord, nowTime);
            }

            using (Detector.Block("UpdateQuestGivers"))
            {
                UpdateQuestGivers(nowTime);
            }

            lastUpdateTime = now;
        }
    }

    private void UpdateQuestInstances(DateTime now)
    {
        // The grace period is in minutes: at 12:00 with a grace of 30, instances that ended before
        // 11:30 are removed.
        DateTime minTime = now.AddMinutes(-SBConfig.Instance.GetGlobalConfig().questInstanceGracePeriod);

        // Keys are collected first because a Dictionary can't be modified while it is being
        // enumerated.
        List<string> removeKeys = new List<string>();
        foreach (KeyValuePair<string, QuestInstance> e in questInstances)
        {
            QuestInstance questInstance = e.Value;
            if (questInstance.endTime < minTime)
            {
                removeKeys.Add(questInstance.id);
            }
        }

        foreach (string key in removeKeys)
        {
            questInstances.Remove(key);
            questRewards.Remove(key);
        }
    }

    /// <summary>
    /// Givers never received through ProcessInstancesFromGiverQuests are skipped. For the others,
    /// any quest id with no entry in questInstances is dropped from that giver's list, again
    /// collecting ids before removing them.
    /// </summary>
    private void UpdateQuestGivers(DateTime now)
    {
        List<QuestGiverConfig> giverConfigs = SBConfig.Instance.GetQuestGiverConfigs();

        foreach (QuestGiverConfig giverConfig in giverConfigs)
        {
            List<string> quests = questGiverQuests.GetDefault(giverConfig.id, null);
            if (quests == null)
            {
                continue; // we might not know all data about the quest givers
            }

            using (Detector.Block("CleanupOldQuests"))
            {
                // cleanup old quests
                List<string> removeIds = new List<string>();
                foreach (string questId in quests)
                {
                    if (!questInstances.ContainsKey(questId))
                    {
                        removeIds.Add(questId);
                    }
                }

                foreach (string questId in removeIds)
                {
                    quests.Remove(questId);
                }
            }
        }
    }

    private void UpdatePlayerQuests(PlayerRecord playerRecord)
    {
        var now = DateTime.UtcNow;
        UpdatePlayerQuests(playerRecord, now);
    }

    /// <summary>
    /// Does nothing while a login sync task is still running or when either quest dictionary is
    /// absent. A current quest expires when its instance is unknown, not visible at now, admin-only
    /// for a non-admin, or limited to a location other than the connected scenario, compared in
    /// lower case. Each expiry stamps prevQuests under both the config id and the instance id;
    /// these entries drive the replay checks in CanAcceptQuest.
    /// </summary>
    private void UpdatePlayerQuests(PlayerRecord playerRecord, DateTime now)
    {
        if (playerRecord == null || playerRecord.playerData == null)
        {
            return;
        }

        if (playerRecord.loginSyncTask != null && !playerRecord.loginSyncTask.IsCompleted)
        {
            return;
        }

        var quests = playerRecord.playerData.currentQuests;
        var previousQuests = playerRecord.playerData.prevQuests;

        if (quests == null || previousQuests == null)
        {
            return;
        }

        RemotePlayerData playerData = GameClient.Instance.GetPlayerData(playerRecord.accountId);
        // With no remote player data the player counts as admin here, so admin-only quests are not
        // expired; CanAcceptQuest treats the same case as non-admin.
        bool isAdmin = playerData != null ? playerData.isAdmin : true;
        string scenarioName = GameClient.Instance.ConnectedServerScenario.ToLower();

        // Removal waits until the loop ends because quests is being enumerated.
        List<string> expiredQuestIds = new List<string>();
        foreach (var kv in quests)
        {
            string instanceId = kv.Key;
            PlayerQuestData playerQuest = kv.Value;

            QuestInstance quest = GetQuest(instanceId);
            if (quest == null || !quest.IsVisible(now) ||
                (quest.adminsOnly && !isAdmin) ||
                (!string.IsNullOrEmpty(quest.limitToLocation) && quest.limitToLocation.ToLower() != scenarioName))
            {
                expiredQuestIds.Add(instanceId);
                Jot.Msg("quests", "Player quest expired", playerRecord.accountId, instanceId);

                // A new record is marked unsuccessful; an existing record keeps its successful
                // flag and only lastTime moves to now.
                PlayerPreviousQuestData ppqData = previousQuests.GetDefault(playerQuest.configId, null);
                if (ppqData == null)
                {
                    ppqData = new PlayerPreviousQuestData
                    {
                        lastTime = now,
                        successful = false
                    };
                    previousQuests.Add(playerQuest.configId, ppqData);
                }
                ppqData.lastTime = now;

                PlayerPreviousQuestData ppqDataInstance = previousQuests.GetDefault(instanceId, null);
                if (ppqDataInstance == null)
                {
                    ppqDataInstance = new PlayerPreviousQuestData
                    {
                        lastTime = now,
                        successful = false
                    };
                    previousQuests.Add(instanceId, ppqDataInstance);
                }
                ppqDataInstance.lastTime = now;
            }
        }

        if (expiredQuestIds.Count > 0)
        {
            foreach (string instanceId in expiredQuestIds)
            {
                quests.Remove(instanceId);
            }
        }
    }

    // id is optional if just checking the config
    public bool CanAcceptQuest(PlayerRecord playerRecord, QuestConfig config, string id, DateTime now)
    {
        // Delegates with no override, so config.requirements are checked.
        return CanAcceptQuest(playerRecord, config, id, now, null);
    }

    // if passed, reqOverride is used in place of config.requirements
    private bool CanAcceptQuest(PlayerRecord playerRecord, QuestConfig config, string id, DateTime now, QuestRequirementsConfig reqOverride)
    {
        if (playerRecord.playerData == null)
        {
            return false;
        }

        if (id != null)
        {
            QuestInstance instance = GetQuest(id);
            if (instance != null)
            {
                if (!instance.IsVisible(now))
                {
                    return false;
                }

                if (instance.adminsOnly)
                {
                    var pd = GameClient.Instance.GetPlayerData(playerRecord.accountId);
                    bool isAdmin = pd != null ? pd.isAdmin : false;
                    if (!isAdmin)
                    {
                        return false;
                    }
                }

                // triggered quests must be very rencent because they
                // save special quest seeds to the ssdb during trigger,
                // but we don't want to force quests that can't be accepted
                if (instance.source == QuestSource.Trigger && !instance.permanent)
                {
                    var recentTime = now.AddSeconds(-SBConfig.Instance.GetGlobalConfig().questTriggerRecentTime);
                    if (instance.startTime < recentTime)
                    {
                        return false;
                    }
                }
            }
        }

        var pquests = playerRecord.playerData.currentQuests;
        var ppquests = playerRecord.playerData.prevQuests;
        // An active quest from the same config blocks acceptance unless replayConfig is Immediate;
        // even then the exact same instance id is rejected.
        foreach (var kv in pquests)
        {
            QuestInstance e = GetQuest(kv.Key);
            if (e == null)
            {
                continue;
            }

            if (e.config.id == config.id)
            {
                if (id != null && id == e.id)
                {
                    return false;
                }

                if (config.replayConfig != QuestReplay.Immediate)
                {
                    return false;
                }
            }
        }

        // Never rejects any player with a previous record for this config; AfterTimeout rejects
        // until lastTime plus the timeout has passed. Players with no record pass.
        if (config.replayConfig != QuestReplay.Immediate)
        {
            PlayerPreviousQuestData data = ppquests.GetDefault(config.id, null);
            if (data != null)
            {
                if (config.replayConfig == QuestReplay.Never)
                {
                    return false;
                }
                else if (config.replayConfig == QuestReplay.AfterTimeout)
                {
                    DateTime requiredTime = data.lastTime + config.replayConfigTimeout;
                    if (now < requiredTime)
                    {
                        return false;
                    }
                }
            }
        }

        // Permanent configs and calls without an id skip the per-instance replay rule.
        if (!config.permanent && id != null && config.replayInstance != QuestReplay.Immediate)
        {
            PlayerPreviousQuestData data = ppquests.GetDefault(id, null);
            if (data != null)
            {
                if (config.replayInstance == QuestReplay.Never)
                {
                    return false;
                }
                else if (config.replayInstance == QuestReplay.AfterTimeout)
                {
                    DateTime requiredTime = data.lastTime + config.replayInstanceTimeout;
                    if (now < requiredTime)
                    {
                        return false;
                    }
                }
            }
        }

        // An override replaces config.requirements entirely rather than adding to them; a null
        // config.requirements counts as satisfied.
        if (reqOverride != null)
        {
            if (!reqOverride.IsSatisfied(playerRecord, now))
            {
                return false;
            }
        }
        else
        {
            if (config.requirements != null && !config.requirements.IsSatisfied(playerRecord, now))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Requires playerData to be set. For each current quest the instance is registered, then
    /// goalProgress is resized to the config's goal count, keeping values by index and filling new
    /// slots with 0: two stored values and three goals give [a, b, 0], while extra stored values
    /// are dropped. Both fixes run only when the config is found.
    /// </summary>
    public void ProcessInstancesFromPlayerData(PlayerRecord playerRecord, bool serverLogin = false)
    {
        foreach (KeyValuePair<string, PlayerQuestData> e in playerRecord.playerData.currentQuests)
        {
            string questId = e.Key;
            PlayerQuestData pqd = e.Value;

            RegisterInstanceFromPlayerData(questId, pqd);

            // HACK: Just in case the new data comes in malformed (or expands with one new goal)
            QuestConfig config = GetQuestConfig(pqd.configId);
            if (config != null)
            {
                int replacementLength = config.goals.Length;
                if (pqd.goalProgress == null || pqd.goalProgress.Length != replacementLength)
                {
                    Jot.Warn("Quest progress mismatch. Quests might be out of sync!", questId);
                    float[] replacement = new float[replacementLength];
                    for (int i = 0; i < replacementLength; i++)
                    {
                        replacement[i] = pqd.goalProgress == null || i >= pqd.goalProgress.Length ? 0f : pqd.goalProgress[i];
                    }
                    pqd.goalProgress = replacement;
                }

                // HACK: Due to a regression in a build where triggeredEvents wasn't instanced, this fixes
                // those old accountnames that contain non-instanced old states.
                if (pqd.triggeredEvents == null)
                {
                    pqd.triggeredEvents = new List<string>(); // load it back to what it should have been anyway.
                }
            }
        }

        if (PlayerQuestsUpdated != null)
        {
            PlayerQuestsUpdated(playerRecord);
        }
    }

    /// <summary>
    /// Creates the giver's list on first sight and appends ids without duplicates. Ids are added
    /// even when registration fails, but UpdateQuestGivers later drops ids that have no instance.
    /// </summary>
    public void ProcessInstancesFromGiverQuests(string giverId, Dictionary<string, GiverQuestData> giverQuestDatas)
    {
        List<string> quests = questGiverQuests.GetDefault(giverId, null);
        if (quests == null)
        {
            quests = new List<string>();
            questGiverQuests.Add(giverId, quests);
        }

        foreach (KeyValuePair<string, GiverQuestData> e in giverQuestDatas)
        {
            string questId = e.Key;
            GiverQuestData gqd = e.Value;

            RegisterInstanceFromGiverQuestData(giverId, questId, gqd);

            if (!quests.Contains(questId))
            {
                quests.Add(questId);
            }
        }

        if (QuestGiverUpdated != null)
        {
            QuestGiverUpdated(giverId);
        }
    }

    /// <summary>
    /// The first call for an id wins. A null list is stored as empty, so GetQuestRewards returns an
    /// empty list for "received, nothing granted" and null for "not received yet".
    /// </summary>
    public void ReceiveQuestRewards(string questId, List<QuestRewardData> rewards)
    {
        if (questRewards.ContainsKey(questId))
        {
            return;
        }

        if (rewards == null)
        {
            rewards = new List<QuestRewardData>();
        }

        questRewards.Add(questId, rewards);

        if (QuestRewardsReceived != null)
        {
            QuestRewardsReceived(questId);
        }
    }

    /// <summary>
    /// Null until rewards arrive for the id, and again after UpdateQuestInstances purges that
    /// quest.
    /// </summary>
    public List<QuestRewardData> GetQuestRewards(string id)
    {
        List<QuestRewardData> rewards = questRewards.GetDefault(id, null);
        return rewards;
    }

    /// <summary>
    /// Checks in order: a missing config is logged and skipped, an already registered id is a no-op
    /// so reprocessing the same data costs little, and a template config is logged as an error.
    /// Permanent configs ignore questId and the saved seed and are stored under the permanent
    /// instance's own id.
    /// </summary>
    private void RegisterInstanceFromPlayerData(string questId, PlayerQuestData pqd)
    {
        QuestConfig config = GetQuestConfig(pqd.configId);
        if (config == null)
        {
            Jot.Msg("quests", "Quest config cannot be found, presumed old/retired", pqd.configId, questId);
            // we don't return next quest, since this probably says something about the data
            return;
        }

        if (questInstances.ContainsKey(questId))
        {
            // don't mind we were already here.
            return;
        }

        if (config.template)
        {
            Jot.Error("Quest template cannot be initialized", pqd.configId, questId);
            return;
        }

        // always ignore seed, id
        if (config.permanent)
        {
            InitPermanentQuest(config);
        }
        else
        {
            QuestInstance instance = UnpackQuestInstance(questId, pqd);
            if (instance != null)
            {
                questInstances.Add(questId, instance);
            }
            else
            {
                Jot.Warn("Quest config changed too much, ids are different!", questId, pqd.configId);
            }
        }
    }

    /// <summary>
    /// Same checks and order as RegisterInstanceFromPlayerData, with the giver id carried into the
    /// rebuilt instance.
    /// </summary>
    private void RegisterInstanceFromGiverQuestData(string giverId, string questId, GiverQuestData gqd)
    {
        QuestConfig config = GetQuestConfig(gqd.configId);
        if (config == null)
        {
            Jot.Msg("quests", "Quest config cannot be found, presumed old/retired", gqd.configId, questId, giverId);
            // we don't return next quest, since this probably says something about the data
            return;
        }

        if (questInstances.ContainsKey(questId))
        {
            // don't mind we were already here.
            return;
        }

        if (config.template)
        {
            Jot.Error("Quest template cannot be initialized", gqd.configId, questId);
            return;
        }

        // always ignore seed, id
        if (config.permanent)
        {
            InitPermanentQuest(config);
        }
        else
        {
            QuestInstance instance = UnpackQuestInstance(giverId, questId, gqd);
            if (instance != null)
            {
                questInstances.Add(questId, instance);
            }
            else
            {
                Jot.Warn("Quest config changed too much, ids are different!", questId, gqd.configId);
            }
        }
    }

    // return ID of quest granted by connected server, or null if arriving at world with incomplete requirements
    public string GetConnectedIslandQuestId(PlayerRecord playerRecord)
    {
        // incoming to world server: grant guarded quest if satisfied given the playerRecord
        if (GameClient.Instance.ConnectedServerRole == ServerRole.World)
        {
            DateTime now = DateTime.UtcNow;
            if (SBConfig.Instance.GetGlobalConfig().questIslandQuestRequirements.IsSatisfied(playerRecord, now))
            {
                string procId = GameClient.Instance.ConnectedServerProcId;
                return ISLAND_QUEST_PREFIX + procId;
            }
            else
            {
                return null;
            }
        }
        else if (GameClient.Instance.ConnectedServerScenario == "DungeonFinalBoss")
        {
            return ISLAND_QUEST_PREFIX + ISLAND_QUEST_FINAL;
        }

        return null;
    }

    // return server name to use for quest upisland target
    public string GetConnectedIslandServerName()
    {
        // if arriving at world server, server name is match name
        if (GameClient.Instance.ConnectedServerRole != ServerRole.World)
        {
            // else, if arriving at island server, server name is last connected world server
            string name = GameClient.Instance.PrevConnectedServerProcName;
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
        }

        return GameClient.Instance.ConnectedServerProcName;
    }

    // calculate dialogue lifetime based on message
    public static float GetDialogueLifetime(string message)
    {
        // remove markup
        int adjustedLength = System.Text.RegularExpressions.Regex.Replace(message, @"<[^>]*>", string.Empty).Length;

        float time = SBConfig.Instance.GetGlobalConfig().dialogueTimePerChar * adjustedLength * TextMachine.CurrentLocale.timeFactorPerChar;
        if (time < SBConfig.Instance.GetGlobalConfig().dialogueTimeMin)
        {
            time = SBConfig.Instance.GetGlobalConfig().dialogueTimeMin;
        }

        return time;
    }

    /// <summary>
    /// Lines come in fixed order: plane XP, pilot XP, currency (only with a positive amount and a
    /// non-empty id), unlock strings as given, then localized quest titles. Zero or negative
    /// amounts are left out, and null lists add nothing.
    /// </summary>
    public static List<string> InstantLootToStrings(InstantLoot instant)
    {
        List<string> rtn = new List<string>();

        if (instant.planeXp > 0)
        {
            rtn.Add(string.Format("{0} {1}", instant.planeXp, TextMachine.GetUI("quest_instant_planexp")));
        }
        if (instant.pilotXp > 0)
        {
            rtn.Add(string.Format("{0} {1}", instant.pilotXp, TextMachine.GetUI("quest_instant_pilotxp")));
        }
        if (instant.currency_amount > 0 && !string.IsNullOrEmpty(instant.currency_id))
        {
            string currencyName = TextMachine.GetStoreCurrencyName(instant.currency_id);
            rtn.Add(string.Format("{0} {1}", instant.currency_amount, currencyName));
        }
        if (instant.unlocks != null)
        {
            foreach (string unlock in instant.unlocks)
            {
                rtn.Add(unlock);
            }
        }
        if (instant.quests != null)
        {
            foreach (string quest in instant.quests)
            {
                rtn.Add(TextMachine.GetQuestTitle(quest));
            }
        }

        return rtn;
    }
}
