/*
 * Sets up a pooled unit each time it comes to life, loading its stats, guns, art, colliders,
 * particles and effect slots from the unit configuration for its template name. Awake allocates
 * the lists once, OnSpawned returns every per-life field to a default, and Init then sets layers,
 * calls ImportConfig to fill stats from config and build guns, art and colliders, and finally sets
 * health and energy from the new maxima. The file also covers the next-state and maneuver handoff,
 * parent and family links between units, reflection-based stat resets, the two stateful effect
 * slots and the fields encoded for network updates.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using DarkTonic.MasterAudio;
using System.Linq;
using CodeStage.AntiCheat.ObscuredTypes;
using VeldeNia.Common;
using Replays;
using PathologicalGames;
using static AnomalyScript;

public partial class UnitScript : GunWielder, IReplayable
{    
    /// <summary>
    /// Records the state to switch to, and the maneuver and action slot that go with it. Maneuver
    /// triggers fire only when the maneuver reference changes and the slot changes too. Moving into
    /// the Armor slot fires OnManeuverStart. Moving out of Armor fires OnManeuverEnd. A move
    /// between two non-Armor slots fires nothing but is still recorded. If the maneuver is
    /// unchanged, ManeuverTriggerAction stays as it was, even when a different slot is passed.
    /// </summary>
    private void SetNextState(States newNextState, ManeuverConfig optionalNewManeuver = null, EquipmentSlot triggerAction = EquipmentSlot.Plane)
    {
        nextState = newNextState;
        // It's possible that the next maneuver is being set to the same as previous maneuver, which is why we're checking for a change
        // It's also possible that the maneuver is the same, but the action is changing. 
        if (nextManeuver != optionalNewManeuver)
        {
            nextManeuver = optionalNewManeuver;
            // Note that this could trigger twice if the maneuver is same but the action is changing. 
            // This happens with barrel roll + brake for FalcEdge so we're adding this feature. 
            if (ManeuverTriggerAction != triggerAction)
            {
                // The way I see it, switching a maneuver category (action) means the prev one has ended and new one has started. 
                if (triggerAction == EquipmentSlot.Armor)
                {
                    // The pilot record can be missing, for example on units without one, so the
                    // trigger is skipped rather than dereferencing null.
                    var playerRecord = this.GetPilot();
                    if (playerRecord != null)
                    {
                        playerRecord.OnTrigger(SkillTriggerType.OnManeuverStart);
                    }
                }
                else if (ManeuverTriggerAction == EquipmentSlot.Armor)
                {
                    // Brake is over is what we're saying
                    var playerRecord = this.GetPilot();
                    if (playerRecord != null)
                    {
                        playerRecord.OnTrigger(SkillTriggerType.OnManeuverEnd);
                    }
                }
                // Updated only after the start or end trigger has been decided, because both
                // checks compare against the slot that was active before this call.
                ManeuverTriggerAction = triggerAction;
            }
        }
    }

    /// <summary>
    /// Keeps the current maneuver and slot, so only the state changes. If nextManeuver already
    /// equals CurrentManeuver, no maneuver trigger can fire from this call.
    /// </summary>
    protected void SetNextSubstate(States newNextState)
    {
        this.SetNextState(newNextState, this.CurrentManeuver, this.ManeuverTriggerAction);
    }

    /// <summary>
    /// Clears the maneuver and falls back to the Plane slot. If an Armor maneuver was pending, this
    /// goes through the Armor-exit branch above and fires OnManeuverEnd.
    /// </summary>
    protected void ReturnToDefaultState()
    {
        this.SetNextState(States.Default);
    }
    
    /// <summary>
    /// Base units report no nearby players; subclasses may override this with a real count.
    /// </summary>
    public virtual int GetNearbyOtherPlayers()
    {
        return 0;
    }

    /// <summary>
    /// Null when the client has no local player record. Callers must handle null, e.g. before the
    /// local player has spawned.
    /// </summary>
    public static GameObject localPlayerUnit
    {
        get
        {
            var localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
            if (localPlayerRecord != null)
            {
                return localPlayerRecord.unit;
            }
            return null;
        }
    }
    /// <summary>
    /// Same lookup as localPlayerUnit, but returns the entity cast to UnitScript. The result is
    /// null when there is no record or the entity is another type.
    /// </summary>
    public static UnitScript localPlayerUnitScript
    {
        get
        {
            var localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
            if (localPlayerRecord != null)
            {
                return localPlayerRecord.entity as UnitScript;
            }
            return null;
        }
    }

    Vector3 GetDamageOffset() { return this.m_damageOffset.XYZ(); }
    /// <summary>
    /// Stores only the X and Y of the offset, and raises the dirty flag so the art position is
    /// recomputed from the new offset.
    /// </summary>
    void SetDamageOffset(Vector3 v)
    {
        // Only X and Y are stored.
        this.m_damageOffset = v.XY();
        isDirtyArtLocalPos = true;
    }
    /// <summary>
    /// Resets the offset through the same path as the setter, so the dirty flag is raised on this
    /// route too.
    /// </summary>
    void SetDamageOffsetZero()
    {
        this.m_damageOffset = Vector2.zero;
        isDirtyArtLocalPos = true;
    }

    protected float GetRecoilY() { return this.m_recoilOffset.y; }
    /// <summary>
    /// Every setter in this group raises a dirty flag: offsets raise the position flag and rolls
    /// raise the rotation flag. Writing the backing fields directly would skip that refresh.
    /// </summary>
    protected void SetRecoilY(float v)
    {
        this.m_recoilOffset.y = v;
        isDirtyArtLocalPos = true;
    }
    protected float GetManeuverRoll() { return this.maneuverRoll; }
    protected void SetManeuverRoll(float v)
    {
        this.maneuverRoll = v;
        isDirtyArtLocalRot = true;
    }
    protected float GetDeathRoll() { return this.deathRoll; }
    protected void SetDeathRoll(float v)
    {
        this.deathRoll = v;
        isDirtyArtLocalRot = true;
    }

    /// <summary>
    /// Runs once per object. The lists are allocated here and then cleared, not reallocated, in
    /// OnSpawned, so a pooled object reuses them.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        children = new List<UnitScript>();
        damageHistory = new List<DamageInfo>();

        // Effects spawned through autoDespawns are parented under this unit's transform.
        autoDespawns.Parent = transform;
        rb2d = GetComponent<Rigidbody2D>();
    }

    /// <summary>
    /// Returns every per-life field to a default, because the same object can be spawned again and
    /// would otherwise keep stats, state and counters from its previous life. Stats left at zero
    /// here are filled by ImportConfig during Init.
    /// </summary>
    protected override void OnSpawned()
    {
        base.OnSpawned();

        _maxHitPoints = 0;
        _maxEnergyPoints = 0.0f;
        _maxTurnRate = 0;
        _minSpeed = 0;
        _maxSpeed = 0;
        _healthRegenRate = 0.0f;
        _energyRegenRate = 0.0f;
        superspeedMinEnergy = 0;
        superspeedSustainEnergy = 0;
        _superspeedFactor = 0.0f;
        superspeedTurnRateMultiplier = 0.0f;
        cloudOffset = 0.0f;
        deathMessage = null;
        art = null;
        spawnInvulnerabilitySeconds = 0.0f;
        defaultGunMountName = null;
        artScale = 0.0f;
        currentTurnRate = 0;
        attacksDisabled = 0;
        secondsUntilTeleport = 0.0f;

        decorativeSafeTimer = true;
        explosionPrefab = "planeExplosion";
        showGunSignal = false;
        damageReduction = 0.0f;

        isLocalPlayerPlane = false;
        m_isPlayingDeathAnimation = (ObscuredBool)false;
        cooldowns.Clear();
        provisionalStatMods.Clear();

        _rudderCommand = 0;
        _throttle = 0;
        _lastNonzeroRudderCommand = 0;

        labelText = null;
        // These are interim values only. Init replaces hit points with maxHitPoints, and replaces
        // energy with maxEnergyPoints on the authoritative side.
        _currentHitPoints = 10f;
        _currentEnergyPoints = 100f;
        enemyTypeMostRecentlyDamagedBy = null;
        rootAncestorOfEnemyTypeMostRecentlyDamagedBy = null;
        parent = null;
        grandParent = null;
        _speedFactor = 1f;
        // The die countdown starts at LIVE_FOREVER, so a freshly spawned unit has no timed death
        // until something sets one.
        dieCountdown = LIVE_FOREVER;
        // A target angle of -1 is used here as the reset value for the maneuver target.
        ManeuverTargetAngle = -1f;
        totalManeuverTime = 0.0f;
        externalDamageBoost.Reset();
        externalSpeedBoost.Reset();
        _gunDamageMod = 1f;
        _gunRangeMod = 1f;
        _gunRangeModOverride = -1f;
        _gunCooldownMod = 1f;
        _gunBulletSpeedModOverride = -1f;

        shieldT = 0;
        damageSinceLastDisplay = 0f;
        healSinceLastDisplay = 0f;

        teleportTargetId = 0;
        teleportingToNexus = false;
        teleportWarmUpImage = null;
        teleportAnimator = null;

        guaranteedTargets.Clear();

        signaling = false;
        statCache.Clear();

        playerClass = null;
        playerVariant = null;
        playerCharacterId = null;
        artReplacement = null;

        currentState = States.Default;
        CurrentManeuver = null;
        nextState = States.Default;
        nextManeuver = null;
        teleportNextFrame = null;
        teleportRotationNextFrame = null;
        ranOutOfSteamThisFrame = false;
        doPinata = true;
        unitConfig = null;

        previousPosition = Vector2.zero;
        m_damageOffset = Vector2.zero;
        prevRotation = 0;
        smoothedBank = 0;
        bankVel = 0;
        m_recoilOffset = Vector2.zero;
        maneuverRoll = 0;
        m_chillOffset = Vector3.zero;
        deathRoll = 0;
        chillPitch = 0;

        // A new counter is created each spawn. The handler is attached to the new instance, so
        // handlers from a previous life are not carried over.
        safetyCounter = new RefCounter();
        safetyCounter.ServiceReleased += this.makeUnsafeFromCounter;

        stuckCounter = new RefCounter();
        stuckCounter.ServiceReleased += this.makeUnstuckFromCounter;

        // The activation time starts equal to the spawn time.
        spawnTime = Phantasm.UnixTimestamp();
        mostRecentActivationTime = spawnTime;

        isDirtyArtLocalPos = true;
        isDirtyArtLocalRot = true;

        // The art parent is reset to identity, so leftover roll, recoil or death offsets from a
        // previous life do not show on the first frame.
        artParent.localPosition = Vector3.zero;
        artParent.localRotation = Quaternion.identity;

        children.Clear();
        damageHistory.Clear();

        // The family gets a new list instead of Clear(). Other units may still hold the old list
        // after MergeFamilyIntoParent, and clearing it would empty their family too.
        family = new List<UnitScript>();
        _guid = null;
        _familyGuid = null;
        _familyRootTemplateName = null;

        spawnTerritory = null;
        spawnSubterritory = null;

        m_hitsRecord.Clear();
        _activeEffects.Clear();
    }

    /// <summary>
    /// Order matters here. Layers are set first. The overrides are stored before ImportConfig,
    /// because GetInitParams reads them later. Config is imported before the name is synced and
    /// before health is set from maxHitPoints. base.Init runs last, and then the permanent-item
    /// maneuver changes are applied.
    /// </summary>
    protected override void Init(EntityParams initParams)
    {
        // pass param defines need to be synced on both client and server scripts

        int layer = this.team.GetPhysicsLayer(bucket);
        // The body, collider and art all take the team's layer for this bucket, so physics and
        // rendering agree about the unit.
        gameObject.layer = layer;
        colliderObject.layer = layer;
        artParent.gameObject.layer = layer;

        // be sure to keep these synced to the occlusion library's team layering
        if (this.additionalLayeredChilds != null && this.additionalLayeredChilds.Length > 0)
        {
            for (int i = 0; i < this.additionalLayeredChilds.Length; i++)
            {
                // Null entries in the array are skipped instead of throwing.
                if (this.additionalLayeredChilds[i] != null)
                {
                    this.additionalLayeredChilds[i].layer = layer;
                }
            }
        }

        this.inventoryOverride = initParams.InvOverride;
        this.pilotOverride = initParams.PilotOverride;
        this.buffsOverride = initParams.BuffsOverride;

        ImportConfig();

        // The object name comes from templateName, which ImportConfig also uses for its config
        // lookup.
        this.name = templateName;
        this.SyncName(this.name);

        // A unit starts as the only member of its own family. SetParent can merge it into a
        // parent's family later.
        this.family.Add(this);

        // Initialize for chillPrevPos and previousPosition, by the time of the first Update call even the server will be updating transform position based on where they are from CurrentVelocity, so we'll need the correct previous position to do that correctly. 
        // Also, we need to ensure that the previousPosition is final at this point so that the rotation x component WONT change over the course of the first frame. Putting this here because CalculateNextPhysicsState is called later in the BulletScript.Init.
        if (initParams.Flags.Is(EntityFlags.IsServer))
        {
            this.previousPosition = transform.position.XY();
            // Only the server registers the unit in its spatial grid.
            gameServer.AddUnitToGrid(this);
        }

        // Set after ImportConfig so it uses the tier-scaled maximum, giving a unit full health at
        // spawn.
        this._currentHitPoints = maxHitPoints;
        if (this.isAuthoritative())
        {
            // Energy is filled only on the authoritative side. Other copies keep the reset value
            // until synced data replaces it.
            this._currentEnergyPoints = maxEnergyPoints;
        }
        this.disableAttackTimeLeft = 0;
        this.canUseActions = true;
        this.bulletBalance = 0.0f;
        
        this._setRudder(0f);
        this._setThrottle(0f);
        this.labelText = String.Empty;

        if (initParams.Flags.Is(EntityFlags.IsServer))
        {
            // Add Scribing Data
            if (gameBase.globals.scribeSpawning && !IsMirror && !unitConfig.noScribing)
            {
                // Scribing tracks spawns only on the server, only when enabled globally, and never
                // for mirrors or configs marked noScribing.
                GameServer.scribing.TrackEnemySpawn(this.guid, templateName);
            }
        }

        if (this.isAuthoritative())
        {
            if (this.spawnInvulnerabilitySeconds > 0.0f)
            {
                // Spawn invulnerability is applied only by the authoritative copy, and only when
                // the config gives a positive duration.
                this.makeInvulnerable(this.spawnInvulnerabilitySeconds);
            }
        }
        
        base.Init(initParams);
        CalculateManeuverChangesFromPermanentItems();
    }
    
    /// <summary>
    /// Waddle waddle this class inherits multiple types of params. So we can just write them all out together. 
    /// </summary>
    private EntityParams GetInitParams(EntityFlags additionalFlags = EntityFlags.None)
    {
        // Combines the stored initFlags with any extra flags by bitwise OR. It reuses the
        // overrides that Init captured from the original params.
        return new EntityParams(initFlags | additionalFlags, this.inventoryOverride, this.pilotOverride, this.buffsOverride);
    }
    
    /// <summary>
    /// Raised at the end of ImportConfig, after stats, guns, art, colliders and immunities are all
    /// in place.
    /// </summary>
    public event Action<UnitScript> ConfigImported;
    /// <summary>
    /// Loads everything driven by the unit configuration. An empty template name or a missing
    /// config logs an error, kills the unit locally with UnitScriptException, and returns before
    /// any stat is set.
    /// </summary>
    public void ImportConfig()
    {
        using (Detector.Block("ImportConfig"))
        {
            UnitConfig unitConfig = null;
            using (Detector.Block("Pre"))
            {
                if (string.IsNullOrEmpty(templateName))
                {
                    ErrorTrackingIntegration.LogError(
                            "Null template name for unit",
                            "shortId: " + this.shortId
                        );

                    gameBase.EntHand.LocalKillUnit(
                        shortId,
                        gameObject,
                        new KillInfo(KillReason.UnitScriptException, currentPos));

                    return;
                }

                unitConfig = SBConfig.Instance.GetUnitConfig(templateName);
                if (unitConfig == null)
                {
                    Jot.Error("Can't find unit configuration for type", templateName, "obj", gameObject);
                    // Gun mounts are cleared before the kill, so none remain from a previous life
                    // of this pooled object.
                    this.ClearAllGunMounts();

                    gameBase.EntHand.LocalKillUnit(
                        shortId,
                        gameObject,
                        new KillInfo(KillReason.UnitScriptException, currentPos));

                    return;
                }

                this.unitConfig = unitConfig;

                if (unitConfig.networkUpdateCutoff > 0.0f)
                {
                    // A positive networkUpdateCutoff replaces the descriptor's visible radius.
                    // Zero or less keeps the existing radius.
                    descriptor.visibleRadius = unitConfig.networkUpdateCutoff;
                }
            }

            using (Detector.Block("Variables"))
            {
                // The tier multiplier scales hit points and health regen only. For example, a
                // config with 20 hit points and a multiplier of 1.5 gives maxHitPoints 30; energy,
                // speed and turning are not scaled.
                var healthMult = SBConfig.Instance.GetTierConfig().GetHealthMultiplier(unitConfig.cappedTier);
                maxHitPoints = healthMult * unitConfig.maxHitPoints;
                maxEnergyPoints = unitConfig.maxEnergyPoints;
                maxTurnRate = unitConfig.maxTurnRate;
                minSpeed = unitConfig.minSpeed;
                maxSpeed = unitConfig.maxSpeed;
                healthRegenRate = healthMult * unitConfig.healthRegenRate;
                energyRegenRate = unitConfig.energyRegenRate;
                superspeedMinEnergy = unitConfig.superspeedMinEnergy;
                superspeedFactor = unitConfig.superspeedFactor;
                superspeedSustainEnergy = unitConfig.superspeedSustainEnergy;
                superspeedTurnRateMultiplier = unitConfig.superspeedTurnRateMultiplier;
                cloudOffset = unitConfig.cloudOffset;
                deathMessage = unitConfig.deathMessage;
                artScale = unitConfig.artScale;
                art = unitConfig.art;
                spawnInvulnerabilitySeconds = unitConfig.spawnInvulnerabilitySeconds;
                explosionPrefab = unitConfig.explosionPrefab;
                showGunSignal = unitConfig.showGunSignal;
                maxGunRotationAngleOffset = unitConfig.maxGunRotationAngleOffset;
                showAimHelperGun = unitConfig.showAimHelperGun;
                showAimHelperMove = unitConfig.showAimHelperMove;

                spawnDuration = unitConfig.spawnDuration;
                spawnPFXPrefab = unitConfig.spawnPFXPrefab;
                spawnPFXRotateRandomly = unitConfig.spawnPFXRotateRandomly;
                useSpawnDuration = unitConfig.useSpawnDuration;
            }

            using (Detector.Block("GunSignalCleanup"))
            {
                IList<GunMountInfo> mounts = GetGunMounts();
                for (int i = 0; i < mounts.Count; ++i)
                {
                    // Every mount is cleaned up before SetupGunMounts replaces them, so old mounts
                    // leave no signal state behind.
                    GunSignalCleanup(mounts[i]);
                }
            }

            SetupGunMounts(unitConfig, SBConfig.Instance);

            using (Detector.Block("Variant"))
            {
                // A player class overrides the config's art and scale with its variant. The class
                // default variant is used when none is set.
                if (playerClass != null)
                {
                    var playerVariant = this.playerVariant ?? playerClass.GetDefaultVariant();
                    art = playerVariant.prefab;
                    artScale = playerVariant.artScale;
                }
            }

            SetupArt();
            setColliders(unitConfig);

            using (Detector.Block("Kinematic"))
            {
                // Units with a configured maxSpeed of exactly zero get a kinematic body, so
                // physics forces do not move them.
                rb2d.isKinematic = unitConfig.maxSpeed == 0;
            }

            using (Detector.Block("Invis"))
            {
                // A unit with the invisible art name, no box or circle size, and no guns is hidden
                // from every viewpoint.
                if (art == "!EnemyInvisible"
                    && unitConfig.colliderHeight <= 0
                    && unitConfig.colliderWidth <= 0
                    && unitConfig.colliderRadius <= 0
                    && GetGunMounts().Count == 0)
                {
                    descriptor.isVisibleOnlyToViewpoint = Nobody;
                }
            }

            using (Detector.Block("Immunities"))
            {
                // Permanent immunities are reset before the config list is applied, so immunities
                // from a previous template do not carry over.
                _activeEffects.ResetPermanentImmunities();

                if (unitConfig.effectImmunities != null)
                {
                    foreach (var i in unitConfig.effectImmunities)
                    {
                        _activeEffects.SetPermanentImmunity(i, 1f);
                    }
                }
            }
            
            using (Detector.Block("ConfigImported"))
            {
                if (ConfigImported != null)
                {
                    ConfigImported(this);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds all mounts from the config. Capacity is reserved for at least one mount even when
    /// the config lists none. Each mount is placed in the Main group, and sync links are set up
    /// after every mount exists.
    /// </summary>
    protected virtual void SetupGunMounts(UnitConfig config, SBConfig configInstance)
    {
        using (Detector.Block("SetupGunMounts"))
        {
            ClearAllGunMounts();
            EnsureGunMountCapacity(config.gunMounts == null ? 1 : config.gunMounts.Length);

            if (config.gunMounts != null)
            {
                for (int i = 0; i < config.gunMounts.Length; i++)
                {
                    var mount = GunMountInfo.Get(this, config.gunMounts[i], configInstance, group : GunGroup.Main);

                    AddGunMount(mount);
                }
            }

            SetupGunSync(config);
        }
    }

    /// <summary>
    /// Links each mount with a syncTo name to its parent mount. The parent is found by the config's
    /// name-to-index map, so that map's indexes must match the order of the mount list. Unknown
    /// names are logged and the mount is left unsynced.
    /// </summary>
    protected void SetupGunSync(UnitConfig config)
    {
        var mounts = GetGunMounts();
        for (int i = 0, imax = mounts.Count; i < imax; i++)
        {
            var mount = mounts[i];
            string parentMountName = mount.syncTo;

            if (!string.IsNullOrEmpty(parentMountName))
            {
                int parentIndex;
                if (!config.gunMountIndexesByName.TryGetValue(parentMountName, out parentIndex))
                {
                    Jot.Error("Not able to find mount to sync to", parentMountName, config.gunMountIndexesByName.Count);
                    continue;
                }

                var parent = mounts[parentIndex];
                parent.AddSyncedMount(mount);
            }
        }
    }
    
    /// <summary>
    /// Scales below 0.01 are treated as unset and replaced with 1. When art is hidden, the scale is
    /// still applied and the PlaneEffects component is despawned. The art object is created only if
    /// none exists yet, so the spawn effect plays only when it is first created.
    /// </summary>
    protected void SetupArt()
    {
        using (Detector.Block("SetupArt"))
        {
            if (artScale < 0.01f)
            {
                Jot.Warn("ArtScale very small, setting to 1 " + this.artScale + " on " + this.templateName + " " + this.shortId);
                this.artScale = 1f;
            }

            var lbp = GetComponent<PlaneEffects>();

            if (!DoesShowArt())
            {
                setScale(artScale);

                if (lbp != null)
                {
                    lbp.ManualDespawn();
                }
                return;
            }

            if (art == null)
            {
                art = AutoArt();
                Jot.Warn("No art specified for " + templateName + ", using autoArt: " + art);
            }

            if (artObject == null)
            {
                // The art path may be swapped by ApplyArtReplacement before the object is created
                // in the Planes pool.
                string artPrefabPath = ApplyArtReplacement(art);
                
                SetupArtObject(artPrefabPath, "Planes");

                if (!string.IsNullOrEmpty(unitConfig.spawnEffect))
                {
                    ShowSpawnEffect(unitConfig.spawnEffect);
                }
            }

            setScale(artScale);

            if (lbp != null)
            {
                lbp.SetupArt(artObject);
            }
            
            // Particle emitters are not created while the unit is still spawning.
            if (!this.IsSpawning)
            {
                SetupParticleEmitters();
            }
        }
    }

    /// <summary>
    /// Old emitters are released first, so calling this again does not stack duplicates. Each
    /// particle position gets one emitter per system, all following artParent at that position's
    /// offset and rotation. An emission type other than Distance or Time throws
    /// NotSupportedException.
    /// </summary>
    private void SetupParticleEmitters()
    {
        CleanupParticleEmitters();
        
        if(unitConfig.particlePositions == null || unitConfig.particlePositions.Length == 0)
        {
            return;
        }

        foreach (var posConfig in unitConfig.particlePositions)
        {
            var particles = AllParticlesHolder.Instance.Get(posConfig.name);
            
            var particleManager = ExplicitParticleManager.Instance;
            
            var toFollow = artParent;

            for (int i = 0; i < particles.Systems.Count; i++)
            {
                ExplicitEmitter emitter = null;

                var emitBy = particles.EmitBy;
                switch (emitBy)
                {
                    case ExplicitEmissionType.Distance:
                        emitter = particleManager.GetSystemDistance(particles.Systems[i], toFollow);
                        break;

                    case ExplicitEmissionType.Time:
                        emitter = particleManager.GetSystemTime(particles.Systems[i], toFollow);
                        break;

                    default:
                        throw new NotSupportedException("Don't support emission type " + particles.EmitBy + " yet");
                }

                emitter.useRotation = particles.doesUseRotation;
                emitter.offsetRelativeToTransform = posConfig.pos;
                emitter.rotationRelativeToTransform = Quaternion.Euler(posConfig.rot);

                // The emitter is kept in particleEmitters so CleanupParticleEmitters can later
                // remove it from the manager and return it to the pool.
                particleEmitters.Add(emitter);
                particleManager.Add(emitter);
            }
        }
    }

    /// <summary>
    /// Each emitter is unregistered from the manager before it goes back to its pool, and the list
    /// is then emptied.
    /// </summary>
    private void CleanupParticleEmitters()
    {
        var particleManager = ExplicitParticleManager.Instance;
        for (int i = 0; i < particleEmitters.Count; ++i)
        {
            particleManager.Remove(particleEmitters[i]);
            particleManager.PutInPool(particleEmitters[i]);
        }

        particleEmitters.Clear();
    }

    private void ShowSpawnEffect(string spawnEffectName)
    {
        autoDespawns.SpawnAutoDespawnEffect("PFX", spawnEffectName);
    }

    /// <summary>
    /// Chooses default art from stats when the config names none. Player-team units always get
    /// small1. For other units, a first pass picks by hit points and by a turn-rate-to-speed ratio
    /// above 36. A second pass then overrides that pick: a maxSpeed below 0.45 gives blimp1
    /// whatever the hit points, and otherwise more than 60 hit points gives bomber1.
    /// </summary>
    private string AutoArt()
    {
        string ret = "small1";

        if (team != Team.playerTeam)
        {
            if (maxHitPoints < 7)
            {
                ret = "small6";
            }
            else if (maxHitPoints < 10)
            {
                if (maxTurnRate / maxSpeed > 36)
                {
                    ret = "small5";
                }
                else
                {
                    ret = "small3";
                }
            }
            else
            {
                if (maxTurnRate / maxSpeed > 36)
                {
                    ret = "small2";
                }
                else
                {
                    ret = "small4";
                }
            }

            if (maxSpeed < 0.45f)
            {
                ret = "blimp1";
            }
            else if (maxHitPoints > 60)
            {
                ret = "bomber1";
            }
            else if (maxHitPoints >= RUDDER_SLEW_LIMIT)
            {
                if (maxSpeed < 1.3f)
                {
                    ret = "medium1";
                }
                else
                {
                    ret = "medium2";
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Two slots hold stateful effects, filled alternately. From index 0, the first start fills
    /// slot 1, the second fills slot 2, and a third overwrites slot 1. A config that already
    /// matches either slot is ignored.
    /// </summary>
    public void StartStatefulEffect(StatefulEffectConfig effectToStart, StatefulEffectInstance.SourceType source)
    {
        StatefulEffectInstance newEffect = new StatefulEffectInstance();
        newEffect.config = effectToStart;
        newEffect.Source = source;

        if (effectState1.Equals(effectToStart) || effectState2.Equals(effectToStart))
        {
            // The effect is already on the entity, nothing to do
            return;
        }
        
        if (nextStatefulEffectIndex == 0)
        {
            SyncEffectState1(newEffect);
            nextStatefulEffectIndex = 1;
        }
        else
        {
            SyncEffectState2(newEffect);
            nextStatefulEffectIndex = 0;
        }
    }

    public bool HasStatefulEffect(StatefulEffectInstance.SourceType source)
    {
        if (!effectState1.IsNone && effectState1.Source == source)
        {
            return true;
        }

        if (!effectState2.IsNone && effectState2.Source == source)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears whichever slot matches the config, checking slot 1 first. It points
    /// nextStatefulEffectIndex at the freed slot, so the next start reuses that slot instead of
    /// overwriting the other one.
    /// </summary>
    public void EndStatefulEffect(StatefulEffectConfig effectToEnd)
    {
        var effect = StatefulEffectInstance.None;
        if (effectState1.Equals(effectToEnd))
        {
            SyncEffectState1(effect);
            nextStatefulEffectIndex = 0;
        }
        else if (effectState2.Equals(effectToEnd))
        {
            SyncEffectState2(effect);
            nextStatefulEffectIndex = 1;
        }
    }

    /// <summary>
    /// Checks both slots separately, so effects from the same source in both slots are each ended.
    /// </summary>
    public void EndStatefulEffectsFromSource(StatefulEffectInstance.SourceType source)
    {
        if (!effectState1.IsNone && effectState1.Source == source)
        {
            EndStatefulEffect(effectState1.config);
        }

        if (!effectState2.IsNone && effectState2.Source == source)
        {
            EndStatefulEffect(effectState2.config);
        }
    }

    /// <summary>
    /// Builds the box or circle collider from the config. Wall units also get a pooled wall
    /// collider, and the hitbox viewer is refreshed with the new shapes.
    /// </summary>
    protected void setColliders(UnitConfig config)
    {
        using (Detector.Block("setColliders"))
        {
            BoxCollider2D box;
            CircleCollider2D circle;
            config.CreateCollidersOn(colliderObject, out box, out circle);

            if (config.isWall)
            {
                SetupWall();
            }

            UpdateHitboxViewer(box, circle);
        }
    }

    /// <summary>
    /// Any existing wall collider is despawned first, so a re-import does not leave two. The new
    /// one is a child of this unit, placed on the Wall layer for this bucket.
    /// </summary>
    private void SetupWall()
    {
        TeardownWall();

        SpawnPool wallPool = PoolManager.Pools["Walls"];
        var prefab = wallPool.prefabs["WallCollider"];
        wallCollider = wallPool.Spawn(prefab, this.transform);
        wallCollider.localPosition = Vector3.zero;
        wallCollider.localRotation = prefab.localRotation;
        wallCollider.gameObject.layer = StaticLayers.GetLayer(GameLayer.Wall, this.bucket);
    }

    private void TeardownWall()
    {
        if (wallCollider == null)
        {
            return;
        }

        SpawnPool wallPool = PoolManager.Pools["Walls"];
        // Unparented before despawning, so the pooled collider no longer follows this unit.
        wallCollider.parent = null;
        wallPool.Despawn(this.wallCollider);
        wallCollider = null;
    }

    /// <summary>
    /// Runs only when art is shown and hitbox display is on. It adds the viewer component once and
    /// then reuses it.
    /// </summary>
    private void UpdateHitboxViewer(BoxCollider2D box, CircleCollider2D circle)
    {
        if(!DoesShowArt())
        {
            return;
        }
        
        if (HitboxViewer.IsShowingHitboxes())
        {
            
            HitboxViewer hitboxViewer = this.colliderObject.GetComponent<HitboxViewer>();
            if (hitboxViewer == null)
            {
                hitboxViewer = this.colliderObject.AddComponent<HitboxViewer>();
            }
            
            if (hitboxViewer != null)
            {
                hitboxViewer.Activate(box, circle);
            }
        }
    }
    
    protected ManeuverConfig GetManeuverConfig(string maneuverName)
    {
        // Looked up by the string's reliable hash, as the action table is keyed. Returns null when
        // the action is missing or is not a maneuver.
        IActionableConfig action = SBConfig.Instance.GetActionWithIDHash(maneuverName.GetReliableHash());
        ManeuverConfig retConfig = action as ManeuverConfig;
        return retConfig;
    }

    /// <summary>
    /// Shared by all units and keyed only by name. The first FieldInfo or PropertyInfo found for a
    /// name is reused for later lookups. Misses are not cached, so a missing name warns on every
    /// call.
    /// </summary>
    static Dictionary<string, object> s_configFieldCache = new Dictionary<string, object>();

    /// <summary>
    /// A public field is tried before a property with the same name. The result is a reflection
    /// member object, not the field's value.
    /// </summary>
    public object GetConfigField(string fieldName)
    {
        object memberFound = null;

        if (!s_configFieldCache.TryGetValue(fieldName, out memberFound))
        {
            memberFound = unitConfig.GetType().GetField(fieldName);
            if (memberFound == null)
            {
                memberFound = unitConfig.GetType().GetProperty(fieldName);
                if (memberFound == null)
                {
                    Jot.Warn(templateName, shortId, "has no field or property", fieldName);
                    return null;
                }
            }

            s_configFieldCache[fieldName] = memberFound;
        }

        return memberFound;
    }

    static Dictionary<string, object> s_fieldCache = new Dictionary<string, object>();

    /// <summary>
    /// Same lookup as GetConfigField, but on this unit's runtime type, with a separate shared
    /// cache.
    /// </summary>
    public object GetField(string fieldName)
    {
        object memberFound = null;

        if (!s_fieldCache.TryGetValue(fieldName, out memberFound))
        {
            memberFound = this.GetType().GetField(fieldName);
            if (memberFound == null)
            {
                memberFound = this.GetType().GetProperty(fieldName);
                if (memberFound == null)
                {
                    Jot.Warn(templateName, shortId, "has no field or property", fieldName);
                    return null;
                }
            }

            s_fieldCache[fieldName] = memberFound;
        }

        return memberFound;
    }

    /// <summary>
    /// Copies a stat's value from the config back onto the unit field or property with the same
    /// name. The config member must hold a boxed float, because the (float) unboxing cast throws
    /// InvalidCastException for other types such as int. An unknown name does nothing.
    /// </summary>
    public void ResetStat(string statName)
    {
        object whatIsStat = GetConfigField(statName);
        var asPropInfo = whatIsStat as System.Reflection.PropertyInfo;
        if(asPropInfo != null)
        {
            var currentStat = (float)asPropInfo.GetValue(unitConfig, null);
            ChangeStat(statName, currentStat);
        }
        else
        {
            var asFieldInfo = whatIsStat as System.Reflection.FieldInfo;
            if (asFieldInfo != null)
            {
                var currentStat = (float)asFieldInfo.GetValue(unitConfig);
                ChangeStat(statName, currentStat);
            }
        }
    }

    /// <summary>
    /// Writes a float to this unit's field or property named statName. An unknown name is silently
    /// ignored. Reflection throws if the member's type cannot accept a float.
    /// </summary>
    public void ChangeStat(string statName, float statValue)
    {
        object statToSet = GetField(statName);
        var asPropInfo = statToSet as System.Reflection.PropertyInfo;
        if (asPropInfo != null)
        {
            asPropInfo.SetValue(this, statValue, null);
        }
        else
        {
            var asFieldInfo = statToSet as System.Reflection.FieldInfo;
            if (asFieldInfo != null)
            {
                asFieldInfo.SetValue(this, statValue);
            }
        }
    }

    public IList<UnitScript> GetWholeFamily()
    {
        return family;
    }


    /// <summary>
    /// grandParent stores the root of the chain, not literally the parent's parent. SetParent
    /// copies it from the parent's own root, so for a chain A to B to C, C's grandParent is A.
    /// </summary>
    public UnitScript GetRootAncestor()
    {
        return grandParent != null ? grandParent : this;
    }

    public List<UnitScript> GetChildren()
    {
        return children;
    }

    /// <summary>
    /// Points every unit in the child's family at the parent's list and copies the parent's family
    /// guid and root template name onto each. Contains prevents duplicate entries. For example,
    /// child family [C, D] and parent family [P] become one shared list [P, C, D].
    /// </summary>
    private static void MergeFamilyIntoParent(UnitScript child, UnitScript parent)
    {
        var family = child.family;
        for (int i = 0; i < family.Count; i++)
        {
            var unit = family[i];
            unit.family = parent.family;
            unit.familyGuid = parent.familyGuid;
            unit.familyRootTemplateName = parent.familyRootTemplateName;
            if (!parent.family.Contains(unit))
            {
                parent.family.Add(unit);
            }
        }
        child.family = parent.family;
    }

    private void ClearParent()
    {
        this.parent = null;
    }

    /// <summary>
    /// Sets the parent and the root ancestor, then merges families. p must be non-null, because it
    /// is dereferenced here.
    /// </summary>
    public void SetParent(UnitScript p)
    {
        this.parent = p;
        this.grandParent = p.GetRootAncestor();
        MergeFamilyIntoParent(this, this.parent);
    }

    /// <summary>
    /// Treats a parent whose health fraction is zero or below as gone, returning null. The stored
    /// reference is kept.
    /// </summary>
    public UnitScript GetParent()
    {
        if (this.parent == null) return null;
        if (parent.getHealth() > 0) return parent;
        else return null;
    }

    public void TrackChild(UnitScript child)
    {
        this.children.Add(child);
    }

    public void UntrackChild(UnitScript child)
    {
        children.Remove(child);
    }

    public int GetNumChildren()
    {
        return this.children.Count();
    }

    /// <summary>
    /// Builds this unit's network update. Name and energy are sent only for player-team units.
    /// Health is also sent for other units when the stats display allows it. Ammo comes from the
    /// first mount only, and gun signal data is added only when showGunSignal is set.
    /// </summary>
    protected override void encodeFields(FieldUpdate fields)
    {
        fields.ApplyPosition(this.transform.position);
        fields.ApplyVelocity(currentVelocity);
        fields.ApplyRotation(this.currentRotation);
        fields.ApplyAim(getLimitedGunRotation());
        fields.ApplyState(currentState);

        bool isPlayerTeam = (team == Team.playerTeam);

        if (isPlayerTeam)
        {
            fields.ApplyName(labelText);
            fields.ApplyEnergy(getEnergy());
        }

        if (this._decoration.HasDecoration)
        {
            fields.ApplyDecoration(this._decoration);
        }

        if (playerVariant != null)
        {
            // The variant id "default" is sent as null.
            fields.ApplyVariant(playerVariant.id == "default" ? null : playerVariant.id);
        }

        if (isPlayerTeam || UnitStatsDisplay.canShowUnitStats(this, labelText))
        {
            fields.ApplyHealth(getHealth());
        }

        if (GetGunMounts().Count > 0)
        {
            fields.ApplyAmmo(GetGunMounts()[0].CurrentAmmo());
        }

        fields.ApplyScale(_currentScale);
        fields.ApplyFlags(this._flags);

        if (showGunSignal)
        {
            // The writer and stream are static and shared. They are rewound and truncated before
            // each use, so data from the previous unit is not sent.
            UnitScript.s_gunWriter.Seek(0, SeekOrigin.Begin);
            UnitScript.s_gunStream.Seek(0, SeekOrigin.Begin);
            UnitScript.s_gunStream.SetLength(0);

            if (EncodeGunState(UnitScript.s_gunWriter))
            {
                // -1 marks the end of the encoded gun list.
                UnitScript.s_gunWriter.WriteVLI(-1);
                fields.ApplyGuns(UnitScript.s_gunStream.ToArray());
            }
        }

        fields.ApplyEffectState1(this.effectState1);
        fields.ApplyEffectState2(this.effectState2);
        fields.ApplyGunRange(this.gunRangeMod);
        fields.ApplyBulletSpeed(this.gunBulletSpeedMod);
    }

    /// <summary>
    /// Gives every mount a chance to write its signal state with its index, and does not stop at
    /// the first success. It returns true if at least one mount wrote something.
    /// </summary>
    private bool EncodeGunState(EncodingWriter writer)
    {
        bool encodedGunState = false;
        IList<GunMountInfo> mounts = GetGunMounts();
        for (int i = 0; i < mounts.Count; i++)
        {
            var encoded = mounts[i].EncodeSignalState(writer, i);
            if (encoded)
            {
                encodedGunState = true;
            }
        }

        return encodedGunState;
    }

    /// <summary>
    /// Health as a fraction of the maximum, e.g. 15 of 30 gives 0.5. With a maximum of zero, float
    /// division yields infinity or NaN rather than throwing.
    /// </summary>
    public float getHealth()
    {
        float maxHitpoints = maxHitPoints;
        return ((float)this._currentHitPoints / (float)maxHitpoints);
    }

    /// <summary>
    /// Inverse of getHealth. pct is a fraction, so 0.5 with a maximum of 30 stores 15.
    /// </summary>
    public void setHealth(float pct)
    {
        this._currentHitPoints = maxHitPoints * pct;
    }

    public float getEnergy()
    {
        float maxEnergyPts = maxEnergyPoints;
        return ((float)this._currentEnergyPoints / (float)maxEnergyPts);
    }

    /// <summary>
    /// Like setHealth, pct is a fraction of maxEnergyPoints, not an absolute amount.
    /// </summary>
    public void setEnergy(float pct)
    {
        this._currentEnergyPoints = maxEnergyPoints * pct;
    }

    public void setDamageReceivedMultiplier(float multiplier)
    {
        this.damageReceivedMultiplier = multiplier;
    }
}
