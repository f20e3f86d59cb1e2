using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Copper;
using Inventory;
using UnityEngine;
using Xunit;

// The HUD of a client in play: its notices, its radar, its debug charts, the ground under its
// plane and, in autopilot mode, what clicks through its screens, on a client that joins a server of
// this process as a player does.
public class HudTests
{
    /// <summary>A client in this process with the scene's HUD, pools and additional client prefabs, on
    /// which a Steam player signs up (or, with logIn, a player works the login menu) and joins a server
    /// of this process (skyreach, or the scenario given) until its plane takes off: chosen by the
    /// autopilot, or by a player at the keys with Return; then the player accepts the terms (their
    /// legal notice) by its keys (or leaves them open); what both logged. A test may set its own
    /// config values (configure) before the client reads them.</summary>
    internal sealed class Client : IDisposable
    {
        public readonly AlleraServer.AccountService Accounts = new AlleraServer.AccountService(0, "test-key");
        public readonly InProcessServer Server;
        public readonly GameClient Game;
        /// <summary>The player, as the server has it.</summary>
        public readonly PlayerRecord Player;
        readonly List<GameObject> scene = new List<GameObject>();
        readonly string persistentData = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
        readonly System.Text.StringBuilder log = new System.Text.StringBuilder();

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>The client logged no exception; those it did are shown with their stacks.</summary>
        public void AssertLoggedNoException()
        {
            var exceptions = System.Text.RegularExpressions.Regex.Matches(Log, @"(?m)^Exception: .*(\n\s+at .*)*");
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        void OnLog(string line, string stack, LogType type)
        {
            lock (log) log.AppendLine(type + ": " + line + (type == LogType.Exception ? "\n" + stack : ""));
        }

        public Client(bool autopilot = true, bool untilTerms = false, Action<Client> logIn = null, string scenario = "skyreach", Action configure = null)
        {
            Application.logMessageReceived += OnLog;
            // the player's preferences in a folder of its own
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", System.IO.Directory.CreateTempSubdirectory("client").FullName);
            Server = new InProcessServer(scenario, Accounts);
            if (configure != null)
                configure();
            Server.Game.SetupServerListeners();
            // one program's scripts are either a server's or a client's; the quest manager (one
            // instance a process) is the client's
            Server.Game.transform.root.GetComponentInChildren<GameClient>().enabled = false;
            Server.Game.transform.root.GetComponentInChildren<QuestManager>().enabled = false;
            EndTextRefreshes();
            TextMachine.Init();
            if (logIn == null)
                Steamworks.SteamStandIn.SignIn(29201, "Pilot");
            scene.Add(SteamStep.Succeeded());
            // the client's part of the start (tests/Start)
            var init = SceneBuilder.BuildFirstScene();
            var config = new GameConfig { peerRole = PeerRole.Client, AlleraUrl = Accounts.Url, AlleraSecret = "test-key" };
            foreach (var prefab in new[] { init.ControlsPrefab, init.VisualPoolsPrefab, init.ScriptsPrefab, init.UICameraPrefab })
                scene.Add(UnityEngine.Object.Instantiate(prefab));
            // the player's keys: the default maps, as on a machine with none saved (this process's
            // preferences may hold an earlier test's)
            InputManager.Instance.ResetControlsToDefaults();
            var scripts = scene[3];
            Game = scripts.GetComponentInChildren<GameClient>();
            scripts.GetComponentInChildren<GameServer>().enabled = false;
            Game.Init(config);
            scripts.GetComponentInChildren<QuestManager>().Init();
            foreach (var prefab in init.AdditionalClientPrefabs)
                scene.Add(UnityEngine.Object.Instantiate(prefab));
            Game.SetAutopilot(autopilot);
            Game.LoginThenJoinLocalServer(Server.Game.LocalPeer.Port);
            if (logIn != null)
                logIn(this);
            TakeOff(!autopilot);
            // the terms, shown since the welcome, take the keys once the menus are gone (the plane
            // chills meanwhile): both boxes ticked, then Accept; the plane flies on
            if (!untilTerms)
            {
                Pump(() => UICoreFocusManager.Instance.Focus == PlayerHud.Instance.LegalNoticeModal.GetComponent<UICoreControlGroup>() ? Game : null);
                Press(KeyCode.Return, KeyCode.DownArrow, KeyCode.Return, KeyCode.DownArrow, KeyCode.Return);
                Pump(() => PlayerHud.Instance.LegalNoticeModal.IsOpen() || UnitScript.localPlayerUnitScript.CurrentState != UnitScript.States.Default ? null : Game, 60);
            }
            Player = Server.Game.PlayerDir.GetPlayerRecord(Game.LocalPeer.Id);
        }

        /// <summary>Runs frames until the player's plane takes off, the player at the keys (if it is) passing
        /// what comes before: on the nexus the early access message, which any key passes, and the events
        /// list, which back closes; the plane selection's menus: its new slot, first class and first variant
        /// (a menu may not take the first press as it opens).</summary>
        public void TakeOff(bool atTheKeys = true)
        {
            var pressed = DateTime.MinValue;
            Pump(() =>
            {
                var state = Game.ClientUIState;
                if (atTheKeys && DateTime.UtcNow > pressed.AddSeconds(1) && (PlayerHud.Instance.ActiveScrollingMenu != null
                    && state == GameClient.ClientUIStateEnum.CharacterSelection || state == GameClient.ClientUIStateEnum.EarlyAccessMessage
                    || state == GameClient.ClientUIStateEnum.EventsAndNews))
                {
                    pressed = DateTime.UtcNow;
                    Press(state == GameClient.ClientUIStateEnum.CharacterSelection ? KeyCode.Return
                        : state == GameClient.ClientUIStateEnum.EarlyAccessMessage ? KeyCode.Return : KeyCode.Escape);
                }
                return Game.ClientUIState == GameClient.ClientUIStateEnum.PlayingGame ? Game : null;
            }, 60);
        }

        /// <summary>Another player at the keys (a program of its own) joins this client's server (or the one
        /// of this machine at the port given) as a new Steam player and takes off in a new plane of the
        /// first class and variant, its terms left open (its plane waits).</summary>
        public StartTests.Game Join(string steamId, string name, int port = 0)
        {
            var other = StartTests.Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", (port == 0 ? Server.Game.LocalPeer.Port : port).ToString(),
                "-steamuser", steamId, name, "ALLERA_URL=" + Accounts.Url, "ALLERA_SECRET=test-key");
            var typed = DateTime.MinValue;
            Pump(() =>
            {
                if (DateTime.UtcNow > typed.AddSeconds(1) && other.Log.Contains("SetClientUIState CharacterSelection"))
                {
                    typed = DateTime.UtcNow;
                    other.Type("<Return>");
                }
                return other.Log.Contains("OPEN VARIANT SELECT") ? other : null;
            }, 60);
            other.Type("<Return>");
            WaitFor(other, "SetClientUIState PlayingGame");
            return other;
        }

