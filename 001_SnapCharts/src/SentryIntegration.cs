#if (!UNITY_EDITOR)
    #define ENABLE_SENTRY
#endif
using System;
using System.Collections.Generic;
using UnityEngine;
#if (ENABLE_SENTRY)
using Unity3DRavenCS;
#endif
using PathologicalGames;
using VeldeNia.Common;

public static class SentryIntegration
{
    static Unity3DRavenCS.Unity3DRavenCS client;

    // These are just double-safeties in case the sample size doesn't catch a
    // massive outpour of exceptions/crashes.
    const int maxExceptionCount = 20;
    const int maxExceptionPerMinute = 10;

    static int ignoredExceptionCount;
    static int exceptionCountPerMinute;
    static float exceptionCountPerMinuteLastResetTime;
    static int exceptionCount;
    static string firstExceptionMsg;

    const int recentLogsMax = 20;
    static string pendingPayload = null;

    static List<Unity3DRavenCS.Breadcrumb> recentLogs = new List<Unity3DRavenCS.Breadcrumb>(recentLogsMax);
    static int recentLogsNextIdx = 0;

    public static void Setup()
    {
        Debug.Log("Sentry Setup");

        exceptionCount = 0;
        // SENTRY_DSN from the environment points the reports at a service, a local stand-in in tries
        string dsn = EnvVars.SentryDsn;
        Unity3DRavenCS.Unity3DRavenCS.NewInstance(!string.IsNullOrEmpty(dsn) ? dsn : "https://<public-key>:<secret-key>@sentry.io/<project-id>");
        client = Unity3DRavenCS.Unity3DRavenCS.instance;
        client.environment = "release";
        client.app_version = GameVersion.buildNumber();

        Application.logMessageReceived += HandleLog;

        var cb = PathologicalGames.PoolManager.BadDespawn;
        PathologicalGames.PoolManager.BadDespawn =
            cb + OnBadPoolDespawn;
    }

    public static void HandleException(Exception e)
    {
        HandleException(e.Message, e.ToString(), LogType.Exception);
    }

    public static void HandleException(Exception e, string payload)
    {
        pendingPayload = payload;
        HandleException(e);
        Jot.Warn(payload);
    }

    static void OnBadPoolDespawn(SpawnPool mainPool, Transform parent, SpawnPool conflictingPool, Transform conflictingChild)
    {
        var message = parent.gameObject.name + " from " + mainPool.name + ", found spawned child "
            + conflictingChild.gameObject.name + " in other pool " + conflictingPool.name;
        LogError("premature despawn, containing pooled children", message);
    }

    public static void LogError(string error, string payload)
    {
        pendingPayload = payload;
        Debug.LogError(error);
        Jot.Warn(payload);
    }

    static Dictionary<string, string> GetTags()
    {
        var tags = new Dictionary<string, string>();
        if (GameClient.Instance.IsClient && GameServer.Instance.IsServer)
        {
            tags["peer-role"] = "server and client";
        }
        else if (GameServer.Instance.IsServer)
        {
            tags["peer-role"] = "server";
        }
        else if (GameClient.Instance.IsClient)
        {
            tags["peer-role"] = "client";
        }
        else if (GameClient.Instance.IsClient == false && GameServer.Instance.IsServer == false)
        {
            tags.Add("peer-role", "not server nor client");
        }

        tags["commit"] = GameVersion.commitHash();

        if (GameServer.Instance.IsServer && !String.IsNullOrEmpty(GameServer.Instance.ConnectionConfig))
        {
            tags["connection"] = GameServer.Instance.ConnectionConfig;
        }
        else if (GameClient.Instance.IsClient && !String.IsNullOrEmpty(GameClient.Instance.ConnectionConfig))
        {
            tags["connection"] = GameClient.Instance.ConnectionConfig;
        }

        if(!string.IsNullOrEmpty(GameServer.Instance.ConnectionConfig))
        {
            tags["connection"] = GameServer.Instance.ConnectionConfig;
        }
        else if(!string.IsNullOrEmpty(GameClient.Instance.ConnectionConfig))
        {
            tags["connection"] = GameClient.Instance.ConnectionConfig;
        }
        else
        {
            tags["connection"] = "unknown";
        }

        return tags;
    }

    static Dictionary<string, string> GetExtra()
    {
        var extra = new Dictionary<string, string>();
        extra.Add("memory-size", SystemInfo.systemMemorySize.ToString());
        extra.Add("utasks", UTask.UnfinishedTasksDebugInfo());

        if (ignoredExceptionCount > 0)
        {
            extra.Add("ignored", ignoredExceptionCount.ToString());
        }

        if (NetworkProblemReporter.IsAnyReportPresent)
        {
			extra.Add("network-problems", NetworkProblemReporter.RenderReport());
        }

        if(!String.IsNullOrEmpty(NetworkProblemReporter.NetworkName))
        {
            extra.Add("network", NetworkProblemReporter.NetworkName);
        }
        return extra;
    }

