using System;
using System.Linq;
using System.Threading;
using Copper;
using UnityEngine;
using Xunit;

// Chat, friends and spectating through the server: a server in the test's process, whose state the
// test reads, and two players (autopilot clients) who type into their chat.
public class ChatTests
{
    /// <summary>The server, listening, with the client and quest manager beside it, and the players that
    /// joined it (the quests tests use it too).</summary>
    internal sealed class World : IDisposable
    {
        public GameServer Server;
        public readonly AlleraServer.AccountService Accounts = new AlleraServer.AccountService(0, "test-key");
        readonly GameObject scripts, controls;
        readonly bool doesRender;
        /// <summary>The server's port.</summary>
        public readonly string Port = StartTests.FreeUdpPort().ToString();
        readonly System.Text.StringBuilder log = new System.Text.StringBuilder();

        /// <summary>What the server logged.</summary>
        public string Log { get { lock (log) return log.ToString(); } }

        void OnLog(string line, string stack, LogType type)
        {
            lock (log) log.AppendLine(line);
        }

        public World()
        {
            VeldeNia.Common.Jot.Callbacks += OnLog;
            ConfigLoadingTests.LoadShippedConfig();
            var init = SceneBuilder.BuildFirstScene();
            controls = UnityEngine.Object.Instantiate(init.ControlsPrefab);
            scripts = UnityEngine.Object.Instantiate(init.ScriptsPrefab);
            Server = scripts.GetComponentInChildren<GameServer>();
            var config = new GameConfig { peerRole = PeerRole.Server, AlleraUrl = Accounts.Url, AlleraSecret = "test-key" };
            Server.Init(config);
            // the client and the quest manager beside the server, as a dedicated server has them
            doesRender = GlobalConfig.doesRender;
            GlobalConfig.doesRender = false;
            scripts.GetComponentInChildren<GameClient>().Init(config);
            scripts.GetComponentInChildren<QuestManager>().Init();
            var net = config.GetNetConfig(PeerRole.Server);
            net.PortMin = net.PortMax = int.Parse(Port);
            Server.LocalPeer = Peer.StartServer(net);
            Server.EntHand.SetupDispatch(Server);
            Server.SetupServerListeners();
        }

        /// <summary>A new Steam player joins and its plane takes off: the autopilot's, or (a player at the
        /// keys, who then ticks the terms' boxes and accepts them) a new plane of the first class and
        /// variant, chosen with Return in the plane selection.</summary>
        public StartTests.Game Join(string steamId, string name, out PlayerRecord player, bool autopilot = true)
        {
            var client = StartTests.Game.Start("Start.dll", new[] { "-connecttolocal", "-connecttolocalport", Port, "-steamuser", steamId, name,
                "ALLERA_URL=" + Accounts.Url, "ALLERA_SECRET=test-key" }.Concat(autopilot ? new[] { "-autopilot" } : new string[0]).ToArray());
            PlayerRecord found = null;
            Func<bool> joined = () => (found = Server.PlayerDir.AllPlayerRecords.Values.FirstOrDefault(p => p.GetPlayerNameOrDefault(null) == name && p.entity != null)) != null
                && client.Log.Contains("SetClientUIState PlayingGame");
            if (!autopilot)
            {
                Pump(client, () => client.Log.Contains("SetClientUIState CharacterSelection"));
                TypeUntil(client, "<Return>", () => client.Log.Contains("OPEN VARIANT SELECT"));
                client.Type("<Return>");
            }
            Pump(client, joined);
            if (!autopilot)
            {
                // the terms then take the keys: both boxes ticked, then Accept
                foreach (var key in new[] { "<Return>", "<DownArrow>", "<Return>", "<DownArrow>", "<Return>" })
                    client.Type(key);
                Pump(client, () => found.playerData.legalNoticeAcceptances.Count > 0);
            }
            player = found;
            return client;
        }

