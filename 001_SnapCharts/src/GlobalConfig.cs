/*
 * Settings are plain public fields grouped by topic: frame rates and networking, server tick
 * timing, diagnostics, progression and capacities, tutorials, idle kicks, world and combat,
 * bullets, radar, quests, dialogue and the HUD. Every field without an initializer starts at its
 * C# default, so numbers are 0, flags false and strings null until the document supplies them. The
 * collections, the few non-zero numbers and the single true flag are set here so their defaults
 * differ from that. The one static field is shared by the whole process.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game-wide tuning read from the "global" config document. Fields the document leaves out
/// keep the values set here.
/// </summary>
public class GlobalConfig
{
    /// <summary>
    /// Not from the document: false on a dedicated server or with -norender, so nothing is drawn,
    /// played or animated.
    /// </summary>
    public static bool doesRender = true;

    // Frame rate, networking and the backend.
    public int serverFPS = 30;
    /// <summary>
    /// The client frame rate defaults to the same 30 as the server.
    /// </summary>
    public int clientFPS = 30;
    /// <summary>
    /// Null unless the document names a backend.
    /// </summary>
    public string backend;
    /// <summary>The scenario a server runs when -scenario names none: a map of the "territories" document.</summary>
    public string defaultScenario;
    /// <summary>
    /// The heartbeat interval is in milliseconds and defaults to 1.0, while most other timing
    /// fields default to 0.
    /// </summary>
    public double clientNetworkHeartbeatIntervalMs = 1.0;
    public float networkCutoff;
    public float nexusConnectTimeout;
    public float clientTimestampPeriod;
    public float artificialInputLag;
    public bool sendMovementCheckDataWithInputs;

    // Server tick timing.
    public int slowTickDurationMs;
    /// <summary>
    /// Both tick thresholds are whole milliseconds and default to 0 when omitted.
    /// </summary>
    public int reallySlowTickDurationMs;
    public float recentLagDuration;
    public float initialStartupTimeIgnoringSlowTicks;

    // Logging, diagnostics and analytics.
    public List<LogConfig> debugLogs = new List<LogConfig>();
    /// <summary>
    /// These diagnostic flags all default to false, so each one is opt-in from the document.
    /// </summary>
    public bool detailedPeerAnomalyDetection;
    public bool detailedPVSAnomalyDetection;
    public bool debugShowPVS;
    public bool debugShowMeteredUpdates;
    public bool drawDebugPointsForSpawns;
    public bool showHitboxes;
    public bool doesntSendCrashesToSentry;
    public bool captureAndUploadDeathGif;
    public bool scribeHits;
    public bool scribeSpawning;
    /// <summary>
    /// Keyed by string and starts empty, so lookups work on a document without this section.
    /// </summary>
    public Dictionary<string, SteamBranchSettings> steamBranchSettings = new Dictionary<string, SteamBranchSettings>();
    public string discordUrl;
    public string faqUrl;

    // Progression, tiers and capacities.
    public List<XpTarget> xpTargets = new List<XpTarget>();
    /// <summary>
    /// Both target lists start empty rather than null, so code can iterate them when the document
    /// gives none.
    /// </summary>
    public List<XpTarget> pilotXpTargets = new List<XpTarget>();
    public int xpLimitForMaxLevel;
    /// <summary>
    /// Starts as a zero-length array, so loops and Length checks see no tiers instead of null.
    /// </summary>
    public PlayerTier[] playerTiers = new PlayerTier[0];
    public int allowedItemTierGap;
    public int levelGapForWarning;
    public int baseNumInventorySlots;
    public int baseNumStorageSlots;
    public int baseNumHangarSlots;
    public int baseSkillLoadoutSlots;
    public bool everybodyHasAlternativeEquipmentSlots;
    public bool autoEquipInventoryDefault;
    public float storeKeepRemovedGraceTimeout;
    public string startingPlaneClass;
    /// <summary>
    /// A zero-length array by default, like playerTiers.
    /// </summary>
    public string[] planeClassesUsedInTutorial = new string[0];
    public bool fillUpPlanesWithRandomExtraColors;

    // Tutorials.
    public bool doesSpawnTutorialOnFirstTime;
    public bool doesSpawnTutorialOnFirstTimeOnlyIfNoPlanes;
    public bool doesSpawnAdditionalTutorials;

    // Idle kicks and their warnings.
    public float kickForCombatZoneIdleAfterSeconds;
    /// <summary>
    /// Every idle limit and warning lead defaults to 0 seconds when the document omits it.
    /// </summary>
    public float warnForCombatZoneIdleNSecondsPrior;
    public float kickForNexusIdleAfterSeconds;
    public float warnForNexusIdleNSecondsPrior;
    public float kickForTutorialIdleAfterSeconds;
    public float warnForTutorialIdleNSecondsPrior;

    // World, flight and combat.
    public float groundHeight;
    public float nexusGroundHeight;
    public float dungeonMarkerSpawnRadius;
    public float lootbagDriftTime;
    public float teleportDelay;
    public float teleportNexusDelay;
    public float teleportArrivalTime;
    public float teleportSafety;
    public float disableAttackOnEquipDuration;
    /// <summary>
    /// Defaults to 1 rather than the 0 that the neighbouring floats get.
    /// </summary>
    public float stunImmunityDamageMultiplier = 1f;
    public float jamFadingTime;
    public float autoGunFireThreshold;
    public float autoGunAimDeltaThreshold;
    public bool doesShowServerUnitsInLocalPlay;

    // Bullets and guns.
    public float bulletMaxDeltaSweep;
    public float bulletMaxDeltaCollide;
    public float bulletMultipleSpacing;
    /// <summary>
    /// Also defaults to 1 instead of 0.
    /// </summary>
    public float otherPlayerBulletAlpha = 1f;
    public bool wallStopsEnemyBullets;
    public bool doGuaranteedHitBulletsHitOnlyTheirTarget;
    public float gunSignalMinDamage;
    public float gunSignalMinInterval;
    public float gunSignalTime;

    // Radar.
    public float radarPlayerCutoff;
    public int radarPlayersSoftCap;
    public int radarPlayersNonFriendsMin;
    public float radarPlayersDistanceCoefficient;
    public float radarPlayersLevelCoefficient;
    public float radarSelectionAngle;
    public float radarPreselectDuration;
    public float radarStickyTimeout;
    public float radarVeryStickyAngle;
    public float radarVeryStickyTimeout;
    public float radarNeighborDistance;
    public float radarQuestWelcomeTime;
    public float radarLandmarkPingTimeout;
    public bool radarShowsPortraits;
    public bool radarFadeNotSweep;
    public bool showRankBadgesOnRadar;
    public bool showRankBadgesOnPlanes;

    // Quests.
    public bool questGuidanceEnabled;
    public float questUpdatePeriod;
    public float questListUpdatePeriod;
    public float questInstanceGracePeriod;
    public float questTriggerRecentTime;
    public float questNotificationTime;
    public float questEncounterDistanceMin;
    public float questIslandQuestListSortPriority;
    public bool questIslandQuestMakeActiveOnFinalBoss;
    /// <summary>
    /// Both requirement configs are created with the config object, so they exist even when the
    /// document omits them.
    /// </summary>
    public QuestRequirementsConfig questIslandQuestRequirements = new QuestRequirementsConfig();
    public QuestRequirementsConfig questJoinDefaultRequirements = new QuestRequirementsConfig();

    // Dialogue and conversations.
    public float dialogueDefaultDelay;
    public float dialogueTimePerChar;
    public float dialogueTimeMin;
    public int dialogueQueueFullLengthLong;
    /// <summary>
    /// Both speed-up factors default to 1 rather than 0.
    /// </summary>
    public float dialogueQueueFullSpeedupFactor = 1f;
    public float dialogueQueueFullSpeedupFactorLong = 1f;
    public float conversationEndSafety;

    // HUD and notifications.
    public bool enableOptionsMenu;
    public bool showNotifications;
    public bool showRankInHUD;
    public bool showRankInNamesOnPlane;
    public int showQuestItemStorageTutorialThroughRank;
    public bool doesShowFriendsUI;
    public bool doesShowUnnamedUnitHealth;
    /// <summary>
    /// The only HUD flag that defaults to true.
    /// </summary>
    public bool doesShowUpgradeFX = true;
    public bool doesShowClientEventTriggerLog;
    public bool doesUseClientEvents;
    public float healthUIThreshold;
    public string flairColor;
    public string flairColorPilotLevel;
    public float postFightDetailsDuration;
    /// <summary>
    /// A Vector2 field defaults to (0, 0).
    /// </summary>
    public Vector2 postFightDetailsOffset;
    public float postFightDetailsDistanceFromLocation;
    public float postFightDetailsDistanceFromWall;

    /// <summary>
    /// Returns the radar flag unchanged, the same value as the public field.
    /// </summary>
    public bool IsShowRankBadgesOnRadar()
    {
        return showRankBadgesOnRadar;
    }

    /// <summary>
    /// Returns the plane flag unchanged, the same value as the public field.
    /// </summary>
    public bool IsShowRankBadgesOnPlanes()
    {
        return showRankBadgesOnPlanes;
    }
}
