/*
 * Tracks networked entities by short id and moves their state between peers in fixed steps.
 * Spawns, gun fires and kills that arrive from the network are queued, and LocalFixedUpdate runs
 * each one once chosenServerTime, the clock this peer plays the world at, reaches its timestamp;
 * remote units are interpolated from buffered updates at that same time. _spawnLocally registers
 * every entity in _knownUnits and the updater, and also in the pvs visibility set when this peer
 * is the server or the owner. LocalKillUnit moves a unit's record to _recentlyDeceasedUnits. On
 * the server, pvs and Viewpoints decide which peers receive updates and gun fires, and the Message
 * methods check client requests against the sender; SetPeer must run before SetupDispatch or any
 * send.
 */
using System.Collections.Generic;
using Copper;
using VeldeNia.Common;
using System;
using System.Text;
using ShortIdExtensions;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Lidgren.Network;
using PathologicalGames;
using PVS;

public class EntityHandler {

	public const string baseProtocolVersion = "319";

	public const string gameProtocolVersion = "319";

	public const int gameTitlePortMin = 1111;
	public const int gameTitlePortMax = 1181;

	/// <summary>
	/// Action codes carried in ServerUnitAction's action argument; of these, ServerUnitAction
	/// compares against ACTION_SUPERSPEED alone.
	/// </summary>
	public const int ACTION_CLOUD = 2;
	public const int ACTION_SUPERSPEED = 3;
	public const int ACTION_FLAT180 = 8;
	public const int ACTION_HIMMELMAN = 9;
	public const int ACTION_PIN360 = 10;
	public const int ACTION_TELEPORT = 15;
	public const int ACTION_BARRELROLL = 19;
	public const int ACTION_SHORTSHIELD = 20;
	public const int ACTION_WARPFORWARD = 21;
	public const int ACTION_STOPNSPIN = 22;
	public const int ACTION_TANK = 23;
	public const int ACTION_STRAFE = 24;
	public const int ACTION_REVERSE = 25;
	public const int ACTION_BASH = 26;
	public const int ACTION_SLOW = 27;
	public const int ACTION_DASH = 28;

	public GameConfig gameConfig;
	public GameBase gameBase;
	public ShortId shortIdSystem;
    public CopperConfig NetConfig;
    public Copper.Peer Peer;
	
	// only known units, remining in the game
	public Dictionary<int, NetworkUnitRecord> _knownUnits;
    /// <summary>
    /// Short ids whose local spawn failed because the unit had no template name or no unit config.
    /// ClearBrokenShortIds swaps them for int.MaxValue, and LocalReset empties the set.
    /// </summary>
    private HashSet<int> _unitShotIdsUnableToSpawn;

    public ScheduleRunner scheduleRunner;
	/// <summary>
	/// Cached copies of IsServerNow, IsClientNow and IsPureServerNow. SetStateCaches refreshes them
	/// at the start of every LocalFixedUpdate, so they can lag a peer change until the next step;
	/// LocalOnDestroy clears them.
	/// </summary>
	public bool IsServer;
	public bool IsClient;
	public bool IsPureServer;
	public string NetLogPath;


	// this is a big memory hog...should be a pool
	private Dictionary<int, UnitUpdateCollection> m_unitUpdates = new Dictionary<int, UnitUpdateCollection>();
	/// <summary>
	/// The server time this peer plays entities at. A pure client steers it toward its estimate of
	/// the server's time each fixed step; every other role copies the peer's game time. Queued work
	/// waits until its timestamp is at or below this value, and remote updates are interpolated at
	/// it.
	/// </summary>
	private double chosenServerTime;
    /// <summary>
    /// Smoothed scale applied to the fixed step while the time sync error stays inside the limit.
    /// It starts at 1.0, so a fresh client first advances at the real rate.
    /// </summary>
    private double lastDtFactor = 1.0;
	
	// Maps bullets to their prototype script.
	private Dictionary<BulletId, BulletScript> m_bullets = new Dictionary<BulletId, BulletScript>();

	
    /// <summary>
    /// Holds the same short ids as m_spawnQueue so duplicate checks are O(1); SpawnUnit,
    /// SpawnFromQueue and CancelQueuedSpawnUnit keep the set and the list in step.
    /// </summary>
    private HashSet<int> m_spawnSet = new HashSet<int>();
    /// <summary>
    /// Pooled spawn requests from the server, waiting for their spawn time on a client.
    /// </summary>
    private List<SpawnUnitStruct> m_spawnQueue = new List<SpawnUnitStruct>();

    /// <summary>
    /// Remote gun fires, kept in time order by the insertion in GunFire, so GunFireFromQueue can
    /// stop at the first fire that is still in the future.
    /// </summary>
    private List<GunFireSpec> m_gunfireQueue = new List<GunFireSpec>();

    /// <summary>
    /// Pooled kill requests, sorted each step before they are run.
    /// </summary>
    private List<KillUnitStruct> m_killUnitQueue = new List<KillUnitStruct>();
    private List<KillBulletStruct> m_killBulletQueue = new List<KillBulletStruct>();
    /// <summary>
    /// Holds the same ids as m_killUnitQueue; QueueKillUnit uses it to reject a second kill for the
    /// same unit.
    /// </summary>
    private HashSet<int> m_killSet = new HashSet<int>();
    /// <summary>
    /// Bullet ids already queued for killing; QueueKillBullet relies on HashSet.Add returning false
    /// to drop repeats.
    /// </summary>
    private HashSet<BulletId> m_killBulletSet = new HashSet<BulletId>();

	/// <summary>
	/// Passed as the owning reference when there is none; _spawnLocally then skips the unit-config
	/// check and makes the unit adopt its own reference.
	/// </summary>
	public static readonly UnitReference NO_UNIT_REF = null;
	
	/// <summary>
	/// Writer used by every LogNetwork overload; FlushNetworkLog flushes it each fixed step
	/// whenever it is set.
	/// </summary>
	StreamWriter netTrafficLog;
	
	public bool IsLoggingCycles;
	public bool IsLoggingCreation;
	public bool IsLoggingFields;
	public bool IsLoggingMessages;
	public bool IsLoggingMessageStats;
	public bool IsLoggingQueries;
	
	/// <summary>
	/// Pool of bullet transforms; the constructor decides its initial size.
	/// </summary>
	private SimplePool bulletPool;

	/// <summary>
	/// Visibility set keyed by entity short id and viewpoint peer. It decides who gets entity
	/// removals and gun fires, and ServerQuery can make entities temporarily visible in it.
	/// </summary>
	private PVSCollection<EntityKillStruct> pvs;
	
	public event Action<UnitScript> UnitSpawned;
	public event Action<UnitScript> UnitDespawned;
	public event Action<Entity> NonUnitSpawned;
	public event Action<Entity> NonUnitDespawned;
	
	/// <summary>
	/// Runs the per-frame and fixed updates of spawned entities in two schedules, authoritative and
	/// not, chosen in _spawnLocally.
	/// </summary>
	private readonly EntityUpdater updater = new EntityUpdater();

	/// <summary>
	/// Entities each client created through ServerCreateUnit, grouped by client so KillUnitsOfPeer
	/// can flag them all when that client disconnects.
	/// </summary>
	public Dictionary<Copper.PeerId, HashSet<Entity> > PeerOwnedEntities = new Dictionary<PeerId, HashSet<Entity>>();
	
    /// <summary>
    /// Per-peer lists of gun fires that QueueGunFireSpec fills and SendAllBatchedGunFires sends as
    /// one message. A peer has an entry only between OnConnect and OnDisconnect, so fires queued
    /// for any other peer are dropped.
    /// </summary>
    public Dictionary<Copper.PeerId, List<GunFireSpec> > batchedGunFires = new Dictionary<Copper.PeerId, List<GunFireSpec> >();

    /// <summary>
    /// Viewpoints of connected peers; the constructor hooks their add and remove events so pvs
    /// gains and loses the matching viewpoint.
    /// </summary>
    public readonly ViewpointCollection Viewpoints = new ViewpointCollection();

    /// <summary>
    /// Scratch list shared by the send and nearby helpers. Each helper clears it first, so helpers
    /// must not be nested while one is iterating it.
    /// </summary>
    private List<PeerId> s_tmpNearbyPeers = new List<PeerId>();

    public static LogFileHandler shortLogHandler;
    public TintQueue tintQueue = new TintQueue();

	/// <summary>
	/// Per-template stopwatches handed to every spawned entity. The total collection counts ticks;
	/// the max collection is read and reset after each updater fixed update, and the worst value
	/// per template is kept in sAuthorativesCollectionMaxInMsMap.
	/// </summary>
	private StopwatchCollection stopWatchSAuthorativesCollectionTotal = new StopwatchCollection();
	private StopwatchCollection stopWatchSAuthorativesCollectionMax = new StopwatchCollection();
	private Dictionary<string, float> sAuthorativesCollectionMaxInMsMap = new Dictionary<string, float>();

	/// <summary>
	/// Short ids already reported to scribing as seen enemies, so SpawnUnit reports each id once at
	/// most; none of the code here ever removes an id.
	/// </summary>
	public HashSet<int> alreadyTrackedSeeEnemy = new HashSet<int>();
	

	/// <summary>
	/// Wires the viewpoint events, the bullet pool, the short id allocator, the net config and the
	/// static log handlers, resets all local state and registers two periodic tasks. Peer stays
	/// null until SetPeer is called.
	/// </summary>
	public EntityHandler(GameConfig gameConfig, GameBase gameBase)
	{
		this.gameConfig = gameConfig;
		this.gameBase = gameBase;
        // These are hooked before anything else, so every viewpoint added later also reaches pvs.
        Viewpoints.OnViewpointAdded += HandleNewViewpoint;
        Viewpoints.OnViewpointRemoved += HandleRemovedViewpoint;

        // A hidden object that is kept across scene loads by DontDestroyOnLoad.
        GameObject tempObject = new GameObject( "CoroutineRunnerForNetworkManager" );
        tempObject.hideFlags = HideFlags.DontSave;
        GameObject.DontDestroyOnLoad( tempObject );

	    var bulletPrefab = GlobalPrefabContainer.Instance.getPrefabByName("bullet").transform;
	    var bulletPoolSize = 0;
		// The pool is filled only when the configured role matches the game object: the client
		// role on a GameClient, or the server role on a GameServer. Any other combination starts
		// with an empty pool.
		if (gameConfig.peerRole == PeerRole.Client && gameBase is GameClient ||
		    gameConfig.peerRole == PeerRole.Server && gameBase is GameServer)
		    bulletPoolSize = 200;
	    bulletPool = new SimplePool(bulletPrefab, bulletPoolSize);
	    scheduleRunner = new ScheduleRunner();
        // The server and client flags of the role are tested separately, so a role that has both
        // flags sets both options.
        shortIdSystem = new ShortId((gameConfig.peerRole & PeerRole.Server) > 0, (gameConfig.peerRole & PeerRole.Client) > 0);

        NetConfig = gameConfig.GetNetConfig(gameBase.MyPeerRole);
        // Copper's static errors go both to the Unity console and to the network log.
        Copper.Peer.StaticLogger.ErrorDelegate += UnityEngine.Debug.LogError;
        Copper.Peer.StaticLogger.ErrorDelegate += LogCopperStatic;

        _knownUnits = new Dictionary<int, NetworkUnitRecord>();
        _recentlyDeceasedUnits = new Dictionary<int, NetworkUnitRecord>();
        _unitShotIdsUnableToSpawn = new HashSet<int>();
        pvs = new PVSCollection<EntityKillStruct>();
        // Grid cells are three times the network cutoff wide: with a cutoff of 100, each cell
        // spans 300 units inside the 650-unit world radius.
        pvs.gridCellSize = SBConfig.Instance.GetGlobalConfig().networkCutoff*3;
        pvs.gridWorldRadius = 650f;
        // Peer is still null at this point, so LocalReset only clears the collections and raises
        // NotifyReset.
        LocalReset();

        // Dead unit records are dropped every 30 seconds in two passes; message stats are checked
        // every second.
        gameBase.InfrequentTasks.Add("clearRecentlyDeceased", 30f, ClearRecentlyDeceased);
        gameBase.InfrequentTasks.Add("printMessageStats", 1f, PrintMsgStats);
    }

    /// <summary>
    /// Unhooks the old peer's connect and disconnect handlers before hooking the new peer's, so a
    /// replaced peer no longer adds or removes batchedGunFires entries.
    /// </summary>
    public void SetPeer(Copper.Peer p)
    {
        if (Peer != null)
        {
            Peer.OnConnected -= OnConnect;
            Peer.OnDisconnected -= OnDisconnect;
        }
        Peer = p;
        p.OnConnected += OnConnect;
        p.OnDisconnected += OnDisconnect;
    }

    public void HookUpPeerLogging()
    {
		// Removing each handler before adding it means repeated calls never attach the same
		// handler twice.
		Peer.Log.ErrorDelegate -= UnityEngine.Debug.LogError;
	    Peer.Log.ErrorDelegate -= LogNetwork;
        Peer.Log.ErrorDelegate += UnityEngine.Debug.LogError;
        Peer.Log.ErrorDelegate += LogNetwork;
    }
    
    private void OnConnect(PeerId peer)
    {
        // One empty list per connected peer; it grows past 20 when more fires arrive within a
        // step.
        batchedGunFires[peer] = new List<GunFireSpec>(20);
    }

    private void OnDisconnect(PeerId peer, string reason)
    {
        batchedGunFires.Remove(peer);
    }