        /// <summary>The player presses the keys one after the other, each for a frame, a moment apart (and
        /// the moment after the last).</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys)
            {
                Wait();
                Input.SetKey(key, true);
                FrameLoop.Frame();
                Input.SetKey(key, false);
            }
            Wait();
        }

        /// <summary>The player opens the friends list with the chill key, or, if that opened the inventory at
        /// once (a frame before the key's release is reset), through the Friends entry of the navigation
        /// row below its cargo.</summary>
        public static void OpenFriendsList()
        {
            Press(KeyCode.Tab);
            if (!PlayerHud.Instance.IsWholeInventoryShowing())
                return;
            Press(KeyCode.DownArrow, KeyCode.DownArrow);
            var selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponentInParent<UGUIChillNavigationItem>();
            if (selected.title.text != TextMachine.GetUI("options_menu_friend_list"))
                Press(KeyCode.RightArrow);
            Press(KeyCode.Return);
        }

        /// <summary>The rows of the friends list, from the top (a category's title, or a player's name and
        /// where it plays).</summary>
        public static List<string> FriendRows()
        {
            return PlayerHud.Instance.friendList.GetComponent<UGUIFriendList>().ContentRoot.Cast<Transform>()
                .Select(row => row.GetComponentInChildren<UnityEngine.UI.Text>().text).ToList();
        }

