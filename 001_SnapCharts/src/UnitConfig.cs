/*
 * Defines a unit type's tuning data and the steps that turn it into runtime state. MovementTuning
 * groups steering settings; UnitConfig holds stats, art, collision, spawning and AI fields, plus
 * helpers that derive values. localOnLoaded builds the susceptibility map and gun mount index
 * after loading, GetSpawnRule resolves and caches the spawn rule with this unit's overrides, and
 * CreateCollidersOn makes a 2D trigger collider match the configured size.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public class MovementTuning
{
    public Element.Config throttleConfig;
    public Element.Config rudderConfig;
    public Element.Config gunRotationConfig;

    public CurveConfig leanResponseCurve;
    public float turnMultiplier = 1.0f;
    public float minSteering;
}

public class UnitConfig : NetIdentifiedConfig
{
    /// <summary>
    /// The human-readable ID reads and writes templateName.
    /// </summary>
    override public string humanReadableID { get { return templateName; } set { templateName = value; } }

    // identity
    public string templateName;

    // network effects
    public float networkUpdateCutoff = 0.0f; /* not in use at this time */

    // stats
    public float maxHitPoints = 0;
    public float maxEnergyPoints = 0;
    public float maxTurnRate = 0;	//this might change to a different unit later.
    public float minSpeed = 0;
    public float maxSpeed = 0;

    // sound
    public string engineSound; // string identifier for FMOD sound
    public float enginePitchShift; // how much the engine pitch sounds vary

    public float healthRegenRate = 0;
    public float energyRegenRate = 0;

    public float xpMultiplier = 1.0f;

    public float superspeedMinEnergy = 0;
    public float superspeedSustainEnergy = 0;
    public float superspeedFactor = 0;
    public float superspeedTurnRateMultiplier = 0;

    public float spawnInvulnerabilitySeconds = 0;

    public float cloudOffset = 0;
    public float damageThreshold = -1;

    public float xpRadius = 0;

    public string deathMessage;

    public string difficultyTable = "default";
    public float maxHomeDistance = 50.0f;

    public float cameraZoomMultiplier = 1.0f;
    public float cameraZoomRadius = 8f;

    // complex components
    public string art;
    public float artScale;

    public float colliderWidth = 0;
    public float colliderHeight = 0;
    public float colliderRadius = 0;
    public float colliderX = 0;
    public float colliderY = 0;

    public string explosionPrefab = "Explosion";

    public string spawnEffect;

    public string spawnPFXPrefab = "EnemyLaunchPod";
    public float spawnDuration = 3.0f;

    public bool spawnPFXRotateRandomly = true;

    public float recoilScale = 1;
    public float recoilTimeScale = 0.1f;

    public string musicTrackOverride;

    public bool isWall;

    public bool isVisibleToAI = true;		//visibility to AI agents.
    public bool isVisibleInRadar = true;		// visibility in the realtime minimap.

    public bool trackLootWorthyKills = false;
    public bool isCountable = true;
    
    public float? questEncounterDistance;
    public float QuestEncounterDistance
    {
        get
        {
            // Without an explicit value, the larger of cameraZoomRadius and the global minimum;
            // e.g. radius 8 and minimum 10 give 10.
            return (questEncounterDistance == null) ? (Mathf.Max( cameraZoomRadius, SBConfig.Instance.GetGlobalConfig().questEncounterDistanceMin )) : ( questEncounterDistance.Value );
        }
    }

    public bool showPostFightDetails;
    public float? postFightDetailsDuration;

    public HealthBarConfig healthBar;
    public ParticlePositionConfig[] particlePositions;

    public GunMountConfig[] gunMounts;
    public GunMountConfig[] deathGuns;

    public float trailLength = 0.6f;

    public float bankAmount = 25.0f;
    public float bankSmoothing = 0.3f;

    public EffectType[] effectImmunities;

    public bool showGunSignal;

    public int tier = 0;

    // Guns
    public bool noScribing;
    public bool useSpawnDuration;

    public bool noDangerIcon;

    public float maxGunRotationAngleOffset = 0;

    public bool showAimHelperGun;