    /// <summary>
    /// Shuts down the peer and clears all local network state. Every known unit and bullet is
    /// killed with RESETTING_STATE, then every queue, set, update buffer, viewpoint and pvs entry
    /// is cleared, and the static NotifyReset reports the cached IsClient.
    /// </summary>
    public void LocalReset(string reason="")
	{
		if (Peer != null)
		{
			Peer.OnConnected -= OnConnect;
			Peer.OnDisconnected -= OnDisconnect;
            Peer.Shutdown(reason);
            Peer = null;
		}
		
		// The keys are copied first because LocalKillUnit removes entries from _knownUnits while
		// this loop runs.
		var unitIds = new List<int>(_knownUnits.Keys);
		foreach (var id in unitIds)
		{
			LocalKillUnit(id, _knownUnits[id].entity.gameObject, new KillInfo(KillReason.RESETTING_STATE));
		}

		_knownUnits.Clear();
        _unitShotIdsUnableToSpawn.Clear();


        // Copied for the same reason. LocalForgetBullet only lists ids in m_tmpBulletsToRemove,
        // and the next ExtrapolateBullets removes them from m_bullets.
        var bulletIds = new List<BulletId>(m_bullets.Keys);
		foreach (var id in bulletIds)
		{
			LocalKillBullet(id, new KillInfo(KillReason.RESETTING_STATE));
		}
		
		bulletIds = new List<BulletId>(m_bullets.Keys);

        _recentlyDeceasedUnits.Clear();
        // The pending list is cleared together with the dictionary; otherwise
        // ClearRecentlyDeceased would index ids that no longer exist.
        s_tmpRecentlyDeceasedToClear.Clear();
        m_unitUpdates.Clear();
		updater.Clear();
		m_spawnQueue.Clear();
		m_spawnSet.Clear();
		m_gunfireQueue.Clear();
		m_killUnitQueue.Clear();
		m_killBulletQueue.Clear();
		m_killSet.Clear();
		m_killBulletSet.Clear();
        Viewpoints.Clear();
        pvs.Clear();

		// NotifyReset is static, so its handlers hear resets from every EntityHandler instance.
		if (NotifyReset != null) {
			NotifyReset (IsClient);
		}
	}

    private void HandleNewViewpoint(Viewpoint newV)
    {
        pvs.AddViewpoint(newV.Descriptor);
    }
    private void HandleRemovedViewpoint(Viewpoint deadV)
    {
        pvs.RemoveViewpoint(deadV.Descriptor);
    }

    /// <summary>
    /// The call is ignored unless pvs already holds both the player's viewpoint and the entity;
    /// UnmakeEntityDistantlyViewed follows the same rule.
    /// </summary>
    public void MakeEntityDistantlyViewed(Copper.PeerId player, Entity ent)
	{
        if (pvs.HasViewpoint(player) && pvs.HasEntity(ent.shortId))
        {
            pvs.MakeEntityDistantlyViewed(player, ent.shortId);
        }
    }

    public void UnmakeEntityDistantlyViewed(Copper.PeerId player, Entity ent)
    {
        if (pvs.HasViewpoint(player) && pvs.HasEntity(ent.shortId))
        {
            pvs.UnmakeEntityDistantlyViewed(player, ent.shortId);
        }
    }

	public string AllocateItemID()
	{
		return Utils.GenerateRandomId();
	}
	
	public static event Action<bool> NotifyReset;

	/// <summary>
	/// Runs every second from InfrequentTasks. It counts the messages sent and received on each
	/// channel during the last elapsed seconds, adds the byte totals, and writes the text to the
	/// network log. It returns early unless the config flag, network logging and
	/// IsLoggingMessageStats all allow it and the peer has stats.
	/// </summary>
	private void PrintMsgStats(float elapsed)
	{
        if (!(SBConfig.Instance.knownAllocs.IsEnabled("periodicallyPrintMessageStats"))) return;

		if (! IsNetworkLogging() || !IsLoggingMessageStats)
		{
			return;
		}

		if (Peer == null || Peer.Stats == null)
		{
			return;
		}

		// Start of the counting window in NetTime seconds: with elapsed 1.0 and NetTime.Now 500.0,
		// only messages after 499.0 are counted.
		var earliestTime = Lidgren.Network.NetTime.Now - elapsed;
		
		var stringbuilder = new System.Text.StringBuilder("Messages Sent:\n");

		var sentmsg = Peer.Stats.GetSentHistory();
	    foreach (var item in sentmsg)
	    {
	        var channel = item.Key;
	        var hist = item.Value;
	        var sent = hist.GetCountSince(earliestTime);
	        // Channels with no traffic in the window are left out of the text.
	        if (sent > 0)
	        {
	            stringbuilder.Append("   ");
	            stringbuilder.Append(channel);
	            stringbuilder.Append(": ");
	            stringbuilder.Append(sent);
	            stringbuilder.AppendLine();
	        }
	    }

		stringbuilder.Append("\nMessages Received:\n");

		var recvmsg = Peer.Stats.GetRecvHistory();
        foreach (var item in recvmsg)
        {
            var channel = item.Key;
            var recvd = item.Value.GetCountSince(earliestTime);
            if (recvd > 0)
            {
                stringbuilder.Append("   ");
                stringbuilder.Append(channel);
                stringbuilder.Append(": ");
                stringbuilder.Append(recvd);
                stringbuilder.AppendLine();
            }
        }

		stringbuilder.Append("\nBytes out: ");
		stringbuilder.Append(Peer.Stats.GetSentBytes(1f));
		stringbuilder.Append("\nBytes in: ");
		stringbuilder.Append(Peer.Stats.GetRecvBytes(1f));
		LogNetwork(stringbuilder.ToString());
	}

	/// <summary>
	/// Copies the peer's roles into the cached flags and refreshes GunMountInfo's statics from the
	/// global config. LocalFixedUpdate calls it first, so the whole step sees one set of roles.
	/// </summary>
	public void SetStateCaches()
	{
		IsServer = IsServerNow;
		IsClient = IsClientNow;
		IsPureServer = IsPureServerNow;
		GunMountInfo.UpdateStatics(SBConfig.Instance.GetGlobalConfig());
	}
	
	/// <summary>
	/// Per-frame work: entity updates and the tint queue. All network work happens in
	/// LocalFixedUpdate.
	/// </summary>
	public void LocalUpdate(float elapsed)
	{
		updater.Update(elapsed);

        if (tintQueue != null) tintQueue.Update();
	}
	
	/// <summary>
	/// One network step, in this order: pump the peer, send batched fires, run due spawns, fires
	/// and kills against the previous chosenServerTime, advance that time, extrapolate bullets,
	/// update viewpoints and pvs, apply remote unit updates, meter outgoing updates, run the entity
	/// updater, then send batched fires again. Spawns run before kills, so a kill that is due can
	/// find a unit spawned in the same step.
	/// </summary>
	public void LocalFixedUpdate(float elapsed)
	{	
		SetStateCaches();
		
		// The updater gets the role every step because the role changes when the peer is replaced.
		updater.IsServer = IsServer;

		// Scheduled tasks run only on a server.
		if (IsServer)
		{
		    using ( System.IDisposable perf = AnomalyScript.Detector.Block( "ScheduleRunner", 1 ) )
		    {
		        if (scheduleRunner != null) scheduleRunner.Update();
		    }
		}

		using ( System.IDisposable perf12 = AnomalyScript.Detector.Block( "PeerUpdate", 1 ) )
		{
            // The peer is pumped only when the peerUpdate flag is on in knownAllocs.
            if (Peer != null && SBConfig.Instance.knownAllocs.IsEnabled("peerUpdate")) Peer.Update();
		}

        using(System.IDisposable perf = AnomalyScript.Detector.Block("SendAllBatchedGunFires", 1)) 
        {
		    // Sends the fires queued since the last send; this send comes after the peer has been
		    // pumped.
		    SendAllBatchedGunFires();
		}

		using(System.IDisposable perf = AnomalyScript.Detector.Block("QueueUpdate", 1)) {
		    SpawnFromQueue();
		    GunFireFromQueue();
		    KillUnitFromQueue();
		    KillBulletFromQueue();
		}
		
		if (Peer != null && SBConfig.Instance.GetGlobalConfig() != null)
		{
            // A pure client plays behind the server. Its estimate is the server time minus half
            // the ping, minus one server frame. chosenServerTime advances by a scaled fixed step
            // while the error stays inside the limit, and jumps to the estimate otherwise.
            if (IsPureClientNow)
		    {
                double dt = Time.fixedDeltaTime;
                // Where chosenServerTime would land after one unscaled step.
                double target = chosenServerTime + dt;

                double actualServerTime =
			        Peer.TimeSync.ServerTime()
			        - Peer.TimeSync.ServerPing() / 2
			        - 1.0f / SBConfig.Instance.GetGlobalConfig().serverFPS;
		        // A positive error means the local clock is behind the estimate; a negative error
		        // means it is ahead.
		        double actualError = actualServerTime - target;
		        var T_limit = TimeSyncConfig.Limit;
		        var T_lerp_f = TimeSyncConfig.LerpF;
		        var T_strength = TimeSyncConfig.Strength;

                // A negative error inside the limit gives a factor below 1, which slows the clock.
                // With limit 0.1, strength 0.5 and error -0.05, dtFactor is 1 + (-0.5 × 0.5) =
                // 0.75. With lerp 0.2 and a previous factor of 1.0, lastDtFactor becomes 0.75 ×
                // 0.2 + 1.0 × 0.8 = 0.95.
                if (TimeSyncConfig.IsEnabled && -T_limit < actualError && actualError < 0)
                {
                    double dtFactor = 1.0 + (actualError / T_limit) * T_strength;
                    lastDtFactor = dtFactor * T_lerp_f + (lastDtFactor * (1.0 - T_lerp_f));
                    chosenServerTime += dt * lastDtFactor;
		        }
                else if (TimeSyncConfig.IsEnabled && 0 < actualError && actualError < T_limit)
                {
                    double dtFactor = 1.0 + (actualError / T_limit) * T_strength;
                    lastDtFactor = dtFactor * T_lerp_f + (lastDtFactor * (1.0 - T_lerp_f));
                    chosenServerTime += dt * lastDtFactor;
		        }
		        else
		        {
		            // An error of exactly zero, an error outside the limit, or time sync turned
		            // off jumps straight to the estimate and leaves lastDtFactor unchanged.
		            chosenServerTime = actualServerTime;
		        }
            } else {
                // Servers and peers with combined roles use the peer's own game time.
                chosenServerTime = Peer.TimeSync.GameTime;
            }
			
			if (IsLoggingCycles) {
				LogNetwork(
					"Chosen server time", chosenServerTime, 
					"Actual", Peer.TimeSync.ServerTime(),
					"Local", Peer.TimeSync.GameTime,
					"Ping", Peer.TimeSync.ServerPing());
			}

		}

	    using(System.IDisposable perf4 = AnomalyScript.Detector.Block("ExtrapolateBullets", 1)) {
	        // Bullets move to the newly chosen time; bullets removed by kills during this pass
	        // leave m_bullets only after the loop.
	        ExtrapolateBullets(elapsed);
	    }

	    using(System.IDisposable perf3 = AnomalyScript.Detector.Block("Viewpoints.Update", 1)) {
            Viewpoints.Update();
	    }

	    using(System.IDisposable perf10 = AnomalyScript.Detector.Block("pvs.MakeProgress", 1)) {
            pvs.MakeProgress();
	    }

		if (Peer != null && Peer.IsConnected)
		{
			// On a client, units that were heard of but are not yet known are refreshed and passed
			// to the HUD before the updates are applied.
			if (IsClientNow && GameClient.Instance != null)
		    {
		        using(System.IDisposable perf1 = AnomalyScript.Detector.Block("UpdateUnknownUnits", 1))
		        {
	                GameClient.Instance.UpdateUnknownUnits();
	                SystemHud.Instance.TrackUnknowns(GameClient.Instance.GetPendingUnits());
		        }
		    }

		    using(System.IDisposable perf2 = AnomalyScript.Detector.Block("ApplyUnitUpdates", 1)) {
			    ApplyUnitUpdates();
		    }
			

	        using(System.IDisposable perf7 = AnomalyScript.Detector.Block("ProcessUpdateRequests", 1)) {
	            // Outgoing updates go out once per server tick, but a pure server sends every
	            // step. When more than two ticks have built up, whole ticks are sent at once: with
	            // a 1/30 s tick and 0.1 s built up, Floor(3.0) gives a dt of 0.1, and the counter
	            // drops to about zero.
	            m_timeSinceLastOutgoing += elapsed;
	            float tickTime = 1f / SBConfig.Instance.GetGlobalConfig().serverFPS;
	            if (m_timeSinceLastOutgoing > tickTime || IsPureServer)
	            {
	                if (m_timeSinceLastOutgoing > tickTime * 2.0f)
	                {
	                    tickTime = Mathf.Floor(m_timeSinceLastOutgoing/tickTime) * tickTime;
	                }
	                SendOutEntityUpdates(tickTime);
	                m_timeSinceLastOutgoing -= tickTime;
	            }
			}

	        using(System.IDisposable perf11 = AnomalyScript.Detector.Block("CleanupNonSpawnedUnits", 1)) {
	            // Forgets ids that were not spawned locally once they are older than 20 seconds.
	            CleanupNonSpawnedUnits();
	        }
		}

        using (System.IDisposable perf5 = AnomalyScript.Detector.Block("FlushNetworkLog", 1)) {
            FlushNetworkLog();
        }

	    using (System.IDisposable perf8 = AnomalyScript.Detector.Block("shortLogHandlerFlush", 1)) {
	        if (shortLogHandler != null) shortLogHandler.Flush();
	    }

        using ( System.IDisposable perf9 = AnomalyScript.Detector.Block( "EntityUpdater", 1 ) ) {
	        // restarted on "server entity fixed update"
			stopWatchSAuthorativesCollectionTotal.IncTick();

			// Each entity's stopwatches run inside this call; the loop below collects the results.
			updater.FixedUpdate( elapsed );

		    using ( System.IDisposable perf91 = AnomalyScript.Detector.Block( "SAuthMaxBookkeeping", 1 ) ) {

				// on "all entity fixed update finished"
				foreach ( var it in stopWatchSAuthorativesCollectionMax.NameStopwatchMap ) {
					var elapsedMillis = it.Value.ElapsedMilliseconds;
					// Keeps the worst time seen for each template. GetDefault seeds a new key with
					// the current reading, so the first reading is stored as it is, and the reset
					// means the next step measures only itself.
					sAuthorativesCollectionMaxInMsMap[it.Key] = Mathf.Max( sAuthorativesCollectionMaxInMsMap.GetDefault( it.Key, elapsedMillis ), elapsedMillis );
					it.Value.Reset();
				}
		    }
	    }

	    using(System.IDisposable perf6 = AnomalyScript.Detector.Block("SendAllBatchedGunFires", 1)) 
	    {
	        // A second send, for fires the entity updater produced during this step.
	        SendAllBatchedGunFires();
	    }
	}

