using System;
using System.Linq;
using System.Text.RegularExpressions;
using Copper;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The Nexus server's store, driven by the messages its players' clients send, and the secure trade
// between two players at the keys; a player's switch to the nexus server of this machine, to
// another nexus server through the options' Switch nexus, to the server its friend plays on, and
// to the tutorial's and a dungeon's server and back.
public class TravelTests
{
    static string[] Cargo(PlayerRecord player)
    {
        return player.currentPlaneRecord.stdInv.Cargo.Where(item => item != null).Select(item => item.defId).ToArray();
    }

    [Fact]
    public void APlayerWithEnoughGoldBuysInTheNexusStoreAndOneWithoutIsRefused()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var server = new InProcessServer("Nexus", accounts))
        {
            // the Nexus server fills its shelves on its first step
            server.Game.StoreManager.Update();
            var shelf = Assert.Single(server.Game.StoreManager.GetShelvesOfStore("store_general"));
            Assert.Equal("repair_kits", Assert.Single(shelf.items).product);

            var rich = server.Join(5, 50, 120);
            var poor = server.Join(6, 60, 49);
            using var analytics = new AnalyticsTests.Recorder(server.Game);
            foreach (var player in new[] { rich, poor })
                server.Send(player, GeneratedDispatcher.Pack_ServerPurchaseInStore("store_general", "supplies", "repair_kits", "normal", null), true);

            Assert.Equal(70, rich.playerData.GetCurrency("gold"));
            Assert.Equal(new[] { "repair_kit" }, Cargo(rich));
            Assert.Equal(49, poor.playerData.GetCurrency("gold"));
            Assert.Empty(Cargo(poor));
            // the analytics: what the purchase paid
            var paid = Assert.Single(analytics.WaitFor("econ_transactions")["econ_transactions"]);
            Assert.Equal(new object[] { "repair_kits", "gold", -50, 70, "store_general" }, new object[] { (string)paid["product_id"],
                (string)paid["item_def_id"], (int)paid["amount"], (int)paid["amount_after"], (string)paid["party_id"] });
        }
    }

    /// <summary>Two players at the keys, flying near each other (circling by the start), trade through
    /// /trade and the trade screen: one offers an item from its cargo, the other types its gold; once
    /// both accept they change hands. A trade that one side closes changes nothing.</summary>
    [Fact]
    public void TwoPlayersFlyingNearEachOtherTradeAnItemForGoldAtTheKeysAndAClosedTradeChangesNothing()
    {
        using (var client = new HudTests.Client(false, true))
        using (var bobClient = client.Join("62", "Bob"))
        {
            var server = client.Server.Game;
            var pilot = client.Player;
            var bob = server.PlayerDir.AllPlayerRecords.Values.Single(p => p.GetPlayerNameOrDefault(null) == "Bob");
            using var analytics = new AnalyticsTests.Recorder(server);
            server.GiveItemToCargo(pilot, pilot.currentPlaneRecord, new InventoryItem(InventoryId.Create("kit-1"), GameBase.GetItem("repair_kit")));
            bob.playerData.IncCurrency("gold", 100);
            server.updatePlayerScore(bob.peerId, false, false, true);
            // both accept their terms at once and take off together
            var terms = new[] { KeyCode.Return, KeyCode.DownArrow, KeyCode.Return, KeyCode.DownArrow, KeyCode.Return };
            foreach (var key in terms)
                bobClient.Type("<" + key + ">");
            HudTests.Client.Press(terms);

            // the pilot asks Bob while circling (a turn held) near him; Bob, circling too, takes it up
            int asked = 0;
            Func<UGUISecureTradeLeftMenu> trade = () =>
            {
                Input.SetKey(KeyCode.D, true);
                asked++;
                var typed = DateTime.MinValue;
                client.Pump(() =>
                {
                    if (DateTime.UtcNow > typed.AddSeconds(1))
                    {
                        typed = DateTime.UtcNow;
                        HudTests.Client.Type("/trade Bob");
                    }
                    return Regex.Matches(ChatPanel.Instance.ChatText.text, "Asking for a trade").Count == asked ? client : null;
                });
                typed = DateTime.MinValue;
                var opened = client.Pump(() =>
                {
                    if (DateTime.UtcNow > typed.AddSeconds(3))
                    {
                        typed = DateTime.UtcNow;
                        bobClient.Type("<D 2>");
                        bobClient.Type("/trade");
                    }
                    return UnityEngine.Object.FindObjectOfType<UGUISecureTradeLeftMenu>();
                }, 30);
                Input.SetKey(KeyCode.D, false);
                HudTests.Client.Wait();
                return opened;
            };
            var menu = trade();
            Assert.Equal("Trading with Bob", menu.TextDescription.text);
            // the pilot's first item slot, its cargo's kit; Bob types 70 gold into his currency
            HudTests.Client.Press(KeyCode.DownArrow, KeyCode.Return, KeyCode.DownArrow, KeyCode.Return);
            Assert.Equal("repair_kit", menu.YourOfferItemSlots[0].Item.defId);
            bobClient.Type("70");
            bobClient.Type("<DownArrow>");
            client.Pump(() => menu.OtherOfferCurrency.text == "70" ? menu : null);
            // once the offers have stood a moment, each goes down to its accept and accepts
            client.Pump(() => menu.YourAcceptButton.interactable ? menu : null);
            var stood = DateTime.UtcNow.AddSeconds(1);
            client.Pump(() => DateTime.UtcNow > stood ? menu : null);
            foreach (var line in new[] { "<DownArrow>", "<DownArrow>", "<DownArrow>", "<DownArrow>", "<DownArrow>", "<Return>" })
                bobClient.Type(line);
            HudTests.Client.Press(Enumerable.Repeat(KeyCode.DownArrow, 6).ToArray());
            Assert.Same(menu.YourAcceptButton.gameObject, EventSystem.current.currentSelectedGameObject.transform.parent.gameObject);
            HudTests.Client.Press(KeyCode.Return);
            client.Pump(() => client.Log.Contains("Secure trade between Pilot and Bob done") ? client : null);
            Assert.Empty(Cargo(pilot));
            Assert.Equal(new[] { "repair_kit" }, Cargo(bob));
            Assert.Equal(70, pilot.playerData.GetCurrency("gold"));
            Assert.Equal(30, bob.playerData.GetCurrency("gold"));
            // the analytics: what each side got and gave
            var changes = analytics.WaitFor(Enumerable.Repeat("trade_transactions", 4).ToArray())["trade_transactions"]
                .Select(e => (string)e["item_def_id"] + " " + (int)e["amount"] + " " + (int)e["amount_after"]);
            Assert.Equal(new[] { "gold -70 30", "gold 70 70", "repair_kit -1 0", "repair_kit 1 1" }, changes.OrderBy(c => c));

            // again, Bob offers 30 gold, and the pilot closes the trade: nothing changes hands
            menu = trade();
            bobClient.Type("30");
            bobClient.Type("<DownArrow>");
            client.Pump(() => menu.OtherOfferCurrency.text == "30" ? menu : null);
            HudTests.Client.Press(KeyCode.Escape);
            client.Pump(() => menu == null ? client : null);
            HudTests.Client.Wait();
            Assert.Equal(70, pilot.playerData.GetCurrency("gold"));
            Assert.Equal(30, bob.playerData.GetCurrency("gold"));
            Assert.Equal(new[] { "repair_kit" }, Cargo(bob));
            // the items page's entries kept their index, and the item panel beside an entry or a slot
            // showed no text key
            Assert.DoesNotContain("List item without", bobClient.Log + client.Log);
            Assert.DoesNotContain("no ui text", bobClient.Log + client.Log);
        }
    }

    /// <summary>Any change to an offer withdraws both accepts under a new version, and the fee is the
    /// market tax on the currency and the items' trade value, at least the minimum.</summary>
    [Fact]
    public void AChangedOfferWithdrawsBothAcceptsAndCostsTheMarketTax()
    {
        ConfigLoadingTests.LoadShippedConfig();
        var config = SBConfig.Instance.tradeConfig;
        config.marketTaxPercentage100 = 10;
        config.minTaxPerTransactionInCurrency = 5;
        config.defaultValue = 20;
        try
        {
            var trade = new SecureTrade.Manager().Request(new SecureTrade.Party { ShortId = 50 }, new SecureTrade.Party { ShortId = 60 });
            trade.Offer.Initiator.Accepted = true;
            trade.Offer.Target.Accepted = true;
            var kit = new InventoryItem(InventoryId.Create("kit-1"), GameBase.GetItem("repair_kit"));
            SecureTrade.Manager.ChangeOffer(trade, new SecureTrade.Offer { PlayerShortId = 60, CurrencyVal = 71, Items = { kit } });
            Assert.Equal(1, trade.Version);
            Assert.False(trade.Offer.Initiator.Accepted || trade.Offer.Target.Accepted);
            Assert.Equal(71, trade.Offer.Target.CurrencyVal);
            Assert.Equal(10, trade.Offer.FeeCurrencyVal);
            SecureTrade.Manager.ChangeOffer(trade, new SecureTrade.Offer { PlayerShortId = 60, CurrencyVal = 10 });
            Assert.Equal(5, trade.Offer.FeeCurrencyVal);
        }
        finally
        {
            ConfigLoadingTests.LoadShippedConfig();
        }
    }

    /// <summary>On the Nexus, with two nexus servers listed, the options' Switch nexus lists both, with the
    /// players each told the account service of, the fuller first (recommended); the other one chosen,
    /// the server sends the player there, where its plane takes off.</summary>
    [Fact]
    public void SwitchNexusInTheOptionsListsTheNexusServersAndTakesThePlayerToTheOneChosen()
    {
        using (var client = new HudTests.Client(false, scenario: "Nexus"))
        {
            int otherPort = StartTests.FreeUdpPort();
            string port = client.Server.Game.LocalPeer.Port.ToString(), url = "ALLERA_URL=" + client.Accounts.Url, key = "ALLERA_SECRET=test-key";
            client.Accounts.AddNexus("nexus-a", otherPort, EntityHandler.gameProtocolVersion, 50);
            client.Accounts.AddNexus("nexus-b", client.Server.Game.LocalPeer.Port, EntityHandler.gameProtocolVersion, 50);
            using (var other = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", otherPort.ToString(), "-scenario", "Nexus", url, key))
            using (var kit = StartTests.Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", port, "-autopilot", "-steamuser", "81", "Kit", url, key))
            {
                client.WaitFor(other, "Server listening");
                // Kit joins this nexus, which tells the account service of its two players
                client.Pump(() => { lock (client.Accounts.Answered) return client.Accounts.Answered.Count(call => call.StartsWith("PUT procs/")) == 2 ? client : null; }, 60);
                // the options' first row on the Nexus
                HudTests.Client.Press(KeyCode.Escape, KeyCode.Return);
                var menu = client.Pump(() => UnityEngine.Object.FindObjectOfType<UGUINexusSelectionMenu>());
                client.Pump(() => menu.ItemCount == 2 ? menu : null);
                Assert.Equal("Choose a nexus", menu.LeftMenu.TitleUGUI.text);
                Assert.Equal(new[] { "nexus-b 2/50 pilots (recommended)", "nexus-a 0/50 pilots" }, menu.items.Select(row =>
                    string.Join(" ", row.GetComponentsInChildren<TMPro.TMP_Text>().Select(text => text.text))));
                HudTests.Client.Press(KeyCode.DownArrow, KeyCode.Return);
                client.Pump(() => client.Log.Contains("Sending Pilot to RegisteredHost(nexus-a") ? client : null);
                client.WaitFor(other, "Spawned PlaneRecord");
                Assert.Contains("Accepted player Pilot", other.Log);
                client.AssertLoggedNoException();
                Assert.DoesNotContain("no ui text", client.Log);
            }
        }
    }

    /// <summary>A player idle in a combat zone is warned by the portal operator, then sent back to the
    /// nexus: the world server keeps its plane with the account service, its client joins the nexus
    /// server that the service lists for this machine, and the plane takes off there, where the portal
    /// operator tells why.</summary>
    [Fact]
    public void APlayerSentToTheNexusJoinsTheNexusServerOfThisMachineWithItsPlane()
    {
        // the idle time before the recall twenty seconds, the warning ten before
        using (var client = new HudTests.Client(false, configure: () =>
        {
            SBConfig.Instance.GetGlobalConfig().kickForCombatZoneIdleAfterSeconds = 20;
            SBConfig.Instance.GetGlobalConfig().warnForCombatZoneIdleNSecondsPrior = 10;
        }))
        {
            int port = StartTests.FreeUdpPort();
            client.Accounts.AddNexus("nexus", port, EntityHandler.gameProtocolVersion, 50);
            using (var nexus = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", port.ToString(), "-scenario", "Nexus",
                "ALLERA_URL=" + client.Accounts.Url, "ALLERA_SECRET=test-key"))
            {
                HudScreensTests.Conversation(client, "The portal operator", "idle_warning_recall_1", 30);
                client.Pump(() => client.Log.Contains("Deregistering player Pilot") ? client : null, 30);
                client.TakeOff();
                client.WaitFor(nexus, "Spawned PlaneRecord");
                Assert.Contains("Switching to server RegisteredHost(nexus", client.Log);
                string plane = Regex.Match(client.Log, @"Spawned PlaneRecord\(([^,]+),").Groups[1].Value;
                Assert.NotEmpty(plane);
                Assert.Contains("Spawned PlaneRecord(" + plane + ", biplane", nexus.Log);
                client.Pump(() => ChatPanel.Instance.ChatText.text.Contains("The portal operator") ? client : null);
            }
        }
    }

    /// <summary>A player at the keys on the Nexus whose friend Ace, at the keys too, plays on a skyreach
    /// server: its friends list (Tab) asks after Ace and shows it there; the test goes on with the
    /// client, the skyreach server, Ace and Ace's account.</summary>
    static void WithAFriendOnSkyreach(Action<HudTests.Client, StartTests.Game, StartTests.Game, GeneralID> test)
    {
        using (var client = new HudTests.Client(false, scenario: "Nexus"))
        {
            string port = StartTests.FreeUdpPort().ToString(), url = "ALLERA_URL=" + client.Accounts.Url, key = "ALLERA_SECRET=test-key";
            using (var world = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", port, url, key))
            {
                client.WaitFor(world, "Server listening");
                using (var ace = client.Join("9", "Ace", int.Parse(port)))
                {
                    // Ace, befriended before
                    var aceId = GeneralID.FromBase64(Regex.Match(world.Log, @"Accepted player Ace (\S+)").Groups[1].Value);
                    GameClient.Instance.friendList.AddFriend(new RemotePlayerData { accountId = aceId, playerName = "Ace",
                        pilot = new Pilot(aceId, false, false) { portrait = new Portrait() } });
                    HudTests.Client.OpenFriendsList();
                    client.Pump(() => UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>().FirstOrDefault(text => text.text == "Ace - in skyreach"), 30);
                    test(client, world, ace, aceId);
                }
            }
        }
    }

    /// <summary>/tp to the friend on skyreach takes the player there (ServerSendMeToPlayerServer), where its
    /// plane takes off by the friend's.</summary>
    [Fact]
    public void APlayerOnTheNexusSeesItsFriendOnAnotherServerAndJoinsItThere()
    {
        WithAFriendOnSkyreach((client, world, ace, aceId) =>
        {
            // Ace accepts its terms and flies away from the start at superspeed
            foreach (var line in new[] { "<Return>", "<DownArrow>", "<Return>", "<DownArrow>", "<Return>", "<LeftShift 4>" })
                ace.Type(line);
            HudTests.Client.Press(KeyCode.Escape);
            TypedLine.Type("/tp Ace");
            client.Pump(() => client.Log.Contains("Sending Pilot to RegisteredHost(skyreach") ? client : null, 30);
            // on skyreach the player takes its plane at the keys
            client.TakeOff();
            var aceUnit = client.Pump(() => UnityEngine.Object.FindObjectsOfType<UnitScript>().FirstOrDefault(unit => unit.gameBase == client.Game && unit.playerAccountId == aceId));
            var plane = client.Pump(() => UnitScript.localPlayerUnitScript);
            Assert.True(Vector2.Distance(plane.transform.position, aceUnit.transform.position) < 15, plane.transform.position + " " + aceUnit.transform.position);
        });
    }

    /// <summary>The friend's row in the friends list, and the panel beside it, show it on skyreach, and the
    /// row offers to join it there; once the friend has quit, they show it offline, the row without the
    /// offer, and /tp to it goes nowhere.</summary>
    [Fact]
    public void AFriendWhoQuitsShowsOfflineInTheFriendsListAndIsJoinedNoMore()
    {
        WithAFriendOnSkyreach((client, world, ace, aceId) =>
        {
            // (back closes the menu and the list)
            Assert.Contains("Join", HudTests.Client.FriendMenu("Ace - in skyreach"));
            Assert.Equal("in skyreach", UnityEngine.Object.FindObjectOfType<FriendInfoPanel>().Status.text);
            HudTests.Client.Press(KeyCode.Escape);
            ace.Process.Kill();
            client.WaitFor(world, "Deregistering player Ace");
            // its row among the friends, the first
            HudTests.Client.OpenFriendsList();
            client.Pump(() =>
            {
                var rows = HudTests.Client.FriendRows();
                return rows[rows.IndexOf("Friends (1)") + 1] == "Ace - offline" ? client : null;
            }, 30);
            Assert.DoesNotContain("Join", HudTests.Client.FriendMenu("Ace - offline"));
            Assert.Equal("offline", UnityEngine.Object.FindObjectOfType<FriendInfoPanel>().Status.text);
            HudTests.Client.Press(KeyCode.Escape);
            TypedLine.Type("/tp Ace");
            client.Pump(() => client.Log.Contains("No player found named Ace") ? client : null);
        });
    }

    /// <summary>A player on the Nexus at the keys types /tutorial: with no tutorial server listed the Nexus
    /// server can't start one for it and the player stays; once the account service lists the tutorial's
    /// server, the Nexus sends the player there and its plane takes off; the exit portal by the start takes
    /// it home to the Nexus, the tutorial marked finished.</summary>
    [Fact]
    public void TutorialTypedOnTheNexusTakesThePlayerToTheTutorialServerWhoseExitPortalTakesItHome()
    {
        using (var client = new HudTests.Client(false, scenario: "Nexus"))
        using (var tutorial = StartBesideTheNexus(client, "DungeonTutorialWalker", out int port))
        {
            client.WaitFor(tutorial, "Placed exit portal to RegisteredHost(nexus");
            client.Send(GeneratedDispatcher.Pack_ServerSendMeToTutorial("DungeonTutorialWalker"));
            client.Pump(() => client.Log.Contains("failed to start a tutorial instance for player Pilot") ? client : null);
            client.Accounts.AddServer("tutorial", "DungeonTutorialWalker", "tutorial", port, EntityHandler.gameProtocolVersion, 50);
            HudTests.Client.Type("/tutorial");
            client.WaitFor(tutorial, "Spawned PlaneRecord");
            Assert.Contains("Sending Pilot to RegisteredHost(tutorial", client.Log);
            Assert.True(FlyIntoTheExitPortal(client).playerData.hasFinishedAnyTutorial);
            client.AssertLoggedNoException();
        }
    }

    /// <summary>A player on the Nexus uses a dungeon key from its cargo: with the dungeon's server not
    /// listed, the portal that opens by its plane stays shut; once it is listed, the next key's portal
    /// takes the plane to the dungeon's server, whose exit portal by the start takes it home to the Nexus,
    /// the dungeon marked finished.</summary>
    [Fact]
    public void ADungeonKeysPortalTakesThePlayerToTheDungeonServerWhoseExitPortalTakesItHome()
    {
        using (var client = new HudTests.Client(false, scenario: "Nexus"))
        using (var dungeon = StartBesideTheNexus(client, "DungeonCloudKeep", out int port))
        {
            client.WaitFor(dungeon, "Placed exit portal to RegisteredHost(nexus");
            var player = client.Player;
            foreach (var key in new[] { "key-1", "key-2" })
                client.Server.Game.GiveItemToCargo(player, player.currentPlaneRecord, new InventoryItem(InventoryId.Create(key), GameBase.GetItem("cloud_keep_key")));
            var cargo = client.Game.GetLocalPlayerRecord().currentPlaneRecord.stdInv;
            client.Pump(() => cargo.CargoUsedCount == 2 ? cargo : null);
            Func<TDYR.Portal> useKey = () =>
            {
                var position = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, cargo.Cargo.ToList().FindIndex(item => item != null));
                client.Game.TryEquippingItem(cargo, position, cargo.Get(position), UnitScript.localPlayerUnitScript);
                return client.Pump(() => UnityEngine.Object.FindObjectsOfType<TDYR.Portal>().LastOrDefault(p => p.gameBase == client.Game && p.IsDungeonPortal));
            };
            var shut = useKey();
            Assert.Equal("Cloud Keep", shut.Title);
            client.Game.SendPlayerThroughPortal(shut.shortId);
            client.Pump(() => ChatPanel.Instance.ChatText.text.Contains(TextMachine.GetUI("error_portal")) ? client : null);

            client.Accounts.AddServer("dungeon", "DungeonCloudKeep", "dungeon", port, EntityHandler.gameProtocolVersion, 50);
            useKey();
            client.WaitFor(dungeon, "Spawned PlaneRecord");
            Assert.Contains("Sending Pilot to RegisteredHost(dungeon", client.Log);
            Assert.Contains("DungeonCloudKeep", FlyIntoTheExitPortal(client).playerData.finishedDungeonTypes);
            client.AssertLoggedNoException();
        }
    }

    /// <summary>A server of the map (its scenario) started on a port of its own beside the client's Nexus,
    /// which the account service lists as the nexus its exit portal leads to.</summary>
    static StartTests.Game StartBesideTheNexus(HudTests.Client client, string scenario, out int port)
    {
        client.Accounts.AddNexus("nexus", client.Server.Game.LocalPeer.Port, EntityHandler.gameProtocolVersion, 50);
        port = StartTests.FreeUdpPort();
        return StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", port.ToString(), "-scenario", scenario,
            "ALLERA_URL=" + client.Accounts.Url, "ALLERA_SECRET=test-key");
    }

    /// <summary>The player's plane flies into the exit portal by the start of the server it is on (and
    /// stays in it until it goes through: the client's portal object, reused from its pool, may still wait
    /// a few seconds after its last use); the player, home on the client's Nexus, as that server has it
    /// once its data is loaded.</summary>
    static PlayerRecord FlyIntoTheExitPortal(HudTests.Client client)
    {
        var exit = client.Pump(() => UnityEngine.Object.FindObjectsOfType<TDYR.Portal>().FirstOrDefault(p => p.gameBase == client.Game && p.IsDungeonExit), 30);
        var plane = client.Pump(() => UnitScript.localPlayerUnitScript);
        // (the client's log tells that it entered the portal: the state may pass within a frame)
        int entered = Regex.Matches(client.Log, "SetClientUIState EnteringPortal").Count;
        client.Pump(() =>
        {
            if (Regex.Matches(client.Log, "SetClientUIState EnteringPortal").Count > entered)
                return client;
            plane.transform.position = exit.transform.position;
            return null;
        }, 30);
        return client.Pump(() => client.Server.Game.PlayerDir.AllPlayerRecords.Values.FirstOrDefault(p => p.playerData != null
            && p.playerData.finishedDungeonTypes.Count > 0), 60);
    }
}