        /// <summary>Runs the server's frames until done (a minute at most).</summary>
        public void Pump(StartTests.Game client, Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until && !client.Process.HasExited, client.Log);
                FrameLoop.Frame();
                Thread.Sleep(10);
            }
        }

        /// <summary>The player types the line until it has done what it should (it may need what the
        /// client hears of the server first).</summary>
        public void TypeUntil(StartTests.Game client, string line, Func<bool> done)
        {
            for (int tries = 0; !done(); tries++)
            {
                Assert.True(tries < 20, client.Log);
                client.Type(line);
                var until = DateTime.UtcNow.AddSeconds(1);
                while (!done() && DateTime.UtcNow < until)
                {
                    FrameLoop.Frame();
                    Thread.Sleep(10);
                }
            }
        }

        public void Dispose()
        {
            VeldeNia.Common.Jot.Callbacks -= OnLog;
            Server.LocalPeer.Shutdown("test");
            GlobalConfig.doesRender = doesRender;
            UnityEngine.Object.Destroy(scripts);
            UnityEngine.Object.Destroy(controls);
            FrameLoop.Frame();
            Accounts.Dispose();
        }
    }

    [Fact]
    public void ChatReachesThePlayersWhoseViewIsNearTheSender()
    {
        using (var world = new World())
        {
            PlayerRecord ace, bob;
            using (var aceClient = world.Join("31", "Ace", out ace))
            using (var bobClient = world.Join("32", "Bob", out bob))
            {
                // Bob's view at Ace's plane (the autopilots may fly them apart)
                world.Server.EntHand.Viewpoints.Follow(bob.peerId, ace.unit);
                aceClient.Type("hello there");
                world.Pump(bobClient, () => bobClient.Log.Contains("Ace hello there"));

                // Bob's view far away: Ace's chat doesn't reach him; back at Ace's plane, it does.
                world.Server.EntHand.Viewpoints.Move(bob.peerId, ace.entity.transform.position + new Vector3(500, 0, 0), true);
                aceClient.Type("far from Bob");
                world.Pump(bobClient, () => world.Log.Contains("Proximity chat from Ace far from Bob"));
                world.Server.EntHand.Viewpoints.Follow(bob.peerId, ace.unit);
                aceClient.Type("near Bob");
                world.Pump(bobClient, () => bobClient.Log.Contains("Ace near Bob"));
                Assert.DoesNotContain("far from Bob", bobClient.Log);
                Assert.DoesNotContain("ClientProximityChat", aceClient.Log);

                // Bob mutes Ace: Ace's chat doesn't reach him until he unmutes Ace
                bobClient.Type("/mute Ace");
                world.Pump(bobClient, () => bob.playerData.friends.muted.Contains(ace.accountId));
                world.TypeUntil(aceClient, "muted", () => world.Log.Contains("Proximity chat from Ace muted"));
                bobClient.Type("/unmute Ace");
                world.Pump(bobClient, () => bob.playerData.friends.muted.Count == 0);
                world.TypeUntil(aceClient, "unmuted", () => bobClient.Log.Contains("Ace unmuted"));
                Assert.DoesNotContain("Ace muted", bobClient.Log);

                // Faster than the chat limit lets him, Ace's lines don't all go out
                for (int i = 0; i < 6; i++) aceClient.Type("line " + i);
                world.Pump(bobClient, () => world.Log.Contains("Chat too fast from Ace"));
            }
        }
    }

    [Fact]
    public void AFriendIsKeptWithThePlayersDataUntilDeleted()
    {
        using (var world = new World())
        {
            PlayerRecord ace, bob;
            using (var bobClient = world.Join("42", "Bob", out bob))
            {
                using (var aceClient = world.Join("41", "Ace", out ace))
                {
                    // Ace befriends Bob by the name his client knows from Bob's data
                    world.TypeUntil(aceClient, "/friend Bob", () => aceClient.Log.Contains("Bob is now your friend."));
                    world.Pump(aceClient, () => ace.playerData.friends.relations.ContainsKey(bob.accountId));
                    Assert.Equal(FriendType.Following, ace.playerData.friends.relations[bob.accountId]);
                    world.TypeUntil(aceClient, "/unfriend Bob", () => ace.playerData.friends.relations.Count == 0);
                    world.TypeUntil(aceClient, "/friend Bob", () => ace.playerData.friends.relations.Count == 1);
                    // muted, Bob stays a friend
                    world.TypeUntil(aceClient, "/mute Bob", () => ace.playerData.friends.muted.Count == 1);
                }
                world.Pump(bobClient, () => world.Log.Contains("Deregistering player Ace"));
                using (var again = world.Join("41", "Ace", out ace))
                {
                    Assert.Equal(FriendType.Following, ace.playerData.friends.relations[bob.accountId]);
                    Assert.Contains(bob.accountId, ace.playerData.friends.muted);
                }
            }
        }
    }

    [Fact]
    public void ASpectatorsViewFollowsTheNamedPlayersPlane()
    {
        using (var world = new World())
        {
            PlayerRecord ace, bob;
            // the service's operator makes Bob an admin (the account item tagged admin); Ace is none
            world.Accounts.GiveItem("Bob", "admin", "admin");
            using (var aceClient = world.Join("51", "Ace", out ace))
            using (var bobClient = world.Join("52", "Bob", out bob))
            {
                // Ace, no admin, may not spectate or use the server's commands
                aceClient.Type("/spectate");
                world.Pump(aceClient, () => world.Log.Contains("Refusing to let Ace spectate"));
                aceClient.Type("/serverperf");
                world.Pump(aceClient, () => aceClient.Log.Contains("/server_status/command_not_allowed"));
                Assert.False(ace.isSpectator || ace.receivesServerStats);

                bobClient.Type("/spectate");
                world.Pump(bobClient, () => bob.isSpectator);
                world.TypeUntil(bobClient, "/follow Ace", () => world.Server.EntHand.Viewpoints[bob.peerId].FollowObject == ace.unit);
                // the view stays on the plane as it flies
                FrameLoop.Frame();
                Assert.True((ace.unit.transform.position - world.Server.EntHand.Viewpoints[bob.peerId].Position).magnitude < 2f);
            }
        }
    }
}
