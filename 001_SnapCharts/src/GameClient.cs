/*
 * Drives the local player's side of the game. Init creates and wires the client subsystems, then
 * publishes this object as the static Instance. SetClientUIState is the central switch: it hides
 * the login-era HUD pieces when leaving those states, then runs the entry action for the new
 * state, such as fading the camera, starting plane selection or redirecting to a tutorial. The
 * plane-selection and death wrap-up state machines report back through ExitFlowCallback, which
 * leads to spawn or plane-change requests sent to the server. When the server creates the player's
 * plane, OnPlayerPlaneCreatedImpl enters PlayingGame, syncs the inventory, tracks the run and may
 * redirect to a tutorial dungeon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CodeStage.AntiCheat.ObscuredTypes;
using Copper;
using Allera;
using Rewired;
using VeldeNia.Common;
using UnityEngine;
using Moments;
using Object = UnityEngine.Object;


using SnapCharts;

#pragma warning disable 414

/*
  Class manages all of the UI and game functionality as they relate to the local client
 */
public partial class GameClient : GameBase
{
  /// <summary>
  /// Assigned in Init, so IsConnected and every other static reader see null until a client has
  /// initialized.
  /// </summary>
  public static GameClient Instance;
  public static bool IsConnected
  {
    get
    {
      // Each clause guards the next against null, so this is false before Init runs or while no
      // local peer exists.
      return (Instance != null && Instance.LocalPeer != null && Instance.LocalPeer.IsConnected);
    }
  }

  public GameObject LevelObject;
  public PlayerAutopilot autopilot;
  public string AutoPilotLog;
  public static event Action<GameClient> GameClientCreated;
  public MeshAssetContainer MeshAssets;

  public TextureAssetContainer TextureAssets;

  /// <summary>
  /// Plane selection reports its result through ExitFlowCallback. Init subscribes
  /// OnPlaneSelectionExited, and StartHangarPlaneSelection temporarily swaps that handler for its
  /// task's CompleteResult.
  /// </summary>
  PlaneSelectionStateMachine m_planeSelectionStateMachine = new PlaneSelectionStateMachine();
  DeathWrapupStateMachine m_deathWrapupStateMachine = new DeathWrapupStateMachine();
  LoginStateMachine m_loginStateMachine = new LoginStateMachine();

  public int NumWorldBossesInitial = -1;
  public int NumWorldBossesRemaining = -1;


  // Communication

  public ChatManager chatManager;
  public AbuseReporter abuseReporter;
  List<int> _unknownUnits; // list for ids of unknown units this player has spotted over the network
  Dictionary<int, float> _pendingUnits; // dictionary for unknown units we've requested (so we don't overspam the server)
  public Action<UnitScript> OnPlayerPlaneCreated;
  public Action<PlayerRecord> OnWelcomeMessageReceived;
  Copper.RegisteredHost m_switchingToServer;
  Copper.RegisteredHost m_connectingToServer;
  Copper.RegisteredHost m_lastConnectedServer;
  int m_numConnectionAttempts;
  Dictionary<Copper.PeerId, int> serverConnectErrorCountMap = new Dictionary<PeerId, int>();
  float? m_findingNexusSince;
  bool m_findingNexusGotResponse;
  /// <summary>
  /// NonSerialized keeps Unity from saving this flag with the component, so its value comes only
  /// from code at runtime.
  /// </summary>
  [NonSerialized]
  public ObscuredBool isSpectator = false;
  bool m_isFirstPreferredNexusConnection = true;

  public Vector3 spectatorPosition;
  public int spectatorFollowShortId;
  private float spectateSpeed = 3f;
  private float spectateSpeedFactor = 1f;

  Dictionary<int, float> lastLandmarkPingFrom = new Dictionary<int, float>();
  public EffectSequenceManager effectSequenceManager;

  private Rewired.Player playerInput;
  public RemotePlayerCache remotePlayerCache;
  public FriendList friendList;

  RemotePlayerData teleportOnJoinTarget;


  public ConnectionJudge ConnectionJudge;

  // Payment

  public bool remindedNotToWasteStorage;

  public PaymentClient payment;

  public TradeClient Trader { get; private set; }

  // Idle timers
  string friendsListKey;
  /// <summary>
  /// Records the last DoCameraBlack request, not the camera's actual fade progress; IsFadedToBlack
  /// returns it.
  /// </summary>
  bool fadedToBlack;

  bool ignoreMenuOpenInput;
  /// <summary>
  /// Init sets this and lastTimeGaveIdleWarning to Time.time, so idle time is measured from client
  /// startup rather than from zero.
  /// </summary>
  float lastTimeSawInput;
  float lastTimeGaveIdleWarning;
  bool informRecalledForIdle;

