/*
 * Serializes a player's whole saved state: account, name, unlocks, highest levels per plane class,
 * quests, legal notices, accumulated items, slot counts, XP bonus, planes, pilot, buffs, storage
 * inventory, finished dungeons, currencies, non-standard items, loot counts, last server ids and
 * snapshot time. Write and Read walk these fields in the same order and hand nested types to the
 * serializer fields, so a change to one must be mirrored in the other. Read checks most collection
 * counts with CheckCount before it allocates. GetSize adds up a size budget from the nested
 * serializers and fixed amounts per field.
 */
using System.Collections.Generic;
using Allera;
using Lidgren.Network;
using CodeStage.AntiCheat.ObscuredTypes;
using Copper;
using LitJson;
using Inventory;
using VeldeNia.Common;

public class PlayerDataSerializer : ICopperSerializer<PlayerData> {

	PlaneRecordSerializer planeRecordSerializer = new PlaneRecordSerializer();
    AlleraItemSerializer alleraItemSerializer = new AlleraItemSerializer();
    StandardInventorySerializer invSerializer = new StandardInventorySerializer();
    PilotSerializer pilotSerializer = new PilotSerializer();
    PlayerQuestsSerializer playerQuestsSerializer = new PlayerQuestsSerializer();
    PrevQuestsSerializer prevQuestsSerializer = new PrevQuestsSerializer();
    LegalNoticeAcceptancesSerializer legalNoticeAcceptancesSerializer = new LegalNoticeAcceptancesSerializer();
    GeneralIDSerializer genIdSerializer = new GeneralIDSerializer();
    BuffListSerializer buffsSerializer = new BuffListSerializer();

    /// <summary>
    /// A count passes only if it is non-negative and no larger than the whole bytes left, since
    /// each element takes at least one byte; e.g. 40 bits left allows at most 5.
    /// </summary>
    private static int CheckCount(NetBuffer buf, int count) {
        if (count < 0 || count > (buf.LengthBits - buf.Position) / 8) {
            throw new NetException("Element count exceeds remaining message data");
        }
        return count;
    }

    #region ICopperSerializer<PlayerData> Members

    public void Write(NetBuffer buf, ref PlayerData pd) {
        genIdSerializer.Write(buf, ref pd.accountId);
        buf.Write(pd.playerName);

        // Collection counts are variable-length ints, so small counts cost one byte.
        buf.WriteVariableInt32(pd.unlocks.Count);
        foreach (string unlock in pd.unlocks) {
            buf.Write(unlock);
        }

        // Highest Levels //
        buf.WriteVariableInt32(pd.highestLevels.Count);
        foreach (var kp in pd.highestLevels) {
            buf.Write(kp.Key);
            buf.Write(kp.Value);
        }
        // Highest Levels done //

        playerQuestsSerializer.Write(buf, ref pd.currentQuests);
        // Previous quests, the active quest id and legal notice acceptances follow in a fixed
        // order that Read repeats.
        prevQuestsSerializer.Write(buf, ref pd.prevQuests);
        buf.Write(pd.activeQuestId);
        legalNoticeAcceptancesSerializer.Write(buf, ref pd.legalNoticeAcceptances);

        StandartSerializer.DictionaryStringInt.Write(buf, ref pd.accumulatedItems);

        // The four slot counts are written in this order and wrapped in ObscuredInt on read.
        buf.WriteVariableInt32(pd.numAdditionalStorageSlots);
        buf.WriteVariableInt32(pd.numAdditionalInventorySlots);
        buf.WriteVariableInt32(pd.numHangarSlots);
        buf.WriteVariableInt32(pd.numSkillLoadoutSlots);

        buf.WriteVariableInt32(pd.planeXpAdditionalPercentage);
        // The expiry is sent only when a bonus is set. Read makes the same test, so the field
        // keeps its default when the percentage is 0.
        if (pd.planeXpAdditionalPercentage != 0) {
            buf.WriteVariableInt32(pd.planeXpAdditionalPercentageUntil);
        }

        // write planes
        buf.WriteVariableInt32(pd.planes.Count);
        foreach (PlaneRecord pr in pd.planes) {
            // A foreach variable cannot be passed by ref, so each record is copied to a local
            // first.
            PlaneRecord tmp = pr;
            planeRecordSerializer.Write(buf, ref tmp);
        }

		pilotSerializer.Write(buf, ref pd.pilot);
        // Buffs go through BuffListSerializer, whose Read drops buffs that have no config.
        buffsSerializer.Write(buf, ref pd.buffs);

        invSerializer.Write(buf, ref pd.storageInv);
        // A null list is written as count 0 and reads back as an empty list, not null.
        buf.WriteVariableInt32(pd.finishedDungeonTypes==null?0:pd.finishedDungeonTypes.Count);
        if (pd.finishedDungeonTypes!=null) {
            foreach (string s in pd.finishedDungeonTypes) {
                buf.Write(s);
            }
        }

        buf.WriteVariableInt32(pd.currencies.Count);
        foreach (var kp in pd.currencies) {
            buf.Write(kp.Key);
            // The value is sent as a 32-bit int and read back with ReadInt32.
            buf.Write((int)kp.Value);
        }
        // Two passes keep the count equal to the number of items actually written. Server-only
        // items are skipped in both passes, so they are never sent.
        if (pd.nonStandartItems != null) {
            int count = 0;
            foreach (var item in pd.nonStandartItems) {
                if (item.IsOnlyOnServer()) continue;
                count++;
            }
            buf.WriteVariableInt32(count);
            foreach (var item in pd.nonStandartItems) {
                if (item.IsOnlyOnServer()) continue;
                Allera.Item item1 = item;
                alleraItemSerializer.Write(buf, ref item1);
            }
        }else {
            buf.WriteVariableInt32(0);
        }
        buf.WriteVariableInt32(pd.lootReceivedCount==null?0:pd.lootReceivedCount.Count);
        if (pd.lootReceivedCount != null) {
            foreach (var kp in pd.lootReceivedCount) {
                buf.Write(kp.Key);
                buf.Write(kp.Value);
            }
        }
        // A null array is sent as count 0 and reads back as an empty array.
        buf.WriteVariableInt32(pd.lastServerIDs==null?0:pd.lastServerIDs.Length);
        if (pd.lastServerIDs != null) {
            foreach (var serverID in pd.lastServerIDs) {
                buf.Write(serverID);
            }
        }
        buf.WriteVariableInt32(pd.lastSnapshotTime);
    }

