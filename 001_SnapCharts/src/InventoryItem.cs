/*
 * Runtime inventory item that pairs an InventoryId with an ItemConfig, either passed in or looked
 * up from GameBase by definition id, and exposes the config's fields through read-only properties.
 * Init splits the config's stat mods into fixed amounts keyed by stat name and math type, and
 * leveling mods kept in a list. Each stat-modifier getter merges the fixed amount for its math
 * type with the leveling mods. Those mods take their levels from SetStatModLevels through
 * GetLevelBySource. Equality and hashing use only the id.
 */
using System.Collections.Generic;
using Smooth.Algebraics;
using VeldeNia.Common;
using UnityEngine;

public class InventoryItem : IStatModifierProvider, System.IEquatable<InventoryItem>
{
    public InventoryItem(string _defId, InventoryId _id)
    {
        var _config = GameBase.GetItem(_defId);

        Init(_id, _config, _config.uses);
    }

    /// <summary>
    /// A missing config reaches Init, which throws ArgumentException.
    /// </summary>
    public InventoryItem(string _defId, InventoryId _id, int _uses)
    {
        var _config = GameBase.GetItem(_defId);

        Init(_id, _config, _uses);
    }

    public InventoryItem(InventoryId _id, ItemConfig _config)
    {
        Init(_id, _config, _config.uses);
    }

    public InventoryItem(InventoryId _id, ItemConfig _config, int _uses)
    {
        Init(_id, _config, _uses);
    }

    /// <summary>
    /// Every pass-through property below reads this field. It is set only in Init, after a null
    /// check.
    /// </summary>
    private ItemConfig config;

    /// <summary>
    /// Remaining use count, public and mutable. It starts from the constructor argument or from
    /// config.uses.
    /// </summary>
    public int uses;
    /// <summary>
    /// Makes this instance soulbound even when its config is not; the soulbound property ORs the
    /// two.
    /// </summary>
    public bool soulboundInstance;

    /// <summary>
    /// Non-leveling stat mods keyed by (stat name, math type). If a config lists the same pair
    /// twice, the later amount replaces the earlier one.
    /// </summary>
    public Dictionary<Tuple<string, StatModMath>, float> fixedStatModsByNameType;
    /// <summary>
    /// Leveling stat mods. This stays null when the config has none, and the getters check for that
    /// before use.
    /// </summary>
    public List<StatMod> dynamicStatMods;

    /// <summary>
    /// Levels fed to leveling mods through GetLevelBySource. All three are 0 until SetStatModLevels
    /// is called.
    /// </summary>
    private int statModLevel_plane;
    private int statModLevel_pilot;
    private int statModLevel_nearbyPlayers;

    public string displayName
    {
        get
        {
            return TextMachine.GetItemName(defId);
        }
    }

    public string flavorText
    {
        get
        {
            return TextMachine.GetItemDescription(defId, string.Empty);
        }
    }

    public string defId
    {
        get
        {
            return config.id;
        }
    }

    public string displayArtName
    {
        get
        {
            return artName;
        }
    }

    public bool hasColor
    {
        get
        {
            return config.hasColor;
        }
    }

    public Color color
    {
        get
        {
            return config.color;
        }
    }

    public string artName
    {
        get
        {
            return config.icon;
        }
    }

    public IList<IActionableConfig> actions
    {
        get
        {
            return config.boundActions;
        }
    }

    public int ActionCount
    {
        get
        {
            // Zero when the config has no action list.
            return actions != null ? actions.Count : 0;
        }
    }

    public string plane
    {
        get
        {
            return config.plane;
        }
    }

    public string tag
    {
        get
        {
            return config.tag;
        }
    }

    public string unlock
    {
        get
        {
            return config.unlock;
        }
    }

    public EquipmentSlot slot
    {
        get
        {
            return config.slot;
        }
    }

    public int amount
    {
        get
        {
            return config.amount;
        }
    }

    public bool soulbound
    {
        get
        {
            return soulboundInstance || config.soulbound;
        }
    }

    public bool summarizeStats
    {
        get
        {
            return config.summarizeStats;
        }
    }

    public ItemDropTrashMode dropTrashMode
    {
        get
        {
            return config.dropTrashMode;
        }
    }

    /// <summary>
    /// Set only in Init, and the only value equality and hashing look at.
    /// </summary>
    public InventoryId id
    {
        get;
        private set;
    }

    public bool devourOnPickup
    {
        get
        {
            return config.devourOnPickup;
        }
    }

