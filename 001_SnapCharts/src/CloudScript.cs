using UnityEngine;
using System;
using System.Collections.Generic;
using Copper;
using Lidgren.Network;
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine.Serialization;
using VeldeNia;

/// <summary>
/// Base for area clouds: scale grows from the initial to the final radius over the grow time, then
/// the cloud is killed once its age passes the lifetime. Subclasses supply the ally and enemy
/// effects.
/// </summary>
public class CloudScript : Entity {
    protected float _initialRadius;
    protected float _radiusRange;
    protected float _initialAlpha;
    protected float _alphaRange;
    protected float _effect;
    protected float _lifetime;
    protected float _growtime;
    protected float _damageMultiplier;
    protected float bufftime;
    protected GeneralID playerAccountId;
    protected string characterId;


    [Tooltip("Refers to an entry in cloud_fx.bytes")]
    [FormerlySerializedAs("defaultFXName")]
    public string fxConfigName;

    [Tooltip("SFX to play on cloud expiring")]
    public string closeSfx;
    /// <summary>
    /// Only the authoritative, rendering copy plays the closing sound, so one cloud is heard once
    /// and not once per peer.
    /// </summary>
    private bool ShouldPlayCloseSFX {
        get {
            return !String.IsNullOrEmpty(closeSfx) && GlobalConfig.doesRender && isAuthoritativeNoMirror();
        }
    }

    /// <summary>
    /// Short ids that have already fired a skill trigger. Cleared in ApplyEntOptions so a pooled
    /// cloud starts with an empty set.
    /// </summary>
    private HashSet<int> affectedShortIds = new HashSet<int>();

    // These may be needed for scribing or some other super-external system, but the default for clouds 
    // based on damage etc. should not, and probably should scribe without this.
    private const bool BUFF_SELF = true;

    private UnitScript spawnerUnitScript;
    private bool hasStartedFadeout;

    protected CloudConfig cloudConfig;

    /// <summary>
    /// The cached guid is cleared before base init so the guid property rebuilds it from the
    /// current shortId.
    /// </summary>
    protected override void Init(EntityParams initParams) {
        // Force the ID generation because of the _entOptions hack we use to pass it in ApplyEntOptions :/
        _guid = null;

        base.Init(initParams);

        // If the FX config is missing, this returns before establishScale runs.
        if (DoesShowArt()) {
            var cloudConfigClient = SBConfig.Instance.CloudFXConfigs.Get(fxConfigName);
            if (cloudConfigClient == null)
                return;

            var pool = PathologicalGames.PoolManager.Pools["Clouds"];
            // Throws if the replaced prefab name is not in the "Clouds" pool.
            var prefab = pool.prefabs[ApplyArtReplacement(cloudConfigClient.prefabName)];
            spawnedArt = pool.Spawn(prefab);
            // The prefab's own scale is kept as the base so the art scale is always prefab scale
            // times cloud scale.
            spawnedArtScaleMultiplier = prefab.localScale;
            spawnedArt.localScale = spawnedArtScaleMultiplier * _currentScale;

            // Following art is positioned by FollowScript each frame, so it gets no initial
            // placement here.
            if (positionRelativeToShortId != 0) {
                var follow = spawnedArt.GetComponent<FollowScript>();
                follow.SetFollow(this);
                follow.SetOffsetRotation(Quaternion.identity, rotationFollowsParent);
            } else {
                // To avoid seeing it spawn, then jump for the first ten frames, just set immediately
                spawnedArt.SetPositionAndRotation(transform.position, transform.rotation);
            }
            spawnedArt.BroadcastMessage("Init", SendMessageOptions.DontRequireReceiver);
        }

        establishScale(NETWORK_UPDATE_PERIOD);
    }

    protected override void OnSpawned()
    {
        hasStartedFadeout = false;
        base.OnSpawned();
    }

    public override void OnSpawnFinished() {
        base.OnSpawnFinished();
    }

    protected override void OnDespawned() {
        if (ShouldPlayCloseSFX) {
            Audio.PlaySound3DAtVector3AndForget(closeSfx, transform.position);
        }
        base.OnDespawned();
    }