  /// <summary>
  /// Warn and kick thresholds for each server role, filled by InitializeIdleTimers; each warn value
  /// is the kick value minus the configured lead time.
  /// </summary>
  float combatZoneIdleWarnAfterSeconds;
  float combatZoneIdleKickAfterSeconds;

  float nexusIdleWarnAfterSeconds;
  float nexusIdleKickAfterSeconds;

  float tutorialIdleWarnAfterSeconds;
  float tutorialIdleKickAfterSeconds;

  float lastTimestampLog = float.NegativeInfinity;

  Stopwatch timeSinceLastLateUpdate = new System.Diagnostics.Stopwatch();

  public List<Allera.ServerHost> KnownNexusList = new List<Allera.ServerHost>();

  Recorder m_recorder;
  public bool wasInitializedAlready = false;

  PerfView perfMeasurer;
  int numMeasurementsSent;

  float nextEffectCleanoutTime;
  int m_receivedTileCount;
  SpatialGrid<TerritoryTile> m_territoryTiles;
  public float lastServerCameraShakeAt;
  public int statusFlag;
  public int inputResult;
  public int? localPlayerGuidanceTargetId;

  public string ConnectedServerProcId;
  public string ConnectedServerProcName;
  public string ConnectedServerScenario;
  public string PrevConnectedServerProcId;
  public string PrevConnectedServerProcName;
  public string PrevConnectedServerScenario;
  public string ConnectedServerProcIdJoinHandled;
  public ServerRole ConnectedServerRole = ServerRole.World;
  public ServerRole PrevConnectedServerRole = ServerRole.World;
  Copper.PeerId m_welcomeReceivedFrom = Copper.PeerId.None;

  public bool IslandQuestCompleted;
  public bool NexusHintShown;
  public ClientUIStateEnum ClientUIState;
  /// <summary>
  /// Holds the last chosen plane character id. CharacterSelection reuses it to respawn without
  /// showing the picker, and a non-purged death clears it.
  /// </summary>
  string m_storedPlaneCharacterId;
  public string PlayerWasKilledBy;
  UpdateTimeChart m_updateTimeChart;
  public Inventory.ClientToServerTransport invTransport;
  Portrait m_cachedPilotPortrait;
  public int currentAIDebugId;
  public string currentAIDebugString;
  public TradeInfo LastTradeInfo;
  float timePlaneChanged;
  float timeTeleportCompleted;
  float timeConnectedToServer;
  bool isUserTriggeredGifCapturingRunning;
  ClientEventManager clientEventManager;
  ClientMapInfo clientMapInfo;
  int numberOfTutorialRedirects;
  public int pilotWipeCounts;
  string lastTerritoryNameUnderPlayer;
  string lastTerritoryNameUnderPlayerByElevation;
  string requestedTutorialDungeon;

  Dictionary<int, float> cloudEffectTimestampedIDs = new Dictionary<int, float>();
  Dictionary<UnitScript, Dictionary<EquipmentSlot, InventoryItem>> cachedBestItems = new Dictionary<UnitScript, Dictionary<EquipmentSlot, InventoryItem>>();
  /// <summary>
  /// A capacity of 60 is preset so reusing this scratch list does not reallocate while it holds up
  /// to that many pairs.
  /// </summary>
  List<Inventory.InvItemPair> tmpInvItemPairs = new List<Inventory.InvItemPair>(60);
  HashSet<InventoryItem> tmpItemSet = new HashSet<InventoryItem>();
  Dictionary<int, CancellationToken> portalSafetyTokens = new Dictionary<int, CancellationToken>();
  List<InstantEffectRequest> m_instantEffectsQueue = new List<InstantEffectRequest>(10);
  public Color WelcomeTextColor = Color.yellow;

