using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Copper;
using UnityEngine;
using Xunit;

// The Nexus server's store and the secure trade between two players, driven by the messages their
// clients send; a player's switch to the nexus server of this machine.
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

    [Fact]
    public void TwoPlayersTradeAnItemForGoldOnceBothAcceptAndACancelledTradeChangesNothing()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var server = new InProcessServer("skyreach", accounts))
        {
            var seller = server.Join(5, 50, 0);
            var buyer = server.Join(6, 60, 100);
            using var analytics = new AnalyticsTests.Recorder(server.Game);
            var kit = new InventoryItem(InventoryId.Create("kit-1"), GameBase.GetItem("repair_kit"));
            seller.currentPlaneRecord.stdInv.Add(kit, new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, 0));

            // The seller asks, the buyer takes up the request, each side offers its part.
            Action<bool> trade = acceptBoth =>
            {
                server.Send(seller, GeneratedDispatcher.Pack_ServerInitiateSecureTrade(60));
                server.Send(buyer, GeneratedDispatcher.Pack_ServerResponseSecureTrade(50, true));
                server.Send(seller, GeneratedDispatcher.Pack_ServerSecureTradeOffer(50, 60, 0, new SecureTrade.Offer
                    { PlayerShortId = 50, CurrencyKey = "gold", Items = { kit } }));
                server.Send(buyer, GeneratedDispatcher.Pack_ServerSecureTradeOffer(50, 60, 1, new SecureTrade.Offer
                    { PlayerShortId = 60, CurrencyKey = "gold", CurrencyVal = 70 }));
                server.Send(seller, GeneratedDispatcher.Pack_ServerSecureTradeAccept(50, 60, 2, true));
                if (acceptBoth)
                    server.Send(buyer, GeneratedDispatcher.Pack_ServerSecureTradeAccept(50, 60, 2, true));
                else
                    server.Send(buyer, GeneratedDispatcher.Pack_ServerSecureTradeCancel(50, 60));
            };

            Assert.Equal(new[] { "repair_kit" }, Cargo(seller));
            trade(false);
            Assert.Equal(new[] { "repair_kit" }, Cargo(seller));
            Assert.Empty(Cargo(buyer));
            Assert.Equal(0, seller.playerData.GetCurrency("gold"));
            Assert.Equal(100, buyer.playerData.GetCurrency("gold"));

            trade(true);
            Assert.Empty(Cargo(seller));
            Assert.Equal(new[] { "repair_kit" }, Cargo(buyer));
            Assert.Equal(70, seller.playerData.GetCurrency("gold"));
            Assert.Equal(30, buyer.playerData.GetCurrency("gold"));
            // the analytics: what each side got and gave
            var changes = analytics.WaitFor(Enumerable.Repeat("trade_transactions", 4).ToArray())["trade_transactions"]
                .Select(e => (string)e["plane_id"] + " " + (string)e["item_def_id"] + " " + (int)e["amount"] + " " + (int)e["amount_after"]);
            Assert.Equal(new[] { "plane-5 gold 70 70", "plane-5 repair_kit -1 0", "plane-6 gold -70 30", "plane-6 repair_kit 1 1" }, changes.OrderBy(c => c));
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

    /// <summary>A player idle in a combat zone is sent back to the nexus: the world server keeps its
    /// plane with the account service, its client joins the nexus server that the service lists
    /// for this machine, and the plane takes off there.</summary>
    [Fact]
    public void APlayerSentToTheNexusJoinsTheNexusServerOfThisMachineWithItsPlane()
    {
        // the client's data, where the idle time before the recall is a few seconds
        string data = Directory.CreateTempSubdirectory("data").FullName;
        string configs = Path.Combine(data, "Resources", "Configs");
        foreach (string file in Directory.GetFiles(Path.Combine(Application.dataPath, "Resources"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(data, Path.GetRelativePath(Application.dataPath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string global = Path.Combine(configs, "global.bytes");
        File.WriteAllText(global, Regex.Replace(File.ReadAllText(global), @"kickForCombatZoneIdleAfterSeconds: \d+", "kickForCombatZoneIdleAfterSeconds: 20"));

        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            string url = "ALLERA_URL=" + accounts.Url, key = "ALLERA_SECRET=test-key";
            int nexusPort = StartTests.FreeUdpPort(), worldPort = StartTests.FreeUdpPort();
            accounts.AddNexus("nexus", nexusPort, EntityHandler.gameProtocolVersion, 50);
            using (var nexus = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", nexusPort.ToString(), "-scenario", "Nexus", url, key))
            {
                nexus.WaitFor("Server listening");
                using (var world = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", worldPort.ToString(), url, key))
                {
                    world.WaitFor("Server listening");
                    using (var client = StartTests.Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", worldPort.ToString(), "-autopilot", "-steamuser", "9", "Ace", url, key, "UNITY_DATA_PATH=" + data))
                    {
                        nexus.WaitFor("Spawned PlaneRecord");
                        Assert.Contains("Switching to server RegisteredHost(nexus", client.Log);
                    }
                    string plane = Regex.Match(world.Log, @"Spawned PlaneRecord\(([^,]+),").Groups[1].Value;
                    Assert.NotEmpty(plane);
                    Assert.Contains("Spawned PlaneRecord(" + plane + ", biplane", nexus.Log);
                    Assert.Contains("Deregistering player Ace", world.Log);
                }
            }
        }
    }
}
