using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Text;
using DarkConfig;
using Copper;
using VeldeNia;
using VeldeNia.Common;
using CopperLog = Copper.Log;
using System.Linq;
using System.IO;
using Lidgren.Network;
using TDYR;

public partial class GameServer : GameBase
{
	public static GameServer Instance;
	public ServerState State;
	public enum DebugSetting
	{
		spawning,
		damage,
		damageReceivedMultiplier,
		speed,
		steam,
		turnRate,
		cloud = 7,
		gun,
		enemyMovement,
		health,
		debugInfo,
		epic,
	}

	/// <summary>
	/// Comparing the enum values directly, rather than through the default comparer, avoids boxing
	/// on every dictionary lookup.
	/// </summary>
	public class DebugSettingComparer : IEqualityComparer<DebugSetting>
	{
		public bool Equals(DebugSetting a, DebugSetting b){
			return a == b;
		}

		public int GetHashCode(DebugSetting obj){
			return (int)obj;
		}
	};
	public enum ServerRunVariable
	{
		None,
	}

	public class ServerRunVariableComparer : IEqualityComparer<ServerRunVariable>
	{
		public bool Equals(ServerRunVariable a, ServerRunVariable b){
			return a == b;
		}

		public int GetHashCode(ServerRunVariable obj){
			return (int)obj;
		}
	};
	public Transform WallColliderPrefab;

	public static PhantasmBinding scribing = null;

	private static Dictionary<string, int> s_tmpCurrencies = new Dictionary<string, int>(2);

	public class ConsumeItemResult {
		public int AuditId;
		public bool DeleteAfterUse;
	};
	public class ConsumeItemResultSerializer : Copper.ICopperSerializer<ConsumeItemResult>
	{
		/// <summary>
		/// A fixed size hint of 5 bytes: up to 4 for a variable-length AuditId plus 1 for the bool.
		/// A larger AuditId can take 5 bytes on its own.
		/// </summary>
		public int GetSize(ref ConsumeItemResult obj){
            return 5;
		}
		/// <summary>
		/// Fields must be read in the same order Write puts them: AuditId first, then
		/// DeleteAfterUse.
		/// </summary>
		public void Read(NetBuffer buf, out ConsumeItemResult obj){
			obj = new ConsumeItemResult();
			obj.AuditId = buf.ReadVariableInt32();
			obj.DeleteAfterUse = buf.ReadBoolean();

		}

		public void Write(NetBuffer buf, ref ConsumeItemResult obj){
			buf.WriteVariableInt32(obj.AuditId);
			buf.Write(obj.DeleteAfterUse);
		}
	};

	public enum ItemDestination
	{
		Drop,
		Trash,
	};
	#region Constant

		public const string FINAL_BOSS = "finalBoss";

		public const string BASIC_ENEMY = "basic";

	#endregion Constant

	public GroundAssetContainer groundAssetsNoArt; // holds models indexed by template name - used for ground objects which are not NPCs or Enemies. Has no textures / animations

	public TickCounter UnityUpdateCounter = new TickCounter();

	public TickCounter LocalUpdateCounter = new TickCounter();

	public TickCounter UnityFixedUpdateCounter = new TickCounter();

	public TickCounter LocalFixedUpdateCounter = new TickCounter();

	private System.Diagnostics.Stopwatch stopwatchSinceLastFixedUpdate = new System.Diagnostics.Stopwatch();
	private int durationSinceLastFixedUpdate;

	private float timeOfLastReallySlowFixedUpdate;

	protected System.Diagnostics.Stopwatch fixedUpdateStopwatch = new System.Diagnostics.Stopwatch();
	protected System.Diagnostics.Stopwatch updateStopwatch = new System.Diagnostics.Stopwatch();

	/// <summary>
	/// The milliseconds left in the current server period, measured from the start of this
	/// FixedUpdate. The result goes negative once the tick overruns the period. It is 0 when
	/// globals is not loaded.
	/// </summary>
	public int FixedUpdateMsBudgetLeftThisTick
	{
		get
		{
            if (globals != null)
            {
                // Integer division. At 60 serverFPS the period is 16 ms, not 16.67.
                int serverPeriodMs = 1000 / globals.serverFPS;
                return serverPeriodMs - (int)fixedUpdateStopwatch.ElapsedMilliseconds;
            }
            return 0;
        }
    }
    private const float DEFAULT_SPEED = 0;

	public int LastUpdateMs;
	public int LastFixedUpdateMs;
	public int TickCountSlow;
	public int TickCountReallySlow;

    public bool IsThereRecentLag { get; private set; }

    /// <summary>
    /// The window is TICK_COUNT_DURATION seconds. Ticks count as too slow when there are at least
    /// 60 really slow ticks or at least 300 slow ticks since the last reset, meaning one or five
    /// per second on average.
    /// </summary>
    public bool TicksAreRunningTooSlow => (float)tickCountReallySlowSinceLastReset / TICK_COUNT_DURATION >= 1 || (float)tickCountSlowSinceLastReset / TICK_COUNT_DURATION >= 5;

	private const float TICK_COUNT_DURATION = 60; //seconds
	private float lastTickCountResetTime = 0;
	private int tickCountSlowSinceLastReset = 0;
	private int tickCountReallySlowSinceLastReset = 0;
	private bool isTicksWhileNormalGameplay = false;

	private List<Entity> _flaggedUnits;

	#region debug stuff
	public Dictionary<GameServer.DebugSetting, bool> debugSettings;
	public Dictionary<PeerId, Dictionary<GameServer.DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat>> floatPlayerDebugSettings;
	public Dictionary<PeerId, Dictionary<GameServer.DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredString>> stringPlayerDebugSettings;
	#endregion

	// Dictionary maps unit id to a list of items
	private Dictionary<int, List<InventoryItem>> lootBagItemsStillAvailable;

	private SpatialGridList<UnitScript> islandQuestEnemies;

	public WorldMaker worldMaker;
	public PortraitDatabase portraitDatabase;

	private List<SpawnRequest> spawnRequests = new List<SpawnRequest>(20);

	public Dictionary<ServerRunVariable, bool> serverRunState = new Dictionary<ServerRunVariable, bool>(new ServerRunVariableComparer());

	#region unitManagement

	SpatialGridList<UnitReference> playerGrid = UnitGridList.MakeDefaultGrid<UnitReference>();
	UnitGridList enemyGrid = new UnitGridList();

	int playerCount;

	#endregion

	#region state vars
	AIUnitActivationController aiActivationControl;

	private float fixedUpdateAccumulator;
	private float baseDifficulty;
	private bool firstFixedUpdate;
	private int leakingMemoryForTestingPurposeSpeed;
	#endregion

	#region serverUnitActivation

	List<UnitReference> unitResultsCache = new List<UnitReference>();

	#endregion

	private List<Inventory.InvItemPair> m_tmpInvItemPairs = new List<Inventory.InvItemPair>(60);

	private MemoryLeaker memoryLeaker = new MemoryLeaker();

	private SpatialGrid<SpawningGridCell> subTerritoryGrid
	{
		get
		{
			return worldMaker.subTerritoryGrid;
		}
	}

	#region lifecycle
	public override void Init(GameConfig gameConfig)
	{
		firstFixedUpdate = true;

		Bucket = EntityBucket.Server;
		MyPeerRole = PeerRole.Server;

		InitBase( true, gameConfig );

		this.PlayerDir = new PlayerDir(true, this);
		Instance = this;
		SetDefaultDebugSettings();

		aiActivationControl = new AIUnitActivationController( enemyGrid );

		EntHand.Viewpoints.OnViewpointMoved += this.HandleOnViewpointMoved;
		EntHand.Viewpoints.OnViewpointAdded += this.HandleNewViewpoint;
		EntHand.Viewpoints.OnViewpointRemoved += this.HandleRemovedViewpoint;
		EntHand.scheduleRunner.OnEventsChanged += this.TellPlayersOfScheduledEvents;

        this.portraitDatabase = new PortraitDatabase(PathologicalGames.PoolManager.Pools["PortraitParts"]);

        _flaggedUnits = new List<Entity>();

        lootBagItemsStillAvailable = new Dictionary<int, List<InventoryItem>>();

        islandQuestEnemies = new SpatialGridList<UnitScript>(30f, 800f, UnityEngine.Vector2.zero);

        trader = new TradeServer(this);
        paymentServer = new PaymentServer(this, PaymentPlugins.Create(this));
        UpdateStartedByProcId();

		// A dedicated server builds the world of its scenario, a map of the "territories" document.
		if (gameConfig.peerRole == PeerRole.Server)
		{
			if (string.IsNullOrEmpty(gameConfig.Scenario))
			{
				gameConfig.Scenario = globals.defaultScenario;
			}
			ImportTerrainConfig(gameConfig.Scenario);
			if (currentTerrainConfig != null)
			{
				worldMaker = new TerrainWorldMaker(this, currentTerrainConfig, UnityEngine.Random.Range(0, int.MaxValue));
				worldMaker.Init();
			}
		}
	}

	/// <summary>
	/// Once the server listens it runs: a player whose peer leaves is deregistered, and the
	/// server's perf is measured every 5 seconds.
	/// </summary>
	public void SetupServerListeners()
	{
		LocalPeer.OnDisconnected += OnPlayerDisconnected;
		State = ServerState.Running;
		new PerfView(PerfMonitor.Instance, 5f).OnPeriod += OnPerfMeasure;
	}

	private void OnPlayerDisconnected(PeerId pid, string reason)
	{
		Jot.Out("Player disconnected", pid, reason);
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(pid);
		if (playerRecord != null)
		{
			deregisterPlayer(playerRecord, pid);
		}
		EntHand.CleanupOnPeerDisconnect(pid);
	}

	private void SetDefaultDebugSettings()
	{
		debugSettings = new Dictionary<DebugSetting, bool>(new DebugSettingComparer());
		debugSettings[DebugSetting.spawning] = true;
		debugSettings[DebugSetting.enemyMovement] = true;
		floatPlayerDebugSettings = new Dictionary<PeerId, Dictionary<DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat>>();
		stringPlayerDebugSettings = new Dictionary<PeerId, Dictionary<DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredString>>();
	}

	protected override void FixedUpdate()
	{
		// The gap since the previous FixedUpdate has to be read before the stopwatch is reset
		// below. Otherwise every reading would be close to zero.
		durationSinceLastFixedUpdate = (int)stopwatchSinceLastFixedUpdate.ElapsedMilliseconds;

        if (this.globals != null)
        {
            isTicksWhileNormalGameplay = Time.time > this.globals.initialStartupTimeIgnoringSlowTicks && State == ServerState.Running;
            AnomalyDetector.IsDisabledTemporarily = isTicksWhileNormalGameplay;

            // A really slow tick is counted only as really slow, never also as slow. It is the
            // only kind that moves the recent-lag window forward.
            if (durationSinceLastFixedUpdate > this.globals.reallySlowTickDurationMs)
            {
                ++TickCountReallySlow;
                ++tickCountReallySlowSinceLastReset;
                timeOfLastReallySlowFixedUpdate = Time.time;
            }
            else if (durationSinceLastFixedUpdate > this.globals.slowTickDurationMs)
            {
                ++TickCountSlow;
                ++tickCountSlowSinceLastReset;
            }
            // IsThereRecentLag stays true for recentLagDuration seconds after the last really slow
            // tick, not after a merely slow one.
            IsThereRecentLag = Time.time - timeOfLastReallySlowFixedUpdate < this.globals.recentLagDuration;
        }

		stopwatchSinceLastFixedUpdate.Reset();
		stopwatchSinceLastFixedUpdate.Start();

		fixedUpdateStopwatch.Reset();
		fixedUpdateStopwatch.Start();

		using (AnomalyScript.Detector.Block("GameServer.FixedUpdate"))
		{
			base.FixedUpdate();

			UnityFixedUpdateCounter.Tick();

			fixedUpdateAccumulator += Time.fixedDeltaTime;

			// Each tick that finds a full server period in the accumulator runs one local step;
			// the first one clears firstFixedUpdate.
			if( fixedUpdateAccumulator > (1f/(globals.serverFPS)) )
			{
				// Force dampening: if the game lags for a while, the accumulator
				//  will tend to zoom off into crazy give. We don't want that!
				float frameSeconds = 1f/globals.serverFPS;
				// If more than two periods have piled up, they are consumed together in one step
				// instead of one at a time. At 10 serverFPS with 0.35 s accumulated, frameSeconds
				// becomes floor(3.5) * 0.1 = 0.3, which leaves 0.05 s.
				if( fixedUpdateAccumulator > frameSeconds*2 )
				{
					frameSeconds = Mathf.Floor(fixedUpdateAccumulator/frameSeconds)*frameSeconds;
				}
				fixedUpdateAccumulator -= frameSeconds;

				LocalFixedUpdateCounter.Tick();
                this.LocalFixedUpdate(frameSeconds);
                this.firstFixedUpdate = false;
            }
            // When enabled, about three ticks in four sleep for a third longer than a full server
            // period, so the tick reliably exceeds its budget.
            if (this.isArtificalOverloadEnabled == true)
            {
                int msPerStep = 1000 / SBConfig.Instance.GetGlobalConfig().serverFPS;

                const float normalProbability = 0.75f;
                if (UnityEngine.Random.value < normalProbability)
                {
                    System.Threading.Thread.Sleep(msPerStep * 4 / 3);
                }
            }
        }
		fixedUpdateStopwatch.Stop();
		LastFixedUpdateMs = (int)fixedUpdateStopwatch.ElapsedMilliseconds;

		memoryLeaker.Update(leakingMemoryForTestingPurposeSpeed);
	}

	#endregion

	#region server info

	/// <summary>
	/// The server's frames of the period, its units and players, and the traffic of the peers
	/// connected (since they connected).
	/// </summary>
	private void OnPerfMeasure(PerfView perfView)
	{
		long packetsRecv = 0, packetsSent = 0, bytesRecv = 0, bytesSent = 0;
		foreach (PeerId peer in LocalPeer.GetConnectedPeers())
		{
			var stats = LocalPeer.GetConnectionStats(peer);
			packetsRecv += stats.ReceivedPackets;
			packetsSent += stats.SentPackets;
			bytesRecv += stats.ReceivedBytes;
			bytesSent += stats.SentBytes;
		}
		PerfMonitor perf = perfView.perfMonitor;
		scribing.TrackServerPerformance(Mathf.RoundToInt(perfView.framesInPeriod / perfView.periodDuration), perfView.worstFrameInPeriod,
			perf.lastFrameTime, perf.lastUpdateTime, perf.lastFixedTime, perf.lastGraphicsTime, EntHand._knownUnits.Count,
			PlayerDir.AllPlayerRecords.Count, PlayerDir.AllPlayerRecords.Values.Count(player => player.entity != null),
			(int)packetsRecv, (int)packetsSent, (int)bytesRecv, (int)bytesSent, perfView.allFramesInPeriod, aiActivationControl.ActiveAIUnitCount);
	}

	private string procId;

	/// <summary>
	/// The process id this server was started with (-procid, else ALLERA_PROCID), or one the
	/// backend generates.
	/// </summary>
	private void UpdateStartedByProcId()
	{
		procId = !string.IsNullOrEmpty(CommandLine.ProcId) ? CommandLine.ProcId : EnvVars.ProcId;
		if (string.IsNullOrEmpty(procId))
		{
			procId = Persist.backendClient.GenerateProcId();
		}
	}

	public string GetProcId()
	{
		return procId;
	}

	public void SendCoachStatusUpdate()
	{
	}

	public void SendMessageToAllPlayers(string text)
	{
		foreach (var pid in PlayerDir.AllPlayerRecords.Keys)
		{
			LocalPeer.SendToPeer(pid, ChannelIndex.Chat, GeneratedDispatcher.Pack_ClientReceiveText(text, GameClient.ClientTextType.ServerSays));
		}
	}

	/// <summary>
	/// The players of this server hear of each scheduled event that started or ended on its step,
	/// and the analytics of the server's.
	/// </summary>
	private void TellPlayersOfScheduledEvents(List<string> started, List<string> ended)
	{
		started.ForEach(name => scribing.TrackScheduledEvent(name, true, null));
		ended.ForEach(name => scribing.TrackScheduledEvent(name, false, null));
		foreach (var pid in PlayerDir.AllPlayerRecords.Keys)
		{
			foreach (var name in started)
				LocalPeer.SendToPeer(pid, ChannelIndex.Chat, GeneratedDispatcher.Pack_ClientReceiveText(name, GameClient.ClientTextType.EventStarted));
			foreach (var name in ended)
				LocalPeer.SendToPeer(pid, ChannelIndex.Chat, GeneratedDispatcher.Pack_ClientReceiveText(name, GameClient.ClientTextType.EventEnded));
		}
	}

	public int countPlayers()
	{
		return playerCount;
	}

	public int NumAIUnits()
	{
		return enemyGrid.Count;
	}

	#endregion

	#region player planes

