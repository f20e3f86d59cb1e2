using System;
using System.Linq;
using System.Threading;
using Xunit;

// Analytics: a server and a client started behind the licence check send their events to the
// analytics service that PHANTASM_URL names.
public class AnalyticsTests
{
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
