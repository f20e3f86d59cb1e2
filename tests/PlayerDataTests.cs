/*
 * Round-trips the player's storable data through character records: each test fills an object,
 * calls SaveInto on a fresh record, checks the record's id, type or name, then calls LoadFrom on a
 * second object and compares every field. Both tests swap SBConfig.Instance for their own config
 * and put the previous one back in a finally block, since item definitions are read through that
 * shared instance and the assembly runs its tests one at a time. Plane, storage and player are
 * saved into separate records, the last two through the storableStorage and storablePlayer members
 * of one PlayerData.
 */
using System.Collections.Generic;
using Inventory;
using UnityEngine;
using Xunit;

// The player's records as the account service keeps them: each storable character saved into an
// Allera character record and loaded back.
public class PlayerDataTests
{
    /// <summary>
    /// One account id shared by every object built here, so all inventories and records belong to
    /// the same account.
    /// </summary>
    static readonly GeneralID Account = new GeneralID(7, 9);

    [Fact]
    public void PilotSavedIntoACharacterRecordLoadsBackEqual()
    {
        // Kept so the finally block can restore the shared config whatever the assertions do.
        var previous = SBConfig.Instance;
        SBConfig.Instance = new SBConfig();
        try
        {
            var pilot = new Pilot(Account, true, false);
            pilot.characterId = "pilot-1";
            pilot.setLevelWithoutPersisting(6);
            pilot.setXpWithoutPersisting(1234);
            pilot.xpOfLastCurrencyUpdate = 1000;
            pilot.currencyGainedViaXp = 40;
            // Two loadouts with the second one selected, so both the index and the dictionaries'
            // contents have to survive; Assert.Equal compares the lists element by element.
            pilot.skillLoadouts = new List<Dictionary<string, int>>
            {
                new Dictionary<string, int> { { "armor_1", 2 } },
                new Dictionary<string, int> { { "engine_1", 1 }, { "strike_2", 3 } },
            };
            pilot.skillLoadoutIndex = 1;
            pilot.portrait = Portrait.FromString("{\"Base\":3,\"Eye\":7}");

            var record = new Allera.Character();
            // SaveInto takes the record's id from characterId and stamps it with the pilot tag, as
            // the next two asserts check.
            pilot.SaveInto(record);
            Assert.Equal("pilot-1", record.id);
            Assert.Equal(Persist.TAG_PILOT, record.type);

            // A fresh pilot for the same account, so every value checked below has to come from
            // the record.
            var loaded = new Pilot(Account, true, false);
            loaded.LoadFrom(record);
            Assert.Equal("pilot-1", loaded.characterId);
            Assert.Equal(6, loaded.level);
            Assert.Equal(1234, loaded.xp);
            Assert.Equal(1000, (int)loaded.xpOfLastCurrencyUpdate);
            Assert.Equal(40, (int)loaded.currencyGainedViaXp);
            Assert.Equal(pilot.skillLoadouts, loaded.skillLoadouts);
            Assert.Equal(1, loaded.skillLoadoutIndex);
            // Portraits are compared by their serialized strings, not by reference.
            Assert.Equal(pilot.portrait.Serialize(), loaded.portrait.Serialize());

            // A record that lacks a value leaves what the pilot has.
            var partial = new Allera.Character { id = "pilot-1" };
            // Only the xp statistic is set: loading must change XP to 5 while level 6, the two
            // loadouts and the portrait stay from the earlier load.
            partial.statistics["xp"] = 5;
            loaded.LoadFrom(partial);
            Assert.Equal(5, loaded.xp);
            Assert.Equal(6, loaded.level);
            Assert.Equal(2, loaded.skillLoadouts.Count);
            Assert.NotNull(loaded.portrait);
        }
        finally
        {
            SBConfig.Instance = previous;
        }
    }

    [Fact]
    public void PlaneStorageAndPlayerSavedIntoCharacterRecordsLoadBackEqual()
    {
        var previous = SBConfig.Instance;
        // A config whose GetPlayerClassConfig answers any id, so a lookup of the class biplane
        // finds a class.
        SBConfig.Instance = new PlaneClassesConfig();
        try
        {
            // Three item definitions added to the config's item dictionary: both guns fit the main
            // gun slot and the repair kit is a one-use health item, so every item the inventories
            // below hold can be looked up by its id.
            var items = SBConfig.Instance.GetAllItems();
            items["gun_pea"] = new ItemConfig { id = "gun_pea", slot = EquipmentSlot.MainGun };
            items["gun_twin"] = new ItemConfig { id = "gun_twin", slot = EquipmentSlot.MainGun };
            items["repair_kit"] = new ItemConfig { id = "repair_kit", slot = EquipmentSlot.Health, uses = 1 };
            // Runs inside the try so the swapped config stays in place for the whole round trip.
            SavesAndLoadsPlaneStorageAndPlayer();
        }
        finally
        {
            SBConfig.Instance = previous;
        }
    }