public bool showAimHelperMove;

    public bool tuneUnitController;

    //needed for AI and stuff
    public MovementTuning movementTuningAbsolute;
    public MovementTuning movementTuningRelative;
    public SteerType steeringType;

    public ShowStatsEnum showStats;
    public ShowStatsEnum? showName; // If this is null, use show_stats

    public string spawnRuleId;
    public SpawnRuleDef spawnRuleOverrides;

    // the AI states the unit runs (a set of namedUnitStates) and the loot it drops (a named loot table)
    public string aiStates;
    public string lootTableId;
    /// <summary>
    /// Set once GetSpawnRule has run, even when it produced null, so the lookup happens only once
    /// per config.
    /// </summary>
    private bool _hasCachedSpawnRule = false;
    private SpawnRuleDef _cachedSpawnRule;

    public DeactivationBehaviourEnum deactivationType;
    public bool activateOnSpawn;
    public int delayDeactivationForSeconds = DELAY_DEACTIVATION_FOR_SECONDS_DEFAULT;
    public float delayBeforeDeactivation = 1;

    public GunTypeConfig[] gunTypes;
    string[] elementSusceptibilityIds;
    /// <summary>
    /// Filled by localOnLoaded from the tables named in elementSusceptibilityIds.
    /// </summary>
    public Dictionary<EffectType, float> elementSusceptibility;

    /// <summary>
    /// Maps each gun mount's name to its index in gunMounts; rebuilt by localOnLoaded.
    /// </summary>
    public readonly Dictionary<string, int> gunMountIndexesByName = new Dictionary<string, int>();

    public const int DELAY_DEACTIVATION_FOR_SECONDS_DEFAULT = 1;

    public ShowStatsEnum ShowName
    {
        get
        {
            return showName.HasValue ? showName.Value : showStats;
        }
    }

    public int cappedTier
    {
        get
        {
            // Negative tiers read as 0; other values pass through, with no upper limit.
            if ( tier < 0 ) { return 0; }
            else { return tier; }
        }
    }

    /// <summary>
    /// Cached after the first call, so later calls return the same result whatever configInstance
    /// they pass. With no id, or an id the config does not know, the result is null.
    /// </summary>
    public SpawnRuleDef GetSpawnRule( SBConfig configInstance )
    {
        if ( _hasCachedSpawnRule )
        {
            return _cachedSpawnRule;
        }
        else if ( !string.IsNullOrEmpty( spawnRuleId ) )
        {
            var spawnRule = configInstance.GetSpawnRuleDef( spawnRuleId );
            if ( spawnRule != null )
            {
                if ( spawnRuleOverrides != null )
                {
                    // Overrides are applied to a copy whose id gets a suffix; e.g. base rule "air"
                    // on template "drone" becomes "air_overriddenby_drone".
                    _cachedSpawnRule = spawnRule.Copy();
                    _cachedSpawnRule.spawnRuleId = spawnRule.spawnRuleId + "_overriddenby_" + templateName;

                    // none, null and -1 mean "keep the base rule's value".
                    if ( spawnRuleOverrides.spawnType != SpawnTypeEnum.none )
                    {
                        _cachedSpawnRule.spawnType = spawnRuleOverrides.spawnType;
                    }

                    if ( spawnRuleOverrides.spawnSites != null )
                    {
                        _cachedSpawnRule.spawnSites = spawnRuleOverrides.spawnSites;
                    }

                    if ( spawnRuleOverrides.maxOnMap != -1 )
                    {
                        _cachedSpawnRule.maxOnMap = spawnRuleOverrides.maxOnMap;
                    }
                }
                else
                {
                    // Without overrides, the rule from configInstance is returned as is.
                    _cachedSpawnRule = spawnRule;
                }
            }

            _hasCachedSpawnRule = true;
            return _cachedSpawnRule;
        }

        _hasCachedSpawnRule = true;
        return null;
    }

    public void localOnLoaded( SBConfig configInstance )
    {
        if ( elementSusceptibilityIds != null )
        {
            // The map is not cleared here, so values already in it, from an earlier call or set
            // directly, take precedence over the tables.
            if ( elementSusceptibility == null )
            {
                elementSusceptibility = new Dictionary<EffectType, float>( 10 );
            }

            foreach ( var table in elementSusceptibilityIds )
            {
                if ( string.IsNullOrEmpty( table ) )
                {
                    continue;
                }

                // Ids that are empty or resolve to no table are skipped.
                var aTable = configInstance.GetElementSusceptibilityTable( table, true );
                if ( aTable == null )
                {
                    continue;
                }

                // Tables are merged in list order and a key already present keeps its value, so
                // the first table that sets an effect wins; e.g. A {fire:2} then B {fire:0.5} give
                // fire 2.
                foreach ( var kv in aTable )
                {
                    if ( elementSusceptibility.ContainsKey( kv.Key ) )
                    {
                        continue;
                    }

                    elementSusceptibility[ kv.Key ] = kv.Value;
                }
            }
        }

        // Rebuilt from scratch; if two mounts share a name, the later index wins.
        gunMountIndexesByName.Clear();
        if ( gunMounts != null )
        {
            for ( int i = 0; i < gunMounts.Length; ++i )
            {
                gunMountIndexesByName[ gunMounts[ i ].mountName ] = i;
            }
        }
    }
    
    public bool isHittable
    {
        get
        {
            // A unit is hittable with a positive radius or a positive width and height; e.g. width
            // 2 with height 0 and radius 0 is not.
            return colliderRadius > 0 || ( colliderHeight > 0 && colliderWidth > 0 );
        }
    }

    /// <summary>
    /// Reuses existing colliders on the container and adds one only when needed. A box wins over a
    /// circle when both are configured: width 2, height 1 and radius 0.5 enable a 2 by 1 box and
    /// disable the circle. Both outputs are the components found or added, and may be null when
    /// none exists and none is needed.
    /// </summary>
    public void CreateCollidersOn( GameObject colliderContainer, out BoxCollider2D box, out CircleCollider2D circle )
    {
        circle = colliderContainer.GetComponent<CircleCollider2D>();
        box = colliderContainer.GetComponent<BoxCollider2D>();

        if ( colliderWidth > 0f && colliderHeight > 0f )
        {
            if ( box == null )
            {
                Jot.Out( "Needed to add a box collider to a unit", colliderContainer.transform.parent );
                box = colliderContainer.AddComponent<BoxCollider2D>();
            }
            if ( circle != null )
                circle.enabled = false;
            box.enabled = true;
            box.size = new Vector2( colliderWidth, colliderHeight );
            box.offset = new Vector2( colliderX, colliderY );
            // Both shapes are set as triggers, so they report overlaps without a physical
            // collision response.
            box.isTrigger = true;
        }
        else if ( colliderRadius > 0f )
        {
            if ( circle == null )
            {
                Jot.Out( "Needed to add a circle collider to a unit", colliderContainer.transform.parent );
                circle = colliderContainer.AddComponent<CircleCollider2D>();
            }
            if ( box != null )
                box.enabled = false;
            circle.enabled = true;
            circle.radius = colliderRadius;
            circle.offset = new Vector2( colliderX, colliderY );
            circle.isTrigger = true;
        }
        else
        {
            // With no usable size, both shapes are disabled but not removed, matching isHittable
            // being false.
            if ( box != null )
                box.enabled = false;
            if ( circle != null )
                circle.enabled = false;
        }
    }
}