  /// <summary>
  /// Bucket and MyPeerRole are assigned before InitBase is called, and Instance is assigned after
  /// it. GameClientCreated fires only near the end, once chatManager, friendList and the other
  /// subsystems exist.
  /// </summary>
  public override void Init(GameConfig gameConfig)
  {
    payment = new PaymentClient(this, PaymentPlugins.Create(this));
    Bucket = EntityBucket.Client;
    MyPeerRole = Copper.PeerRole.Client;
    InitBase(false, gameConfig);

    EntHand.UnitSpawned += OnUnitSpawned;

    _unknownUnits = new List<int>();
    _pendingUnits = new Dictionary<int, float>();

    Instance = this;

    Preferences = new ClientPreferences();
    SetUpFromPrefs();

    if (CommandLine.IsAutopilot) SetAutopilot(true);

    // Hooked here so that every OnPlayerPlaneCreated invocation also runs the local setup in
    // OnPlayerPlaneCreatedImpl.
    OnPlayerPlaneCreated += OnPlayerPlaneCreatedImpl;

    // These are the default exit handlers for both flows. StartHangarPlaneSelection replaces the
    // plane-selection handler while its task is pending.
    m_planeSelectionStateMachine.ExitFlowCallback += OnPlaneSelectionExited;
    m_deathWrapupStateMachine.ExitFlowCallback += OnDeathWrapupExited;

    effectSequenceManager = new EffectSequenceManager();

    // All player input is read from Rewired player 0.
    playerInput = ReInput.players.GetPlayer(0);

    MeshAssets.Init();
    TextureAssets.Init();

    Trader = new TradeClient(this);


    VeldeNia.Common.Jot.Out("Device", SystemInfo.deviceUniqueIdentifier, SystemInfo.deviceType, SystemInfo.deviceModel, SystemInfo.deviceName);
    clientEventManager = FindObjectOfType<ClientEventManager>();
    if (clientEventManager != null)
      clientEventManager.Reset();

    chatManager = FindObjectOfType<ChatManager>();
    abuseReporter = FindObjectOfType<AbuseReporter>();
    remotePlayerCache = new RemotePlayerCache(this);
    friendList = new FriendList(remotePlayerCache);

    StartCoroutine(CoroUpdateRecentFriends(10f));

    // Raised after the subsystems above are created, so handlers can already use chatManager,
    // friendList and remotePlayerCache.
    if (GameClientCreated != null) GameClientCreated(this);

    // reset idle timers
    lastTimeSawInput = Time.time;
    lastTimeGaveIdleWarning = Time.time;

    InitializeIdleTimers();
  }

  /// <summary>
  /// Example: a kick value of 600 seconds with a 60-second warning lead gives a warning at 540
  /// seconds. A lead larger than the kick value yields a negative warning threshold.
  /// </summary>
  void InitializeIdleTimers()
  {
    GlobalConfig gc = SBConfig.Instance.GetGlobalConfig();

    // set to combatWarnAfter less kickout value.
    combatZoneIdleKickAfterSeconds = gc.kickForCombatZoneIdleAfterSeconds;
    combatZoneIdleWarnAfterSeconds = combatZoneIdleKickAfterSeconds - gc.warnForCombatZoneIdleNSecondsPrior;

    // set to nexusWarnAfter less kickout value.
    nexusIdleKickAfterSeconds = gc.kickForNexusIdleAfterSeconds;
    nexusIdleWarnAfterSeconds = nexusIdleKickAfterSeconds - gc.warnForNexusIdleNSecondsPrior;

    // set to tutorialWarnAfter less kickout value.
    tutorialIdleKickAfterSeconds = gc.kickForTutorialIdleAfterSeconds;
    tutorialIdleWarnAfterSeconds = tutorialIdleKickAfterSeconds - gc.warnForTutorialIdleNSecondsPrior;

  }

  /// <summary>
  /// Saves the friends list and flushes the prefs cache so the session's changes persist when the
  /// client object is destroyed.
  /// </summary>
  protected override void OnDestroy()
  {
    base.OnDestroy();
    SaveFriendList();
    EntHand.LocalOnDestroy();
    var ppc = PlayerPrefsCache.Instance;
    ppc.Save();

    if (clientEventManager != null) clientEventManager.Clear();
  }


  public void ResetClientEventsOnceKeys()
  {
    if (clientEventManager != null) clientEventManager.ClearOnceKeys();
  }


  /// <summary>
  /// Returns without writing if friendList was never created. The key comes only from
  /// LoadFriendList, so that method must run first for the write to land under the account's key.
  /// </summary>
  public void SaveFriendList()
  {
    if (friendList == null)
      return;

    string s = friendList.Serialize();
    Jot.Out("Save friends to", friendsListKey);
    PlayerPrefs.SetString(friendsListKey, s);
  }

  /// <summary>
  /// The key embeds the username, so each account keeps its own list; for example, username ace
  /// reads the entry ace_friendslist.
  /// </summary>
  public void LoadFriendList()
  {
    friendsListKey = Persist.GetUsername() + "_friendslist";

    Jot.Out("Load friends from", friendsListKey);
    string s = PlayerPrefs.GetString(friendsListKey);
    // A missing or empty entry leaves the list as it is. A parse exception is logged instead of
    // propagating, so loading continues.
    if (!string.IsNullOrEmpty(s))
    {
      try
      {
        friendList.LoadFromString(s);
      }
      catch (Exception e)
      {
        Jot.Error(e);
      }
    }
  }