    /// <summary>
    /// Builds a plane, then a PlayerData, saves each into its own record and loads it into a fresh
    /// object, checking every field on the way back.
    /// </summary>
    static void SavesAndLoadsPlaneStorageAndPlayer()
    {

        // The plane: class and variant in the record's name, level, XP, decoration and inventory.
        var plane = new PlaneRecord(Account);
        plane.characterId = "plane-1";
        plane.planeClass = "biplane";
        plane.planeVariant = "crimson";
        plane.level = 4;
        plane.XP = 321;
        plane.decoration = new Decoration { color1 = new Color32(176, 32, 32, 255), livery = "stripes" };
        // Six cargo slots; the loaded plane must report the same capacity.
        plane.stdInv = new StandardInventory(Account, "plane-1", 6, InventoryOwner.Plane);
        plane.stdInv.Add(new InventoryItem("gun_pea", InventoryId.Create("item-a")), new InventoryPosition(EquipmentSlot.MainGun));
        // The kit carries 2 uses though its definition says 1, and sits in cargo slot 3, so both
        // the stored count and the position must survive.
        plane.stdInv.Add(new InventoryItem("repair_kit", InventoryId.Create("item-b"), 2), new InventoryPosition(InventoryLocation.Cargo, 3));

        var planeRecord = new Allera.Character();
        plane.SaveInto(planeRecord);
        // The record's name joins class and variant with "_v_": biplane and crimson give
        // biplane_v_crimson, and loading splits it back into the two fields.
        Assert.Equal("biplane_v_crimson", planeRecord.name);
        Assert.Equal(Persist.TAG_PLANE, planeRecord.type);

        var loadedPlane = new PlaneRecord(Account);
        loadedPlane.LoadFrom(planeRecord);
        Assert.Equal("plane-1", loadedPlane.characterId);
        Assert.Equal("biplane", loadedPlane.planeClass);
        Assert.Equal("crimson", loadedPlane.planeVariant);
        Assert.Equal(4, loadedPlane.level);
        Assert.Equal(321, loadedPlane.XP);
        // Decoration is compared by value, so its color and its livery both have to come back.
        Assert.Equal(plane.decoration, loadedPlane.decoration);
        Assert.Equal(6, loadedPlane.stdInv.CargoCapacity);
        Assert.Equal("item-a", loadedPlane.stdInv.Get(new InventoryPosition(EquipmentSlot.MainGun)).id.ToString());
        var kit = loadedPlane.stdInv.Get(new InventoryPosition(InventoryLocation.Cargo, 3));
        Assert.Equal("repair_kit", kit.defId);
        Assert.Equal(2, kit.uses);

        // The storage character holds the storage inventory; the player character the rest.
        var data = new PlayerData();
        // The account id is set before anything else, on the saving side and the loading side
        // alike.
        data.accountId = Account;
        data.storageCharacterId = "storage-1";
        data.storageInv = new StandardInventory(Account, "storage-1", 10, InventoryOwner.Storage);
        data.storageInv.Add(new InventoryItem("gun_twin", InventoryId.Create("item-c")), new InventoryPosition(InventoryLocation.Cargo, 9));
        data.playerCharacterId = "player-1";
        data.playerName = "Ace";
        data.highestLevels["biplane"] = 4;
        data.SetCurrency("gold", 250);
        data.lootReceivedCount["drone_part"] = 3;
        data.finishedDungeonTypes.Add("DungeonTutorialWalker");
        data.activeQuestId = "drone_patrol";
        data.planeXpAdditionalPercentage = 50;
        data.planeXpAdditionalPercentageUntil = 1700000000;

        // Storage and player go into separate records, each stamped with its own type tag.
        var storageRecord = new Allera.Character();
        var playerRecord = new Allera.Character();
        data.storableStorage.SaveInto(storageRecord);
        data.storablePlayer.SaveInto(playerRecord);
        Assert.Equal(Persist.TAG_STORAGE, storageRecord.type);
        Assert.Equal(Persist.TAG_PLAYER, playerRecord.type);

        // The loaded data gets the same account id before its two loads, so only the records
        // supply the rest.
        var loaded = new PlayerData();
        loaded.accountId = Account;
        loaded.storableStorage.LoadFrom(storageRecord);
        loaded.storablePlayer.LoadFrom(playerRecord);
        Assert.Equal("storage-1", loaded.storageCharacterId);
        Assert.Equal("gun_twin", loaded.storageInv.Get(new InventoryPosition(InventoryLocation.Cargo, 9)).defId);
        Assert.Equal("player-1", loaded.playerCharacterId);
        Assert.Equal("Ace", loaded.playerName);
        Assert.Equal(4, loaded.GetHighestLevelReached("biplane"));
        Assert.Equal(250, loaded.GetCurrency("gold"));
        Assert.Equal(3, loaded.lootReceivedCount["drone_part"]);
        Assert.True(loaded.HasFinishedDungeon("DungeonTutorialWalker"));
        Assert.Equal("drone_patrol", loaded.activeQuestId);
        Assert.Equal(50, loaded.planeXpAdditionalPercentage);
        Assert.Equal(1700000000, loaded.planeXpAdditionalPercentageUntil);
    }

    /// <summary>
    /// Knows every plane class by its id, as the shipped playerclasses document would.
    /// </summary>
    class PlaneClassesConfig : SBConfig
    {
        /// <summary>
        /// Returns a new class config carrying the requested id, whatever the id.
        /// </summary>
        public override PlayerClassConfig GetPlayerClassConfig(string id)
        {
            return new PlayerClassConfig { id = id };
        }
    }
}
