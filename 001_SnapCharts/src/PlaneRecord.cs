/*
 * Holds one plane's class, variant, level, XP, decoration and inventory, and maps them to and from
 * a stored Allera.Character record. Setting planeClass also looks up and caches that class's
 * config, which playerClassConfig then returns. SaveInto writes the name as the class, "_v_" and
 * the variant, and LoadFrom splits it back through ParsePlaneClassAndVariant, so the two must
 * agree on that format. FillUpIfNecessary gives the decoration any missing colors, picked from the
 * configured palette with a generator seeded from the account.
 */
using System.Linq;
using Smooth.Algebraics;
using Allera;
using VeldeNia.Common;
using Backend;
using static Pilot;

public class PlaneRecord : IStorableCharacter, IPlaneRecord {
  public string characterId;

  private GeneralID accountId;
  private string _planeClass;
  private PlayerClassConfig _playerClassConfig;
  public string planeVariant;
  private int _level = 1;
  public int XP;

  public Decoration decoration;
  public Inventory.StandardInventory stdInv;
  public Inventory.StandardInventory shadowInv;

  public string planeClass {
    get { return _planeClass; }
    set { 
      _planeClass = value; 
      // Keeps the cached config in step with the class; a null class clears the cache without a
      // lookup.
      _playerClassConfig = _planeClass == null ? null : SBConfig.Instance.GetPlayerClassConfig(_planeClass);
    }
  }

  public PlayerClassConfig playerClassConfig {
    get { return _playerClassConfig; }
  }

  public int level {
    get { return _level; }
    set { _level = value; }
  }

  /// <summary>
  /// Derives the tier from the current level through PlayerRecord.PlayerPlaneTierByLevel and the
  /// configured tier table.
  /// </summary>
  public int GetTier() {
    return PlayerRecord.PlayerPlaneTierByLevel(level);
  }

  public PlaneRecord(GeneralID accountId) {
    this.accountId = accountId;
  }

  // Adapter method.
  // Notice how it can't handle custom planes.
  public static Tuple<string, string> ParsePlaneClassAndVariant(string characterName) {
    // Special name mapped directly: "gold_assault" gives class "assault" and variant "gold",
    // before any other rule is tried.
    if (characterName == "gold_assault")
      return Tuple.Create("assault", "gold");

    // Names written by SaveInto take this branch: "assault_v_red" splits at the first "_v_" into
    // ("assault", "red"), so a variant that itself contains "_v_" stays whole.
    if (characterName.Contains("_v_")) {
      var split = characterName.IndexOf("_v_");
      var planeClassId = characterName.Substring(0, split);
      var variant = characterName.Substring(split + "_v_".Length);
      return Tuple.Create(planeClassId, variant);
    }

    // A bare name is read as a class id with that class's default variant; an unknown id gives a
    // pair of nulls, which LoadFrom assigns and so clears class and variant.
    var config = SBConfig.Instance.GetPlayerClassConfig(characterName);
    return config == null ? Tuple.Create<string,string>(null,null) : Tuple.Create(config.id, config.GetDefaultVariant().id); 
  }

  public override string ToString() {
    return string.Format("PlaneRecord({0}, {1}, {2}, {3}, {4}, {5})", characterId, planeClass, planeVariant, level, XP, stdInv);
  }

  #region IStorableCharacter implemenation
  public string CharacterId {
    get { return characterId; }
    set { characterId = value; }
  }

  public GeneralID AccountId {
    get { return accountId; }
  }

  public bool IsDirty {
    // Not implemented.
    get { return false; }
  }

  /// <summary>
  /// The name holds class and variant as ParsePlaneClassAndVariant reads them; the decoration is
  /// kept as its character JSON and the inventory through its serializer.
  /// </summary>
  public void SaveInto(Allera.Character storage) {
    storage.id = characterId;
    storage.type = Persist.TAG_PLANE;
    // An empty or null variant saves just the class name, which loads back as the class's default
    // variant rather than as an empty one.
    storage.name = string.IsNullOrEmpty(planeVariant) ? planeClass : planeClass + "_v_" + planeVariant;
    storage.statistics["level"] = level;
    storage.statistics["xp"] = XP;
    var decorationJson = new LitJson.JsonData();
    // Needs decoration to be set, since it is dereferenced here without a check.
    decoration.SaveToCharacterJson(decorationJson, SBConfig.Instance);
    storage.characterdata["decoration"] = decorationJson.ToJson();
    storage.characterdata.SetSerialized("inventory", s_inventorySerializer, stdInv);
  }

  /// <summary>
  /// Values missing from the record keep what the plane has.
  /// </summary>
  public void LoadFrom(Allera.Character storage) {
    characterId = storage.id;
    // A null or empty name leaves the current class and variant unchanged.
    if (!string.IsNullOrEmpty(storage.name)) {
      var classAndVariant = ParsePlaneClassAndVariant(storage.name);
      planeClass = classAndVariant.Item1;
      planeVariant = classAndVariant.Item2;
    }
    // The current values are the fallbacks, so a new record without these statistics keeps level 1
    // and the current XP.
    level = storage.statistics.GetDefault("level", level);
    XP = storage.statistics.GetDefault("xp", XP);
    string decorationJson;
    // The decoration is replaced only when a non-null JSON string is stored; otherwise the
    // existing object stays.
    if (storage.characterdata.TryGetValue("decoration", out decorationJson) && decorationJson != null) {
      decoration = Decoration.LoadFromCharacterJson(characterId, LitJson.JsonMapper.ToObject(decorationJson), SBConfig.Instance);
    }
    stdInv = storage.characterdata.GetSerialized("inventory", s_inventorySerializer, stdInv);
  }

  static readonly Inventory.StandardInventorySerializer s_inventorySerializer = new Inventory.StandardInventorySerializer();
  #endregion

  public void FillUpIfNecessary() {
    var config = SBConfig.Instance;
    if (config.GetGlobalConfig().fillUpPlanesWithRandomExtraColors) {
      // The seed is the account id's hash code, or 0 when the account is invalid.
      Rng rng = Rng.Create(AccountId.IsValid ? AccountId.GetHashCode() : 0);
      var colors = config.unitColors;
      // Each missing color takes one draw, in the order color1, color2, color3, with index = draw
      // % palette length; colors already set take no draw, so with only color2 missing it gets the
      // first draw. The palette must not be empty.
      if (!decoration.hasColor1) decoration.color1 = colors.colors[rng.GetNextUint() % colors.colors.Length];
      if (!decoration.hasColor2) decoration.color2 = colors.colors[rng.GetNextUint() % colors.colors.Length];
      if (!decoration.hasColor3) decoration.color3 = colors.colors[rng.GetNextUint() % colors.colors.Length];
    }
  }

  // Returns max integer if not upgraded.
  public int ClientGetUpgradeCapUsed(string statID) {
    if (stdInv == null || stdInv.Upgrades == null || string.IsNullOrEmpty(statID)) return int.MaxValue;
    int result = 0;
    // Sums, over all upgrades, how many multiplicative, additive and post-additive modifiers each
    // has for the stat: upgrades with counts 1+0+0 and 0+2+1 give 4.
    foreach (IStatModifierProvider i in stdInv.Upgrades) {
      int basic = i.GetMultiplicativeStatModifier(statID).Count;
      int add = i.GetAdditiveStatModifier(statID).Count;
      int mult = i.GetPostAdditiveStatModifier(statID).Count;
      result += basic + add + mult;
    }
    return result;
  }
}