  /// <summary>
  /// Losing focus flushes the prefs cache, so settings survive if the app is closed while it is in
  /// the background.
  /// </summary>
  void OnApplicationFocus(bool isFocused)
  {
    this.HasFocus = isFocused;

    if (!isFocused)
    {
      var ppc = PlayerPrefsCache.Instance;
      ppc.Save();
    }
    else
    {
      this.Preferences.CursorLockState = Preferences.CursorLockState;
    }
  }

  /// <summary>
  /// Returns null while a selection is already running, so callers must check for null. Otherwise
  /// the task completes with the chosen character id. A non-null id is stored and sent to the
  /// server as a plane-change request; a null id means the player cancelled.
  /// </summary>
  public UTask<string> StartHangarPlaneSelection()
  {
    if (!m_planeSelectionStateMachine.IsIdle)
      return null;
    var result = new UTask<string>();
    m_planeSelectionStateMachine.StartShowing();

    m_planeSelectionStateMachine.ExitFlowCallback -= OnPlaneSelectionExited;
    m_planeSelectionStateMachine.ExitFlowCallback += result.CompleteResult;
    result.OnComplete += (task) =>
      {
        if (task.IsFaulted)
        {
          Jot.Error("Plane Selection UI Faulted", task.Fault);
          return;
        }
        string charId = result.Result;
        // On a successful completion, the task handler is swapped back out so later exits reach
        // OnPlaneSelectionExited again.
        m_planeSelectionStateMachine.ExitFlowCallback -= result.CompleteResult;
        m_planeSelectionStateMachine.ExitFlowCallback += OnPlaneSelectionExited;
        if (charId != null)
        {
          Jot.Out("Plane Selection id", charId);
          m_storedPlaneCharacterId = charId;
          // Camera jam stays off while the change is pending; OnPlayerPlaneCreatedImpl turns it on
          // again when the new plane arrives.
          Camera.main.GetComponent<CameraScript>().jamEnabled = false;
          LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestChangePlayerPlane(charId));
        }
        else
        {
          Jot.Out("Plane Selection Canceled");
        }
        result = null;
      };
    return result;
  }

  /// <summary>
  /// ChangePlane and Disconnected count as purged: the plane record is kept and no death screen
  /// appears. Any other reason deletes the active plane's record and clears the stored choice, so
  /// CharacterSelection shows the picker instead of respawning it. The record is dereferenced
  /// without a null check.
  /// </summary>
  public void OnPlayerPlaneDied(int shortId, KillReason reason)
  {
    PlayerRecord record = GetLocalPlayerRecord();
    Jot.Out("OnPlayerPlaneDied", shortId, reason, record == null ? "?" : record.activeCharacterId);
    bool purged =
      reason == KillReason.ChangePlane ||
      reason == KillReason.Disconnected;
    if (!purged)
    {
      record.playerData.RemovePlaneRecord(record.activeCharacterId);
      m_storedPlaneCharacterId = null;
    }
    record.activeCharacterId = null;
    PlayerHud.Instance.CloseItemPanel(null);
    PlayerHud.Instance.ShowCornerHud(false);
    PlayerHud.Instance.ShowInventory(false);
    PlayerHud.Instance.ShowFriendsList(false);
    PlayerHud.Instance.ClearInventory();
    PlayerHud.Instance.SyncUGUI();
    // Death wrap-up starts only from PlayingGame, and only for deaths that are not purged.
    if (ClientUIState == ClientUIStateEnum.PlayingGame)
    {
      if (purged)
      {
        // No death record
      }
      else
      {
        SetClientUIState(ClientUIStateEnum.StaringAtDeathLocation);
      }
    }

    if (KillInfo.reasonIsDestroyed(reason) && SBConfig.Instance.GetGlobalConfig().captureAndUploadDeathGif)
    {
      this.Delay(0.4f, () =>
      {
        TriggerDeathGif(record); // Capture only the animated death sequence of the plane, not the text boxes, etc.
      });
    }
  }

  /// <summary>
  /// Only player-team units with a valid account id reach the cache. Their data is refreshed before
  /// the unit is attached.
  /// </summary>
  public void OnUnitSpawned(UnitScript unitScript)
  {
    if (unitScript.team != Team.playerTeam || !unitScript.playerAccountId.IsValid)
      return;

    remotePlayerCache.RefreshPlayerData(unitScript.playerAccountId);
    remotePlayerCache.UpdatePlayerUnit(unitScript.playerAccountId, unitScript);
  }
  
  /// <summary>
  /// Enters PlayingGame first, so the tutorial logic further down can move the state on to
  /// InitialTutorialDung. The initial barks at the end check the state again and run only if that
  /// redirect did not happen.
  /// </summary>
  public void OnPlayerPlaneCreatedImpl(UnitScript unitScript)
  {
    SetClientUIState(ClientUIStateEnum.PlayingGame);
    timePlaneChanged = Time.time;
    PlayerWasKilledBy = null;

    PlayerRecord record = GetLocalPlayerRecord();
    record.activeCharacterId = unitScript.playerCharacterId;

    PlayerRecord playerRecord = PlayerDir.GetPlayerRecord(unitScript.playerAuthority);
    playerRecord.SetUnit(unitScript.gameObject, unitScript);

    Inventory.StandardInventory inv = null;
    PlaneRecord planeRecord = record.currentPlaneRecord;
    if (planeRecord != null) inv = planeRecord.stdInv;
    // Without a plane record on spawn, the plane's level (and below its XP) read as 0.
    int planeLevel = planeRecord != null ? planeRecord.level : 0;
    InitBestItems();
    // The local player's own data goes through the same path that is used for remote players.
    ClientReceiveRemotePlayerData(unitScript.shortId, record.playerData.accountId,
      record.playerData.playerName, record.playerData.permissions.Has(PermissionEnum.Admin),
      planeLevel, record.playerData.pilot, inv, null, false);
    if (inv != null)
    {
      // MARK: sync

      SyncCurrentPlane();
      PlayerHud.Instance.OnPlayerPlaneCreated(unitScript, inv);
    }

    // Turns camera jam back on after StartHangarPlaneSelection turned it off. On the Nexus, the
    // camera also gets a slower smoothTime of 0.7.
    Camera.main.GetComponent<CameraScript>().jamEnabled = true;
    if (ConnectedServerRole == ServerRole.Nexus)
    {
      Camera.main.GetComponent<CameraScript>().smoothTime = 0.7f;
    }

    // A new run id is generated for each plane spawn, before the run start is tracked.
    GameServer.scribing.clientRunId = Utils.GenerateRandomId();

    string planeClassId = null;
    if (planeRecord != null)
    {
      PlayerClassConfig playerClassConfig = SBConfig.Instance.GetPlayerClassConfig(planeRecord.planeClass);
      planeClassId = playerClassConfig.id;
    }

    GameServer.scribing.TrackClientRunStart(
      record.playerData.accountId,
      record.activeCharacterId,
      record.pilotLevel,
      record.pilotXp,
      planeLevel,
      planeRecord != null ? planeRecord.XP : 0,
      record.playerData.playerName,
      unitScript.playerAuthority,
      planeClassId,
      ConnectedServerRole
    );

    TriggerClientEvent("on_player_gets_plane",
      unitScript.transform.position,
      unitScript.shortId
    );

    // Example: if no class's basic tutorial is finished, the current class's basic tutorial is
    // chosen. If another class's basic tutorial is done but the current class has finished neither
    // its basic nor its additional one, the additional tutorial is chosen. Otherwise no tutorial
    // is chosen.
    if (planeRecord != null && SBConfig.Instance.GetGlobalConfig().doesSpawnAdditionalTutorials && ConnectedServerRole == ServerRole.Nexus)
    {
      #region Tutorial Logic
      bool someBasicTutorialCompleted = false;
      bool currentBasicTutorialComplete = false;

      PlayerData playerData = record.playerData;
      PlayerClassConfig currentClass = SBConfig.Instance.GetPlayerClassConfig(planeRecord.planeClass);

      foreach (KeyValuePair<string, PlayerClassConfig> pair in SBConfig.Instance.GetPlayerClassConfigs())
      {
        if
        (
          !string.IsNullOrEmpty(pair.Value.basicTutorial) &&
          playerData.HasFinishedDungeon(pair.Value.basicTutorial)
        )
        {
          someBasicTutorialCompleted = true;

          if (pair.Value.id == currentClass.id)
          {
            currentBasicTutorialComplete = true;
          }
        }
      }

      // False when the class has no additional tutorial configured, which makes the additional
      // tutorial eligible by this test.
      bool currentAdvancedTutoCompleted = string.IsNullOrEmpty(currentClass.additionalTutorial) == false && playerData.HasFinishedDungeon(currentClass.additionalTutorial);
      string tutorialDungeon = null;
      if (!someBasicTutorialCompleted)
      {
        tutorialDungeon = currentClass.basicTutorial;
      }
      else if (!currentAdvancedTutoCompleted && !currentBasicTutorialComplete)
      {
        tutorialDungeon = currentClass.additionalTutorial;
      }

      bool skip = false;
      // Autopilot sessions skip the redirect even when a tutorial dungeon was chosen.
      if (!skip && !string.IsNullOrEmpty(tutorialDungeon) && IsAutopilot() == false)
      {
        requestedTutorialDungeon = tutorialDungeon;
        // Entering InitialTutorialDung blacks out the camera and sends the player to
        // requestedTutorialDungeon, so the field must be set first.
        SetClientUIState(ClientUIStateEnum.InitialTutorialDung);
      }
      #endregion
    }

    // initial barks
    if (ConnectedServerRole == ServerRole.Nexus && ClientUIState == ClientUIStateEnum.PlayingGame)
    {
      // The idle-recall notice is used once: the bark is shown and the flag is cleared.
      if (informRecalledForIdle)
      {
        ShowBarkSpeech("idle_moved_to_nexus", "portaloperator");
        informRecalledForIdle = false;
      }
      if (NexusHintShown == false)
      {
        Pilot pilot = playerRecord.GetPilot();
        if (pilot != null && pilot.skillPointsAvailable > 0)
        {
          // NexusHintShown is set only when ShowBarkSpeech returns true, so a bark that was not
          // shown is tried again on the next Nexus spawn.
          if (ShowBarkSpeech("pilotSchool_unspent", "sergeant"))
            NexusHintShown = true;
        }
      }
    }
  }

  public void TriggerClientEvent(string name, Vector3 position = default(Vector3), int shortId = 0)
  {
    // Does nothing if Init found no ClientEventManager in the scene.
    if (clientEventManager != null)
      clientEventManager.Trigger(name, position, shortId);
  }


  /// <summary>
  /// The default handler for the hangar picker, so isAtHangar is true. The stored-plane path in
  /// CharacterSelection calls the Impl with false.
  /// </summary>
  void OnPlaneSelectionExited(string charId)
  {
    OnPlaneSelectionExitedImpl(charId, true);
  }

  /// <summary>
  /// A null charId while the state is ordered before PlayingGame means the player backed out. A
  /// pure client then disconnects; otherwise the UI returns to Initial and local entities are
  /// reset. Every other case sends a spawn request with the id.
  /// </summary>
  void OnPlaneSelectionExitedImpl(string charId, bool isAtHangar)
  {
    Jot.Out("Plane selection result", charId, isAtHangar);
    SteambirdsAudioMixer.insideBuilding = null;

    // no plane selection?
    if (charId == null && ClientUIState < ClientUIStateEnum.PlayingGame)
    {
      if (IsPureClient)
      {
        DisconnectFromServer("Canceled plane selection");
      }
      else
      {
        SetClientUIState(ClientUIStateEnum.Initial);
        EntHand.LocalReset("Cancel");
      }
    }
    else
    {
      m_storedPlaneCharacterId = charId;

      m_planeSelectionStateMachine.ChangeState(PlaneSelectionEnum.None);
      // A pending join target goes along with the spawn request. teleportOnJoinTarget is cleared
      // afterwards in both branches.
      var id = (teleportOnJoinTarget == null) ? GeneralID.None : teleportOnJoinTarget.accountId;
      LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestSpawnPlayerPlane(charId, isAtHangar, id));
    }
    teleportOnJoinTarget = null;
  }

  void OnDeathWrapupExited()
  {
    // Ignores exits that arrive after the UI has already left the death screen.
    if (ClientUIState != ClientUIStateEnum.StaringAtDeathLocation)
      return;

    EndClientUIState(ClientUIStateEnum.StaringAtDeathLocation);
  }

  [Message]
  public void ClientAddPlane(PlaneRecord plane, MessageInfo info)
  {
    // Messages that did not come from the current server peer are dropped.
    if (info.SenderId != LocalPeer.ServerId)
      return;

    PlayerRecord localRecord = GetLocalPlayerRecord();

    localRecord.playerData.planes.Add(plane);
    // The plane is appended to local data before the selection state machine is told about it.
    m_planeSelectionStateMachine.OnAddPlane(plane);
  }

  #region Scene Management
  public event Action<ClientUIStateEnum> StateChanged;

  /// <summary>
  /// When there is no main camera, or it has no CameraScript, nothing happens and fadedToBlack
  /// keeps its old value. Clearing the fade also resets holdPositionUntil to 0.
  /// </summary>
  void DoCameraBlack(bool blacken, float time = 0.5f)
  {
    if (Camera.main != null)
    {
      var cameraScript = Camera.main.GetComponent<CameraScript>();
      if (cameraScript != null)
      {
        if (blacken)
        {
          cameraScript.FadeToBlack(time);
          PlayerHud.Instance.ShowHud(false);
          fadedToBlack = true;
        }
        else
        {
          cameraScript.FadeToClear(time);
          cameraScript.holdPositionUntil = 0;
          PlayerHud.Instance.ShowHud(true);
          fadedToBlack = false;
        }
      }
    }
  }

  public bool IsFadedToBlack()
  {
    return fadedToBlack;
  }

  void OnUpcomingEventsClosed(int index)
  {
    // Only a negative index, and only while the state is still EventsAndNews, ends that state.
    if (index < 0 && ClientUIState == ClientUIStateEnum.EventsAndNews)
    {
      EndClientUIState(ClientUIStateEnum.EventsAndNews);
    }
  }

  /// <summary>
  /// Pure servers ignore UI states, and setting the current state again does nothing, so entry
  /// actions run once per change. Example: entering EventsAndNews on a Tutorial server recurses
  /// into CharacterSelection, which fires StateChanged(CharacterSelection); the outer call then
  /// fires it again, because it reports ClientUIState rather than newState.
  /// </summary>
  void SetClientUIState(ClientUIStateEnum newState)
  {
    if (IsPureServer) return;

    Jot.Out("SetClientUIState", newState, "from", ClientUIState);
    ClientUIStateEnum prevState = ClientUIState;

    if (newState == ClientUIState) return;
    ClientUIState = newState;

    switch (prevState)
    {
      // Leaving any of these three login-era states hides all four login HUD elements, whichever
      // one was actually visible.
      case ClientUIStateEnum.LoggingIn:
      case ClientUIStateEnum.WaitingForAnyInput:
      case ClientUIStateEnum.EarlyAccessMessage:
        {
          PlayerHud.Instance.ShowLogo(false);
          PlayerHud.Instance.ShowPressAnyInput(false);
          PlayerHud.Instance.ShowEarlyAccessMessage(false);
          PlayerHud.Instance.ShowLoginQueueInfo(false);

          break;
        }
    }

    switch (newState)
    {
      case ClientUIStateEnum.FirstPlaneChoice:
        {
          ShowFirstPlaneChoice();
        }
        break;
      case ClientUIStateEnum.InitialTutorialDung:
        // Let's black out, don't want to see the player. Sends to Tutorial
        DoCameraBlack(true, 0);
        PlayerHud.Instance.JoiningServerUI.SetText("status_waiting_tutorial");
        PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.Anywhere);
        SendPlayerToTutorial(requestedTutorialDungeon);
        break;
      case ClientUIStateEnum.LoggingIn:
        DoCameraBlack(true, 0f);
        break;
      case ClientUIStateEnum.JoiningServer:
        DoCameraBlack(true, 0f);
        break;
      case ClientUIStateEnum.StaringAtDeathLocation:
        m_deathWrapupStateMachine.ChangeState(DeathWrapupEnum.WaitingForStats);
        break;
      case ClientUIStateEnum.WaitingForAnyInput:
        PlayerHud.Instance.ShowLogo(true);
        PlayerHud.Instance.ShowPressAnyInput(true);
        break;
      case ClientUIStateEnum.EarlyAccessMessage:
        // The message is shown only on the Nexus, only while s_hasShownEarlyAccessMessage is
        // unset, and not for autopilot. Each skip path ends the state at once, so the flow never
        // waits here.
        bool forceEarlyAccessMessage = SBConfig.Instance.GetSteamBranchSettings(SteamWrapper.GetCurrentBetaBranchName()).force_ea_msg;
        if (ConnectedServerRole == ServerRole.Nexus && !s_hasShownEarlyAccessMessage)
        {
          if ((forceEarlyAccessMessage || Preferences.DoesShowEarlyAccessMessage) && !IsAutopilot())
          {
            s_hasShownEarlyAccessMessage = true;
            PlayerHud.Instance.ShowLogo(true);
            PlayerHud.Instance.ShowEarlyAccessMessage(true);
          }
          else
          {
            EndClientUIState(ClientUIStateEnum.EarlyAccessMessage);
          }
        }
        else
        {
          EndClientUIState(ClientUIStateEnum.EarlyAccessMessage);
        }
        break;
      case ClientUIStateEnum.EventsAndNews:
        // News opens only on the Nexus, once while s_hasShownNewsThisSession is unset. The
        // Tutorial branch also marks news as seen so it will not appear later; every other case
        // goes straight to CharacterSelection.
        if (ConnectedServerRole == ServerRole.Nexus && !s_hasShownNewsThisSession && Preferences.DoesShowNewsInterstitial && !IsAutopilot())
        {
          s_hasShownNewsThisSession = true;
          PlayerHud.Instance.OpenUpcomingEvents(OnUpcomingEventsClosed);
          DoCameraBlack(false, 3f);
          SteambirdsAudioMixer.insideBuilding = "outside";
        }
        else if (ConnectedServerRole == ServerRole.Tutorial)
        {
          s_hasShownNewsThisSession = true;
          SetClientUIState(ClientUIStateEnum.CharacterSelection);
        }
        else
          SetClientUIState(ClientUIStateEnum.CharacterSelection);
        break;
      case ClientUIStateEnum.CharacterSelection:
        if (ConnectedServerRole == ServerRole.Nexus)
        {
          DoCameraBlack(false, 3f);
          SteambirdsAudioMixer.insideBuilding = "hangar";
        }

        // Plane choice priority: a class the map configures for auto-respawn, then the stored
        // character id, then the interactive picker.
        if (clientMapInfo != null && !string.IsNullOrEmpty(clientMapInfo.autoRespawnWithPlaneClassId))
        {
          m_planeSelectionStateMachine.StartAutoCreating(clientMapInfo.autoRespawnWithPlaneClassId);
        }
        else if (!string.IsNullOrEmpty(m_storedPlaneCharacterId))
        {
          OnPlaneSelectionExitedImpl(m_storedPlaneCharacterId, false);
        }
        else
        {
          m_planeSelectionStateMachine.StartShowing();
        }
        break;
      case ClientUIStateEnum.PlayingGame:
        DoCameraBlack(false);
        break;
      case ClientUIStateEnum.AskToReturnToNexus:
        EntHand.LogNetwork("AskToReturnToNexus");
        SendPlayerToNexus();
        break;
      case ClientUIStateEnum.EnteringPortal:
        DoCameraBlack(true, 0);
        // Portal entry blacks out instantly, with a time of 0, before the joining overlay appears.
        PlayerHud.Instance.JoiningServerUI.Show();
        PlayerHud.Instance.JoiningServerUI.SetText("status_enter_portal");
        break;
    }
    if (StateChanged != null) StateChanged(ClientUIState);
  }
  #endregion
  
  /// <summary>
  /// Every condition must hold: on the Nexus, at most 5 tutorial redirects, a free hangar slot or
  /// only tutorial-class planes, activation requested or the first-time rule met, and no autopilot.
  /// Example: 3 planes in 3 slots, one of them a non-tutorial class, fails even when activated
  /// manually; with displaySlotError the chat shows the slot error.
  /// </summary>
  public bool IsInitialTutorialPossible(bool displaySlotError, bool isActivatedManually)
  {
    if (IsAutopilot())
      return false;

    GlobalConfig config = SBConfig.Instance.GetGlobalConfig();

    PlayerRecord r = PlayerDir.GetPlayerRecord(LocalPeer.Id);
    bool isInHangar = (ConnectedServerRole == ServerRole.Nexus);
    // The test is strict: a count of 5 still allows the tutorial and 6 blocks it.
    bool teleportedOverThresholdReached = numberOfTutorialRedirects > 5;
    PlayerData playerData = r.playerData;
    bool hasFreeHangarSlot = playerData.planes.Count < playerData.numHangarSlots;
    // All returns true for an empty plane list, so a player with no planes passes this check.
    bool allOldPlanesAreBasic = playerData.planes.All(it => config.planeClassesUsedInTutorial.Contains(it.planeClass));
    bool theTutorialCanBeUsed = hasFreeHangarSlot || allOldPlanesAreBasic;
    bool hasAtLeastOnePlane = playerData.planes.Count > 0;
    bool doesSpawnTutorialOnFirstTime = false;
    if (SBConfig.Instance != null && config != null)
    {
      doesSpawnTutorialOnFirstTime = config.doesSpawnTutorialOnFirstTime;
      // With this option set, owning any plane turns off the first-time spawn.
      if (config.doesSpawnTutorialOnFirstTimeOnlyIfNoPlanes)
      {
        if (hasAtLeastOnePlane)
        {
          doesSpawnTutorialOnFirstTime = false;
        }
      }
    }
    // An assigned autopilot component blocks the tutorial, in addition to the IsAutopilot check at
    // the top.
    bool hasPilotAttached = autopilot != null;
    // Manual activation bypasses both the finished-tutorial flag and the first-time configuration.
    bool shouldActivateTutorial = isActivatedManually || (!playerData.hasFinishedAnyTutorial && doesSpawnTutorialOnFirstTime);

    if (displaySlotError)
    {
      if (shouldActivateTutorial && !theTutorialCanBeUsed)
      {
        ChatPanel.Instance.AddText(TextMachine.GetUI("tutorial_no_slots_error"), Color.red);
      }
    }

    bool needsToRunThroughTutorialAfterSomeFixes = false;

    return theTutorialCanBeUsed && !teleportedOverThresholdReached &&
           isInHangar
           && shouldActivateTutorial
           && !needsToRunThroughTutorialAfterSomeFixes
           && !hasPilotAttached;
  }
}
