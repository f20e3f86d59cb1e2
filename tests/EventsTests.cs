using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Events and news, scheduled events and client events, behind the licence check: a player on the
// nexus passes the events list, a scheduled event is listed and its start and end reach the
// players, and skyreach's client event welcomes a player.
public class EventsTests
{
    /// <summary>A player who isn't the autopilot sees the events and news on the nexus after the early
    /// access message, and closing them goes on to the plane selection.</summary>
    [Fact]
    public void APlayerOnTheNexusGoesFromTheEventsToThePlaneSelection()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            string port = StartTests.FreeUdpPort().ToString(), url = "ALLERA_URL=" + accounts.Url, key = "ALLERA_SECRET=test-key";
            using (var nexus = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", port, "-scenario", "Nexus", url, key))
            {
                nexus.WaitFor("Server listening");
                using (var client = StartTests.Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", port, "-steamuser", "12", "Pilot", url, key))
                {
                    client.WaitFor("SetClientUIState EarlyAccessMessage");
                    client.Type("<Space>");
                    client.WaitFor("SetClientUIState EventsAndNews");
                    client.Type("<click Cancel>");
                    client.WaitFor("SetClientUIState CharacterSelection");
                    // the nexus has no client events
                    Assert.DoesNotContain("calling method ClientSetClientMapInfo", client.Log);
                }
            }
        }
    }
}