    /// <summary>
    /// Removes one queued spawn and returns its struct to the pool; the set check makes an id that
    /// is not queued a no-op. Stopping at the first match is enough because m_spawnSet allows only
    /// one queued spawn per id.
    /// </summary>
    public void CancelQueuedSpawnUnit(int shortId)
	{
		// ID isn't in the queue
		if (! m_spawnSet.Contains(shortId))
		{
			return;
		}
		


		m_spawnSet.Remove(shortId);
		
		var count = m_spawnQueue.Count;
		for (var i = 0; i < count; ++i)
		{
			if (m_spawnQueue[i].shortId == shortId)
			{
				SpawnUnitStruct.Put(m_spawnQueue[i]);
				m_spawnQueue.RemoveAt(i);
				break;
			}
		}
	}
	
	public bool HasQueuedSpawnFor(int shortId)
	{
		return m_spawnSet.Contains(shortId);
	}
	
	/// <summary>
	/// Runs due spawns from the sorted queue. A client spawns one per step, or every due spawn once
	/// more than 30 are waiting; a server spawns all of them and ignores their times. A spawn whose
	/// unit is already known is only recycled, and a spawned child is linked to its parent unit
	/// when the parent exists.
	/// </summary>
	private void SpawnFromQueue()
	{
		// The loop stops at the first spawn that is not yet due, so the order this sort produces
		// decides which spawns run.
		m_spawnQueue.Sort();

		var count = m_spawnQueue.Count;

		// With 5 queued on a client, one spawn runs per step; with 31 queued, every due spawn
		// runs.
		var maxCount = 1;
		if (IsServer || (count > 30))
			maxCount = count;

		var actuallySpawned = 0;
		while (actuallySpawned < count && actuallySpawned < maxCount)
		{
			var spawn = m_spawnQueue[actuallySpawned];

			//server always runs unit spawns immediately
			if (!IsServer && spawn.spawnTime > chosenServerTime)
			{
				break;
			}


			m_spawnSet.Remove(spawn.shortId);

		    actuallySpawned++;
		    // The counter is raised before this check, so a skipped duplicate still leaves the
		    // queue through RemoveRange.
		    if(_knownUnits.ContainsKey(spawn.shortId)) //Already Spawned, no work to do
		    {
		        SpawnUnitStruct.Put(spawn);
                continue;
		    }

			var artReplacement = SBConfig.Instance.ArtReplacementsConfigs.Get(spawn.artReplacement, false);
			var go = _spawnLocally(
				spawn.prefabId, spawn.templateName,
				spawn.shortId, spawn.playerAuthority, spawn.team,
				spawn.entOptions, spawn.fields, spawn.spawnTime, true, NO_UNIT_REF, artReplacement);			

			// GameClient.Instance is used without a null check here, so this path expects a client
			// instance to exist.
			GameClient.Instance.RemovePendingUnit(spawn.shortId);
			
			if (spawn.parentShortId != 0)
			{
				var parentRecord = GetUnitRecord(spawn.parentShortId);
				// Linking happens only when the parent is a live UnitScript and the spawned object
				// holds a UnitScript.
				if (go != null && parentRecord != null && parentRecord.entity != null && parentRecord.entity is UnitScript)
				{
					var parentScript = (UnitScript)parentRecord.entity;

					var parentComponent = go.GetComponent<Entity>();
					var childComponent = parentComponent == null ? null : parentComponent as UnitScript;
					if (childComponent != null)
					{
						childComponent.SetParent(parentScript);
						parentScript.TrackChild(childComponent);

						// Children of the local player's plane multiply their gun damage by the
						// plane's spawn damage modifier.
						if (parentScript.isLocalPlayerPlane)
						{
							childComponent.gunDamageMod *= parentScript.spawnDamageMod;
						}
					}
				}
			}
			SpawnUnitStruct.Put(spawn);
		}

		// Every processed entry, skipped duplicates included, leaves the front of the list in one
		// call.
		m_spawnQueue.RemoveRange(0, actuallySpawned);
	}
	
	
	/// <summary>
	/// Runs due remote gun fires in the time order that GunFire's insertion keeps: three per step,
	/// or all due ones once more than 30 are waiting. A server does not wait for timestamps. Each
	/// fire goes through GunFireImpl as not locally triggered.
	/// </summary>
	private void GunFireFromQueue()
	{
		var count = m_gunfireQueue.Count;
		
		var maxCount = 3;
        // With 10 queued, three run this step; with 40 queued, every due fire runs.
        if (count > 30) maxCount = count;
		
		var actuallySpawned = 0;
		while (actuallySpawned < count && actuallySpawned < maxCount)
		{
			var gunFire = m_gunfireQueue[actuallySpawned];
			if (! IsServer && gunFire.time > chosenServerTime)
			{
				break;
			}

			++actuallySpawned;
			GunFireImpl(gunFire, gunFire.playerAuthority, false, GunWielder.BulletSpawnAsBulletScripts);
		}

		m_gunfireQueue.RemoveRange(0, actuallySpawned);
	}
	
	/// <summary>
	/// Runs due unit kills: five per step on a client, or all due kills once more than 30 are
	/// waiting; a server runs every kill at once. Each kill is wrapped, so one failing unit does
	/// not stop the rest, and its struct always goes back to the pool.
	/// </summary>
	private void KillUnitFromQueue()
	{
		m_killUnitQueue.Sort();
		
		var count = m_killUnitQueue.Count;
		
		var maxCount = 5;
        if (IsServer || (count > 30)) maxCount = count;
		
		var actuallyKilled = 0;
		while (actuallyKilled < count && actuallyKilled < maxCount)
		{
			var kill = m_killUnitQueue[actuallyKilled];
			if (! IsServer && kill.time > chosenServerTime)
			{
				break;
			}

			++actuallyKilled;

			try
			{
				// The id leaves m_killSet before the kill, so a later QueueKillUnit for the same
				// id is accepted again.
				m_killSet.Remove(kill.shortId);
				LocalKillUnit(kill.shortId, kill.victim, kill.killInfo);
			}
			catch (Exception e)
			{
                Jot.Error(e.ToString() + e.StackTrace);
			}
			KillUnitStruct.Put(kill);
		}

		m_killUnitQueue.RemoveRange(0, actuallyKilled);
	}

    /// <summary>
    /// Bullet kills have no per-step cap and wait for their time on every role, unlike unit kills.
    /// </summary>
    private void KillBulletFromQueue()
    {
        m_killBulletQueue.Sort();

        var count = m_killBulletQueue.Count;

		var maxCount = count;

        var actuallyKilled = 0;
        while (actuallyKilled < count && actuallyKilled < maxCount)
        {
            var kill = m_killBulletQueue[actuallyKilled];
            if (kill.time > chosenServerTime)
            {
                break;
            }

            ++actuallyKilled;

            try
            {
                m_killBulletSet.Remove(kill.bulletId);
                LocalKillBullet(kill.bulletId, kill.killInfo);
            }
            catch (Exception e)
            {
                Jot.Error(e.ToString() + e.StackTrace);
            }
            KillBulletStruct.Put(kill);
        }

        m_killBulletQueue.RemoveRange(0, actuallyKilled);
    }
	
	/// <summary>
	/// Reads from the updater, so only entities registered there are returned.
	/// </summary>
	public void GetKnownActiveEntities<T>(List<T> result) where T : Entity
	{
		updater.GetKnownActiveEntities(result);
	}

	/// <summary>
	/// Counters filled by ReadStats. ToString prints known and active units first, then enabled and
	/// disabled counts for authoritative, submissive and orphan entities.
	/// </summary>
	public struct Stats
	{
		
		public int KnownUnits;
	    public int ActiveUnits;
		public int AuthorativeEnabled;
		public int AuthorativeDisabled;
		public int SubmissiveEnabled;
		public int SubmissiveDisabled;
		public int OrphanEnabled;
		public int OrphanDisabled;

		public override string ToString () {

			return String.Format( "KU {0} {1} A {2} {3} S {4} {5} O {6} {7}",
				KnownUnits, ActiveUnits,
			                    AuthorativeEnabled, AuthorativeDisabled,
			                    SubmissiveEnabled, SubmissiveDisabled,
			                    OrphanEnabled, OrphanDisabled
			);
		}

	}

	/// <summary>
	/// ActiveUnits is written only while a GameServer instance is acting as server; otherwise the
	/// caller's earlier value stays.
	/// </summary>
	public void ReadStats(ref Stats stats)
	{
		stats.KnownUnits = _knownUnits.Count;
		if (GameServer.Instance != null && GameServer.Instance.IsServer)
		{
			stats.ActiveUnits = GameServer.Instance.ActiveAIUnitCount;
		}
		
		updater.ReadStats(ref stats);
	}
	
	/// <summary>
	/// Appends matching entities and keeps whatever result already held. whereFun runs only on
	/// entities of type T.
	/// </summary>
	public void GetKnownEntities<T>(List<T> result, Func<T, bool> whereFun) where T : Entity
	{
		foreach (var key in _knownUnits.Keys)
		{
			var check = _knownUnits[key].entity as T;
			if (check != null && whereFun(check))
			{
				result.Add(check);
			}
		}
	}
    public void GetKnownEntities<T>(List<T> result) where T : Entity
    {
        foreach (var key in _knownUnits.Keys)
        {
            var check = _knownUnits[key].entity as T;
            if (check != null)
            {
                result.Add(check);
            }
        }
    }


	/// <summary>
	/// Replaces the peer's dispatcher and registers this handler and the server and client
	/// singletons as message targets, so remote peers can call their Message methods. Peer must
	/// already be set.
	/// </summary>
	public void SetupDispatch( GameBase caller ) {
		Peer.Dispatcher = new GeneratedDispatcher();
		Peer.Dispatcher.AddObject( this );
		Peer.Dispatcher.AddObject( GameServer.Instance );
		Peer.Dispatcher.AddObject( GameClient.Instance );
	}

	public void SetupMessageLogging() {
		Peer.OnRecvMsgError += MessageRecvError;
	}

	/// <summary>
	/// On the server, entities the peer created are flagged for killing first; after that the
	/// dispatcher drops its state for the peer.
	/// </summary>
	public void CleanupOnPeerDisconnect(PeerId peerId)
	{
		if (IsServer) {
			KillUnitsOfPeer(peerId);
		}
		
		Peer.Dispatcher.CleanupOnDisconnect(peerId);
	}
    
    /// <summary>
    /// Flags every entity the peer created; Unity's null check skips entities already destroyed.
    /// The peer's set is then removed, so a repeat call does nothing.
    /// </summary>
    private void KillUnitsOfPeer(PeerId peerId)
    {
        if (PeerOwnedEntities.ContainsKey(peerId))
        {
            var entCollection = PeerOwnedEntities[peerId];
            foreach (var entity in entCollection)
            {
                if (entity == null) continue;
                GameServer.Instance.flagUnitForKilling(entity, new KillInfo(KillReason.RESETTING_STATE));
            }

            PeerOwnedEntities.Remove(peerId);
        }
    }
	
	public void LocalOnDestroy()
	{
		if (Peer != null)
		    Peer.Shutdown("Quitting");
		
		IsServer = false;
		IsClient = false;
		IsPureServer = false;
	}
	
	/// <summary>
	/// Live role checks against the peer, false when there is no peer. The Pure variants compare
	/// the whole role with one value, so a role that combines the client and server flags is not
	/// pure.
	/// </summary>
	public bool IsServerNow {
		get { return Peer != null && Peer.IsServer; }
	}
	
	public bool IsClientNow {
		get { return Peer != null && Peer.IsClient; }
	}
	
	public bool IsPureServerNow {
		get { return Peer != null && Peer.Role == PeerRole.Server; }
	}
	
	public bool IsPureClientNow {
		get { return Peer != null && Peer.Role == PeerRole.Client; }
	}


    /// <summary>
    /// Replaces any of the four ids whose spawn failed with int.MaxValue. With ids 5, 9, 12 and 20,
    /// and 9 broken, they become 5, int.MaxValue, 12 and 20.
    /// </summary>
    public void ClearBrokenShortIds(ref int unitId1, ref int unitId2, ref int unitId3, ref int unitId4)
    {
        if (_unitShotIdsUnableToSpawn == null || _unitShotIdsUnableToSpawn.Count == 0)
        {
            return;
        }

        if (_unitShotIdsUnableToSpawn.Contains(unitId1)) unitId1 = int.MaxValue;
        if (_unitShotIdsUnableToSpawn.Contains(unitId2)) unitId2 = int.MaxValue;
        if (_unitShotIdsUnableToSpawn.Contains(unitId3)) unitId3 = int.MaxValue;
        if (_unitShotIdsUnableToSpawn.Contains(unitId4)) unitId4 = int.MaxValue;
    }

