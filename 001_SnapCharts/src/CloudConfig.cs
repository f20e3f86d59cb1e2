using DarkConfig;
using VeldeNia;

/// <summary>
/// Every field must be present in the document except those marked ConfigAllowMissing.
/// </summary>
[ConfigMandatory]
public class CloudConfig : SyncableActionConfig, ICooldownConfig
{
    [ConfigAllowMissing]
    public string name;

    public string cloudPrefab;
    public float cost;
    public float lifetime;
    public float growtime;
    public float fadeoutTime;
    public float initialRadius;
    public float finalRadius;
    public float cooldown;
    public float effect;
    public float bufftime;
    public float initialAlpha;
    public float finalAlpha;
    public GameLayer layer;

    [ConfigAllowMissing] public string cooldownClass;
    [ConfigAllowMissing] public bool isAttachedToSpawner;
    [ConfigAllowMissing] public bool onlyTriggersOnPress;
    [ConfigAllowMissing] public bool isCappedEffect;
    [ConfigAllowMissing] public short hashOverride;
    [ConfigAllowMissing] public bool RemovesSlow;
    /// <summary>
    /// Defaults to true, unlike the other optional flags.
    /// </summary>
    [ConfigAllowMissing] public bool RemovesBurning = true;

    public short hash {
        // Short key for a cloud config; hashOverride resolves clashes of the name hash.
        get { return hashOverride != 0 ? hashOverride : hashName; }
    }
    short hashName {
        get {
            // Folds the upper 16 bits into the lower ones before cutting to a short, so both
            // halves of the hash count; the same in every process.
            int h = name.GetReliableHash();
            return (short)(h ^ (h >> 16));
        }
    }

    /// <summary>
    /// An unnamed cloud gets a generated name, for example base "bomb", prefab "healCloud", index 3
    /// give "bomb_healCloud_3".
    /// </summary>
    public override void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if (string.IsNullOrEmpty(name))
		{
            name = string.Format("{0}_{1}_{2}", baseName, cloudPrefab, uniqueIndex);
            // Register this anonymous cloud config as a named config so the name can be used in the various systems that do lookups on it
            if (SBConfig.Instance != null) // Null happens in the tests
            {
                // Overwrites any cloud already registered under the same generated name.
                SBConfig.Instance.GetCloudConfigs()[name] = this;
            }
		}
    }

    public override string PhantasmName { get { return "cloud"; } }
    public override bool OnlyTriggersOnPress { get { return onlyTriggersOnPress; } }
    public override float EnergyCost { get { return cost; } }
    public override ShieldReaction ReactToShield { get { return ShieldReaction.PerformWithCancel; } }
    public override string ActionID { get { return name; } }
    public override void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        actor.doDropCloud(this, trigger);
    }

    // Intentionally don't consume energy on cloud consume
    public override void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
    }

    /// <summary>
    /// Clouds are never consumed as inventory items, so this always reports false.
    /// </summary>
    public override bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        error = null;
        return false;
    }

    public float CooldownBase { get { return 0; } }
    public float CooldownModdable { get { return cooldown; } }
    public string CooldownClass { get { return cooldownClass; } }
}