        /// <summary>The player opens the menu of a row of the friends list (opening the list if it isn't,
        /// and going down to the first row that reads so): its commands. (This process's players of
        /// earlier tests may be among the recent ones, under the same names.)</summary>
        public static List<string> FriendMenu(string row)
        {
            if (!PlayerHud.Instance.IsFriendsListShowing())
                OpenFriendsList();
            Func<bool> onRow = () => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.transform.parent
                .GetComponentsInChildren<UnityEngine.UI.Text>().Any(text => text.text == row);
            for (int down = 0; !onRow(); down++)
            {
                Assert.True(down < 10, "no row " + row);
                Press(KeyCode.DownArrow);
            }
            Press(KeyCode.Return);
            return PlayerHud.Instance.itemSubmenu.Actions.Where(action => action.gameObject.activeSelf).Select(action => action.RightText.text).ToList();
        }

        /// <summary>The player chooses the command (its text) in the menu of a row of the friends list.</summary>
        public static void FriendCommand(string row, string command)
        {
            var commands = FriendMenu(row);
            Assert.Contains(command, commands);
            for (int i = 0; i < commands.IndexOf(command); i++)
                Press(KeyCode.DownArrow);
            Press(KeyCode.Return);
        }

        /// <summary>The player types the line into the chat and sends it, or into the input field that has
        /// the focus if it isn't the chat's (as tests/Start types a line).</summary>
        public static void Type(string line)
        {
            TypedLine.Type(line);
            Wait();
        }

        /// <summary>Runs frames for a moment (what a key opens is ready for the next).</summary>
        public static void Wait()
        {
            var until = DateTime.UtcNow.AddSeconds(0.2);
            while (DateTime.UtcNow < until)
            {
                FrameLoop.Frame();
                Thread.Sleep(10);
            }
        }