    /// <summary>
    /// Called by every constructor. Mods flagged as leveling go to dynamicStatMods and all others
    /// to the fixed dictionary. The dictionary is created even when the config has no stat mods.
    /// </summary>
    private void Init(InventoryId _id, ItemConfig config, int uses)
    {
        if (config == null)
        {
            throw new System.ArgumentException("Missing config for item " + _id + ".");
        }

        this.config = config;
        this.uses = uses;

        this.id = _id;

        // Fixed
        this.fixedStatModsByNameType = new Dictionary<Tuple<string, StatModMath>, float>();
        if (config.statMods != null)
        {
            foreach (var statMod in config.statMods)
            {
                if (statMod.leveling)
                {
                    if (dynamicStatMods == null)
                    {
                        dynamicStatMods = new List<StatMod>();
                    }

                    dynamicStatMods.Add(statMod);
                }
                else
                {
                    this.fixedStatModsByNameType[Tuple.Create(statMod.name, statMod.math)] = statMod.amount;
                }
            }
        }
    }

    public override string ToString()
    {
        return string.Format("{0}:{1}:{2}: ac {3} u {4}", this.GetHashCode(), this.defId, this.id, this.ActionCount, this.uses);
    }

    /// <summary>
    /// Starts from AdditiveStatMod.Zero and merges in the fixed Add amount for statName, if there
    /// is one. It then merges the leveling Add mods, which the helper computes from the config tier
    /// and GetLevelBySource. Example: a fixed ("speed", Add) amount of 5 with no leveling mods
    /// yields Zero merged with 5.
    /// </summary>
    public AdditiveStatMod GetAdditiveStatModifier(string statName)
    {
        var fixedTuple = Tuple.Create(statName, StatModMath.Add);

        AdditiveStatMod mod = AdditiveStatMod.Zero;

        // Fixed
        {
            float fixedVal = 0;
            if (this.fixedStatModsByNameType.TryGetValue(fixedTuple, out fixedVal))
            {
                mod.Merge(fixedVal);
            }
        }

        // Dynamic
        {
            if (this.dynamicStatMods != null)
            {
                mod.Merge(StatProviderHelpers.GetAdditiveStatModifier(dynamicStatMods,
                                                                      statName,
                                                                      StatModMath.Add,
                                                                      this.config.tier,
                                                                      this.GetLevelBySource));
            }
        }

        return mod;
    }

    /// <summary>
    /// Callback handed to StatProviderHelpers that picks the level a leveling mod scales with.
    /// Context passes the caller's level through, the other named sources use the values stored by
    /// SetStatModLevels, and any other source counts as level 1.
    /// </summary>
    private int GetLevelBySource(int contextLevel, StatMod.LevelingSource levelingSource)
    {
        switch (levelingSource)
        {
            case StatMod.LevelingSource.Context:
                return contextLevel;

            case StatMod.LevelingSource.Pilot:
                return this.statModLevel_pilot;

            case StatMod.LevelingSource.NearbyPlayers:
                return this.statModLevel_nearbyPlayers;

            case StatMod.LevelingSource.Plane:
                return this.statModLevel_plane;

            default:
                return 1;
        }
    }

    /// <summary>
    /// Same pattern as the additive getter, but it starts from MultiplicativeStatMod.One and uses
    /// Multiply mods. The helper here takes no math-type argument.
    /// </summary>
    public MultiplicativeStatMod GetMultiplicativeStatModifier(string statName)
    {
        var fixedTuple = Tuple.Create(statName, StatModMath.Multiply);

        MultiplicativeStatMod mod = MultiplicativeStatMod.One;

        // Fixed
        {
            float fixedVal = 0;
            if (this.fixedStatModsByNameType.TryGetValue(fixedTuple, out fixedVal))
            {
                mod.Merge(fixedVal);
            }
        }

        // Dynamic
        {
            if (this.dynamicStatMods != null)
            {
                mod.Merge(StatProviderHelpers.GetMultiplicativeStatModifier(dynamicStatMods,
                                                                            statName,
                                                                            this.config.tier,
                                                                            this.GetLevelBySource));
            }
        }

        return mod;
    }

    /// <summary>
    /// Like GetAdditiveStatModifier but for PostAdd mods. The dictionary key keeps these apart from
    /// plain Add mods.
    /// </summary>
    public AdditiveStatMod GetPostAdditiveStatModifier(string statName)
    {
        var fixedTuple = Tuple.Create(statName, StatModMath.PostAdd);

        AdditiveStatMod mod = AdditiveStatMod.Zero;

        // Fixed
        {
            float fixedVal;
            if (this.fixedStatModsByNameType.TryGetValue(fixedTuple, out fixedVal))
            {
                mod.Merge(fixedVal);
            }
        }

        // Dynamic
        {
            if (this.dynamicStatMods != null)
            {
                mod.Merge(StatProviderHelpers.GetAdditiveStatModifier(
                    dynamicStatMods,
                    statName,
                    StatModMath.PostAdd,
                    this.config.tier,
                    this.GetLevelBySource));
            }
        }

        return mod;
    }