	/// <summary>
	/// Drops ids that NotSpawnLocally recorded more than 20 seconds ago; an id recorded at time 100
	/// goes on the first call after time 120. The keys are gathered first because a dictionary
	/// can't change while it is being enumerated.
	/// </summary>
	private void CleanupNonSpawnedUnits ()
	{
        float curTime = UnityEngine.Time.time  - 20f;
        Dictionary<int, float>.Enumerator tempEnum = m_nonSpawnedUnits.GetEnumerator();
        m_tempCleanupUnits.Clear();
        while(tempEnum.MoveNext())
        {
            if (tempEnum.Current.Value < curTime)
            {
                m_tempCleanupUnits.Add(tempEnum.Current.Key);
            }
        }
        for (int i = 0; i < m_tempCleanupUnits.Count; ++i)
        {
            m_nonSpawnedUnits.Remove(m_tempCleanupUnits[i]);
        }
	}

    /// <summary>
    /// A pure server skips local instances of prefabs whose Entity sets extrapolateForLifetime;
    /// every other case spawns. The answer is cached per prefab, so IsPureServer at the first call
    /// decides it for that prefab. The prefab must have an Entity component.
    /// </summary>
    private bool ShouldSpawnUnitLocally(GameObject prefab)
    {
        bool temp;
        if (!m_shouldSpawnLocallyCache.TryGetValue(prefab, out temp))
        {
            var extrapolateForLifetime = prefab.GetComponent<Entity>().extrapolateForLifetime;
            temp = !(IsPureServer && extrapolateForLifetime);
            m_shouldSpawnLocallyCache[prefab] = temp;
        }
        return temp;
    }

    /// <summary>
    /// Dictionary.Add throws if the id is already recorded; the ids passed here come straight from
    /// the allocator.
    /// </summary>
    private void NotSpawnLocally(int shortId)
    {
        m_nonSpawnedUnits.Add(shortId, Time.time);
    }

    private Dictionary<GameObject, bool> m_shouldSpawnLocallyCache = new Dictionary<GameObject, bool>();
    private Dictionary<int, float> m_nonSpawnedUnits = new Dictionary<int, float>();
    private List<int> m_tempCleanupUnits = new List<int>();

    /// <summary>
    /// Creates the entity on this peer, with the local peer as send target.
    /// </summary>
    public GameObject CreateEntity (string templateName, Vector3 pos, float speed, float rotation, PeerId playerAuthority, Team team, UnitReference owningRef, ArtReplacementConfig artReplacement, NetBuffer entOptions=null, bool isPlayer=false, Entity parent=null)
	{
        return CreateEntity(templateName, pos, speed, rotation, playerAuthority, team, false, Peer.Id, owningRef, artReplacement, entOptions, isPlayer, parent);
	}

    /// <summary>
    /// Server-side creation that is shown to sendTarget alone, with no owning reference.
    /// </summary>
    public GameObject SingleClientCreateEntity(string templateName, Vector3 pos, float speed, float rotation, PeerId playerAuthority, Team team, PeerId sendTarget, ArtReplacementConfig artReplacement, NetBuffer entOptions = null)
	{
		return CreateEntity(templateName, pos, speed, rotation, playerAuthority, team, true, sendTarget, NO_UNIT_REF, artReplacement, entOptions);
	}

    private GameObject CreateEntity(string templateName, Vector3 pos, float speed, float rotation, PeerId playerAuthority, Team team, bool sendToSinglePlayer, PeerId sendTarget, UnitReference owningRef, ArtReplacementConfig artReplacement, NetBuffer entOptions=null, bool isPlayer=false, Entity parent =null)
	{

		var prefab = GlobalPrefabContainer.Instance.getPrefabByName(templateName);

		return CreateEntityWithPrefab (prefab, templateName, pos, speed, rotation, playerAuthority, team, sendToSinglePlayer, sendTarget, owningRef, artReplacement, entOptions, isPlayer, parent);

	}

    /// <summary>
    /// Makes a new entity here and announces it. A null prefab falls back to the player plane or
    /// the generic prefab. It allocates a short id, builds the initial fields and spawns locally
    /// unless a pure server skips it. Then it hides the entity from all but one peer, makes a
    /// player plane visible at every distance, or, on a non-server, sends ServerCreateUnit. Returns
    /// null when the local spawn fails or nothing was spawned.
    /// </summary>
    public GameObject CreateEntityWithPrefab(GameObject prefab, string templateName, Vector3 pos, float speed,
        float rotation, PeerId playerAuthority, Team team, bool sendToSinglePlayer, PeerId sendTarget,
        UnitReference owningRef, ArtReplacementConfig artReplacement, NetBuffer entOptions = null, bool isPlayer = false, Entity parent = null)
    {
        int prefabIndex = 0;
        if (prefab == null)
        {
            if (isPlayer)
            {
                prefab = GlobalPrefabContainer.Instance.prefabTable[GlobalPrefabContainer.Instance.playerPlanePrefabIndex];
                prefabIndex = GlobalPrefabContainer.Instance.playerPlanePrefabIndex;
            }
            else
            {
                prefab = GlobalPrefabContainer.Instance.prefabTable[GlobalPrefabContainer.Instance.genericPrefabIndex];
                prefabIndex = GlobalPrefabContainer.Instance.genericPrefabIndex;
            }
        }
        else
        {
            prefabIndex = GlobalPrefabContainer.Instance.getPrefabIndexByGameObject(prefab);
        }

        var shortId = shortIdSystem.Allocate();

        // Negative speeds are raised to zero.
        var speedToUse = Mathf.Max(0.0f, speed); //le me never travel backwards
        // Rotation is in degrees about -Z, applied to +Y: rotation 0 points along +Y, and rotation
        // 90 with speed 10 gives a velocity of (10, 0, 0).
        var initVelocity = Quaternion.AngleAxis(rotation, Vector3.back) * Vector3.up * speedToUse;


        var templateHash = SBConfig.Instance.GetTemplateHash(templateName);

        // These pooled fields go back to the pool on every path: after a failed spawn, after a
        // successful one, or at the end.
        var fields = FieldUpdate.Get();
        fields.ApplyPosition(pos);
        fields.ApplyVelocity(initVelocity);
        fields.ApplyRotation(rotation);
        fields.ApplyAim(rotation);

        // Stamped with this peer's game time; receivers compare it against their chosen server
        // time.
        var spawnTime = Peer.TimeSync.GameTime;

        Entity en = null;
        GameObject go = null;

        if (ShouldSpawnUnitLocally(prefab))
        {

            //this takes a ref out on Fields
            go = _spawnLocally(prefabIndex, templateName, shortId, playerAuthority, team, entOptions, fields, spawnTime, false, owningRef, artReplacement);
            if (go == null)
            {
                FieldUpdate.Put(fields);
                Jot.Error("Error spawning prefab index", prefabIndex, "shortId", shortId, "template", templateName);
                return null;//!!!
            }

            en = go.GetComponent<Entity>();
            FieldUpdate.Put(fields); //the ref we took coming in

            if (en == null)
            {
                Jot.Error("Error spawning prefab index", prefabIndex, "shortId", shortId, "template", templateName);
                return null;//!!!
            }

            // The spawned entity's full state replaces the initial fields for the outgoing
            // message, with the rotation applied again.
            fields = en.GetFullFields();
            fields.ApplyRotation(rotation);
        }
        else
        {
            NotSpawnLocally(shortId);
        }

        if (IsLoggingCreation)
        {
            LogNetwork("CreateEntity", ShortIdExtensions.ShortIdExtensions.DumpId(shortId), templateName, "at", spawnTime, "fields", fields);
        }

        if (sendToSinglePlayer)
        {
            AssertServer();
            if (en != null)
                en.SetHideFromAllBut(sendTarget);
        }
	    else if (isPlayer)
	    {
            AssertServer();
            en.descriptor.isVisibleAtAllDistances = true; //special case, player planes are always visible :/
	    }
        else if (!IsServer)
        {
            // A non-server announces the entity to the server under the same short id; a server
            // puts its own entities into pvs inside _spawnLocally instead. A null art replacement
            // is sent as 0.
            Peer.SendToServer(ChannelIndex.UnitCreation,
                GeneratedDispatcher.Pack_ServerCreateUnit(prefabIndex, templateHash, shortId,
                    playerAuthority, team.teamIndex,
                    entOptions, fields, spawnTime, artReplacement == null ? (short) 0 : artReplacement.netIdShort));
        }

        FieldUpdate.Put(fields);

        return go;
    }

	/// <summary>
	/// Takes a pooled buffer three bytes larger than the string's length and writes the string into
	/// it.
	/// </summary>
	public static NetBuffer NetBufferFromString(string s)
	{
		var buf = NetBufferCopperSerializer.Pool.Get(s.Length + 3);
		buf.Write(s);
		return buf;
	}

	/// <summary>
	/// Converts a peer's timestamp to local time, then adds half that peer's ping and a fixed 4/60
	/// s. A local time of 10.0 with a 0.1 s ping gives 10.0 + 0.05 + 0.0667 ≈ 10.117.
	/// </summary>
	public float AdjustTimeForPeer(float peerTime, Copper.PeerId peer)
	{
		return (float)(Peer.TimeSync.LocalTime(peer, peerTime) + Peer.TimeSync.PeerPing(peer)/2.0) + (4.0f/60.0f);
	}
	
	/// <summary>
	/// A server queues the fire for every peer whose viewpoint can see the firer; other roles send
	/// it to the server. A client, or any peer firing for the green team, then plays the fire
	/// locally as locally triggered.
	/// </summary>
	public void SendGunFire (GunFireSpec spec, Team bulletTeam)
	{

	    if (IsServer)
	    {
	        SendGunFireToPlayersThatCanSeeIt(spec.ownerId, PeerId.None, spec);
	    }

	    else
        {
            Peer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_GunFire(spec));
        }        
	    
		var spawnLocally = false;
		
