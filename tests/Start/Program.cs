// Starts the game behind the licence check, for tests and tries: the steps of InitLoadingSequence
// that follow the Steam step, through the same classes, then the frame loop. The licence check
// itself is not run, so nothing here passes it; the host's start (host/) ends at it. The harness's
// own call (SteamStep.Succeeded) leaves the state that the Steam step leaves when it succeeds on a
// player's machine; the host, a setting, a stand-in or a class of the program never do.
//   dotnet Start.dll [the game's flags: -server, -connecttolocal, -connecttolocalport N, ...]
//   [-steamuser ID NAME]  (the test's own call: signs a user in to the Steam stand-in)
// A client types each line it is given on its standard input into the chat and sends it, as a
// player does, or into the input field that has the focus if it isn't the chat's (a form's, a trade's
// currency); a line "<KEY>" presses that key, "<KEY SECONDS>" holds it, "<click BUTTON>" clicks a
// button of the left menu on top, "<mouse X Y>" moves the pointer there (see TypeIntoChat).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Copper;
using DarkConfig;
using PathologicalGames;
using Steamworks;
using UnityEngine;
using VeldeNia.Common;

public static class Program
{
    public static int Main(string[] args)
    {
        int steamUser = Array.IndexOf(args, "-steamuser");
        if (steamUser >= 0)
            SteamStandIn.SignIn(ulong.Parse(args[steamUser + 1]), args[steamUser + 2]);
        SteamStep.Succeeded();

        ConfigBake.Bake(Path.Combine(Application.dataPath, "Resources", "Configs"),
            Path.Combine(Application.streamingAssetsPath, "configBinary"));
        var init = SceneBuilder.BuildFirstScene();

        // InitLoadingSequence.EarlyInitialization
        DG.Tweening.DOTween.Init(true, true, DG.Tweening.LogBehaviour.ErrorsOnly).SetCapacity(400, 400);
        Jot.Initialize();
        Application.logMessageReceived += Utils.OnDebugLog;
        StaticLayers.InitLayers();
        BulletScript.SetupStaticBulletScript();

        // The loading steps after the Steam step
        var loader = GameLoader.Instance;
        loader.Add(new DarkConfigLoader(loader));
        loader.Add(new FuncLoadable(progress => { TextMachine.Init(); return UTask.CreateCompleted(); }));
        loader.Add(new StaticConfigLoader(loader));
        loader.Add(new FuncLoadable(progress => { ErrorTrackingIntegration.Setup(); return UTask.CreateCompleted(); }));
        loader.Add(new FuncLoadable(progress =>
        {
            if (CommandLine.IsNoRender)
                GlobalConfig.doesRender = false;
            foreach (LogConfig config in SBConfig.Instance.GetGlobalConfig().debugLogs)
            {
                Jot.SetMsgEnabled(config.tag, true);
                if (config.isInChat)
                    Utils.MessagesLoggedToChat.Add(config.tag);
            }
            Jot.Callbacks += Utils.OnJotLog;
            UnityEngine.Object.Instantiate(init.ControlsPrefab);
            var menu = UnityEngine.Object.Instantiate(init.ConfigPrefab).GetComponent<GameConfigMenu>();
            menu.onComplete += gameConfig =>
            {
                UnityEngine.Object.Destroy(menu.gameObject);
                StartScripts(init, gameConfig);
            };
            return UTask.CreateCompleted();
        }));
        loader.Add(new FuncLoadable(progress =>
        {
            foreach (var prefab in init.AdditionalClientPrefabs)
                UnityEngine.Object.Instantiate(prefab);
            return UTask.CreateCompleted();
        }));
        loader.Add(new FuncLoadable(progress =>
        {
            CodeStage.AntiCheat.Detectors.ObscuredCheatingDetector.StartDetection(GameClient.OnClientInputDown);
            return UTask.CreateCompleted();
        }));
        loader.Add(new FuncLoadable(progress =>
        {
            if (SBConfig.Instance.GetGlobalConfig().detailedPeerAnomalyDetection)
                Peer.AnomalyDetectorBlock = id => AnomalyScript.Detector.Block(id, 1, -1f);
            if (SBConfig.Instance.GetGlobalConfig().detailedPVSAnomalyDetection)
                PVS.PVSCollection<EntityKillStruct>.AnomalyDetectorBlock = id => AnomalyScript.Detector.Block(id, 1, -1f);
            return UTask.CreateCompleted();
        }));
        loader.StartLoading();
        FrameLoop.Run();
        return 0;
    }

