using System;
using System.Linq;
using System.Threading;
using Xunit;

// Analytics: a server and a client started behind the licence check send their events to the
// analytics service that PHANTASM_URL names.
public class AnalyticsTests
{
    /// <summary>The analytics of the server in the test's process go to a service of the test's,
    /// once it starts them as it does when it listens, until disposed.</summary>
    internal sealed class Recorder : IDisposable
    {
        readonly PhantasmServer.AnalyticsService service = new PhantasmServer.AnalyticsService(0);
        /// <summary>Phantasm starts once in a process (its sending thread with it).</summary>
        static bool s_started;

        /// <summary>Events tracked before (kept from earlier runs, or left over) are not counted.</summary>
        readonly double start = Phantasm.UnixTimestamp();

        public Recorder(GameServer server)
        {
            PhantasmBinding.Url = Phantasm.BaseApiUrl = service.Url;
            PhantasmBinding.IsTracking = true;
            if (!s_started)
                GameServer.scribing.Init(true, true, false, server, null);
            s_started = true;
        }

        /// <summary>Runs frames until the service has as many events of each name as it is named;
        /// the events by name, in the order they were tracked.</summary>
        public ILookup<string, System.Text.Json.Nodes.JsonObject> WaitFor(params string[] names)
        {
            for (var until = DateTime.UtcNow.AddSeconds(30); names.GroupBy(n => n).Any(n => Tracked()[n.Key].Count() < n.Count()); Thread.Sleep(10))
            {
                Assert.True(DateTime.UtcNow < until, string.Join(", ", service.Names()) + "; " + Phantasm.GetInfos());
                UnityEngine.FrameLoop.Frame();
            }
            return Tracked();
        }

        /// <summary>An event sent twice (the same payload: each login in this process reloads the
        /// queue that Phantasm last saved, sent events and all) counts once.</summary>
        ILookup<string, System.Text.Json.Nodes.JsonObject> Tracked()
        {
            lock (service.Events)
                return service.Events.Where(e => (double)e["utc_client"] >= start).DistinctBy(e => e.ToJsonString())
                    .OrderBy(e => (double)e["utc_client"]).ToLookup(e => (string)e["name"]);
        }

        public void Dispose()
        {
            PhantasmBinding.IsTracking = false;
            service.Dispose();
        }
    }

    [Fact]
    public void TheServersAndTheClientsEventsReachTheAnalyticsService()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var analytics = new PhantasmServer.AnalyticsService(0))
        {
            string port = StartTests.FreeUdpPort().ToString();
            string[] settings = { "ALLERA_URL=" + accounts.Url, "ALLERA_SECRET=test-key", "PHANTASM_URL=" + analytics.Url };
            using (var server = StartTests.Game.Start("Start.dll", new[] { "-server", "-connecttolocalport", port }.Concat(settings).ToArray()))
            {
                server.WaitFor("Server listening");
                using (var client = StartTests.Game.Start("Start.dll", new[] { "-connecttolocal", "-connecttolocalport", port, "-steamuser", "8", "Scribe" }.Concat(settings).ToArray()))
                {
                    client.WaitFor("SetClientUIState CharacterSelection");
                    var until = DateTime.UtcNow.AddSeconds(30);
                    while (!analytics.Names().Contains("client_login") && DateTime.UtcNow < until)
                        Thread.Sleep(100);
                }
            }
            lock (analytics.Events)
            {
                // the server's start, under its own id; the player's login, under its account
                var start = analytics.Events.Single(e => (string)e["name"] == "proc_starts");
                Assert.Equal("steambirds", (string)start["app"]);
                Assert.False(string.IsNullOrEmpty((string)start["server_id"]));
                Assert.Equal("skyreach", (string)start["scenario"]);
                var login = analytics.Events.Single(e => (string)e["name"] == "client_login");
                Assert.Equal("Scribe", (string)login["user_name"]);
                Assert.False(string.IsNullOrEmpty((string)login["user_id"]));
            }
        }
    }
}