    protected override void authoritativeUpdateProgress(float elapsed)
	{
        // A cloud attached to a unit is killed once that unit can no longer be found.
        if(positionRelativeToShortId > 0)
        {
            var parent = gameBase.EntHand._lookupUnitNoRequest(positionRelativeToShortId);
            if (parent == null)
            {
                GameServer.Instance.flagUnitForKilling(this, new KillInfo(KillReason.OutOfView, currentPos));
            }
        }

        // Change scale
        float t = Mathf.Min(1f, _age / _growtime);
        // Example: initial 2, final 6, grow time 4, age 2 gives t = 0.5 and radius 4. After the
        // grow time, t stays at 1.
        float newRadius = _initialRadius + (_radiusRange * t);
        setScale(newRadius);

        if( spawnedArt != null ) {
            spawnedArt.localScale = spawnedArtScaleMultiplier * _currentScale;
        }

        // Check for death
        if (_age > _lifetime)
        {
            GameServer.Instance.flagUnitForKilling(this, new KillInfo(KillReason.OutOfView));
        }
    }

    protected void SetPositionRelativeToParent()
    {
        var parent = gameBase.EntHand._lookupUnitNoRequest(positionRelativeToShortId);
        if(parent == null)
        {
            return;
        }
        var parentTransform = parent.transform;
        // The Z offset reuses NETWORK_UPDATE_PERIOD as a small depth bias.
        transform.position = parentTransform.position + new Vector3(0f, 0f, NETWORK_UPDATE_PERIOD);  // Don't clip below others
        if (rotationFollowsParent)
        {
            transform.rotation = parentTransform.rotation;
        }
    }

    public override void EarlyFixedUpdate(float elapsedUpdate) {
        base.EarlyFixedUpdate(elapsedUpdate);
        float timeSinceLevelStart = Time.timeSinceLevelLoad;
        float timeElapsedRender = timeSinceLevelStart - _lastRenderUpdateTime;
        // Scale is interpolated between the last two network scales across one update period, so
        // visual growth is smooth between updates.
        float t = Mathf.Clamp01( timeElapsedRender / NETWORK_UPDATE_PERIOD);
        float currScale = Mathf.Lerp(_prevScale, _currentScale, t);
        scaleRendererTransforms(currScale);

        if(positionRelativeToShortId != 0) {
            SetPositionRelativeToParent();
        }
    }

    public override void SubmissiveFixedUpdate(float elapsed)
    {
        // An attached cloud takes its position from the parent in EarlyFixedUpdate, not from the
        // base's network movement.
        if(positionRelativeToShortId == 0) {
            base.SubmissiveFixedUpdate(elapsed);
        }
        if( spawnedArt != null ) {
            spawnedArt.localScale = spawnedArtScaleMultiplier * _currentScale;
        }

        // The fadeout starts once, when the remaining life drops below the config's fade time.
        // hasStartedFadeout is reset on spawn for pooled reuse.
        if( _lifetime - _age < cloudConfig.fadeoutTime && !hasStartedFadeout ) {
            hasStartedFadeout = true;
            BroadcastMessage("StartTermination");
            if( spawnedArt != null ) {
                spawnedArt.BroadcastMessage("StartTermination", SendMessageOptions.DontRequireReceiver);
            }
        }
    }   

    /// <summary>
    /// The strength of the cloud's effect and how long a unit keeps it once buffed.
    /// </summary>
    public void setEffect(float e, float t)
    {
        _effect = e;
        bufftime = t;
    }

    /// <summary>
    /// The cloud's effect on a unit inside it: an enemy takes the enemy effect, anyone else the ally
    /// effect.
    /// </summary>
    public void AffectUnit(UnitScript unitScript)
    {
        if (team.isEnemy(unitScript.team)) {
            applyEnemyEffect(unitScript);
        } else {
            applyAllyEffect(unitScript);
        }
    }

    public void setGrowtimeAndLifetime(float growtime, float lifetime) {
        this._growtime = growtime;
        this._lifetime = lifetime;
    }

    public void setRadiusRange(float initialRadius, float finalRadius) {
        _initialRadius = initialRadius;
        // The range is stored as a delta, so a final radius below the initial one shrinks the
        // cloud.
        _radiusRange = finalRadius - _initialRadius;
    }

    public void setAlphaRange(float initialAlpha, float finalAlpha) {
        _initialAlpha = initialAlpha;
        _alphaRange = finalAlpha - _initialAlpha;
    }