    /// <summary>What the configuration menu's onComplete does in InitLoadingSequence.</summary>
    static void StartScripts(InitLoadingSequence init, GameConfig gameConfig)
    {
        init.GameConfigInitialization(gameConfig);
        if (GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless)
        {
            UnityEngine.Object.Instantiate(init.MasterAudioPrefab);
            UnityEngine.Object.Instantiate(init.PlaylistControllerPrefab);
        }
        var scripts = UnityEngine.Object.Instantiate(init.ScriptsPrefab);
        if (GlobalConfig.doesRender)
            UnityEngine.Object.Instantiate(init.UICameraPrefab);
        scripts.GetComponentInChildren<GameServer>().Init(gameConfig);
        scripts.GetComponentInChildren<GameClient>().Init(gameConfig);
        scripts.GetComponentInChildren<QuestManager>().Init();
        UnityEngine.Object.FindObjectOfType<SetupLogWatcher>().Init(gameConfig);
        init.LaunchNetworking(gameConfig);
        if (gameConfig.peerRole == PeerRole.Server)
            AutomaticQualityAdjustment.SwitchToLowest();
        Jot.Out("Started behind the licence check as", gameConfig.peerRole);
        if (gameConfig.peerRole == PeerRole.Client && GlobalConfig.doesRender)
        {
            var lines = new ConcurrentQueue<string>();
            new System.Threading.Thread(() => { for (string line; (line = Console.ReadLine()) != null; ) lines.Enqueue(line); }) { IsBackground = true }.Start();
            GameClient.Instance.StartCoroutine(TypeIntoChat(lines));
        }
    }

    /// <summary>Opens the chat unless it is open, types the line and sends it (the chat's keys), a line a frame, or types
    /// it into the input field that has the focus if it isn't the chat's (a form's, a trade's
    /// currency); a line "&lt;KEY&gt;" presses that key instead (a KeyCode's name: "&lt;F1&gt;", "&lt;Mouse0&gt;"), and
    /// "&lt;KEY SECONDS&gt;" holds it down that long; "&lt;click BUTTON&gt;" clicks the button (Advance,
    /// Alternate or Cancel) of the left menu on top; "&lt;mouse X Y&gt;" moves the pointer to that point of the
    /// screen (pixels, as Input.mousePosition).</summary>
    static IEnumerator TypeIntoChat(ConcurrentQueue<string> lines)
    {
        for (;;)
        {
            string line;
            if (lines.TryDequeue(out line))
            {
                if (line.StartsWith("<click ") && line.EndsWith(">"))
                {
                    // a click on a button of the left menu on top
                    typeof(UGUIGenericLeftMenu).GetMethod("OnButton" + line.Substring(7, line.Length - 8) + "Cb").Invoke(UGUIGenericLeftMenu.ActiveOne, null);
                    continue;
                }
                if (line.StartsWith("<mouse ") && line.EndsWith(">"))
                {
                    // the pointer moved to that point of the screen, in pixels
                    var at = line.Substring(7, line.Length - 8).Split(' ');
                    Input.mousePosition = new Vector3(float.Parse(at[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(at[1], System.Globalization.CultureInfo.InvariantCulture), 0);
                    continue;
                }
                if (line.StartsWith("<") && line.EndsWith(">"))
                {
                    yield return Press(line.Substring(1, line.Length - 2).Split(' '));
                    continue;
                }
                TypedLine.Type(line);
            }
            yield return null;
        }
    }

    /// <summary>Holds the key down from the next frame on, for a frame or the seconds given, as a player does,
    /// and lets a few frames pass before the next press (what a key opens is ready for the next).</summary>
    static IEnumerator Press(string[] key)
    {
        var code = (KeyCode)Enum.Parse(typeof(KeyCode), key[0], true);
        Input.SetKey(code, true);
        // held through the whole next frame, its late updates too
        yield return null;
        yield return new WaitForEndOfFrame();
        if (key.Length > 1)
            yield return new WaitForSeconds(float.Parse(key[1], System.Globalization.CultureInfo.InvariantCulture));
        Input.SetKey(code, false);
        for (int frame = 0; frame < 5; frame++)
            yield return null;
    }
}
