/*
 * Drives one pooled projectile from spawn to removal: placement, drawing, hit detection and hit
 * effects. EstablishParameters copies a shot's BulletParameters and config into the fields, lays
 * out the sprites and ends with Init, which resets per-shot state, picks sorting layers, plays the
 * muzzle flash and builds the physics mask. Each frame Extrapolate runs playAnimations, places the
 * bullet from its age, then calls CollisionCheck, which sweeps a circle along the path and hands
 * hits to HandleHit for shield, wall or unit handling. Expend raises Expended once; Kill then
 * plays the hit effects and starts a short fade, after which the entity handler forgets the
 * bullet. CleanUp returns extra sprites and particles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PathologicalGames;
using VeldeNia.Common;

public partial class BulletScript : MonoBehaviour
{
    public const float BULLET_FORWARD_SHIFT = 0f;
    /// <summary>
    /// A bullet whose main sprite has this name counts as invisible in IsInvisible, which hides its
    /// sprites, skips particles and flash, and lets Kill return without an animation.
    /// </summary>
    public const string INVISIBLE_BULLET = "invisible_bullet";

    /// <summary>
    /// The first SpriteRenderer in the children, found in Awake. The list below holds only the
    /// extra renderers spawned for multi-bullets, never mainSprite itself.
    /// </summary>
    SpriteRenderer mainSprite;
    List<SpriteRenderer> sprites;
    /// <summary>
    /// These are overwritten from the BulletConfig by ApplyConfig on every EstablishParameters;
    /// playAnimations reads the rotation and pulse values each frame.
    /// </summary>
    public bool shouldFaceCamera;
    public float rotationPerSecond;
    public float pulseScaleVariationPct;
    public float pulsesPerSecond;
    public string bulletConfigName;
    /// <summary>
    /// This field shadows the inherited transform property. It is filled once in Awake, so it is
    /// null until Awake has run.
    /// </summary>
    Transform transform;
    /// <summary>
    /// Base scale and color from the config. The pulse scales around this scale, and
    /// RefreshPaletteAndHue starts each recolor from this color.
    /// </summary>
    Vector3 originalSpriteScale;
    Color originalSpriteColor;
    /// <summary>
    /// Static and shared by all bullets; when true, ally bullets not fired by the local player's
    /// plane take otherPlayerBulletAlpha in EstablishParameters.
    /// </summary>
    public static bool usesLowerPlayerAlpha = false;

    /// <summary>
    /// Runs once per pooled instance, not per shot. The sprites list created here is reused across
    /// shots, and CleanUpMultiple empties it.
    /// </summary>
    protected void Awake()
    {
        transform = GetComponent<Transform>();
        if( mainSprite == null ) {
            mainSprite = GetComponentInChildren<SpriteRenderer>();
        }
        if( sprites == null ) {
            sprites = new List<SpriteRenderer>();
        }
        // Age-step thresholds for CollisionCheck: a step at or past maxDeltaSweep shrinks the
        // sweep to one point, and one at or past maxDeltaCollide skips the check for bullets of
        // teams hostile to the player team.
        maxDeltaSweep = SBConfig.Instance.GetGlobalConfig().bulletMaxDeltaSweep;
        maxDeltaCollide = SBConfig.Instance.GetGlobalConfig().bulletMaxDeltaCollide;
    }

    static Vector2 s_wallOriginToBoundingBoxCorner;
    /// <summary>
    /// Must run before any HitWallEnemies call. Until then the offset is the zero vector and the
    /// wall query box collapses to a single point.
    /// </summary>
    public static void SetupStaticBulletScript() {
        s_wallOriginToBoundingBoxCorner = Vector2.one * 0.5f * 3f / Mathf.Sin(45f);
    }

    /// <summary>
    /// Defaults only; ApplyConfig replaces both from the BulletConfig before any collision check of
    /// a configured shot.
    /// </summary>
    public Vector2 colliderSize = new Vector2(0.16f, 0.5f);
    public Vector2 colliderOffset = new Vector2(0, 0);

    /// <summary>
    /// Scratch buffers shared by every bullet, so their contents are valid only right after the
    /// call that filled them. The sweep keeps at most two hits, and a wall splash at most ten
    /// colliders.
    /// </summary>
    static RaycastHit2D[] s_hits = new RaycastHit2D[2];
    static Collider2D[] s_colliders = new Collider2D[10];
    /// <summary>
    /// Sweeps a circle from where the previous check ended to the current tip of the bullet's
    /// capsule, then resolves hits. Piercing bullets handle every hit, bullets with a target handle
    /// only that unit, and the rest handle the first hit only. It returns early once the bullet is
    /// dying, fading or inactive.
    /// </summary>
    public void CollisionCheck(float deltaAge) {
        if(isTerminated || isDeathRequested || !gameObject.activeSelf) {
            return;
        }

        // A negative or too-large age step means the frame jumped. For bullets whose team is an
        // enemy of the player team, the check is skipped and previousCollisionCheck is not
        // advanced.
        if ( deltaAge < 0 || deltaAge >= maxDeltaCollide ) {
            if ( team.isEnemy( Team.playerTeam ) ) {
                return;
            }
        }

        Vector2 newVelNormalized;
        // A stopped bullet still needs a sweep direction, so one is built from rotation: degrees
        // clockwise from +Y. Rotation 0 gives (0,1) and rotation 90 gives (1,0).
        if(currentVelocity.sqrMagnitude == 0) {
            newVelNormalized = Quaternion.AngleAxis(rotation, Vector3.back) * Vector3.up;
        } else {
            newVelNormalized = currentVelocity.normalized;
        }

        // Radius is half the scaled width, widened for side-by-side copies; currHeight is half the
        // scaled length. With scale 1, colliderSize (0.16, 0.5) and multiple 1, radius is 0.08 and
        // currHeight 0.25.
        var currScale = transform.localScale;
        float multipleOffset = (multiple - 1) * multipleSpacing;
        var currRadius = 
            (currScale.x * (colliderSize.x * multiple + multipleOffset / 2f) / 2f);
        var currHeight = 
            (currScale.y * colliderSize.y / 2f);
        
        // The collider's world center. TransformVector applies the bullet's rotation and scale to
        // colliderOffset.
        Vector2 badPosOrigin =
            transform.position.XY() + transform.TransformVector(colliderOffset).XY();
        // The tip is the center of the circle whose front edge reaches the front of the capsule.
        // In the example above it lies 0.25 - 0.08 = 0.17 ahead of the center.
        Vector2 tip = badPosOrigin + newVelNormalized * (currHeight - currRadius);
        // The sweep normally starts at the last checked center, pulled back by the same amount, so
        // nothing passed between frames is skipped. For an enemy-of-player bullet whose step is in
        // the [maxDeltaSweep, maxDeltaCollide) range, it starts at the tip and only the current
        // spot is tested.
        Vector2 holder = (deltaAge >= maxDeltaSweep && team.isEnemy( Team.playerTeam ))
            ? tip
            : previousCollisionCheck - newVelNormalized * (currHeight - currRadius);
        float dist = (tip - holder).magnitude;
        // At most s_hits.Length hits are written. The mask from Init limits hits to enemy units
        // plus walls, unless the bullet ignores walls.
        int nh = Physics2D.CircleCastNonAlloc( holder, currRadius, newVelNormalized, s_hits, dist, collisionMask );

        if(nh > 0) {
            // HandleHit returns at once after the bullet is expended, so a non-piercing outcome
            // inside this loop stops the rest of the hits from acting.
            if(isPiercing) {
                for(int i = 0; i < nh; ++i) {
                    HandleHit(s_hits[i]);
                }
            } else if(targetShortId != 0 && SBConfig.Instance.GetGlobalConfig().doGuaranteedHitBulletsHitOnlyTheirTarget) {
                for(int i = 0; i < nh; ++i) {
                    var hit = s_hits[i];

                    if(hit.collider == null || hit.collider.gameObject == null)
                        continue;

                    UnitScript unitScript = Entity.GetUnitScriptFromCollider(hit.collider);
                    if(unitScript != null && unitScript.shortId == targetShortId) {
                        HandleHit(hit);
                        break;
                    }
                }
            } else {
                // Neither piercing nor targeted, so only the first returned hit counts.
                HandleHit(s_hits[0]);
            }
        }
        // Advanced even without a hit, so the next sweep starts where this one ended.
        previousCollisionCheck = badPosOrigin;
    }

    /// <summary>
    /// Sets only the motion fields. No config, team, mask or Init runs, so collision and drawing
    /// depend on whatever state the instance already has.
    /// </summary>
    public void EstablishForTesting(Vector2 startPosition, float rotation, float speed) {
        this.startPosition = startPosition;
        this.currentPos = startPosition;
        this.rotation = rotation;
        this.currentVelocity = (Quaternion.AngleAxis(rotation, Vector3.back) * Vector3.up) * speed;
    }

    /// <summary>
    /// Order matters here. gameBase must be set before setOwningUnitFromId and Init use it.
    /// multiple and multipleSpacing must be set before ApplyConfig lays out the sprites. Alpha,
    /// palette and hue must be set before RefreshPaletteAndHue, and Init comes last.
    /// </summary>
    public void EstablishParameters( BulletParameters parameters, float age, EntityBucket bucket, GameBase gameBase ) {
        this.bucket = bucket;
        this.gameBase = gameBase;

        PlayerRecord localPlayer = GameClient.Instance.GetLocalPlayerRecord();
        // Bullets fired by the local player's own entity use the mount's local config; all others
        // use the shared one.
        bool isLocallyFired = localPlayer != null && localPlayer.entity != null && parameters.ownerId == localPlayer.entity.shortId;
        BulletConfig bulletConfig = isLocallyFired ? parameters.gmi.localBulletConfig : parameters.gmi.bulletConfig;
        // Returns before anything below runs, so this shot gets no team, velocity or Init.
        if(bulletConfig == null) {
            Jot.Error( "Null bulletConfig for mount", parameters.gmi );
            return;
        }
        if( mainSprite == null ) {
            Jot.Error( "Bullet main sprite is null", bulletConfig.name );
        }

        multiple = parameters.multiple;
        // Each extra copy is a sprite-only object from the "Units" pool, parented to this bullet;
        // multiple 3 spawns two. CleanUpMultiple despawns them.
        if(multiple > 1) {
            var pool = PoolManager.Pools["Units"];
            var prefab = pool.prefabs["bulletSpriteOnly"];
            for(var i = 0; i < multiple - 1; ++i) {
                var nextSprite = pool.Spawn(prefab, transform);
                sprites.Add(nextSprite.GetComponent<SpriteRenderer>());
            }
        }
        multipleSpacing = SBConfig.Instance.GetGlobalConfig().bulletMultipleSpacing;
        ApplyConfig( bulletConfig );

        this.isAuthoritative = parameters.isAuthoritative;
        this.bulletId = parameters.id;
        this.team = parameters.team;
        this.effect = parameters.gmi.effect;
        this.effectAmount = parameters.EffectAmount;
        this.effectTime = parameters.gmi.effectTime;
        this.effectDamage = parameters.EffectDamage;
        // An effect with no duration is fully disabled, which also stops SpawnParticles and
        // PlayDestroyedAnimation from choosing elemental visuals.
        if( this.effectTime <= 0f ) {
            this.effectTime = 0f;
            this.effect = EffectType.None;
            this.effectAmount = 0f;
        }

        this.setSize( parameters.gmi.bulletSize );
        this.setDamage( parameters.damage );
        this.setLifetime( parameters.lifetime );
        this.setOwningUnitFromId( parameters.ownerId );
        this.doesShowHitFX = parameters.showHitFX;

        bool isOwnerLocalPlayerPlane = false;
        this.artReplacement = null;
        // Art replacement comes from the owner's entity. Bullets fired by a green-team unit whose
        // root ancestor is the local player's plane are marked as owned by the local player.
        if ( this.owningUnit != null ) {
            this.artReplacement = this.owningUnit.entity != null ? this.owningUnit.entity.GetArtReplacement() : null;
            
            UnitScript owningUnitScript = this.owningUnit.entity as UnitScript;
            isOwnerLocalPlayerPlane = owningUnitScript != null && owningUnitScript.isLocalPlayerPlane;
            if ( owningUnitScript != null && owningUnitScript.team == Team.greenTeam ) {
                UnitScript ancestor = owningUnitScript.GetRootAncestor();
                if ( ancestor != null && ancestor.isLocalPlayerPlane ) {
                    isOwnedByLocalPlayer = true;
                }
            }
        }

        // Ally bullets from other players are drawn at a lower alpha only when the static switch
        // is on; all other bullets get full alpha.
        if ( usesLowerPlayerAlpha && !isOwnerLocalPlayerPlane && team.isAlly( Team.playerTeam ) ) {
            this.alpha = SBConfig.Instance.GetGlobalConfig().otherPlayerBulletAlpha;
        } else {
            this.alpha = 1;
        }

        this.palette = parameters.gmi.bulletPalette;
        this.hue = parameters.gmi.bulletHue;
        RefreshPaletteAndHue();

        this.isPiercing = parameters.gmi.isPiercing;
        this.isRicocheting = parameters.gmi.isRicocheting;
        this.isIgnoringWalls = parameters.gmi.isIgnoringWalls;

        this.spawnTime = parameters.spawnTime;
        this.rotation = parameters.rotation;
        // Speed along the rotation direction; rotation 90 and speed 10 give velocity (10, 0).
        this.currentVelocity = (Quaternion.AngleAxis(rotation, Vector3.back) * Vector3.up) * parameters.speed;
        this.targetShortId = parameters.targetShortId;
        this.targetPosition = null;
        this.isShowingFlash = parameters.gmi.isShowingFlash;
        this._age = age;
        this._lastUpdateAge = this.spawnTime;
        this.Init(parameters.startPosition, parameters.gmi.flashPrefab);
    }

    /// <summary>
    /// Mirror and Server bucket bullets are never drawn. Otherwise the bullet is invisible only
    /// when its sprite carries the INVISIBLE_BULLET name.
    /// </summary>
    bool IsInvisible {
        get {
            if ( this.bucket == EntityBucket.Mirror || this.bucket == EntityBucket.Server ) {
                return true;
            }
            return this.mainSprite != null && this.mainSprite.sprite != null && this.mainSprite.sprite.name == INVISIBLE_BULLET;
        }
    }

    #region Accessors
    /// <summary>
    /// Stands in as the owner id in hit reports when no owning unit record was found.
    /// </summary>
    public int OwningUnitId {
        get { return owningUnit != null ? owningUnit.shortId : -2; }
    }

    public float Internal_damage { get { return this._damage; } }
    public EffectType Internal_effect { get { return this.effect; } }
    public float Internal_effectAmount { get { return this.effectAmount; } }
    public float Internal_effectTime { get { return this.effectTime; } }
    public float Internal_effectDamage { get { return this.effectDamage; } }
    public bool Internal_isPiercing { get { return this.isPiercing; } }
    #endregion


    public EntityBucket bucket;
    public GameBase gameBase;
    public ExplicitParticlesHolder particles;

    protected float _damage;
    /// <summary>
    /// _age is seconds since spawnTime as set by Extrapolate. _lastUpdateAge keeps the previous age
    /// so each frame's deltaAge can be taken, and detectFizzle compares _age to _lifetime.
    /// </summary>
    protected float _age;
    protected float _lastUpdateAge;
    float _lifetime;
    float _currentScale;
    public float spawnTime;
    public Vector2 startPosition;
    bool doesShowHitFX;

    /// <summary>
    /// Both lists are cleared in Init so a pooled bullet starts each shot empty.
    /// </summary>
    List<int> unitsDamaged = new List<int>(3);

    float maxDeltaSweep;
    float maxDeltaCollide;

    bool isAuthoritative;

    protected NetworkUnitRecord owningUnit;
    List<int> unitsTracked = new List<int>(3);

    public BulletId bulletId;
    public float rotation;
    public Vector2 currentPos;
    public Vector2 currentVelocity;
    public Team team;
    public bool initialized;
    EffectType effect;
    float effectAmount;
    float effectTime;
    float effectDamage;
    int multiple;
    int targetShortId;
    /// <summary>
    /// The target's last seen position. It survives the target's disappearance, so the bullet keeps
    /// flying to that spot.
    /// </summary>
    Vector3? targetPosition;
    bool isPiercing;
    bool isRicocheting;
    bool isIgnoringWalls;
    /// <summary>
    /// Ricochet cooldown state: lastRicochet holds Time.fixedTime of the last bounce, and
    /// numRicochets caps bounces in HandleWallFizzle.
    /// </summary>
    float lastRicochet;
    int numRicochets;
    bool isOwnedByLocalPlayer;
    /// <summary>
    /// World center at the end of the last sweep; the next CollisionCheck starts from here.
    /// </summary>
    Vector2 previousCollisionCheck;
    int collisionMask;
    bool isShowingFlash = true;

    /// <summary>
    /// isDeathRequested is set once by Expend. isTerminated marks the fade started by Kill, timed
    /// by terminatedClock.
    /// </summary>
    public bool isDeathRequested;
    bool isTerminated;
    float terminatedClock;
    float alpha = 1f;

    public ArtReplacementConfig artReplacement;

    string palette;
    string hue;
    float multipleSpacing;

    /// <summary>
    /// Resets everything a pooled bullet carries over from its previous shot, then sets up visuals
    /// and the collision mask for this one.
    /// </summary>
    void Init(Vector2 startPosition, string flashPrefab )
    {
        this.startPosition = startPosition;
        this.currentPos = startPosition;

        this.enabled = true;
        this.isDeathRequested = false;
        this.isTerminated = false;
        this.terminatedClock = 0;
        if(this.shouldFaceCamera) {
            SpritesFaceCamera();
        }

        this.lastRicochet = 0;
        this.numRicochets = 0;

        bool isInvisible = IsInvisible;

        // Particles from a previous shot are switched off before new ones are taken, or they would
        // keep following this transform.
        if(this.particles != null) {
            this.particles.OnDisable();
        }

        if(isInvisible) {
            this.particles = null;
        } else {
            SpawnParticles();
        }

        // Bullets of teams allied to the AI team draw on the EnemyBullets layer; all others draw
        // on Bullets.
        string sortingLayerName = team.isAlly( Team.aiTeam ) ? "EnemyBullets" : "Bullets";
        this.mainSprite.sortingLayerName = sortingLayerName;
        for ( int i = 0; i < this.sprites.Count; ++i ) {
            this.sprites[ i ].sortingLayerName = sortingLayerName;
        }

        this.mainSprite.enabled = !isInvisible;
        for( int i = 0; i < this.sprites.Count; ++i ) {
            this.sprites[ i ].enabled = !isInvisible;
        }

        // A flash plays only on a rendering client for a visible bullet. The owner's custom flash
        // is used only when the owner is the local player; everyone else sees the default.
        if ( GlobalConfig.doesRender && gameBase.IsClient && !isInvisible && !CommandLine.IsAutopilotHeadless && isShowingFlash ) {
            string flashName = Magic.DEFAULT_MUZZLE_FLASH;
            PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
            if ( localPlayerRecord != null && !String.IsNullOrEmpty(flashPrefab) ) {
                Entity localPlayerEntity = localPlayerRecord.entity;
                if ( localPlayerEntity != null && this.owningUnit != null && this.owningUnit.shortId == localPlayerEntity.shortId ) {
                    flashName = flashPrefab;
                }
            }

            var pfxPool = PoolManager.Pools[ "PFX" ];
            Transform flashTransform;

            // An unknown prefab name falls back to the default flash with a warning instead of
            // throwing.
            try {
                flashTransform = pfxPool.prefabs[flashName];
            } catch (KeyNotFoundException) {
                Jot.Warn("Could not find muzzle flash prefab:", flashName);
                flashTransform = pfxPool.prefabs[Magic.DEFAULT_MUZZLE_FLASH];
            }

            foreach ( InstantParticlesEmitter emitter in flashTransform.EnumerateComponentsInChildrenBFS<InstantParticlesEmitter>() ) {
                emitter.Emit( transform );
            }
        }

        // Enemies of this team can always be hit; walls join the mask unless the bullet ignores
        // walls.
        this.collisionMask = team.GetEnemiesPhysicsMask( this.bucket );
        if ( !isIgnoringWalls ) {
            this.collisionMask |= StaticLayers.GetLayerMask( GameLayer.Wall, this.bucket );
        }

        this.unitsDamaged.Clear();
        this.unitsTracked.Clear();
        // Seeds the first sweep's start point for CollisionCheck.
        previousCollisionCheck = transform.position.XY() + this.colliderOffset; 
    }
    
    /// <summary>
    /// Gives every sprite the camera's rotation combined with the bullet's own, so billboarded art
    /// still shows the heading.
    /// </summary>
    void SpritesFaceCamera() {
        if(!GlobalConfig.doesRender || IsInvisible) {
            return;
        }
        Quaternion rotation = Camera.main.transform.rotation * this.transform.rotation;
        if(this.mainSprite != null) {
            this.mainSprite.transform.rotation = rotation;
        }
        if(this.sprites != null) {
            for(int i = 0; i < this.sprites.Count; ++i) {
                this.sprites[i].transform.rotation = rotation;
            }
        }
    }

    /// <summary>
    /// Returns the extra sprites to the "Units" pool and empties the list, so the next shot starts
    /// with none.
    /// </summary>
    void CleanUpMultiple() {
        if(this.sprites != null) {
            var pool = PoolManager.Pools["Units"];
            for(var i = 0; i < sprites.Count; ++i) {
                pool.Despawn(sprites[i].transform);
            }
            sprites.Clear();
        }
    }

    /// <summary>
    /// While fading, this advances terminatedClock. After 0.1 s it asks the entity handler to
    /// forget the bullet and clears the fade flags. Spin and pulse then run on every sprite
    /// whenever a main sprite exists.
    /// </summary>
    void playAnimations( float elapsed ) {
        var hasMainSprite = this.mainSprite != null;
        if(isTerminated) {
            // animate disappearing
            terminatedClock += elapsed;
            if(terminatedClock >= 0.1f) {
                gameBase.EntHand.LocalForgetBullet(this);
                terminatedClock = 0;
                isTerminated = false;
            }

            if(hasMainSprite) {
                var currPct = terminatedClock / 0.1f;
                this.mainSprite.color = this.mainSprite.color.SetA(alpha - currPct / alpha);
                foreach(var sprite in sprites) {
                    sprite.color = sprite.color.SetA(alpha - currPct / alpha);
                }
            }
        }

        if ( !hasMainSprite ) {
            return;
        }

        if(this.rotationPerSecond != 0) {
            this.mainSprite.transform.Rotate(0, 0, this.rotationPerSecond * elapsed);
            for(var i = 0; i < sprites.Count; ++i) {
                sprites[i].transform.Rotate(0, 0, this.rotationPerSecond * elapsed);
            }
        }
        // The pulse period is pi / pulsesPerSecond seconds. With pulseScaleVariationPct 0.1, the
        // scale swings between 0.9 and 1.1 times originalSpriteScale.
        if(this.pulseScaleVariationPct != 0 && this.pulsesPerSecond != 0) {
            var newScale = 
                this.originalSpriteScale + 
                this.originalSpriteScale * (Mathf.Sin(Time.time * pulsesPerSecond * 2f) * pulseScaleVariationPct);
            this.mainSprite.transform.localScale = newScale;
            for(var i = 0; i < sprites.Count; ++i) {
                sprites[i].transform.localScale = newScale;
            }
        }
    }

    /// <summary>
    /// Places the bullet from server time, not by adding per-frame steps, so clients and server
    /// agree on where a bullet of a given age is.
    /// </summary>
    public void Extrapolate(double chosenServerTime, float elapsed) {
        playAnimations(elapsed);
        if(isTerminated) return;

        // A clock earlier than spawnTime is clamped to age 0, which keeps the bullet at its start
        // instead of behind the muzzle.
        this._age = Math.Max( 0f, (float)(chosenServerTime - this.spawnTime));
        float deltaAge = this._age - this._lastUpdateAge;
        this._lastUpdateAge = this._age;

        // Homing bullets re-read the target each frame. If the target has never been seen, the
        // bullet fizzles at once.
        if(targetShortId != 0) {
            var targetScript = gameBase.EntHand._lookupUnitNoRequest(targetShortId);
            if(targetScript != null) {
                this.targetPosition = targetScript.transform.position;
            }
            if(targetPosition == null) {
                this.Expend(
                    new KillInfo(
                        KillReason.Fizzled,
                        this.transform.position));
                return;
            }
            
            // distBetween is a travel time, not a distance: a target 20 away at speed 10 gives 2
            // s. At age 1 the curve parameter is 0.5.
            var distBetween = Vector3.Distance(startPosition, targetPosition.Value) / currentVelocity.magnitude;
            // The control point sits 4 units along the launch direction, so the path leaves the
            // muzzle straight and bends toward the target.
            var tempPos = startPosition + currentVelocity.normalized * 4f;
            currentPos = Bezier.Quadratic(startPosition, tempPos, targetPosition.Value, _age / distBetween);

            // Sampling 0.01 s ahead gives the heading used to rotate the sprite along the curve.
            var temp2 = Bezier.Quadratic(startPosition, tempPos, targetPosition.Value, (_age + .01f) / distBetween);
            var pointOfTravel = temp2 - currentPos;

            // Once the target is gone, the bullet fizzles when it comes within about 0.14 units of
            // the last seen position, since squared distance 0.02 is compared.
            if(targetScript == null) {
                if (((currentPos - targetPosition.Value.XY()).sqrMagnitude < .02)) {
                    var newKillCommand2 = new KillInfo(
                        KillReason.Fizzled,
                        this.transform.position);
                    Expend(newKillCommand2);
                    return;
                }
            }

            transform.rotation = Quaternion.AngleAxis((-pointOfTravel.Angle2D()) + 90, Vector3.back);
            if(shouldFaceCamera) {
                SpritesFaceCamera();
            }

            this.transform.position = currentPos.XYZ();
        } else {
            // Straight flight: start (0,0), velocity (0,10) and age 0.3 give position (0,3).
            this.currentPos = (this.startPosition + this.currentVelocity * _age);

            this.transform.position = this.currentPos.XYZ();
        }
            
        // Collision runs before the lifetime check, so a bullet still hits on the frame it would
        // expire. Each call returns early once the other has expended it.
        this.CollisionCheck(deltaAge);
        this.detectFizzle();
    }


    #region Fizzle
    /// <summary>
    /// Expends with Fizzled once age is strictly past lifetime; an age equal to lifetime still
    /// flies.
    /// </summary>
    protected void detectFizzle() {
        if(this.isTerminated || this.isDeathRequested || !gameObject.activeSelf) {
            return;
        }

        if(_age > _lifetime) {
            KillInfo newKillCommand = new KillInfo(
                KillReason.Fizzled,
                this.transform.position,
                BulletHitResult.None,
                this.currentVelocity.Angle2D());
            this.Expend(newKillCommand);
        }
    }
    #endregion


    #region Setters
    /// <summary>
    /// Uniform scale. It feeds the capsule size in CollisionCheck and the scale given to particles
    /// and hit effects.
    /// </summary>
    public void setSize( float size ) {
        this._currentScale = size;
        this.transform.localScale = new Vector3( size, size, size );
    }

    void setDamage( float damage ) {
        this._damage = damage;
    }

    /// <summary>
    /// Recolors from originalSpriteColor each time. A named palette's byte goes into the red
    /// channel and a named hue's byte into green, each divided by 255, so 255 becomes 1.0. The
    /// current ColorblindMode is read on every call.
    /// </summary>
    public void RefreshPaletteAndHue() {
        if ( this.IsInvisible ) {
            return;
        }

        SBConfig.GradientNames gradientNames = SBConfig.Instance.GetGradientNames();

        Color newColor = this.originalSpriteColor;
        if ( !String.IsNullOrEmpty( this.palette ) ) {
            byte paletteValue = gradientNames.PaletteFromName( this.palette, GameClient.Instance.Preferences.ColorblindMode );
            newColor.r = paletteValue / 255f;
        }
        if ( !String.IsNullOrEmpty( this.hue ) ) {
            byte hueValue = gradientNames.HueFromName( this.hue, GameClient.Instance.Preferences.ColorblindMode );
            newColor.g = hueValue / 255f;
        }
        newColor = newColor.SetA( this.alpha );

        this.mainSprite.color = newColor;
        for ( int i = 0; i < this.sprites.Count; ++i ) {
            this.sprites[ i ].color = newColor;
        }
    }

    public void setLifetime( float lifetime ) {
        this._lifetime = lifetime;
    }

    void setOwningUnitFromId(int shortId) {
        this.owningUnit = this.gameBase.EntHand.GetUnitRecord(shortId, true);
    }
    #endregion

    /// <summary>
    /// Decides whether this side may resolve a hit on a unit. Player-team bullets resolve only when
    /// authoritative and the target is an enemy. Hits on player-team units follow the unit's
    /// authority. AI-team bullets against green units never resolve here. Everything else follows
    /// this bullet's authority.
    /// </summary>
    bool IsCollisionAuthoritative(Collider2D other, UnitScript otherScript) {
        if(otherScript == null) {
            return false;
        }

        if(this.team == Team.playerTeam) {
            if(isAuthoritative && this.team.isEnemy(otherScript.team)) {
                return true;
            } else {
                return false;
            }
        }
        if(otherScript.team == Team.playerTeam) {
            if(otherScript.isAuthoritative() && this.team.isEnemy(otherScript.team)) {
                return true;
            } else {
                return false;
            }
        }
        if(this.team == Team.aiTeam && otherScript.team == Team.greenTeam) {
            return false;
        }

        return isAuthoritative;
    }

    /// <summary>
    /// Safe or shielded targets take nothing and get an empty pair. Otherwise damage goes through
    /// takeDamage, server hits by player-team owners are logged, and any effect is applied
    /// afterwards.
    /// </summary>
    public static DamagePair LocalApplyBulletDamage( UnitScript targetScript, float damage, int? owningUnitId, EffectType effect, float effectAmount, float effectTime, float effectDamage, bool doesShowHitFX = true ) {
        if ( targetScript.isSafe() || targetScript.isShielded() ) {
            return new DamagePair();
        }

        NetworkUnitRecord owningUnit = null;
        if ( owningUnitId != null ) {
            owningUnit = targetScript.gameBase.EntHand.GetUnitRecord(owningUnitId.Value, true);
        }

        Jot.Msg("dmg", "Physical", targetScript, damage);
        DamagePair healthAndShieldDamageTaken = targetScript.takeDamage(
            damage, effect, effectDamage, owningUnit, true, damageSource: DamageSource.Bullet, doesShowHitFX: doesShowHitFX);

        // Logging needs scribeHits on, a non-mirror server-side target and a player-team owner;
        // the fire id may still be null.
        if ( targetScript.gameBase.globals.scribeHits && !targetScript.IsMirror && targetScript.gameBase.IsServer && owningUnit != null && owningUnit.team == Team.playerTeam ) {
            System.Nullable<int> fireId = GetFireIdFromOwner(targetScript.gameBase, owningUnit);
            GameServer.scribing.TrackAttackHits( fireId, owningUnit.entity, targetScript, damage, effect.ToString() );
        }

        // apply effect if there is one
        if ( effect != EffectType.None ) {
            targetScript.ApplyEffect( effect, effectAmount, effectTime );
        }

        return healthAndShieldDamageTaken;
    }

    /// <summary>
    /// Reflects the velocity off the surface: v - 2(v·n)n turns (3,-4) against normal (0,1) into
    /// (3,4). The sweep start moves to the hit point, so the next sweep begins at the wall.
    /// </summary>
    public void RicochetCast( RaycastHit2D rhit ) {
        this.currentVelocity -= 2 * (Vector2.Dot(this.currentVelocity, rhit.normal) * rhit.normal);
        this.currentPos = rhit.point;
        this.transform.position = rhit.point;
        this.previousCollisionCheck = rhit.point;
        this.numRicochets++;
    }

    /// <summary>
    /// Shield when nothing was taken. Otherwise the elemental damage taken is compared with the
    /// bullet's effectDamage: with effectDamage 10, taking 15 gives ElementalWeak, 5 gives
    /// ElementalArmor and 10 gives Damage.
    /// </summary>
    BulletHitResult GetBulletHitResult( DamagePair damageTaken ) {
        if( damageTaken.physical == 0 && damageTaken.elemental == 0 ) {
            return BulletHitResult.Shield;
        }
        if( damageTaken.elemental > this.effectDamage ) {
            return BulletHitResult.ElementalWeak;
        } else if ( damageTaken.elemental < this.effectDamage ) {
            return BulletHitResult.ElementalArmor;
        } else {
            return BulletHitResult.Damage;
        }
    }

    /// <summary>
    /// Returns true when the bullet should die on the wall. Non-ricocheting bullets follow the
    /// global wallStopsEnemyBullets flag. Ricocheting ones die once more than four bounces have
    /// happened. A bounce within 0.06 s of the last one is skipped when the hit point lies behind
    /// the current velocity.
    /// </summary>
    bool HandleWallFizzle( RaycastHit2D hit ) {
        if ( !isRicocheting ) {
            return SBConfig.Instance.GetGlobalConfig().wallStopsEnemyBullets;
        }

        float nowTime = Time.fixedTime;
        if(numRicochets > 4) {
            return true; // this is too many ricochets, bail out
        }
        if(nowTime - lastRicochet < 0.06f && Vector2.Dot(this.currentVelocity, hit.point - transform.position.XY()) < 0) {
            DebugPlus.DrawArrow(transform.position.XY(), hit.point - transform.position.XY(), Color.yellow, 0.2f);
            return false; // skip doing this ricochet - to slow to be allowed per the ricochet cooldown
        }
        RicochetCast(hit);
        transform.rotation = Quaternion.AngleAxis(Utils.RotationFromDirection(currentVelocity), Vector3.back);
        if(this.shouldFaceCamera) {
            SpritesFaceCamera();
        }
        DebugPlus.DrawArrow(transform.position, transform.up, Color.black, 0.2f, 5f);
        lastRicochet = nowTime;
        return false;
    }

    /// <summary>
    /// Routes one hit by the collider's tag: shield, wall or anything else, which counts as a unit.
    /// </summary>
    void HandleHit( RaycastHit2D hit ) {
        if (isDeathRequested || isTerminated) {
            return; // hacky exit block if I've already die
        }

        Collider2D collider = hit.collider;
        string tag = collider.tag;
        if ( tag == "Shield" ) {
            // Bullets allied to the player team pass through shields; all others fizzle on them.
            if ( this.team.isAlly( Team.playerTeam ) ) {
                return;  // go through shields
            }
            Expend( new KillInfo( KillReason.Fizzled, this.transform.position ) );
        } else if ( tag == "Wall" ) {
            bool isFizzled = HandleWallFizzle( hit );
            if ( !isFizzled ) {
                return;
            }
            EntityHandler entityHandler = gameBase.EntHand;
            if( entityHandler != null ) {
                // A player-team bullet that stops on a wall also splashes enemies near that wall
                // before it is expended.
                if ( this.team == Team.playerTeam ) {
                    HitWallEnemies(collider.transform.position.XY());
                }
                KillInfo killInfo = new KillInfo( KillReason.Fizzled, this.transform.position );
                Expend( killInfo );
            }
        } else {
            KillInfo killInfo;
            // Zero-damage bullets ignore units. A piercing bullet plays its hit effect here
            // because it is not expended and Kill will not show one.
            if ( _damage > 0 && ExplodeBulletOn( collider, hit.point, hit.normal, _damage, out killInfo ) ) {
                if ( this.isPiercing ) {
                    // Our bullet explodes, but keeps going. This is pretty rare and hacky.
                    // We temporarily disallow this in headless since we don't use particle script.
                    if( GlobalConfig.doesRender && !IsInvisible ) {
                        PlayDestroyedAnimation( killInfo );
                    }
                } else {
                    Expend( killInfo );
                }
            }
        }
    }

    /// <summary>
    /// A hit on a unit counts only on the side that decides it (IsCollisionAuthoritative). A server
    /// bullet, or one that hits the player's own plane, applies the damage itself; any other shows
    /// what the damage is predicted to be. A client reports its hits to the server. The kill info
    /// carries that result for the hit effects.
    /// </summary>
    bool ExplodeBulletOn( Collider2D col, Vector2 point, Vector2 normal, float damage, out KillInfo killInfo ) {
        // Set before the authority check so the out value is defined when the hit is not resolved
        // here.
        killInfo = new KillInfo();
        UnitScript targetScript = Entity.GetUnitScriptFromCollider( col );
        if ( !IsCollisionAuthoritative( col, targetScript ) ) {
            return false;
        }

        DamagePair damageTaken;
        // Real damage is applied on the server and on the client that owns the struck player
        // plane; other clients only predict the numbers to choose hit visuals.
        if ( this.bucket == EntityBucket.Server || targetScript.isLocalPlayerPlane ) {
            damageTaken = LocalApplyBulletDamage( targetScript, damage, owningUnit != null ? owningUnit.shortId : (int?)null,
                effect, effectAmount, effectTime, effectDamage, doesShowHitFX );
        } else {
            damageTaken = PredictDamageForVFX( damage, effect, effectDamage, targetScript );
        }
        killInfo = new KillInfo( KillReason.BulletDestroyed, point, GetBulletHitResult( damageTaken ), this.currentVelocity.Angle2D() );

        // Every non-server side reports the hit to the entity handler. The consume flag is the
        // negation of isPiercing, so piercing bullets report without being used up.
        if ( this.bucket != EntityBucket.Server ) {
            EntityHandler entityHandler = gameBase.EntHand;
            entityHandler.ReportBulletHit( bulletId, targetScript.shortId, multiple, damage, effect, effectAmount, effectTime, effectDamage,
                OwningUnitId, killInfo, !isPiercing, Time.fixedTime, entityHandler.GetServerGameTime() );
            GameServer.scribing.TrackClientAttackHits( owningUnit != null ? owningUnit.entity : null, targetScript, damageTaken.physical, damageTaken.elemental,
                effect.ToString(), killInfo.bulletHitResult, spawnTime );
        }
        return true;
    }

    /// <summary>
    /// Deals half the bullet's damage, so 20 becomes 10, to enemy colliders whose position lies
    /// inside the wall box around wallOrigin. Each one goes through ExplodeBulletOn, so authority
    /// rules and reporting still apply. At most ten colliders are considered.
    /// </summary>
    void HitWallEnemies(Vector2 wallOrigin) {
        if(_damage <= 0) {
            return;
        }
        Vector2 cornerA = wallOrigin + s_wallOriginToBoundingBoxCorner;
        Vector2 cornerB = wallOrigin - s_wallOriginToBoundingBoxCorner;

        int numColliders = Physics2D.OverlapAreaNonAlloc(
            cornerA, 
            cornerB, 
            s_colliders,
            team.GetEnemiesPhysicsMask( this.bucket ));
        const float adjustedWallRadius = 1.26f;

        float damageMultiplier = .5f;
        float fireballDamage = _damage * damageMultiplier;

        for(int i = 0; i < numColliders; ++i) {
            var nextPos = s_colliders[i].transform.position.XY();
            var posOffset = nextPos - wallOrigin;

            if(!WorldMaker.IsInsideWallBox(posOffset, adjustedWallRadius)) {
                continue;
            }

            KillInfo killInfo;
            ExplodeBulletOn( s_colliders[i], nextPos, -currentVelocity, fireballDamage, out killInfo );
        }
    }

    /// <summary>
    /// The incoming amount becomes the health part and the target's elemental damage becomes the
    /// shield part. Safe or shielded targets predict an empty pair.
    /// </summary>
    DamagePair PredictDamage( float incomingDamage, EffectType effect, float effectDamage, UnitScript targetScript ) {
        float healthDamageAmt = incomingDamage;
        if ( targetScript.isSafe() || targetScript.isShielded() ) {
            return new DamagePair();
        }
        float shieldDamageAmt = targetScript.GetElementalDamage( effect, effectDamage );
        return new DamagePair( healthDamageAmt, shieldDamageAmt );
    }

    /// <summary>
    /// Client-side only. Besides predicting the numbers, it flags the target's effect for this
    /// frame when an effect with positive damage lands on an unshielded target.
    /// </summary>
    DamagePair PredictDamageForVFX( float incomingDamage, EffectType effect, float effectDamage, UnitScript targetScript ) {
        this.gameBase.AssertClient();
        DamagePair hpShieldDamage = this.PredictDamage( incomingDamage, effect, effectDamage, targetScript );
        bool isShieldVFX = targetScript.isSafe() || targetScript.isShielded();
        if( ! isShieldVFX && effect != EffectType.None && effectDamage > 0 ) {
            targetScript.tookEffectDamageThisFrame = effect;
        }
        return hpShieldDamage;
    }

    /// <summary>
    /// Guards against double expiry: only the first call raises Expended. Expended must be assigned
    /// before then, because invoking a null delegate throws.
    /// </summary>
    void Expend( KillInfo killInfo ) {
        if(this.isDeathRequested) {
            return;
        }
        this.isDeathRequested = true;
        this.Expended( bulletId, killInfo );
    }

    public Action<BulletId,KillInfo> Expended;

    /// <summary>
    /// Picks a particle effect and a sound from the kill reason and hit result. Fizzled deaths play
    /// nothing here.
    /// </summary>
    void PlayDestroyedAnimation(KillInfo killInfo) {
        Vector2 hitPos = killInfo.pos;
        // The hit rotation is killInfo.rotation plus 90 degrees about +Z.
        Quaternion rotation = Quaternion.AngleAxis(killInfo.rotation + 90, Vector3.forward);
        string bustAudio = null;

        if(killInfo.killReason == KillReason.Fizzled) {
            // NOTE: a combination of wall samples, so we don't notify here anymore
        } else if(killInfo.killReason == KillReason.NoDamage) {
            AllParticlesHolder.Instance.DoInstant( "shieldHit", hitPos, rotation, this._currentScale );
            bustAudio = (this.team == Team.playerTeam) ? "PlayerHitShield" : "EnemyHitShield";
        } else {
            switch(killInfo.bulletHitResult) {
                case BulletHitResult.Shield: {
                    AllParticlesHolder.Instance.DoInstant( "shieldHit", hitPos, rotation, this._currentScale );
                    bustAudio = (this.team == Team.playerTeam) ? "PlayerHitShield" : "EnemyHitShield";
                    break;
                }
                case BulletHitResult.ElementalArmor: {
                    string hitFX;
                    // Armor hits use the shield effect variant for the bullet's element, or the
                    // plain shield hit when there is no element.
                    switch( effect ) {
                        case EffectType.Lightning: {
                            hitFX = "shieldHitLightning";
                            break;
                        }
                        case EffectType.Water: {
                            hitFX = "shieldHitWater";
                            break;
                        }
                        case EffectType.Burn: { 
                            hitFX = "shieldHitFire";
                            break;
                        }
                        case EffectType.Poison: {
                            hitFX = "shieldHitPoison";
                            break;
                        }
                        case EffectType.Slow: {
                            hitFX = "shieldHitFreeze";
                            break;
                        }
                        default: { 
                            hitFX = "shieldHit";
                            break;
                        }
                    }
                    AllParticlesHolder.Instance.DoInstant( hitFX, hitPos, rotation, this._currentScale );
                    bustAudio = (this.team == Team.playerTeam) ? "PlayerHitShield" : "EnemyHitShield";
                    break;
                }
                case BulletHitResult.None:
                case BulletHitResult.Damage:
                case BulletHitResult.ElementalWeak: {
                    // dang it. I don't want to do this at all.
                    if(this.effectAmount > 0 || this.effectDamage > 0) {
                        string hitFX;
                        string ehu = null;
                        bool isExtremeEffect = killInfo.bulletHitResult == BulletHitResult.ElementalWeak;
                        switch(this.effect) {
                            case EffectType.Lightning: {
                                hitFX = isExtremeEffect ? "lightningHitBig" : "lightningHit";
                                ehu = "Player Get Hit Lightning";
                                break;
                            }
                            case EffectType.Water: {
                                hitFX = isExtremeEffect ? "waterHitBig" : "waterHit";
                                ehu = "Player Get Hit Water";
                                break;
                            }
                            case EffectType.Burn: {
                                hitFX = isExtremeEffect ? "fireHitBig" : "fireHit";
                                ehu = "Player Get Hit Flame";
                                break;
                            }
                            case EffectType.Poison: {
                                hitFX = isExtremeEffect ? "poisonHitBig" : "poisonHit";
                                ehu = "Player Get Hit Poison";
                                break;
                            }
                            case EffectType.Slow: {
                                hitFX = isExtremeEffect ? "iceHitBig" : "iceHit";
                                ehu = "Player Get Hit Ice";
                                break;
                            }
                            default: {
                                hitFX = "spark";
                                break;
                            }
                        }

                        // An effect with no element sound falls back to the team's extra-damage
                        // sound.
                        if ( ehu == null ) {
                            ehu = (this.team == Team.playerTeam) ? "PlayerHitExtraDamageLayer" : "EnemyHitExtraDamageLayer";
                        }

                        
                        AllParticlesHolder.Instance.DoInstant(hitFX, hitPos, rotation, this._currentScale);
                        if ( this.doesShowHitFX ) Audio.PlaySound3DAtVector3AndForget( ehu, hitPos );
		            } else {
                        AllParticlesHolder.Instance.DoInstant( "spark", hitPos, rotation, this._currentScale );
                    }

                    if(this.team == Team.playerTeam) {
                        // Damage picks the size: 10 plays Small, 20 Medium and 30 or more Large.
                        bustAudio = this._damage < 15 ? "PlayerHitSmall" : this._damage < 30 ? "PlayerHitMedium" : "PlayerHitLarge";
                    } else {
                        bustAudio = this._damage < 15 ? "EnemyHitSmall" : this._damage < 30 ? "EnemyHitMedium" : "EnemyHitLarge";
                    }
                    break;
                }
                default: {
                    AllParticlesHolder.Instance.DoInstant( "spark", hitPos, rotation, this._currentScale );
                    break;
                }
            }
        }
        // No sound plays when the shot was created with showHitFX off.
        if ( !String.IsNullOrEmpty( bustAudio ) && this.doesShowHitFX ) {
            Audio.PlaySound3DAtVector3AndForget( bustAudio, hitPos );
        }
    }

    [ContextMenu("Start Bullet Particles")]
    public void SpawnParticles() {
        string particlesName = null;
        this.particles = null;

        if( this.effectAmount > 0 || this.effectDamage > 0 ) {
            switch( this.effect ) {
                case EffectType.Lightning: {
                    particlesName = "lightning";
                    break;
                }
                case EffectType.Water: {
                    particlesName = "water";
                    break;
                }
                case EffectType.Burn: {
                    particlesName = "fire";
                    break;
                }
                case EffectType.Poison: {
                    particlesName = "poison";
                    break;
                }
                case EffectType.Slow: {
                    particlesName = "ice";
                    break;
                }
            }
        }

        if ( this.artReplacement != null && this.artReplacement.bulletFX != null ) {
            string particleNameOverride = ArtReplacementConfig.ApplyBulletFX( this.bulletConfigName, this.artReplacement );
            if ( particleNameOverride != null ) {
                particlesName = particleNameOverride;
            }
        }

        if(particlesName != null) {
            this.particles = AllParticlesHolder.Instance.GetClone(particlesName);
            if(this.particles != null) {
                this.particles.OnEnable(this.transform, this._currentScale);
            }
        }
    }

    /// <summary>
    /// Returns false when the bullet is already fading, and true at once when nothing is drawn. A
    /// visible bullet returns false after playing its hit effect and starting the 0.1 s fade that
    /// playAnimations ends with LocalForgetBullet.
    /// </summary>
    public bool Kill( KillInfo killInfo ) {
        if( this.isTerminated ) {
            return false;
        }
        if(!GlobalConfig.doesRender || IsInvisible ) {
            return true;
        }
        this.PlayDestroyedAnimation( killInfo );
        this.isTerminated = true;
        this.terminatedClock = 0;
        return false;
    }

    /// <summary>
    /// Server-only lookup of the logging fire id keyed by the owning unit's guid; it is null on
    /// clients, for missing owners and for units with no recorded id.
    /// </summary>
    static public int? GetFireIdFromOwner( GameBase gameBase, NetworkUnitRecord owningUnit ) {
        if ( gameBase.IsServer == false ) {
            return null;
        }
        if ( owningUnit == null || owningUnit.entity == null ) {
            return null;
        }

        int fireId;
        UnitScript unitScript = owningUnit.entity as UnitScript;
        bool isPlayerUnit = GameServer.scribing.fireIds.TryGetValue( unitScript.guid, out fireId );
        if ( isPlayerUnit ) {
            return fireId;
        }
        return null;
    }

    /// <summary>
    /// Releases pooled helpers: the particle clone is disabled and the extra sprites are despawned.
    /// </summary>
    public void CleanUp() {
        if(particles != null) {
            this.particles.OnDisable();
        }
        this.CleanUpMultiple();
    }

    /// <summary>
    /// Copies the config into the fields and, when rendering, lays out every sprite. Copies are
    /// centered side by side: multiple 3 with spacing 0.2 puts the main sprite at x -0.2 and the
    /// extras at 0 and 0.2, each also shifted by spriteOffset.
    /// </summary>
    void ApplyConfig( BulletConfig newConfig ) {
        this.shouldFaceCamera = newConfig.shouldFaceCamera;
        this.colliderSize = newConfig.colliderSize;
        this.colliderOffset = newConfig.colliderOffset;
        this.rotationPerSecond = newConfig.rotationPerSecond;
        this.pulseScaleVariationPct = newConfig.pulseScaleVariationPct;
        this.pulsesPerSecond = newConfig.pulsesPerSecond;
        this.bulletConfigName = newConfig.name;

        if( GlobalConfig.doesRender && this.mainSprite != null ) {
            float totalOffset = (multiple - 1) * multipleSpacing;
            float startPos = -totalOffset / 2f;

            Transform mainSpriteTransform = this.mainSprite.transform;
            if( mainSpriteTransform != null ) {
                mainSpriteTransform.localPosition = newConfig.spriteOffset.XYZ() + new Vector3(startPos, 0, 0);
                mainSpriteTransform.localScale = this.originalSpriteScale = newConfig.spriteScale;
                mainSpriteTransform.localRotation = Quaternion.identity;
                this.mainSprite.color = this.originalSpriteColor = newConfig.spriteColor;
                this.mainSprite.sprite = newConfig.SpriteReference;
            }

            for( int i = 0; i < this.sprites.Count; ++i ) {
                Transform nthTransform = this.sprites[ i ].transform;
                if ( nthTransform != null ) {
                    nthTransform.localPosition = newConfig.spriteOffset.XYZ() + new Vector3(startPos + (i + 1) * multipleSpacing, 0, 0);
                    nthTransform.localScale = this.originalSpriteScale = newConfig.spriteScale;
                    nthTransform.localRotation = Quaternion.identity;
                    sprites[i].color = this.originalSpriteColor = newConfig.spriteColor;
                    sprites[i].sprite = newConfig.SpriteReference;
                }
            }

        }
    }
}
