/*
 * Boots the game from one scene component. Awake does early engine and logging setup, then queues
 * loadable steps on GameLoader: Steam, DarkConfig, text, static config, error tracking, render
 * mode, log tags, controls, an optional splash, the config menu and extra prefabs. It then starts
 * loading and destroys itself. The config menu's completion callback does the rest: frame
 * settings, audio, the scripts prefab with server, client and quest setup, and then networking for
 * the chosen peer role. DarkConfigLoader sets up DarkConfig's sources and parsers and completes
 * once config preloading reports done.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Copper;
using DarkConfig;
using VeldeNia.Common;

public class InitLoadingSequence : MonoBehaviour
{
	public GameObject ScriptsPrefab;
	public GameObject ConfigPrefab;
	public GameObject ControlsPrefab;
	public GameObject ToDestroyAfterLoading;
	public GameObject ExtraSplashPrefab;
	public float ExtraSplashTimeout = 3f;
	public GameObject UICameraPrefab;
	public GameObject VisualPoolsPrefab;
	public GameObject VisualPoolsMinimalPrefab;
	public GameObject MasterAudioPrefab;
	public GameObject PlaylistControllerPrefab;

	public List<GameObject> AdditionalClientPrefabs;

	public GameObject ZenvaLorSplashPrefab;

	public Texture2D CustomCursor;

	public static string CurrentTimeString()
	{
		// Gives a UTC timestamp to the millisecond, used to stamp startup log lines.
		return System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
	}

	void Awake()
	{
		Jot.Out(CurrentTimeString(), "InitLoading");

		EarlyInitialization();

		GameLoader.Instance.Add(new FuncLoadable(progress => 
			{
				var go = new GameObject("SteamManager");
				go.AddComponent<SteamManager>();
				// These flags keep the object out of saved scenes and builds, and stop
				// unused-asset unloading from removing it.
				go.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontUnloadUnusedAsset | HideFlags.DontSaveInBuild;

				Jot.Out("Steam Initialized");
				return UTask.CreateCompleted();
			}));

		GameLoader.Instance.Add(new DarkConfigLoader(GameLoader.Instance));
		GameLoader.Instance.Add(new FuncLoadable(progress => 
			{
				TextMachine.Init();
				Jot.Out("TextMachine Initialized");
				return UTask.CreateCompleted();
			}));
		GameLoader.Instance.Add(new StaticConfigLoader(GameLoader.Instance));
		GameLoader.Instance.Add(new FuncLoadable(progress =>
		{
			ErrorTrackingIntegration.Setup();
			progress.Report(1f);
			Jot.Out("Error Tracking Initialized");
			return UTask.CreateCompleted(); 
		}));

		GameLoader.Instance.Add(new FuncLoadable(progress =>
			{
				if (CommandLine.IsNoRender)
				{
					GlobalConfig.doesRender = false;
				}
				Jot.Out("IsNoRender Initialized");
				return UTask.CreateCompleted(); 
			}));

		GameLoader.Instance.Add(new FuncLoadable(progress =>
			{	
				// With no global config loaded, tag setup is skipped but the step still completes.
				if (SBConfig.Instance == null || SBConfig.Instance.GetGlobalConfig() == null)
					return UTask.CreateCompleted();

				// Enables every configured log tag and records the chat-flagged ones; OnJotLog is
				// hooked once, after the loop.
				foreach (LogConfig config in SBConfig.Instance.GetGlobalConfig().debugLogs)
				{
					Jot.SetMsgEnabled(config.tag, true);

					if (config.isInChat)
					{
						Utils.MessagesLoggedToChat.Add(config.tag);
					}
				}

				Jot.Callbacks += Utils.OnJotLog;

				Jot.Out("Log Tags Initialized");
				return UTask.CreateCompleted(); 
			}));

		GameLoader.Instance.Add(new FuncLoadable(progress =>
			{
				// The controls survive scene loads and carry the same hide flags as the Steam
				// object.
				GameObject controls = GameObject.Instantiate(ControlsPrefab) as GameObject;
				GameObject.DontDestroyOnLoad(controls);
				controls.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontUnloadUnusedAsset | HideFlags.DontSaveInBuild;
				Jot.Out("Controls Initialized");
				return UTask.CreateCompleted(); 
			}));
		
		if (ExtraSplashPrefab != null && ExtraSplashTimeout > 0)
		{
			GameLoader.Instance.Add(new FuncLoadable(progress =>
				{
					// The loading-screen object is destroyed first so the splash replaces it.
					if (ToDestroyAfterLoading != null)
						GameObject.Destroy(ToDestroyAfterLoading);
					GameObject go = GameObject.Instantiate(ExtraSplashPrefab) as GameObject;
					// The returned task stays pending until the coroutine completes it on a key
					// press or after ExtraSplashTimeout seconds, and completing it destroys the
					// splash.
					var task = new UTask<object>(null);
					task.OnComplete += _ =>
						{
							if (go != null)
								GameObject.Destroy(go);
						};
					// The coroutine runs on GameLoader because this component destroys itself at
					// the end of Awake, and Unity stops coroutines that were started on a
					// destroyed component.
					GameLoader.Instance.StartCoroutine(CoroWaitForTimeOrKey(ExtraSplashTimeout, task));
					return task;
				}));
		}

		GameLoader.Instance.Add(new FuncLoadable(progress =>
			{
				if (ToDestroyAfterLoading != null)
					GameObject.Destroy(ToDestroyAfterLoading);

				// Holding backquote together with Shift and Ctrl during this step wipes all
				// PlayerPrefs.
				if (Input.GetKey(KeyCode.BackQuote))
				{
					if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
					{
						if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
						{
							Jot.Out("Deleting all player preferences");
							PlayerPrefs.DeleteAll();
						}
					}
				}

				var menuObj = GameObject.Instantiate(ConfigPrefab) as GameObject;
				var menu = menuObj.GetComponent<GameConfigMenu>();
				// Everything after the menu closes runs in this callback rather than as a loader
				// step, so the step itself completes as soon as the menu is spawned.
				menu.onComplete += gameConfig =>
					{
						GameObject.Destroy(menuObj);
						this.GameConfigInitialization(gameConfig);
						// Audio objects are created for rendering clients and also for headless
						// autopilot runs.
						if (GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless)
						{
							GameObject.Instantiate(MasterAudioPrefab);
							GameObject.Instantiate(PlaylistControllerPrefab);
						}
						Jot.Out(CurrentTimeString(), "Scripts Pre-instantiation");
						var scripts = GameObject.Instantiate(ScriptsPrefab) as GameObject;

						// GameConfigInitialization has already cleared doesRender for a server, so
						// a server skips the UI camera.
						if (GlobalConfig.doesRender)
						{
							GameObject.Instantiate(UICameraPrefab);
						}

						// Server, client and quests are initialised from the chosen config before
						// LaunchNetworking starts any connection.
						scripts.GetComponentInChildren<GameServer>().Init(gameConfig);
						scripts.GetComponentInChildren<GameClient>().Init(gameConfig);
						scripts.GetComponentInChildren<QuestManager>().Init();

						Jot.Out(CurrentTimeString(), "Scripts Instantiated ======================");

						GameObject.FindObjectOfType<SetupLogWatcher>().Init(gameConfig);

						this.LaunchNetworking(gameConfig);

						if (gameConfig.peerRole.HasValue && gameConfig.peerRole.Value == PeerRole.Server)
						{
							Jot.Out(CurrentTimeString(), "We run as server only so we switch to lowest graphic");
							AutomaticQualityAdjustment.SwitchToLowest();
						}

						Jot.Out("PreRelease Content", SBConfig.IsShowingPreleaseContent() ? "AVAILABLE" : "DISABLED");
					};
				progress.Report(1f);
				Jot.Out(CurrentTimeString(), "Menu Instantiated");
				return UTask.CreateCompleted();
			}));

		GameLoader.Instance.Add(new FuncLoadable(progress =>
		{
			if (AdditionalClientPrefabs != null)
			{
				foreach (var prefab in AdditionalClientPrefabs)
				{
					GameObject.Instantiate(prefab);
				}
			}
			Jot.Out(CurrentTimeString(), "Spawned additional client prefabs");
			return UTask.CreateCompleted();
		}));

		GameLoader.Instance.Add(new FuncLoadable(progress =>
			{
				CodeStage.AntiCheat.Detectors.ObscuredCheatingDetector.StartDetection(GameClient.OnClientInputDown);
				return UTask.CreateCompleted();
			}));

		GameLoader.Instance.Add(new FuncLoadable(progress =>
			{
				// When the global flags ask for detailed anomaly detection, peer and PVS anomalies
				// are sent to the shared detector's Block call.
				if(SBConfig.Instance.GetGlobalConfig().detailedPeerAnomalyDetection)
					Peer.AnomalyDetectorBlock = id => AnomalyScript.Detector.Block(id, 1, -1f);

				if(SBConfig.Instance.GetGlobalConfig().detailedPVSAnomalyDetection)
					PVS.PVSCollection<EntityKillStruct>.AnomalyDetectorBlock = id => AnomalyScript.Detector.Block(id, 1, -1f);
				return UTask.CreateCompleted();
			}));

		if (CustomCursor != null)
		{
			Cursor.SetCursor(CustomCursor, Vector2.zero, CursorMode.Auto);

		}

		// Loading starts only after every step is queued; the component then removes itself,
		// though the queued closures still refer to its fields.
		GameLoader.Instance.StartLoading();

		GameObject.Destroy(this);
	}

	private static IEnumerator CoroWaitForTimeOrKey(float timeout, UTask<object> finishOnComplete)
	{
		// Checks once per frame until any key goes down or timeout seconds of game time pass, then
		// completes the task with null.
		float t0 = Time.time;
		while (!Input.anyKeyDown && Time.time - t0 < timeout)
		{
			yield return null;
		}
		if (finishOnComplete != null)
			finishOnComplete.CompleteResult(null);
	}

	public void GameConfigInitialization(GameConfig gameConfig)
	{
		/*
		 * Initializing Some global settings and such 
		 */

		if (gameConfig.peerRole.HasValue && gameConfig.peerRole.Value == PeerRole.Server)
		{
			// A server runs without vsync at serverFPS with a matching physics step: serverFPS 30
			// gives a fixed step of about 0.033 s. It also turns rendering off for the rest of
			// startup.
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = SBConfig.Instance.GetGlobalConfig().serverFPS;
			Time.fixedDeltaTime = 1f / SBConfig.Instance.GetGlobalConfig().serverFPS;
			GlobalConfig.doesRender = false;
		}
		else
		{
			// Headless autopilot loads the minimal visual pools; every other client loads the full
			// set.
			GameObject.Instantiate(CommandLine.IsAutopilotHeadless ? VisualPoolsMinimalPrefab : VisualPoolsPrefab);
			if (CommandLine.IsAutopilot)
			{
				// Autopilot writes 15 FPS into the shared global config, which gives a fixed step
				// of about 0.067 s.
				SBConfig.Instance.GetGlobalConfig().clientFPS = 15;
			}
			QualitySettings.vSyncCount = 1;
			Application.targetFrameRate = SBConfig.Instance.GetGlobalConfig().clientFPS;
			Time.fixedDeltaTime = 1f / SBConfig.Instance.GetGlobalConfig().clientFPS;
		}
	}

	int TryToFindLocalServerPort()
	{
		// Port precedence: the command-line override first, then the running local server's port,
		// then 1111.
		if (CommandLine.OverrideConnectToLocalPort > 0)
			return CommandLine.OverrideConnectToLocalPort;
		if (GameServer.Instance != null && GameServer.Instance.LocalPeer != null)
			return GameServer.Instance.LocalPeer.Port;
		return 1111;
	}

	public void LaunchNetworking(GameConfig gameConfig)
	{
		if (gameConfig.peerRole.HasValue && gameConfig.peerRole.Value == PeerRole.Server)
		{
			// Listens on the first free port of the config's range, or on the port that
			// -connecttolocalport names, for local clients to find.
			var netconfig = gameConfig.GetNetConfig(PeerRole.Server);
			if (CommandLine.OverrideConnectToLocalPort > 0)
			{
				netconfig.PortMin = CommandLine.OverrideConnectToLocalPort;
				netconfig.PortMax = CommandLine.OverrideConnectToLocalPort;
			}
			GameServer.Instance.LocalPeer = Peer.StartServer(netconfig);
			GameServer.Instance.EntHand.SetupDispatch(GameServer.Instance);
			GameServer.Instance.EntHand.SetupMessageLogging();
			GameServer.Instance.SetupServerListeners();
			Jot.Out(CurrentTimeString(), "Server listening on port", GameServer.Instance.LocalPeer.Port);
			// The server's analytics start once it listens; a client's start when it logs in (Persist).
			bool isDev = gameConfig.ConnectionConfig == GameConfig.TEST_CONFIG || gameConfig.ConnectionConfig == GameConfig.BETA_CONFIG;
			GameServer.scribing.Init(isDev, true, false, GameServer.Instance, null);
		}
		else if (gameConfig.peerRole.HasValue && gameConfig.peerRole.Value == PeerRole.Client)
		{
			var netconfig = gameConfig.GetNetConfig(PeerRole.Client);
			netconfig.NetworkHeartbeatIntervalMs = SBConfig.Instance.GetGlobalConfig().clientNetworkHeartbeatIntervalMs;
			// Join target: an explicit server wins, then a local server on the found port, and
			// otherwise the nexus.
			if (gameConfig.ConnectToServer != null)
			{
				GameClient.Instance.LoginAndThenJoinServer(gameConfig.ConnectToServer);
			}
			else if (gameConfig.ConnectToLocalServer)
			{
				GameClient.Instance.LoginThenJoinLocalServer(this.TryToFindLocalServerPort());
			}
			else
			{
				GameClient.Instance.LoginAndThenJoinNexus();
			}
		}
		else if (gameConfig.peerRole.HasValue && gameConfig.peerRole.Value == PeerRole.RunningPlatform)
		{
		}
	}

	void EarlyInitialization()
	{
		// Starts DOTween with recycling and safe mode on, logging errors only, and room for 400
		// tweeners and 400 sequences.
		DG.Tweening.DOTween.Init(true, true, DG.Tweening.LogBehaviour.ErrorsOnly).SetCapacity(400, 400);

		// Only need toggle in editor, editor can get to log files
		Jot.Initialize();
		// In builds only, sets Jot's minimum debug level to INFO and attaches a handler that
		// writes short.log; if this fails, the error is logged and startup continues.
		if (!UnityEngine.Application.isEditor)
		{
			try
			{
				Jot.MinDebugLogLevel = Jot.LogLevel.INFO;
				EntityHandler.shortLogHandler = new LogFileHandler(
                    LogFileHandler.GetShortLogLocation("short.log"), CommandLine.IsAppendingShortLog);
				Jot.Callbacks += EntityHandler.shortLogHandler.LogHandler;
			}
			catch (Exception ex)
			{
				VeldeNia.Common.Jot.Error("Could not set up short log", ex, ex.StackTrace);
			}
		}

		UnityEngine.Application.logMessageReceived += Utils.OnDebugLog;
		Application.runInBackground = true;
		QualitySettings.vSyncCount = 0;
		// 30 FPS without vsync holds until GameConfigInitialization sets the rates for the chosen
		// role.
		Application.targetFrameRate = 30;


		StaticLayers.InitLayers();
		BulletScript.SetupStaticBulletScript();
	}
}

