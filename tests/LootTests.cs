/*
 * Each test gets a fresh in-process server with one registered player. That player owns a
 * four-slot storage inventory and one biplane made by a real create-character request. Requests go
 * through Receive, and inventory requests are sent with isCall set. The assertions then read the
 * plane's inventory, the storage, currencies, buffs and pilot skills directly. Dispose shuts the
 * harness down before the account service it was given.
 */
using System;
using System.Linq;
using Inventory;
using UnityEngine;
using Xunit;

// Loot, inventory, item actions, buffs and skills: a server in this process gets the player's
// messages as its peer hands them on (GeneratedDispatcher), sent in the client's own form (Pack_).
public class LootTests : IDisposable
{
    /// <summary>
    /// Built before the harness, which takes it in the constructor, and disposed after it.
    /// </summary>
    readonly AlleraServer.AccountService accounts = new AlleraServer.AccountService(0, "test-key");
    readonly InProcessServer harness;
    readonly GameServer server;
    readonly Copper.PeerId pid = new Copper.PeerId(5);
    readonly PlayerRecord player;
    readonly PlaneRecord plane;

    /// <summary>A player who flies a new biplane (its starting gun equipped, its cargo empty).</summary>
    public LootTests()
    {
        harness = new InProcessServer(null, accounts);
        server = harness.Game;
        // Turns off the GameClient in the server's hierarchy.
        server.transform.root.GetComponentInChildren<GameClient>().enabled = false;
        FrameLoop.Frame();

        server.PlayerDir.RegisterPlayer(pid);
        player = server.PlayerDir.GetPlayerRecord(pid);
        var accountId = GeneralID.FromBase64("AgwWZKO20TZqKMrdIdd8GA");
        player.playerData = new PlayerData { accountId = accountId, playerName = "Ace", pilot = new Pilot(accountId, true, false) };
        player.playerData.storageInv = new StandardInventory(accountId, "storage", 4, InventoryOwner.Storage);
        player.playerData.storageCharacterId = "storage";
        player.playerData.unlocks.Add("unlock_biplane");
        Persist.UpdatePlayerDataByAccountItems(player.playerData);
        player.playerData.pilot.UpdateAfterPersisting(player.playerData);
        // Single throws unless the request made exactly one plane, which the tests then use.
        Receive(GeneratedDispatcher.Pack_ServerRequestCreateCharacter("biplane", "default"));
        plane = player.playerData.planes.Single();
        player.activeCharacterId = plane.characterId;
    }

    public void Dispose()
    {
        harness.Dispose();
        accounts.Dispose();
    }

    /// <summary>The player's message, as the server's peer hands it on.</summary>
    void Receive(Copper.PackedMessage message, bool isCall = false)
    {
        harness.Send(player, message, isCall);
    }

    /// <summary>A loot bag of the item, dropped in the world.</summary>
    int DropBag(InventoryItem item)
    {
        // The bag belongs to the server's local peer; its shortId is what the pickup request
        // names.
        var bag = server.EntHand.CreateEntity("LootBag", Vector3.zero, 0f, 0f, server.LocalPeer.Id, Team.playerTeam,
            EntityHandler.NO_UNIT_REF, null, LootBagScript.GenerateEntOptions(item, 30f));
        return bag.GetComponent<LootBagScript>().shortId;
    }

    static InventoryPosition Cargo(int index)
    {
        return new InventoryPosition(InventoryLocation.Cargo, index);
    }

    [Fact]
    public void AnItemPickedUpFromABagGoesIntoTheCargoUnlessItIsFull()
    {
        var gun = new InventoryItem("gun_twin", InventoryId.Create("twin-1"));
        int bag = DropBag(gun);
        Receive(GeneratedDispatcher.Pack_ServerRequestAddInventoryItem(pid, gun.id, Vector3.one, bag));
        Assert.Equal("gun_twin", plane.stdInv.Get(Cargo(0)).defId);
        // After pickup the item no longer counts as being in the world.
        Assert.False(server.IsItemAlreadyInWorld(gun));
        // it is gone from the bag
        Receive(GeneratedDispatcher.Pack_ServerRequestAddInventoryItem(pid, gun.id, Vector3.one, bag));
        // Repeating the pickup changes nothing, because the bag is empty.
        Assert.Equal(1, plane.stdInv.CargoUsedCount);

        // Fills slots 1 to capacity minus one, so with the gun in slot 0 the cargo is full.
        for (int i = 1; i < plane.stdInv.CargoCapacity; i++)
            plane.stdInv.Add(new InventoryItem("repair_kit", InventoryId.Create("kit-" + i)), Cargo(i));
        var another = new InventoryItem("gun_twin", InventoryId.Create("twin-2"));
        bag = DropBag(another);
        Receive(GeneratedDispatcher.Pack_ServerRequestAddInventoryItem(pid, another.id, Vector3.one, bag));
        // no room: it stays in the bag
        Assert.DoesNotContain(another, plane.stdInv.Cargo);
        // A refused pickup leaves the item in the world.
        Assert.True(server.IsItemAlreadyInWorld(another));
    }