    static string TryToGetUsername(string fallback)
    {
        if (GameClient.Instance != null && GameClient.Instance.Persist != null)
        {
            return GameClient.Instance.Persist.GetUsername();
        }
        else
        {
            return fallback;
        }
    }

    static string TryToGetUserId(string fallback)
    {
        if (GameClient.Instance != null && GameClient.Instance.Persist != null)
        {
            return GameClient.Instance.Persist.GetAccountId().ToString();
        }
        else
        {
            return fallback;
        }
    }

#region User Feedback
	static void SetupUsername()
	{
		var name = TryToGetUsername(null);
		var userid = TryToGetUserId(null);

		if(!String.IsNullOrEmpty(name) && String.IsNullOrEmpty(userid) == false)
		{
			Jot.Out("SetupUsername", name, userid);

			client.SetUserInfo(name, userid);
		}
	}

	public static void SendBugReport(string subject, Dictionary<string, string> custom)
    {
        if (client != null && client.CanSend == false)
        {
            Jot.Warn("Raven can not send anything so we drop the error report: ", subject);
            return;
        }

        SetupUsername();

        var tags = GetTags();
        tags.Add("bug-report", "true");
        var date = DateTime.UtcNow.ToString(@"yy\/MM\/dd HH:mm");
        var name = TryToGetUsername("unknown");
        var message = String.Format("Bug report from {0}: {1} ({2})", name, subject, date);

        RecordErrorHistory(ref tags, ref custom);
        client.CaptureMessage(message + " " + custom.GetDefault("message", String.Empty), LogType.Log, tags, custom);
    }

    public static void SendAbuseReport(RemotePlayerData reportedUser, string type, string reason, string chatHistory, Dictionary<string, string> fields)
    {
        if(client != null && client.CanSend == false)
        {
            Jot.Warn("Raven can not send anything so we drop the abuse report: ", reportedUser.accountId, reason, chatHistory);
            return;
        }

        SetupUsername();

        var tags = GetTags();
        tags.Add("abuse-report", "true");
        tags.Add("abuse-type", type);
        tags.Add("reported-user", "id:" + reportedUser.accountId);

        var chatHistoryCoolAbsolutelyNonHTML = String.Empty;
        var chatHistoryLines = chatHistory.Split('\n');
        if(chatHistoryLines != null && chatHistoryLines.Length > 0)
        {
            for (int i=chatHistoryLines.Length - maxExceptionPerMinute; i < chatHistoryLines.Length; i++)
            {
                if(i < 0)
                {
                    continue;
                }
                chatHistoryCoolAbsolutelyNonHTML += System.Text.RegularExpressions.Regex.Replace(chatHistoryLines[i], "<[^>]*>", String.Empty);
                if(i < chatHistoryLines.Length - 1)
                {
                    chatHistoryCoolAbsolutelyNonHTML += "\n";
                }
            }
        }

        var name = TryToGetUsername("unknown");
        var subject = String.Format("Abuse report [{0}] of \"{1}\"", type, reportedUser.playerName);
        var message = subject + "\nFrom \"" + name + "\":\n\n" + reason
            + "\n\nChat snippet (check logs for more):\n" + chatHistoryCoolAbsolutelyNonHTML;

        RecordErrorHistory(ref tags, ref fields);
        client.CaptureMessage(message, LogType.Log, tags, fields);
    }
    #endregion

    static void AddPlayerState(ref Dictionary<string, string> dic)
    {
        try
        {
            PlayerRecord rec = GameClient.Instance.GetLocalPlayerRecord();
            if(rec == null)
            {
                dic["player-plane"] = "no player record";
                return;
            }
            PlaneRecord planeRec = rec.currentPlaneRecord;
            if(planeRec == null)
            {
                dic["player-plane"] = "no plane record";
                return;
            }
            dic["player-plane"] = planeRec.planeClass;

            if(planeRec.stdInv == null) { return; }
            for(int iSlot=0; iSlot<InventoryDisplay.VISIBLE_SLOT_COUNT; ++iSlot) {
                var eslot = InventoryDisplay.GetSlotFromIndex(iSlot);
                var invItem = planeRec.stdInv.Equipped[eslot.Value];
                dic["equip-"+eslot] = (invItem == null) ? "EMPTY" : invItem.defId;
            }
        }
        catch {}
    }