    public void Read(NetBuffer buf, out PlayerData pd) {
        // Read fills a fresh PlayerData, so any field that is not sent keeps the constructor's
        // value.
        pd = new PlayerData();
        genIdSerializer.Read(buf, out pd.accountId);
        pd.playerName = buf.ReadString();

        int numUnlocks = CheckCount(buf, buf.ReadVariableInt32());
        // Capacity is set from the checked count before adding, so the list does not regrow.
        pd.unlocks.Capacity = numUnlocks;
        for (int i = 0; i < numUnlocks; i++) {
            string unlock = buf.ReadString();
            pd.unlocks.Add(unlock);
        }

        // Highest Levels //
        int highestLevelsCount = buf.ReadVariableInt32();
        for (int i = 0; i < highestLevelsCount; ++i) {
            string planeClass = buf.ReadString();
            int hlev = buf.ReadInt32();
            // Assigning through the indexer lets a repeated plane class keep its last level
            // instead of throwing.
            pd.highestLevels[planeClass] = hlev;
        }
        // Highest Levels done //

        playerQuestsSerializer.Read(buf, out pd.currentQuests);
        prevQuestsSerializer.Read(buf, out pd.prevQuests);
        pd.activeQuestId = buf.ReadString();
        legalNoticeAcceptancesSerializer.Read(buf, out pd.legalNoticeAcceptances);

        StandartSerializer.DictionaryStringInt.Read(buf, out pd.accumulatedItems);

        pd.numAdditionalStorageSlots = (ObscuredInt)buf.ReadVariableInt32();
        pd.numAdditionalInventorySlots = (ObscuredInt)buf.ReadVariableInt32();
        pd.numHangarSlots = (ObscuredInt)buf.ReadVariableInt32();
        pd.numSkillLoadoutSlots = (ObscuredInt)buf.ReadVariableInt32();

        pd.planeXpAdditionalPercentage = buf.ReadVariableInt32();
        if (pd.planeXpAdditionalPercentage != 0) {
            pd.planeXpAdditionalPercentageUntil = buf.ReadVariableInt32();
        }

        // read planes
        int numRecords = CheckCount(buf, buf.ReadVariableInt32());
        pd.planes = new List<PlaneRecord>(numRecords);
        for (int i = 0; i < numRecords; ++i) {
            PlaneRecord pr;
            planeRecordSerializer.Read(buf, out pr);
            pd.planes.Add(pr);
        }

		pilotSerializer.Read(buf, out pd.pilot);
        buffsSerializer.Read(buf, out pd.buffs);

        invSerializer.Read(buf, out pd.storageInv);
        // storageCharacterId is taken from the storage inventory just read, not from the stream.
        pd.storageCharacterId = pd.storageInv.CharacterId;

        int finishedDungeonsCount = CheckCount(buf, buf.ReadVariableInt32());
        // Handles both a null list and one the constructor already made, reusing it after
        // clearing.
        if (pd.finishedDungeonTypes == null) {
            pd.finishedDungeonTypes = new List<string>(finishedDungeonsCount);
        }else {
            pd.finishedDungeonTypes.Clear();
        }
        for (int i=0; i<finishedDungeonsCount; ++i) {
            string dung = buf.ReadString();
            pd.finishedDungeonTypes.Add(dung);
        }
        var currenciesCount = buf.ReadVariableInt32();
        // Currencies are cleared first, and a repeated id keeps the last value.
        pd.currencies.Clear();
        for (int i=0; i<currenciesCount; i++) {
            string currId = buf.ReadString();
            var currValue = buf.ReadInt32();
            pd.currencies[currId] = currValue;
        }
        // Items are read back with no server-only filter, since Write already left those out.
        int nonStandardItemCount = CheckCount(buf, buf.ReadVariableInt32());
        if (pd.nonStandartItems == null) {
            pd.nonStandartItems = new List<Allera.Item>(nonStandardItemCount);
        }else {
            pd.nonStandartItems.Clear();
        }
        for (int i = 0; i < nonStandardItemCount; ++i) {
            Allera.Item item;
            alleraItemSerializer.Read(buf, out item);
            pd.nonStandartItems.Add(item);
        }
        int lootReceivedCount = CheckCount(buf, buf.ReadVariableInt32());
        if (pd.lootReceivedCount == null) {
            pd.lootReceivedCount = new Dictionary<string,int>(lootReceivedCount);
        }else {
            pd.lootReceivedCount.Clear();
        }
        for (int i=0; i<lootReceivedCount; i++) {
            string id = buf.ReadString();
            int count = buf.ReadInt32();
            // Add throws on a repeated loot id, unlike the indexer used for highest levels and
            // currencies.
            pd.lootReceivedCount.Add(id, count);
        }
        var lastServerIDsCount = CheckCount(buf, buf.ReadVariableInt32());
        pd.lastServerIDs = new string[lastServerIDsCount];
        for (int i=0; i<lastServerIDsCount; i++) {
            pd.lastServerIDs[i] = buf.ReadString();
        }
        pd.lastSnapshotTime = buf.ReadVariableInt32();
    }