        /// <summary>Runs frames until found is there (ten seconds at most, or as long as given).</summary>
        public T Pump<T>(Func<T> found, int seconds = 10) where T : class
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            for (T result; (result = found()) == null || result is UnityEngine.Object && !(result as UnityEngine.Object); )
            {
                Assert.True(DateTime.UtcNow < until, Log);
                FrameLoop.Frame();
                Thread.Sleep(10);
            }
            return found();
        }

        /// <summary>Runs frames until the other program logged the text (a minute at most): this process's
        /// client and server run on meanwhile.</summary>
        public void WaitFor(StartTests.Game other, string text)
        {
            Pump(() => other.Log.Contains(text) ? other : null, 60);
        }

        /// <summary>The building of that name that the world placed for this client (not the server's), once
        /// it is placed.</summary>
        public Building Building(string name)
        {
            return Pump(() => UnityEngine.Object.FindObjectsOfType<Building>().SingleOrDefault(b => b.name.StartsWith(name) && b.gameBase == GameClient.Instance));
        }

        /// <summary>What the client sends the server, as it sends it.</summary>
        public void Send(PackedMessage message)
        {
            Game.LocalPeer.SendToServer(ChannelIndex.BaseReliable, message);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            // (a client that was dropped has no peer left)
            if (Game.LocalPeer != null)
                Game.LocalPeer.Shutdown("test");
            var parts = scene.SelectMany(o => o.GetComponentsInChildren<Transform>(true)).ToList();
            foreach (var o in scene)
                UnityEngine.Object.Destroy(o);
            Server.Dispose();
            Accounts.Dispose();
            Steamworks.SteamStandIn.SignOut();
            FrameLoop.Frame();
            // its tweens end with it, those of its last frame too (a notice that began to fade then)
            foreach (var part in parts)
                DG.Tweening.DOTween.Kill(part);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistentData);
            EndTextRefreshes();
        }

        /// <summary>A program's HUD lives as long as it: the texts of one that ended refresh nothing.</summary>
        static void EndTextRefreshes()
        {
            typeof(TextMachine).GetField("RefreshNecessary", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }
    }

    [Fact]
    public void TheWorldsMissionAPickupALevelUpAClassUnlockAndASkillLearnedShowTheirNoticesWhichGo()
    {
        using (var client = new Client(false))
        {
            var server = client.Server.Game;
            var hud = PlayerHud.Instance;
            // the join's mission names the world
            client.Pump(() => ChatPanel.Instance.ChatText.text.Contains("New mission: Clear skyreach of its enemies") ? client : null);

            // the player's plane flies into a bag of a coin pouch dropped for it ahead, and picks it up
            var plane = client.Player.unit.transform;
            Action<string> dropAhead = item => server.EntHand.SingleClientCreateEntity("LootBag", plane.position + plane.up * 30f, 0f, 0f,
                server.LocalPeer.Id, Team.playerTeam, client.Player.peerId, null, LootBagScript.GenerateEntOptions(new InventoryItem(item, InventoryId.Create(item)), 30f));
            dropAhead("coin_pouch");
            var notice = client.Pump(() => UnityEngine.Object.FindObjectOfType<InventoryNotificationScript>());
            Assert.Equal("<color=#FFFFFF>Collected</color>", notice.Title.text);
            Assert.Contains("Coin pouch", notice.Message.text);
            // then, damaged, into a repair kit's bag, which mends it and goes
            var own = UnitScript.localPlayerUnitScript;
            own.setHealth(0.5f);
            dropAhead("repair_kit");
            var bag = client.Pump(() => UnityEngine.Object.FindObjectsOfType<LootBagScript>()
                .FirstOrDefault(b => b.gameBase == client.Game && b.drawnItems != null && b.drawnItems[0].defId == "repair_kit"));
            client.Pump(() => own.getHealth() > 0.5f && !bag.isActiveAndEnabled ? own : null);

            // the plane reaches level 3, which unlocks the fighter
            server.scoreXp(client.Player.peerId, 300, false);
            var card = client.Pump(() => UnityEngine.Object.FindObjectOfType<NewClassUnlockScript>());
            Assert.Equal("New plane unlocked", card.Header.text);
            Assert.Equal("Fighter", card.ClassName.text);
            var levelUp = hud.levelUpNotification;
            Assert.True(levelUp.enabled);
            Assert.Equal("Level 3!\nUnlocked: Fighter", levelUp.Message.text);

            // in the pilot school, the pilot learns a skill
            hud.OpenPilotSchool();
            client.Player.playerData.pilot.SetLevel(2);
            client.Send(GeneratedDispatcher.Pack_ServerRequestSkillChange("thick_hide", 1, 0f, 0f));
            var learned = client.Pump(() => hud.currentPilotSchool.GetComponentsInChildren<PilotSchoolNotificationUI>()
                .SelectMany(n => n.GetComponentsInChildren<TMPro.TMP_Text>()).FirstOrDefault(text => text.text == "Learned Thick hide 1"));

            // each goes after a few seconds, without a complaint
            client.Pump(() => notice.isActiveAndEnabled || card.isActiveAndEnabled || levelUp.enabled || learned.gameObject.activeInHierarchy ? null : notice);
            Assert.DoesNotContain("wasn't spawned", client.Log);

            // the school closed (back), the plane flies on with its cargo full (which the HUD warns of till it
            // has room) into a twin gun's bag: the bag stays, and the plane shows the cargo full
            Client.Press(KeyCode.Escape);
            client.Pump(() => hud.currentPilotSchool == null ? client : null);
            for (int i = 0; client.Player.currentPlaneRecord.stdInv.CargoFreeSpace > 0; i++)
                server.GiveItemToCargo(client.Player, client.Player.currentPlaneRecord, new InventoryItem("repair_kit", InventoryId.Create("kit-" + i)));
            client.Pump(() => client.Game.GetLocalPlayerRecord().currentPlaneRecord.stdInv.CargoFreeSpace == 0 ? client : null);
            dropAhead("gun_twin");
            var full = client.Pump(() => UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>().FirstOrDefault(text => text.name.StartsWith("InventoryFull")));
            Assert.Equal("Cargo full", full.text);
            client.AssertLoggedNoException();
        }
    }

    [Fact]
    public void TheRadarShowsAnotherPlayersPlaneAndTheUnitsNearThePlane()
    {
        using (var client = new Client())
        {
            // another player takes off at the start, where this one did, and a scout comes near the plane
            client.Server.SpawnBiplane();
            var server = client.Server.Game;
            server.EntHand.CreateEntity("scout_drone", client.Player.unit.transform.position + new Vector3(20f, 0f, 0f), 0f, 0f,
                server.LocalPeer.Id, Team.aiTeam, EntityHandler.NO_UNIT_REF, null);
            int players = 0, quests, portals, enemies = 0, buildings, lootbags, dungeonMarkers;
            client.Pump(() =>
            {
                Radar.Instance.GetCounts(out players, out quests, out portals, out enemies, out buildings, out lootbags, out dungeonMarkers);
                return players == 1 && enemies > 0 ? Radar.Instance : null;
            });
            // each has its marker, the player's with the plane's art
            var markers = Radar.Instance.GetComponentsInChildren<MarkerIndex>(true);
            Assert.True(markers.Length >= 1 + enemies);
            Assert.NotNull(markers.Single(marker => marker.name.StartsWith("playerPrefab")).GetComponentInChildren<ArtInfo>(true));
        }
    }

    [Fact]
    public void TheDebugChartsShowWithTheDebugInfoAndHideWithTheHudOrWithoutIt()
    {
        using (var client = new Client())
        {
            var hud = PlayerHud.Instance;
            client.Game.Preferences.DoesShowDebugInfo = false;
            hud.Enable(true);
            Assert.False(hud.chartsParent.activeInHierarchy);
            client.Game.Preferences.DoesShowDebugInfo = true;
            hud.Enable(true);
            // the frame time chart draws its bars and labels them
            var label = client.Pump(() => hud.updateTimeChart.GetComponentsInChildren<UnityEngine.UI.Text>().FirstOrDefault(text => text.text != ""));
            Assert.True(hud.updateTimeChart.GetComponent<MeshFilter>().mesh.vertices.Length > 0);
            Assert.DoesNotContain("at SnapCharts.", client.Log);
            hud.Enable(false);
            Assert.False(label.gameObject.activeInHierarchy);
            client.Game.Preferences.DoesShowDebugInfo = false;
        }
    }

    [Fact]
    public void AnAutopilotsPlaneDockedAtTheStorageIsTakenOutOfItsScreenByTheUiAutopilot()
    {
        using (var client = new Client())
        {
            // the client runs in autopilot mode (the command line's -autopilot, which this process hasn't)
            GameObject.Find("UIAutopilot(Clone)").GetComponent<PlayerUIAutopilot>().enabled = true;
            // the plane flies into the storage and docks, which opens its screen; the screen is closed (at
            // once, or after a few clicks) and the plane undocks
            // (the autopilot may have flown out of the client's sight of the storage: the plane is first
            // brought to where the server placed it)
            var plane = UnitScript.localPlayerUnitScript;
            plane.transform.position = UnityEngine.Object.FindObjectsOfType<Building>().Single(b => b.name.StartsWith("storage") && b.gameBase == client.Server.Game).transform.position;
            var building = client.Building("storage");
            plane.transform.position = building.transform.position;
            client.Pump(() => plane.CurrentState == UnitScript.States.Dock_Intro || plane.CurrentState == UnitScript.States.Dock ? plane : null);
            client.Pump(() => plane.CurrentState == UnitScript.States.Default && UnityEngine.Object.FindObjectOfType<UGUIStorage>() == null ? plane : null, 60);
        }
    }

    [Fact]
    public void TheGroundUnderThePlaneIsPlacedFromTheTilesPieces()
    {
        using (var client = new Client())
        {
            client.Pump(() => UnityEngine.Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault(piece => piece.name.StartsWith("ground_center")));
            Assert.DoesNotContain("No ground asset", client.Log);
        }
    }
}