    /// <summary>
    /// Levels are read on each modifier query rather than copied into the mods, so set them before
    /// querying.
    /// </summary>
    public void SetStatModLevels(int planeLevel, int pilotLevel, int nearbyPlayers)
    {
        this.statModLevel_plane = planeLevel;
        this.statModLevel_pilot = pilotLevel;
        this.statModLevel_nearbyPlayers = nearbyPlayers;
    }

    public int GetTier()
    {
        return config.tier;
    }

    /// <summary>
    /// Items are equal when their ids match, whatever their config or use count. Null is never
    /// equal.
    /// </summary>
    public bool Equals(InventoryItem other)
    {
        if (other == null)
        {
            return false;
        }

        return id == other.id;
    }

    public override bool Equals(object obj)
    {
        if (base.Equals(obj))
        {
            return true;
        }

        var item = obj as InventoryItem;
        if (item == null)
        {
            return false;
        }

        return Equals(item);
    }

    public override int GetHashCode()
    {
        return id.GetHashCode();
    }

    public static bool operator ==(InventoryItem a, InventoryItem b)
    {
        // Two references to the same object, including two nulls, are equal. If only one side is
        // null they are unequal; otherwise the ids decide. The (object) casts keep the null checks
        // from calling this operator again.
        if (object.ReferenceEquals(a, b))
        {
            return true;
        }

        if ((object)a == null || (object)b == null)
        {
            return false;
        }

        return a.id == b.id;
    }

    public static bool operator !=(InventoryItem a, InventoryItem b)
    {
        if (object.ReferenceEquals(a, b))
        {
            return false;
        }

        if ((object)a == null || (object)b == null)
        {
            return true;
        }

        return a.id != b.id;
    }

    public string FauxSerializer()
    {
        // Returns only the id string, which is null for a None id.
        return this.id.ToString();
    }

    /// <summary>
    /// Returns null, not an empty list, when the item has no tag. Otherwise it keeps class configs
    /// that allow the tag and are not hidden when locked. Pre-release classes are skipped unless
    /// showPreRelease is set.
    /// </summary>
    public List<PlayerClassConfig> GetUsableClasses(bool showPreRelease = false)
    {
        if (string.IsNullOrEmpty(this.tag))
        {
            return null;
        }

        var classCfgs = SBConfig.Instance.GetPlayerClassConfigs();
        var result = new List<PlayerClassConfig>(classCfgs.Count);

        foreach(var classCfg in classCfgs.Values)
        {
            if (!showPreRelease && classCfg.preRelease)
            {
                continue;
            }

            if (!classCfg.hideIfLocked && classCfg.DoesAllowItemTag(this.tag))
            {
                result.Add(classCfg);
            }
        }

        return result;
    }

    public bool IsUltraRare()
    {
        // Both tag checks return false when the config has no extra tags.
        return (this.config.extraTags != null) && this.config.extraTags.Has(Tag.Create("ultra"));
    }

    public bool IsElemental()
    {
        return (this.config.extraTags != null) && this.config.extraTags.Has(Tag.Create("elemental"));
    }

    public bool IsUpgrade()
    {
        return this.slot == EquipmentSlot.Upgrade;
    }

    /// <summary>
    /// For upgrade items, returns the stat name of the first fixed mod with a non-empty name that
    /// the dictionary enumeration yields, or an empty string if there is none. Items that are not
    /// upgrades get an empty string.
    /// </summary>
    public string GetStatIDOfUpgrade()
    {
        if (this.IsUpgrade())
        {
            string result = string.Empty;
            if (this.fixedStatModsByNameType != null)
            {
                foreach (var modPair in this.fixedStatModsByNameType)
                {
                    var tag = modPair.Key;
                    if (!string.IsNullOrEmpty(tag.Item1))
                    {
                        result = modPair.Key.Item1;
                        break;
                    }
                }
            }

            return result;
        }

        return string.Empty;
    }

    /// <summary>
    /// Asks each non-null bound action whether it can be consumed and stops at the first refusal,
    /// passing on that action's error. With no actions, or when all actions accept, it returns true
    /// with a null error.
    /// </summary>
    public bool IsConsumable(UnitScript us, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        if (actions != null)
        {
            for (var i = 0; i < actions.Count; ++i)
            {
                var action = actions[i];
                if (action != null)
                {
                    if (!action.IsPossibleToConsume(us, this, playerRecord, planeRecord, out error))
                    {
                        return false;
                    }
                }
            }
        }

        error = null;
        return true;
    }
}