    public int GetSize(ref PlayerData pd) {
        // Server-only items are left out here, just as in Write.
        int nonStandardItemsSize = 0;
        if (pd.nonStandartItems != null ) {
            foreach (var item in pd.nonStandartItems) {
                if (item.IsOnlyOnServer()) continue;
                Allera.Item item1 = item;
                nonStandardItemsSize += alleraItemSerializer.GetSize(ref item1);
            }
        }
        int planesSize = 0;
        if (pd.planes != null) {
            foreach (PlaneRecord pr in pd.planes) {
                PlaneRecord tmp = pr;
                planesSize += planeRecordSerializer.GetSize(ref tmp);
            }
        }
        // Counts and slots are budgeted at 4 bytes each, each unlock at 21 and each highest-level
        // entry at 20, beside exact sizes from the nested serializers; e.g. 3 unlocks and 2
        // highest levels add 4+63 and 4+40.
        return 16 + // account
            pd.playerName.GetCopperSerializedSize()       // playerName size
            + 4 + pd.unlocks.Count * 21
            + 4 + pd.highestLevels.Count * 20
            + playerQuestsSerializer.GetSize(ref pd.currentQuests)
            + prevQuestsSerializer.GetSize(ref pd.prevQuests)
            + pd.activeQuestId.GetCopperSerializedSize()
               + legalNoticeAcceptancesSerializer.GetSize(ref pd.legalNoticeAcceptances)
            + StandartSerializer.DictionaryStringInt.GetSize(ref pd.accumulatedItems)
            + 4 + 4 + 4 + 4 // slots
            + 4 // planeXpAdditionalPercentage
            + 4 // planeXpAdditionalPercentageUntil
            + 4 // planes count
            + planesSize
			+ pilotSerializer.GetSize(ref pd.pilot)
            + buffsSerializer.GetSize(ref pd.buffs)
            + invSerializer.GetSize(ref pd.storageInv)
            + 1
            + nonStandardItemsSize
            + 4 // nonStandardItems count
            ;
    }

    #endregion
}