    public void setDamageMultiplier(float damageMultiplier) {
        _damageMultiplier = damageMultiplier;
    }
    public void SetPersistIds(GeneralID _playerAccountId, string _characterId) {
        playerAccountId = _playerAccountId;
        characterId = _characterId;
    }


    void OnTriggerEnter2D(Collider2D other)
    {
        Colliding(other);
    }

    void OnTriggerStay2D(Collider2D other)
    {
        Colliding(other);
    }

    /// <summary>
    /// Runs on trigger enter and on every stay frame, so effects fire per physics step while a unit
    /// is inside.
    /// </summary>
    void Colliding(Collider2D other)
    {
        using (AnomalyScript.Detector.Block("Colliding")){
            if (other.gameObject == null) {
                return;
            }
            var unitScript = GetUnitScriptFromCollider(other);
            bool affectsSelf = BUFF_SELF;

            // Added owner's self-check because of a crash occurring in client animation ball code
            // following an owned cloud-like unit (yetis) harming a player after it had despawned. The owning yeti
            // has the right to kill the cloud on its death, meaning that it sends a message that the cloud should
            // be despawned. The client despawns it without question, and gets a collision that it ignores because
            // some yetis were owned by their same player. But this is unclear game behavior, anyway. The ownership
            // check with the spawner may want to be implemented separately, I'm not sure. Maybe more testing is needed.
            if(!affectsSelf) {
                if (UnitScript.IsHuman(owningUnit.team))
                {
                    if( unitScript.playerAuthority == owningUnit.playerAuthority &&
                        UnitScript.IsHuman(unitScript.team))
                        return;
                }
                // This is to avoid self-checking means that a unit can only get buffed if it is still alive. Previously
                // a "dead" unit (script but not RO) would still take effect on a cloud buff. Sometimes that's ok.
                else if (!owningUnit.isDead && unitScript == owningUnit.entity)
                {
                    return;
                }
            }

            // Only the peer that is authoritative for this collision applies the effect, so it is
            // not applied twice.
            if (unitScript != null && isCollisionAuthoritativeWithMoveAuthoritative(other))
            {
                // Anything that is not an enemy, including neutral and same-team units, gets the
                // ally effect.
                if (team.isEnemy(unitScript.team)) {
                    using (AnomalyScript.Detector.Block("applyEnemyEffect")){
                        applyEnemyEffect(unitScript);
                    }
                    using (AnomalyScript.Detector.Block("HandleSkillTriggersEnemy")){
                        HandleSkillTriggers(SkillTriggerType.OnCloudAffectsEnemy, unitScript);
                    }
                } else {
                    using (AnomalyScript.Detector.Block("applyAllyEffect")){
                        applyAllyEffect(unitScript);
                    }
                    using (AnomalyScript.Detector.Block("HandleSkillTriggersAlly")){
                        HandleSkillTriggers(SkillTriggerType.OnCloudAffectsAlly, unitScript);
                    }
                }
            }
        }
    }

    void HandleSkillTriggers(SkillTriggerType trigger, UnitScript unitScript)
    {
        // Each unit fires a skill trigger at most once per cloud life, and the spawner never
        // triggers its own skill.
        if (spawnerShortId != unitScript.shortId && !affectedShortIds.Contains(unitScript.shortId))
        {
            if (spawnerUnitScript != null)
            {
                // The server or the spawner's owner runs the trigger locally. Other clients
                // holding a player spawner ask the server to do it.
                if (IsServer || spawnerUnitScript.isAuthoritative())
                {
                    Pilot pilot = spawnerUnitScript.GetPilot();
                    if (pilot != null)
                    {
                        pilot.OnTrigger(trigger, 0.0f, !IsServer);
                    }
                }
                else if (IsClient && spawnerUnitScript is PlayerScript)
                {
                    gameBase.LocalPeer.SendToServer(ChannelIndex.BaseReliable,
                        GeneratedDispatcher.Pack_TriggerOtherPlayerSkill(trigger, 0.0f, spawnerShortId));
                }
            }

            affectedShortIds.Add(unitScript.shortId);
        }
    }