	/// <summary>
	/// The plane the player flies goes, and the chosen one takes off where it was.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestChangePlayerPlane(string characterId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.entity == null)
		{
			return;
		}
		Vector3 position = playerRecord.entity.transform.position;
		flagUnitForKilling(playerRecord.entity, new KillInfo(KillReason.ChangePlane));
		SpawnPlayerPlane(playerRecord, info.SenderId, characterId, new PositionRotationSnapped(position, 0));
	}

	/// <summary>
	/// The player's plane takes off by the plane of the player it came to join, else at the hangar,
	/// where the world has one, else at the world's start.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestSpawnPlayerPlane(string characterId, bool isAtHangar, GeneralID targetAccountId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.entity != null)
		{
			return;
		}
		PlayerRecord target = PlayerDir.GetPlayerRecordByAccountId(targetAccountId);
		Vector2? hangar = isAtHangar ? worldMaker.GetHangarPosition() : null;
		var start = target != null && target.unit != null ? new PositionRotationSnapped(target.unit.transform.position, 0)
			: hangar.HasValue ? new PositionRotationSnapped(hangar.Value, 0) : worldMaker.GeneratePlayerStart();
		SpawnPlayerPlane(playerRecord, info.SenderId, characterId, start);
	}

	/// <summary>
	/// The player's plane of that character takes off; a character the player doesn't have, or
	/// of a class that is locked, is refused with the reason the client shows.
	/// </summary>
	private bool SpawnPlayerPlane(PlayerRecord playerRecord, PeerId pid, string characterId, PositionRotationSnapped start)
	{
		PlayerData playerData = playerRecord.playerData;
		PlaneRecord plane = playerData.GetPlaneRecord(characterId);
		if (plane == null || plane.playerClassConfig == null || !playerData.HasUnlockedPlane(plane.playerClassConfig))
		{
			Jot.Out("Refusing to spawn", characterId, "for", playerData.playerName);
			LocalPeer.Disconnect(pid, "Can't spawn that plane", true);
			return false;
		}
		PlayerClassConfig classConfig = plane.playerClassConfig;
		VariantConfig variant = classConfig.GetVariantById(plane.planeVariant) ?? classConfig.GetDefaultVariant();
		NetBuffer entOptions = PlayerScript.CreateEntOptions(classConfig, variant, playerData.accountId, characterId, plane.decoration);

		playerRecord.activeCharacterId = characterId;
		playerRecord.activePlaneClassId = classConfig.id;
		GameObject unit = EntHand.CreateEntity(SBConfig.Instance.FindUnitConfig(classConfig).templateName, start.position, 0f, start.rotation,
			pid, Team.playerTeam, new UnitReference(), null, entOptions, true);
		playerRecord.SetUnit(unit, unit.GetComponent<UnitScript>());
		// the player's controls reach the plane through ServerReceivePlayerInput
		unit.GetComponent<UnitScript>().setController(new AuditUnitStubController());
		EntHand.Viewpoints.Follow(pid, unit);
		worldMaker.OnPlayerSpawnedPlane(playerRecord, plane);

		playerRecord.runId = Utils.GenerateRandomId();
		scribing.TrackRunStart(playerData.accountId, characterId, playerRecord.pilotLevel, playerRecord.pilotXp, plane.level, plane.XP,
			playerData.playerName, pid, classConfig.id, playerRecord.runId);
		Jot.Out("Spawned", plane, "for", playerData.playerName, "at", start.position);
		return true;
	}

	/// <summary>
	/// A new plane of an unlocked class and variant in a free hangar slot, with the class's
	/// starting items; the account service keeps it, and the client is handed it to fly.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestCreateCharacter(string classId, string variantId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		PlayerData playerData = playerRecord.playerData;
		PlayerClassConfig classConfig = SBConfig.Instance.GetPlayerClassConfig(classId);
		if (classConfig == null || !playerData.HasUnlockedPlane(classConfig) || playerData.planes.Count >= playerData.numHangarSlots)
		{
			Jot.Out("Refusing plane", classId, "to", playerData.playerName);
			LocalPeer.Disconnect(info.SenderId, "Can't spawn that plane", true);
			return;
		}
		VariantConfig variant = classConfig.GetVariantById(variantId);
		if (variant == null || !playerData.HasUnlockedVariant(variant))
		{
			Jot.Out("Refusing variant", classId, variantId, "to", playerData.playerName);
			LocalPeer.Disconnect(info.SenderId, "Can't spawn that variant", true);
			return;
		}

		var plane = new PlaneRecord(playerData.accountId);
		plane.characterId = Persist.backendClient.GenerateCharacterId();
		plane.planeClass = classConfig.id;
		plane.planeVariant = variant.id;
		plane.decoration = Decoration.GetPlaneOrDefaultDecoration(null, variant, SBConfig.Instance);
		plane.FillUpIfNecessary();
		plane.stdInv = new Inventory.StandardInventory(playerData.accountId, plane.characterId,
			Persist.BASE_INV_CAPACITY + playerData.numAdditionalInventorySlots, Inventory.InventoryOwner.Plane);
		foreach (StartingItem startingItem in classConfig.startingItems)
		{
			var item = new InventoryItem(InventoryId.Create(Persist.GenerateItemId()), SBConfig.Instance.GetItemConfig(startingItem.item));
			plane.stdInv.Add(item, new Inventory.InventoryPosition(startingItem.slot));
		}
		playerData.planes.Add(plane);
		Jot.Out("Created", classConfig.id, variant.id, plane.characterId, "for", playerData.playerName);

		SaveCharacter(playerRecord, plane);
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientAddPlane(plane));
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerAcceptLegalNotice(string legalNoticeId, LegalNoticeAcceptance acceptance, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		playerRecord.playerData.legalNoticeAcceptances[legalNoticeId] = acceptance;
		SaveCharacter(playerRecord, playerRecord.playerData.storablePlayer);
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdateLegalNoticeAcceptances(playerRecord.playerData.legalNoticeAcceptances));
	}

	#endregion

	#region currency

	PaymentServer paymentServer;

	[Copper.MessageRPC(typeof(List<StoreCurrencyPackage>))]
	public void ServerGetBuyCurrencyPackages(Copper.RPCResult<List<StoreCurrencyPackage>> result, string payment, Copper.MessageInfo info)
	{
		result.Succeed(SBConfig.Instance.storeConfig.currency_packages.Where(p => p.payment == payment).ToList());
	}

	/// <summary>
	/// Answers with the id of the opened purchase, or fails when it could not be opened; how the
	/// purchase ends reaches the client through ClientRequestBuyCurrencyPackageCompleted.
	/// </summary>
	[Copper.MessageRPC(typeof(string))]
	public void ServerRequestBuyCurrencyPackage(Copper.RPCResult<string> result, string id, string extra, Copper.MessageInfo info)
	{
		PlayerRecord player = PlayerDir.GetPlayerRecord(info.SenderId);
		StoreCurrencyPackage package = SBConfig.Instance.storeConfig.GetCurrencyPackage(id);
		if (player == null || package == null) {
			result.Fail("Unknown currency package " + id);
			return;
		}
		var task = paymentServer.Request(player, package, extra);
		task.OnComplete += _ => {
			if (task.IsFaulted) {
				result.Fail(task.Fault.Message);
			} else {
				result.Succeed(task.Result.transaction_id);
			}
		};
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestBuyCurrencyPackageResponse(string transactionId, string clientPayload, string clientError, Copper.MessageInfo info)
	{
		PlayerRecord player = PlayerDir.GetPlayerRecord(info.SenderId);
		if (player == null) {
			return;
		}
		paymentServer.Process(transactionId, player.accountId, clientPayload == null ? null : LitJson.JsonMapper.ToObject(clientPayload), clientError);
	}

	#endregion

	/// <summary>
	/// Undoes AcceptPlayerConnection: the player's characters are kept with the account service,
	/// and its plane, viewpoint, short id space and record go.
	/// </summary>
	private void deregisterPlayer(PlayerRecord playerRecord, PeerId pid)
	{
		Jot.Out("Deregistering player", playerRecord.GetPlayerNameOrDefault("?"), playerRecord.accountId, pid, "at", playerRecord.unit == null ? "none" : playerRecord.unit.transform.position.ToString());
		if (playerRecord.entity != null)
		{
			flagUnitForKilling(playerRecord.entity, new KillInfo(KillReason.Disconnected));
		}
		if (playerRecord.runId != null)
		{
			scribing.TrackRunEnd(pid, "disconnected", playerRecord.runId);
		}
		SavePlayerData(playerRecord);
		ClearQuestGuidanceTargetForPlayer(pid, false);
		trader.CloseStallOwnedBy(pid);
		EntHand.Viewpoints.Remove(pid);
		EntHand.shortIdSystem.DeregisterPlayer(pid);
		PlayerDir.AllPlayerRecords.Remove(pid);
		UpdateProc();
	}

	#region unit queries

	public static bool IsEnemy(UnitReference possibleEnemy)
	{
		return possibleEnemy != null && !possibleEnemy.IsFreezeDried && Team.playerTeam.isEnemy(possibleEnemy.Instance.team);
	}

	/// <summary>
	/// Both grids return candidates by cell, so each one is checked against the exact radius in the
	/// XY plane. The first match is returned, enemies before players.
	/// </summary>
	public UnitReference ExistsUnitWithinBall(Predicate<UnitReference> predicate, Vector3 origin, float radius)
	{
		AssertServer();
		float radiusSq = radius * radius;
		Vector2 origin2D = origin.XY();
		// unitResultsCache is shared by several queries on this server. Clear it before each use
		// so results from a previous query are not mixed in.
		unitResultsCache.Clear();
		enemyGrid.QueryCircle(origin, radius, ref unitResultsCache, int.MaxValue);
		playerGrid.QueryCircle(origin, radius, ref unitResultsCache, int.MaxValue);
		for (int i = 0; i < unitResultsCache.Count; ++i)
		{
			UnitReference candidate = unitResultsCache[i];
			if (predicate(candidate) && (candidate.Position.XY() - origin2D).sqrMagnitude <= radiusSq)
			{
				return candidate;
			}
		}
		return null;
	}

	/// <summary>
	/// The limit applies only to the enemy query. Players are always appended without a cap.
	/// Results are appended, so the caller's list is not cleared here.
	/// </summary>
	public void FindUnitsWithinBall(Vector3 origin, float radius, ref List<UnitReference> results, int limit = int.MaxValue)
	{
		using (AnomalyScript.Detector.Block("FindUnitsWithinBall"))
		{
			AssertServer();
			enemyGrid.QueryCircle(origin, radius, ref results, limit);
			playerGrid.QueryCircle(origin, radius, ref results, int.MaxValue);
		}
	}

	/// <summary>
	/// Does nothing if the cell under wallSamplePos has no wall. Freeze-dried enemies are skipped
	/// because they have no live instance to add.
	/// </summary>
	public void FindEnemiesWithinWall(Vector2 wallSamplePos, ref IList<UnitScript> unitsFound)
	{
		AssertServer();
		SpatialGrid<byte> wallGrid = worldMaker.wallGrid;
		Point cellPt = wallGrid.GetCellPt(wallSamplePos);
		if (!worldMaker.IsWallOn(cellPt))
		{
			return;
		}

		Vector2 cellCenter = wallGrid.GetCellCenter(cellPt);
		float halfCellSize = wallGrid.CellSize * 0.5f;
		DebugPlus.DrawCross(cellCenter, Color.red, halfCellSize, 1f);

		unitResultsCache.Clear();
		// The broad-phase circle covers the cell. IsInsideWallBox then narrows the candidates to
		// the square wall box.
		enemyGrid.BroadPhaseQueryCircle(cellCenter, halfCellSize, ref unitResultsCache);
		for (int i = 0; i < unitResultsCache.Count; ++i)
		{
			UnitReference unitRef = unitResultsCache[i];
			if (unitRef.IsFreezeDried)
			{
				continue;
			}
			Vector2 offsetFromCenter = unitRef.Position.XY() - cellCenter;
			if (WorldMaker.IsInsideWallBox(offsetFromCenter, halfCellSize))
			{
				unitsFound.Add(unitRef.Instance);
			}
		}
	}

	public void FindEnemiesWithinSquare(Vector3 origin, float squareHalfWidth, ref List<UnitReference> results)
	{
		AssertServer();
		enemyGrid.QuerySquare(origin.XY(), squareHalfWidth, ref results);
	}

	/// <summary>
	/// Distances here use PreviousPosition, not Position. This matches the position used to key
	/// players in the grid on removal.
	/// </summary>
	public bool ExistsPlayerUnitWithinBall(Vector3 origin, float radius)
	{
		AssertServer();
		unitResultsCache.Clear();
		playerGrid.QueryCircle(origin, radius, ref unitResultsCache, int.MaxValue);
		float radiusSq = radius * radius;
		for (int i = 0; i < unitResultsCache.Count; ++i)
		{
			Vector2 offset = origin.XY() - unitResultsCache[i].PreviousPosition;
			if (offset.sqrMagnitude <= radiusSq)
			{
				return true;
			}
		}
		return false;
	}

	#endregion

	#region spawning

	public int CountQueuedSpawnsOfType(UnitScript parent, string templateName)
	{
		int count = 0;
		for (int i = 0; i < spawnRequests.Count; ++i)
		{
			SpawnRequest request = spawnRequests[i];
			if (request.sourceUnit == parent && request.templateName == templateName)
			{
				++count;
			}
		}
		return count;
	}

	public void SpawnImmediatelyFromAI(SpawnRequest req)
	{
		ServiceSpawnRequest(req);
	}

	public void QueueSpawnFromAI(SpawnRequest req)
	{
		spawnRequests.Add(req);
	}

	private void ServiceSpawnRequest(SpawnRequest req)
	{
		using (AnomalyScript.Detector.Block("ServiceSpawnRequest"))
		{
			using (AnomalyScript.Detector.Block(req.templateName))
			{
				AssertServer();
				// The offset turns with the source when it is relative, as does the spawned unit.
				float baseRotation = req.isAngleRelative ? req.sourceRotation : 0f;
				Vector3 position = req.sourcePosition + OffsetConfig.PosFromAngle(baseRotation + req.angle, req.distance);
				for (int i = 0; i < req.number; ++i)
				{
					GameObject spawned = EntHand.CreateEntity(req.templateName, position, 0f, baseRotation + req.addRotationToSpawned, LocalPeer.Id, req.team, EntityHandler.NO_UNIT_REF, req.artReplacement);
					UnitScript child = spawned == null ? null : spawned.GetComponent<UnitScript>();
					if (child != null && req.IsValid)
					{
						child.SetParent(req.sourceUnit);
						req.sourceUnit.TrackChild(child);
					}
				}
			}
		}
		SpawnRequest.Put(req);
	}

	public static IUnitController controllerForUnit(UnitScript unitScript)
	{
		if (unitScript == null)
		{
			return null;
		}
		IUnitController controller = unitScript.GetComponent<UnitController>();
		if (controller == null)
		{
			controller = unitScript.getController();
			if (controller == null)
			{
				return null;
			}
		}
		return controller;
	}

	private bool isOffMap(Vector3 positionToTest)
	{
		return !enemyGrid.IsWithinGridSafeRegion(positionToTest);
	}

	private Vector3 spawnPosition(Vector2 origin, float radius)
	{
		Vector2 offsetPosition = origin + UnityEngine.Random.insideUnitCircle * radius;
		Vector3 position = offsetPosition;
		position.z = 0f;
		return position;
	}

	private float spawnRotation(Vector3 position)
	{
		return UnityEngine.Random.value * 360f;
	}

	/// <summary>
	/// A unit of the template somewhere within radius of origin, kept freeze-dried in the enemy
	/// grid until a player comes near; null off the map.
	/// </summary>
	public UnitReference spawnOne(string templateName, Vector2 origin, float radius, string territoryName = null, SpawningTerritory subterritory = null, GameObject prefab = null)
	{
		AssertServer();
		Vector3 position = spawnPosition(origin, radius);
		if (isOffMap(position))
		{
			return null;
		}
		return new UnitReference(this, templateName, null, position, spawnRotation(position), territoryName, subterritory, prefab);
	}

	#endregion

	#region killing

	/// <summary>
	/// A second request for the same entity is ignored. The first KillInfo wins. The entity is only
	/// queued here and is removed later, in killFlaggedUnits.
	/// </summary>
	public void flagUnitForKilling(Entity ent, KillInfo killInfo)
	{
		AssertServer();
		if (ent.isDeathRequested)
		{
			return;
		}
		ent.isDeathRequested = true;

		// Only logs a warning. The unit is still queued.
		if (!EntHand.IsKnownByUpdater(ent))
		{
			Debug.LogWarning("trying to kill already forgotten unit " + ent + " " + ent.shortId);
		}
		if (_flaggedUnits.Contains(ent))
		{
			Debug.LogWarning("trying to kill already-flagged unit " + ent + " " + ent.shortId);
			return;
		}
		ent.killInfo = killInfo;
		_flaggedUnits.Add(ent);
	}

	/// <summary>
	/// Each victim is deregistered before LocalKillUnit destroys it, so grid lookups can still
	/// reach its data. The list is cleared afterwards so each victim is processed once.
	/// </summary>
	private void killFlaggedUnits()
	{
		using (AnomalyScript.Detector.Block("killFlaggedUnits"))
		{
			for (int i = 0; i < _flaggedUnits.Count; ++i)
			{
				Entity victim = _flaggedUnits[i];
				if (victim == null)
				{
					Jot.Warn("Null victim in killFlaggedUnit");
				}
				else
				{
					EntityHandler entityHandler = EntHand;
					AdvanceQuestKills(victim);
					deregisterUnit(victim);
					entityHandler.LocalKillUnit(victim.shortId, victim.gameObject, victim.killInfo);
				}
			}
			_flaggedUnits.Clear();
		}
	}

	#endregion

	#region combat

	/// <summary>Seconds a dropped loot bag stays in the world.</summary>
	const float LOOT_BAG_LIFETIME = 30f;

	/// <summary>
	/// A destroyed unit pays out: one that still drops its pinata gives every player that damaged it
	/// its XP (its max hit points times its xpMultiplier), and those whose share of the damage
	/// reaches its damageThreshold a draw of its loot table, in bags only they see, and tells them
	/// so when its config shows post-fight details. A final boss shakes every player's camera.
	/// </summary>
	private void ServerUnitDestroyed(Entity entity)
	{
		UnitScript unit = entity as UnitScript;
		if (unit == null)
		{
			return;
		}
		UnitConfig unitConfig = unit.unitConfig;
		scribing.TrackKilledEnemy(unit.guid, unit.templateName, unit.spawnTerritory, worldMaker.GetCleanTerritoryName(unit.transform.position), unit.familyGuid, unit.familyRootTemplateName,
			unit.spawnTime, unit.mostRecentActivationTime, unit.GetWholeFamily().Count <= 1, unit.killInfo.killReason, unitConfig.cappedTier, GetIslandQuestEnemyConfig(unit) != null);
		SpawnRuleDef spawnRule = unitConfig.GetSpawnRule(SBConfig.Instance);
		if (spawnRule != null && spawnRule.spawnType == SpawnTypeEnum.finalBoss)
		{
			LocalPeer.SendToAll(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientCameraShake(5f, 1f));
		}
		if (!unit.DoesPinata)
		{
			return;
		}
		var damageByAccount = new Dictionary<GeneralID, float>();
		foreach (DamageInfo hit in unit.DamageHistory)
		{
			if (hit.accountId.IsValid)
			{
				damageByAccount[hit.accountId] = damageByAccount.GetDefault(hit.accountId, 0f) + hit.damage;
			}
		}
		int xp = Mathf.RoundToInt(unit.maxHitPoints * unitConfig.xpMultiplier);
		LootTableDef lootTable = string.IsNullOrEmpty(unitConfig.lootTableId) ? null : SBConfig.Instance.GetLootTable(unitConfig.lootTableId);
		foreach (var pair in PlayerDir.AllPlayerRecords)
		{
			float damage;
			PlayerRecord playerRecord = pair.Value;
			if (!damageByAccount.TryGetValue(playerRecord.accountId, out damage) || playerRecord.currentPlaneRecord == null)
			{
				continue;
			}
			float damageShare = Mathf.Min(1f, damage / unit.maxHitPoints);
			int awarded = scoreXp(pair.Key, xp);
			scribing.TrackPlaneXpAwards(playerRecord.accountId.ToString(), playerRecord.activeCharacterId, unit.guid, unit.templateName, awarded, playerRecord.currentPlaneRecord.XP, false);
			Jot.Out("Killed", unit.templateName, unit.shortId, "gave", playerRecord.GetPlayerNameOrDefault("?"), awarded, "xp for", damageShare, "of its damage");
			string dropped = null;
			if (lootTable != null && damageShare >= unitConfig.damageThreshold)
			{
				dropped = DropLoot(unit, lootTable, playerRecord, pair.Key);
			}
			TrackKillContribution(unit, playerRecord, dropped, damageShare, damage, awarded);
			if (unitConfig.showPostFightDetails)
			{
				LocalPeer.SendToPeer(pair.Key, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientPostFightDetails(unitConfig.hash, unit.shortId,
					unit.transform.position.XY(), damageShare, unitConfig.damageThreshold, awarded));
			}
		}
	}

	/// <summary>
	/// The player's part in a kill: its hits, those of its clouds, and those of its last combat
	/// session (its hits since its last pause longer than MAX_SECOND_GAP_IN_COMBAT_SESSION).
	/// </summary>
	private void TrackKillContribution(UnitScript unit, PlayerRecord playerRecord, string droppedItemDef, float damageShare, float damage, int xp)
	{
		List<DamageInfo> hits = unit.DamageHistory.Where(hit => hit.accountId == playerRecord.accountId).ToList();
		List<DamageInfo> clouds = hits.Where(hit => hit.damageSource == DamageSource.Cloud).ToList();
		int start = hits.Count - 1;
		while (start > 0 && hits[start].hitTime - hits[start - 1].hitTime <= UnitScript.MAX_SECOND_GAP_IN_COMBAT_SESSION)
		{
			start--;
		}
		List<DamageInfo> session = hits.GetRange(start, hits.Count - start);
		scribing.TrackKilledEnemyContribution(playerRecord.accountId, playerRecord.activeCharacterId, unit.guid, unit.templateName, droppedItemDef,
			damageShare, damage, clouds.Sum(hit => hit.damage), unit.maxHitPoints, hits.Count, clouds.Count, hits[0].hitTime, hits[hits.Count - 1].hitTime,
			session.Count, session[0].hitTime, session.Sum(hit => hit.damage), session[0].healthBeforeDamage, xp, hits.Sum(hit => hit.damageBeforeReduction), null);
	}

	/// <summary>
	/// A draw of the loot table for the player, each item in a bag of its own that drifts from the
	/// unit and that only that player sees; the first item drawn, if any.
	/// </summary>
	private string DropLoot(UnitScript unit, LootTableDef lootTable, PlayerRecord playerRecord, PeerId pid)
	{
		var rng = Rng.Create(unit.shortId, (int)pid.Value);
		var loot = SteambirdsLootTable.DrawLoot(new List<LootTableDef> { lootTable }, unit.unitConfig.cappedTier, unit,
			playerRecord.currentPlaneRecord.stdInv, ref rng);
		foreach (string itemId in loot.items)
		{
			var item = new InventoryItem(InventoryId.Create(Persist.GenerateItemId()), SBConfig.Instance.GetItemConfig(itemId));
			GameObject bag = EntHand.SingleClientCreateEntity("LootBag", unit.transform.position, 3f, UnityEngine.Random.value * 360f,
				LocalPeer.Id, Team.playerTeam, pid, null, LootBagScript.GenerateEntOptions(item, LOOT_BAG_LIFETIME));
			if (bag != null)
			{
				Jot.Out("Dropped", itemId, "for", playerRecord.GetPlayerNameOrDefault("?"));
			}
		}
		return loot.items.FirstOrDefault();
	}

	/// <summary>
	/// The player's plane is lost with its items: its XP goes to the pilot by the pilot score's
	/// conversion, the pilot levels by the pilot XP targets, and the client is shown the death
	/// summary. The account service keeps the pilot, and forgets the plane.
	/// </summary>
	private void PlayerPlaneLost(PlayerRecord playerRecord, PeerId pid, UnitScript unit)
	{
		PlaneRecord plane = playerRecord.currentPlaneRecord;
		if (plane == null || unit == null)
		{
			return;
		}
		PlayerData playerData = playerRecord.playerData;
		int pilotLevelBefore = playerRecord.pilotLevel;
		int pilotXpDelta = PilotXpFromPlaneXp(pilotLevelBefore, plane.XP);
		playerRecord.pilotXp += pilotXpDelta;
		while (!pilotXpLevelTargets.IsMaxLevel(playerRecord.pilotLevel) && playerRecord.pilotXp >= pilotXpLevelTargets.XpFromLevel(playerRecord.pilotLevel + 1))
		{
			playerRecord.LevelUpPilot();
			scribing.TrackPilotLevelUp(playerData.accountId, playerRecord.pilotLevel, null, 0);
		}
		playerData.pilot.TrackPilotXPGained(pilotXpDelta);
		scribing.TrackPilotXpAwards(playerData.accountId, plane.characterId, pilotXpDelta, playerRecord.pilotXp);
		scribing.TrackPlayerDeath(playerData.accountId, plane.characterId, plane.planeClass, plane.level, unit.transform.position.x, unit.transform.position.y,
			unit.currentSubterritoryName, unit.enemyTypeMostRecentlyDamagedBy, unit.rootAncestorOfEnemyTypeMostRecentlyDamagedBy);
		ScribeLostItems(playerData.accountId, unit, plane);
		if (playerRecord.runId != null)
		{
			scribing.TrackRunEnd(pid, "died", playerRecord.runId);
			playerRecord.runId = null;
		}
		Jot.Out("Lost", plane, "of", playerData.playerName, "pilot xp", pilotXpDelta, "level", pilotLevelBefore, "to", playerRecord.pilotLevel);

		playerData.RemovePlaneRecord(plane.characterId);
		playerRecord.activeCharacterId = null;
		Persist.backendClient.DeleteCharacter(playerRecord.accountId, playerRecord.sessionTicket, plane.characterId);
		SaveCharacter(playerRecord, playerData.pilot);
		LocalPeer.SendToPeer(pid, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientDeathSummaryInformation(plane.XP, plane.level,
			TextMachine.GetPlaneClassName(plane.planeClass), pilotLevelBefore, playerRecord.pilotLevel, pilotXpDelta, playerRecord.pilotXp));
		updatePlayerScore(pid);
	}

	/// <summary>
	/// Tells the players that watch the AI unit (ServerWatchAI) what it is doing.
	/// </summary>
	public void SendAIDebug(AI ai)
	{
		int shortId = ai.unitScript.shortId;
		string text = null;
		foreach (PlayerRecord watcher in PlayerDir.AllPlayerRecords.Values)
		{
			if (watcher.watchingAI == shortId)
			{
				text = text ?? ai.DebugText();
				LocalPeer.SendToPeer(watcher.peerId, ChannelIndex.Debug, GeneratedDispatcher.Pack_ClientReceiveAIDebug(shortId, text));
			}
		}
	}

	#endregion

	#region travel

	/// <summary>
	/// The player goes to a server of the tutorial that the account service runs; without one the
	/// player stays.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSendMeToTutorial(string tutorialDungeon, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		FindServer(tutorialDungeon, ServerRole.Tutorial, host =>
		{
			if (host == null)
			{
				Jot.Error("failed to start a tutorial instance for player", playerRecord.GetPlayerNameOrDefault("?"));
				return;
			}
			SendPlayerToServer(playerRecord, host);
		});
	}

	/// <summary>
	/// Asks the account service for a server of the scenario in the role (a dungeon's, a
	/// tutorial's, a nexus); found is given its host, or null when the service has none.
	/// </summary>
	public void FindServer(string scenario, ServerRole role, Action<Copper.RegisteredHost> found)
	{
		var serverTask = Persist.backendClient.StartServer(new Allera.ServerStartInfo { scenario = scenario, role = role.ToString().ToLower() });
		serverTask.OnComplete += _ => found(serverTask.IsFaulted ? null : serverTask.Result.ToRegisteredHost());
	}

	/// <summary>
	/// The dungeon of this server (its scenario) no longer counts as finished for the player.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void SendResetDungeonFinished(Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord != null && playerRecord.playerData.finishedDungeonTypes.Remove(EntHand.GetScenario()))
		{
			SaveCharacter(playerRecord, playerRecord.playerData.storablePlayer);
		}
	}

	/// <summary>
	/// The player finished the dungeon of this server (its scenario); the account keeps it.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void SendMarkDungeonFinished(Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord != null && !playerRecord.playerData.HasFinishedDungeon(EntHand.GetScenario()))
		{
			playerRecord.playerData.finishedDungeonTypes.Add(EntHand.GetScenario());
			SaveCharacter(playerRecord, playerRecord.playerData.storablePlayer);
		}
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSendMeToOtherNexus(string procId, Copper.MessageInfo info)
	{
		SendPlayerToNexus(info.SenderId, nexus => nexus.procId == procId);
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSendMeToNexus(Copper.MessageInfo info)
	{
		SendPlayerToNexus(info.SenderId, nexus => nexus.procId != GetProcId() && nexus.isReadyAndNotClosing && nexus.playersConnected < nexus.playersMax);
	}

	/// <summary>
	/// The portal takes the player to its host unless it is unpowered, closing or full (a dungeon's
	/// exit takes it even when full); the players of this server see one more player there.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSendMeThroughPortal(int portalShortId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		var portal = EntHand._lookupUnitNoRequest(portalShortId) as Portal;
		bool open = portal != null && portal.IsPowered && portal.TargetHost != null
			&& (portal.GetDuration() <= 0 || portal.GetTimeRemaining() > 0)
			&& (portal.IsDungeonExit || portal.TargetHost.numPlayers < portal.TargetHost.maxPlayers);
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientPortalResult(portalShortId, playerRecord != null && open));
		if (playerRecord == null || !open)
		{
			return;
		}
		portal.UpdateNumPlayers(portal.TargetHost.numPlayers + 1);
		LocalPeer.SendToAll(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceivePortalUpdate(portalShortId, portal.TargetHost.numPlayers));
		SendPlayerToServer(playerRecord, portal.TargetHost);
	}

	/// <summary>
	/// The player goes to the server that the account service says the target plays on, if it is
	/// another one (the target's plane is then met on joining, ServerRequestSpawnPlayerPlane).
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSendMeToPlayerServer(GeneralID targetPlayer, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		var target = Persist.backendClient.GetUserServer(targetPlayer);
		target.OnComplete += _ =>
		{
			if (!target.IsFaulted && target.Result.Server != null && target.Result.Server.procId != GetProcId())
			{
				SendPlayerToServer(playerRecord, target.Result.Server.ToRegisteredHost());
			}
		};
	}

	/// <summary>
	/// Tells the account service of this server (how to reach it) and of the players it holds now,
	/// so that a player's friends elsewhere find where it plays.
	/// </summary>
	private void UpdateProc()
	{
		var host = new Allera.ServerHost
		{
			procId = GetProcId(),
			procName = EntHand.GetScenario(),
			role = currentTerrainConfig.role,
			protocolVersion = EntityHandler.gameProtocolVersion,
			ips = new[] { LocalPeer.EndPoint },
			peerId = LocalPeer.Id,
			isReady = true,
			isReadyAndNotClosing = true,
			playersConnected = PlayerDir.AllPlayerRecords.Count,
		};
		Persist.backendClient.UpdateProc(host, PlayerDir.AllPlayerRecords.Values.Select(player => player.accountId).ToList());
	}

	/// <summary>
	/// The nexus servers are those the account service lists in the player's account; the first
	/// that the choice takes is where the player goes.
	/// </summary>
	private void SendPlayerToNexus(PeerId pid, Predicate<Allera.ServerHost> choice)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(pid);
		if (playerRecord == null)
		{
			return;
		}
		var accountTask = Persist.backendClient.GetSessionAccount(playerRecord.sessionTicket);
		accountTask.OnComplete += _ =>
		{
			Allera.ServerHost nexus = accountTask.IsFaulted || accountTask.Result.NexusServers == null ? null : accountTask.Result.NexusServers.Find(choice);
			if (nexus == null)
			{
				Jot.Out("No nexus for", playerRecord.GetPlayerNameOrDefault("?"));
				return;
			}
			SendPlayerToServer(playerRecord, nexus.ToRegisteredHost());
		};
	}

	/// <summary>
	/// The player's characters are kept with the account service first; then its client leaves
	/// for the host, which loads them when it joins.
	/// </summary>
	private void SendPlayerToServer(PlayerRecord playerRecord, Copper.RegisteredHost host)
	{
		Jot.Out("Sending", playerRecord.GetPlayerNameOrDefault("?"), "to", host);
		PeerId pid = playerRecord.peerId;
		SavePlayerData(playerRecord).OnComplete += _ =>
		{
			if (LocalPeer.IsConnectedTo(pid))
			{
				LocalPeer.SendToPeer(pid, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientSwitchToServer(host));
			}
		};
	}

	#endregion

	#region unlocks

	private void checkForAlwaysUnlocks(ref List<string> classNamesUnlocked)
	{
		ClassUnlocks unlockConfig = SBConfig.Instance.GetClassUnlockConfig();
		foreach (ClassUnlock unlock in unlockConfig.unlocks)
		{
			foreach (UnlockCondition condition in unlock.conditions)
			{
				if (condition.type != UnlockConditionType.Always)
				{
					continue;
				}
				classNamesUnlocked.Add(unlock.classToUnlock);
			}
		}
	}

	/// <summary>
	/// The classes unlocked by the levels the player's planes reached: every condition of the
	/// unlock is met, and none of them is Always (checkForAlwaysUnlocks takes those).
	/// </summary>
	private void checkForPlaneUnlocks(Dictionary<string, int> highestLevels, ref List<string> classNamesUnlocked)
	{
		ClassUnlocks unlockConfig = SBConfig.Instance.GetClassUnlockConfig();
		foreach (ClassUnlock unlock in unlockConfig.unlocks)
		{
			if (unlock.conditions.Length > 0
				&& unlock.conditions.All(condition => condition.type != UnlockConditionType.Always && condition.IsConditionMet(highestLevels)))
			{
				classNamesUnlocked.Add(unlock.classToUnlock);
			}
		}
	}

	private void unlockPlaneClass(PlayerRecord playerRecord, PeerId playerId, string classId)
	{
		PlayerClassConfig classConfig = SBConfig.Instance.GetPlayerClassConfig(classId);
		// the client hears of it with the join's or the level's update, which shows it as new
		if (classConfig != null && !string.IsNullOrEmpty(classConfig.unlockItemId) && Persist.CountUnlocks(playerRecord, classConfig.unlockItemId) == 0)
		{
			GiveAccountItem(playerRecord, playerId, classConfig.unlockItemId, "unlock", "unlock");
		}
	}

	/// <summary>
	/// Puts the item on the player's account (the account service keeps it) and tells the client
	/// of the slots it gives; returns the new item's id.
	/// </summary>
	public string GiveAccountInventoryItem(PlayerRecord playerRecord, PeerId playerId, string itemId, string reason)
	{
		return GiveAccountItem(playerRecord, playerId, itemId, null, reason);
	}

	/// <summary>
	/// Unlocks the item id (a plane class, a variant...) unless the player has it already; returns
	/// the new account item's id, or null.
	/// </summary>
	public string UnlockItemId(PlayerRecord playerRecord, PeerId playerId, string itemId)
	{
		if (string.IsNullOrEmpty(itemId) || Persist.CountUnlocks(playerRecord, itemId) > 0)
		{
			return null;
		}
		string accountItemId = GiveAccountItem(playerRecord, playerId, itemId, "unlock", "unlock");
		LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdatePlayerDataUnlocks(playerRecord.playerData.unlocks));
		return accountItemId;
	}

	private string GiveAccountItem(PlayerRecord playerRecord, PeerId playerId, string itemId, string itemClass, string reason)
	{
		PlayerData playerData = playerRecord.playerData;
		string accountItemId = Persist.GiveAccountInventoryItemHelper(playerRecord, itemId, itemClass, reason, Persist.GenerateItemId);
		Persist.backendClient.GiveUserItem(playerRecord.accountId, playerRecord.sessionTicket, playerData.nonStandartItems.Last(), reason);
		Jot.Out("Gave", itemId, "to", playerData.playerName, "for", reason);
		LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdatePlayerDataSlots(
			playerData.numHangarSlots, playerData.numAdditionalStorageSlots, playerData.numAdditionalInventorySlots, playerData.numSkillLoadoutSlots));
		return accountItemId;
	}

	#endregion

	#region scoring

	/// <summary>
	/// Applies the timed percentage bonus first, then the cap. If the plane is below max level, one
	/// award may not exceed half of the XP span of its current level. For example, a 1000 XP span
	/// caps the award at 500. At max level, the cap is xpLimitForMaxLevel scaled by the bonus and
	/// the multiplier, or there is no cap when that limit is 0 or less.
	/// </summary>
	private int GetXpActuallyAwarded(PlayerRecord playerRecord, int xpAmount, bool capXp = true, float postMaxLevelLimitMultiplier = 1f)
	{
		float bonusMultiplier = 1f;
		PlayerData playerData = playerRecord.playerData;
		if (playerData != null && playerData.planeXpAdditionalPercentageUntil >= unixTimestampOfFixedUpdate && playerData.planeXpAdditionalPercentage > 0)
		{
			// Integer math truncates. 37 XP with 10% gives a bonus of 3, for 40 in total.
			int bonusXp = xpAmount * playerData.planeXpAdditionalPercentage / 100;
			xpAmount += bonusXp;
			bonusMultiplier = 1f + playerData.planeXpAdditionalPercentage / 100f;
		}

		if (capXp)
		{
			// currentPlaneRecord must be non-null whenever capXp is true.
			PlaneRecord plane = playerRecord.currentPlaneRecord;
			if (!planeXpLevelTargets.IsMaxLevel(plane.level))
			{
				int xpForLevel = planeXpLevelTargets.XpFromCurLevelStartToFinish(plane.XP);
				if (xpAmount > xpForLevel / 2)
				{
					return xpForLevel / 2;
				}
			}
			else if (globals.xpLimitForMaxLevel > 0)
			{
				float xpLimit = globals.xpLimitForMaxLevel * bonusMultiplier * postMaxLevelLimitMultiplier;
				if (xpAmount > xpLimit)
				{
					return (int)xpLimit;
				}
			}
		}
		return xpAmount;
	}

	/// <summary>
	/// Gives the player's plane the XP that the caps allow and levels it up by the plane XP targets:
	/// a level its class never reached before is kept as the class's highest, and unlocks the
	/// classes that wait on it. The account service keeps the plane; the client is told unless
	/// updateClient is false. Returns the XP given.
	/// </summary>
	public int scoreXp(PeerId playerId, int xpAmount, bool capXp = true, float postMaxLevelLimitMultiplier = 1f, bool updateClient = true)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(playerId);
		PlaneRecord plane = playerRecord == null ? null : playerRecord.currentPlaneRecord;
		if (plane == null || xpAmount <= 0)
		{
			return 0;
		}
		int awarded = GetXpActuallyAwarded(playerRecord, xpAmount, capXp, postMaxLevelLimitMultiplier);
		plane.XP += awarded;
		bool leveledUp = false;
		while (!planeXpLevelTargets.IsMaxLevel(plane.level) && plane.XP >= planeXpLevelTargets.XpFromLevel(plane.level + 1))
		{
			playerRecord.LevelUpPlane();
			leveledUp = true;
		}
		PlayerData playerData = playerRecord.playerData;
		if (leveledUp)
		{
			Jot.Out("Plane", plane.characterId, "of", playerData.playerName, "reached level", plane.level);
			Vector3 position = GetPlayerPosition(playerId);
			scribing.TrackPlaneLevelUp(playerData.accountId, plane.characterId, plane.planeClass, plane.level, position.x, position.y, null);
			if (plane.level > playerData.GetHighestLevelReached(plane.planeClass))
			{
				playerData.highestLevels[plane.planeClass] = plane.level;
				SaveCharacter(playerRecord, playerData.storablePlayer);
				LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdateHighestLevels(playerData.highestLevels));
				var classNamesUnlocked = new List<string>();
				checkForPlaneUnlocks(playerData.highestLevels, ref classNamesUnlocked);
				foreach (string classId in classNamesUnlocked)
				{
					unlockPlaneClass(playerRecord, playerId, classId);
				}
			}
		}
		SaveCharacter(playerRecord, plane);
		if (updateClient)
		{
			updatePlayerScore(playerId, false, leveledUp);
		}
		return awarded;
	}

	public int PilotXpFromPlaneXp(int pilotLevel, int planeXp)
	{
		return SBConfig.Instance.GetPilotScoreConfig().ScoreFromXp(pilotLevel, planeXp);
	}

	#endregion

	#region skills

	/// <summary>
	/// The pilot takes the skill to that level (0 forgets it) by the pilot's rules: the points its
	/// level gives, the skill's levels, the requirements of the skill's group, whose other skill
	/// it gives up. A change the rules refuse is answered with the skill's id.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestSkillChange(string id, int targetLevel, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Pilot pilot = playerRecord == null ? null : playerRecord.GetPilot();
		if (pilot == null)
		{
			return;
		}
		string error = pilot.GetSkillChangeError(id, targetLevel);
		if (error != null)
		{
			Jot.Out("Refusing skill", id, targetLevel, "to", playerRecord.playerData.playerName, error);
			LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientSkillChangeError(id));
			return;
		}
		foreach (string otherId in SBConfig.Instance.skillTreeConfig.GetGroupForSkill(id).skills)
		{
			pilot.skills.Remove(otherId);
		}
		if (targetLevel > 0)
		{
			pilot.skills[id] = targetLevel;
		}
		Jot.Out("Skill", id, targetLevel, "for", playerRecord.playerData.playerName);
		SendPilotSkills(playerRecord, info.SenderId);
	}

	/// <summary>
	/// The pilot flies with another of its loadouts, one of the slots the account has.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestSkillLoadoutChange(int loadoutIndex, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.GetPilot() == null || loadoutIndex < 0 || loadoutIndex >= playerRecord.playerData.GetNumSkillLoadoutSlots())
		{
			return;
		}
		Pilot pilot = playerRecord.GetPilot();
		while (pilot.skillLoadouts.Count <= loadoutIndex)
		{
			pilot.skillLoadouts.Add(new Dictionary<string, int>());
		}
		pilot.skillLoadoutIndex = loadoutIndex;
		SendPilotSkills(playerRecord, info.SenderId);
	}

	/// <summary>
	/// The loadout forgets all its skills, and the pilot flies with it.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestSkillLoadoutWipe(int loadoutIndex, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Pilot pilot = playerRecord == null ? null : playerRecord.GetPilot();
		if (pilot == null || loadoutIndex < 0 || loadoutIndex >= pilot.skillLoadouts.Count)
		{
			return;
		}
		pilot.skillLoadouts[loadoutIndex].Clear();
		pilot.skillLoadoutIndex = loadoutIndex;
		SendPilotSkills(playerRecord, info.SenderId);
	}

	/// <summary>
	/// The pilot's skills count from now on; the account service keeps them and the client is
	/// given the loadout flown.
	/// </summary>
	private void SendPilotSkills(PlayerRecord playerRecord, PeerId pid)
	{
		Pilot pilot = playerRecord.GetPilot();
		pilot.RefreshSkills();
		SaveCharacter(playerRecord, pilot);
		LocalPeer.SendToPeer(pid, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_UpdatePlayerSkills(pilot.skillLoadoutIndex, pilot.skills));
	}

	#endregion

	#region conversations

	/// <summary>
	/// A conversation the client may ask for itself (clientTriggerable) starts on its screen.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestConversation(string conversationId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		ConversationConfig conversation = SBConfig.Instance.conversationsFile.GetConversation(conversationId);
		if (playerRecord != null && conversation != null && conversation.clientTriggerable)
		{
			TriggerConversation(playerRecord, conversationId);
		}
	}

	/// <summary>
	/// The player's client opens the conversation of the conversations config (ConversationUI),
	/// after any it is showing.
	/// </summary>
	public void TriggerConversation(PlayerRecord playerRecord, string conversationId)
	{
		Jot.Out("Conversation", conversationId, "for", playerRecord.GetPlayerNameOrDefault("?"));
		LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientStartConversation(conversationId));
	}

	/// <summary>
	/// The safety and the hold each player's plane is under while its client shows a conversation.
	/// </summary>
	private Dictionary<PeerId, CancellationToken[]> conversationTokens = new Dictionary<PeerId, CancellationToken[]>();

	/// <summary>
	/// As on the client, the player's plane is safe and held while the conversation is shown; a
	/// second report of one already shown changes nothing.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportConversationStart(string conversationId, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		UnitScript unit = playerRecord == null ? null : playerRecord.entity as UnitScript;
		if (unit == null || conversationTokens.ContainsKey(info.SenderId))
		{
			return;
		}
		var tokens = new[] { new CancellationToken(CancelStartState.Cancellable), new CancellationToken(CancelStartState.Cancellable) };
		unit.makeSafeWhile(tokens[0], "modal conversation");
		unit.makeStuckWhile(tokens[1], "modal conversation");
		conversationTokens.Add(info.SenderId, tokens);
	}

	/// <summary>
	/// The plane is let go at once and stays safe for the global conversationEndSafety more.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportConversationEnd(string conversationId, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		CancellationToken[] tokens;
		if (!conversationTokens.TryGetValue(info.SenderId, out tokens))
		{
			return;
		}
		conversationTokens.Remove(info.SenderId);
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		UnitScript unit = playerRecord == null ? null : playerRecord.entity as UnitScript;
		if (unit != null)
		{
			unit.AddTimedTokenCancel(tokens[0], globals.conversationEndSafety);
		}
		else
		{
			tokens[0].EnsureCancelled();
		}
		tokens[1].EnsureCancelled();
	}

	#endregion

	/// <summary>
	/// Records each non-empty slot of the lost plane's inventory as a move into the void under a
	/// single transaction id. Items in cargo get a computed equippable code. All other slots are
	/// marked equippable now.
	/// </summary>
	private void ScribeLostItems(GeneralID accountId, Entity entity, PlaneRecord plane)
	{
		if (plane == null)
		{
			return;
		}
		UnitScript unit = entity as UnitScript;
		if (unit == null)
		{
			return;
		}

		Vector3 lostAt = unit.transform.position;
		Inventory.StandardInventory inventory = plane.stdInv;
		m_tmpInvItemPairs.Clear();
		inventory.AllItems(m_tmpInvItemPairs);

		string transactionId = Utils.GenerateRandomId();
		for (int i = 0; i < m_tmpInvItemPairs.Count; ++i)
		{
			Inventory.InvItemPair pair = m_tmpInvItemPairs[i];
			if (pair.item == null)
			{
				continue;
			}

			int? equippableCode = PhantasmBinding.EQUIPPABLE_NOW;
			if (pair.position.location == Inventory.InventoryLocation.Cargo)
			{
				equippableCode = PhantasmBinding.GetEquippableCode(unit, pair.item);
			}
			scribing.TrackMoveItem(transactionId, pair.item, lostAt, accountId.ToString(), PhantasmBinding.MoveItemVenue.Plane, plane.characterId, pair.position, equippableCode, null, PhantasmBinding.MoveItemVenue.Void, null, Inventory.InventoryPosition.Invalid, null);
		}
	}

	public void updatePlayerScore(PeerId playerId, bool fromPersistence = false, bool includeUnlocks = false, bool includeCurrencies = false)
	{
		AssertServer();
		PlayerRecord playerRecord = Instance.PlayerDir.GetPlayerRecord(playerId);
		if (playerRecord == null)
		{
			Jot.Warn("updatePlayerScore playerRecord is null for", playerId);
			return;
		}

		PlaneRecord plane = playerRecord.currentPlaneRecord;
		Dictionary<string, int> currencies = null;
		if (includeCurrencies && playerRecord.playerData != null)
		{
			// s_tmpCurrencies is a shared static buffer. It is overwritten on each call and must
			// not be held after the send.
			ObscuredDictionaryPlus.AssignDictionary(playerRecord.playerData.currencies, s_tmpCurrencies);
			currencies = s_tmpCurrencies;
		}

		LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdatePlayer(
			plane == null ? string.Empty : plane.characterId,
			plane == null ? 0 : plane.XP,
			plane == null ? 0 : plane.level,
			playerRecord.pilotXp,
			playerRecord.pilotLevel,
			includeUnlocks ? playerRecord.playerData.unlocks : null,
			fromPersistence,
			currencies));
	}

	#region connection

	/// <summary>
	/// The account service tells who the ticket belongs to; a client of another version or with a
	/// ticket the service doesn't know is disconnected with a reason the client shows.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSetSessionTicket(string sessionTicket, string clientVersion, string username, Copper.MessageInfo info)
	{
		PeerId pid = info.SenderId;
		Jot.Out("Session ticket from", username, pid, "client version", clientVersion);
		if (clientVersion != GameVersion.buildNumber())
		{
			LocalPeer.Disconnect(pid, "Client version too old", true);
			return;
		}
		var accountTask = Persist.backendClient.GetSessionAccount(sessionTicket);
		accountTask.OnComplete += _ =>
		{
			if (!LocalPeer.IsConnectedTo(pid))
			{
				return;
			}
			if (accountTask.IsFaulted)
			{
				Jot.Out("Refusing", username, pid, accountTask.Fault.Message);
				LocalPeer.Disconnect(pid, "DC01", true);
				return;
			}
			Allera.Account account = accountTask.Result;
			var charactersTask = Persist.backendClient.GetCharacters(account.UserId, sessionTicket);
			var itemsTask = Persist.backendClient.GetUserInventory(account.UserId, sessionTicket);
			new UTaskCollection(new List<UTask> { charactersTask, itemsTask }).OnComplete += loaded =>
			{
				if (!LocalPeer.IsConnectedTo(pid))
				{
					return;
				}
				if (loaded.IsFaulted)
				{
					Jot.Out("Can't load the characters of", username, pid, loaded.Fault.Message);
					LocalPeer.Disconnect(pid, "DC02", true);
					return;
				}
				PlayerData playerData = NewPlayerData(account);
				LoadPlayerData(playerData, charactersTask.Result, itemsTask.Result);
				AcceptPlayerConnection(pid, playerData);
				PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(pid);
				playerRecord.sessionTicket = sessionTicket;
				playerRecord.clientVersion = clientVersion;

				var classNamesUnlocked = new List<string>();
				checkForAlwaysUnlocks(ref classNamesUnlocked);
				checkForPlaneUnlocks(playerData.highestLevels, ref classNamesUnlocked);
				foreach (string classId in classNamesUnlocked)
				{
					unlockPlaneClass(playerRecord, pid, classId);
				}
				LocalPeer.SendToPeer(pid, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdatePlayerDataUnlocks(playerData.unlocks));
			};
		};
	}

	/// <summary>
	/// The player's characters as the account service keeps them (the player, its storage, its
	/// pilot and its planes) and the account's items, which give the unlocks and slots.
	/// </summary>
	private void LoadPlayerData(PlayerData playerData, List<Allera.Character> characters, List<Allera.Item> items)
	{
		foreach (var character in characters)
		{
			if (character.type == Persist.TAG_PLAYER)
			{
				playerData.storablePlayer.LoadFrom(character);
			}
			else if (character.type == Persist.TAG_STORAGE)
			{
				playerData.storableStorage.LoadFrom(character);
			}
			else if (character.type == Persist.TAG_PILOT)
			{
				playerData.pilot.LoadFrom(character);
			}
			else if (character.type == Persist.TAG_PLANE)
			{
				var plane = new PlaneRecord(playerData.accountId);
				plane.LoadFrom(character);
				playerData.planes.Add(plane);
			}
		}
		playerData.nonStandartItems = items;
		Persist.UpdatePlayerDataByAccountItems(playerData);
		playerData.pilot.UpdateAfterPersisting(playerData);
	}

	/// <summary>
	/// Keeps the character with the account service, in the name of the player's session.
	/// </summary>
	private UTask SaveCharacter(PlayerRecord playerRecord, Backend.IStorableCharacter storable)
	{
		return Persist.backendClient.SaveCharacter(playerRecord.accountId, playerRecord.sessionTicket, ToCharacter(storable));
	}

	private static Allera.Character ToCharacter(Backend.IStorableCharacter storable)
	{
		var character = new Allera.Character();
		storable.SaveInto(character);
		return character;
	}

	/// <summary>
	/// All of the player's characters: the player, its storage, its pilot and its planes.
	/// </summary>
	private static IEnumerable<Backend.IStorableCharacter> StorableCharacters(PlayerData playerData)
	{
		yield return playerData.storablePlayer;
		yield return playerData.storableStorage;
		yield return playerData.pilot;
		foreach (PlaneRecord plane in playerData.planes)
		{
			yield return plane;
		}
	}

	/// <summary>
	/// Saves all of the player's characters; the task completes when the account service has them all.
	/// </summary>
	private UTask SavePlayerData(PlayerRecord playerRecord)
	{
		return new UTaskCollection(StorableCharacters(playerRecord.playerData).Select(storable => SaveCharacter(playerRecord, storable)).ToList());
	}

	/// <summary>
	/// What a player starts with: a pilot with a random portrait, an empty storage and the slots
	/// the account's items give.
	/// </summary>
	private PlayerData NewPlayerData(Allera.Account account)
	{
		var playerData = new PlayerData();
		playerData.accountId = account.UserId;
		playerData.playerName = account.Username;
		playerData.email = account.Email;
		playerData.steamId = account.SteamId;
		playerData.playerCharacterId = Persist.backendClient.GenerateCharacterId();
		playerData.storageCharacterId = Persist.backendClient.GenerateCharacterId();
		playerData.storageInv = new Inventory.StandardInventory(account.UserId, playerData.storageCharacterId, Persist.BASE_STORAGE_CAPACITY, Inventory.InventoryOwner.Storage);
		playerData.pilot = new Pilot(account.UserId, true, false);
		playerData.pilot.CharacterId = Persist.backendClient.GenerateCharacterId();
		var rng = Rng.Create(account.UserId.GetHashCode());
		playerData.pilot.portrait = Portrait.GenerateRandomPortrait(portraitDatabase, ref rng);
		Persist.UpdatePlayerDataByAccountItems(playerData);
		return playerData;
	}

	/// <summary>
	/// Registers the player (its record, short id space and viewpoint at the start) and welcomes
	/// it with the world and its data.
	/// </summary>
	private void AcceptPlayerConnection(PeerId pid, PlayerData playerData)
	{
		PlayerDir.RegisterPlayer(pid);
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(pid);
		playerRecord.playerData = playerData;
		playerRecord.accountId = playerData.accountId;
		Jot.Out("Accepted player", playerData.playerName, playerData.accountId, pid);
		UpdateProc();
		QuestManager.Instance.ProcessInstancesFromPlayerData(playerRecord, true);

		int clientHostSpace = EntHand.shortIdSystem.RegisterPlayer(pid);
		EntHand.Viewpoints.Add(EntHand, pid, GetPlayerStartPosition());

		var grid = worldMaker.subTerritoryGrid;
		LocalPeer.SendToPeer(pid, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientWelcomeMessage(
			currentTerrainConfig.name, grid.CellSize, grid.WorldRadius, WorldLayout.wallsPerCell,
			currentTerrainConfig.role, GetProcId(), EntHand.GetScenario(), EntHand.GetScenario(),
			clientHostSpace, playerData, PhantasmBinding.WorldId, worldMaker.BossesInitial, worldMaker.BossesRemaining));
		LocalPeer.SendToPeer(pid, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientSetClientMapInfo(worldMaker.GetClientMapInfo()));

		foreach (var kp in playerData.accumulatedItems)
		{
			scribing.TrackDescribeAccumulatedIventoryItems(kp.Key, kp.Value, playerData.accountId, playerData.storageCharacterId);
		}
		// the items of the player's planes (equippable by their classes) and of its storage
		foreach (PlaneRecord plane in playerData.planes)
		{
			DescribeInventory(playerData, plane.stdInv, SBConfig.Instance.GetPlayerClassConfig(plane.planeClass));
		}
		DescribeInventory(playerData, playerData.storageInv, null);
		playerData.lastDescribed = DateTime.UtcNow;
	}

	private void DescribeInventory(PlayerData playerData, Inventory.StandardInventory inv, PlayerClassConfig playerClass)
	{
		m_tmpInvItemPairs.Clear();
		inv.AllItems(m_tmpInvItemPairs);
		foreach (Inventory.InvItemPair pair in m_tmpInvItemPairs.Where(pair => pair.item != null))
		{
			scribing.TrackDescribeInventory(pair.item, playerData.accountId, inv.CharacterId, pair.position, PhantasmBinding.GetEquippableCode(playerClass, pair.item));
		}
	}

	/// <summary>
	/// A unit about to be killed leaves its player's record and the loot it still held.
	/// </summary>
	private void deregisterUnit(Entity entity)
	{
		PeerId pid = PlayerDir.GetPeerId(entity.gameObject);
		KillReason reason = entity.killInfo.killReason;
		if (pid.IsValid)
		{
			// as the client has it: a plane that only changed or left is kept, else it is lost
			if (reason != KillReason.ChangePlane && reason != KillReason.Disconnected)
			{
				PlayerPlaneLost(PlayerDir.GetPlayerRecord(pid), pid, entity as UnitScript);
			}
			PlayerDir.GetPlayerRecord(pid).ClearUnit();
		}
		else if (entity.killInfo.reasonIsDestroyed())
		{
			ServerUnitDestroyed(entity);
		}
		lootBagItemsStillAvailable.Remove(entity.shortId);
		for (int i = entity.questTargetFor.Count - 1; i >= 0; --i)
		{
			ClearQuestGuidanceTargetForPlayer(entity, entity.questTargetFor[i]);
		}
	}

	#endregion

	public void AnnounceTextToAll(string msg)
	{
		LocalPeer.SendToAll(ChannelIndex.Chat, GeneratedDispatcher.Pack_ClientReceiveText(msg, GameClient.ClientTextType.ServerSays));
	}

	/// <summary>
	/// Elevation depends only on the 2D distance from the origin and is clamped to 0 or more. It is
	/// 0 when no terrain config is set.
	/// </summary>
	public float GetElevation(Vector3 position)
	{
		if (currentTerrainConfig == null)
		{
			return 0f;
		}
		float elevation = currentTerrainConfig.DistanceToElevation(Utils.EuclideanNorm2D(position));
		if (elevation < 0f)
		{
			return 0f;
		}
		return elevation;
	}

	public void IncrementPlayerStatsGameObject(GameObject playerUnit, int unitShortId, float health, float energy, Vector3 position, bool capHealthEffect)
	{
		PeerId playerId = this.PlayerDir.GetPeerId(playerUnit);
		if (!playerId.IsValid)
		{
			Debug.LogWarning("Couldn't find player for unit " + playerUnit);
			return;
		}
		LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_IncrementPlayerStats(playerId, unitShortId, health, energy, position, capHealthEffect));
	}

	private Vector3 GetPlayerPosition(PeerId playerId)
	{
		AssertServer();
		PlayerRecord playerRecord = this.PlayerDir.GetPlayerRecord(playerId);
		if (playerRecord == null || playerRecord.unit == null)
		{
			return GetPlayerStartPosition();
		}
		return playerRecord.unit.transform.position;
	}

	private Vector3 GetPlayerStartPosition()
	{
		return worldMaker.GetPlayerStartPosition();
	}

	private Vector3 GetPlayerVelocity(PeerId playerId)
	{
		AssertServer();
		PlayerRecord playerRecord = this.PlayerDir.GetPlayerRecord(playerId);
		if (playerRecord == null || playerRecord.entity == null)
		{
			return new Vector3(0f, 0f, 0f);
		}
		return playerRecord.entity.currentVelocity;
	}

	private void ServerCalcBaseDifficulty()
	{
	}

	public float BaseDifficulty
	{
		get
		{
			return baseDifficulty;
		}
	}

	#region grids

	/// <summary>
	/// playerCount changes here only for players. An enemy that is not yet instantiated, or is
	/// instantiated from another template, is defrosted and activated at once if its config has
	/// activateOnSpawn set.
	/// </summary>
	public void AddUnitReferenceToGrid(UnitReference newUnitRef, bool isPlayer)
	{
		AssertServer();
		if (isPlayer)
		{
			playerGrid.Add(newUnitRef, newUnitRef.Position.XY());
			playerCount++;
		}
		else
		{
			enemyGrid.AddUnit(newUnitRef);
			UnitConfig unitConfig = SBConfig.Instance.GetUnitConfig(newUnitRef.TemplateName);
			// unitConfig is dereferenced without a check. The template name must have a unit
			// config.
			if (newUnitRef.Instance == null || newUnitRef.Instance.templateName != unitConfig.templateName)
			{
				if (unitConfig.activateOnSpawn)
				{
					UnitScript defrosted = newUnitRef.Defrost(EntHand, LocalPeer.Id);
					defrosted.gameObject.SetActive(true);
				}
			}
		}
	}

	public void RemoveFreezeDriedUnit(UnitReference frozenUnit)
	{
		enemyGrid.RemoveUnit(frozenUnit);
	}

	public void AddUnitToGrid(UnitScript unitScript)
	{
		AssertServer();
		if (GetIslandQuestEnemyConfig(unitScript) != null)
		{
			islandQuestEnemies.Add(unitScript, unitScript.transform.position.XY());
		}
	}

	/// <summary>
	/// playerCount drops only if the grid actually held the reference, so removing the same unit
	/// twice does not skew the count. Players are looked up by PreviousPosition, so that must still
	/// be the position they were added or last moved to.
	/// </summary>
	public void RemoveUnitFromGrid(UnitScript unit)
	{
		AssertServer();
		if (GetIslandQuestEnemyConfig(unit) != null)
		{
			islandQuestEnemies.Remove(unit, unit.transform.position.XY());
		}

		if (IsPlayerObject(unit))
		{
			bool removed = playerGrid.Remove(unit.Reference, unit.PreviousPosition);
			if (removed)
			{
				playerCount--;
			}
		}
		else if (unit != null)
		{
			enemyGrid.RemoveUnit(unit.Reference);
		}
		worldMaker.RemoveUnit(unit);
	}

	/// <summary>
	/// oldPos must match the position the unit is currently stored under in each grid, or the move
	/// cannot find the old cell.
	/// </summary>
	public void UpdateRegionForUnit(UnitScript unitScript, Vector3 newPos, Vector3 oldPos)
	{
		AssertServer();
		if (GetIslandQuestEnemyConfig(unitScript) != null)
		{
			islandQuestEnemies.Move(unitScript, oldPos.XY(), newPos.XY());
		}

		if (IsPlayerObject(unitScript))
		{
			playerGrid.Move(unitScript.Reference, oldPos, newPos);
		}
		else
		{
			enemyGrid.MoveUnit(unitScript.Reference, oldPos, newPos);
		}
	}

	/// <summary>
	/// Counts the unit in the territory under it, and tells its player when that changes.
	/// </summary>
	public void UpdateTerritoryForUnit(GameObject unit, Vector3 newPos)
	{
		AssertServer();
		UnitScript unitScript = unit.GetComponent<UnitScript>();
		string territoryName = worldMaker.GetCleanTerritoryName(newPos);
		if (unitScript == null || unitScript.currentSubterritoryName == territoryName)
		{
			return;
		}
		unitScript.currentSubterritoryName = territoryName;
		PeerId playerId = PlayerDir.GetPeerId(unit);
		if (playerId.IsValid)
		{
			LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ReceiveCurrentSubterritoryName(territoryName));
		}
	}

	/// <summary>
	/// Despite the name, this activates only player-controlled objects and deactivates everything
	/// else.
	/// </summary>
	public void SetActiveIfNearPlayer(GameObject unit)
	{
		AssertServer();
		bool isPlayer = unit.GetComponent<PlayerUnitController>() != null;
		unit.SetActive(isPlayer);
	}

	public bool IsPlayerObject(UnitScript unit)
	{
		return unit is PlayerScript;
	}

	#endregion

	/// <summary>
	/// The server's step: the world (its first spawn on the first step), the spawns the AI asked
	/// for, the entities' server updates, then the kills flagged meanwhile.
	/// </summary>
	private void LocalFixedUpdate(float elapsed)
	{
		if (!IsServer || worldMaker == null)
		{
			return;
		}
		if (firstFixedUpdate)
		{
			// the world's first entities are the server's: the entity handler knows it is before its own step
			EntHand.SetStateCaches();
			StartCoroutine(worldMaker.StartSpawning());
		}
		using (AnomalyScript.Detector.Block("WorldMaker.Update"))
		{
			worldMaker.Update(elapsed);
		}
		// Spawns queued while these are serviced wait for the next step.
		int queued = spawnRequests.Count;
		for (int i = 0; i < queued; ++i)
		{
			ServiceSpawnRequest(spawnRequests[i]);
		}
		spawnRequests.RemoveRange(0, queued);

		UpdatePlayerBuffs();
		EntHand.LocalFixedUpdate(elapsed);
		killFlaggedUnits();
		UpdateAuditLinks();
	}

	void LateUpdate()
	{
		using (AnomalyScript.Detector.Block("GameServer.LateUpdate"))
		{
			if (IsServer)
			{
				using (AnomalyScript.Detector.Block("AIActivationControl"))
				{
					aiActivationControl.ServerUpdate(this);
				}
				ServerCalcBaseDifficulty();
				foreach (PlayerRecord record in PlayerDir.AllPlayerRecords.Values)
				{
					record.chatRateLimiter.Update(Time.deltaTime);
				}
				SendServerStats();
			}
		}
	}

	void VerifyCurrentlyActiveUnits()
	{
		aiActivationControl.AssertCurrentlyActiveUnits();
	}

	public int ActiveAIUnitCount
	{
		get
		{
			AssertServer();
			return aiActivationControl.ActiveAIUnitCount;
		}
	}

	public UnitScript GetActiveAIUnitAtIndex( int activeIndex )
	{
		AssertServer();
		return aiActivationControl.GetActiveAIUnitAtIndex( activeIndex );
	}

	public LoreText SpawnLoreText( Vector3 position, string textId, int seed)
	{
		NetBuffer options = LoreText.CreateEntOptions( textId, seed );
		GameObject baseObject = EntHand.CreateEntity("LoreText", position, 0, 0, LocalPeer.Id, Team.playerTeam, EntityHandler.NO_UNIT_REF, null, options);
		var loreText = baseObject.GetComponent<LoreText>();
		loreText.TextId = textId;

		return loreText;
	}

	public Portal SpawnPortal( Vector3 position, Copper.RegisteredHost host, bool isDungeonPortal = false, string dungeon_type = null, float timeStart = 0, float timeFinish = 0, bool isPowered = true, bool isDungeonExit = false )
	{
		NetBuffer options = Portal.CreateEntOptions( host, isDungeonPortal, dungeon_type, timeStart, timeFinish, isPowered, isDungeonExit );
		GameObject baseObject = EntHand.CreateEntity( "Portal", position, 0, 0, LocalPeer.Id, Team.playerTeam, EntityHandler.NO_UNIT_REF, null, options );
		var spawned = baseObject.GetComponent<Portal>();
		spawned.TargetHost = host;

		return spawned;
	}

	private bool isArtificalOverloadEnabled = false;

	#region slash commands

	public bool ShowingDebugInfo()
	{
		return false;
	}
	private bool CalculateShowingDebugInfo()
	{
		return false;
	}

	/// <summary>
	/// The commands a client does not know itself come here; they are for admins, and the player
	/// is told when one is unknown or refused.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void SlashCommand( List<string> pieces, Copper.MessageInfo info )
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || pieces == null || pieces.Count == 0)
		{
			return;
		}
		SetupServerCommands();
		if (!serverCommands.HasCommand(pieces[0]))
		{
			EntHand.SendTextToClient(info.SenderId, "/server_status/command_unknown");
			return;
		}
		if (!IsPlayerAdmin(info.SenderId))
		{
			Jot.Out("Refusing", pieces[0], "to", playerRecord.GetPlayerNameOrDefault("?"));
			EntHand.SendTextToClient(info.SenderId, "/server_status/command_not_allowed");
			return;
		}
		Jot.Out("Slash command", string.Join(" ", pieces.ToArray()), "from", playerRecord.GetPlayerNameOrDefault("?"));
		serverCommands.Context = playerRecord;
		serverCommands.ProcessCommand(pieces);
	}

	// The server's commands; Context is the record of the player who sent one.
	CommandParser serverCommands = new CommandParser();

	/// <summary>
	/// The commands the clients send the server: /serverperf (the server's frame stats, on or
	/// off), /reset_self (a new pilot) and /reset_tutorial (the tutorials count as not flown).
	/// </summary>
	void SetupServerCommands()
	{
		if (serverCommands.Count > 0)
		{
			return;
		}
		serverCommands.OnError = text => EntHand.SendTextToClient(((PlayerRecord)serverCommands.Context).peerId, text);
		serverCommands.OnPrint = serverCommands.OnError;
		serverCommands.AddCommand("/serverperf", null, (cp, pieces) =>
		{
			var record = (PlayerRecord)cp.Context;
			record.receivesServerStats = !record.receivesServerStats;
		});
		serverCommands.AddCommand("/reset_self", null, (cp, pieces) =>
		{
			var record = (PlayerRecord)cp.Context;
			record.GetPilot().WipeLocally();
			SaveCharacter(record, record.GetPilot());
			LocalPeer.SendToPeer(record.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientWipePilot());
		});
		serverCommands.AddCommand("/reset_tutorial", null, (cp, pieces) =>
		{
			var record = (PlayerRecord)cp.Context;
			record.playerData.finishedDungeonTypes.RemoveAll(type => type.Contains("Tutorial"));
			SaveCharacter(record, record.playerData.storablePlayer);
		});
	}

	/// <summary>
	/// Each frame, the players who asked (/serverperf) get the server's frame stats.
	/// </summary>
	void SendServerStats()
	{
		PerfMonitor perf = PerfMonitor.Instance;
		if (perf == null)
		{
			return;
		}
		foreach (PlayerRecord record in PlayerDir.AllPlayerRecords.Values)
		{
			if (record.receivesServerStats)
			{
				LocalPeer.SendToPeer(record.peerId, ChannelIndex.Debug, GeneratedDispatcher.Pack_ClientReceiveServerStats(
					perf.frameCount, perf.lastFrameTime, perf.lastUpdateTime, perf.lastFixedTime, perf.lastGraphicsTime, perf.lastFrameWasGC));
			}
		}
	}
	#endregion

	#region login

    public bool IsPlayerAdmin(PeerId playerId)
    {
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(playerId);
		return playerRecord != null && playerRecord.playerData != null && playerRecord.playerData.permissions.Has(PermissionEnum.Admin);
    }

	#endregion

	#region friends

	/// <summary>
	/// What the asking player may know of a player on this server: its name, plane and pilot; of
	/// an account that plays on another server, its name and that server (as the account service
	/// has it), which the player may join; of one that plays nowhere, its name and no server (it is
	/// offline); of an account the service doesn't know, that it is not here.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestRemotePlayerData(GeneralID accountId, Copper.MessageInfo info)
	{
		PlayerRecord other = PlayerDir.GetPlayerRecordByAccountId(accountId);
		if (other == null || other.playerData == null)
		{
			var elsewhere = Persist.backendClient.GetUserServer(accountId);
			elsewhere.OnComplete += _ =>
			{
				if (elsewhere.IsFaulted)
				{
					LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveAbsenceOfRemotePlayerData(accountId));
					return;
				}
				// (the service may still name this server for a player that has just left it)
				Allera.ServerHost server = elsewhere.Result.Server != null && elsewhere.Result.Server.procId != GetProcId() ? elsewhere.Result.Server : null;
				// a plane level of 0 and a blank pilot: the client keeps the portrait it has of the player
				LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveRemotePlayerData(
					0, accountId, elsewhere.Result.Username, false, 0, new Pilot(accountId, false, false) { portrait = new Portrait() }, null,
					server == null ? null : server.procName, server != null && server.isReadyAndNotClosing));
			};
			return;
		}
		PlaneRecord plane = other.currentPlaneRecord;
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveRemotePlayerData(
			other.entity == null ? 0 : other.entity.shortId, accountId, other.playerData.playerName, IsPlayerAdmin(other.peerId),
			plane == null ? 0 : plane.level, other.playerData.pilot, plane == null ? null : plane.stdInv, null, false));
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestFriendData(Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.playerData == null)
		{
			return;
		}
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveFriendData(playerRecord.playerData.friends));
	}

	/// <summary>
	/// The player's relation to the other account, kept with the player's data.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerAddFriend( GeneralID friendId, FriendType relationship, Copper.MessageInfo info )
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.playerData == null || !friendId.IsValid || friendId == playerRecord.accountId)
		{
			return;
		}
		playerRecord.playerData.friends.Set(friendId, relationship);
		Jot.Out("Relation", relationship, "of", playerRecord.GetPlayerNameOrDefault("?"), "to", friendId);
		SaveCharacter(playerRecord, playerRecord.playerData.storablePlayer);
	}

	[Copper.MessageAttribute( Copper.MessageSemantic.Server )]
	public void ServerDeleteFriend( GeneralID friendId, FriendType relationship, Copper.MessageInfo info )
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.playerData == null || !playerRecord.playerData.friends.Remove(friendId, relationship))
		{
			return;
		}
		Jot.Out("Relation", relationship, "of", playerRecord.GetPlayerNameOrDefault("?"), "to", friendId, "removed");
		SaveCharacter(playerRecord, playerRecord.playerData.storablePlayer);
	}

	#endregion friends

	#region profile

	/// <summary>
	/// The player's pilot takes the portrait the player chose, and keeps it.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReceivePortrait(Portrait portrait, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.GetPilot() == null || portrait == null)
		{
			return;
		}
		playerRecord.GetPilot().portrait = portrait;
		SaveCharacter(playerRecord, playerRecord.GetPilot());
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdatePlayerPortrait(portrait));
	}
	#endregion

	#region ChatMessages

	/// <summary>
	/// A player's chat goes to the players near its plane, unless it chats faster than the chat
	/// limit lets it.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerProximityChat(string text, short quickChatId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		if (playerRecord.chatRateLimiter.IsRateLimited(text, quickChatId == 0 ? string.Empty : quickChatId.ToString()))
		{
			Jot.Out("Chat too fast from", playerRecord.GetPlayerNameOrDefault("?"));
			return;
		}
		SendProximityChat(info.SenderId, text, quickChatId, false);
	}

	/// <summary>
	/// To the players whose viewpoints are near the sender's plane, but those who muted the
	/// sender; the sender too with showToSelf.
	/// </summary>
	void SendProximityChat( PeerId senderId, string text, short quickChatId, bool showToSelf )
	{
		PlayerRecord sender = PlayerDir.GetPlayerRecord(senderId);
		if (sender == null || sender.entity == null)
		{
			return;
		}
		Jot.Out("Proximity chat from", sender.GetPlayerNameOrDefault("?"), text, quickChatId);
		var recipients = new List<PeerId>();
		EntHand.GetNearbyPlayers(recipients, sender.entity.transform.position, 0, showToSelf ? PeerId.None : senderId);
		recipients.RemoveAll(pid =>
		{
			PlayerRecord recipient = PlayerDir.GetPlayerRecord(pid);
			return recipient != null && recipient.playerData != null && recipient.playerData.friends.muted.Contains(sender.accountId);
		});
		LocalPeer.SendToList(recipients, ChannelIndex.Chat,
			GeneratedDispatcher.Pack_ClientProximityChat(sender.entity.shortId, sender.accountId, sender.GetPlayerNameOrDefault(string.Empty),
				text, quickChatId, showToSelf, sender.pilotLevel, Vector3.zero));
	}
	#endregion ChatMessages

	#region viewpoints

	/// <summary>
	/// The player watches the AI unit: it is told what the unit does now and whenever it changes
	/// state.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerWatchAI(int shortId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		playerRecord.watchingAI = shortId;
		Entity unit = EntHand._lookupUnitNoRequest(shortId);
		AI ai = unit == null ? null : unit.GetComponent<AI>();
		if (ai != null && ai.CurrentState != null)
		{
			SendAIDebug(ai);
		}
	}
	/// <summary>
	/// A player with the permission becomes a spectator: its viewpoint stays where it is, and
	/// moves where the player asks (ServerMoveViewpoint, ServerViewpointFollow).
	/// </summary>
	[Copper.MessageRPC(typeof(bool))]
	public void ServerSpectate( Copper.RPCResult<bool> result, Copper.MessageInfo info )
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Viewpoint viewpoint = EntHand.Viewpoints[info.SenderId];
		if (playerRecord == null || playerRecord.playerData == null || viewpoint == null || !playerRecord.playerData.permissions.Has(PermissionEnum.Spectate))
		{
			Jot.Out("Refusing to let", playerRecord == null ? "?" : playerRecord.GetPlayerNameOrDefault("?"), "spectate");
			result.Succeed(false);
			return;
		}
		playerRecord.isSpectator = true;
		EntHand.Viewpoints.Move(info.SenderId, viewpoint.Position, true);
		Jot.Out(playerRecord.GetPlayerNameOrDefault("?"), "spectates from", viewpoint.Position);
		result.Succeed(true);
	}
	private void HandleNewViewpoint( Viewpoint newV )
	{
		aiActivationControl.StartTrackingPlayer( newV );

		UpdatePlayerTilesSeen( newV.Owner, newV.Position );
	}
	private void HandleRemovedViewpoint( Viewpoint deadV )
	{
		aiActivationControl.StopTrackingPlayer( deadV );
	}
	private void HandleOnViewpointMoved( Viewpoint vp, Vector3 oldPos )
	{
		UpdatePlayerTilesSeen( vp.Owner, vp.Position );
	}

	/// <summary>
	/// A spectator's view goes where its camera is; the world around it is sent there.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerMoveViewpoint(Vector2 currentPos, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || !playerRecord.isSpectator)
		{
			return;
		}
		EntHand.Viewpoints.Move(info.SenderId, currentPos, true);
	}

	/// <summary>
	/// Once the player's plane is gone, its view stays where the plane went down.
	/// </summary>
	[Copper.MessageAttribute (Copper.MessageSemantic.Server)]
	public void ServerCreateViewpointUnitAtPosition (Vector2 position, Copper.MessageInfo info)
	{
		EntHand.Viewpoints.Move(info.SenderId, position, true);
	}

	/// <summary>
	/// The player's view goes back to its plane.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRemoveViewportUnit (Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null || playerRecord.unit == null)
		{
			return;
		}
		EntHand.Viewpoints.Follow(info.SenderId, playerRecord.unit);
	}

	/// <summary>
	/// A spectator's view follows the plane of the player of that name, else a unit of that
	/// template; the answer is its short id, 0 when there is none (the view stays free).
	/// </summary>
	[Copper.MessageRPC(typeof(int))]
	public void ServerViewpointFollow( Copper.RPCResult<int> result, string unitOrPlayerName, Copper.MessageInfo info )
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Entity followed = null;
		if (playerRecord != null && playerRecord.isSpectator && unitOrPlayerName != null)
		{
			foreach (PlayerRecord other in PlayerDir.AllPlayerRecords.Values)
			{
				if (followed == null && other.entity != null && string.Equals(other.GetPlayerNameOrDefault(null), unitOrPlayerName, StringComparison.OrdinalIgnoreCase))
				{
					followed = other.entity;
				}
			}
			foreach (NetworkUnitRecord record in EntHand._knownUnits.Values)
			{
				if (followed == null && record.entity != null && record.templateName == unitOrPlayerName)
				{
					followed = record.entity;
				}
			}
		}
		if (followed == null)
		{
			result.Succeed(0);
			return;
		}
		EntHand.Viewpoints.Follow(info.SenderId, followed.gameObject);
		Jot.Out(playerRecord.GetPlayerNameOrDefault("?"), "spectates", followed.shortId, unitOrPlayerName);
		result.Succeed(followed.shortId);
    }
	/// <summary>
	/// Sends the player the terrain tiles within TILES_SEEN_RADIUS cells of position that it has
	/// not been sent yet.
	/// </summary>
	void UpdatePlayerTilesSeen(PeerId pid, Vector3 position)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(pid);
		if (playerRecord == null || worldMaker == null)
		{
			return;
		}
		TerritoryTileConfigContainer territoryConfigs = SBConfig.Instance.GetTerritoryConfigs();
		Point center = subTerritoryGrid.GetCellPt(position);
		List<TerritoryTile> tiles = new List<TerritoryTile>();
		foreach (Point offset in subTerritoryGrid.GetCircleNeighborhood(TILES_SEEN_RADIUS))
		{
			Point pt = center + offset;
			if (subTerritoryGrid.IsWithinGrid(pt) && playerRecord.terrainTilesSeen.Add(pt))
			{
				tiles.Add(TerritoryTile.FromSpawningGridCell(pt, subTerritoryGrid.GetContents(pt), territoryConfigs));
			}
		}
		if (tiles.Count > 0)
		{
			LocalPeer.SendToPeer(pid, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveTerrainTiles(WorldLayout.cellSize, subTerritoryGrid.WorldRadius, WorldLayout.wallsPerCell, tiles));
		}
	}

	/// <summary>In cells: beyond the camera's view, so the ground is there before it is seen.</summary>
	const int TILES_SEEN_RADIUS = 6;

	#endregion viewpoints

	#region stats

	#region experience

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportPlaneLevel(int level, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		// the server's record of the plane is the one that counts: a client that reports another
		// level is told the right one
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord != null && playerRecord.currentPlaneRecord != null && playerRecord.currentPlaneRecord.level != level)
		{
			updatePlayerScore(info.SenderId);
		}
	}
	
	#endregion

	#region skillTriggers

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void TriggerOtherPlayerSkill(SkillTriggerType trigger, float amount, int otherPlayerShortId, Copper.MessageInfo info)
	{
		// on a client, a cloud of another player's plane reached a unit: that player's pilot
		// here runs the trigger and tells that player
		var record = EntHand.GetUnitRecord(otherPlayerShortId);
		var unit = record == null ? null : record.entity as PlayerScript;
		Pilot pilot = unit == null ? null : unit.GetPilot();
		if (pilot != null)
		{
			pilot.OnTrigger(trigger, amount);
		}
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportPlayerSkillTrigger(SkillTriggerType trigger, float amount, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		// the client ran its pilot's trigger; the pilot here runs it too, without telling it back
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Pilot pilot = playerRecord == null ? null : playerRecord.GetPilot();
		if (pilot != null)
		{
			pilot.OnTrigger(trigger, amount, true);
		}
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportDamageBoost(float boostFactor, float boostClock, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		UnitScript unit = PlayerUnit(info.SenderId);
		if (unit != null)
		{
			unit.receiveExternalDamageBoost(boostFactor, boostClock);
		}
	}

	/// <summary>The player's plane as the server has it, or null.</summary>
	private UnitScript PlayerUnit(PeerId playerId)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(playerId);
		return playerRecord == null ? null : playerRecord.entity as UnitScript;
	}

	#endregion

	#region itempickups

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportItemPickup(PeerId playerId, InventoryItem item, Vector3 position, int lootbackShortId, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		// health and energy the client applied itself are gone from the bag; the rest of its
		// items went through ServerRequestAddInventoryItem
		List<InventoryItem> available;
		if (item != null && (item.slot == EquipmentSlot.Health || item.slot == EquipmentSlot.Energy) && lootBagItemsStillAvailable.TryGetValue(lootbackShortId, out available))
		{
			available.Remove(item);
		}
	}

	#endregion

	#region effects
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportPlayerEffect(EffectType effect, float effectAmount, float effectDuration, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		UnitScript unit = PlayerUnit(info.SenderId);
		if (unit != null)
		{
			unit.ApplyEffect(effect, effectAmount, effectDuration);
		}
	}

	/// <summary>
	/// The cloud's effect on the unit, as if the server had seen it inside the cloud.
	/// </summary>
	public void ServerReportCloudEffect(int cloudShortId, int unitShortId, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		CloudScript cloud = EntHand._lookupUnitNoRequest(cloudShortId) as CloudScript;
		UnitScript unit = EntHand._lookupUnitNoRequest(unitShortId) as UnitScript;
		if (cloud != null && unit != null)
		{
			cloud.AffectUnit(unit);
		}
	}

	/// <summary>
	/// The heal the player's client took from a cloud, taken by the server's copy of its plane too.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReportCloudHeal(int cloudShortId, int unitShortId, float effect, float heal, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		UnitScript unit = PlayerUnit(info.SenderId);
		if (unit != null && unit.shortId == unitShortId && EntHand._lookupUnitNoRequest(cloudShortId) is HealCloudScript)
		{
			unit.healDamage(heal);
		}
	}
	#endregion effects

	#endregion stats

	#region playerInput

	/// <summary>
	/// The player's controls of a step reach its plane here, whose controller then answers with them
	/// (the slots pressed, what it fires, chill, teleport, the target); an input that fires goes to
	/// the audit.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerReceivePlayerInput(ALInputAction input, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		UnitScript unit = playerRecord == null ? null : playerRecord.entity as UnitScript;
		AuditUnitStubController controller = unit == null ? null : unit.getController() as AuditUnitStubController;
		if (controller == null)
		{
			return;
		}
		input.PushInputTo(controller);
		if (input.IsInteresting)
		{
			RecordAction(playerRecord, input);
		}
	}

	/// <summary>
	/// Gives the action (an input, a maneuver, an inventory action) its audit id, and writes it to
	/// the player's audit when one runs.
	/// </summary>
	public int RecordAction(PlayerRecord actingPlayer, IAuditAction action)
	{
		int id = ++lastAuditId;
		AuditLog log;
		if (actingPlayer != null && auditLogs.TryGetValue(actingPlayer.accountId, out log))
		{
			log.Record(id, action);
		}
		return id;
	}

	#endregion

	/// <summary>
	/// The players that see the unit play the instant effect on it (a player's own plane has played
	/// it already).
	/// </summary>
	public override void TriggerInstantEffect (UnitScript fxUnit, string effectName, Vector3 offset = default(Vector3), float scale = 1)
	{
		InstantEffectConfig fx = SBConfig.Instance.instantEffects.byName.GetDefault(effectName);
		if (fx == null || fxUnit == null)
		{
			return;
		}
		EntHand.SendToPlayersThatCanSeeEntity(ChannelIndex.Chat, fxUnit.shortId, GeneratedDispatcher.Pack_ClientInstantEffect(
			new InstantEffectRequest { shortID = fxUnit.shortId, fxID = fx.ID, offset = offset, scale = scale, serverTime = EntHand.GetServerGameTime() }),
			fxUnit.playerAuthority);
	}

	/// <summary>
	/// An instant effect a player played on its plane, played for the other players that see it.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerShowInstantEffect(InstantEffectRequest req, Copper.MessageInfo info)
	{
		UnitScript unit = PlayerUnit(info.SenderId);
		if (unit == null || unit.shortId != req.shortID)
		{
			return;
		}
		req.serverTime = EntHand.GetServerGameTime();
		EntHand.SendToPlayersThatCanSeeEntity(ChannelIndex.Chat, req.shortID, GeneratedDispatcher.Pack_ClientInstantEffect(req), info.SenderId);
	}

	#region Player Debug Setting
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSetFloatPlayerDebugSetting(int enumIndex, float floatVal, Copper.MessageInfo info)
	{
		ServerSetPlayerDebugSettingImpl(enumIndex, floatVal, info.SenderId);
	}

	/// <summary>
	/// Sets one of the player's own debug settings and echoes it to the player's client.
	/// </summary>
	private void ServerSetPlayerDebugSettingImpl(int enumIndex, float floatVal, PeerId senderId, bool allowedOnTest = false, bool allowedOnBeta = false)
	{
		if (!MaySetPlayerDebugSetting(enumIndex, senderId, allowedOnTest, allowedOnBeta))
		{
			return;
		}
		if (!floatPlayerDebugSettings.ContainsKey(senderId))
		{
			floatPlayerDebugSettings[senderId] = new Dictionary<DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat>(new DebugSettingComparer());
		}
		floatPlayerDebugSettings[senderId][(DebugSetting)enumIndex] = floatVal;
		Jot.Out("Player debug setting", (DebugSetting)enumIndex, floatVal, "for", senderId);
		LocalPeer.SendToPeer(senderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientSetFloatPlayerDebugSetting(enumIndex, floatVal));
	}

	/// <summary>
	/// Admins may set their debug settings; the others only those allowed on a test or beta
	/// server, there.
	/// </summary>
	private bool MaySetPlayerDebugSetting(int enumIndex, PeerId senderId, bool allowedOnTest, bool allowedOnBeta)
	{
		bool allowed = IsPlayerAdmin(senderId) ||
			allowedOnTest && ConnectionConfig == GameConfig.TEST_CONFIG ||
			allowedOnBeta && ConnectionConfig == GameConfig.BETA_CONFIG;
		if (!allowed || !Enum.IsDefined(typeof(DebugSetting), enumIndex))
		{
			Jot.Warn("Refusing debug setting", enumIndex, "to", senderId);
			return false;
		}
		return true;
	}
	
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSetStringPlayerDebugSetting(int enumIndex, string stringVal, Copper.MessageInfo info)
	{
		PeerId senderId = info.SenderId;
		if (!MaySetPlayerDebugSetting(enumIndex, senderId, false, false))
		{
			return;
		}
		if (!stringPlayerDebugSettings.ContainsKey(senderId))
		{
			stringPlayerDebugSettings[senderId] = new Dictionary<DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredString>(new DebugSettingComparer());
		}
		stringPlayerDebugSettings[senderId][(DebugSetting)enumIndex] = stringVal;
		Jot.Out("Player debug setting", (DebugSetting)enumIndex, stringVal, "for", senderId);
		LocalPeer.SendToPeer(senderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientSetStringPlayerDebugSetting(enumIndex, stringVal));
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerClearPlayerDebugSetting(DebugSetting setting, Copper.MessageInfo info)
	{
		if (!MaySetPlayerDebugSetting((int)setting, info.SenderId, false, false))
		{
			return;
		}
		if (floatPlayerDebugSettings.ContainsKey(info.SenderId))
		{
			floatPlayerDebugSettings[info.SenderId].Remove(setting);
		}
		if (stringPlayerDebugSettings.ContainsKey(info.SenderId))
		{
			stringPlayerDebugSettings[info.SenderId].Remove(setting);
		}
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientClearPlayerDebugSetting(setting, info.SenderId));
	}
	#endregion Player Debug Setting

	/// <summary>
	/// Forces a full collection first, so the dump reflects only objects that are still live. The
	/// file name carries the Unix time.
	/// </summary>
	void DoHeapPoop()
	{
	    GC.Collect(2, GCCollectionMode.Forced);
		StringBuilder sb = HeapPoop.Create();
		string filename = string.Format("mem-{0}.txt", Utils.GetUnixTime());
		filename = LogFileHandler.GetShortLogLocation(filename);
		Jot.Out("Wrote poop to", filename);
		using (StreamWriter sw = new StreamWriter(filename))
		{
			sw.Write(sb);
		}
	}

	#region audit logs

	// the audits running, by the audited player's account, in files of one logger; the last audit id
	Dictionary<GeneralID, AuditLog> auditLogs = new Dictionary<GeneralID, AuditLog>();
	AuditMassLogger auditLogger;
	int lastAuditId = AuditLog.INVALID_ID;

	/// <summary>
	/// Starts ("start") or stops ("stop") the audit of a player, in the file that the tag names;
	/// userid2, the other user the request names, goes into its first or last line. A player on
	/// this server is told (ClientOnAuditChange: its fail count, or INVALID_ID once stopped).
	/// </summary>
	public void CreateAuditLog(GeneralID accountId, string action, string tag, string userid2 = null)
	{
		AuditLog log;
		auditLogs.TryGetValue(accountId, out log);
		if (action == "start" && log == null)
		{
			if (auditLogger == null)
			{
				auditLogger = new AuditMassLogger();
			}
			log = auditLogs[accountId] = new AuditLog(auditLogger, accountId, tag, lastAuditId);
		}
		else if (action == "stop" && log != null)
		{
			auditLogs.Remove(accountId);
		}
		else
		{
			Jot.Warn("Audit", action, "of", accountId, "ignored; running:", log != null);
			return;
		}
		log.Write(action, lastAuditId, 0f, 0f, userid2);
		Jot.Out("Audit", action, accountId, tag, userid2, log.FilePath);

		PlayerRecord player = PlayerDir.GetPlayerRecordByAccountId(accountId);
		if (player != null)
		{
			LocalPeer.SendToPeer(player.peerId, ChannelIndex.BaseReliable,
				GeneratedDispatcher.Pack_ClientOnAuditChange(action == "start" ? log.FailCount : AuditLog.INVALID_ID));
		}
	}

	// an audited player's plane beside its mirror, by the player's account: a copy that the server
	// flies by the player's inputs (the plane's controller), in the mirror bucket, shown to nobody;
	// the two tracks go to one processor, which compares them every AUDIT_COMPARE_PERIOD seconds
	const float AUDIT_COMPARE_PERIOD = 5f;
	Dictionary<GeneralID, AuditLink> auditLinks = new Dictionary<GeneralID, AuditLink>();
	LinearTimeSeriesProcessor ltsProcessor;
	float nextAuditCompareTime;

	/// <summary>
	/// Each step: an audited player's plane gets its mirror, which goes with the audit or the plane;
	/// both tracks are captured, and each period compared over the period before, the result
	/// written to the audit and the mirror put back where the plane is.
	/// </summary>
	void UpdateAuditLinks()
	{
		foreach (AuditLink link in auditLinks.Values.ToList())
		{
			if (!auditLogs.ContainsKey(link.PlayerRecord.accountId) || link.PlayerRecord.entity != link.ServerPlayerScript)
			{
				auditLinks.Remove(link.PlayerRecord.accountId);
				link.ServerPlayerScript.ltsWriter = link.MirrorPlayerScript.ltsWriter = null;
				ltsProcessor.CleanupShortId(link.ServerPlayerScript.shortId);
				flagUnitForKilling(link.MirrorPlayerScript, new KillInfo(KillReason.RESETTING_STATE));
			}
		}
		foreach (GeneralID accountId in auditLogs.Keys)
		{
			PlayerRecord player = PlayerDir.GetPlayerRecordByAccountId(accountId);
			PlayerScript plane = player == null ? null : player.entity as PlayerScript;
			if (plane != null && !auditLinks.ContainsKey(accountId))
			{
				auditLinks[accountId] = LinkMirror(player, plane);
			}
		}
		if (ltsProcessor == null)
		{
			return;
		}
		bool isComparing = Time.time >= nextAuditCompareTime;
		if (isComparing)
		{
			nextAuditCompareTime = Time.time + AUDIT_COMPARE_PERIOD;
		}
		foreach (AuditLink link in auditLinks.Values)
		{
			PlayerScript plane = link.ServerPlayerScript;
			plane.CaptureInTimeSeries(Time.time);
			link.MirrorPlayerScript.CaptureInTimeSeries(Time.time);
			if (isComparing)
			{
				ltsProcessor.Compare(link.PlayerRecord.accountId, plane.shortId, 0f, AUDIT_COMPARE_PERIOD, plane.playerClass.id, result =>
				{
					link.LastCompareResult = result;
					AuditLog log;
					if (result != null && auditLogs.TryGetValue(result.accountId, out log))
					{
						log.Write("compare", lastAuditId, result.minTime, result.maxTime, result);
					}
				});
				link.MirrorPlayerScript.MirrorForcePosition(plane.transform.position, plane.currentRotation);
			}
		}
		ltsProcessor.Update();
	}

	/// <summary>
	/// The mirror of the player's plane: spawned into the mirror bucket where the plane is, hidden
	/// from every player, flying by the plane's controller; the plane's track is series 0 of its
	/// short id, the mirror's series 1.
	/// </summary>
	AuditLink LinkMirror(PlayerRecord player, PlayerScript plane)
	{
		if (ltsProcessor == null)
		{
			ltsProcessor = new LinearTimeSeriesProcessor(GetProcId(), auditLogger);
		}
		// a unit takes the bucket of the game that spawns it
		Bucket = EntityBucket.Mirror;
		GameObject unit = EntHand.CreateEntity(plane.templateName, plane.transform.position, plane.currentVelocity.magnitude, plane.currentRotation,
			player.peerId, Team.playerTeam, new UnitReference(), null,
			PlayerScript.CreateEntOptions(plane.playerClass, plane.playerVariant, plane.playerAccountId, plane.playerCharacterId, plane._decoration), true);
		Bucket = EntityBucket.Server;
		PlayerScript mirror = unit.GetComponent<PlayerScript>();
		mirror.SetHideFromAllBut(LocalPeer.Id);
		mirror.setController(plane.getController());
		plane.ltsWriter = ltsProcessor.CreateWriter(plane.shortId, 0);
		mirror.ltsWriter = ltsProcessor.CreateWriter(plane.shortId, 1);
		Jot.Out("Audit mirror", mirror.shortId, "of", plane, "for", player.GetPlayerNameOrDefault("?"));
		return new AuditLink { ServerPlayerScript = plane, MirrorPlayerScript = mirror, PlayerRecord = player };
	}

	/// <summary>
	/// For support: the player's characters, as the account service stores them (the player, its
	/// storage, pilot and planes), and its account items, as this server holds them, uploaded as
	/// JSON to an upload slot of the player's.
	/// </summary>
	public void RequestCharacterAndItemsSnapshot(GeneralID accountId, string path, string tag, string comment)
	{
		PlayerRecord player = PlayerDir.GetPlayerRecordByAccountId(accountId);
		if (player == null || player.playerData == null)
		{
			Jot.Warn("No player to snapshot", accountId);
			return;
		}
		PlayerData data = player.playerData;
		var characters = StorableCharacters(data).Where(it => it != null).Select(ToCharacter).ToList();
		// an item's data as its JSON text, as a character's data holds JSON texts
		var items = data.nonStandartItems.Select(item => new Dictionary<string, object> {
			{ "itemid", item.ItemId }, { "tags", item.Tags }, { "data", item.Data == null ? null : item.Data.ToJson() } }).ToList();
		string file = Path.GetTempFileName();
		File.WriteAllText(file, LitJson.JsonMapper.ToJson(new Dictionary<string, object> {
			{ "userid", accountId.ToString() }, { "name", data.playerName }, { "characters", characters }, { "items", items } }));
		Jot.Out("Snapshot of", data.playerName, accountId, characters.Count, "characters");
		WithUploadSlot(player, path, tag, comment, "application/json", slot =>
			Backend.SBABackendHelper.ContinueUserUpload(this, Persist.backendClient, "application/json", file, slot.upload_url, slot.finish_url, true));
	}

	/// <summary>
	/// Has the player's client capture its screen (type: "screenshot" or "gif") and upload it to a
	/// slot of the player's.
	/// </summary>
	public void RequestScreenCapture(GeneralID accountId, string path, string tag, string comment, string mime, string type)
	{
		PlayerRecord player = PlayerDir.GetPlayerRecordByAccountId(accountId);
		if (player == null)
		{
			Jot.Warn("No player to capture the screen of", accountId);
			return;
		}
		Jot.Out("Screen capture of", player.GetPlayerNameOrDefault("?"), accountId, type);
		WithUploadSlot(player, path, tag, comment, mime, slot => LocalPeer.SendToPeer(player.peerId, ChannelIndex.BaseReliable,
			GeneratedDispatcher.Pack_ClientCaptureScreen(type, slot.uploadid, slot.upload_url, slot.finish_url)));
	}

	/// <summary>
	/// Asks the account service, in the player's session, for an upload slot of the player's, for
	/// this server to use.
	/// </summary>
	void WithUploadSlot(PlayerRecord player, string path, string tag, string comment, string mime, Action<Allera.UploadSlot> use)
	{
		GeneralID accountId = player.accountId;
		var slot = Persist.backendClient.AllocateUserUploadSlot(accountId, player.sessionTicket, path, tag, comment, mime);
		slot.OnComplete += _ =>
		{
			if (slot.IsFaulted)
			{
				Jot.Error("failed to allocate user upload slot", accountId, tag, slot.Fault);
			}
			else
			{
				use(slot.Result);
			}
		};
	}
	#endregion

	#region store
	/// <summary>
	/// The store's shelves as this server holds them (the Nexus server fills them).
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerEnterStore(string storeId, Copper.MessageInfo info)
	{
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveStoreContent(storeId, StoreManager.GetShelvesOfStore(storeId)));
	}

	/// <summary>
	/// The player pays the product's price on the shelf (its discount and sub amounts applied) in
	/// the game's currency and gets the product; the answer is the purchase's id, or the store
	/// text of the reason it was refused.
	/// </summary>
	[Copper.MessageRPC(typeof(string))]
	public void ServerPurchaseInStore( Copper.RPCResult<string> result, string storeId, string sectionId, string productId, string priceId, string postPurchaseAction, Copper.MessageInfo info )
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		StorePriceTag priceTag;
		int discount;
		if (playerRecord == null || !StoreManager.IsProductAvailable(storeId, sectionId, productId, priceId, out priceTag, out discount, true, true, StoreAlgorithms.UnixTimestamp()))
		{
			result.Fail("purchase_error_unknown");
			return;
		}
		StoreManager.BuyableResult buyable = StoreManager.IsProductBuyable(productId, playerRecord, true);
		if (buyable != StoreManager.BuyableResult.OK)
		{
			result.Fail(buyable == StoreManager.BuyableResult.NO_INVENTORY_SPACE ? "purchase_error_no_space" : "purchase_error_limit");
			return;
		}
		int subCount = 0;
		int effectiveDiscount = 0;
		Dictionary<string, int> price = StoreManager.CalculateEffectivePriceTag(playerRecord.playerData, priceTag, discount, ref subCount, ref effectiveDiscount);
		if (!StoreManager.HasEnoughCurrency(playerRecord, price))
		{
			Jot.Out("Refusing", productId, "to", playerRecord.playerData.playerName, "without the currency");
			result.Fail("purchase_error_no_currency");
			return;
		}
		string transactionUuid = Guid.NewGuid().ToString();
		foreach (var currency in price)
		{
			playerRecord.playerData.IncCurrency(currency.Key, -currency.Value);
			scribing.TrackEconomyTransaction(playerRecord.accountId, playerRecord.activeCharacterId, transactionUuid, productId, "currency", currency.Key, null,
				-currency.Value, playerRecord.playerData.GetCurrency(currency.Key), "store", storeId, null, false);
		}
		StoreManager.GiveProductServer(playerRecord, playerRecord.currentPlaneRecord, storeId, sectionId, productId, "store", transactionUuid, postPurchaseAction);
		Jot.Out("Sold", productId, "to", playerRecord.playerData.playerName, "for", price.Values.Sum());
		SavePlayerData(playerRecord);
		updatePlayerScore(info.SenderId, false, false, true);
		result.Succeed(transactionUuid);
	}

	/// <summary>
	/// The item goes into the first free cargo slot of the plane, else of the storage; its
	/// client is told where.
	/// </summary>
	public bool GiveItemToCargo(PlayerRecord playerRecord, PlaneRecord planeRecord, InventoryItem item)
	{
		foreach (var inv in new[] { planeRecord == null ? null : planeRecord.stdInv, playerRecord.playerData.storageInv })
		{
			Inventory.InventoryPosition pos = inv == null ? Inventory.InventoryPosition.Invalid : inv.GetFirstFreeSpaceCargoSpace();
			if (pos.IsValid)
			{
				inv.Add(item, pos);
				LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientInvAdd(inv.CharacterId, item, pos, Vector3.zero, 0));
				return true;
			}
		}
		return false;
	}
	#endregion store

	#region secure trade

	SecureTrade.Manager secureTrade = new SecureTrade.Manager();

	/// <summary>
	/// The sender asks the player of the plane shortId to trade; that player is asked, and answers
	/// with ServerResponseSecureTrade.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerInitiateSecureTrade(int shortId, Copper.MessageInfo info)
	{
		PlayerRecord initiator = PlayerDir.GetPlayerRecord(info.SenderId);
		PlayerRecord target = PlayerDir.AllPlayerRecords.Values.FirstOrDefault(it => it.entity != null && it.entity.shortId == shortId);
		int initiatorShortId = GetSenderShortId(info);
		if (initiator == null || target == null || initiatorShortId == 0 || initiatorShortId == shortId)
		{
			return;
		}
		secureTrade.Request(NewTradeParty(initiator), NewTradeParty(target));
		LocalPeer.SendToPeer(target.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientRequestSecureTrade(initiator.playerData.playerName, initiatorShortId));
	}

	SecureTrade.Party NewTradeParty(PlayerRecord playerRecord)
	{
		return new SecureTrade.Party { ShortId = playerRecord.entity.shortId, Name = playerRecord.playerData.playerName, PeerId = playerRecord.peerId };
	}

	/// <summary>
	/// The open trade between the two that the sender is a party of.
	/// </summary>
	SecureTrade.Trade FindSecureTrade(int initiatorShortId, int targetShortId, Copper.MessageInfo info)
	{
		SecureTrade.Trade trade = secureTrade.Find(initiatorShortId, targetShortId);
		return trade != null && trade.AcceptedInitialRequest && trade.GetPartyByShortId(GetSenderShortId(info)) != null ? trade : null;
	}

	void SendToTraders(SecureTrade.Trade trade, PackedMessage message)
	{
		LocalPeer.SendToList(new List<PeerId> { trade.InitiatingParty.PeerId, trade.TargetParty.PeerId }, ChannelIndex.BaseReliable, message);
	}
	
	int GetSenderShortId (Copper.MessageInfo info)
	{
		PeerId id = info.SenderId;
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord (id);

		if (playerRecord != null && playerRecord.entity != null) {
			return playerRecord.entity.shortId;
		}

		return 0;
	}

	/// <summary>
	/// A side changes what it offers, from the version it saw; both sides see the new version.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSecureTradeOffer(int initiatorShortId, int targetShortId, int version, SecureTrade.Offer offer, Copper.MessageInfo info)
	{
		SecureTrade.Trade trade = FindSecureTrade(initiatorShortId, targetShortId, info);
		if (trade == null || version != trade.Version || offer.PlayerShortId != GetSenderShortId(info))
		{
			return;
		}
		SecureTrade.Manager.ChangeOffer(trade, offer);
		SendToTraders(trade, GeneratedDispatcher.Pack_ClientSecureTradeUpdate(initiatorShortId, targetShortId, trade.Version, trade.Offer));
	}

	/// <summary>
	/// A side accepts the version it saw, or withdraws; once both accept, the exchange happens.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSecureTradeAccept(int initiatorShortId, int targetShortId, int version, bool accept, Copper.MessageInfo info)
	{
		SecureTrade.Trade trade = FindSecureTrade(initiatorShortId, targetShortId, info);
		if (trade == null || version != trade.Version)
		{
			return;
		}
		int shortId = GetSenderShortId(info);
		trade.GetOfferPartByShortId(shortId).Accepted = accept;
		trade.GetPartyByShortId(shortId).LastAcceptedVersion = version;
		if (trade.Offer.Initiator.Accepted && trade.Offer.Target.Accepted)
		{
			CompleteSecureTrade(trade);
		}
		else
		{
			SendToTraders(trade, GeneratedDispatcher.Pack_ClientSecureTradeUpdate(initiatorShortId, targetShortId, trade.Version, trade.Offer));
		}
	}

	/// <summary>
	/// The asked player takes up the request (the trade opens on both sides) or turns it down.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerResponseSecureTrade(int otherShortId, bool acceptRequest, Copper.MessageInfo info)
	{
		SecureTrade.Trade trade = secureTrade.Find(otherShortId, GetSenderShortId(info));
		if (trade == null || trade.AcceptedInitialRequest)
		{
			return;
		}
		if (!acceptRequest || Time.time > trade.LastChangeTime + SBConfig.Instance.tradeConfig.timeout)
		{
			secureTrade.Trades.Remove(trade);
			return;
		}
		trade.AcceptedInitialRequest = true;
		LocalPeer.SendToPeer(trade.InitiatingParty.PeerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientOpenSecureTrade(trade.TargetParty.Name, trade.TargetParty.ShortId, trade.Offer));
		LocalPeer.SendToPeer(trade.TargetParty.PeerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientOpenSecureTrade(trade.InitiatingParty.Name, trade.InitiatingParty.ShortId, trade.Offer));
	}

	/// <summary>
	/// Either side ends the trade; nothing changes hands.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSecureTradeCancel(int initiatorShortId, int targetShortId, Copper.MessageInfo info)
	{
		SecureTrade.Trade trade = FindSecureTrade(initiatorShortId, targetShortId, info);
		if (trade != null)
		{
			secureTrade.Trades.Remove(trade);
			SendToTraders(trade, GeneratedDispatcher.Pack_ClientSecureTradeResult(initiatorShortId, targetShortId, false));
		}
	}

	/// <summary>
	/// When both sides can still fulfil the offer, each gives the other its currency and items and
	/// pays its share of the fee; both are told whether it happened.
	/// </summary>
	void CompleteSecureTrade(SecureTrade.Trade trade)
	{
		secureTrade.Trades.Remove(trade);
		var sides = new[] { PlayerDir.GetPlayerRecord(trade.InitiatingParty.PeerId), PlayerDir.GetPlayerRecord(trade.TargetParty.PeerId) };
		var parts = new[] { trade.Offer.Initiator, trade.Offer.Target };
		SecureTrade.Manager.FulfilResult result;
		bool done = SecureTrade.Manager.CanFulfilOffer(sides[0], true, trade.Offer, out result) && SecureTrade.Manager.CanFulfilOffer(sides[1], false, trade.Offer, out result);
		if (done)
		{
			string tradeId = Utils.GenerateRandomId();
			var fee = trade.Offer.GetFeeInitiatorAndTarget();
			var given = new[] { new List<InventoryItem>(), new List<InventoryItem>() };
			for (int i = 0; i < 2; i++)
			{
				Inventory.StandardInventory inv = sides[i].currentPlaneRecord.stdInv;
				foreach (InventoryItem item in parts[i].Items)
				{
					Inventory.InventoryPosition pos = inv.Find(item);
					given[i].Add(inv.Get(pos));
					inv.Remove(pos);
					LocalPeer.SendToPeer(sides[i].peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientRemoveInventoryItem(inv.CharacterId, pos));
				}
				sides[i].playerData.IncCurrency(parts[i].CurrencyKey, -parts[i].CurrencyVal);
				sides[1 - i].playerData.IncCurrency(parts[i].CurrencyKey, parts[i].CurrencyVal);
				sides[i].playerData.IncCurrency(trade.Offer.FeeCurrencyKey, -(i == 0 ? fee.Item1 : fee.Item2));
			}
			for (int i = 0; i < 2; i++)
			{
				foreach (InventoryItem item in given[1 - i])
				{
					GiveItemToCargo(sides[i], sides[i].currentPlaneRecord, item);
				}
				TrackTrade(sides[i], tradeId, 1, parts[1 - i].CurrencyKey, parts[1 - i].CurrencyVal, given[1 - i]);
				TrackTrade(sides[i], tradeId, -1, parts[i].CurrencyKey, parts[i].CurrencyVal, given[i]);
				TrackTrade(sides[i], tradeId, -1, trade.Offer.FeeCurrencyKey, i == 0 ? fee.Item1 : fee.Item2, new List<InventoryItem>());
				SavePlayerData(sides[i]);
				updatePlayerScore(sides[i].peerId, false, false, true);
			}
		}
		Jot.Out("Secure trade between", trade.InitiatingParty.Name, "and", trade.TargetParty.Name, done ? "done" : "failed: " + result);
		SendToTraders(trade, GeneratedDispatcher.Pack_ClientSecureTradeResult(trade.InitiatingParty.ShortId, trade.TargetParty.ShortId, done));
	}

	/// <summary>
	/// What a side of a trade got (sign 1) or gave (sign -1), a currency and items, and how much
	/// of each it holds afterwards.
	/// </summary>
	void TrackTrade(PlayerRecord side, string tradeId, int sign, string currency, int amount, List<InventoryItem> items)
	{
		if (amount != 0)
		{
			scribing.TrackTradeTransaction(side.accountId, side.activeCharacterId, tradeId, "currency", currency, null, sign * amount, side.playerData.GetCurrency(currency), null);
		}
		foreach (InventoryItem item in items)
		{
			scribing.TrackTradeTransaction(side.accountId, side.activeCharacterId, tradeId, "item", item.defId, item.id.ToString(), sign, Persist.CountItemDefId(side, item.defId), null);
		}
	}

	#endregion secure trade

	#region buffs

	/// <summary>
	/// The player gets the buff, tied to the plane it flies; the client hears of it at once. A
	/// buff beyond the stacks of its kind is refused by its stacking rule.
	/// </summary>
	public void GivePlayerBuff(PlayerRecord playerRecord, string buffId)
	{
		BuffConfig config = SBConfig.Instance.GetBuffConfig(buffId);
		if (config == null)
		{
			Jot.Error("Unknown buff", buffId);
			return;
		}
		var buff = new BuffInstance(config, DateTime.UtcNow, GetProcId(), playerRecord.activeCharacterId);
		if (playerRecord.buffs.AddOnServer(buff))
		{
			Jot.Out("Gave", buff, "to", playerRecord.playerData.playerName);
			LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientAddPlayerBuff(buff, AuditLog.INVALID_ID));
		}
	}

	/// <summary>
	/// Ends the buffs that ran out, plane or no plane, and gives each player whose buffs ended
	/// the ones it has left.
	/// </summary>
	private void UpdatePlayerBuffs()
	{
		DateTime now = DateTime.UtcNow;
		foreach (var pair in PlayerDir.AllPlayerRecords)
		{
			BuffList buffs = pair.Value.buffs;
			if (buffs != null && buffs.Update(now))
			{
				LocalPeer.SendToPeer(pair.Key, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdatePlayerBuffs(buffs, AuditLog.INVALID_ID));
			}
		}
	}

	#endregion

	#region skill audit

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerAuditBuffAction(int auditId, float clientFixedTime, float clientChosenServerTime, Copper.MessageInfo info)
	{
		// the client applied the buffs sent with this audit id
		PlayerRecord player = PlayerDir.GetPlayerRecord(info.SenderId);
		AuditLog log;
		if (player != null && auditLogs.TryGetValue(player.accountId, out log))
		{
			log.Write("client", auditId, clientFixedTime, clientChosenServerTime, "buffs applied");
		}
	}

	#endregion

	void OnDrawGizmosSelected()
	{
	}

	/// <summary>
	/// The client's anti-cheat reports, by code: 3 a speed hack, 4 tampered memory, 5 the detector
	/// not running.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
    public void ServerReceivePlayerInputOld(int packedInput, Copper.MessageInfo info)
    {
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Jot.Warn("Anti-cheat report", packedInput, "from", playerRecord == null ? info.SenderId.ToString() : playerRecord.GetPlayerNameOrDefault("?"));
    }

	public static bool IsAlternativeEquipmentSlotAvailable(EquipmentSlot slot, PlayerData playerData)
	{
		var hasUnlockedAlternativeEquipmentSlots = null != playerData && playerData.HasUnlockedAlternativeEquipmentSlots();
		var everybodyHasAlternativeEquipmentSlots = SBConfig.Instance.GetGlobalConfig().everybodyHasAlternativeEquipmentSlots;
		return EquipmentSlotHelpers.HasAlternativeSlot(slot) && (hasUnlockedAlternativeEquipmentSlots || everybodyHasAlternativeEquipmentSlots);
	}

	/// <summary>
	/// An item may go anywhere but into equipment; there it must be of that slot, allowed by the
	/// class of the plane (or by its pilot's skills), and an alternative slot must be open to the
	/// player.
	/// </summary>
	bool IsItemAllowedToEquip(InventoryItem item, PlayerData playerData, string destCharId, string log_itemCharId, Inventory.InventoryPosition log_itemPos, Inventory.InventoryPosition destPos)
	{
		if (item == null || (destPos.location != Inventory.InventoryLocation.Equipped && destPos.location != Inventory.InventoryLocation.Equipped_Alternative))
		{
			return true;
		}
		PlaneRecord plane = playerData.GetPlaneRecord(destCharId);
		bool allowed = item.slot == destPos.slot && plane != null && plane.playerClassConfig != null
			&& plane.playerClassConfig.DoesAllowItemTag(item.tag, playerData.pilot)
			&& (destPos.location == Inventory.InventoryLocation.Equipped || IsAlternativeEquipmentSlotAvailable(item.slot, playerData));
		if (!allowed)
		{
			Jot.Out("Not equipping", item, "from", log_itemCharId, log_itemPos, "to", destCharId, destPos, "for", playerData.playerName);
		}
		return allowed;
	}

	public int GetUpgradeCapUsedBy(PlaneRecord planeRecord, string statID)
	{
		return planeRecord.ClientGetUpgradeCapUsed(statID);
	}

	/// <summary>
	/// The inventory of one of the player's characters (a plane or the storage), or null.
	/// </summary>
	Inventory.StandardInventory GetCharacterInventory(PlayerRecord playerRecord, string characterId)
	{
		return playerRecord == null || playerRecord.playerData == null ? null : playerRecord.playerData.GetInvAndStorableCharacter(characterId).Item1;
	}

	#region inventory

	[Copper.MessageRPC(typeof(int))]
	public void ServerInvSwapItems(Copper.RPCResult<int> result, string sourceCharId, Inventory.InventoryPosition sourcePos, string destCharId, Inventory.InventoryPosition destPos, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Inventory.StandardInventory source = GetCharacterInventory(playerRecord, sourceCharId);
		Inventory.StandardInventory dest = GetCharacterInventory(playerRecord, destCharId);
		if (source == null || dest == null || (source == dest && sourcePos == destPos) || !source.CanGetPosition(sourcePos) || !dest.CanGetPosition(destPos))
		{
			result.Succeed(AuditLog.INVALID_ID);
			return;
		}
		InventoryItem item1 = source.Get(sourcePos);
		InventoryItem item2 = dest.Get(destPos);
		if (!IsItemAllowedToEquip(item1, playerRecord.playerData, destCharId, sourceCharId, sourcePos, destPos)
			|| !IsItemAllowedToEquip(item2, playerRecord.playerData, sourceCharId, destCharId, destPos, sourcePos))
		{
			result.Succeed(AuditLog.INVALID_ID);
			return;
		}
		source.Remove(sourcePos, true);
		dest.Remove(destPos, true);
		source.Add(item2, sourcePos);
		dest.Add(item1, destPos);
		result.Succeed(PushInvAuditAction(playerRecord, new ALInvAction
		{
			InvAction = ALInvAction.InvActionEnum.Swap,
			InvACharID = sourceCharId,
			ItemA = item1,
			InvPosA = sourcePos,
			InvBCharID = destCharId,
			ItemB = item2,
			InvPosB = destPos,
		}));
	}

	[Copper.MessageRPC(typeof(int))]
	public void ServerInvAccumulateItem(Copper.RPCResult<int> result, string characterId, Inventory.InventoryPosition pos, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Inventory.StandardInventory inv = GetCharacterInventory(playerRecord, characterId);
		InventoryItem item = inv != null && inv.CanGetPosition(pos) ? inv.Get(pos) : null;
		if (item == null || !item.slot.IsPermanentUpgrade())
		{
			result.Fail("No upgrade at " + pos);
			return;
		}
		// an upgrade counts towards the cap of its stat on the plane's class
		PlaneRecord plane = playerRecord.playerData.GetPlaneRecord(characterId);
		string statId = item.GetStatIDOfUpgrade();
		if (item.IsUpgrade() && plane != null && GetUpgradeCapUsedBy(plane, statId) >= plane.playerClassConfig.GetUpgradeCap(statId))
		{
			result.Fail("Upgrade cap reached for " + statId);
			return;
		}
		inv.Accumulate(pos);
		result.Succeed(PushInvAuditAction(playerRecord, new ALInvAction
		{
			InvAction = ALInvAction.InvActionEnum.Accumulate,
			InvACharID = characterId,
			ItemA = item,
			InvPosA = pos,
		}));
	}

	[Copper.MessageRPC(typeof (ConsumeItemResult))]
	public void ServerInvConsumeItem(Copper.RPCResult<ConsumeItemResult> result, string characterId, Inventory.InventoryPosition pos, Copper.MessageInfo info)
	{
		ConsumeItem((consumed, error, item) =>
		{
			if (error != null)
			{
				result.Fail(error);
			}
			else
			{
				result.Succeed(consumed);
			}
		}, info.SenderId, characterId, pos);
	}

	/// <summary>
	/// The player uses the item at that position: each of its actions takes effect (Consume), and
	/// its last use uses it up. The callback gets the result, or the reason the item can't be used
	/// (a text id), and the item while it stays.
	/// </summary>
	public void ConsumeItem(Action< ConsumeItemResult, string, InventoryItem > resultCallbackDeleteAndError, PeerId playerId, string characterId, Inventory.InventoryPosition pos )
	{

		Action< ConsumeItemResult, string, InventoryItem > resultCallback = resultCallbackDeleteAndError;
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(playerId);
		Inventory.StandardInventory inv = GetCharacterInventory(playerRecord, characterId);
		InventoryItem item = inv != null && inv.CanGetPosition(pos) ? inv.Get(pos) : null;
		PlaneRecord plane = playerRecord == null ? null : playerRecord.currentPlaneRecord;
		UnitScript us = playerRecord == null ? null : playerRecord.entity as UnitScript;
		string error = item == null || item.slot != EquipmentSlot.ConsumableAction ? "consumable_item_unusable" : null;
		if (error != null || !item.IsConsumable(us, playerRecord, plane, out error))
		{
			resultCallback(null, error, item);
			return;
		}
		for (int i = 0; i < item.ActionCount; ++i)
		{
			item.actions[i].Consume(this, us, item, playerRecord, plane);
		}
		bool deleteAfterUse = --item.uses <= 0;
		if (deleteAfterUse)
		{
			inv.Remove(pos);
		}
		else
		{
			LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdateInventoryItem(characterId, item));
		}
		int auditId = PushInvAuditAction(playerRecord, new ALInvAction
		{
			InvAction = ALInvAction.InvActionEnum.Consume,
			InvACharID = characterId,
			ItemA = item,
			InvPosA = pos,
			deleteAfterUse = deleteAfterUse,
		});
        resultCallback(new ConsumeItemResult()
        {
            AuditId = auditId,
            DeleteAfterUse = deleteAfterUse,
        }, null, deleteAfterUse ? null : item);
    }

    [Copper.MessageRPC(typeof(int))]
	public void ServerInvRemoveItem(Copper.RPCResult<int> result, string characterId, Inventory.InventoryPosition pos, ItemDestination dest, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		Inventory.StandardInventory inv = GetCharacterInventory(playerRecord, characterId);
		InventoryItem item = inv != null && inv.CanGetPosition(pos) ? inv.Get(pos) : null;
		if (item == null)
		{
			result.Succeed(AuditLog.INVALID_ID);
			return;
		}
		inv.Remove(pos);
		Jot.Out("Removed", item, "of", playerRecord.playerData.playerName, "to", dest);
		result.Succeed(PushInvAuditAction(playerRecord, new ALInvAction
		{
			InvAction = ALInvAction.InvActionEnum.Remove,
			InvACharID = characterId,
			ItemA = item,
			InvPosA = pos,
		}));
	}

	/// <summary>
	/// A linear scan over every loot bag. Matching is by reference, so an equal copy of an item is
	/// not found.
	/// </summary>
	public bool IsItemAlreadyInWorld(InventoryItem item)
    {
        var enumer1 = lootBagItemsStillAvailable.GetEnumerator();
        while (enumer1.MoveNext())
        {
            var itemList = enumer1.Current.Value;
            for (int i = 0; i < itemList.Count; ++i)
            {
                var lootBagItem = itemList[i];
                if (lootBagItem == item)
                {
                    return true;
                }
            }
        }

        return false;
    }

	/// <summary>
	/// Scans every plane of every player, except the one whose characterId equals
	/// ignoreInventoryCharId. Null records, planes and inventories are skipped.
	/// </summary>
	public bool IsItemInSomePlayersInventory(InventoryItem item, string ignoreInventoryCharId)
    {
        var enumer = PlayerDir.AllPlayerRecords.GetEnumerator();
        while (enumer.MoveNext())
        {
            var player = enumer.Current.Value;
            if (player == null || player.playerData == null || player.playerData.planes == null)
            {
                continue;
            }

            var planes = player.playerData.planes;
            for (int i = 0; i < planes.Count; ++i)
            {
                var plane = planes[i];
                if (plane == null)
                {
                    continue;
                }
                if (plane.characterId == ignoreInventoryCharId)
                {
                    continue;
                }
                if (plane.stdInv == null)
                {
                    continue;
                }

                if (plane.stdInv.IsItemInInventory(item))
                {
                    return true;
                }
            }
        }

        return false;
    }

	/// <summary>
	/// What of the loot bag is still there to be picked up, until the bag goes.
	/// </summary>
	public void SetLootBagItemsStillAvailable(int lootBagShortId, List<InventoryItem> items)
	{
		lootBagItemsStillAvailable[lootBagShortId] = items;
	}

	/// <summary>
	/// The player picks up an item of a loot bag: one the bag still holds goes into the cargo of
	/// the plane it flies, or, if it is devoured on pickup, is used at once; when the cargo is full
	/// it stays in the bag and the player hears there is no room.
	/// </summary>
    [Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestAddInventoryItem(PeerId playerId, InventoryId itemId, Vector3 pickedUpAt, int lootBagShortId, Copper.MessageInfo info = null)
	{
		if (info != null)
		{
			playerId = info.SenderId;
		}
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(playerId);
		List<InventoryItem> available;
		if (playerRecord == null || playerRecord.currentPlaneRecord == null || !lootBagItemsStillAvailable.TryGetValue(lootBagShortId, out available))
		{
			return;
		}
		InventoryItem item = available.Find(it => it.id == itemId);
		if (item == null)
		{
			Jot.Out("No", itemId, "left in loot bag", lootBagShortId, "for", playerRecord.playerData.playerName);
			return;
		}
		if (item.devourOnPickup)
		{
			available.Remove(item);
			// told first: the client performs the actions, then hears what the server made of them
			LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientConsumedItemOnPickup(item));
			for (int i = 0; i < item.ActionCount; ++i)
			{
				item.actions[i].Consume(this, playerRecord.entity as UnitScript, item, playerRecord, playerRecord.currentPlaneRecord);
			}
			return;
		}
		if (playerRecord.currentPlaneRecord.stdInv.CargoFreeSpace == 0)
		{
			Jot.Out("No room for", item, "of", playerRecord.playerData.playerName);
			LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientNoRoomForPickup());
			return;
		}
		available.Remove(item);
		ServerAddCargoItem(playerId, item, pickedUpAt, "pickup");
	}

	/// <summary>
	/// Moves the item from an inventory (a plane's or a storage) into the cargo of another, of the
	/// same player or of another one; both are told. Nothing moves when the item isn't there or the
	/// cargo is full.
	/// </summary>
	public void ServerMoveItemFromInventoryToCargo(PlayerRecord srcPlayer, Inventory.StandardInventory srcInv, InventoryItem item, PlayerRecord dstPlayer, Inventory.StandardInventory dstInv, string transactionId)
	{
		Inventory.InventoryPosition srcPos = srcInv.Find(item);
		if (!srcPos.IsValid || dstInv.CargoFreeSpace == 0)
		{
			Jot.Out("Not moving", item, "from", srcInv.CharacterId, srcPos, "to", dstInv.CharacterId, dstInv.CargoFreeSpace);
			if (srcPos.IsValid)
			{
				LocalPeer.SendToPeer(dstPlayer.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientCargoFull());
			}
			return;
		}
		srcInv.Remove(srcPos);
		LocalPeer.SendToPeer(srcPlayer.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientRemoveInventoryItem(srcInv.CharacterId, srcPos));
		Inventory.InventoryPosition dstPos = AddToCargo(dstPlayer, dstInv, item, -1, Vector3.zero, false);
		scribing.TrackMoveItem(transactionId, item, Vector3.zero,
			srcPlayer.accountId.ToString(), MoveVenue(srcInv), srcInv.CharacterId, srcPos, null,
			dstPlayer.accountId.ToString(), MoveVenue(dstInv), dstInv.CharacterId, dstPos, null);
	}

	static PhantasmBinding.MoveItemVenue MoveVenue(Inventory.StandardInventory inv)
	{
		return inv.Owner == Inventory.InventoryOwner.Storage ? PhantasmBinding.MoveItemVenue.Storage : PhantasmBinding.MoveItemVenue.Plane;
	}

	/// <summary>
	/// Gives the player the item: into the cargo of the plane it flies (the preferred slot when
	/// that is free), or, when that is full or there is no plane, into its storage. With
	/// sendAsReplace the client gets the whole inventory that took it.
	/// </summary>
	public void ServerAddCargoItemWithStorageOverflow(PeerId playerId, InventoryItem item, string reason, int preferredCargoIndex = -1, string tracking_transaction_id = null, bool sendAsReplace = false)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(playerId);
		PlaneRecord plane = playerRecord.currentPlaneRecord;
		Inventory.StandardInventory inv = plane != null && plane.stdInv.CargoFreeSpace > 0 ? plane.stdInv : playerRecord.playerData.storageInv;
		Inventory.InventoryPosition pos = AddToCargo(playerRecord, inv, item, inv == playerRecord.playerData.storageInv ? -1 : preferredCargoIndex, Vector3.zero, sendAsReplace);
		if (!pos.IsValid)
		{
			Jot.Error("No room for", item, "given to", playerRecord.playerData.playerName, "for", reason);
			LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientCargoFull());
			return;
		}
		scribing.TrackMoveItem(tracking_transaction_id ?? Utils.GenerateRandomId(), item, Vector3.zero,
			null, PhantasmBinding.MoveItemVenue.Void, null, Inventory.InventoryPosition.Invalid, null,
			playerRecord.accountId.ToString(), MoveVenue(inv), inv.CharacterId, pos, null);
	}

	/// <summary>
	/// Puts the item into the cargo of the plane the player flies and tells the client where (and
	/// where it was picked up, if it was); a full cargo takes nothing.
	/// </summary>
	void ServerAddCargoItem(PeerId playerId, InventoryItem item, Vector3 pickedUpAt, string reason, int preferredCargoIndex = -1 )
    {
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(playerId);
		if (!AddToCargo(playerRecord, playerRecord.currentPlaneRecord.stdInv, item, preferredCargoIndex, pickedUpAt, false).IsValid)
		{
			Jot.Out("No room for", item, "of", playerRecord.playerData.playerName, "for", reason);
			LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientCargoFull());
		}
		CompleteAutoCompleteQuests(playerRecord);
    }

	/// <summary>
	/// Puts the item into the inventory's cargo, in the preferred slot when that is free, else in
	/// the first free one, and tells the player: the item and where it went (ClientInvAdd), or the
	/// whole inventory (replace). Invalid when the cargo is full.
	/// </summary>
	Inventory.InventoryPosition AddToCargo(PlayerRecord playerRecord, Inventory.StandardInventory inv, InventoryItem item, int preferredCargoIndex, Vector3 pickedUpAt, bool sendAsReplace)
	{
		var pos = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, preferredCargoIndex);
		if (preferredCargoIndex < 0 || preferredCargoIndex >= inv.CargoCapacity || !inv.IsEmpty(pos))
		{
			pos = inv.GetFirstFreeSpaceCargoSpace();
		}
		if (!pos.IsValid)
		{
			return pos;
		}
		inv.Add(item, pos);
		Jot.Out("Added", item, "to", inv.CharacterId, pos, "of", playerRecord.playerData.playerName);
		if (!sendAsReplace)
		{
			int auditId = PushInvAuditAction(playerRecord, new ALInvAction
			{
				InvAction = ALInvAction.InvActionEnum.Add,
				InvACharID = inv.CharacterId,
				ItemA = item,
				InvPosA = pos,
			});
			LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientInvAdd(inv.CharacterId, item, pos, pickedUpAt, auditId));
		}
		else if (inv.Owner == Inventory.InventoryOwner.Plane)
		{
			LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReplaceInventoryAndPickup(inv, new List<int> { pos.index }));
		}
		else
		{
			LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReplaceInventory(inv));
		}
		return pos;
	}

	public int PushInvAuditAction(PlayerRecord auditee, ALInvAction act)
    {
        return RecordAction(auditee, act);
    }

    [Copper.MessageAttribute(Copper.MessageSemantic.Server)]
    public void ServerAuditInvAction( int actionId, float clientFixedTime, float clientChosenServerTime, ALInvAction ali, Copper.MessageInfo info)
    {
		// the client's report of an inventory action; one that differs from the server's is a fail it is told of
		PlayerRecord player = PlayerDir.GetPlayerRecord(info.SenderId);
		AuditLog log;
		if (player != null && auditLogs.TryGetValue(player.accountId, out log) && !log.Report(actionId, ali, clientFixedTime, clientChosenServerTime))
		{
			LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientOnAuditChange(log.FailCount));
		}
    }

    [Copper.MessageRPC(typeof(bool))]
	public void ServerInvApplySort(Copper.RPCResult<bool> result, string sourceCharId, int sortType, Copper.MessageInfo info)
    {
		// the client sorts its copy the same way once it hears the sort went through
		Inventory.StandardInventory inv = GetCharacterInventory(PlayerDir.GetPlayerRecord(info.SenderId), sourceCharId);
		if (inv != null)
		{
			inv.Sort((Inventory.InventorySortType)sortType);
		}
		result.Succeed(inv != null);
    }
	#endregion inventory
	#region quests
	/// <summary>
	/// The quest the player follows (an empty id: none); its guidance target is chosen again.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerSetPlayerActiveQuest(string activeQuestId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		playerRecord.playerData.activeQuestId = string.IsNullOrEmpty(activeQuestId) ? null : activeQuestId;
		ClearQuestGuidanceTargetForPlayer(info.SenderId);
	}
	
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestGiverQuests(string giverId, Copper.MessageInfo info)
	{
		QuestGiverConfig giver = QuestManager.Instance.GetQuestGiverConfig(giverId);
		if (giver == null || PlayerDir.GetPlayerRecord(info.SenderId) == null)
		{
			return;
		}
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveGiverQuests(giverId, GetGiverQuests(giver)));
	}

	/// <summary>
	/// The player's plane docked at the giver: it gets its quests and the giver's, which open the
	/// giver's menu.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerEnterQuestGiver(string giverId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		if (playerRecord == null)
		{
			return;
		}
		SendPlayerQuests(playerRecord, new Dictionary<string, bool>());
		ServerRequestGiverQuests(giverId, info);
	}

	/// <summary>
	/// The player takes a quest the giver offers, if its replay rules and requirements let it
	/// (the requirements unless the giver ignores them); its goals start at nothing.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerAcceptQuestAtGiver(string giverId, string questId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		QuestGiverConfig giver = QuestManager.Instance.GetQuestGiverConfig(giverId);
		if (playerRecord == null || giver == null || !GetGiverQuests(giver).ContainsKey(questId))
		{
			return;
		}
		QuestInstance quest = QuestManager.Instance.GetQuest(questId);
		PlayerData playerData = playerRecord.playerData;
		DateTime now = DateTime.UtcNow;
		if (!giver.ignoreRequirements && !QuestManager.Instance.CanAcceptQuest(playerRecord, quest.config, questId, now))
		{
			Jot.Out("Quest refused", questId, "to", playerData.playerName);
			return;
		}
		playerData.currentQuests[questId] = new PlayerQuestData
		{
			configId = quest.config.id, configHash = quest.config.GetReliableHash(), seed = quest.seed,
			startTime = quest.startTime, endTime = quest.endTime, completeAtGiver = quest.completeAtGiver, playerStartTime = now,
			goalProgress = new float[quest.goals.Length], triggeredEvents = new List<string>(),
		};
		Jot.Out("Quest accepted", questId, "by", playerData.playerName);
		TrackQuest(playerRecord, PhantasmBinding.QuestEventType.Acquired, quest, giver, null, false);
		if (quest.activateOnAcquire)
		{
			playerData.activeQuestId = questId;
			LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceivePlayerActiveQuest(questId));
		}
		SendPlayerQuests(playerRecord, new Dictionary<string, bool>());
		SaveCharacter(playerRecord, playerData.storablePlayer);
		PlayQuestDialogue(playerRecord, quest, giver, "onStart");
	}

	/// <summary>
	/// The player hands a quest in where it completes (the giver it names, else a giver that
	/// offers it); a quest whose goals are not all met is refused.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerCheckQuestAtGiver(string giverId, string questId, Copper.MessageInfo info)
	{
		PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(info.SenderId);
		QuestGiverConfig giver = QuestManager.Instance.GetQuestGiverConfig(giverId);
		QuestInstance quest = QuestManager.Instance.GetQuest(questId);
		PlayerQuestData playerQuest = playerRecord == null ? null : playerRecord.playerData.currentQuests.GetDefault(questId, null);
		if (playerQuest == null || giver == null || quest == null)
		{
			return;
		}
		bool isHere = string.IsNullOrEmpty(quest.completeAtGiver) ? GetGiverQuests(giver).ContainsKey(questId) : quest.completeAtGiver == giverId;
		if (!isHere || !quest.IsCompleted(playerRecord, playerRecord.currentPlaneRecord, playerQuest))
		{
			Jot.Out("Quest not completed", questId, "by", playerRecord.playerData.playerName);
			return;
		}
		CompleteQuest(playerRecord, quest, giver);
	}

	/// <summary>
	/// What the quest's reward table may give, as the player is shown it: each visible entry with
	/// its chance if exact, with the name of the highest chance of questRewardVagueCategories that
	/// it reaches if vague, and with neither if hidden.
	/// </summary>
	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void ServerRequestQuestRewards(string questId, Copper.MessageInfo info)
	{
		QuestInstance quest = QuestManager.Instance.GetQuest(questId);
		LootTableDef table = SBConfig.Instance.GetLootTable(QUEST_REWARDS_LOOT_TABLE);
		if (quest == null || table == null || table.lootTable == null)
		{
			return;
		}
		var rewards = new List<QuestRewardData>();
		float totalWeight = table.lootTable.Sum(set => set.weight);
		foreach (ItemSet set in table.lootTable.Where(set => set.items != null))
		{
			foreach (Item item in set.items.Where(item => item.publishVisibility))
			{
				var entries = new List<QuestRewardData>();
				InstantLoot instant = item.instant;
				if (instant == null)
				{
					entries.Add(new QuestRewardData { type = QuestRewardType.Item, id = item.id, slot = item.slot, data = item.tier + quest.rewardTier - 1 });
				}
				else
				{
					entries.Add(new QuestRewardData { type = QuestRewardType.PlaneXp, data = instant.planeXp });
					entries.Add(new QuestRewardData { type = QuestRewardType.PilotXp, data = instant.pilotXp });
					entries.Add(new QuestRewardData { type = QuestRewardType.Currency, id = instant.currency_id, data = instant.currency_amount });
					entries.AddRange((instant.unlocks ?? new string[0]).Select(id => new QuestRewardData { type = QuestRewardType.Unlock, id = id }));
					entries.AddRange((instant.quests ?? new string[0]).Select(id => new QuestRewardData { type = QuestRewardType.Quest, id = id }));
					entries.RemoveAll(entry => entry.id == null && entry.data <= 0);
				}
				float chance = totalWeight > 0 ? set.weight / totalWeight : 0;
				foreach (QuestRewardData entry in entries)
				{
					if (item.publishWeight == PublishWeight.Exact)
					{
						entry.probWeight = chance;
					}
					else if (item.publishWeight == PublishWeight.Vague)
					{
						entry.probCategory = SBConfig.Instance.GetQuestRewardVagueCategories().Where(c => c.Value <= chance)
							.OrderByDescending(c => c.Value).Select(c => c.Key).FirstOrDefault();
					}
				}
				rewards.AddRange(entries);
			}
		}
		LocalPeer.SendToPeer(info.SenderId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveQuestRewards(questId, rewards));
	}

	/// <summary>
	/// The named loot table a quest's rewards are drawn from, at the quest's reward tier.
	/// </summary>
	public const string QUEST_REWARDS_LOOT_TABLE = "quest_rewards";

	/// <summary>
	/// The quests a giver offers: each of its permanent quests, always, and the quests each of its
	/// tables rolled at its last scheduled time (the same for every player), for the table's
	/// longest duration. The server's QuestManager knows them too.
	/// </summary>
	private Dictionary<string, GiverQuestData> GetGiverQuests(QuestGiverConfig giver)
	{
		var quests = new Dictionary<string, GiverQuestData>();
		foreach (QuestTableEntryConfig entry in giver.permanentQuests ?? new QuestTableEntryConfig[0])
		{
			AddGiverQuest(quests, giver, entry.id, 0, DateTime.MinValue, DateTime.MaxValue);
		}
		DateTime now = DateTime.UtcNow;
		foreach (var table in giver.questTables ?? new Dictionary<string, QuestTableConfig>())
		{
			DateTime rolled = table.Value.schedule.GetNextOccurrences(now - table.Value.maxDuration, now).LastOrDefault();
			if (rolled == default(DateTime))
			{
				continue;
			}
			Rng rng = Rng.Create(ReliableHash.GetReliableHash(giver.id + table.Key), rolled.GetHashCode());
			var entries = new List<QuestTableEntryConfig>(table.Value.quests);
			for (int i = 0; i < table.Value.genCount && entries.Count > 0; i++)
			{
				QuestTableEntryConfig entry = entries.PickRandomWeighted(e => e.weight, ref rng);
				entries.Remove(entry);
				AddGiverQuest(quests, giver, entry.id, rng.GetNext(int.MaxValue), rolled, rolled + table.Value.maxDuration);
			}
		}
		QuestManager.Instance.ProcessInstancesFromGiverQuests(giver.id, quests);
		return quests;
	}

	private void AddGiverQuest(Dictionary<string, GiverQuestData> quests, QuestGiverConfig giver, string configId, int seed, DateTime startTime, DateTime endTime)
	{
		QuestConfig config = QuestManager.Instance.GetQuestConfig(configId);
		if (config == null)
		{
			return;
		}
		QuestInstance quest = config.permanent ? new PermanentQuestInstance(config) : new QuestInstance(config, seed, startTime, endTime, giver.id);
		quests[quest.id] = new GiverQuestData { configId = configId, configHash = config.GetReliableHash(), seed = seed, startTime = startTime, endTime = endTime };
	}

	/// <summary>
	/// The player's quests, and the outcome of those that just ended (true: completed).
	/// </summary>
	private void SendPlayerQuests(PlayerRecord playerRecord, Dictionary<string, bool> completedOutcomes)
	{
		PlayerData playerData = playerRecord.playerData;
		LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceivePlayerQuests(playerData.currentQuests, playerData.prevQuests, completedOutcomes));
	}

	/// <summary>
	/// A unit destroyed counts for the kill goals of each player that hit it.
	/// </summary>
	private void AdvanceQuestKills(Entity victim)
	{
		UnitScript unit = victim as UnitScript;
		if (unit == null || !victim.killInfo.reasonIsDestroyed())
		{
			return;
		}
		foreach (GeneralID accountId in unit.DamageHistory.Select(hit => hit.accountId).Distinct().ToList())
		{
			PlayerRecord playerRecord = PlayerDir.GetPlayerRecordByAccountId(accountId);
			if (playerRecord != null)
			{
				AdvanceQuestGoals(playerRecord, QuestGoalType.Kill, goal => goal.IsRelevantUnit(unit));
			}
		}
	}

	/// <summary>
	/// Each goal of that type of the player's quests that matches, and is for the plane class the
	/// player flies if it names one, moves one closer to its target; the client is told, and the
	/// quests that complete by themselves are completed.
	/// </summary>
	private void AdvanceQuestGoals(PlayerRecord playerRecord, QuestGoalType type, Predicate<QuestGoalInstance> matches)
	{
		PlaneRecord plane = playerRecord.currentPlaneRecord;
		bool advanced = false;
		foreach (var kp in playerRecord.playerData.currentQuests)
		{
			QuestInstance quest = QuestManager.Instance.GetQuest(kp.Key);
			foreach (QuestGoalInstance goal in quest == null ? new QuestGoalInstance[0] : quest.goals)
			{
				float[] progress = kp.Value.goalProgress;
				if (goal.type == type && progress[goal.index] < goal.target && matches(goal)
					&& (string.IsNullOrEmpty(goal.planeClass) || plane != null && plane.planeClass == goal.planeClass))
				{
					progress[goal.index]++;
					advanced = true;
					if (progress[goal.index] >= goal.target)
					{
						TrackQuest(playerRecord, PhantasmBinding.QuestEventType.GoalCompleted, quest, null, goal.index, quest.IsCompleted(playerRecord, plane, kp.Value));
					}
				}
			}
		}
		if (advanced)
		{
			SendPlayerQuests(playerRecord, new Dictionary<string, bool>());
		}
		CompleteAutoCompleteQuests(playerRecord);
	}

	/// <summary>
	/// The player's quests that complete as soon as their goals are met (autoComplete), met now.
	/// </summary>
	private void CompleteAutoCompleteQuests(PlayerRecord playerRecord)
	{
		var completed = playerRecord.playerData.currentQuests
			.Select(kp => new { quest = QuestManager.Instance.GetQuest(kp.Key), playerQuest = kp.Value })
			.Where(q => q.quest != null && q.quest.autoComplete && q.quest.IsCompleted(playerRecord, playerRecord.currentPlaneRecord, q.playerQuest))
			.Select(q => q.quest).ToList();
		// a quest's rewards may complete another one first
		foreach (QuestInstance quest in completed.Where(quest => playerRecord.playerData.currentQuests.ContainsKey(quest.id)))
		{
			CompleteQuest(playerRecord, quest, null);
		}
	}

	/// <summary>
	/// A quest ends well: the items its collect goals take leave the plane's cargo, it goes to the
	/// player's previous quests, the player gets the rewards drawn for it and its end dialogue,
	/// and the goals of its other quests that wait for it advance.
	/// </summary>
	private void CompleteQuest(PlayerRecord playerRecord, QuestInstance quest, QuestGiverConfig giver)
	{
		PlayerData playerData = playerRecord.playerData;
		PlaneRecord plane = playerRecord.currentPlaneRecord;
		PlayerQuestData playerQuest = playerData.currentQuests[quest.id];
		foreach (QuestGoalInstance goal in quest.goals.Where(goal => goal.DoesConsumeItems() && plane != null))
		{
			TakeQuestItems(playerRecord, plane, goal, goal.target - Mathf.RoundToInt(playerQuest.goalProgress[goal.index]));
		}
		playerData.currentQuests.Remove(quest.id);
		var previous = new PlayerPreviousQuestData { lastTime = DateTime.UtcNow, successful = true };
		playerData.prevQuests[quest.config.id] = previous;
		playerData.prevQuests[quest.id] = previous;

		LootTableDef table = SBConfig.Instance.GetLootTable(QUEST_REWARDS_LOOT_TABLE);
		Rng rng = Rng.Create(DateTime.UtcNow);
		SteambirdsLootTable.DrawnLoot rewards = SteambirdsLootTable.DrawLoot(table == null ? SteambirdsLootTable.EmptyLootTables : new List<LootTableDef> { table },
			quest.rewardTier, playerRecord.entity as UnitScript, plane == null ? null : plane.stdInv, ref rng);
		Jot.Out("Quest completed", quest.id, "by", playerData.playerName, "rewards", string.Join(", ", rewards.items), rewards.instants.Count, "instant");
		TrackQuest(playerRecord, PhantasmBinding.QuestEventType.Completed, quest, giver, null, true);
		foreach (string itemId in rewards.items)
		{
			var item = new InventoryItem(InventoryId.Create(Persist.GenerateItemId()), SBConfig.Instance.GetItemConfig(itemId));
			if (quest.rewardDestination == QuestRewardDestination.InventoryOrStorageOrGround)
			{
				ServerAddCargoItemWithStorageOverflow(playerRecord.peerId, item, "quest");
			}
			else
			{
				ServerAddCargoItem(playerRecord.peerId, item, playerRecord.entity == null ? Vector3.zero : playerRecord.entity.transform.position, "quest");
			}
		}
		foreach (InstantLoot instant in rewards.instants)
		{
			GiveInstantLoot(playerRecord, instant, PhantasmBinding.InstantLootSource.Quest, quest.id);
		}
		SendPlayerQuests(playerRecord, new Dictionary<string, bool> { { quest.id, true } });
		LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveQuestCompletionInfo(quest.id, rewards.instants, rewards.items));
		SaveCharacter(playerRecord, playerData.storablePlayer);
		PlayQuestDialogue(playerRecord, quest, giver, "onComplete");
		AdvanceQuestGoals(playerRecord, QuestGoalType.QuestComplete, goal => goal.questId == quest.config.id);
	}

	/// <summary>
	/// A quest event of the player's, where its plane is; a quest of a giver comes from it.
	/// </summary>
	private void TrackQuest(PlayerRecord playerRecord, PhantasmBinding.QuestEventType type, QuestInstance quest, QuestGiverConfig giver, int? goalIndex, bool goalsCompleted)
	{
		Vector3 position = playerRecord.entity == null ? Vector3.zero : playerRecord.entity.transform.position;
		scribing.TrackQuests(playerRecord.accountId, playerRecord.activeCharacterId, position.x, position.y, type,
			giver == null ? (PhantasmBinding.QuestSourceType?)null : PhantasmBinding.QuestSourceType.Giver, giver == null ? null : giver.id,
			quest.config.id, quest.id, goalIndex, goalsCompleted);
	}

	/// <summary>
	/// Up to count of the goal's items leave the plane's cargo, and count for its progress.
	/// </summary>
	private void TakeQuestItems(PlayerRecord playerRecord, PlaneRecord plane, QuestGoalInstance goal, int count)
	{
		Inventory.StandardInventory inv = plane.stdInv;
		for (int i = 0; i < inv.Cargo.Count && count > 0; i++)
		{
			if (inv.Cargo[i] != null && goal.item.IsMatch(inv.Cargo[i]))
			{
				var position = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, i);
				inv.Remove(position);
				LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientRemoveInventoryItem(plane.characterId, position));
				playerRecord.playerData.currentQuests[goal.quest.id].goalProgress[goal.index]++;
				count--;
			}
		}
	}

	/// <summary>
	/// What an instant loot gives at once: plane XP, unlocks, and its conversation; source and
	/// sourceId tell where it comes from (a quest and its id).
	/// </summary>
	public void GiveInstantLoot(PlayerRecord playerRecord, InstantLoot instant, PhantasmBinding.InstantLootSource source, string sourceId)
	{
		if (instant.planeXp > 0 && playerRecord.currentPlaneRecord != null)
		{
			scoreXp(playerRecord.peerId, instant.planeXp);
			scribing.TrackInstantLoot(playerRecord.accountId, playerRecord.activeCharacterId, PhantasmBinding.InstantLootType.PlaneXp, null, instant.planeXp, source, sourceId);
		}
		foreach (string unlock in instant.unlocks ?? new string[0])
		{
			UnlockItemId(playerRecord, playerRecord.peerId, unlock);
			scribing.TrackInstantLoot(playerRecord.accountId, playerRecord.activeCharacterId, PhantasmBinding.InstantLootType.Unlock, unlock, null, source, sourceId);
		}
		if (!string.IsNullOrEmpty(instant.conversation))
		{
			TriggerConversation(playerRecord, instant.conversation);
		}
	}

	/// <summary>
	/// The dialogue of a quest's start ("onStart") or end ("onComplete"), its own or else its
	/// giver's: of each entry one speech option is picked, and one that is a conversation starts
	/// it on the player's client.
	/// </summary>
	private void PlayQuestDialogue(PlayerRecord playerRecord, QuestInstance quest, QuestGiverConfig giver, string key)
	{
		Dictionary<string, QuestDialogueConfig[]> dialogues = key == "onStart" ? quest.dialogueOnStart : quest.dialogueOnEnd;
		QuestDialogueConfig[] dialogue = dialogues == null ? null : dialogues.GetDefault(key, null);
		if (dialogue == null && giver != null && giver.dialogue != null)
		{
			dialogue = giver.dialogue.GetDefault(key, null);
		}
		Rng rng = Rng.Create(DateTime.UtcNow);
		foreach (QuestDialogueConfig entry in dialogue ?? new QuestDialogueConfig[0])
		{
			SpeechOption speech = entry.speechOptions.PickRandomWeighted(option => option.weight, ref rng);
			if (speech != null && (speech.format & AISpeechFormat.Conversation) > 0)
			{
				TriggerConversation(playerRecord, speech.barkKey);
			}
		}
	}

	private Dictionary<PeerId, Entity> playerGuidanceTargets = new Dictionary<PeerId, Entity>();

	public Entity GetQuestGuidanceTarget(PeerId playerId)
	{
		return playerGuidanceTargets.GetDefault(playerId, null);
	}

	private IslandQuestEnemyConfig GetIslandQuestEnemyConfig(Entity ent)
	{
		if (ent == null)
		{
			return null;
		}
		return SBConfig.Instance.GetIslandQuestEnemyConfigs().GetDefault(ent.templateName, null);
    }

	/// <summary>
	/// Does nothing if the player has no guidance target.
	/// </summary>
	public void ClearQuestGuidanceTargetForPlayer(PeerId playerId, bool announce = true)
	{
		Entity priorTarget;
		if (playerGuidanceTargets.TryGetValue(playerId, out priorTarget))
		{
			ClearQuestGuidanceTargetForPlayer(priorTarget, playerId, announce);
		}
	}

	/// <summary>
	/// Drops the distant view and the mappings in both directions. When announce is true, it sends
	/// 0 to the client as the guidance target to signal that the target is cleared.
	/// </summary>
	public void ClearQuestGuidanceTargetForPlayer(Entity target, PeerId playerId, bool announce = true)
	{
		if (target != null)
		{
			this.EntHand.UnmakeEntityDistantlyViewed(playerId, target);
			playerGuidanceTargets.Remove(playerId);
			target.questTargetFor.Remove(playerId);

			if (announce)
			{
				LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientChooseGuidanceTarget(0));
			}
		}
	}
	#endregion

	#region stalls

	TradeServer trader;

	[Copper.MessageRPC(typeof (bool))]
	public void RequestOpenStall(Copper.RPCResult<bool> result, Vector2 stallPosition, Copper.MessageInfo newVendorInfo)
	{
		result.Succeed(trader.OpenStallBy(newVendorInfo.SenderId, stallPosition));
	}

	[Copper.MessageAttribute(Copper.MessageSemantic.Server)]
	public void RequestCloseStall(Copper.MessageInfo vendorInfo)
	{
		trader.CloseStallOwnedBy(vendorInfo.SenderId);
	}

	#endregion

}