        if (IsClient || (bulletTeam == Team.greenTeam))
		{
			GunFireImpl(spec, Peer.Id, true, GunWielder.BulletSpawnAsBulletScripts);
		}
		else if (spawnLocally)
		{
			// auditing
			GunFireImpl(spec, Peer.Id, true, GunWielder.BulletSpawnForAudit);
		}
	}

    /// <summary>
    /// Picks receivers by distance around pos rather than by pvs visibility; QueueGunFireSpec drops
    /// fires for peers that have no batch entry.
    /// </summary>
    private void SendGunFireToNearbyPlayers(Vector3 pos, PeerId except, GunFireSpec spec)
    {
        s_tmpNearbyPeers.Clear();
        GetNearbyPlayers(s_tmpNearbyPeers, pos, exceptPlayer: except);
        foreach (var id in s_tmpNearbyPeers)
        {
            QueueGunFireSpec(id, spec);
        }
    }

    /// <summary>
    /// Picks receivers by pvs visibility of the firing entity and skips the except peer.
    /// </summary>
    private void SendGunFireToPlayersThatCanSeeIt(int firerShortId, PeerId except, GunFireSpec spec)
    {
        s_tmpNearbyPeers.Clear();
        pvs.GetViewpointsThatCanSeeEntity(firerShortId, ref s_tmpNearbyPeers, except);
        foreach (var pid in s_tmpNearbyPeers)
        {
            QueueGunFireSpec(pid, spec);
        }
    }

	/// <summary>
	/// Plays a fire through the owning unit's gun wielder. A unit that died recently can still fire
	/// from its stored gun mounts, team and template, so fires that arrive just after a death still
	/// play. With no record at all, the fire is dropped and logged.
	/// </summary>
	public void GunFireImpl (GunFireSpec spec, PeerId authority, bool isLocallyTriggered, GunWielder.BulletSpawnCallback bulletSpawnCallback)
	{
		var unitScript = _lookupUnitNoRequest(spec.ownerId);
		if (unitScript == null)
		{
		    NetworkUnitRecord nur;
		    if (_recentlyDeceasedUnits.TryGetValue(spec.ownerId, out nur))
		    {
		        LogNetwork("Using deceased unit to fire guns", spec.ownerId, nur.templateName);
                GunWielder.useGunFireSpec(this, authority, spec, isLocallyTriggered, nur.gunMounts, nur.team, null, nur.templateName, bulletSpawnCallback);
            }
            else
		    {
		        LogNetwork("No unit found firing gun:", spec);
		    }
			return;
		}

		// The cast expects every live owner of a gun fire to be a GunWielder.
		var gunWielder = (GunWielder)unitScript;
		gunWielder.useGunFireSpec(authority, spec, isLocallyTriggered, bulletSpawnCallback);
	}

    
	public string GetScenario ()
    {
        return gameConfig.Scenario;
	}

	public void QueueKillUnit (int shortId, GameObject victim, KillInfo killInfo, float killTime)
	{

        // A second kill for an id that is already queued is ignored; the first kill's time and
        // reason stand.
        if (m_killSet.Contains(shortId))
        {
            return;
        }

		var queueElem = KillUnitStruct.Get();
		queueElem.shortId = shortId;
		queueElem.victim = victim;
		queueElem.killInfo = killInfo;
		queueElem.time = killTime;
		
		m_killUnitQueue.Add(queueElem);

        m_killSet.Add(shortId);
	}
	
	/// <summary>
	/// Used when a spawn arrives for an id that is still waiting to be killed, so the old kill
	/// can't remove the new unit.
	/// </summary>
	private void CancelQueuedKillUnit (int shortId)
	{
	    if (!m_killSet.Contains(shortId))
	    {
	        return;
	    }

        m_killSet.Remove(shortId);

		var count = m_killUnitQueue.Count;

		for (var i = 0; i < count; ++i)
		{
			if (m_killUnitQueue[i].shortId == shortId)
			{
				m_killUnitQueue.RemoveAt(i);
				break;
			}
		}
	}

	/// <summary>
	/// Removes a unit right away. Its buffered updates are dropped, quest guidance for a player's
	/// plane is cleared, pvs forgets it when this peer is server or owner, despawn events fire, and
	/// the updater unregisters it. Kill then runs, and the record moves to _recentlyDeceasedUnits
	/// with its last pose and gun mounts before the object goes back to the Units pool. A victim
	/// object with no known entity is only despawned.
	/// </summary>
	public void LocalKillUnit (int shortId, GameObject victim, KillInfo killInfo)
	{
	    var so = _lookupUnitNoRequest(shortId);
		m_unitUpdates.Remove(shortId);
		if (SBConfig.Instance.GetGlobalConfig().questGuidanceEnabled)
		{
		    // The victim object is used only when the short id is no longer known.
		    var victimTarget = so == null ? victim : so.gameObject;
		    if (victimTarget != null)
		    {
		        var us = victimTarget.GetComponent<UnitScript>();
		        if (us != null && us.team == Team.playerTeam && !us.IsMirror)
		        {
		            var pid = PeerIdFromUnitScript(us);
		            if (pid != PeerId.None)
		            {
		                var target = GameServer.Instance.GetQuestGuidanceTarget(pid);
                        GameServer.Instance.ClearQuestGuidanceTargetForPlayer(target, pid);
		            }
		        }
		    }
		}

		if (so != null)
		{
		    if (Peer != null && (so.playerAuthority == Peer.Id || IsServer))
		    {
                // The same condition as the AddEntity call in _spawnLocally; the kill struct
                // carries the game time and reason.
                pvs.RemoveEntity(so.descriptor, new EntityKillStruct(Peer.TimeSync.GameTime, shortId, killInfo));
		    }
			
			// The non-unit event also fires for a unit when no one listens to UnitDespawned;
			// _spawnLocally's spawn events follow the same rule.
			var us = so as UnitScript;
			if (us != null && UnitDespawned != null)
			{
				UnitDespawned(us);
			}
			else if (NonUnitDespawned != null)
			{
				NonUnitDespawned(so);
			}
			
			updater.UnregisterEntity(so);
			
			var isPlayer = IsClient && so.team == Team.playerTeam && so == UnitScript.localPlayerUnitScript;
			if (isPlayer)
			{
				GameClient.Instance.OnPlayerPlaneDied(so.shortId, killInfo.killReason);
			}
			
			if (IsLoggingCreation)
			{
				LogNetwork("LocalKillUnit", ShortIdExtensions.ShortIdExtensions.DumpId(shortId), so,
					killInfo.killReason, so.transform.position);
			}
			
			
			
			try
			{
				// A failing Kill is logged, and the bookkeeping below still runs.
				so.Kill(killInfo);
			}
			catch (Exception e)
			{
                Jot.Error("Error killing unit", shortId, so, e);
			}	
			
			
			// Indexing directly is fine here because so came from this dictionary a few lines
			// above.
			var unitRecord = _knownUnits[shortId];
			unitRecord.isDead = true;
			unitRecord.position = so.currentPos;
			unitRecord.rotation = so.currentRotation;
			unitRecord.templateName = so.templateName;
			unitRecord.SetGunMounts(so.GetGunMounts());
			// Entity and object are cleared, so the stored record no longer points into the pool.
			unitRecord.entity = null;
			unitRecord.gameObject = null;
			
			_recentlyDeceasedUnits[shortId] = unitRecord;
			_knownUnits.Remove(shortId);


            //reactivate if it got deactivated
            if (!so.IsObjectActive)
			{
                so.gameObject.SetActive(true);
			}

			// The same Units pool that _spawnLocally draws from.
			PoolManager.Pools["Units"].Despawn(so.transform);
		}
		else if (victim != null)
		{
            if (!victim.activeInHierarchy)
			{
				victim.SetActive(true);
			}
			
			PoolManager.Pools["Units"].Despawn(victim.transform);
		}
	}

	// This is bad except on the server, because with a client the lookup
	// will revive something that's dead
	public Entity _lookupUnitNoRequest (int shortId)
	{
		// Reads live records only; a dead unit's id returns null, whereas GetUnitRecord with
		// includeDeceased would find it.
		NetworkUnitRecord nur;
		if (_knownUnits.TryGetValue(shortId, out nur))
		{
			return nur.entity;
		}

		return null;
	}

    /// <summary>
    /// Records of killed units, used for late gun fires, damage attribution and quiet handling of
    /// ids that are unknown. ClearRecentlyDeceased drops each entry about 30 to 60 seconds after it
    /// arrives.
    /// </summary>
    private Dictionary<int, NetworkUnitRecord> _recentlyDeceasedUnits;
    /// <summary>
    /// Seconds built up toward the next outgoing update tick.
    /// </summary>
    private float m_timeSinceLastOutgoing;

    /// <summary>
    /// Ids listed by the previous ClearRecentlyDeceased pass, to be removed on the next pass.
    /// </summary>
    private List<int> s_tmpRecentlyDeceasedToClear = new List<int>();

    public NetworkUnitRecord GetUnitRecord(int shortId, bool includeDeceased=false)
    {
        NetworkUnitRecord nur;
        if(_knownUnits.TryGetValue(shortId, out nur))
        {
            return nur;
        }

        if (includeDeceased)
        {
            if (_recentlyDeceasedUnits.TryGetValue(shortId, out nur))
            {
                return nur;
            }
        }

        return null;
    }

    /// <summary>
    /// True when the entity is restricted to a single viewpoint other than this player's;
    /// PeerId.None means no restriction.
    /// </summary>
    private bool ShouldHideFromClient(Entity so, PeerId player)
    {
        var result = so.descriptor.isVisibleOnlyToViewpoint != PeerId.None && so.descriptor.isVisibleOnlyToViewpoint != player;
        return result;
    }

    private bool IsLocalServerClient(Tup<PeerId, GameObject> idAndUnit)
    {
        return false;
    }

    /// <summary>
    /// For every viewpoint, moves pending removals, then updates, then additions, under per-step
    /// byte budgets of 200, 900 and 400.
    /// </summary>
    private void SendOutEntityUpdates(float dt)
    {
        if (SBConfig.Instance.GetGlobalConfig().debugShowPVS) pvs.DebugDraw();
        bool showUpdates = SBConfig.Instance.GetGlobalConfig().debugShowMeteredUpdates;
        var now = Time.fixedTime;
        // With dt 0.1 and a frame delta of 0.02, now is 0.08 s past fixedTime.
        now += dt - Time.deltaTime; //correction to get now from back in time for this to start from a reasonable time
        var ae = Viewpoints.GetEnumerator();
        while (ae.MoveNext())
        {
            var vp = ae.Current.Value;
            vp.MeteredUpdates.maxRemoveBytes = 200;
            vp.MeteredUpdates.maxUpdateBytes = 900;
            vp.MeteredUpdates.maxAddBytes = 400;
            vp.MeteredUpdates.ProgressRemoves(now);
            vp.MeteredUpdates.ProgressUpdates(now);
            vp.MeteredUpdates.ProgressAdds(now);
            if (showUpdates) vp.MeteredUpdates.DebugDraw(now);
        }
    }
	
	public void CreateNetTrafficLog(string filename)
	{
	}
	
	private void FlushNetworkLog()
	{
		if (netTrafficLog != null)
		{
			netTrafficLog.Flush();
		}
	}
	
	public bool IsNetworkLogging ()
	{
        return false;
	}

    /// <summary>
    /// Delta requests and replies are left out of the message log; LogMessageRecv does the same.
    /// </summary>
    public void LogMessageSent(String name, int bytes, PeerId recipient)
    {
        if (IsLoggingMessages)
        {
            if (name == "ReplyDelta" || name == "RequestDelta")
            {
                return;
            }

            LogNetwork("MSG OUT", Time.time, name, recipient, bytes);
        }
    }

    public void LogMessageRecv(String name, int bytes, PeerId sender)
    {
        if (IsLoggingMessages)
        {
            if (name == "ReplyDelta" || name == "RequestDelta")
            {
                return;
            }

            LogNetwork("MSG RCV", Time.time, name, sender, bytes);
        }
    }
	
	/// <summary>
	/// Sends the exception to the error tracker, tagged with the sender and message size.
	/// </summary>
	public void MessageRecvError(int bytes, PeerId sender, Exception e)
	{
		ErrorTrackingIntegration.HandleException(e, string.Format("sender={0}, bytes={1}", sender, bytes));
	}

	/// <summary>
	/// Returns default(UpdatePair) when no updates were buffered for the id.
	/// </summary>
	public UpdatePair GetLatestUpdatePair (int shortId)
	{
		var result = m_unitUpdates.GetDefault<int, UnitUpdateCollection>(shortId);
		if (result == null)
		{
			return default(UpdatePair);
		}

		return result.GetLatest();
	}

	// Func returning nulll if not found
	public BulletScript LookupBullet (BulletId bulletId)
	{
		BulletScript result = null;
		m_bullets.TryGetValue(bulletId, out result);
		return result;
	}

	/// <summary>
	/// A player's bullet hit a unit, or an enemy's bullet hit the player's plane. A unit the server
	/// runs takes the damage here, by the bullet's rules (its multiple carries the damage boost);
	/// a player's plane has taken it on its own client. The other players near the target see the
	/// hit, and those that see the shooter lose the bullet.
	/// </summary>
	[Message(MessageSemantic.Reliable)]
	public void ServerReportBulletHit (BulletId bulletId, int targetId, byte multiple, float damage, EffectType effect, float effectAmount, float effectTime, float effectDamage, int owningUnitId, KillInfo killInfo, bool shouldKillBullet, float clientFixedTime, float clientChosenServerTime, MessageInfo info)
	{
		AssertServer();
		var target = _lookupUnitNoRequest(targetId) as UnitScript;
		// Damage reaches only a target this server runs that isn't already dying; multiple scales
		// it, so damage 12 with multiple 2 applies 24.
		if (target != null && target.isAuthoritative() && !target.isDeathRequested)
		{
			BulletScript.LocalApplyBulletDamage(target, damage * multiple, owningUnitId, effect, effectAmount, effectTime, effectDamage);
		}
		if (target != null)
		{
			// The reporting peer is left out of both sends.
			SendToNearbyPlayers(ChannelIndex.BaseReliable, target.transform.position, info.SenderId, GeneratedDispatcher.Pack_ClientShowDamage(killInfo, GetServerGameTime()));
		}
		if (shouldKillBullet)
		{
			SendToPlayersThatCanSeeEntity(ChannelIndex.BaseReliable, owningUnitId, GeneratedDispatcher.Pack_ClientKillBullet(bulletId, killInfo, GetServerGameTime()), info.SenderId);
		}
	}
	
	public void ReportBulletHit(BulletId bulletId, int targetId, int multiple, float damage, EffectType effect, float effectAmount, float effectTime, float effectDamage, int owningUnitId, KillInfo killInfo, bool shouldKillBullet, float clientFixedTime, float clientChosenServerTime)
	{
		// The multiple is narrowed to a byte, so only values from 0 to 255 arrive unchanged.
		Peer.SendToServer(ChannelIndex.UnitCreation, GeneratedDispatcher.Pack_ServerReportBulletHit(bulletId, targetId, (byte)multiple, damage, effect, effectAmount, effectTime, effectDamage, owningUnitId, killInfo, shouldKillBullet, clientFixedTime, clientChosenServerTime));
	}
	
	/// <summary>
	/// Takes an entity from the Units pool and registers it: _knownUnits, pvs on server or owner,
	/// its unit reference, the updater and the tag index. A duplicate short id throws. A bad prefab
	/// index, an empty table slot, a unit without a template name, or a referenced spawn without a
	/// unit or config returns null; the last two cases also record the id as unable to spawn.
	/// </summary>
	private GameObject _spawnLocally (int prefabId, string templateName,
	                                  int shortId, PeerId playerAuthority, Team team,
                                      NetBuffer entOptions, FieldUpdate fields,
	                                   float spawnTime, bool isRemotelySpawned, UnitReference optionalReference, ArtReplacementConfig artReplacement)
	{
		if (_knownUnits.ContainsKey(shortId))
		{
			throw new ArgumentException("Duplicate shortId " + shortId + " for " + templateName);
		}
		
		if (prefabId >= GlobalPrefabContainer.Instance.prefabTable.Length)
		{
			Jot.Error("Prefab id exceeds prefab table length " + prefabId + " " + GlobalPrefabContainer.Instance.prefabTable.Length + " template " + templateName);
			return null;
		}
		
		var prefab = GlobalPrefabContainer.Instance.prefabTable[prefabId];
		if (prefab==null)
		{
			Jot.Error("No prefab table entry " + prefabId + ", spawnLocally failed for " + templateName);
			return null;
		}

        var spawned = PoolManager.Pools["Units"].Spawn(prefab.transform, fields.fieldPosition.XYZ(),
			 Quaternion.AngleAxis(fields.fieldRotation, Vector3.back));
		spawned.SetParent(null, false);
		var go = spawned.gameObject;
		
		var en = go.GetComponent<Entity>();
		var unit = en as UnitScript;

        // A unit needs a template name; the id is recorded so ClearBrokenShortIds can filter it
        // out of queries.
        if (unit != null && string.IsNullOrEmpty(templateName))
        {
            _unitShotIdsUnableToSpawn.Add(shortId);
            Jot.Error("Spawn with a missing templateName for prefab id", prefabId, "shortid", shortId);
            return null;
        }
		

		if (optionalReference != null)
		{
		    // With an owning reference, the object must be a unit and its template must have a
		    // unit config.
		    if (unit == null || SBConfig.Instance.GetUnitConfig(templateName) == null)
		    {
                _unitShotIdsUnableToSpawn.Add(shortId);
				Jot.Error("Spawn with a missing unit for prefabId", prefabId, "shortId", shortId, "template", templateName);
				return null;
			}
		}
		
		en.templateName = templateName;
		en.playerAuthority = playerAuthority;
		en.team = team;

		// Fill in short ID mapping.
		en.shortId = shortId;


        en.currentRotation = fields.fieldRotation;

        en.bucket = gameBase.Bucket;
        en.gameBase = gameBase;

        // The record exists before InitDescriptor and Init run, so lookups by short id made from
        // inside them find it.
        _knownUnits[shortId] = new NetworkUnitRecord(prefabId, shortId, en, playerAuthority, team, spawnTime);

        en.InitDescriptor();

        // The server tracks every entity in pvs; other peers track only the entities they own.
        if (IsServer || en.playerAuthority == Peer.Id)
        {
            pvs.AddEntity(en.descriptor);
        }

        var p = new EntityParams {Flags = EntityFlagExtensions.DefaultFlags(en.gameBase)};

        // Options are kept on the entity and applied; with none, the entity applies its
        // empty-options setup.
        if (entOptions != null) {

            en._entOptions = entOptions;
            en.ApplyEntOptions();
		}
		else {
            en._entOptions = null;
            en.ApplyEmptyEntOptions();
		}

        // The unit always ends up adopted by a reference: the one passed in, its existing one, or
        // a new one built from its current state.
        if (optionalReference != null)
        {
            optionalReference.AdoptInstance(unit);
        }
        else if (unit != null)
        {
            if (unit.Reference == null)
            {
                var reference = new UnitReference(unit.gameBase, unit.templateName, entOptions, unit.transform.position, 0.0f, null, null, prefab);
                reference.AdoptInstance(unit);
            }
            else
            {
                unit.Reference.AdoptInstance(unit);
            }
        }

        en.SetArtReplacement(artReplacement);
        // A local spawn starts at its spawn time. A remote spawn is advanced by how far
        // chosenServerTime is past the spawn time: spawned at 10.0 and seen at 10.25, it starts
        // 0.25 s in. A non-authoritative remote entity also gets the spawn fields as its first
        // buffered update and is updated at once.
        if (!isRemotelySpawned)
        {
            en.Establish(fields, spawnTime, 0.0f);
            go.BroadcastMessage("Init", p);
        }
        else
        {
            en.Establish(fields, spawnTime, (float)(chosenServerTime - spawnTime));
            go.BroadcastMessage("Init", p);

            if (!en.isAuthoritative())
            {
                GetUpdateCollection(shortId).Add(spawnTime, fields);
            }
            updateUnit(shortId, chosenServerTime);
        }

        // The local player's plane is the player prefab, owned by this peer, on a client.
        var isPlayerPlane = prefabId == GlobalPrefabContainer.Instance.playerPlanePrefabIndex &&
                            playerAuthority == Peer.Id && IsClient;

        if (isPlayerPlane) //local player plane
        {
            unit.isLocalPlayerPlane = true;
            unit.SetupPlayerUnitController();
            GameClient.Instance.OnPlayerPlaneCreated(unit);
        }
        else if (unit != null)
        {
            unit.SetupNonLocal();
            if (en.team.isEnemy(Team.playerTeam))
            {
                unit.SetupEnemy();
            }
        }

        if (unit != null && UnitSpawned != null)
        {
            UnitSpawned(unit);
        }
        else if (NonUnitSpawned != null)
        {
            NonUnitSpawned(en);
        }

        // Authoritative entities go into updater schedule 0, all others into schedule 1.
        var scheduler1 = en.isAuthoritative() ? 0 : 1;

        updater.RegisterEntity(en, (EntityUpdater.Type)scheduler1);

        en.AddSelfToTagIndex();

        en.OnSpawnFinished();


		// Stopwatches are shared by every entity with the same template name.
		en.StopWatchSAuthorativesTotal = stopWatchSAuthorativesCollectionTotal.Get( templateName );
		en.StopWatchSAuthorativesMax = stopWatchSAuthorativesCollectionMax.Get( templateName );

        return go;
	}

	public void SpawnBulletForAudit (
		bool isRemotelySpawned,
		BulletParameters bulletParams, EntityBucket bucket, GameBase gameBase
	) {
		if (bucket == EntityBucket.Server)
		{
			var gameServer = gameBase as GameServer;
		}
	}
	
	
	/// <summary>
	/// Registers a bullet by id and sets its Expended callback, so an expended bullet goes through
	/// the kill queue. A duplicate id is refused with a warning and returns null.
	/// </summary>
	public BulletScript SpawnBullet (
		bool isRemotelySpawned,
		BulletParameters bulletParams, EntityBucket bucket, GameBase gameBase
	)
	{
	    if (m_bullets.ContainsKey(bulletParams.id))
		{
		    Jot.Warn("Duplicate bullet id " + bulletParams.id + " " + bulletParams + " for " +
		              bulletParams.gmi.bulletConfig.name + " conflicting with " + m_bullets[bulletParams.id]);
			return null;
		}

	    var bulletScript = SpawnOrphanedBullet(isRemotelySpawned, bulletParams, bucket, gameBase);
        bulletScript.Expended = QueueKillBullet;
        
		m_bullets[bulletParams.id] = bulletScript;
		return bulletScript;
	}
	
	/// <summary>
	/// Takes a bullet from the pool and sets it up without adding it to m_bullets, so
	/// ExtrapolateBullets and LocalKillBullet never see it.
	/// </summary>
	public BulletScript SpawnOrphanedBullet (
		bool isRemotelySpawned,
		BulletParameters bulletParams, EntityBucket bucket, GameBase gameBase
		) {
		// Allocate Bullet
		var newBullet = bulletPool.Spawn();
        newBullet.position = bulletParams.startPosition;
        newBullet.rotation = Quaternion.AngleAxis(bulletParams.rotation, Vector3.back);
        newBullet.SetParent(null, false);

        var bulletScript = newBullet.GetComponent<BulletScript>();
		
		// A remote bullet is advanced by chosenServerTime minus its spawn time; a local bullet
		// starts at zero.
		var timewarp = 0f;
		if (isRemotelySpawned)
		{
			// Spawn it immediately, with the go take it's existing position.
            timewarp = (float)(chosenServerTime - bulletParams.spawnTime);
		}
		
		
		bulletScript.EstablishParameters(bulletParams, timewarp, bucket, gameBase);
        return bulletScript;
    }
	
	/// <summary>
	/// Creates a buffer on first use, so an update for an id that has not spawned yet still gets
	/// one. LocalKillUnit or LocalReset removes it.
	/// </summary>
	private UnitUpdateCollection GetUpdateCollection(int shortId)
	{
		UnitUpdateCollection result;
		if (!m_unitUpdates.TryGetValue(shortId, out result))
		{
			result = new UnitUpdateCollection(this, shortId);
			m_unitUpdates[shortId] = result;
		}

		return result;
	}

    /// <summary>
    /// A time of 0 means the kill runs at the chosen server time; the killer is this peer, or None
    /// when there is no peer.
    /// </summary>
    public void QueueKillBullet(BulletId bulletId, KillInfo killInfo)
    {
        QueueKillBullet(bulletId, killInfo, 0, Peer == null ? PeerId.None : Peer.Id);
    }

    public void QueueKillBullet(BulletId bulletId, KillInfo killInfo, float time, PeerId killingPeer)
    {

        //we end up in here a bunch, i guess it means the bullet got destroyed before
        if (!m_killBulletSet.Add(bulletId))
        {
            return;
        }

        var queueElem = KillBulletStruct.Get();
        queueElem.bulletId = bulletId;
        queueElem.killInfo = killInfo;
        queueElem.killingPeerId = killingPeer;
        // Exactly zero is replaced by the current chosen server time, so the kill is due on the
        // next KillBulletFromQueue.
        queueElem.time = time == 0 ? (float)chosenServerTime : time;

        m_killBulletQueue.Add(queueElem);
    }

    /// <summary>
    /// Unknown ids are ignored; a bullet is forgotten only when its Kill returns true.
    /// </summary>
    private void LocalKillBullet(BulletId bulletId, KillInfo killInfo)
	{
		var bulletScript = m_bullets.GetDefault(bulletId);
		if (bulletScript == null)
		{
			return;
		}
		
		if (IsLoggingCreation)
		{
			LogNetwork("LocalKillBullet", bulletId, bulletScript, killInfo.killReason, bulletScript.transform.position);
		}
		
		if (bulletScript.Kill(killInfo)) {
			LocalForgetBullet (bulletScript);
		}
	}
	
	/// <summary>
	/// Cleans the bullet up and returns it to the pool right away, but leaves its m_bullets entry
	/// for ProcessRemovedBullets. A second forget of the same id within one step logs a warning.
	/// </summary>
	public void LocalForgetBullet (BulletScript bullet)
	{
		if (m_tmpBulletsToRemove.Contains (bullet.bulletId) )
		{
			Jot.Warn("Forgetting the same bullet twice during the same frame!", bullet.bulletId);
		}
		m_tmpBulletsToRemove.Add (bullet.bulletId);
		bullet.CleanUp();

		bulletPool.Despawn(bullet.transform);
	}
	
	/// <summary>
	/// Ids waiting to leave m_bullets after the current extrapolation pass.
	/// </summary>
	private List<BulletId> m_tmpBulletsToRemove = new List<BulletId>(100);
	
	private void QueueGunFireSpec(PeerId peer, GunFireSpec spec)
	{
		List<GunFireSpec> specs;
		if (! batchedGunFires.TryGetValue(peer, out specs))
		{
			return;
		}
		
		specs.Add(spec);
	}
	
	/// <summary>
	/// Sends one GunFireBatch message to each connected peer with pending fires, then clears the
	/// list for reuse; peers with nothing pending get no message.
	/// </summary>
	private void SendAllBatchedGunFires ()
	{
		// Send gun fires
		if (Peer != null)
		{
			foreach (var peerToExclude in Peer.GetConnectedPeers())
			{
				List<GunFireSpec> specs;
				if (! batchedGunFires.TryGetValue(peerToExclude, out specs))
				{
					continue;
				}
				
				if (specs.Count == 0)
				{
					continue;
				}
				
				Peer.SendToPeer(peerToExclude, ChannelIndex.GunFire, GeneratedDispatcher.Pack_GunFireBatch(specs));
                specs.Clear();
            }
        }
    }

    public bool IsLocallyOwned(Entity e)
    {
        if (Peer == null)
            return false;
        
        return Peer.Id == e.playerAuthority;
    }

    public float GetServerGameTime()
    {
        return (float)chosenServerTime;
    }

    /// <summary>
    /// Passes every id that has buffered updates through updateUnit at the current chosen server
    /// time.
    /// </summary>
    private void ApplyUnitUpdates ()
    {
        var keys = m_unitUpdates.Keys;
		foreach (var key in keys)
		{
            updateUnit(key, chosenServerTime);
		}
    }

    private void ExtrapolateBullets (float elapsed )
    {
        foreach (var kvp in m_bullets)
        {
            var bullet = kvp.Value;

            bullet.Extrapolate(chosenServerTime, elapsed);
        }
        
        // Bullets killed during the loop above leave m_bullets here, after iteration has finished.
        ProcessRemovedBullets();
    }

	// These need to be removed outside of the bullets extrapolation because
	// there's an ordering problem where extrapolating eagle beam can cause
	// a modifier to be removed, and if its removed while extrapolating
	// bullets the extrapolation iterator will break.  This is the simplest fix.
	private void ProcessRemovedBullets ()
	{
		var numToRemove = m_tmpBulletsToRemove.Count;
		for (var j = 0; j < numToRemove; ++j)
		{
			m_bullets.Remove(m_tmpBulletsToRemove[j]);
		}
		m_tmpBulletsToRemove.Clear();
	}
    
    /// <summary>
    /// Applies buffered network state to an entity this peer does not own. A server takes the
    /// newest update as it is. A client brackets the chosen time: with both pairs valid it
    /// interpolates cubically, with only target it extrapolates from the last sender time, and with
    /// only latestReceived it uses a copy. Player entities on a client are then smoothed. Every
    /// pooled field set taken here is put back.
    /// </summary>
    private void updateUnit(int shortId, double chosenServerTime)
    {
        var debugFieldsForExtrapolation = false;
        Entity so = null;

        if (IsServer)
        {
            NetworkUnitRecord nur;
            if (_knownUnits.TryGetValue(shortId, out nur))
            {
                so = nur.entity;
            }
        }
        else
        {
            so = _lookupUnitNoRequest(shortId);
        }

        if (so == null)
        {
            return;
        }

        // Entities this peer owns are never overwritten by received state; the update is only
        // logged.
        if (IsLocallyOwned(so))
        {
            LogNetwork("Have network update for locally-owned unit", shortId);
            return;
        }

        var uc = GetUpdateCollection(shortId);

        var result = default(UpdatePair);

        if (IsServer)
        {
            result = uc.GetLatest();
        }
        else
        {
            UpdatePair target, latestReceived;
            uc.GetBracketing(chosenServerTime, out target, out latestReceived);
            float extrapolatingBy = 0;
            if (target.IsValid && latestReceived.IsValid)
            {
                result = uc.Interpolate(chosenServerTime, target, latestReceived, UnitUpdateCollection.InterpolationType.Cubic, debugFieldsForExtrapolation);
                extrapolatingBy = (float)(chosenServerTime - latestReceived.Time);
            }
            else if (target.IsValid)
            {
                var latestReceivedTime = uc.LastSenderTime();

                extrapolatingBy = (float)(chosenServerTime - latestReceivedTime);
                var extrapolateByUpTo = extrapolatingBy;
                // For entities updated at least every 10 s, extrapolation is clamped to between
                // 0.001 and 0.5 s: 0.8 s since the last update extrapolates only 0.5 s, and 0
                // extrapolates 0.001 s.
                if (so.descriptor.minUpdateInterval < 10.0f)
                {
                    extrapolateByUpTo = Mathf.Clamp(extrapolateByUpTo, 0.001f, 0.5f);
                }

                result = uc.Extrapolate(latestReceivedTime + extrapolateByUpTo, debugFieldsForExtrapolation);
            }
            else if (latestReceived.IsValid)
            {
                result = latestReceived.Clone();
                if (debugFieldsForExtrapolation)
                {
                    DebugPlus.DrawTick(result.Fields.fieldPosition, Color.white, 0.02f);
                }
            }

            // Only PlayerScript entities are smoothed, and only on a client.
            if (so.descriptor.minUpdateInterval < 10.0f && IsClient && so is PlayerScript)
            {
                SmoothTarget(so, extrapolatingBy, result);
            }

            if (target.IsValid)
            {
                FieldUpdate.Put(target.Fields);
            }

            if (latestReceived.IsValid)
            {
                FieldUpdate.Put(latestReceived.Fields);
            }
        }

        // When no pair was valid, the entity keeps its current state this step.
        if (result.IsValid)
        {
            // Positions will not match if this is being spawned for the first time or after
            // a huge underrun
            try
            {
                if (IsLoggingFields)
                {
                    LogNetwork("ReceiveNetworkUpdate", ShortIdExtensions.ShortIdExtensions.DumpId(so.shortId), result.Fields, "pos",
                    result.Fields.fieldPosition, "last", uc.LastReceivedUpdateTime());
                }

                so.ReceiveNetworkUpdate(result.Time, result.Fields);

                FieldUpdate.Put(result.Fields);
            }
            catch (Exception e)
            {
                ErrorTrackingIntegration.HandleException(e);
            }
        }
    }

    /// <summary>
    /// smoothAmount rises by one fixed step each step while extrapolating and falls 1.2 times as
    /// fast otherwise, kept within 0 to 1. The target position and angle are then lerped from the
    /// current pose by 1 − smoothAmount, with 0.025 as the floor, so at 0.6 the target moves 40% of
    /// the way. The fields change in place, so the caller's result sees the change.
    /// </summary>
    private void SmoothTarget(Entity ent, float extrapolatingBy, UpdatePair target)
    {
        var fields = target.Fields;
        if (extrapolatingBy > 0)
        {
            ent.smoothAmount = Mathf.Clamp(ent.smoothAmount + Time.fixedDeltaTime, 0.0f, 1.0f);
        }
        else
        {
            ent.smoothAmount = Mathf.Clamp(ent.smoothAmount - 1.2f * Time.fixedDeltaTime, 0.0f, 1.0f);
        }
        var smooth = Mathf.Clamp(1.0f - ent.smoothAmount, 0.025f, 1.0f);
        fields.fieldPosition = Vector2.Lerp(ent.currentPos, fields.fieldPosition, smooth);

        fields.fieldRotation = Mathf.LerpAngle(ent.currentRotation, fields.fieldRotation, smooth);
    }

    /// <summary>
    /// Writes each byte as unpadded hex: bytes 10 and 255 give "A FF ".
    /// </summary>
    private void _debugDumpBuf(string tag, byte[] data)
    {
        string result = tag + ": ";
        for (var i = 0; i < data.Length; i++)
        {
            result += String.Format("{0:X} ", data[i]);
        }
        Jot.Out(result);
    }

    /// <summary>
    /// A radius of 0 means 1.5 times the server's network cutoff. Distances are compared squared:
    /// with radius 150 and a viewpoint 120 away, 14400 &lt; 22500, so the viewpoint is added.
    /// Results are appended to the list; a peer already in it is warned about and can be added
    /// again.
    /// </summary>
    public void GetNearbyPlayers(List<PeerId> results, Vector3 position, float radius=0, PeerId exceptPlayer=default(PeerId))
	{
        if (radius == 0) { radius = GameServer.Instance.globals.networkCutoff * 1.5f; } //slop
		var testDistance = radius * radius;

        var ae = Viewpoints.GetEnumerator();
        while (ae.MoveNext())
        {
            var viewpoint = ae.Current.Value;
            var pid = ae.Current.Key;
            if (viewpoint == null) continue;
            if (!pid.IsValid) continue;
            if (pid == exceptPlayer) continue;

            if (results.Contains(pid))
            {
                Jot.Warn("Duplicate pid in nearest players", pid);
            }

            var offset1 = position - viewpoint.Position;
            if (offset1.sqrMagnitude < testDistance)
            {
                results.Add(pid);
            }
        }
	}
	
	/// <summary>
	/// Returns whatever pvs reports for the lookup; the message goes to the peers it listed.
	/// </summary>
	public int SendToPlayersThatCanSeeEntity(DeliveryChannel dchan, int entityShortId, PackedMessage packed, Copper.PeerId exceptPlayer = default(PeerId))
	{
	    AssertServer();
        s_tmpNearbyPeers.Clear();
        var result = pvs.GetViewpointsThatCanSeeEntity(entityShortId, ref s_tmpNearbyPeers, exceptPlayer);
        Peer.SendToList(s_tmpNearbyPeers, dchan, packed);
	    return result;
	}
	
	public void SendToNearbyPlayers(DeliveryChannel dchan, Vector3 position, PackedMessage packed)
	{
		SendToNearbyPlayers(dchan, position, Copper.PeerId.None, packed);
	}
	
	public void SendToNearbyPlayers(DeliveryChannel dchan, Vector3 position, PeerId exceptPlayer, PackedMessage packed)
	{
        AssertServer();
        s_tmpNearbyPeers.Clear();
        GetNearbyPlayers(s_tmpNearbyPeers, position, exceptPlayer:exceptPlayer);
        Peer.SendToList(s_tmpNearbyPeers, dchan, packed);
	}

	public void DoForNearbyPlayers (Vector3 position, Action<Copper.PeerId> run)
	{
        DoForNearbyPlayers(position, 0, run);
	}

	/// <summary>
	/// Runs the action once per peer in range. The scratch list is in use while run executes, so
	/// run must not call a helper that clears it.
	/// </summary>
	public void DoForNearbyPlayers (Vector3 position, float radius, Action<Copper.PeerId> run)
	{
        AssertServer();
        s_tmpNearbyPeers.Clear();
        GetNearbyPlayers(s_tmpNearbyPeers, position, radius);
        foreach (var playerId in s_tmpNearbyPeers)
		{
			run(playerId);
		}
	}

    /// <summary>
    /// Removal in two passes: ids listed last time are freed now, with their gun mounts returned to
    /// the pool, and every id still present is listed for the next pass. A unit that dies just
    /// after a pass survives almost two periods.
    /// </summary>
    private void ClearRecentlyDeceased(float elapsed)
    {
        foreach (var unitId in s_tmpRecentlyDeceasedToClear)
        {
            var nur = _recentlyDeceasedUnits[unitId];
            foreach (var gm in nur.gunMounts)
            {
                GunMountInfo.Put(gm);
            }
            nur.gunMounts.Clear();
            _recentlyDeceasedUnits.Remove(unitId);
        }
        s_tmpRecentlyDeceasedToClear.Clear();

        foreach (var kvp in _recentlyDeceasedUnits)
        {
            var unitId = kvp.Key;
            s_tmpRecentlyDeceasedToClear.Add(unitId);
        }
    }

    public void SendTextToClient(PeerId playerId, string textToSend, GameClient.ClientTextType type = GameClient.ClientTextType.ServerSays)
    {
        Peer.SendToPeer(playerId, ChannelIndex.Chat, GeneratedDispatcher.Pack_ClientReceiveText(textToSend, type));
    }

    /// <summary>
    /// When the record and the unit disagree, the record's authority wins and a warning is logged;
    /// an unknown id gives PeerId.None.
    /// </summary>
    public PeerId PeerIdFromUnitScript(UnitScript us)
    {
        NetworkUnitRecord nur;
        if (_knownUnits.TryGetValue(us.shortId, out nur))
        {
            if (nur.playerAuthority != us.playerAuthority)
            {
                Jot.Warn("Authority for " + us.gameObject + " not same as NUR " + nur.playerAuthority + " " + us.playerAuthority);
            }
            return nur.playerAuthority;
        }

        return PeerId.None;
    }

    public void RefreshBulletPalettes()
    {
        foreach (var kvp in m_bullets)
        {
            kvp.Value.RefreshPaletteAndHue();
        }
    }

    public bool IsKnownByUpdater(Entity entity)
    {
        return updater.Contains(entity);
    }

    public void AssertServer()
    {
    }

    public void AssertClient()
    {
    }

    /// <summary>
    /// Clears the totals and the worst times; the max stopwatches are already reset every step.
    /// </summary>
    public void ResetStopWatchSAuthorativesDebug()
    {
        stopWatchSAuthorativesCollectionTotal.Reset();
        sAuthorativesCollectionMaxInMsMap.Clear();
    }

    /// <summary>
    /// Writes the totals, then the worst times sorted slowest first, to sauthDebug.txt in the short
    /// log folder.
    /// </summary>
    public void DumpStopWatchSAuthorativesDebug()
    {
        var stringbuilder = new StringBuilder();
        stopWatchSAuthorativesCollectionTotal.Dump(stringbuilder);
        stringbuilder.AppendLine("\nsAuthorativesCollectionMaxInMsMap:");
        foreach (var it in sAuthorativesCollectionMaxInMsMap.OrderByDescending(kvp => kvp.Value))
        {
            stringbuilder.AppendFormat("{0}: {1} ms\n", it.Key, it.Value);
        }
        File.WriteAllText(LogFileHandler.GetShortLogLocation("sauthDebug.txt"), stringbuilder.ToString());
    }

    private string LogRoleName
    {
        get { return Peer == null ? "[no role]" : Peer.Role.ToString(); }
    }

    /// <summary>
    /// A line starts with the time to three decimals, then the source and the first message:
    /// Time.time 12.3456 with a server role gives "12.346 Server …".
    /// </summary>
    private void BeginLogLine(string source, object firstMsg)
    {
        netTrafficLog.Write(Time.time.ToString("0.000"));
        netTrafficLog.Write(" ");
        netTrafficLog.Write(source);
        netTrafficLog.Write(" ");
        netTrafficLog.Write(firstMsg);
    }

    private void WriteLogPart(object msg)
    {
        netTrafficLog.Write(" ");
        netTrafficLog.Write(msg);
    }

    /// <summary>
    /// Static messages use "Static" as their source instead of the role name.
    /// </summary>
    public void LogCopperStatic<T0>(T0 msg0)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine("Static", msg0);
        netTrafficLog.WriteLine();
    }

    /// <summary>
    /// Each LogNetwork overload writes its arguments on one line, separated by spaces, after the
    /// common prefix, and writes nothing while IsNetworkLogging is false.
    /// </summary>
    public void LogNetwork<T0>(T0 msg0)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1>(T0 msg0, T1 msg1)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2>(T0 msg0, T1 msg1, T2 msg2)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3>(T0 msg0, T1 msg1, T2 msg2, T3 msg3)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6, T7>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6, T7 msg7)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        WriteLogPart(msg7);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6, T7, T8>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6, T7 msg7, T8 msg8)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        WriteLogPart(msg7);
        WriteLogPart(msg8);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6, T7 msg7, T8 msg8, T9 msg9)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        WriteLogPart(msg7);
        WriteLogPart(msg8);
        WriteLogPart(msg9);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6, T7 msg7, T8 msg8, T9 msg9, T10 msg10)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        WriteLogPart(msg7);
        WriteLogPart(msg8);
        WriteLogPart(msg9);
        WriteLogPart(msg10);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6, T7 msg7, T8 msg8, T9 msg9, T10 msg10, T11 msg11)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        WriteLogPart(msg7);
        WriteLogPart(msg8);
        WriteLogPart(msg9);
        WriteLogPart(msg10);
        WriteLogPart(msg11);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6, T7 msg7, T8 msg8, T9 msg9, T10 msg10, T11 msg11, T12 msg12)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        WriteLogPart(msg7);
        WriteLogPart(msg8);
        WriteLogPart(msg9);
        WriteLogPart(msg10);
        WriteLogPart(msg11);
        WriteLogPart(msg12);
        netTrafficLog.WriteLine();
    }

    public void LogNetwork<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13>(T0 msg0, T1 msg1, T2 msg2, T3 msg3, T4 msg4, T5 msg5, T6 msg6, T7 msg7, T8 msg8, T9 msg9, T10 msg10, T11 msg11, T12 msg12, T13 msg13)
    {
        if (!IsNetworkLogging()) return;
        BeginLogLine(LogRoleName, msg0);
        WriteLogPart(msg1);
        WriteLogPart(msg2);
        WriteLogPart(msg3);
        WriteLogPart(msg4);
        WriteLogPart(msg5);
        WriteLogPart(msg6);
        WriteLogPart(msg7);
        WriteLogPart(msg8);
        WriteLogPart(msg9);
        WriteLogPart(msg10);
        WriteLogPart(msg11);
        WriteLogPart(msg12);
        WriteLogPart(msg13);
        netTrafficLog.WriteLine();
    }


    /// <summary>
    /// A unit a client made goes into the server's world as it made it, under its id and owned by
    /// that client, whose updates move it; it goes when the client leaves.
    /// </summary>
    [Message(MessageSemantic.Reliable)]
    public void ServerCreateUnit (int prefabIndex, short templateHash, int shortId, PeerId playerAuthority, int teamIndex,
        NetBuffer unitOptions, FieldUpdate fields, float spawnTime, short artReplacement, MessageInfo info)
    {
        AssertServer();
        var unitConfig = SBConfig.Instance.GetUnitConfig(templateHash);
        // An unknown template hash gives an empty name, which _spawnLocally refuses for units, and
        // a duplicate short id makes it throw. Authority is always the sender, whatever the
        // playerAuthority argument says.
        var go = _spawnLocally(prefabIndex, unitConfig == null ? string.Empty : unitConfig.templateName, shortId, info.SenderId,
            Team.fromIndex(teamIndex), unitOptions, fields, spawnTime, true, NO_UNIT_REF,
            SBConfig.Instance.ArtReplacementsConfigs.Get(artReplacement, false));
        if (go == null)
        {
            return;
        }
        // Only entities that were actually spawned are recorded under their sender.
        if (!PeerOwnedEntities.ContainsKey(info.SenderId))
        {
            PeerOwnedEntities[info.SenderId] = new HashSet<Entity>();
        }
        PeerOwnedEntities[info.SenderId].Add(go.GetComponent<Entity>());
    }

    /// <summary>
    /// Client handling of one spawn from the server. Spawns for ids that are known, already queued,
    /// missing fields or missing a team are dropped; the rest are reported to scribing once per
    /// non-player unit and queued for SpawnFromQueue.
    /// </summary>
    public void SpawnUnit (int prefabId, short templateHash, int shortId, PeerId playerAuthority, int teamIndex,
        int parentShortId,
        NetBuffer unitOptions, FieldUpdate fields, float spawnTime, short familyRootTemplateHash, short artReplacement)
    {
        if (!IsClient)
        {
            return;
        }

        // A pending kill for the id is cancelled first, so a unit killed and spawned again in
        // quick succession ends up present.
        CancelQueuedKillUnit(shortId);

        if (_knownUnits.ContainsKey(shortId))
        {
            return;
        }

        if (m_spawnSet.Contains(shortId))
        {
            return;
        }

        if (fields == null)
        {
            return;
        }

        var team = Team.fromIndex(teamIndex);
        if (team == null)
        {
            return;
        }

        var unitConfig = SBConfig.Instance.GetUnitConfig(templateHash);
        var templateName = unitConfig == null ? string.Empty : unitConfig.templateName;
        var unitFamilyConfig = SBConfig.Instance.GetUnitConfig(familyRootTemplateHash);
        var rootTemplateName = unitFamilyConfig == null ? string.Empty : unitFamilyConfig.templateName;

        if (IsLoggingCreation)
        {
            LogNetwork("SpawnUnit", prefabId, shortId,
                templateName, "authority", playerAuthority,
                "spawnTime", spawnTime, "fields", fields);
        }

        // Only units outside the player team whose config allows scribing are reported, and each
        // id only once.
        if (IsClient && !alreadyTrackedSeeEnemy.Contains(shortId) && team != Team.playerTeam && unitConfig != null && !unitConfig.noScribing && fields != null)
        {
            GameServer.scribing.TrackClientSeeEnemy(shortId, templateName, rootTemplateName, fields.fieldPosition);
            alreadyTrackedSeeEnemy.Add(shortId);
        }

        // Queue it for later
        var s = SpawnUnitStruct.Get();

        s.prefabId = prefabId;
        s.templateName = templateName;
        s.shortId = shortId;
        s.playerAuthority = playerAuthority;
        s.team = team;
        s.entOptions = unitOptions;
        s.fields = fields;
        s.spawnTime = spawnTime;
        s.artReplacement = artReplacement;
        s.parentShortId = parentShortId;
        

        // Set and queue are updated together, keeping the invariant CancelQueuedSpawnUnit depends
        // on.
        m_spawnSet.Add(shortId);
        m_spawnQueue.Add(s);
    }
    

    [Message(MessageSemantic.Reliable)]
    public void GunFire(GunFireSpec spec, MessageInfo info)
    {
	    
        if (IsLoggingCreation)
        {
            LogNetwork("GunFire", spec);
        }

        // A client takes the sender as the fire's authority, asks for the owner unit to be looked
        // up, and inserts the fire into m_gunfireQueue by time.
        if (IsClient) {

            spec.playerAuthority = info.SenderId;

            GameClient.Instance.ForceUnitLookup(spec.ownerId);

            //Insertion sort
            for(var index = m_gunfireQueue.Count; index >= 0; --index) 
            {
                // Walks from the end and skips slots whose earlier neighbour isn't earlier: with
                // queue times 1, 3, 5, a new fire at 3 goes to index 1, ahead of the existing 3.
                // An empty queue inserts at 0.
                if (index != 0 && m_gunfireQueue[index-1].time >= spec.time) continue;
                
                m_gunfireQueue.Insert(index, spec);
                break;
            }
        }
        else
        {
            // the player's report of its plane's fire: the other players near the plane see it, and
            // each gets the next fire id of the plane's
            var unit = GetPlayersUnit(spec.ownerId, info.SenderId);
            if (unit != null)
            {
                SendGunFireToNearbyPlayers(unit.transform.position, info.SenderId, spec);
                var mounts = unit.GetGunMounts();
                // Only a mount index inside the unit's mount list is scribed.
                if (spec.mountIndex < mounts.Count)
                {
                    int fireId = GameServer.scribing.fireIds.GetDefault(unit.guid, 0) + 1;
                    GameServer.scribing.fireIds[unit.guid] = fireId;
                    GameServer.scribing.TrackWeaponFires(unit.guid, mounts[spec.mountIndex].gunTemplateName, unit.playerAccountId.ToString(), fireId);
                }
            }
        }
    }

    [Message(MessageSemantic.Reliable)]
    public void GunFireBatch(List<GunFireSpec> specs, MessageInfo info)
    {
	    // Every spec is handled with the batch's MessageInfo, so all of them count as coming from
	    // its sender.
	    foreach (var gf in specs)
        {
            this.GunFire(gf, info);
        }
    }

    [Message(MessageSemantic.Reliable)]
    public void ClientSimulateLatency(bool doSimulation) {
    }

    // Sent by server
    /// <summary>
    /// An action of a player's plane: superspeed runs on the server's plane for the step, as
    /// UnitScript's rules allow it (its energy, not while chilling).
    /// </summary>
    [Message(MessageSemantic.Reliable)]
    public void ServerUnitAction(int shortId, int action, Vector3 position, float rotation,
        int flags, string param, MessageInfo info)
    {
        AssertServer();
        var unit = GetPlayersUnit(shortId, info.SenderId);
        // Every other action code is received and ignored.
        if (unit != null && action == ACTION_SUPERSPEED)
        {
            unit.doSuperspeed(Time.fixedDeltaTime);
        }
    }

    /// <summary>
    /// A maneuver of a player's plane runs on the server's plane by UnitScript's rules (a legal
    /// change of state, off cooldown, the energy it costs), which pays for it; else it is refused.
    /// Either way it goes to the player's audit.
    /// </summary>
    [Message(MessageSemantic.Reliable)]
    public void ServerUnitManeuver(int maneuvererShortID, int maneuverHash, EquipmentSlot triggerAction,
        int targetShortId, float clientFixedTime, float clientChosenServerTime, MessageInfo info)
    {
        AssertServer();
        var unit = GetPlayersUnit(maneuvererShortID, info.SenderId);
        var maneuver = SBConfig.Instance.GetActionWithIDHash(maneuverHash) as ManeuverConfig;
        // An unknown hash, or an action that is not a ManeuverConfig, returns before anything is
        // recorded.
        if (unit == null || maneuver == null)
        {
            return;
        }
        GameServer.Instance.RecordAction(gameBase.PlayerDir.GetPlayerRecord(info.SenderId), new ALManeuver(maneuverHash, triggerAction, targetShortId));
        if (!unit.doManeuver(maneuver, triggerAction, targetShortId))
        {
            Jot.Out("Refused maneuver", maneuver.name, "of", unit, "energy", unit.getEnergy());
        }
    }

    /// <summary>
    /// The unit of that id, when the sender flies it.
    /// </summary>
    private UnitScript GetPlayersUnit(int shortId, PeerId sender)
    {
        // Unknown ids that are not recently dead are logged, and null is returned.
        var record = GetUnitIfAliveAndComplainIfNotKnown(shortId);
        var unit = record == null ? null : record.entity as UnitScript;
        return unit != null && unit.playerAuthority == sender ? unit : null;
    }

    [Message(MessageSemantic.Reliable)]
    //Report to server when you damage something so that damage can be assessed and PvP records can be broken
    public void ServerReportUnitDamage(int damageSourceId, int targetId, int maneuverID, EffectType effect,
        float effectAmount, float effectTime, float effectDamage, Vector3 pos, MessageInfo info)
    {
        AssertServer();
        // the maneuver's damage is its effect's, on a unit the server runs
        var target = _lookupUnitNoRequest(targetId) as UnitScript;
        if (target == null || !target.isAuthoritative() || target.isDeathRequested || target.isSafe())
        {
            return;
        }
        // The direct damage is zero; only effectDamage applies, credited to the source's record
        // even when the source died recently. Targets whose isSafe() is true are skipped above.
        target.takeDamage(0f, effect, effectDamage, GetUnitRecord(damageSourceId, true), false, DamageSource.Bash);
        if (effect != EffectType.None)
        {
            target.ApplyEffect(effect, effectAmount, effectTime);
        }
    }

    /// <summary>
    /// A player's own entity ends (its plane destroyed, a loot bag it collected): the server kills
    /// it for everyone, for the reason the player gives.
    /// </summary>
    [Message(MessageSemantic.Reliable)]
    public void ServerRequestKill(int shortId, int reason, float posX, float posY, MessageInfo info)
    {
        var entity = _lookupUnitNoRequest(shortId);
        // The sender must own the entity, or the entity must be a loot bag the sender can see.
        if (entity == null || (entity.playerAuthority != info.SenderId && !(entity is LootBagScript && entity.IsVisibleBy(info.SenderId))))
        {
            return;
        }
        // The reason integer is cast straight to KillReason, and posX and posY become the kill
        // position.
        GameServer.Instance.flagUnitForKilling(entity, new KillInfo((KillReason)reason, new Vector2(posX, posY)));
    }

    /// <summary>
    /// A client asks for units it heard of but doesn't have (int.MaxValue fills the free places):
    /// each one the server has is added to the client's view, which keeps it while it sees it.
    /// </summary>
    [Message(MessageSemantic.Reliable)]
    public void ServerQuery (int unitId1, int unitId2, int unitId3, int unitId4, MessageInfo info)
    {
        AssertServer();
        if (IsLoggingQueries)
        {
            LogNetwork("ServerQuery from", info.SenderId, unitId1.DumpId(), unitId2.DumpId(), unitId3.DumpId(), unitId4.DumpId());
        }
        // All four ids are passed on as they arrived.
        foreach (var shortId in new[] { unitId1, unitId2, unitId3, unitId4 })
        {
            pvs.MakeEntityVisibleTemporarily(info.SenderId, shortId);
        }
    }

    [Message(MessageSemantic.Reliable)]
    public void ServerSpawnGreenTeamAlly(int ownerShortID, string allyTemplate, int allyCount,
        Vector3 spawnOrigin, float ownerHeading, float spawnAngle, float spawnDist,
        bool isSpawnRelativeToOwnerHeading, MessageInfo info)
    {
        // the allies join the family of the player's plane, on the green team
        var owner = _lookupUnitNoRequest(ownerShortID) as UnitScript;
        if (owner == null || owner.playerAuthority != info.SenderId)
        {
            return;
        }
        // The request uses the origin and heading from the message, not the owner's current pose.
        SpawnRequest request = SpawnRequest.Get(owner, allyTemplate, allyCount, spawnAngle, spawnDist, isSpawnRelativeToOwnerHeading, null, Team.greenTeam);
        request.sourcePosition = spawnOrigin;
        request.sourceRotation = ownerHeading;
        GameServer.Instance.QueueSpawnFromAI(request);
    }

    
    [Message(MessageSemantic.Reliable)]
    public void SpawnUnitsBatch(List<EntitySpawnStruct> spawns, MessageInfo info)
    {
        if (spawns == null)
        {
            return;
        }

        // Each spawn goes through SpawnUnit's filters, so on a non-client the batch has no effect.
        foreach (EntitySpawnStruct spawn in spawns)
		{
			SpawnUnit(spawn.prefabId, spawn.templateHash, spawn.shortId, spawn.playerAuthority, spawn.teamIndex,
                spawn.parentShortId, spawn.entOptions, spawn.fields, spawn.spawnTime, spawn.familyRootTemplateHash,
                spawn.artReplacement);
		}
    }
    
    [Message(MessageSemantic.Reliable)]
    public void KillUnitsBatch(List<EntityKillStruct> kills, MessageInfo info)
    {
        if (kills == null)
        {
            return;
        }

        // Only a GameClient handles kill batches; other game bases ignore them.
        var gameClient = gameBase as GameClient;
        if (gameClient != null)
        {
		    foreach (EntityKillStruct killInfo in kills)
		    {
				gameClient.ClientKillUnit(killInfo.shortId, killInfo.killInfo, killInfo.time);
			}
		    return;
        }
	}

    [Message(MessageSemantic.Unreliable)]
    public void UpdateUnitsBatch(List<EntityUpdateStruct> updates, float time, MessageInfo info)
    {
        if (updates == null)
        {
            return;
        }

        // Each update is buffered under the batch time unless it carries a non-zero timeOverride;
        // with batch time 5.0 and an override of 4.9, it is stored at 4.9.
        foreach (EntityUpdateStruct update in updates)
		{
			int shortId = (int)update.shortId;
			var fields = update.fields;
			
			
            if (IsClient)
			{
				// On a client each id is looked up through GameClient before its update is
				// buffered.
				GameClient.Instance._lookupUnit(shortId);
			}

			var uc = GetUpdateCollection(shortId);

			var timeToUse = time;
			if (update.timeOverride != 0)
			{
				timeToUse = update.timeOverride;
			}

            if (IsLoggingFields)
            {
              	LogNetwork("UpdateUnitsBatch", Time.fixedTime, shortId, fields, "sent", timeToUse,
                  "pos", fields.fieldPosition, "last", uc.LastReceivedUpdateTime());
            }
            
			// The buffer is created on demand, so updates for units that have not spawned yet are
			// kept for when they do.
			uc.Add(timeToUse, fields);
		}
	}

    /// <summary>
    /// Returns the live record, or null for an id that is unknown. Only ids that are not in the
    /// recently-dead list are logged.
    /// </summary>
    private NetworkUnitRecord GetUnitIfAliveAndComplainIfNotKnown(int shortId)
    {
        if (!_knownUnits.ContainsKey(shortId))
        {
            var isDead = _recentlyDeceasedUnits.ContainsKey(shortId);
            if (!isDead)
            {
                Jot.Out("Server got update/kill for unknown client unit " + shortId.DumpId() + " " + shortId);
            }

            return null;
        }
        else
        {
            return _knownUnits[shortId];
        }
    }
}
