using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Events and news, scheduled events and client events, behind the licence check: a player on the
// nexus passes the events list, a scheduled event is listed and its start and end reach the
// players, and skyreach's client event welcomes a player.
public class EventsTests
{
    /// <summary>A player who isn't the autopilot sees the events and news on the nexus after the early
    /// access message, and closing them goes on to the plane selection, where the player's keys (the
    /// terms shown since the join wait) build a plane; joining again, the arrows reach the new slot.</summary>
    [Fact]
    public void APlayerOnTheNexusGoesFromTheEventsToThePlaneSelection()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            string port = StartTests.FreeUdpPort().ToString(), url = "ALLERA_URL=" + accounts.Url, key = "ALLERA_SECRET=test-key";
            using (var nexus = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", port, "-scenario", "Nexus", url, key))
            {
                nexus.WaitFor("Server listening");
                foreach (var arrows in new[] { new string[0], new[] { "<DownArrow>" } })
                    using (var client = StartTests.Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", port, "-steamuser", "12", "Pilot", url, key))
                    {
                        client.WaitFor("SetClientUIState EarlyAccessMessage");
                        client.Type("<Space>");
                        client.WaitFor("SetClientUIState EventsAndNews");
                        client.Type("<click Cancel>");
                        client.WaitFor("SetClientUIState CharacterSelection");
                        // (a moment to read the hangar, whose rows take the arrows once it has opened)
                        Thread.Sleep(1000);
                        foreach (var line in arrows.Concat(new[] { "<Return>", "<Return>", "<Return>" }))
                            client.Type(line);
                        client.WaitFor("SetClientUIState PlayingGame");
                        // the nexus has no client events, and the hangar shows no text key
                        Assert.DoesNotContain("calling method ClientSetClientMapInfo", client.Log);
                        Assert.DoesNotContain("no ui text", client.Log);
                    }
                Assert.Equal(2, Regex.Matches(nexus.Log, "Created biplane default .* for Pilot").Count);
            }
        }
    }

    /// <summary>The events list shows the configured event with its details, and the server tells
    /// its player when the event starts and ends (each minute, for half a minute).</summary>
    [Fact]
    public void AScheduledEventIsListedAndItsStartAndEndReachThePlayers()
    {
        using (var world = new ChatTests.World())
        {
            TextMachine.Init();
            var init = SceneBuilder.BuildFirstScene();
            var pools = Object.Instantiate(init.VisualPoolsPrefab);
            var hud = Object.Instantiate(init.UICameraPrefab);
            LoginMenuTests.Pump(() => PlayerHud.Instance);
            int closed = 0;
            PlayerHud.Instance.OpenUpcomingEvents(index => closed = index);
            var list = Object.FindObjectOfType<UGUIUpcomingEventsList>();
            Assert.Contains("Sky Festival", Assert.Single(list.items).GetComponentInChildren<Text>().text);
            // (over the early access message, whose title and text show)
            PlayerHud.Instance.ShowEarlyAccessMessage(true);
            Assert.Equal("Early access", PlayerHud.Instance.EarlyAccessMessageTitle.GetComponent<Text>().text);
            Assert.StartsWith("This is an early access version", PlayerHud.Instance.EarlyAccessMessageText.GetComponent<Text>().text);
            Assert.Equal("Sky Festival", list.Detail.Title.text);
            Assert.Contains("Lanterns rise", list.Detail.Description.text);
            list.LeftMenu.OnButtonCancelCb();
            Assert.Equal(-1, closed);
            Object.Destroy(hud);
            Object.Destroy(pools);

            PlayerRecord ace;
            using (var client = world.Join("61", "Ace", out ace))
            {
                world.Pump(client, () => client.Log.Contains("EventStarted : sky_festival") || client.Log.Contains("EventEnded : sky_festival"));
                world.Pump(client, () => client.Log.Contains("EventStarted : sky_festival") && client.Log.Contains("EventEnded : sky_festival"));
                Assert.DoesNotContain("calling method ClientReceiveText", client.Log);
            }
        }
    }

    /// <summary>Skyreach's welcome: a player's first biplane there fires the client event, whose lore
    /// text is spawned by the plane; its once key is kept with the player's preferences.</summary>
    [Fact]
    public void SkyreachsClientEventWelcomesAPlayersFirstBiplane()
    {
        using (var world = new ChatTests.World())
        {
            PlayerRecord ace;
            using (var client = world.Join("62", "Ace", out ace))
            {
                string prefs = Path.Combine(client.Process.StartInfo.Environment["UNITY_PERSISTENT_DATA_PATH"], "PlayerPrefs.txt");
                world.Pump(client, () =>
                {
                    // the client may be writing them
                    try { return File.ReadAllText(prefs).Contains("Ace_once_keys\t,skyreach_welcome"); }
                    catch (IOException) { return false; }
                });
            }
        }
    }
}
