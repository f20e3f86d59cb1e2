/*
 * Builds analytics events for the game's server and client processes and hands them to the static
 * Phantasm client. Awake registers the component on GameServer and GameClient. Init then picks the
 * endpoint, marks the binding initialized, configures Phantasm, identifies the process, tracks a
 * process-start event and flushes queued events. Nearly every Track method checks IsAvailable,
 * fills a fresh Phantasm.Event with named fields and passes it to Phantasm.Track under a fixed
 * event name. The world id, the availability flags and the send callback are static, so all
 * instances share them; the callback adds the player count and client run id to heartbeat events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VeldeNia.Common;
using UnityEngine;


public class PhantasmBinding : MonoBehaviour
{
    /// <summary>
    /// Raw on/off switch, true by default and written only through the IsAvailable setter.
    /// TrackServerPerformance checks this flag directly instead of IsAvailable, so IsTracking and
    /// Init do not gate server perf events.
    /// </summary>
    private static bool s_isPhantasmAvailable = true;
    public const string phantasmInstallVersionPref = "First_Phantasm_AppVersion";
    /// <summary>
    /// PlayerPrefsCache key for the first-seen install time, read and written back by
    /// SetCommonServerFields.
    /// </summary>
    public const string gameInstallTimePref = "InstallTime";
    /// <summary>
    /// PlayerPrefsCache key for the build number stored the first time SetCommonServerFields runs
    /// with nothing saved.
    /// </summary>
    public const string gameInstallVersionPref = "InstallVersion";
    public const string kontagentIdentificationSentPref = "KT_Identification";
    /// <summary>
    /// PlayerPrefsCache key under which InitServer keeps the server's UID, so a server keeps the
    /// same identity across runs.
    /// </summary>
    public const string c_prefUID = "Phantasm_UID";
    /// <summary>
    /// Cached delegate for SendCallback, created on the first Init and reused, so every Init
    /// assigns the same delegate instance to Phantasm.SendCallback.
    /// </summary>
    static Action<Phantasm.Event> doSendCallback;
    /// <summary>
    /// Null until set from outside. Client events copy it under client_run_id, and a null value is
    /// sent as a null field. HeartbeatFieldCallback reads it through GameServer.scribing and leaves
    /// it out when null.
    /// </summary>
    public string clientRunId = null;

    /// <summary>
    /// The setter stores the id and also pushes it as the world_id field, so later events carry it.
    /// Writing the public worldId field directly skips that push.
    /// </summary>
    public static string WorldId
    {
        get { return worldId; }
        set
        {
            worldId = value;
            Phantasm.Set("world_id", worldId);
        }
    }

    /// <summary>
    /// Backing value, also read directly by TrackClientSeeEnemy. Assigning it here bypasses the
    /// Phantasm.Set call that the WorldId setter makes.
    /// </summary>
    public static string worldId = null;

    private static bool isInitialized = false;
    /// <summary>
    /// Second switch, true by default. Setting it false makes IsAvailable false, which skips most
    /// Track methods but not TrackServerPerformance.
    /// </summary>
    public static bool IsTracking = true;

    /// <summary>
    /// True only when all three are true: the raw flag, IsTracking and the isInitialized flag that
    /// Init sets. The setter writes only the raw flag, so setting it true can still read back false
    /// before Init or while IsTracking is off.
    /// </summary>
    public static bool IsAvailable
    {
        get { return s_isPhantasmAvailable && IsTracking && isInitialized; }
        set { s_isPhantasmAvailable = value; }
    }

    /// <summary>
    /// Created empty in Awake, so it is non-null once the component has woken.
    /// </summary>
    public Dictionary<string, int> fireIds;

    /// <summary>
    /// Where the events go when set: PHANTASM_URL from the environment, else the connection
    /// config's phantasm_url (Persist sets it); else the test or production endpoint.
    /// </summary>
    public static string Url;

    /// <summary>
    /// Registers this instance as the scribing target on both GameServer and GameClient.
    /// HeartbeatFieldCallback later reads clientRunId through GameServer.scribing, so the last
    /// instance to wake supplies that value.
    /// </summary>
    void Awake()
    {
        GameServer.scribing = this;
        GameClient.scribing = this;
        fireIds = new Dictionary<string, int>();
    }

    /// <summary>
    /// Set by Init only when tracking is available. It stays null if Init returns early.
    /// </summary>
    public string ProcID { get; private set; }

    /// <summary>
    /// Must run after Awake and before any tracking. Nothing is sent before this point because
    /// IsAvailable requires isInitialized. Further steps run only when IsAvailable is true.
    /// </summary>
    public void Init(bool useTestUrl, bool isServer, bool isClientServer, GameServer server, GameClient client)
    {
        // A root object is kept alive across scene loads so tracking and OnDestroy's save outlive
        // scene changes. A child object follows its parent's lifetime instead.
        if (this.gameObject.transform.parent == null)
        {
            DontDestroyOnLoad(this.gameObject);
        }
        // A non-empty Url wins. Otherwise useTestUrl chooses between the library's test and
        // production endpoints; for example, a null Url with useTestUrl false selects
        // ProdBaseApiUrl.
        Phantasm.BaseApiUrl = !string.IsNullOrEmpty(Url) ? Url : useTestUrl ? Phantasm.TestBaseApiUrl : Phantasm.ProdBaseApiUrl;
        Jot.Out("Using phantasm url", Phantasm.BaseApiUrl);
        // Set before the IsAvailable check because that property requires it. Even on the early
        // return below, the endpoint is already chosen and the binding counts as initialized.
        isInitialized = true;

        // False here means the raw flag or IsTracking is off. Phantasm is then never given a
        // callback or initialized, and every gated Track method returns immediately.
        if (!IsAvailable)
        {
            Phantasm.LogTrace("Phantasm is disabled via AB Test.");
            return;
        }

        if (doSendCallback == null)
        {
            doSendCallback = SendCallback;
        }
        // Hooks SendCallback so the library calls it for each outgoing event; only heartbeats are
        // changed there.
        Phantasm.SendCallback = doSendCallback;

        Phantasm.IsUsingThreads = true;

        Phantasm.HeartbeatPeriod = 0.1f;
        Phantasm.HeartbeatBurstTimeout = 0.1f;

        // Together with OnDestroy's final SaveQueuedEvents, queued events go to disk periodically
        // and once more when the component is destroyed.
        Phantasm.SaveToDiskPeriod = 30;
        Phantasm.IsSavingToDiskPeriodically = true;
        bool enableClientDataCollection = true;
        Phantasm.LogLevel logLevel = Phantasm.LogLevel.Silent;

        // A process id passed on the command line is reused as is. Otherwise a random id is
        // prefixed with "gen:", so generated ids can be told apart from supplied ones.
        ProcID = !String.IsNullOrEmpty(CommandLine.ProcId) ? CommandLine.ProcId : ("gen:" + Phantasm.GenerateRandomId());

        Phantasm.IsSavingToPlayerPrefs = false;

        // Phantasm.Init receives the build number, commit hash, process id and isServer flag. The
        // server branch then identifies itself by its stored UID, while a client is identified
        // only later, through IdentifyClient.
        Phantasm.Init("steambirds", GameVersion.buildNumber(), GameVersion.commitHash(), ProcID, enableClientDataCollection, logLevel, isServer);

        if (isServer)
        {
            InitServer(isClientServer, server);
        }
        else
        {
            InitClient(client);
        }

        // Runs after the process-start event from the branch above has been tracked.
        Phantasm.FlushQueuedEvents();
    }

    /// <summary>
    /// The UID lookup passes a freshly generated id as the fallback, then writes whatever came
    /// back. The first run therefore stores a new random UID, and later runs read it back and
    /// rewrite the same value.
    /// </summary>
    void InitServer(bool isClientServer, GameServer server)
    {
        string serverUID = PlayerPrefsCache.Instance.GetString(c_prefUID, Utils.GenerateRandomId());
        PlayerPrefsCache.Instance.SetString(c_prefUID, serverUID);
        Phantasm.Identify(serverUID);

        // Sets the session-wide server fields before proc_starts is tracked, so that event carries
        // them.
        SetCommonServerFields(server);
        Phantasm.LogTrace("PhantasmBinding Started:            Server Id = ", serverUID);


        TrackProcessStart(isClientServer);
    }

    /// <summary>
    /// Tracks the client start with is_client_server always false; the client parameter is not
    /// read.
    /// </summary>
    void InitClient(GameClient client)
    {
        TrackClientProcessStart(false); ;
    }

    /// <summary>
    /// Replaces the identity set during Init with the given user id. It does nothing until tracking
    /// is available.
    /// </summary>
    public void IdentifyClient(string user_id)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Identify(user_id);
    }

    /// <summary>
    /// Saves only when periodic disk saving is on, which Init enables. If Init returned early,
    /// IsAvailable is false and nothing is saved.
    /// </summary>
    void OnDestroy()
    {
        if (!IsAvailable)
        {
            return;
        }

        if (Phantasm.IsSavingToDiskPeriodically)
        {
            Phantasm.SaveQueuedEvents();
        }
    }

    /// <summary>
    /// Writes straight into the outgoing event. num_plyrs is added only when a GameServer instance
    /// exists, is acting as server and has a player directory; client_run_id is added only when the
    /// registered binding has one.
    /// </summary>
    public static void HeartbeatFieldCallback(Dictionary<string, object> addTo)
    {
        // A heartbeat carries the players a server holds and a client's run, as the perf events do.
        if (GameServer.Instance != null && GameServer.Instance.IsServer && GameServer.Instance.PlayerDir != null)
        {
            addTo["num_plyrs"] = GameServer.Instance.PlayerDir.AllPlayerRecords.Count;
        }
        if (GameServer.scribing != null && GameServer.scribing.clientRunId != null)
        {
            addTo["client_run_id"] = GameServer.scribing.clientRunId;
        }
    }

    /// <summary>
    /// Public and static so it can be cached in doSendCallback. Non-heartbeat events pass through
    /// unchanged.
    /// </summary>
    public static void SendCallback(Phantasm.Event eToModify)
    {
        if (!IsAvailable)
        {
            return;
        }

        //only send on a heartbeat
        if (Phantasm.HeartbeatEventName == (string)eToModify["name"])
        {
            //add to this, if modified
            HeartbeatFieldCallback(eToModify);
        }
    }

    /// <summary>
    /// Static, so messages from any thread or instance land in one queue; Update drains it on the
    /// main thread.
    /// </summary>
    static Queue<KeyValuePair<string, string>> outstandingErrorMessages = new Queue<KeyValuePair<string, string>>();

    /// <summary>
    /// Drains every queued pair each frame, passing the key and value on to
    /// ErrorTrackingIntegration.LogError in arrival order.
    /// </summary>
    void Update()
    {
        while (outstandingErrorMessages.Count > 0)
        {
            KeyValuePair<string, string> nextErrMsg = outstandingErrorMessages.Dequeue();
            ErrorTrackingIntegration.LogError( nextErrMsg.Key, nextErrMsg.Value );
        }
    }

    /// <summary>
    /// Called from InitServer after Phantasm.Init. The fields it sets are session-wide rather than
    /// per event, so they apply to events tracked afterwards.
    /// </summary>
    public static void SetCommonServerFields(GameServer server)
    {
        if (!IsAvailable)
        {
            return;
        }

        float now = (float)Phantasm.UnixTimestamp();

        // Zero is the fallback when nothing is stored. A value of zero or less is treated as
        // unset, replaced with now and written back.
        float installTime = PlayerPrefsCache.Instance.GetFloat(gameInstallTimePref, 0f);
        if (installTime <= 0)
        {
            installTime = now;
            PlayerPrefsCache.Instance.SetFloat(gameInstallTimePref, installTime);
        }
        // Sent as text with three decimals, for example 12.5 becomes "12.500".
        Phantasm.Set("install_time", installTime.ToString("0.000"));

        // Null is the fallback here. A null result is replaced with the current build and
        // written back.
        string gameInstallVersion = PlayerPrefsCache.Instance.GetString(gameInstallVersionPref, null);
        if (gameInstallVersion == null)
        {
            gameInstallVersion = GameVersion.buildNumber();
            PlayerPrefsCache.Instance.SetString(gameInstallVersionPref, gameInstallVersion);
        }
        Phantasm.Set("install_app_version", gameInstallVersion);

        //make sure the install times are saved now
        PlayerPrefsCache.Instance.Save();

        // Requires server.EntHand and its gameConfig to be non-null, since both are dereferenced
        // without checks.
        Phantasm.Set("peer_role", server.EntHand.gameConfig.peerRole.ToString());

        if (GameServer.Instance.CurrentTerrainConfig != null)
        {
            Phantasm.Set("server_role", server.CurrentTerrainConfig.role.ToString());
        }
        // The scenario is sent as EntHand.GetScenario returns it.
        Phantasm.Set("scenario", server.EntHand.GetScenario());

        // A fresh world id is made only when the server is one now (its peer listens as a server).
        // Setting WorldId also pushes the "world_id" field.
        if (server.IsServerNow)
        {
            WorldId = Utils.GenerateRandomId();
        }

        // is_steam and is_netease are fixed values here, not detected at runtime.
        Phantasm.Set("is_editor", Application.isEditor);
        Phantasm.Set("is_steam", true);
        Phantasm.Set("is_netease", false);
    }

    /// <summary>
    /// Without an id, a random one is generated. An empty string is not null, so it is sent as is.
    /// </summary>
    public static void SetActiveGameID( string id = null )
    {
        if (!IsAvailable)
        {
            return;
        }

        string realId = id;
        if (realId == null)
        {
            realId = Utils.GenerateRandomId();
        }
        Phantasm.Set("game_id", realId);
        Phantasm.LogTrace("GameID now set to ", realId);
    }

    /// <summary>
    /// Each call sends one backend_perf event. start_utc is converted to a Unix timestamp through
    /// Phantasm.UnixTimestamp.
    /// </summary>
    public void TrackBackendPerformance(int milliseconds, bool successful, int httpCode, int length, string path, DateTime start_utc)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict;

        dict = Phantasm.GetDictionary( 30 );
        dict.Add("ms", milliseconds);
        dict.Add("success", successful);
        dict.Add("http_code", httpCode);
        dict.Add("length", length );
        dict.Add("path", path );
        dict.Add("start_utc", Phantasm.UnixTimestamp( start_utc ) );
        Phantasm.Track( "backend_perf", dict );
    }

    public void TrackClientPerformance(float periodDuration, int fps, float worstFrame, float lastFrame, float lastUpdate, float lastGraphics, int numEnts, List<float> allFramesInPeriod)
    {
        if (!IsAvailable)
        {
            return;
        }

        // Expected frame rate: 60 for vSyncCount 1, 30 for 2, and 60 for any higher count because
        // neither branch matches. With vSync off it is Application.targetFrameRate, which Unity
        // reports as -1 when no target is set.
        int targetFPS = 60;
        if (QualitySettings.vSyncCount > 0)
        {
            if (QualitySettings.vSyncCount == 1)
            {
                targetFPS = 60;
            }
            if (QualitySettings.vSyncCount == 2)
            {
                targetFPS = 30;
            }
        }
        else
        {
            targetFPS = Application.targetFrameRate;
        }

        Phantasm.Event dict;

        dict = Phantasm.GetDictionary( 30 );
        dict.Add("fps", fps);
        dict.Add("worst", worstFrame);
        dict.Add("last_frame", lastFrame);
        dict.Add("last_up", lastUpdate);
        dict.Add("last_gfx", lastGraphics);
        dict.Add("num_ents", numEnts);
        dict.Add("screen_w", Screen.width);
        dict.Add("screen_h", Screen.height);
        dict.Add("is_ed", Application.isEditor);
        dict.Add("period_duration", periodDuration);

        dict.Add("device_id", SystemInfo.deviceUniqueIdentifier);
        dict.Add("targetFPS", targetFPS);
        // Indexer assignments here replace any existing value rather than adding, so later writes
        // can overwrite these keys.
        dict["client_run_id"] = clientRunId;

        // Both start at -1 and stay there when no client or connection judge exists, or when
        // reading from the judge throws.
        dict["net_latency"] = -1f;
        dict["net_drops"] = -1f;

        try
        {
            if( GameClient.Instance != null && GameClient.Instance.ConnectionJudge != null )
            {
                var judge = GameClient.Instance.ConnectionJudge;
                dict["net_latency"] = judge.LatencyChangePerSecond();
                dict["net_drops"] = judge.DropsPerSecond();
            }
        }
        catch(Exception x)
        {
            Jot.Out( "Failed to get the connection infos: ", x );
        }

        // Encodes at most the first 700 frame times as whole milliseconds, comma-separated and
        // truncated toward zero. For example, 0.0166 and 0.0339 seconds give "16,33", and an empty
        // list gives an empty string. allFramesInPeriod must not be null.
        StringBuilder allFramesDescription = new StringBuilder();
        int numFrames = Math.Min( 700, allFramesInPeriod.Count );
        for ( int iFrame = 0; iFrame < numFrames; ++iFrame )
        {
            allFramesDescription.Append( ( int ) ( 1000f * allFramesInPeriod[iFrame] ) );
            if ( iFrame < numFrames - 1 )
            {
                allFramesDescription.Append( "," );
            }
        }
        dict.Add( "frames", allFramesDescription.ToString() );

        Phantasm.Track( "client_perf", dict );
    }

    /// <summary>
    /// Gated on the raw availability flag and the phantasmPerfTracking entry in knownAllocs, not on
    /// IsAvailable. SBConfig.Instance must exist whenever the raw flag is true.
    /// </summary>
    public void TrackServerPerformance(int fps, float worstFrame, float lastFrame, float lastUpdate, float lastFixed, float lastGraphics, int numActive, int numPlayers, int numActivePlayers, int numPacketsRecv, int numPacketsSent, int numBytesRecv, int numBytesSent, List<float> allFramesInPeriod, int numAis)
    {
        if ( !s_isPhantasmAvailable)
        {
            return;
        }

        if (SBConfig.Instance.knownAllocs.IsDisabled("phantasmPerfTracking"))
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("fps", fps);
        dict.Add("worst", worstFrame);
        dict.Add("last_frame", lastFrame);
        dict.Add("last_up", lastUpdate);
        dict.Add("last_fix", lastFixed);
        dict.Add("last_gfx", lastGraphics);
        dict.Add("num_ents", numActive);
        dict.Add("num_plyrs", numPlayers);
        dict.Add("num_plyrs_act", numActivePlayers);
        dict.Add("num_pkts_rcv", numPacketsRecv);
        dict.Add("num_pkts_snt", numPacketsSent);
        dict.Add("num_bytes_rcv", numBytesRecv);
        dict.Add("num_bytes_snt", numBytesSent);
        dict.Add("is_ed", Application.isEditor);
        dict.Add("num_ais", numAis);

        // Same 700-frame, whole-millisecond, comma-separated encoding as the client perf event.
        StringBuilder allFramesDescription = new StringBuilder();
        int numFrames = Math.Min( 700, allFramesInPeriod.Count );
        for ( int iFrame = 0; iFrame < numFrames; ++iFrame )
        {
            allFramesDescription.Append( ( int ) ( 1000f * allFramesInPeriod[iFrame] ) );
            if ( iFrame < numFrames - 1 )
            {
                allFramesDescription.Append( "," );
            }
        }
        dict.Add( "frames", allFramesDescription.ToString() );

        Phantasm.Track( "server_perf", dict );
    }

    /// <summary>
    /// One method serves both ends of a scheduled event; isStart picks the event name, and the
    /// payload is the same for both.
    /// </summary>
    public void TrackScheduledEvent(string eventID, bool isStart, string effect )
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("id", eventID);
        dict.Add("effect", effect);

        Phantasm.Track(isStart ? "scheduled_event_start" : "scheduled_event_end", dict);
    }

    /// <summary>
    /// The server-side run start. Unlike the client run start, it carries run_id, which TrackRunEnd
    /// also sends, so a start and an end can be matched.
    /// </summary>
    public void TrackRunStart(GeneralID accountId, string planeId, int pilotLevel, int pilotXp, int planeLevel, int planeXp, string playerName, Copper.PeerId playerPeerId, string className, string runId)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", accountId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("pilot_level", pilotLevel);
        dict.Add("pilot_xp", pilotXp);
        dict.Add("plane_level", planeLevel);
        dict.Add("plane_xp", planeXp);
        dict.Add("player_name", playerName);
        dict.Add("player_peer_id", playerPeerId.ToString());
        dict.Add("class", className);
        dict.Add("run_id", runId);

        Phantasm.Track("run_starts", dict);
    }

    public void TrackRunEnd(Copper.PeerId playerPeerId, string reason, string runId)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("player_peer_id", playerPeerId.ToString());
        dict.Add("reason", reason);
        dict.Add("run_id", runId);

        Phantasm.Track("run_ends", dict);
    }

    /// <summary>
    /// Where an item comes from or goes to in TrackMoveItem; sent as the enum member's name.
    /// </summary>
    public enum MoveItemVenue
    {
        Void,
        World,
        Plane,
        Storage,
        Enemy,
        Quest
    }

    /// <summary>
    /// Codes returned by GetEquippableCode. Null, not one of these, is returned when either
    /// argument is null.
    /// </summary>
    public static int EQUIPPABLE_NOW = 1;
    public static int EQUIPPABLE_NEVER = -1;
    public static int EQUIPPABLE_EVENTUALLY = 0;

    /// <summary>
    /// The tag check runs first, so an item whose tag the unit rejects is NEVER even if AllowsItem
    /// would also fail. A tag-allowed item that AllowsItem rejects is EVENTUALLY.
    /// </summary>
    public static int? GetEquippableCode(UnitScript us, InventoryItem item)
    {
        if (us == null)
        {
            return null;
        }
        if (item == null)
        {
            return null;
        }

        if (!us.AllowsItemTag(item.tag))
        {
            return EQUIPPABLE_NEVER;
        }
        if (!us.AllowsItem(item))
        {
            return EQUIPPABLE_EVENTUALLY;
        }
        return EQUIPPABLE_NOW;
    }

    /// <summary>
    /// Checks only the class's tag rule, so it returns NEVER or NOW but never EVENTUALLY.
    /// </summary>
    public static int? GetEquippableCode(PlayerClassConfig playerClass, InventoryItem item)
    {
        if (playerClass == null)
        {
            return null;
        }
        if (item == null)
        {
            return null;
        }

        if (!playerClass.DoesAllowItemTag(item.tag))
        {
            return EQUIPPABLE_NEVER;
        }
        return EQUIPPABLE_NOW;
    }

    /// <summary>
    /// item must be non-null, because its slot is read right after the availability check. Only the
    /// source side carries a world position.
    /// </summary>
    public void TrackMoveItem(string transaction_id, InventoryItem item, Vector3 world_pos_src, string src_user_id, MoveItemVenue src_venue, string src_charId, Inventory.InventoryPosition src_pos, int? src_equippable_code, string dst_user_id, MoveItemVenue dst_venue, string dst_charId, Inventory.InventoryPosition dst_pos, int? dst_equippable_code)
    {
        if (!IsAvailable)
        {
            return;
        }

        // Health and Energy slot items are never reported as moves.
        if (item.slot == EquipmentSlot.Health || item.slot == EquipmentSlot.Energy)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("transaction_id", transaction_id);
        dict.Add("item_id", item.id.ToString());
        dict.Add("item_def_id", item.defId);
        dict.Add("item_slot", item.slot);
        dict.Add("item_tier", item.GetTier());

        dict.Add("src_user_id", src_user_id);
        dict.Add("src_pos_x", world_pos_src.x);
        dict.Add("src_pos_y", world_pos_src.y);
        dict.Add("src_venue", src_venue.ToString());
        dict.Add("src_char_id", src_charId);
        dict.Add("src_loc", src_pos.location);
        // Equipped and Equipped_Alternative positions report the equipment slot's name. Any other
        // location reports its numeric index, so bag index 3 becomes "3".
        dict.Add("src_slot", src_pos.location == Inventory.InventoryLocation.Equipped || src_pos.location == Inventory.InventoryLocation.Equipped_Alternative ? src_pos.slot.ToString() : src_pos.index.ToString());
        dict.Add("src_equippable", src_equippable_code);

        dict.Add("dst_user_id", dst_user_id);
        dict.Add("dst_venue", dst_venue.ToString());
        dict.Add("dst_char_id", dst_charId);
        dict.Add("dst_loc", dst_pos.location);
        dict.Add("dst_slot", dst_pos.location == Inventory.InventoryLocation.Equipped || dst_pos.location == Inventory.InventoryLocation.Equipped_Alternative ? dst_pos.slot.ToString() : dst_pos.index.ToString());
        dict.Add("dst_equippable", dst_equippable_code);

        Phantasm.Track("item_moves", dict);
    }

    /// <summary>
    /// Reports a count per item definition for one character rather than one event per item.
    /// </summary>
    public void TrackDescribeAccumulatedIventoryItems(string item_def_id, int item_count, GeneralID src_user_id, string src_charId)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 20 );
        dict.Add("item_def_id", item_def_id);
        dict.Add("item_count", item_count);

        dict.Add("src_user_id", src_user_id.ToString());
        dict.Add("src_char_id", src_charId);

        Phantasm.Track("describe_acc_inventory", dict);
    }

    /// <summary>
    /// Reports a single item and its position. The slot field follows the same equipped-or-index
    /// rule as TrackMoveItem.
    /// </summary>
    public void TrackDescribeInventory(InventoryItem item, GeneralID src_user_id, string src_charId, Inventory.InventoryPosition src_pos, int? src_equippable_code)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 20 );

        dict.Add("item_id", item.id.ToString());
        dict.Add("item_def_id", item.defId);
        dict.Add("item_slot", item.slot);
        dict.Add("item_tier", item.GetTier());

        dict.Add("src_user_id", src_user_id.ToString());
        dict.Add("src_char_id", src_charId);
        dict.Add("src_loc", src_pos.location);
        dict.Add("src_slot", src_pos.location == Inventory.InventoryLocation.Equipped || src_pos.location == Inventory.InventoryLocation.Equipped_Alternative ? src_pos.slot.ToString() : src_pos.index.ToString());
        dict.Add("src_equippable", src_equippable_code);

        Phantasm.Track("describe_inventory", dict);

    }

    /// <summary>
    /// All arguments go into the event unchanged, plus the binding's client run id.
    /// </summary>
    public void TrackIapEvents(string iap_event_type, string iap_id, float usd_price, string iso_currency_code, string localized_description, float localized_price, string localized_price_string, string localized_title, string product_id, string error_type, string transaction_id )
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("iap_event_type", iap_event_type);
        dict.Add("iap_id", iap_id);
        dict.Add("usd_price", usd_price);
        dict.Add("iso_currency_code", iso_currency_code);
        dict.Add("localized_description", localized_description);
        dict.Add("localized_price", localized_price);
        dict.Add("localized_price_string", localized_price_string);
        dict.Add("localized_title", localized_title);
        dict.Add("product_id", product_id);
        dict.Add("error_type", error_type);
        dict.Add("transaction_id", transaction_id);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("iap_events", dict);
    }

    public enum InstantLootType
    {
        PlaneXp,
        PilotXp,
        Unlock,
        Quest,
        Currency
    }

    public enum InstantLootSource
    {
        Quest,
        Loot
    }

    /// <summary>
    /// The economy event; item_moves_transaction_id can link it to an item_moves event that has the
    /// same transaction id.
    /// </summary>
    public void TrackEconomyTransaction(GeneralID user_id, string plane_id, string transaction_id, string product_id, string item_type, string item_def_id, string item_id, int amount, int amount_after, string party_type, string party_id, string item_moves_transaction_id, bool is_iap)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("user_id", user_id.ToString());
        dict.Add("plane_id", plane_id);
        dict.Add("transaction_id", transaction_id);
        dict.Add("product_id", product_id);
        dict.Add("item_type", item_type);
        dict.Add("item_def_id", item_def_id);
        dict.Add("item_id", item_id);
        dict.Add("amount", amount);
        dict.Add("amount_after", amount_after);
        dict.Add("party_type", party_type);
        dict.Add("party_id", party_id);
        dict.Add("item_moves_transaction_id", item_moves_transaction_id);
        dict.Add("is_iap", is_iap);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("econ_transactions", dict);
    }

    /// <summary>
    /// Same shape as the economy event but without product, party or IAP fields.
    /// </summary>
    public void TrackTradeTransaction(GeneralID user_id, string plane_id, string transaction_id, string item_type, string item_def_id, string item_id, int amount, int amount_after, string item_moves_transaction_id)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("user_id", user_id.ToString());
        dict.Add("plane_id", plane_id);
        dict.Add("transaction_id", transaction_id);
        dict.Add("item_type", item_type);
        dict.Add("item_def_id", item_def_id);
        dict.Add("item_id", item_id);
        dict.Add("amount", amount);
        dict.Add("amount_after", amount_after);
        dict.Add("item_moves_transaction_id", item_moves_transaction_id);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("trade_transactions", dict);
    }

    public void TrackSocialAction(string action_type, GeneralID src_user_id, string src_player_name, GeneralID target_user_id, string target_player_name)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("action_type", action_type);
        dict.Add("src_user_id", src_user_id.ToString());
        dict.Add("src_player_name", src_player_name);
        dict.Add("target_user_id", target_user_id.ToString());
        dict.Add("target_player_name", target_player_name);

        Phantasm.Track("social_actions", dict);
    }

    /// <summary>
    /// An invalid user id is sent as an empty string rather than its ToString form. The same rule
    /// holds for the other client item events.
    /// </summary>
    public void TrackClientConsumeItem(InventoryItem item, GeneralID dst_user_id, string dst_charId, bool deleteAfterUse)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("item_id", item.id.ToString());
        dict.Add("item_def_id", item.defId);
        dict.Add("item_slot", item.slot);
        dict.Add("item_tier", item.GetTier());

        dict.Add("delete_after_use", deleteAfterUse);
        dict.Add("dst_user_id", dst_user_id.IsValid ? dst_user_id.ToString() : string.Empty);
        dict.Add("dst_char_id", dst_charId);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("client_item_consume", dict);
    }

    /// <summary>
    /// For items without an InventoryItem, slot and tier are sent as empty strings, so
    /// client_item_acc events carry the same keys as in the other overload.
    /// </summary>
    public void TrackClientAccumulateItem(string item_id, string item_def_id, GeneralID dst_user_id, string dst_charId)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("item_id", item_id);
        dict.Add("item_def_id", item_def_id);
        dict.Add("item_slot", string.Empty);
        dict.Add("item_tier", string.Empty);

        dict.Add("dst_user_id", dst_user_id.IsValid ? dst_user_id.ToString() : string.Empty);
        dict.Add("dst_char_id", dst_charId);
        dict["client_run_id"] = clientRunId;


        Phantasm.Track("client_item_acc", dict);
    }

    public void TrackClientAccumulateItem(InventoryItem item, GeneralID dst_user_id, string dst_charId)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("item_id", item.id.ToString());
        dict.Add("item_def_id", item.defId);
        dict.Add("item_slot", item.slot);
        dict.Add("item_tier", item.GetTier());

        dict.Add("dst_user_id", dst_user_id.IsValid ? dst_user_id.ToString() : string.Empty);
        dict.Add("dst_char_id", dst_charId);
        dict["client_run_id"] = clientRunId;


        Phantasm.Track("client_item_acc", dict);
    }

    /// <summary>
    /// Records the destination only. The slot field follows the same equipped-or-index rule as
    /// TrackMoveItem.
    /// </summary>
    public void TrackClientEquipItem(InventoryItem item, GeneralID dst_user_id, string dst_charId, Inventory.InventoryPosition dst_pos)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 40 );
        dict.Add("item_id", item.id.ToString());
        dict.Add("item_def_id", item.defId);
        dict.Add("item_slot", item.slot);
        dict.Add("item_tier", item.GetTier());

        dict.Add("dst_user_id", dst_user_id.IsValid ? dst_user_id.ToString() : string.Empty);
        dict.Add("dst_char_id", dst_charId);
        dict.Add("dst_loc", dst_pos.location);
        dict.Add("dst_slot", dst_pos.location == Inventory.InventoryLocation.Equipped || dst_pos.location == Inventory.InventoryLocation.Equipped_Alternative ? dst_pos.slot.ToString() : dst_pos.index.ToString());
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("client_item_equip", dict);
    }

    public void TrackPlaneLevelUp(GeneralID userId, string planeId, string className, int newLevel, float xPos, float yPos, string territory )
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("class", className);
        dict.Add("new_level", newLevel);
        dict.Add("x_pos", xPos);
        dict.Add("y_pos", yPos);
        dict.Add("territory", territory);

        Phantasm.Track("plane_level_ups", dict);
    }

    public void TrackPilotLevelUp(GeneralID userId, int newPilotLevel, string skillSelected, int newSkillLevel)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("new_pilot_level", newPilotLevel);
        dict.Add("skill_selected", skillSelected);
        dict.Add("new_skill_level", newSkillLevel);

        Phantasm.Track("pilot_level_ups", dict);
    }

    public void TrackPlayerDeath(GeneralID userId, string planeId, string className, int level, float xPos, float yPos, string territory, string enemyTypeMostRecentlyDamagedBy, string rootAncestorOfEnemyTypeMostRecentlyDamagedBy )
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("class", className);
        dict.Add("level", level);
        dict.Add("x_pos", xPos);
        dict.Add("y_pos", yPos);
        dict.Add("territory", territory);
        dict.Add("enemy_type_most_recently_damaged_by", enemyTypeMostRecentlyDamagedBy);
        dict.Add("enemy_root", rootAncestorOfEnemyTypeMostRecentlyDamagedBy);

        Phantasm.Track("player_deaths", dict);
    }

    /// <summary>
    /// Needs IsAvailable and the global scribeSpawning flag; SBConfig.Instance must exist whenever
    /// tracking is available.
    /// </summary>
    public void TrackEnemySpawn(string unitId, string type)
    {


        if (!IsAvailable  )
        {
            return;
        }

        if (!SBConfig.Instance.GetGlobalConfig().scribeSpawning)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("unit_id", unitId);
        dict.Add("type", type);

        Phantasm.Track("enemy_spawns", dict);
    }

    /// <summary>
    /// Enum and flag arguments are sent as is, except killReason, which is sent as its member name.
    /// </summary>
    public void TrackKilledEnemy(string killedUnitId, string killedUnitType, string spawnTerritory, string territory, string familyId, string familyRootType, double spawnTime, double mostRecentActivationTime, bool lastOfFamily, KillReason killReason, int tier, bool wasIslandQuestEnemy)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("killed_unit_id", killedUnitId);
        dict.Add("killed_type", killedUnitType);
        dict.Add("spawn_territory", spawnTerritory);
        dict.Add("territory", territory);
        dict.Add("family_id", familyId);
        dict.Add("family_root_type", familyRootType);
        dict.Add("spawn_time", spawnTime);
        dict.Add("most_recent_activation_time", mostRecentActivationTime);
        dict.Add("last_of_family", lastOfFamily);
        dict.Add("kill_reason", killReason.ToString() );
        dict.Add("tier", tier );
        dict.Add("was_island_quest_enemy", wasIslandQuestEnemy);

        Phantasm.Track("killed_enemies", dict);
    }

    /// <summary>
    /// Nullable values are added as they come, so a null argument becomes a null field instead of
    /// leaving the key out.
    /// </summary>
    public void TrackKilledEnemyContribution(GeneralID damagerUserId, string damagerPlaneId, string killedUnitId, string killedUnitType, string firstDroppedItemDef, float percentDamageDealt, float absoluteDamageDealt, float absoluteDamageDealtByClouds, float maxHp, int numHits, int numHitsByClouds, double? firstHitTime, double? lastHitTime, int? numHitsInLastSession, double? firstHitInLastSessionTime, float? damageInLastSession, float? healthAtSessionStart, int? xpEarned, float? damageBeforeReduction, int? difficultySwitches)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("damager_user_id", damagerUserId.ToString());
        dict.Add("damager_plane_id", damagerPlaneId);
        dict.Add("killed_unit_id", killedUnitId);
        dict.Add("killed_type", killedUnitType);
        dict.Add("dropped_item_def", firstDroppedItemDef);
        dict.Add("percent_damage_dealt", percentDamageDealt);
        dict.Add("absolute_damage_dealt", absoluteDamageDealt);
        dict.Add("absolute_damage_dealt_clouds", absoluteDamageDealtByClouds);
        dict.Add("max_hp", maxHp);
        dict.Add("num_hits", numHits);
        dict.Add("num_hits_clouds", numHitsByClouds);
        dict.Add("first_hit_time", firstHitTime);
        dict.Add("last_hit_time", lastHitTime);
        dict.Add("num_hits_in_last_session", numHitsInLastSession);
        dict.Add("first_hit_in_last_session_time", firstHitInLastSessionTime);
        dict.Add("damage_in_last_session", damageInLastSession);
        dict.Add("health_at_session_start", healthAtSessionStart);
        dict.Add("xp_earned", xpEarned);
        dict.Add("unreduced_damage_dealt", damageBeforeReduction);
        dict.Add("difficulty_switches", difficultySwitches );

        Phantasm.Track("killed_enemy_contributions", dict);
    }

    public void TrackPlaneXpAwards(string userId, string planeId, string killedUnitId, string killedUnitType, float xpEarned, float newXpTotal, bool wasQuestEnemy)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId);
        dict.Add("plane_id", planeId);
        dict.Add("killed_unit_id", killedUnitId);
        dict.Add("killed_type", killedUnitType);
        dict.Add("xp_earned", xpEarned);
        dict.Add("new_xp_total", newXpTotal);
        dict.Add("was_quest_enemy", wasQuestEnemy);

        Phantasm.Track("plane_xp_awards", dict);
    }

    public void TrackPilotXpAwards(GeneralID userId, string deadPlaneId, int xpEarned, float newXpTotal)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", deadPlaneId);
        dict.Add("xp_earned", xpEarned);
        dict.Add("new_xp_total", newXpTotal);

        Phantasm.Track("pilot_xp_awards", dict);
    }

    public void TrackClientLogin(string username, string userId)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_name", username);
        dict.Add("user_id", userId);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("client_login", dict);
    }

    public void TrackClientSendChat(string chatText, int quickChat, GeneralID userId, string planeId, float? xPos, float? yPos)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("chat_text", chatText);
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("x_pos", xPos);
        dict.Add("y_pos", yPos);
        dict.Add("quick_id", quickChat);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("client_send_chats", dict);
    }

    /// <summary>
    /// fire_id lets attack_hits events that carry the same id be matched to this fire.
    /// </summary>
    public void TrackWeaponFires(string unit_id, string weapon_id, string userId, int fire_id)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("unit_id", unit_id);
        dict.Add("weapon_id", weapon_id);
        dict.Add("user_id", userId);
        dict.Add("fire_id", fire_id);

        Phantasm.Track("weapon_fires", dict);
    }

    public void TrackCloudDrops(GeneralID userId, string planeId, string cloudGuid, string name, string cloudPrefab, float cost, float xPos, float yPos )
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("guid", cloudGuid);
        dict.Add("name", name);
        dict.Add("cloud_prefab", cloudPrefab);
        dict.Add("cost", cost);
        dict.Add("x_pos", xPos);
        dict.Add("y_pos", yPos);
        

        Phantasm.Track("cloud_drops", dict);
    }

    public void TrackCloudDamage(GeneralID userId, string planeId, string cloudGuid, string unitDamagedId, float physical, float elemental )
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("guid", cloudGuid);
        dict.Add("unit_id_damaged", unitDamagedId);
        dict.Add("basic_damage_dealt", physical);
        dict.Add("elemental_damage_dealt", elemental);

        Phantasm.Track("cloud_damage_totals", dict);

    }

    /// <summary>
    /// Needs the global scribeHits flag. Non-null entities must be UnitScript instances, because
    /// the result of the as-cast is dereferenced for its guid.
    /// </summary>
    public void TrackAttackHits(int? fireId, Entity unitFired, Entity unitHit, float damageDealt, string effect_caused )
    {
        if (!IsAvailable)
        {
            return;
        }

        if(!SBConfig.Instance.GetGlobalConfig().scribeHits)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        // fire_id and the unit ids are added only when given, so those keys may be missing from
        // the event.
        if (fireId != null)
        {
            dict.Add("fire_id", fireId.Value);
        }
        if (unitFired != null)
        {
            dict.Add("unit_id_fired", (unitFired as UnitScript).guid);
        }
        if (unitHit != null)
        {
            dict.Add("unit_id_hit", (unitHit as UnitScript).guid);
        }
        dict.Add("damage_dealt", damageDealt);
        dict.Add("effect_caused", effect_caused);

        Phantasm.Track("attack_hits", dict);

    }

    public void TrackClientAttackHits(Entity unitFired, Entity unitHit, float basicDamageDealt, float elementalDamageDealt, string effect_caused, BulletHitResult hitResult, double spawnTime )
    {
        if (!IsAvailable)
        {
            return;
        }

        // As the server's hits, these depend on the global scribeHits config flag.
        if(!SBConfig.Instance.GetGlobalConfig().scribeHits)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        if (unitFired != null)
        {
            dict.Add("unit_id_fired", (unitFired as UnitScript).guid);
        }
        if (unitHit != null)
        {
            dict.Add("unit_id_hit", (unitHit as UnitScript).guid);
        }
        dict.Add("basic_damage_dealt", basicDamageDealt);
        dict.Add("elemental_damage_dealt", elementalDamageDealt);
        dict.Add("effect_caused", effect_caused);
        dict.Add("hit_result", hitResult.ToString());
        dict.Add("spawn_time", spawnTime);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("client_attack_hits", dict);
    }

    /// <summary>
    /// type and lootSource are sent as enum names; lootValue may be null and is then sent as null.
    /// </summary>
    public void TrackInstantLoot(GeneralID userId, string planeId, InstantLootType type, string lootId, int? lootValue, InstantLootSource lootSource, string lootSourceId)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("type", type.ToString());
        dict.Add("loot_id", lootId);
        dict.Add("loot_value", lootValue);
        dict.Add("loot_source", lootSource.ToString());
        dict.Add("loot_source_id", lootSourceId);

        Phantasm.Track("instant_loot", dict);
    }

    public enum QuestEventType { Acquired, GoalCompleted, Completed, FailedTimeout, Reset }
    public enum QuestSourceType { Auto, Trigger, Giver, Join, Force }

    public void TrackQuests(GeneralID userId, string planeId, float xPos, float yPos, QuestEventType type, QuestSourceType? questSourceType, string questSource, string questConfigId, string questInstanceId, int? questGoalIdx, bool questGoalsCompleted)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("x_pos", xPos);
        dict.Add("y_pos", yPos);
        dict.Add("type", type.ToString());
        // A null source type is sent as null; otherwise its enum name, such as "Giver", is sent.
        dict.Add("quest_source_type", questSourceType == null ? null : questSourceType.ToString());
        dict.Add("quest_source", questSource);
        dict.Add("quest_config_id", questConfigId);
        dict.Add("quest_instance_id", questInstanceId);
        dict.Add("quest_goal_idx", questGoalIdx);
        dict.Add("quest_goals_completed", questGoalsCompleted);

        Phantasm.Track("quests", dict);
    }

    /// <summary>
    /// The server's start event. The client's version below also sends device_id.
    /// </summary>
    public static void TrackProcessStart( bool isClientServer )
    {
        if ( !IsAvailable )
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add( "system_language", Application.systemLanguage.ToString() );
        dict.Add("device", SystemInfo.deviceModel);
        dict.Add( "utc_offset", CalculateUTCOffset() );
        dict.Add("is_client_server", isClientServer);

        Phantasm.Track("proc_starts", dict);
    }

    public static void TrackClientProcessStart(bool isClientServer)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("system_language", Application.systemLanguage.ToString());
        dict.Add("device", SystemInfo.deviceModel);
        dict.Add("device_id", SystemInfo.deviceUniqueIdentifier);
        dict.Add("utc_offset", CalculateUTCOffset()); 
        dict.Add("is_client_server", isClientServer);

        Phantasm.Track("client_proc_starts", dict);
    }

    /// <summary>
    /// On iOS and Android the device-id fields carry fixed text, and other platforms send none. The
    /// flag is sent as 1 or 0 rather than as a bool.
    /// </summary>
    public static void TrackPhantasmInstall(bool isAlsoAppInstall)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            dict.Add("open_udid", "NOT IMPLEMENTED");
            dict.Add("ios_idfa", "NOT IMPLEMENTED");
            dict.Add("ios_idfv", "NOT IMPLEMENTED");
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            dict.Add("android_imei", "NOT IMPLEMENTED");
        }
        dict.Add("is_also_app_install", isAlsoAppInstall ? 1 : 0);

        Phantasm.Track("phantasm_installs", dict);
    }

    /// <summary>
    /// Same platform branching as TrackPhantasmInstall, with one more Android field and no install
    /// flag.
    /// </summary>
    public static void TrackAppInstall()
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            dict.Add("open_udid", "NOT IMPLEMENTED");
            dict.Add("ios_idfa", "NOT IMPLEMENTED");
            dict.Add("ios_idfv", "NOT IMPLEMENTED");
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            dict.Add("android_imei", "NOT IMPLEMENTED");
            dict.Add("android_id", "NOT IMPLEMENTED");
        }

        Phantasm.Track("app_installs", dict);
    }

    public void TrackClientSeeEnemy(int enemyShortId, string enemyTemplateName, string familyRootTemplateName, Vector2 position)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        // The enemy's guid, as UnitScript makes it, so the event joins the server's enemy_spawns.
        dict.Add("unit_id", worldId + ":" + enemyShortId);
        dict.Add("type", enemyTemplateName);
        dict.Add("family_root_type", familyRootTemplateName);
        dict.Add("x_pos", position.x);
        dict.Add("y_pos", position.y);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("client_see_enemies", dict);
    }

    public void TrackAppUpgradeEvent(string oldVersion, string newVersion)
    {
        if (!IsAvailable)
        {
            return;
        }

        // Fields are set with the indexer. The dictionary starts empty, so this has the same
        // effect as Add.
        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict["old_version"] = oldVersion;
        dict["new_version"] = newVersion;
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("app_upgrades", dict);
    }

    /// <summary>
    /// The client copy of the plane level-up. Position may be null here, unlike the server version.
    /// </summary>
    public void TrackClientPlaneLevelUp(GeneralID userId, string planeId, string className, int newLevel, float? xPos, float? yPos, string territory)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", userId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("class", className);
        dict.Add("new_level", newLevel);
        dict.Add("x_pos", xPos);
        dict.Add("y_pos", yPos);
        dict.Add("territory", territory);
        dict["client_run_id"] = clientRunId;

        Phantasm.Track("client_plane_level_ups", dict);
    }

    /// <summary>
    /// Carries the role of the server the client joined. Unlike the server's run start, it has no
    /// run_id.
    /// </summary>
    public void TrackClientRunStart(GeneralID accountId, string planeId, int pilotLevel, int pilotXp, int planeLevel, int planeXp, string playerName, Copper.PeerId playerPeerId, string className, ServerRole connectedServerRole)
    {
        if (!IsAvailable)
        {
            return;
        }

        Phantasm.Event dict = Phantasm.GetDictionary( 30 );
        dict.Add("user_id", accountId.ToString());
        dict.Add("plane_id", planeId);
        dict.Add("pilot_level", pilotLevel);
        dict.Add("pilot_xp", pilotXp);
        dict.Add("plane_level", planeLevel);
        dict.Add("plane_xp", planeXp);
        dict.Add("player_name", playerName);
        dict.Add("player_peer_id", playerPeerId.ToString());
        dict.Add("class", className);
        dict["client_run_id"] = clientRunId;
        dict["connected_server_role"] = connectedServerRole.ToString();

        Phantasm.Track("client_run_starts", dict);
    }


    /// <summary>
    /// Whole hours between local time and UTC, for example -5 for five hours behind. TimeSpan.Hours
    /// drops minutes, so an offset of +5:30 gives 5.
    /// </summary>
    private static int CalculateUTCOffset()
    {
        DateTime utcTime = DateTime.UtcNow;
        DateTime localTime = DateTime.Now;

        TimeSpan span = localTime - utcTime;
        return span.Hours;
    }
}
