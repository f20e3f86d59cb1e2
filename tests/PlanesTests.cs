using System;
using System.Threading;
using System.Text.RegularExpressions;
using Xunit;

// Characters and planes: a new player creates a plane, it takes off on the server and the client,
// and the account service keeps it for the next join.
public class PlanesTests
{
    [Fact]
    public void ANewPlayersPlaneTakesOffAndIsThereAgainAfterARejoin()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            string port = StartTests.FreeUdpPort().ToString(), url = "ALLERA_URL=" + accounts.Url, key = "ALLERA_SECRET=test-key";
            string[] client = { "-connecttolocal", "-connecttolocalport", port, "-steamuser", "9", "Ace", url, key };
            using (var server = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", port, url, key))
            {
                server.WaitFor("Server listening");
                using (var first = StartTests.Game.Start("Start.dll", client))
                {
                    // the player takes the new slot, first class and first variant of the plane selection
                    TakeOffAtTheKeys(first);
                    Assert.Contains("Created biplane default", server.Log);
                }
                server.WaitFor("Deregistering player Ace");
                string spawned = Regex.Match(server.Log, @"Spawned PlaneRecord\((.*), biplane, default, 1, 0").Groups[1].Value;
                Assert.NotEmpty(spawned);

                using (var again = StartTests.Game.Start("Start.dll", client))
                {
                    // and now its plane, the first slot
                    TakeOffAtTheKeys(again);
                }
                // the same character takes off again, with the class's starting gun
                Assert.Equal(2, Regex.Matches(server.Log, "Spawned PlaneRecord\\(" + Regex.Escape(spawned) + ", biplane, default, 1, 0").Count);
                Assert.Single(Regex.Matches(server.Log, "Created biplane"));
                Assert.Matches(@"Gun: -?\d+:gun_pea:", server.Log.Substring(server.Log.LastIndexOf("Spawned")));
            }
        }
    }

    /// <summary>The player at the keys presses Return on each menu of the plane selection (a menu may not
    /// take the first press as it opens) until its plane takes off.</summary>
    static void TakeOffAtTheKeys(StartTests.Game client)
    {
        client.WaitFor("SetClientUIState CharacterSelection");
        for (var until = DateTime.UtcNow.AddSeconds(60); !client.Log.Contains("SetClientUIState PlayingGame"); Thread.Sleep(1000))
        {
            Assert.True(DateTime.UtcNow < until, client.Log);
            client.Type("<Return>");
        }
    }
}

public class PlaneRulesTests
{
    /// <summary>The server's rules for a new plane: its class unlocked, its variant unlocked, a free
    /// hangar slot; what passes gets the class's starting items.</summary>
    [Fact]
    public void APlaneOfALockedOrUnknownClassOrVariantOrBeyondTheHangarIsRefused()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var harness = new InProcessServer(null, accounts))
        {
            var server = harness.Game;
            var pid = new Copper.PeerId(5);
            server.PlayerDir.RegisterPlayer(pid);
            var playerData = new PlayerData { accountId = GeneralID.FromBase64("AgwWZKO20TZqKMrdIdd8GA") };
            playerData.unlocks.Add("unlock_biplane");
            server.PlayerDir.GetPlayerRecord(pid).playerData = playerData;
            var info = new Copper.MessageInfo(pid);

            server.ServerRequestCreateCharacter("fighter", "default", info);
            server.ServerRequestCreateCharacter("zeppelin", "default", info);
            server.ServerRequestCreateCharacter("biplane", "crimson", info);
            Assert.Empty(playerData.planes);

            server.ServerRequestCreateCharacter("biplane", "default", info);
            var plane = Assert.Single(playerData.planes);
            Assert.Equal("gun_pea", plane.stdInv.Equipped[EquipmentSlot.MainGun].defId);

            // one hangar slot, taken
            server.ServerRequestCreateCharacter("biplane", "default", info);
            Assert.Single(playerData.planes);
        }
    }
}