    [Fact]
    public void PickedUpItemsAreSortedEquippedAndMovedByTheServersRules()
    {
        plane.stdInv.Add(new InventoryItem("rocket_pod", InventoryId.Create("pod")), Cargo(0));
        var gun = new InventoryItem("gun_twin", InventoryId.Create("twin"));
        plane.stdInv.Add(gun, Cargo(3));

        // Sorting by tier moves the gun from slot 3 to slot 0, ahead of the rocket pod, which ends
        // up in slot 1.
        Receive(GeneratedDispatcher.Pack_ServerInvApplySort(plane.characterId, (int)InventorySortType.Tier), true);
        Assert.Same(gun, plane.stdInv.Get(Cargo(0)));

        // a rocket pod is no main gun
        var mainGun = new InventoryPosition(EquipmentSlot.MainGun);
        Receive(GeneratedDispatcher.Pack_ServerInvSwapItems(plane.characterId, Cargo(1), plane.characterId, mainGun), true);
        // The refused swap leaves the starting pea gun equipped.
        Assert.Equal("gun_pea", plane.stdInv.Get(mainGun).defId);
        Receive(GeneratedDispatcher.Pack_ServerInvSwapItems(plane.characterId, Cargo(0), plane.characterId, mainGun), true);
        Assert.Same(gun, plane.stdInv.Get(mainGun));
        // Swapping puts the equipped pea gun into the slot the new gun came from.
        Assert.Equal("gun_pea", plane.stdInv.Get(Cargo(0)).defId);

        // into an empty slot of the storage, and on to the plane's cargo
        Receive(GeneratedDispatcher.Pack_ServerInvSwapItems(plane.characterId, Cargo(0), "storage", Cargo(2)), true);
        // The swap crossed inventories, so the pea gun is read from the storage.
        var pea = player.playerData.storageInv.Get(Cargo(2));
        Assert.Equal("gun_pea", pea.defId);
        Assert.True(plane.stdInv.IsEmpty(Cargo(0)));
        // A direct server call rather than a message, moving the item back into the plane's cargo.
        server.ServerMoveItemFromInventoryToCargo(player, player.playerData.storageInv, pea, player, plane.stdInv, "move");
        Assert.Same(pea, plane.stdInv.Get(Cargo(0)));
        Assert.Equal(0, player.playerData.storageInv.CargoUsedCount);
    }

    [Fact]
    public void UsingItemsGivesTheirCurrencyAndBuffAndUsesThemUp()
    {
        plane.stdInv.Add(new InventoryItem("coin_pouch", InventoryId.Create("coins")), Cargo(0));
        plane.stdInv.Add(new InventoryItem("armor_tonic", InventoryId.Create("tonic")), Cargo(1));
        plane.stdInv.Add(new InventoryItem("gun_twin", InventoryId.Create("twin")), Cargo(2));

        Receive(GeneratedDispatcher.Pack_ServerInvConsumeItem(plane.characterId, Cargo(0)), true);
        Receive(GeneratedDispatcher.Pack_ServerInvConsumeItem(plane.characterId, Cargo(1)), true);
        // One coin pouch yields 25 gold, and the tonic applies one "armored" buff.
        Assert.Equal(25, player.playerData.GetCurrency("gold"));
        Assert.Equal(1, player.buffs.GetBuffOrTagCount("armored"));
        Assert.True(plane.stdInv.IsEmpty(Cargo(0)) && plane.stdInv.IsEmpty(Cargo(1)));

        // a gun is not used up
        Receive(GeneratedDispatcher.Pack_ServerInvConsumeItem(plane.characterId, Cargo(2)), true);
        // Consuming a gun leaves it in place.
        Assert.Equal("gun_twin", plane.stdInv.Get(Cargo(2)).defId);

        // the buff runs out
        Assert.True(player.buffs.Update(DateTime.UtcNow.AddMinutes(6)));
        // Six minutes on, the buff has expired and none are left.
        Assert.Equal(0, player.buffs.Count);
    }

    [Fact]
    public void APilotLearnsTheSkillsItsPointsPayForAndChangesItsLoadout()
    {
        var pilot = player.playerData.pilot;
        // Level 2 pays for exactly one point, as the refused requests below show.
        pilot.SetLevel(2);
        Receive(GeneratedDispatcher.Pack_ServerRequestSkillChange("thick_hide", 1, 0f, 0f));
        Assert.Equal(1, pilot.skills["thick_hide"]);

        // one point, spent
        Receive(GeneratedDispatcher.Pack_ServerRequestSkillChange("heavy_plating", 1, 0f, 0f));
        Receive(GeneratedDispatcher.Pack_ServerRequestSkillChange("thick_hide", 2, 0f, 0f));
        Assert.Equal(1, pilot.skills["thick_hide"]);
        Assert.False(pilot.skills.ContainsKey("heavy_plating"));

        Receive(GeneratedDispatcher.Pack_ServerRequestSkillLoadoutChange(1, 0f, 0f));
        Assert.Equal(1, pilot.skillLoadoutIndex);
        // Loadout 1 starts with no skills.
        Assert.Empty(pilot.skills);
        Receive(GeneratedDispatcher.Pack_ServerRequestSkillLoadoutChange(0, 0f, 0f));
        Receive(GeneratedDispatcher.Pack_ServerRequestSkillLoadoutWipe(0, 0f, 0f));
        // Wiping loadout 0 removes the thick_hide point learned in it.
        Assert.Empty(pilot.skills);
    }
}