public class DarkConfigLoader : Loadable
{
	public DarkConfigLoader(MonoBehaviour mb)
	{
	}

	public static void SetupDarkConfig()
	{
		DarkConfig.UnityPlatform.Setup();

		bool enableHotloading = false;

		// Config files are not hot-reloaded, and config documents may have missing or extra
		// fields.
		DarkConfig.Config.FileManager.IsHotloadingFiles = enableHotloading;
		ConfigReifier.DefaultOptions = ConfigOptions.AllowMissingFields |
			ConfigOptions.AllowSuperfluousFields;

		// Builds read binary config from StreamingAssets and the editor reads it from the Assets
		// folder, both under configBinary.
		string binaryConfigDataPath = (!UnityEngine.Application.isEditor) ? Application.streamingAssetsPath : Application.dataPath;
		string binaryConfigPath = binaryConfigDataPath + "/configBinary";
		Config.FileManager.AddSource(new BinarySource(binaryConfigPath));


		// Custom parsers let config documents hold tags, tag sets, times, durations, actionable
		// lists and cron schedules.
		ConfigReifier.Register<Tag>(VeldeNia.Common.TagsParser.TagFromDoc);
		ConfigReifier.Register<TagSet>(VeldeNia.Common.TagsParser.TagSetFromDoc);
		ConfigReifier.Register<System.DateTime>(VeldeNia.Common.TimePlus.DateTimeFromDoc);
		ConfigReifier.Register<System.TimeSpan>(VeldeNia.Common.TimePlus.TimeSpanFromDoc);
		ConfigReifier.Register<IList<IActionableConfig>>(IActionableConfigHelpers.ListFromDoc);
        ConfigReifier.Register<NCrontab.CrontabSchedule>(ScheduledTime.CrontabFromDoc);
	}

	public UTask Start(IProgress<float> progress)
	{
		SetupDarkConfig();	

		// The stopwatch times Preload until OnPreload fires; that handler also completes the
		// returned task with true.
		System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
		Config.Preload();

		var task = new UTask<bool>(null);

		DarkConfig.Config.OnPreload += () =>  
		{
			sw.Stop();

			Jot.Out("DarkConfig parsing ms: " + sw.ElapsedMilliseconds);

			Jot.Out(InitLoadingSequence.CurrentTimeString(), "DarkConfig Loaded");
			task.CompleteResult(true);
		};
		return task;
	}
}