	/// <summary>
	/// The write order here must match the read order in ApplyEntOptions: spawner, config hash,
	/// start time, radius mod, lifetime mod, flags, then the optional parent id.
	/// </summary>
	public static NetBuffer CreateEntOptions(int spawnerShortId, string cloudConfigName, float startAtServerTime, float radiusMod, float lifetimeMod, int? positionRelativeToShortId = null) {
        NetBuffer buf = NetBufferCopperSerializer.Pool.Get(13);

        buf.WriteVariableInt32(spawnerShortId);


        var cloudConfig = SBConfig.Instance.GetCloudConfigs().GetDefault(cloudConfigName, null);
        if (cloudConfig == null)
            buf.Write((short)0);
        else
            buf.Write(cloudConfig.hash);

        buf.Write(startAtServerTime);
        buf.Write(radiusMod);
        buf.Write(lifetimeMod);
        // Bit 0x01 marks that a parent short id follows.
        byte optionFlags = (byte)(positionRelativeToShortId.HasValue ? 0x01 : 0x00);
        buf.Write(optionFlags);
        if (positionRelativeToShortId.HasValue)
        {
            buf.WriteVariableInt32(positionRelativeToShortId.Value);
        }

        return buf;
    }

	public override void ApplyEntOptions()
	{
        if(_entOptions == null)
        {
            Jot.Error("Null entOptions in CloudScript");
            return;
        }

        // The buffer is rewound so options can be applied again on reuse.
        _entOptions.Position = 0;

		spawnerShortId = _entOptions.ReadVariableInt32();
		spawnerUnitScript = null;
		Entity spawnerUnit = gameBase.EntHand._lookupUnitNoRequest(spawnerShortId);
		if (spawnerUnit != null) {
			spawnerUnitScript = spawnerUnit as UnitScript;
		}

		affectedShortIds.Clear();

		short uniqueId = _entOptions.ReadInt16();
		float startAtServerTime = _entOptions.ReadFloat();
		// Age is taken from the shared server clock, so late joiners see a cloud that is already
		// partly grown. Example: started at 100, now 103 gives age 3.
		_age = gameBase.EntHand.GetServerGameTime() - startAtServerTime;
		float radiusMod = _entOptions.ReadFloat();
		float lifetimeMod = _entOptions.ReadFloat();
        byte optionFlags = _entOptions.ReadByte();
		// Reset first so a pooled cloud without the flag does not keep an old parent.
		positionRelativeToShortId = 0;
        if ((optionFlags & 0x01) > 0)
        {
			positionRelativeToShortId = _entOptions.ReadVariableInt32();
		}

		cloudConfig = SBConfig.Instance.GetCloudConfig(uniqueId);
		if (cloudConfig == null) {
			Jot.Error("Can't find config for cloud hash", uniqueId);
			GameObject.Destroy(gameObject);
			return;
		}

		_effect = cloudConfig.effect;
		bufftime = cloudConfig.bufftime;
		gameObject.layer = StaticLayers.GetLayer(cloudConfig.layer, this.bucket);

		// The radius and lifetime mods scale the config; grow time is not scaled.
		setRadiusRange(cloudConfig.initialRadius * radiusMod, cloudConfig.finalRadius * radiusMod);
		setGrowtimeAndLifetime(cloudConfig.growtime, cloudConfig.lifetime * lifetimeMod);
	}

	protected virtual void applyAllyEffect(UnitScript unitScript) {}
	protected virtual void applyEnemyEffect(UnitScript unitScript) {}

    public override void Kill(KillInfo killInfo)
    {
        base.Kill(killInfo);

        if( spawnedArt != null && spawnedArt.gameObject.activeInHierarchy ) {
            // Out-of-view and attached clouds drop their art straight away with its scale restored
            // for the pool. Other kills let the art play its termination.
            if( killInfo.killReason == KillReason.OutOfView || positionRelativeToShortId > 0 ) {
                spawnedArt.localScale = spawnedArtScaleMultiplier;
                PoolManager.Pools["Clouds"].Despawn(spawnedArt);
            } else {
                spawnedArt.BroadcastMessage( "StartTermination", SendMessageOptions.DontRequireReceiver );
            }
        }
        spawnedArt = null;

        _guid = null;
    }

    Transform spawnedArt;
    Vector3 spawnedArtScaleMultiplier;

    string _guid = null;
    public string guid {
        get {
            // this is not perfect but we do a dumb cache of this, and will only ever be from a unit that is 
            // adding or removing itself, so we should be ok with this
            if( _guid == null ) {
                _guid = string.Format( "{0}:{1}", PhantasmBinding.WorldId, shortId );
            }
            return _guid;
        }
    }

    public bool rotationFollowsParent = true;

}