    static void RecordErrorHistory(ref Dictionary<string,string> tags, ref Dictionary<string,string> extra)
    {
        extra["prev_err_count"] = exceptionCount.ToString();
        if (exceptionCount > 0)
        {
            extra["first-err"] = firstExceptionMsg;
        }

        if(GameServer.Instance != null && !String.IsNullOrEmpty(GameServer.Instance.GetProcId()))
        {
            extra["procid"] = GameServer.Instance.GetProcId();
        }

        if(GameClient.Instance.IsClient)
        {
            AddPlayerState(ref extra);
            extra["res"] = Screen.width + "x" + Screen.height;
        }
    }

#if (ENABLE_SENTRY)
    struct MessageMassager
    {
        public System.Text.RegularExpressions.Regex Search;
        public string Replacement;
        public bool JustReplaceTheWholeString;

        public MessageMassager(string searchRegex, string replaceText, bool justReplaceTheWholeString)
        {
            Search = new System.Text.RegularExpressions.Regex(searchRegex);
            Replacement = replaceText;
            JustReplaceTheWholeString = justReplaceTheWholeString;
        }

        public string Replace(string source)
        {
            if(Search.IsMatch(source))
            {
                if(JustReplaceTheWholeString)
                {
                    return Replacement;
                }
                else
                {
                    return Search.Replace(source, Replacement);
                }
            }
            else
            {
                return source;
            }
        }
    }

    static readonly MessageMassager[] s_messageReplacers = new MessageMassager[] {
        new MessageMassager("Duplicate bullet shortId [0-9A-Z]*", "Duplicate bullet shortId XXX", false),
        new MessageMassager("(Duplicate bullet .*) conflicting with .*$", "$1 conflicting with INSTANCE", false),
        new MessageMassager("(Duplicate bullet .*) for .* (conflicting .*$)", "$1 for INSTANCE $2", false),
        new MessageMassager(@"[A-Z]:/[\w/]*Steambirds Alliance[\.\w/-]*/", "[PATH]", false),
        new MessageMassager("GifCapture-.*\\.gif", "GifCapture-XXX.gif", false),

        // crashes we know about better be specified exactly
        new MessageMassager(@"Not able to find mount to sync to [^ ]+ from GMI [^ ]+ gun [^ ]+", "Not able to find mount to sync to XXX from GMI XXX gun XXX", true),
        new MessageMassager(@"Invalid GunFire message received GunFireSpec owner .+", "Invalid GunFire message received GunFireSpec owner XXX", true),
        new MessageMassager(@"Failed to load finishedDungeonTypes from account [^ ]+ we will just ignore the", "Failed to load finishedDungeonTypes from accountXXX we will just ignore the", true),
        new MessageMassager(@"ServerUnitAction:Cloud too far from unit", "ServerUnitAction:Cloud too far from unit XXX", true),
        new MessageMassager(@".*rest network error https?:\/\/([^\/]+).+$", "rest network error $1", false),
        new MessageMassager(@"Chat exceeded rate limit for", "Chat exceeded rate limit for", true),
        new MessageMassager(@"user upload error https://s3.amazonaws.com", "user upload error https://s3.amazonaws.com", true),
        new MessageMassager(@"Unknown target id in ServerReportUnitDamage", "Unknown target id in ServerReportUnitDamage XXX", true),
        new MessageMassager(@"client event trigger overflow", "client event trigger overflow XXX", true),
        new MessageMassager(@"Failed to unlink account", "Failed to unlink account", true),
        new MessageMassager(@"Failed to link account", "Failed to link account", true),
        new MessageMassager(@"Trying to swap invalid positions", "Trying to swap invalid positions", true),
        new MessageMassager(@"Possible dupe in ServerRemoveItem", "Possible dupe in ServerRemoveItem", true),
        new MessageMassager(@"Attempting to equip unequippable item", "Attempting to equip unequippable item", true),
        new MessageMassager(@"Not equipping unallowed item", "Not equipping unallowed item", true),
        new MessageMassager(@"Screen position out of view frustum", "Screen position out of view frustum", true),
        new MessageMassager(@"due to lag we did not kill player", "due to lag we did not kill player", true),
        new MessageMassager(@"persist failed to list all characters for account", "persist failed to list all characters for account XXX", true),
        new MessageMassager(@"^<RI.Hid>", "RawInput Error", true),
        new MessageMassager(@"Not able to find gun mount", "Not able to find gun mount", true),
        new MessageMassager(@"failed to start a tutorial instance for player", "failed to start a tutorial instance for player", true),
        new MessageMassager(@"FriendDirectory failed to list all friend relationships", "FriendDirectory failed to list all friend relationships", true),
        new MessageMassager(@"Error processing payment", "Error processing payment", true),
        new MessageMassager(@"Unknown target id in ServerReportUnitDamage", "Unknown target id in ServerReportUnitDamage", true),
        new MessageMassager(@"start process [^ ]+ scenario [^ ]+ failed", "start process XXX scenario XXX failed", true),
    };

