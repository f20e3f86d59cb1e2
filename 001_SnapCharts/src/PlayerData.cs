/*
 * Holds one account's lasting state: identity, currencies, unlocks, quests, planes, the storage
 * inventory, friends and slot counts. Plane records sit in a list and are found by character id
 * with a linear scan. The nested StorablePlayer and StorableStorage, created in the constructor
 * over this same object, expose the player and storage characters through IStorableCharacter and
 * read and write its fields against Allera.Character records, as PlaneRecord does for each plane.
 * Currencies and slot counts are ObscuredInt values, turned into plain ints at the accessors and
 * on save.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Allera;
using Backend;
using VeldeNia.Common;
using CodeStage.AntiCheat.ObscuredTypes;
using LitJson;
using static Pilot;


// PlayerData stores the data in PlayerRecord which should either persist to the database or to the client.
public class PlayerData : IPlayerData
{
  /// <summary>
  /// Both adapters hold a reference to this object, so their LoadFrom writes straight into its
  /// fields.
  /// </summary>
  public StorablePlayer storablePlayer;
  public StorableStorage storableStorage;

  public GeneralID accountId;
  public string playerName;
  public string email;
  public string activeQuestId;
  public DateTime lastDescribed;
  public int planeXpAdditionalPercentage;
  public int planeXpAdditionalPercentageUntil;
  public Pilot pilot;

  public string[] lastServerIDs;

  public int lastSnapshotTime;
  
  public string steamId;

  // ----- Characters
  public string playerCharacterId;

  /// <summary>
  /// GetInvAndStorableCharacter and SetInv test this id before the planes, so a plane with the same
  /// id would never be reached.
  /// </summary>
  public string storageCharacterId;

  public Inventory.StandardInventory storageInv;
  public List<string> unlocks = new List<string>();
  public Dictionary<string, int> highestLevels = new Dictionary<string, int>();
  /// <summary>
  /// Order is kept: SetPlaneRecord replaces in place, and each lookup or removal stops at the first
  /// plane with a matching character id.
  /// </summary>
  public List<PlaneRecord> planes = new List<PlaneRecord>(2);

  // Storage related.
  public bool isUsingSharedCargo;

  public bool isVIP;
  public bool isSpawningUnit;

  /// <summary>
  /// StorablePlayer saves and loads these quest tables, the notice acceptances and friends through
  /// its static serializers.
  /// </summary>
  public Dictionary<string, PlayerQuestData> currentQuests = new Dictionary<string, PlayerQuestData>();
  public Dictionary<string, PlayerPreviousQuestData> prevQuests = new Dictionary<string, PlayerPreviousQuestData>();
  /// <summary>
  /// Saved as JSON by StorablePlayer; a stored entry replaces the whole dictionary on load.
  /// </summary>
  public Dictionary<string, int> lootReceivedCount = new Dictionary<string, int>();
  public Dictionary<string, LegalNoticeAcceptance> legalNoticeAcceptances = new Dictionary<string, LegalNoticeAcceptance>();
  /// <summary>
  /// Counted by tag in CountNonStandartItems, with the tag as the key.
  /// </summary>
  public Dictionary<string, int> accumulatedItems = new Dictionary<string, int>();
  public List<Allera.Item> nonStandartItems = new List<Allera.Item>();

  public BuffList buffs = new BuffList(null);

  public ObscuredInt numHangarSlots = 1;
  public ObscuredInt numAdditionalStorageSlots = 0;
  public ObscuredInt numAdditionalInventorySlots = 0;
  public ObscuredInt numSkillLoadoutSlots = 1;

  public PermissionsCache permissions = new PermissionsCache();

  public List<string> finishedDungeonTypes = new List<string>();

  // What other accounts are to the player (friend, muted, blocked).
  public FriendData friends = new FriendData();

  /// <summary>
  /// Reached through GetCurrency and SetCurrency, which convert between ObscuredInt and int.
  /// </summary>
  public Dictionary<string, ObscuredInt> currencies = new Dictionary<string, ObscuredInt>();

  public PlayerData() {
    storableStorage = new StorableStorage(this);
    storablePlayer = new StorablePlayer(this);
  }

  public bool hasFinishedAnyTutorial {
    get {
      // True when any finished dungeon type contains "Tutorial", compared case-sensitively; null
      // entries are skipped.
      return finishedDungeonTypes.Any(it => it != null && it.Contains("Tutorial"));
    }
  }

  public override string ToString() {
    return string.Format("PlayerData({0}, {1}, {2})", accountId, playerName, unlocks.Count);
  }

  /// <summary>
  /// An id with no entry reads as 0.
  /// </summary>
  public int GetCurrency(string id) { return (int)currencies.GetDefault(id, 0); }

  public void SetCurrency(string id, int val) { currencies[id] = (ObscuredInt)val; }

  /// <summary>
  /// Read, add, write with no clamping: 5 with inc -8 stores -3.
  /// </summary>
  public void IncCurrency(string id, int inc) { SetCurrency(id, GetCurrency(id) + inc); }

  public bool HasUnlockedQuickChatConfig(QuickChatConfig config) {
    // Null unlocks or config give false; a config with no unlock item is open to everyone.
    if (unlocks == null || config == null) return false;
    return string.IsNullOrEmpty(config.unlock_item_id) || unlocks.Contains(config.unlock_item_id);
  }

  public bool HasUnlockedPlane(PlayerClassConfig config) {
    // Needs the unlock item in the list; unlike variants, an empty unlock id is not treated as
    // unlocked.
    return unlocks.Contains(config.unlockItemId);
  }

  public bool HasUnlockedAlternativeEquipmentSlots() {
    return unlocks.Contains("alt_equip_slots");
  }

  public bool HasUnlockedVariant(VariantConfig config) {
    // A variant with no unlock item is always available.
    return string.IsNullOrEmpty(config.unlockItemId) || unlocks.Contains(config.unlockItemId);
  }

  public PlaneRecord GetPlaneRecord(string characterId) {
    for (int i = 0; i < planes.Count; ++i)
    {
      if (planes[i].characterId == characterId)
        return planes[i];
    }
    return null;
  }

  public bool RemovePlaneRecord(string characterId) {
    for (int i = 0; i < planes.Count; i++)
    {
      if (planes[i].characterId == characterId)
      {
        planes.RemoveAt(i);
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Replaces the first plane with the given id in place, else appends; the new record's own
  /// characterId is not checked against the argument.
  /// </summary>
  public void SetPlaneRecord(string characterId, PlaneRecord plane) {
    for (int i = 0; i < planes.Count; ++i)
    {
      if (planes[i].characterId == characterId)
      {
        planes[i] = plane;
        return;
      }
    }

    planes.Add(plane);
  }

  public Tup<Inventory.StandardInventory, IStorableCharacter> GetInvAndStorableCharacter(string characterId) {
    // The storage character is checked first; an unknown id returns a pair of nulls.
    if (characterId == storageCharacterId) return new Tup<Inventory.StandardInventory, IStorableCharacter>(storageInv, storableStorage);
    for (int i = 0; i < planes.Count; ++i) {
      if (planes[i].characterId == characterId) return new Tup<Inventory.StandardInventory, IStorableCharacter>(planes[i].stdInv, planes[i]);
    }

    return new Tup<Inventory.StandardInventory, IStorableCharacter>(null, null);
  }

  public void SetInv(string characterId, Inventory.StandardInventory stdInv) {
    // The storage inventory is replaced by the object passed in.
    if (characterId == storageCharacterId) {
      storageInv = stdInv;
      return;
    }

    for (int i = 0; i < planes.Count; ++i) {
      var plane = planes[i];
      if (plane.characterId == characterId) {
        // A plane keeps its own inventory object and copies the contents in, so its stdInv must
        // already exist; an unknown id is ignored.
        plane.stdInv.CloneFrom(stdInv);
        return;
      }
    }
  }

  public bool HasFinishedDungeon(string name) {
    return finishedDungeonTypes.Contains(name);
  }

  public int GetHighestLevelReached(string planeClass) {
    // A missing table or class counts as level 0.
    return (highestLevels != null) ? highestLevels.GetDefault(planeClass, 0) : 0;
  }

  public int GetHighestLevelReached() {
    // Highest level across all classes, 0 when the table is empty.
    int highestLevel = 0;
    foreach (var pair in highestLevels) {
      var level = pair.Value;
      if (highestLevel < level) highestLevel = level;
    }
    return highestLevel;
  }

	public int GetNumSkillLoadoutSlots() {
    return numSkillLoadoutSlots;
  }

  public int CountNonStandartItems(string tag) {
    int result = 0;
    // Adds items carrying the tag to the accumulated count stored under that tag: two tagged items
    // plus accumulatedItems["x"] = 3 give 5 for "x".
    if (nonStandartItems != null) result += nonStandartItems.Count(item => item.HasTag(tag));
    if (accumulatedItems != null) result += accumulatedItems.GetDefault(tag, 0);
    return result;
  }

  /// <summary>
  /// Exposes the player character; its id and account come from the owning PlayerData, and it
  /// reports dirty while a unit is spawning.
  /// </summary>
  public class StorablePlayer : IStorableCharacter {
    private PlayerData playerData;
    public StorablePlayer(PlayerData playerData) { this.playerData = playerData; }

    #region IStorableCharacter implemenation
    public string CharacterId {
      get { return playerData.playerCharacterId; }
      set { playerData.playerCharacterId = value; }
    }

    public GeneralID AccountId {
      get { return playerData.accountId; }
    }

    public bool IsDirty {
      get { return playerData.isSpawningUnit; }
    }
    #endregion

    /// <summary>
    /// The player character holds what belongs to the player and to no plane, pilot or storage:
    /// the name, levels, currencies, quests, friends and the loot and dungeon history. Slots, unlocks and
    /// permissions come from the account's items instead.
    /// </summary>
    public void SaveInto(Allera.Character storage) {
      storage.id = playerData.playerCharacterId;
      storage.type = Persist.TAG_PLAYER;
      storage.name = playerData.playerName;
      storage.statistics["planeXpAdditionalPercentage"] = playerData.planeXpAdditionalPercentage;
      storage.statistics["planeXpAdditionalPercentageUntil"] = playerData.planeXpAdditionalPercentageUntil;
      // ObscuredInt values are copied into plain ints so the JSON holds ordinary numbers.
      var currencies = new Dictionary<string, int>();
      foreach (var kp in playerData.currencies) {
        currencies[kp.Key] = kp.Value;
      }
      storage.characterdata["currencies"] = JsonMapper.ToJson(currencies);
      storage.characterdata["highestLevels"] = JsonMapper.ToJson(playerData.highestLevels);
      storage.characterdata["lootReceivedCount"] = JsonMapper.ToJson(playerData.lootReceivedCount);
      storage.characterdata["finishedDungeonTypes"] = JsonMapper.ToJson(playerData.finishedDungeonTypes);
      // Stored as is, so a null quest id is written and, since the key then exists, loads back as
      // null.
      storage.characterdata["activeQuestId"] = playerData.activeQuestId;
      storage.characterdata.SetSerialized("currentQuests", s_questsSerializer, playerData.currentQuests);
      storage.characterdata.SetSerialized("prevQuests", s_prevQuestsSerializer, playerData.prevQuests);
      storage.characterdata.SetSerialized("legalNoticeAcceptances", s_legalNoticesSerializer, playerData.legalNoticeAcceptances);
      storage.characterdata.SetSerialized("friends", s_friendsSerializer, playerData.friends);
    }

    /// <summary>
    /// Values missing from the record keep what the player data has.
    /// </summary>
    public void LoadFrom(Allera.Character storage) {
      playerData.playerCharacterId = storage.id;
      // Only a null name keeps the current one; an empty name is assigned.
      if (storage.name != null) playerData.playerName = storage.name;
      playerData.planeXpAdditionalPercentage = storage.statistics.GetDefault("planeXpAdditionalPercentage", playerData.planeXpAdditionalPercentage);
      playerData.planeXpAdditionalPercentageUntil = storage.statistics.GetDefault("planeXpAdditionalPercentageUntil", playerData.planeXpAdditionalPercentageUntil);
      var data = storage.characterdata;
      string json;
      // A stored currency table replaces the whole set, so currencies missing from it are dropped;
      // with no table, all current currencies stay.
      if (data.TryGetValue("currencies", out json) && json != null) {
        playerData.currencies.Clear();
        foreach (var kp in JsonMapper.ToObject<Dictionary<string, int>>(json)) {
          playerData.SetCurrency(kp.Key, kp.Value);
        }
      }
      // Each stored table or list replaces the current object wholesale rather than merging into
      // it.
      if (data.TryGetValue("highestLevels", out json) && json != null) playerData.highestLevels = JsonMapper.ToObject<Dictionary<string, int>>(json);
      if (data.TryGetValue("lootReceivedCount", out json) && json != null) playerData.lootReceivedCount = JsonMapper.ToObject<Dictionary<string, int>>(json);
      if (data.TryGetValue("finishedDungeonTypes", out json) && json != null) playerData.finishedDungeonTypes = JsonMapper.ToObject<List<string>>(json);
      // The key's presence decides; a stored null clears the active quest.
      if (data.ContainsKey("activeQuestId")) playerData.activeQuestId = data["activeQuestId"];
      // Each serialized field falls back to the current object when the record has no entry.
      playerData.currentQuests = data.GetSerialized("currentQuests", s_questsSerializer, playerData.currentQuests);
      playerData.prevQuests = data.GetSerialized("prevQuests", s_prevQuestsSerializer, playerData.prevQuests);
      playerData.legalNoticeAcceptances = data.GetSerialized("legalNoticeAcceptances", s_legalNoticesSerializer, playerData.legalNoticeAcceptances);
      playerData.friends = data.GetSerialized("friends", s_friendsSerializer, playerData.friends);
    }

    static readonly PlayerQuestsSerializer s_questsSerializer = new PlayerQuestsSerializer();
    static readonly PrevQuestsSerializer s_prevQuestsSerializer = new PrevQuestsSerializer();
    static readonly LegalNoticeAcceptancesSerializer s_legalNoticesSerializer = new LegalNoticeAcceptancesSerializer();
    static readonly FriendDataSerializer s_friendsSerializer = new FriendDataSerializer();
  }

  /// <summary>
  /// Exposes the storage character, which holds only the storage inventory; it never reports dirty.
  /// </summary>
  public class StorableStorage : IStorableCharacter {
    private PlayerData playerData;
    public StorableStorage(PlayerData playerData) { this.playerData = playerData; }

    #region IStorableCharacter implemenation
    public string CharacterId {
      get { return playerData.storageCharacterId; }
      set { playerData.storageCharacterId = value; }
    }

    public GeneralID AccountId {
      get { return playerData.accountId; }
    }

    public bool IsDirty {
      get { return false; }
    }
    #endregion

    public void SaveInto(Allera.Character storage) {
      storage.id = playerData.storageCharacterId;
      storage.type = Persist.TAG_STORAGE;
      // Only id, type and inventory are written; the record's name and statistics are left
      // untouched.
      storage.characterdata.SetSerialized("inventory", s_inventorySerializer, playerData.storageInv);
    }

    /// <summary>
    /// A record without an inventory keeps the storage inventory the player data has.
    /// </summary>
    public void LoadFrom(Allera.Character storage) {
      playerData.storageCharacterId = storage.id;
      playerData.storageInv = storage.characterdata.GetSerialized("inventory", s_inventorySerializer, playerData.storageInv);
    }

    static readonly Inventory.StandardInventorySerializer s_inventorySerializer = new Inventory.StandardInventorySerializer();
  }
}
