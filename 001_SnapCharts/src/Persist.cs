/*
 * Tracks the persistence connection for one client or server and owns the backend API client.
 * Create builds the component, and Init must run before any login, because it creates the backend
 * that OnLoginOrRegister and GenerateItemId use. The login methods move the state between
 * Disconnected, Connected and GivenUp, and IsConnected treats GivenUp as usable so play can go on
 * without persistence. The static helpers rebuild a player's slot counts, unlocks, permissions and
 * flags from the account items in PlayerData.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DarkConfig;
using VeldeNia.Common;

public class Persist : MonoBehaviour
{
    /// <summary>
    /// These capacities are read from the global config on every access, so a config change takes
    /// effect without restarting this component.
    /// </summary>
    public static int BASE_STORAGE_CAPACITY { get { return SBConfig.Instance.GetGlobalConfig().baseNumStorageSlots; } }

    public static int BASE_INV_CAPACITY { get { return SBConfig.Instance.GetGlobalConfig().baseNumInventorySlots; } }

    public static int BASE_HANGAR_CAPACITY { get { return SBConfig.Instance.GetGlobalConfig().baseNumHangarSlots; } }

    public static int BASE_SKILL_LOADOUT_CAPACITY { get { return SBConfig.Instance.GetGlobalConfig().baseSkillLoadoutSlots; } }

    public static readonly string TAG_PLAYER = "player";
    public static readonly string TAG_STORAGE = "storage";
    public static readonly string TAG_PLANE = "plane";
    public static readonly string TAG_PILOT = "pilot";

    private string username;
    private GeneralID accountId;
    private string sessionTicket;
    private PersistConnectionState state;
    private GameConfig gameConfig;

    public bool persistEnabled = true;

    /// <summary>
    /// Sentinel values stand in for real login data once persistence has been given up, so the
    /// getters still return non-null values.
    /// </summary>
    public readonly GeneralID GivenUpAccountId = GeneralID.FromBase64("CFFFFFFFFFFFFFFFFFFFFF");

    public const string GivenUpSessionTicket = "GIVEN_UP_SESSION_TICKET";
    public const string GivenUpCharacterId = "GIVEN_UP_CHAR_ID";
    public const string GivenUpUsername = "LocalPlayer";

    private bool doNotSave;
    private Backend.SBABackend backend;
    private bool isServer;

    /// <summary>
    /// The game object is flagged DontSave so it is not written into saved scenes; Init must be
    /// called next, since the backend is still null after this.
    /// </summary>
    public static Persist Create(bool isServer, GameBase _gameBase)
    {
        var which = isServer ? "Server" : "Client";
        var go = new GameObject(string.Format("Persist_{0}", which));
        go.hideFlags = HideFlags.DontSave;
        var persist = go.AddComponent<Persist>();
        persist.isServer = isServer;
        return persist;
    }

    /// <summary>
    /// Start runs on the component's first frame, so clearing persistEnabled before then puts it
    /// straight into GivenUp.
    /// </summary>
    private void Start()
    {
        if (!persistEnabled)
        {
            state = PersistConnectionState.GivenUp;
        }
    }

    /// <summary>
    /// Clears the ticket and state, so IsConnected returns false until OnLoginOrRegister or
    /// GiveUpLoggingIn runs.
    /// </summary>
    public void LoginAsClient()
    {
        sessionTicket = null;
        state = PersistConnectionState.Disconnected;
    }

    /// <summary>
    /// The Connected state alone is not enough; it also needs a non-empty ticket, while GivenUp
    /// counts as connected so callers can go on offline.
    /// </summary>
    public bool IsConnected()
    {
        if (state == PersistConnectionState.Connected && !string.IsNullOrEmpty(sessionTicket))
        {
            return true;
        }
        if (state == PersistConnectionState.GivenUp)
        {
            return true;
        }
        return false;
    }

    public bool IsGivenUp()
    {
        return state == PersistConnectionState.GivenUp;
    }

    #region Client Commands
    /// <summary>
    /// A value of -1 means no connection attempt has started, and the check below only times out
    /// when this is positive.
    /// </summary>
    private float m_startedConnectingAt = -1f;

    private void UpdateDisconnected()
    {
    }

    /// <summary>
    /// Uses real time, so time scale does not affect it; for example, a start at 10.0 s checked at
    /// 12.5 s gives a gap of 2.5 s, which is over 2 s, so it gives up.
    /// </summary>
    void UpdateConnecting()
    {
        if (m_startedConnectingAt > 0 && Time.realtimeSinceStartup - m_startedConnectingAt > 2f)
        {
            Jot.Out("Persistence timed out; giving up");
            GiveUpLoggingIn();
        }
    }
    #endregion

    public Backend.IApiClient backendClient
    {
        get
        {
            return backend;
        }
    }

    public Backend.IApiClient backendClientApiBoth
    {
        get
        {
            return backend;
        }
    }

    /// <summary>
    /// Sets the sentinel ticket so that GetSessionTicket returns a non-null value and IsConnected
    /// returns true through the GivenUp branch.
    /// </summary>
    public void GiveUpLoggingIn()
    {
        state = PersistConnectionState.GivenUp;
        sessionTicket = GivenUpSessionTicket;
    }

    /// <summary>
    /// The ticket reaches the backend even when persistence is given up or disabled; only in the
    /// enabled, not-given-up case does the state become Connected and analytics start.
    /// </summary>
    public void OnLoginOrRegister(string sessionTicket, string username, GeneralID accountId)
    {
        this.username = username;
        this.sessionTicket = sessionTicket;
        this.accountId = accountId;
        backend.SetSessionTicket(sessionTicket, accountId);

        Jot.Out("Logged in as", username, "accountId", accountId, "IsGivenUp", this.IsGivenUp(), "persistEnabled", persistEnabled);

        if (IsGivenUp() || !persistEnabled)
        {
            return;
        }

        state = PersistConnectionState.Connected;
        StartCoroutine(ScribingInitCoro(accountId));
    }

    /// <summary>
    /// Polls once per frame until the game client and its local peer exist, then sets up analytics
    /// only when running as a pure client.
    /// </summary>
    IEnumerator ScribingInitCoro(GeneralID accountId)
    {
        // gameClient is not created yet.
        while (GameClient.Instance == null || GameClient.Instance.LocalPeer == null)
        {
            yield return null;
        }

        bool isOffline = false;
        if (GameClient.Instance != null && GameClient.Instance.IsPureClientNow && GameClient.scribing != null && !isOffline)
        {
            // Dev mode is on when the selected connection config is either the test or the beta
            // entry.
            bool isDev = gameConfig.ConnectionConfig == GameConfig.TEST_CONFIG || gameConfig.ConnectionConfig == GameConfig.BETA_CONFIG;
            const bool isTutorialDungeon = false;
            GameClient.scribing.Init(isDev, isTutorialDungeon, GameClient.Instance.IsClientNow && GameClient.Instance.IsServerNow, GameServer.Instance, GameClient.Instance);
            GameClient.scribing.IdentifyClient(accountId.ToString());
            GameClient.scribing.TrackClientLogin(username, accountId.ToString());
        }
    }

    /// <summary>
    /// Creates the backend from the global config and gives it the item config getter. It then
    /// forwards backend timing events to server analytics when those exist, and loads the
    /// connection settings last.
    /// </summary>
    public void Init(GameConfig gameConfig)
    {
        this.gameConfig = gameConfig;
        var isCustom = true;

        if ( !isCustom )
            SBConfig.Instance.GetGlobalConfig().backend = "offline";

        Jot.Msg("persist", "using backend", SBConfig.Instance.GetGlobalConfig().backend);
        backend = Backend.SBABackend.Create(SBConfig.Instance.GetGlobalConfig());
        backend.Setup( SBConfig.Instance.GetItemConfig, isCustom);
        backend.EvTrackTiming += t => {
            if (GameServer.scribing != null)
                GameServer.scribing.TrackBackendPerformance(t.Milliseconds, t.Successful, t.HttpCode, t.Length, t.Path, t.StartUtc);
        };
        // The loader callback returns false after applying the selected connection entry (its URL and key, and the
        // analytics endpoint).
        Config.Load("connection", query => {
            // The connection entry is chosen by the key in gameConfig.ConnectionConfig.
            var node = query[gameConfig.ConnectionConfig].As<Dictionary<string, string>>();
            backend.SetConnectionConfig(node, gameConfig);
            backend.SetSecretConfig(node, gameConfig);
            // An environment variable overrides the URL from the config entry, and the URL is null
            // when neither is set.
            PhantasmBinding.Url = !string.IsNullOrEmpty(EnvVars.PhantasmUrl) ? EnvVars.PhantasmUrl : node.GetDefault("phantasm_url", null);
            return false;
        });
    }

    /// <summary>
    /// No session ticket is set here, so in the Connected state IsConnected returns false until a
    /// ticket is supplied.
    /// </summary>
    public void LoginAsServer()
    {
        if (persistEnabled)
        {
            state = PersistConnectionState.Connected;
        }
        else
        {
            state = PersistConnectionState.GivenUp;
        }
    }

    /// <summary>
    /// Builds a JSON item holding item_id and, if given, item_class, and tags it with those same
    /// strings. For example, "hangar_slot" with a null class gets the tags ["hangar_slot"]. It
    /// stores the item with an id from funIdGenerator, rebuilds the player data from all items, and
    /// returns that id.
    /// </summary>
    public static string GiveAccountInventoryItemHelper(PlayerRecord record, string item_id, string item_class, string reason, Func<string> funIdGenerator)
    {
        if (record.playerData.nonStandartItems == null)
        {
            record.playerData.nonStandartItems = new List<Allera.Item>();
        }

        var item = new LitJson.JsonData();
        item["item_id"] = item_id;

        if (item_class != null)
        {
            item["item_class"] = item_class;
        }

        var tags = item_class == null ? new[] { item_id } : new[] { item_id, item_class };
        var result = new Allera.Item { ItemId = funIdGenerator(), Tags = tags, Data = item };
        record.playerData.nonStandartItems.Add(result);
        UpdatePlayerDataByAccountItems(record.playerData);

        return result.ItemId;
    }

    /// <summary>
    /// Slot counts are rebuilt from scratch on each call, starting from accumulatedItems, where a
    /// missing key gives 0. Hangar and skill loadout counts include the base capacity, while
    /// inventory and storage hold only the extra slots. For example, a base hangar of 3, an
    /// accumulated value of 2 and one item tagged hangar_slot give 6. Unlocks and permissions are
    /// not reset, so they only grow. nonStandartItems must not be null here.
    /// </summary>
    public static void UpdatePlayerDataByAccountItems(PlayerData data)
    {
        // Use basic slots defined in PlayerData, adding slots got from tags.
        data.numAdditionalInventorySlots = data.accumulatedItems.GetDefault<string, int>("inventory_slot", 0);
        data.numAdditionalStorageSlots = data.accumulatedItems.GetDefault<string, int>("storage_slot", 0);
        data.numHangarSlots = BASE_HANGAR_CAPACITY + data.accumulatedItems.GetDefault<string, int>("hangar_slot", 0);
        data.numSkillLoadoutSlots = BASE_SKILL_LOADOUT_CAPACITY + data.accumulatedItems.GetDefault<string, int>("skill_loadout_slot", 0);
        for (var j = 0; j < data.nonStandartItems.Count; j++)
        {
            UpdatePlayerDataByAccountItem(data, data.nonStandartItems[j]);
            Jot.Msg("persist", "GetUserInventory unlocks", string.Join(",", data.unlocks.ToArray()));
            Jot.Msg("persist", "GetUserInventory slots", data.numHangarSlots);
        }
    }

    private static void UpdatePlayerDataByAccountItem(PlayerData data, Allera.Item item)
    {
        if (item.HasTag("unlock"))
        {
            // The item's own item_id comes first; if it has none, a tag starting with
            // "playerclass_" is used, and when there are several such tags the last one wins.
            var unlockItemId = item.Data.GetChildS("item_id", null);
            if (unlockItemId == null && item.Tags != null)
            {
                foreach (var tag in item.Tags)
                {
                    if (tag.StartsWith("playerclass_"))
                    {
                        unlockItemId = tag;
                    }
                }
            }
            // Repeated unlock items leave only one entry in the list.
            if (unlockItemId != null && !data.unlocks.Contains(unlockItemId))
            {
                data.unlocks.Add(unlockItemId);
            }
        }

        if (item.HasTag("hangar_slot"))
        {
            data.numHangarSlots++;
        }

        if (item.HasTag("storage_slot"))
        {
            data.numAdditionalStorageSlots++;
            if (data.storageInv != null)
            {
                // The full capacity, base plus extra, is passed to storage, so the value rises by
                // one with each storage_slot item.
                data.storageInv.IncreaseCargoCapacity(BASE_STORAGE_CAPACITY + (int)data.numAdditionalStorageSlots, true);
            }
        }

        if (item.HasTag("inventory_slot"))
        {
            data.numAdditionalInventorySlots++;
            if (data.planes != null)
            {
                foreach (PlaneRecord p in data.planes)
                {
                    if (p.stdInv != null)
                    {
                        // Both the standard and the shadow inventory of every plane get the same
                        // full capacity.
                        p.stdInv.IncreaseCargoCapacity(BASE_INV_CAPACITY + (int)data.numAdditionalInventorySlots, true);
                    }
                    if (p.shadowInv != null)
                    {
                        p.shadowInv.IncreaseCargoCapacity(BASE_INV_CAPACITY + (int)data.numAdditionalInventorySlots, true);
                    }
                }
            }
        }

        if (item.HasTag("skill_loadout_slot"))
        {
            data.numSkillLoadoutSlots++;
        }

        if (item.HasTag("private_alpha"))
        {
            data.permissions.Grant(PermissionEnum.PrivateAlpha);
        }

        if (item.HasTag("shared_cargo"))
        {
            data.isUsingSharedCargo = true;
        }

        if (item.HasTag("admin"))
        {
            data.permissions.Grant(PermissionEnum.Admin);
            data.permissions.Grant(PermissionEnum.Spectate);
        }

        if (item.HasTag("friend"))
        {
            data.permissions.Grant(PermissionEnum.Friend);
        }

        if (item.HasTag("allaccess"))
        {
            data.permissions.Grant(PermissionEnum.AllAccess);
        }

        if (item.HasTag("tutorial"))
        {
            // A tutorial item marks the tutorial dungeon as finished, and adds it only once.
            if (data.finishedDungeonTypes == null)
            {
                data.finishedDungeonTypes = new List<string>();
            }
            if (!data.finishedDungeonTypes.Contains("DungeonTutorialWalker"))
            {
                data.finishedDungeonTypes.Add("DungeonTutorialWalker");
            }
        }

        if (item.HasTag("vip"))
        {
            data.isVIP = true;
        }
    }

    /// <summary>
    /// Returns 0 when the record or its player data is missing, rather than throwing.
    /// </summary>
    public static int CountAccountInventoryItems(PlayerRecord record, string tag)
    {
        if (record == null)
        {
            return 0;
        }
        var data = record.playerData;
        if (data == null)
        {
            return 0;
        }
        return data.CountNonStandartItems(tag);
    }

    public static int CountUnlocks(PlayerRecord record, string unlock)
    {
        if (record == null)
        {
            return 0;
        }
        var data = record.playerData;
        if (data == null)
        {
            return 0;
        }
        return data.unlocks != null ? data.unlocks.Count(it => it == unlock) : 0;
    }

    /// <summary>
    /// Adds up standard-inventory counts over all planes and the storage count, and the flags turn
    /// either source off; shadow inventories are not counted.
    /// </summary>
    public static int CountItemDefId(PlayerRecord record, string itemDefId, bool inPlanes = true, bool inStorage = true)
    {
        if (record == null)
        {
            return 0;
        }
        var data = record.playerData;
        if (data == null)
        {
            return 0;
        }
        var result = 0;
        if (inPlanes && data.planes != null)
        {
            foreach (var planeRecord in data.planes)
            {
                result += planeRecord.stdInv.CountItemDefId(itemDefId);
            }
        }
        if (inStorage && data.storageInv != null)
        {
            result += data.storageInv.CountItemDefId(itemDefId);
        }
        return result;
    }

    public void CheckForLongRunningTasks()
    {
        if (backend != null)
        {
            backend.CheckForLongRunningTasks();
        }
    }

    public string GetSessionTicket()
    {
        return sessionTicket;
    }

    public string GetUsername()
    {
        return username;
    }

    public GeneralID GetAccountId()
    {
        return accountId;
    }

    public string GenerateItemId()
    {
        return backend.GenerateItemId();
    }

    /// <summary>
    /// The link id is just the peer id's string form.
    /// </summary>
    public static string GetLinkIdFromPeerId(Copper.PeerId peerId)
    {
        return peerId.ToString();
    }

    /// <summary>
    /// Allowed only in the editor or when the command line permits multiple logins.
    /// </summary>
    public bool AllowConnectionsWithoutLink
    {
        get
        {
            return Application.isEditor || CommandLine.AllowMultipleLogins;
        }
    }

    public bool HasAnyDirtyChanges
    {
        get
        {
            return false;
        }
    }
}
