using DarkConfig;
using System;
using System.Linq;

public class IslandConfig
{
    /// <summary>
    /// When true, the player will start in the center of the island and the FreeBoss (event boss) script is skipped.
    /// </summary>
    public bool doesPlayerStartInCenterOfIsland;

    /// <summary>
    /// This determines the interval at which this island's status is broadcast.  SubS will print a marker
    /// for this island's status that number of minutes.
    /// </summary>
    public TimeSpan statusBroadcastInterval;

    /// <summary>
    /// This is the distance from the seed object that the player is warped to when they arrive on the island.
    /// </summary>
    public float playerSpawnOffset;

    /// <summary>
    /// A safe zone is created at the player's spawn location with this radius.
    /// </summary>
    public float playerSpawnSafeZoneRadius;

    /// <summary>
    /// When a minor setpiece boss is destroyed, it is respawned by SubS after this amount of time.
    /// </summary>
    public float minorSetpieceBossRespawnTime;

    /// <summary>
    /// When the minor setpiece boss respawn cannot place the boss due to a hard resource conflict, it retries after this amount of time.
    /// </summary>
    public float minorSetpieceBossRespawnRetryTime;

    /// <summary>
    /// A set of event bosses to spawn on objectives.
    /// </summary>
    public EventBossesConfig eventBosses;

    /// <summary>
    /// A set of setpiece bosses to spawn after all event bosses are destroyed.
    /// </summary>
    public SetpieceBossSpawnConfig[] setpieceBosses;

    /// <summary>
    /// A set of quest setpiece bosses, which will spawn based on quest events.
    /// </summary>
    public QuestSetpieceConfig[] questSetpieces;

    public PopupSetpieceConfig[] popupSetpieces;
    public PopupSetpieceSpawnConfig[] popupSetpieceSpawning;
}




[ConfigMandatory]
public class EventBossesConfig
{
    public EventBossSpawnConfig[] all;

    public string[] possibleTerritories;

    /// <summary>
    /// This chance is used when the key is absent, so the default is 10%.
    /// </summary>
    public float spawnChance = 0.1f;
}

[ConfigMandatory]
public class BossSpawnConfig
{
    public string boss;
    public string subterritory;

    /// <summary>
    /// Boss walls
    /// </summary>
    [ConfigAllowMissing]
    public string walls;

    [ConfigAllowMissing]
    public ASCIIMap layout;

    /// <summary>
    /// A value of 150 applies when the key is absent.
    /// </summary>
    [ConfigAllowMissing]
    public int minDistanceBetween = 150;
    /// <summary>
    /// When the key is absent, maxOnMap is −1.
    /// </summary>
    [ConfigAllowMissing]
    public int maxOnMap = -1;

    public int subterritorySize = 2;
    public float additionalRadiusToClearNearbySpawning;


    public override string ToString()
    {
        return boss;
    }
}

public class EventBossSpawnConfig : BossSpawnConfig
{
    [ConfigAllowMissing]
    public string[] possibleTerritoriesOverwrite;
    [ConfigAllowMissing]
    public float spawnWeight = 1f;

}

public class QuestSetpieceConfig : BossSpawnConfig
{
    [ConfigMandatory]
    public string id;

    [ConfigMandatory]
    public string[] targetTerritories;

    public override string ToString()
    {
        return id;
    }
}

public class PopupSetpieceConfig : BossSpawnConfig
{
    [ConfigMandatory]
    public string id;

    [ConfigMandatory]
    public string[] targetTerritories;

    [ConfigAllowMissing]
    public int? limitHistoric;

    [ConfigAllowMissing]
    public int? limitAlive;

    /// <summary>
    /// When the key is absent, limitRate defaults to one minute.
    /// </summary>
    [ConfigAllowMissing]
    public TimeSpan limitRate = new TimeSpan(0, 1, 0);

    [ConfigAllowMissing]
    public string[] requiredEvents;

    public override string ToString()
    {
        return id;
    }
}

[ConfigMandatory]
public class SetpieceBossSpawnConfig : BossSpawnConfig
{
    public string[] targetTerritories;
    [ConfigAllowMissing]
    public bool minor;
}

public class PopupSetpieceSpawnConfig
{

    [ConfigMandatory]
    public PopupSetpieceSpawnTrigger trigger;

    public string triggerOnEvent;

    /// <summary>
    /// The TimeSpan constructor takes (hours, minutes, seconds), so the value above is one minute,
    /// not one hour.
    /// </summary>
    public TimeSpan triggerOnInterval;

    public string[] requiredEvents;

    [ConfigMandatory]
    public PopupSetpieceSpawnEntryConfig[] setpieces;

    /// <summary>
    /// Chance defaults to 1, a certain roll, and pickNum defaults to one entry picked per trigger.
    /// </summary>
    public float chance = 1.0f;
    public int pickNum = 1;

    /// <summary>
    /// Trigger is mandatory, and the switch only sorts its values. No trigger-specific field is
    /// checked here.
    /// </summary>
    public static PopupSetpieceSpawnConfig FromDoc(PopupSetpieceSpawnConfig existing, DarkConfig.DocNode doc) {
        if (existing == null) {
            existing = new PopupSetpieceSpawnConfig();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        switch (existing.trigger) {
            case PopupSetpieceSpawnTrigger.Startup:
            case PopupSetpieceSpawnTrigger.SetpieceBossDeath:
                // Valid, no additional requirements.
                break;
            case PopupSetpieceSpawnTrigger.Event:
                break;
            case PopupSetpieceSpawnTrigger.Interval:
                break;
            default:
                break;
        }
        return existing;
    }
}

public class PopupSetpieceSpawnEntryConfig
{
    [ConfigMandatory]
    public string id;

    /// <summary>
    /// The weight is relative to the other entries in the same spawn list, with 1 as the default.
    /// </summary>
    public float weight = 1.0f;
}
