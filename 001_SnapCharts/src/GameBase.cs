/*
 * Base MonoBehaviour for a running game that holds shared services (entity handler, persistence,
 * store manager, player directory) and peer-role flags derived from the local peer. Subclasses
 * call InitBase from Init; it builds these services in a fixed order and starts an asynchronous
 * region lookup. After that, FixedUpdate and Update refresh the role flags each tick. FixedUpdate
 * also records the Unix time and updates the store, and Update runs the infrequent task repeater.
 */
using VeldeNia.Common;
using UnityEngine;

public abstract class GameBase : MonoBehaviour
{
    /// <summary>
    /// Role is tested bit by bit, so a peer with both the Client and Server bits set counts as
    /// client and as server. The Pure properties need the role to equal exactly one of them, and
    /// with no peer all four are false.
    /// </summary>
    public bool IsClientNow { get { return this.LocalPeer != null && (LocalPeer.Role &Copper.PeerRole.Client) == Copper.PeerRole.Client; } }
    public bool IsServerNow { get { return this.LocalPeer != null && ( LocalPeer.Role & Copper.PeerRole.Server ) == Copper.PeerRole.Server; } }
    public bool IsPureServerNow { get { return this.LocalPeer != null && this.LocalPeer.Role == Copper.PeerRole.Server; } }
    public bool IsPureClientNow { get { return this.LocalPeer != null && this.LocalPeer.Role == Copper.PeerRole.Client; } }

    public string GameConfigName { get; private set; }
    public string ConnectionConfig { get; private set; }

    public void AssertServer() { }
    public void AssertClient() { }

    /// <summary>
    /// Reads the cached fields, not the live properties, so it lags until SetStatusBooleans next
    /// runs.
    /// </summary>
    public  bool IsClientServer { get { return this.IsClient && this.IsServer; } }

    public bool IsClient;
    public bool IsServer;
    public bool IsPureClient;
    public bool IsPureServer;
    public Copper.PeerRole MyPeerRole;
    public TagIndex tagIndex = new TagIndex();
    public EntityBucket Bucket;
    public EntityHandler EntHand;
    public Persist Persist;
    public StoreManager StoreManager;
    public GlobalConfig globals;
    public PlayerDir PlayerDir;
    protected int unixTimestampOfFixedUpdate;

    public InfrequentTaskRepeater InfrequentTasks = new InfrequentTaskRepeater();

    // this is for backend server sharding.  This represents the region the shard is part of.
    public string Region = "UN.UN";

    public XpTargetList planeXpLevelTargets;
    public XpTargetList pilotXpLevelTargets;

    protected TerrainConfig currentTerrainConfig;

    public TerrainConfig CurrentTerrainConfig
    {
        get { return currentTerrainConfig; }
    }

    public bool IsNexus
    {
        get
        {
            return currentTerrainConfig != null && currentTerrainConfig.role == ServerRole.Nexus;
        }
    }

    public bool IsWorld
    {
        get
        {
            return currentTerrainConfig != null && currentTerrainConfig.role == ServerRole.World;
        }
    }

    public abstract void Init( GameConfig gameConfig );

    protected virtual void InitBase(bool isServer, GameConfig gameConfig)
    {
        // Globals must load first, since ImportGlobalConfig below reads their XP targets.
        globals = SBConfig.Instance.GetGlobalConfig();

        EntHand = new EntityHandler(gameConfig, this);
        Persist = Persist.Create( isServer, this );
        Persist.Init( gameConfig );

        GameConfigName = gameConfig.Name;
        ConnectionConfig = gameConfig.ConnectionConfig;
        Jot.Out( "ConnectionConfig", ConnectionConfig );

        // The region query goes through Persist, so it must start after Persist has been created
        // and initialised.
        var task = UTaskRepeater.RepeatOnError( () =>
        {
            return Persist.backendClientApiBoth.GetMyRegion();
        },
        this, 5);

        task.OnComplete += _ =>
        {
            // Until this completes, Region keeps its initial value; a faulted query sets the same
            // fallback string.
            if (!task.IsFaulted)
            {
                this.Region = task.Result;
                Jot.Out("Region", Region);
            }
            else
            {
                this.Region = "UN.UN";
                Jot.Out("Region query failed using fallback Region", Region);
            }
        };

        // LocalPeer reads the peer through EntHand, so the flags set here reflect the handler
        // created above.
        SetStatusBooleans();

        this.StoreManager = new StoreManager( this );
        bool storeIsServer = false;
        // The store acts as server only on a server whose scenario is Nexus.
        if ( isServer && gameConfig.Scenario == "Nexus" )
        {
            storeIsServer = true;
        }
        StoreManager.Init( isServer, storeIsServer, true, true );

        ImportGlobalConfig();

        PlayerDir = new PlayerDir( isServer, this );
    }

    protected virtual void FixedUpdate()
    {
        // InitBase must have run, because StoreManager is created there and used below.
        unixTimestampOfFixedUpdate = Utils.GetUnixTime();

        SetStatusBooleans();
        this.StoreManager.Update();
    }

    protected virtual void Update()
    {
        SetStatusBooleans();

        InfrequentTasks.LocalUpdate();
    }

    protected virtual void OnDestroy()
    {
        // Cleared on destroy, so code still holding a reference sees every role flag as false.
        this.IsServer = false;
        this.IsClient = false;
        this.IsPureServer = false;
        this.IsPureClient = false;
    }

    protected void SetStatusBooleans()
    {
        IsServer = IsServerNow;
        IsClient = IsClientNow;
        IsPureServer = IsPureServerNow;
        IsPureClient = IsPureClientNow;
    }

    public Copper.Peer LocalPeer
    {
        get { return EntHand != null ? EntHand.Peer : null; }
        set
        {
            // Setting the peer needs EntHand to exist, so it is valid only after InitBase.
            EntHand.SetPeer( value );
            EntHand.HookUpPeerLogging();
        }
    }
    public Copper.Peer ClientPeer
    {
        get
        {
            return EntHand.Peer;
        }
    }
    public Copper.Peer ServerPeer
    {
        get
        {
            return EntHand.Peer;
        }
    }

    public void DisableRendering()
    {
        Jot.Out("Disable Rendering");
        // Only the first Canvas found is handled: its parent object is destroyed, and then every
        // camera is disabled.
        var canvas = FindObjectOfType<Canvas>();
        if (canvas != null)
            GameObject.Destroy(canvas.transform.parent.gameObject);
        var cameras = FindObjectsOfType<Camera>();
        foreach (var camera in cameras)
            camera.enabled = false;
    }

    public void ImportTerrainConfig(string terrain)
    {
        currentTerrainConfig = SBConfig.Instance.getTerrainConfig(terrain);

        // On a miss the config stays null, so IsNexus and IsWorld both read false.
        if (currentTerrainConfig == null)
        {
            Utils.LogWarning("Nothing found for terrain " + terrain);
            return;
        }
    }

    public void ImportGlobalConfig()
    {
        planeXpLevelTargets = new XpTargetList(globals.xpTargets);
        pilotXpLevelTargets = new XpTargetList(globals.pilotXpTargets);
    }

    public static ItemConfig GetItem(string id)
    {
        var item = SBConfig.Instance.GetItemConfig(id);
        if (item == null)
        {
            // The error is logged but null is still returned, so callers must handle a missing
            // item.
            Jot.Error("Item of id", id, "could not be found in Items/*.bytes");
        }
        return item;
    }

    public abstract void TriggerInstantEffect(UnitScript source, string fxName, Vector3 offset = new Vector3(), float scale = 1);
}