    static System.Text.RegularExpressions.Regex timePrefixPattern = new System.Text.RegularExpressions.Regex(@"^[0-9]+\.[0-9]{3} (.+)");

    static void HandleLog(string message, string stackTrace, LogType type)
    {
        // report all exceptions and errors
        if(type == LogType.Exception || type == LogType.Error)
        {
            HandleException(message, stackTrace, type);
        }

        // log to breadcrumb list (optimized for memory so no allocations every error)
        if (recentLogs.Count == recentLogsMax)
        {
            recentLogs[recentLogsNextIdx].Set(message, type);
            recentLogsNextIdx = (recentLogsNextIdx + 1) % recentLogsMax;
        }
        else
        {
            var b = new Unity3DRavenCS.Breadcrumb(message, type);
            recentLogs.Add(b);
        }
    }

    static void HandleException(string message, string stackTrace, LogType type)
    {
        if (client != null && client.CanSend == false)
        {
            Jot.Warn("Raven can not send anything so we drop the exception: ", message);
            return;
        }

        if (SBConfig.Instance != null)
        {
            var config = SBConfig.Instance.GetGlobalConfig();
            if (config != null && config.doesntSendCrashesToSentry)
            {
                Jot.Out("Not sending exception to sentry");
                return;
            }
        }

        int errLimit = maxExceptionCount;
        if (GameServer.Instance != null && GameServer.Instance.IsServer)
        {
            errLimit = 2000;
        }

        if (Time.realtimeSinceStartup - exceptionCountPerMinuteLastResetTime > 60.0f)
        {
            exceptionCountPerMinuteLastResetTime = Time.realtimeSinceStartup;
            exceptionCountPerMinute = 0;
        }

        if (exceptionCount >= errLimit || exceptionCountPerMinute >= maxExceptionPerMinute)
        {
            ignoredExceptionCount++;
            Debug.LogWarning("ignoring error:\n" + message + "\n" + stackTrace);
            return;
        }

        var tags = GetTags();
        var extra = GetExtra();
        RecordErrorHistory(ref tags, ref extra);
        exceptionCount++;
        exceptionCountPerMinute++;

        if (exceptionCount >= errLimit)
        {
            tags.Add("circuit-breaker", exceptionCount.ToString());
            Debug.Log("tagging last error before circuit breaker");
        }

        SetupUsername();

        if (!string.IsNullOrEmpty(pendingPayload))
        {
            extra["payload"] = pendingPayload;
        }
        pendingPayload = null;

        VeldeNia.Common.BackgroundWorker.ThreadWorker.QueueWork(delegate (ThreadWorkerAction threadWorker)
        {
            string fullMessage = message;
            if (message.Length > 0 && message[0] >= '0' && message[0] <= '9')
            {
                var m = timePrefixPattern.Match(message);
                if (m.Success)
                {
                    message = m.Groups[1].Value;
                }
            }

            for (int i = 0; i < s_messageReplacers.Length; ++i)
            {
                message = s_messageReplacers[i].Replace(message);
            }
            if (message.StartsWith("Could not allocate memory: System out of memory!"))
            {
                message = "Could not allocate memory: System out of memory!";
            }

            if (fullMessage != message)
            {
                extra["full"] = fullMessage;
            }

            if (message.Contains("NullReferenceException") ||
                message.Contains("ArgumentOutOfRangeException"))
            {
                if (stackTrace != null)
                {
                    message = message + " $" + stackTrace.GetHashCode() + "$";
                }
            }

            threadWorker.QueueForMainThread(delegate
            {
                if (exceptionCount == 1)
                {
                    extra.Add("is-first-err", "true");
                    firstExceptionMsg = message;

                    LogWatcher logWatcher = LogWatcher.Instance;
                    if(logWatcher != null)
                    {
                        logWatcher.CreateLogPost(url => {
                            extra["player-logs"] = url;
                            client.CaptureException(message, stackTrace, tags, extra, recentLogs);
                        });
                    }
                    else
                    {
                        client.CaptureException(message, stackTrace, tags, extra, recentLogs);
                    }
                }
                else
                {
                    client.CaptureException(message, stackTrace, tags, extra, recentLogs);
                }
            }); 
        });
    }
#else
    static void HandleLog(string message, string stackTrace, LogType type) { }
    static void HandleException(string message, string stackTrace, LogType type) { }
#endif
}
