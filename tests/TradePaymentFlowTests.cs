/*
 * Checks two flows against the shipped config. The first builds the payment server and client from
 * the same plugins and expects a Steam currency purchase to fault on the server and never complete
 * on the client. The second sets up a seller and a buyer, each with its own gold and plane cargo,
 * and walks one secure-trade offer through Manager.CanFulfilOffer, changing one field at a time
 * and checking the result code each change produces.
 */
using System.Collections.Generic;
using Copper;
using LitJson;
using SecureTrade;
using UnityEngine;
using Xunit;

// A currency purchase and the rules of a secure-trade offer, over the shipped config.
public class TradePaymentFlowTests
{
    [Fact]
    public void CurrencyPurchaseEndsUnpaid()
    {
        ConfigLoadingTests.LoadShippedConfig();
        new GameObject("Phantasm").AddComponent<PhantasmBinding>();
        var server = new GameObject("GameServer").AddComponent<GameServer>();
        var package = new StoreCurrencyPackage { id = "gold_100_steam", currency_val = 100, currency_id = "gold", money = 0.99f, payment = "steam" };
        // Only this package is on sale, so the request and the purchase id below refer to it.
        SBConfig.Instance.storeConfig.currency_packages = new[] { package };
        var player = new PlayerRecord(true) { accountId = new GeneralID(1, 2), peerId = new PeerId(7) };

        // The server's side, built as GameServer.Init builds it: Steam's purchase is not opened
        // on this server, so the purchase ends at once and nothing is left open to finish.
        var payments = new PaymentServer(server, PaymentPlugins.Create(server));
        // The request comes back already faulted, with a PaymentException as its fault.
        var purchase = payments.Request(player, package, null);
        Assert.True(purchase.IsFaulted);
        Assert.IsType<PaymentException>(purchase.Fault);
        var finish = payments.Process("gold_100_steam-1", player.accountId, new JsonData(), null);
        Assert.True(finish.IsFaulted);

        // The client's side: Steam never authorizes the purchase, so it never completes.
        var client = new PaymentClient(null, PaymentPlugins.Create(server));
        var pay = client.Request("gold_100_steam-1", "steam", player.accountId, package.id, null);
        // Five frames give anything queued for the frame loop time to run before the assert.
        for (int i = 0; i < 5; i++)
            FrameLoop.Frame();
        Assert.False(pay.IsCompleted);
        Object.Destroy(server.gameObject);
        FrameLoop.Frame();
    }

    /// <summary>
    /// A player record that owns one plane, built with a set amount of gold and a set number of
    /// cargo slots, and returns that plane as its current plane so whatever reads the current plane
    /// sees this one.
    /// </summary>
    class Trader : PlayerRecord
    {
        readonly PlaneRecord plane;

        public Trader(ulong id, int gold, int cargoCapacity) : base(true)
        {
            accountId = new GeneralID(1, id);
            playerData = new PlayerData();
            playerData.SetCurrency("gold", gold);
            plane = new PlaneRecord(accountId);
            plane.stdInv = new Inventory.StandardInventory(accountId, "plane-" + id, cargoCapacity, Inventory.InventoryOwner.Plane);
        }

        public override PlaneRecord currentPlaneRecord { get { return plane; } }

        /// <summary>
        /// Creates an item from its definition with the id itemId-slot, puts it into that cargo
        /// slot and returns it for use in an offer; the same item loaded into two slots gets two
        /// distinct ids.
        /// </summary>
        public InventoryItem Load(string itemId, int slot)
        {
            var item = new InventoryItem(InventoryId.Create(itemId + "-" + slot), GameBase.GetItem(itemId));
            plane.stdInv.Add(item, new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, slot));
            return item;
        }
    }

    [Fact]
    public void SecureTradeOfferRules()
    {
        ConfigLoadingTests.LoadShippedConfig();
        var seller = new Trader(1, 50, 4);
        // The buyer has 100 gold and two cargo slots, one of which the energy cell below fills.
        var buyer = new Trader(2, 100, 2);
        var kit = seller.Load("repair_kit", 0);
        var questItem = seller.Load("drone_part", 1);
        buyer.Load("energy_cell", 0);

        // A split fee of 11 in the main currency; the initiator's part offers the seller's repair
        // kit and the target's part offers 89 gold.
        var offer = new OfferComplete { Fee = FeeMode.SPLIT, FeeCurrency = FeeCurrencyMode.MAIN, FeeCurrencyVal = 11 };
        offer.Initiator = new OfferPart { PlayerShortId = 10, Items = new List<InventoryItem> { kit } };
        offer.Target = new OfferPart { PlayerShortId = 20, CurrencyKey = "gold", CurrencyVal = 89 };
        Manager.FulfilResult result;

        // Each side pays its share of the fee (6 and 5 of 11) on top of what it offers.
        Assert.True(Manager.CanFulfilOffer(seller, true, offer, out result));
        Assert.True(Manager.CanFulfilOffer(buyer, false, offer, out result));
        // At 96 gold the buyer's total passes 100 whichever share it pays: 96 plus 5 is 101, where
        // 89 plus 5 or 6 stayed within 100.
        offer.Target.CurrencyVal = 96;
        Assert.False(Manager.CanFulfilOffer(buyer, false, offer, out result));
        Assert.Equal(Manager.FulfilResult.NOT_ENOUGH_CURRENCY, result);
        offer.Target.CurrencyVal = -1;
        Assert.False(Manager.CanFulfilOffer(buyer, false, offer, out result));
        Assert.Equal(Manager.FulfilResult.NEGATIVE_CURRENCY_VALUE, result);
        offer.Target.CurrencyVal = 0;

        // Same definition, but an id that the seller's inventory does not hold.
        offer.Initiator.Items.Add(new InventoryItem(InventoryId.Create("other"), GameBase.GetItem("repair_kit")));
        Assert.False(Manager.CanFulfilOffer(seller, true, offer, out result));
        Assert.Equal(Manager.FulfilResult.INVALID_ITEM, result);
        // The very same item now appears twice in one offer.
        offer.Initiator.Items[1] = kit;
        Assert.False(Manager.CanFulfilOffer(seller, true, offer, out result));
        Assert.Equal(Manager.FulfilResult.DUPLICATE_ITEM, result);
        offer.Initiator.Items[1] = questItem;
        Assert.False(Manager.CanFulfilOffer(seller, true, offer, out result));
        Assert.Equal(Manager.FulfilResult.UNTRADABLE_ITEM, result);
        // The buyer's one free cargo slot takes one item, not two.
        offer.Initiator.Items.RemoveAt(1);
        // A second repair kit from cargo slot 2, so two items now go to the buyer, who has room
        // for one.
        offer.Initiator.Items.Add(seller.Load("repair_kit", 2));
        Assert.True(Manager.CanFulfilOffer(seller, true, offer, out result));
        Assert.False(Manager.CanFulfilOffer(buyer, false, offer, out result));
        Assert.Equal(Manager.FulfilResult.NOT_ENOUGH_CARGO_SPACE, result);

        offer.Target.PlayerShortId = 10;
        Assert.False(Manager.CanFulfilOffer(seller, true, offer, out result));
        Assert.Equal(Manager.FulfilResult.SELF_TRADE_NOT_ALLOWED, result);
    }
}
