/*
 * Holds the per-unit state of a gun-wielding unit and the properties that turn its base stats into
 * effective values. For player-team units, most stat getters pass a base value and a stat name to
 * ModifyStat, and a few first check a per-player debug value. Units on other teams get the raw
 * base field, or 1 for stats that have no base field. Each setter writes its base field and
 * removes that stat name from statCache. The damage, rate-of-fire, range, cooldown, ammo and
 * bullet-speed overrides feed the GunWielder base class, and CanAttack gates firing on a timed
 * lockout, flags and state. Superspeed is a bit in _flags, and its setter fires pilot triggers
 * only when the bit actually changes.
 */
using VeldeNia;
using VeldeNia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
using Replays;
using DarkConfig;
using UnityEngine.UI;
using CodeStage.AntiCheat.ObscuredTypes;
using TDYR;

public partial class UnitScript : GunWielder, IReplayable {
	SpawnState lastSpawnState;
	const float BULLET_RATE_LIMIT = 150f;
	const float BULLET_RATE_WINDOW = 2f;

	// Binding
	public Transform AimTransform; // where do we aim towards? helps with NPC / target to aim at air-plane offsets 

	// FIELDS
	uint _announcedFlags = 0;
	public UnitReference Reference;

	/// <summary>
	/// Seconds left on the timed attack lockout set by SetDisableAttackForDuration. While it is
	/// above zero, CanAttack refuses gun attacks. UpdateDisableAttackTime counts it down, and it
	/// can end slightly below zero.
	/// </summary>
	float disableAttackTimeLeft = 0f;
	/// <summary>
	/// Full length of the last lockout, kept so GetDisableAttackRelativeCooldown can report the
	/// fraction that is left.
	/// </summary>
	float disableAttackTimeDuration = 0f;
 
	/// <summary>
	/// Latches after the first null-unitConfig error in GetDamageModifier, so that error is logged
	/// only once per instance.
	/// </summary>
	bool tmpDmgModErrorSent = false;

	// Stats
	float _maxHitPoints = 10f;
	/// <summary>
	/// Base stat values. The public properties below return these unchanged for non-player teams
	/// and pass them through ModifyStat for the player team.
	/// </summary>
	float _maxEnergyPoints = 100f;
	float _maxTurnRate = 360f; // angles per second
	float _minSpeed = 10f; // units per second
	float _maxSpeed = 30f;
	float _healthRegenRate = 1f;
	float _energyRegenRate = 5f;
	public float superspeedMinEnergy = 20f;
	public float superspeedSustainEnergy = 0f;
	public float _superspeedFactor = 1.5f;
	public float superspeedTurnRateMultiplier = 1f;
	public float cloudOffset = 0f;
	public string deathMessage = "you died";
	public string art = "prefabs/players/player_default";
	public float spawnInvulnerabilitySeconds = 0.0f;
	public string defaultGunMountName = "gunMountA";
	public float artScale = 1.0f;
	/// <summary>
	/// IsSpawning compares the unit's _age against this value, so it works as a length on the same
	/// scale as _age, and it only counts while useSpawnDuration is true.
	/// </summary>
	public float spawnDuration = 0.0f; // when did we first appear in the world?

	public string spawnPFXPrefab = null;
	public bool spawnPFXRotateRandomly = false;
	public bool useSpawnDuration = true;
	public float currentTurnRate = 0f;  // degrees per second
	public int attacksDisabled = 0;

	// When you want the player really safe and they're not supposed to move
	//  for a while.
	public bool decorativeSafeTimer = true;
	public string explosionPrefab = "planeExplosion";

	public bool showGunSignal = false; // do we pulse our guns?

	protected float damageReduction = 0;
	protected float damageReceivedMultiplier = 1;
	public float maxGunRotationAngleOffset = 30; //in degrees

	public bool showAimHelperGun = false; // do we show where a bullet will go towards 
	public bool showAimHelperMove = false; // do we show where our movement will take us towards 

	public double spawnTime;
	public double mostRecentActivationTime;
	RefCounter disableAttackRequests = new RefCounter();
	public bool isLocalPlayerPlane = false;

	public const double MAX_SECOND_GAP_IN_COMBAT_SESSION = 10;

	float shieldT = 0.0f; // if shield is up, how long has it been up, 0-1?

	public List<ExplicitEmitter> particleEmitters = new List<ExplicitEmitter>(2);
	string _guid = null;

	public string spawnTerritory = string.Empty;
	public SpawningTerritory spawnSubterritory = null;

	public string currentSubterritoryName = string.Empty;

	protected List<DamageInfo> damageHistory = new List<DamageInfo>();
	/// <summary>The hits the unit took from players and their allies (kept on the server).</summary>
	public List<DamageInfo> DamageHistory { get { return damageHistory; } }

	protected ObscuredBool m_isPlayingDeathAnimation = false; //DEBUG ANIMATION
	protected ActiveEffectsList _activeEffects = new ActiveEffectsList();

	public UnityEngine.GameObject aimlineObject;

	// Unit Brains
	protected IUnitController _controller; // for local planes, this is null 

	// COOLDOWN
	TimedList<ICooldownConfig, EquipmentSlot> cooldowns = new TimedList<ICooldownConfig, EquipmentSlot>(
		delegate(ICooldownConfig a, ICooldownConfig b) {
			// Config keys are matched with ==, so a lookup finds an entry only through that same
			// instance unless the type defines its own operator.
			return a == b;
		},
		delegate(EquipmentSlot a, EquipmentSlot b) {
			return a == b;
		}
	);

	/// <summary>
	/// Same pairing of keys as cooldowns, but holding stat modifier providers per equipment slot.
	/// </summary>
	TimedList<IStatModifierProvider, EquipmentSlot> provisionalStatMods = new TimedList<IStatModifierProvider, EquipmentSlot>(
		delegate(IStatModifierProvider a, IStatModifierProvider b) {
			return a == b;
		},
		delegate(EquipmentSlot a, EquipmentSlot b) {
			return a == b;
		}
	);

	/// <summary>
	/// NonSerialized keeps Unity from saving current hit and energy points with the object, so they
	/// start from these initializers.
	/// </summary>
	[NonSerialized]
	public CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat _currentHitPoints = 10;
	[NonSerialized]
	public CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat _currentEnergyPoints = 100;

	public string enemyTypeMostRecentlyDamagedBy = null;
	public string rootAncestorOfEnemyTypeMostRecentlyDamagedBy = null;

	private float _rudderCommand = 0.0f;
	protected float _speedFactor = 1.0f;
	private float _throttle = 0.0f;
	protected float _lastNonzeroRudderCommand = 0.0f;
	protected float _minThrottle = 0.0f;
	protected float dieCountdown = LIVE_FOREVER;
	protected float totalManeuverTime = 0.0f;
	protected float speedAcceleration = 1f;

	private string labelText;

	/// <summary>
	/// Each fade effect gets its own decay curve, and externalDamageBoost.Strength is fed into the
	/// visible damage modifier for main guns.
	/// </summary>
	private TimedFadeEffect externalDamageBoost = new TimedFadeEffect(TimedFadeEffect.DamageBoostDecay);
	private TimedFadeEffect externalSpeedBoost = new TimedFadeEffect(TimedFadeEffect.SpeedBoostDecay);
	private TimedFadeEffect externalDamageResist = new TimedFadeEffect(TimedFadeEffect.DamageResistDecay);
	private TimedFadeEffect externalShielded = new TimedFadeEffect(TimedFadeEffect.ShieldedDecay);

	private float damageSinceLastDisplay = 0;
	private float healSinceLastDisplay = 0;

	/// <summary>
	/// Gun modifiers default to 1, which leaves values unchanged. The two override fields default
	/// to -1, which the range and bullet-speed getters ignore because they use an override only
	/// when it is zero or more.
	/// </summary>
	private CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat _gunDamageMod = 1.0f;
	private CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat _gunRangeMod = 1.0f;
	private CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat _gunRangeModOverride = -1f;
	private CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat _gunCooldownMod = 1.0f;
	private CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat _gunBulletSpeedModOverride = -1f;

	private UnitScript parent = null;
	private UnitScript grandParent = null;
	private List<UnitScript> children = null;

	public float maxHitPoints {
		get {
			// The debug value and stat modifiers apply only to player-team units when this side is
			// authoritative or the server; everywhere else the raw base is used. The debug value
			// is returned as is, while the other two paths are clamped to at least 1, so a
			// modified 0.4 reads as 1.
			if (this.team == Team.playerTeam && (isAuthoritative() || gameBase.IsServer)) {
				if (HasFloatPlayerDebugSetting(GameServer.DebugSetting.health))
					return GetFloatPlayerDebugSetting(GameServer.DebugSetting.health);
				return Mathf.Max(1f, ModifyStat(_maxHitPoints, "maxHitPoints"));
			}
			else {
				return Mathf.Max(1f, _maxHitPoints);
			}
		}
		set {
			// Removing the statCache entry under this stat name keeps the cache in step with the
			// new base. Every stat setter below does the same for its own name.
			this._maxHitPoints = value;
			this.statCache.Remove("maxHitPoints");
		}
	}
	Color signalColor = Color.green;

	// Teleporting; Deprecated; keep for backwards compatible shift replays:
	public float secondsUntilTeleport = 0.0f;
	int teleportTargetId = -1;

	// Teleportation; Used by ExteriorTeleporters and other NPCs to attempt to teleport to the opposite side of a wall.
	private bool teleportingToNexus = false;

	private GeneralID teleportTargetPlayer = GeneralID.None;
	// private variables
	private UnityEngine.UI.Image teleportWarmUpImage = null;
	private Animator teleportAnimator = null;
	protected Vector3? teleportNextFrame = null;
	protected float? teleportRotationNextFrame = null;
	protected float timeSinceLastTeleport = 0f;
	protected Vector3? lastKnownTeleportPosition = null;
	protected float? lastKnownTeleportRotation = null;
	private float teleportArrivingTimeLeft = 0.0f;
	private float teleportArrivingCooldown = 0.0f;

	private Transform wallCollider;
	private Dictionary<GunMountInfo, int> guaranteedTargets = new Dictionary<GunMountInfo, int>();
	private bool signaling;
	/// <summary>
	/// Keyed by stat name. The gunDamageMod and mainGunDamageMod setters clear both keys because
	/// both properties read the same base field.
	/// </summary>
	private Dictionary<string, ObscuredFloat> statCache = new Dictionary<string, ObscuredFloat>();
	private byte nextStatefulEffectIndex;
	private StatefulEffectInstance effectState1;
	private StatefulEffectInstance effectState2;

	// these are set from the playerClass
	public UnitConfig unitConfig;

	/// <summary>
	/// A null variant id becomes "default", and the lookup yields null when there is no
	/// playerClass. Graphics are rebuilt only if the resolved variant object changes. In that case
	/// art and scale reset, then unitConfig's values apply, then the variant's values override
	/// them, and finally SetupArt and SetupParticleEmitters run in that order.
	/// </summary>
	public override void SyncVariant(string variant) {
		if(variant == null)
			variant = "default";

		var v = (playerClass == null)? null : playerClass.GetVariantById(variant);

		// Compares variant config references, so syncing null over null, or the same config again,
		// leaves the graphics untouched.
		var changed = (playerVariant != v);
		this.playerVariant = v;

		if(changed) {
			KillGraphics();
			art = null;
			artScale = 1;
			if(this.unitConfig != null) {
				art = this.unitConfig.art;
				artScale = this.unitConfig.artScale;
			}
			// The variant's prefab replaces unitConfig's art even when that prefab is null.
			if(playerVariant != null) {
				art = playerVariant.prefab;
				artScale = playerVariant.artScale;
			}
			SetupArt();
			SetupParticleEmitters();
		}
	}

	public float maxSpeed {
		get {
			if (team != Team.playerTeam)
				return _maxSpeed;
			return ModifyStat(_maxSpeed, "maxSpeed");
		}
		set {
			this._maxSpeed = value;
			this.statCache.Remove("maxSpeed");
		}
	}
	/// <summary>
	/// Like maxTurnRate and energyRegenRate, this getter returns a per-player debug value ahead of
	/// any modifier. maxSpeed has no such debug path.
	/// </summary>
	public float minSpeed {
		get {
			if (team != Team.playerTeam)
				return _minSpeed;
			if (HasFloatPlayerDebugSetting(GameServer.DebugSetting.speed))
				return GetFloatPlayerDebugSetting(GameServer.DebugSetting.speed);
			return ModifyStat(_minSpeed, "minSpeed");
		}
		set {
			this._minSpeed = value;
			this.statCache.Remove("minSpeed");
		}
	}
	public float maxEnergyPoints {
		get {
			if (team != Team.playerTeam)
				return _maxEnergyPoints;
			return ModifyStat(_maxEnergyPoints, "maxEnergyPoints");
		}
		set {
			this._maxEnergyPoints = value;
			this.statCache.Remove("maxEnergyPoints");
		}
	}
	public float maxTurnRate {
		get {
			if (team != Team.playerTeam)
				return _maxTurnRate;
			if (HasFloatPlayerDebugSetting(GameServer.DebugSetting.turnRate))
				return GetFloatPlayerDebugSetting(GameServer.DebugSetting.turnRate);
			return ModifyStat(_maxTurnRate, "maxTurnRate");
		}
		set {
			this._maxTurnRate = value;
			this.statCache.Remove("maxTurnRate");
		}
	}
	public float superspeedFactor {
		get {
			if (team != Team.playerTeam)
				return _superspeedFactor;
			return ModifyStat(_superspeedFactor, "superspeedFactor");
		}
		set {
			this._superspeedFactor = value;
			this.statCache.Remove("superspeedFactor");
		}
	}
	public float healthRegenRate {
		get {
			if (team != Team.playerTeam)
				return _healthRegenRate;
			return ModifyStat(_healthRegenRate, "healthRegenRate");
		}
		set {
			this._healthRegenRate = value;
			this.statCache.Remove("healthRegenRate");
		}
	}
	public float energyRegenRate {
		get {
			if (team != Team.playerTeam)
				return _energyRegenRate;
			if (HasFloatPlayerDebugSetting(GameServer.DebugSetting.steam))
				return GetFloatPlayerDebugSetting(GameServer.DebugSetting.steam);
			return ModifyStat(_energyRegenRate, "energyRegenRate");
		}
		set {
			this._energyRegenRate = value;
			this.statCache.Remove("energyRegenRate");
		}
	}
	/// <summary>
	/// gunDamageMod and mainGunDamageMod share _gunDamageMod under two stat names, and either
	/// setter writes that one field.
	/// </summary>
	public float gunDamageMod {
		get {
			if (team != Team.playerTeam)
				return _gunDamageMod;
			return ModifyStat(_gunDamageMod, "gunDamageMod");
		}
		set {
			this._gunDamageMod = value;
			this.statCache.Remove("gunDamageMod");
			this.statCache.Remove("mainGunDamageMod");
		}
	}
	public float mainGunDamageMod {
		get {
			if (team != Team.playerTeam)
				return _gunDamageMod;
			return ModifyStat(_gunDamageMod, "mainGunDamageMod");
		}
		set {
			this._gunDamageMod = value;
			this.statCache.Remove("gunDamageMod");
			this.statCache.Remove("mainGunDamageMod");
		}
	}
	/// <summary>
	/// An override of zero or more is returned for every team before the team check. The default of
	/// -1 falls through to the normal path.
	/// </summary>
	public float gunRangeMod {
		get {
			if (_gunRangeModOverride >= 0)
				return _gunRangeModOverride;

			if (team != Team.playerTeam)
				return _gunRangeMod;
			return ModifyStat(_gunRangeMod, "gunRangeMod");
		}
		set {
			this._gunRangeMod = value;
			this.statCache.Remove("gunRangeMod");
		}
	}

	public float gunCooldownMod {
		get {
			if (team != Team.playerTeam)
				return _gunCooldownMod;
			return ModifyStat(_gunCooldownMod, "gunCooldownMod");
		}
		set {
			this._gunCooldownMod = value;
			this.statCache.Remove("gunCooldownMod");
		}
	}
	/// <summary>
	/// This stat and the ones after it have no base field. They start from 1, so ModifyStat yields
	/// a pure multiplier, and non-player teams always read 1.
	/// </summary>
	public float gunAmmoMod {
		get {
			if (team != Team.playerTeam)
				return 1f;

			return ModifyStat(1f, "gunAmmoMod");
		}
	}
	public float gunRateOfFireMod {
		get {
			if (team != Team.playerTeam)
				return 1f;

			return ModifyStat(1f, "gunRateOfFireMod");
		}
	}
	/// <summary>
	/// Same override rule as gunRangeMod: a value of zero or more wins for any team.
	/// </summary>
	public float gunBulletSpeedMod {
		get {
			if (_gunBulletSpeedModOverride >= 0)
				return _gunBulletSpeedModOverride;

			if (team != Team.playerTeam)
				return 1f;

			return ModifyStat(1f, "gunBulletSpeedMod");
		}
	}
	public float xpMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "xpMod");
		}
	}
	public float bashDamageMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "bashDamageMod");
		}
	}
	public float damageReceivedMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "damageReceivedMod");
		}
	}
	public float energyCostMod {
		get {
			if (team != Team.playerTeam)
				return 1f;

			return ModifyStat(1f, "energyCostMod");
		}
	}
	public float maneuverEnergyCostMod {
		get {
			if (team != Team.playerTeam)
				return 1f;

			return ModifyStat(1f, "maneuverEnergyCostMod");
		}
	}
	public float secondaryEnergyCostMod {
		get {
			if (team != Team.playerTeam)
				return 1f;

			return ModifyStat(1f, "secondaryEnergyCostMod");
		}
	}
	public float cameraZoomMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "cameraZoomMod");
		}
	}
	public float vortexSizeMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "vortexSizeMod");
		}
	}
	public float cloudRadiusMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "cloudRadiusMod");
		}
	}
	public float cloudLifetimeMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "cloudLifetimeMod");
		}
	}
	public float spawnHealthMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "spawnHealthMod");
		}
	}
	public float spawnDamageMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "spawnDamageMod");
		}
	}
	public float spawnRangeMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "spawnRangeMod");
		}
	}
	public float spawnCooldownMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "spawnCooldownMod");
		}
	}
	public float spawnTurnRateMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "spawnTurnRateMod");
		}
	}
	public float secondaryDamageMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "secondaryDamageMod");
		}
	}
	public float secondaryCooldownMod {
		get {
			if (team != Team.playerTeam)
				return 1f;
			return ModifyStat(1f, "secondaryCooldownMod");
		}
	}
	/// <summary>
	/// Gives the fraction of the lockout that remains, from 1 at the start down toward 0; for
	/// example, 1.5 seconds left of 3 gives 0.5. It returns 0 when no lockout was set or it has
	/// expired, which also avoids dividing by a zero duration.
	/// </summary>
	protected float GetDisableAttackRelativeCooldown() {
		if (disableAttackTimeDuration <= 0f || disableAttackTimeLeft <= 0f)
			return 0f;
		return disableAttackTimeLeft / disableAttackTimeDuration;
	}
	/// <summary>
	/// Subtracts only while the value is not negative, so it stops at most one elapsed step below
	/// zero; for example, 0.1 minus 0.3 gives -0.2 and then holds there.
	/// </summary>
	protected void UpdateDisableAttackTime(float elapsed) {
		if (disableAttackTimeLeft >= 0f)
			disableAttackTimeLeft -= elapsed;
	}
	/// <summary>
	/// Sets both values together so the relative cooldown starts at 1. A new call replaces a
	/// running lockout rather than extending it.
	/// </summary>
	protected void SetDisableAttackForDuration(float duration) {
		disableAttackTimeLeft = duration;
		disableAttackTimeDuration = duration;
	}
	/// <summary>
	/// Starts from unitConfig's per-element value, or 1 if there is none. It then multiplies in the
	/// table entry of the first active effect that has a table, skipping Shielded and Repulsion.
	/// Finally it passes the product through ModifyStat under the element's susceptibility stat
	/// name.
	/// </summary>
	public float GetElementSusceptibility(EffectType element) {
		string elementalStatName = ElementUtils.GetElementalStatName(element, ElementRole.Susceptibility);

		float susceptibility = 1f;
		if (unitConfig != null && unitConfig.elementSusceptibility != null)
			susceptibility = unitConfig.elementSusceptibility.GetDefault(element, 1f);
		// Walks effect slots by index and casts each index to EffectType, so each slot's position
		// must match its enum value.
		for (int e = 0; e < _activeEffects.Length; e++) {
			// secondary effects cannot modify susceptibility
			if (e == (int)EffectType.Shielded || e == (int)EffectType.Repulsion) {
				continue;
			}
			if (_activeEffects.IsActiveFor((EffectType)e)) {
				string key = ElementUtils.GetSecondaryName((EffectType)e);
				Dictionary<EffectType, float> elementSusceptibilityTable = SBConfig.Instance.GetElementSusceptibilityTable(key, false);
				if (elementSusceptibilityTable == null) {
					continue;
				}
				if (elementSusceptibilityTable.ContainsKey(element)) {
					susceptibility *= elementSusceptibilityTable[element];
					Jot.Msg("dmg", "Secondary susceptibility because of", (EffectType)e, "for", element, "is", elementSusceptibilityTable[element], "total base:", susceptibility);
				}
				// Stops at the first active effect that has a table, whether or not that table
				// lists this element. With two such effects active, only the lower-numbered one
				// counts.
				break;
			}
		}

		return this.ModifyStat(susceptibility, elementalStatName);
	}
	/// <summary>
	/// Multiplies the Weaken strength reported by the effects list, the external boost (main guns
	/// only) and the class's superspeed or non-superspeed multiplier. For example, 0.8 × 1.5 × 1
	/// gives 1.2 for a main gun.
	/// </summary>
	public static float CalcVisibleDamageModifer(bool isSuperspeeding, PlayerClassConfig classConfig, float externalDamageBoost, ActiveEffectsList effects, GunGroup gunGroup) {
		float damageModifier = effects.GetNegativeStrengthOf(EffectType.Weaken);

		if(gunGroup == GunGroup.Main)
			damageModifier *= externalDamageBoost;

		if (classConfig != null) {
			damageModifier *= isSuperspeeding ? classConfig.damageMultiplierWhenSuperspeeding : classConfig.damageMultiplierWhenNotSuperspeeding;
		}

		return damageModifier;
	}
	protected float getVisibleDamageModifier(GunGroup gunGroup) {
		float damageModifier = CalcVisibleDamageModifer(SuperSpeedActive, playerClass, externalDamageBoost.Strength, _activeEffects, gunGroup);

		return damageModifier;
	}
	/// <summary>
	/// Takes the config multiplier for the capped tier, times the optional debug damage, times
	/// gunDamageMod, then times mainGunDamageMod or secondaryDamageMod depending on the group.
	/// Other groups skip that last factor. For example, a tier multiplier of 2 with 1.1 and a
	/// secondary mod of 1.5 gives 3.3. Without unitConfig it returns 1.
	/// </summary>
	protected override float GetDamageModifier(GunGroup gunGroup) {
		if(null == this.unitConfig) {
			if(!tmpDmgModErrorSent) {
				this.tmpDmgModErrorSent = true;

				Jot.Error("UnitScript.GetDamageModifier with null unitConfig. [name={0} templateName={1} artPoolName={2}]",
					this.name, this.templateName, this.artPoolName);
			}
			return 1;
		}

		float tierMod = SBConfig.Instance.GetTierConfig().GetDamageMultiplier(this.unitConfig.cappedTier);

		if (HasFloatPlayerDebugSetting(GameServer.DebugSetting.damage))
			tierMod *= GetFloatPlayerDebugSetting(GameServer.DebugSetting.damage);

		tierMod *= gunDamageMod;
		switch (gunGroup) {
		case GunGroup.Main:
			tierMod *= mainGunDamageMod;
			break;
		case GunGroup.Secondary:
			tierMod *= secondaryDamageMod;
			break;
		}

		return tierMod;
	}
	/// <summary>
	/// Starting from 1 makes the result just the stat modifier for this element's amount role; the
	/// damage variant below works the same way.
	/// </summary>
	protected override float GetElementAmountModifier(EffectType effect) {
		string elementalStatName = ElementUtils.GetElementalStatName(effect, ElementRole.Amount);
		return this.ModifyStat(1f, elementalStatName);
	}
	protected override float GetElementDamageModifier(EffectType effect) {
		string elementalStatName = ElementUtils.GetElementalStatName(effect, ElementRole.Damage);
		return this.ModifyStat(1f, elementalStatName);
	}
	/// <summary>
	/// Superspeed range scaling applies only when a player class is set.
	/// </summary>
	protected override float GetBulletRangeModifier() {
		float rangeModifier = gunRangeMod;
		if (playerClass != null && SuperSpeedActive) {
			rangeModifier *= playerClass.rangeMultiplierWhenSuperspeeding;
		}
		return rangeModifier;
	}
	/// <summary>
	/// Only the per-shot rate factor from the split is used here. The shot count comes from
	/// getShotModifier instead.
	/// </summary>
	protected override float getRofModifier(GunGroup gunGroup) {
		int numShots;
		float rofFactor = 1f;
		convertDamageMultiplierToShots(getVisibleDamageModifier(gunGroup), out numShots, out rofFactor);

		return rofFactor * gunRateOfFireMod;
	}
	public int getShotModifier(GunGroup gunGroup) {
		int numShots = 1;
		float _;

		convertDamageMultiplierToShots(getVisibleDamageModifier(gunGroup), out numShots, out _);

		return numShots;
	}
	/// <summary>
	/// Splits a multiplier into whole shots and a per-shot factor whose product restores it. For
	/// example, 2.4 gives 3 shots at 0.8, and 0.5 gives 1 shot at 0.5. Zero or negative input gives
	/// 1 shot at that same value.
	/// </summary>
	public static void convertDamageMultiplierToShots(float damageMultiplier, out int shots, out float rofMultiplier) {
		shots = Math.Max(1, Mathf.CeilToInt(damageMultiplier));
		rofMultiplier = damageMultiplier / shots;
	}

	// An extra multiplier that can modify gun cooldown
	public override float GetCooldownModifier(GunGroup gunGroup) {
		switch(gunGroup) {
			case GunGroup.Main:    return gunCooldownMod;
			case GunGroup.Secondary:   return secondaryCooldownMod;
		}

		// Any gun group other than Main or Secondary gets no cooldown change.
		return 1;
	}
	/// <summary>
	/// Slot-based counterpart of the group overload, mapping MainGun and SecondaryAttack to the
	/// same two cooldown stats.
	/// </summary>
	public float GetCooldownModifier(EquipmentSlot slot) {
		switch(slot) {
			case EquipmentSlot.MainGun:    return gunCooldownMod;
			case EquipmentSlot.SecondaryAttack:   return secondaryCooldownMod;
			default: return 1;
		}
	}

	public override float GetAmmoModifier() {
		return gunAmmoMod;
	}
	protected override float GetBulletSpeedModifier() {
		return gunBulletSpeedMod;
	}


	protected Vector3 dockTargetPos;
	protected float dockTargetRotation;
	protected Action<UnitScript> dockCallback;
	public bool isSafe() {
		// Reads the 4u bit of _flags. While it is set, CanAttack refuses every attack.
		return (_flags & 4u) != 0;
	}

	/// <summary>
	/// Runs after the base check, and any single condition blocks the attack. The timed lockout
	/// blocks only guns. The safe flag, the death animation and the class-level superspeed gun ban
	/// block both guns and other attacks.
	/// </summary>
	protected override bool CanAttack(bool isGun = true) {
		if(!base.CanAttack(isGun))
			return false;

		if (disableAttackTimeLeft > 0 && isGun) {
			return false;
		}

		if (isSafe())
			return false;

		if(IsPlayingDeathAnim) {
			return false;
		}

		if (playerClass != null && playerClass.disableGunsWhenSuperspeeding && SuperSpeedActive == true) {
			return false;
		}

		return true;
	}

	/// <summary>
	/// Built once from the world id and shortId and then cached, so later changes to either value
	/// are not reflected.
	/// </summary>
	public string guid {
		get {
			if(_guid == null)
				_guid = PhantasmBinding.WorldId + ":" + shortId;
			return _guid;
		}
	}
	public bool IsSpawning {
		get {
			return useSpawnDuration && _age < spawnDuration;
		}
	}

	bool IsControlled {
		get {
			return _controller != null;
		}
	}

	public bool SuperSpeedActive {
		get { return (_flags & FLAG_SUPERSPEED) != 0; }
		set
		{
			uint oldFlags = _flags;
			if (value == true) {
				_flags |= FLAG_SUPERSPEED;
			}
			else {
				_flags &= ~FLAG_SUPERSPEED;
			}

			// The pilot skill trigger fires only on a real change, so setting the same value again
			// does not trigger OnSuperspeedStart or OnSuperspeedEnd twice.
			if (oldFlags != _flags) {
				Pilot p = GetPilot();

				if (p != null) {
					p.OnTrigger(value ? SkillTriggerType.OnSuperspeedStart : SkillTriggerType.OnSuperspeedEnd, 0, true);
				}
			}
		}
	}

	/// <summary>
	/// Needs both the superspeed flag and movement. SuperSpeedActive alone stays true while the
	/// unit is standing still.
	/// </summary>
	public bool Superspeeding {
		get { return SuperSpeedActive == true && IsMoving == true; }
	}

	protected float ManeuverTargetAngle {
		get;
		private set;
	}

	/// <summary>
	/// On first read it falls back to this unit's guid and keeps that value. A value assigned
	/// earlier wins, and assigning null makes the next read fall back again.
	/// </summary>
	public string familyGuid {
		get
		{
			if (_familyGuid == null)
				_familyGuid = guid;
			return _familyGuid;
		}
		set { _familyGuid = value; }
	}
	/// <summary>
	/// Same lazy fallback as familyGuid, using templateName.
	/// </summary>
	public string familyRootTemplateName {
		get
		{
			if (_familyRootTemplateName == null)
				_familyRootTemplateName = templateName;
			return _familyRootTemplateName;
		}
		set { _familyRootTemplateName = value; }
	}

	public States CurrentState {
		get { return currentState; }
	}

	public Vector2 PreviousPosition {
		get { return previousPosition; }
	}

	protected EquipmentSlot ManeuverTriggerAction {
		get;
		private set;
	}

	protected ManeuverConfig CurrentManeuver { get; private set; }
	public bool IsManeuvering {
		get { return CurrentManeuver != null; }
	}
	/// <summary>
	/// A maneuver counts as player-triggered only when the Armor slot started it.
	/// </summary>
	public bool IsPlayerTriggeredManeuvering {
		get { return CurrentManeuver != null && ManeuverTriggerAction == EquipmentSlot.Armor; }
	}

	private IList<UnitScript> family;
	private string _familyGuid;
	private string _familyRootTemplateName;

	public PlayerClassConfig playerClass;
	public VariantConfig playerVariant;
	public GeneralID playerAccountId = GeneralID.None;
	public string playerCharacterId;

	// states
	protected States currentState = States.Default;
	public bool ranOutOfSteamThisFrame = false;
	public EffectType tookEffectDamageThisFrame;

	private Vector2 previousPosition;
	List<float> m_hitsRecord = new List<float>();

	RefCounter safetyCounter = new RefCounter();
	RefCounter stuckCounter = new RefCounter();

	protected List<TimedCancel> timedCancels = new List<TimedCancel>();

	CancellationToken chatToken = CancellationToken.CreateReusableToken();

	CancellationToken whileTeleporting = CancellationToken.CreateReusableToken();

	CancellationToken teleportSafetyToken = null;

	AutoDespawnHolder autoDespawns = new AutoDespawnHolder();

	States nextState = States.Default;
	ManeuverConfig nextManeuver;
	bool doPinata = true;

	#region GameBase overrides
	Vector2 m_damageOffset = Vector2.zero;
	float maneuverRoll = 0f;
	float deathRoll = 0f;
	protected float chillPitch;
	float prevRotation;
	protected float smoothedBank = 0;
	float lastWrittedSmoothedBank = float.MaxValue;
	float bankVel;
	Vector2 m_recoilOffset = Vector2.zero;
	protected Vector3 m_chillOffset = Vector3.zero;
	Vector2 m_overwallOffset = Vector2.zero;

	const float RUDDER_SLEW_LIMIT = 20;

	protected const float LIVE_FOREVER = 1e10f;

	#region Stateless level nav // set by playerSpawner
	Inventory.StandardInventory inventoryOverride = null;
	Pilot pilotOverride = null;
	BuffList buffsOverride = null;
	#endregion

	HashSet<States> statesThatInvalidatePermanentItemCaches = new HashSet<States>();

	bool skillGunsDirty = true;

	#endregion

	// Sync-related
	protected bool isDirtyArtLocalPos = true;
	protected bool isDirtyArtLocalRot = true;

	protected float lastSentFixedTime = 0;

	protected uint inputIdx = 0;

	#region Local Input State
	protected uint slotsLockedUntilRelease = 0;
	protected uint slotsWasPressedLastFrame = 0;
	#endregion

	List<IActionableConfig> actionCache = new List<IActionableConfig>();
	float lastUnusableWarnTime = float.NegativeInfinity;
	Dictionary<EquipmentSlot, bool> slotUsabilityCache = new Dictionary<EquipmentSlot, bool>(SBAComparer.EquipmentSlot);

	#region prevent alternate boost clicks from being applied on the same frame
	bool isSuperSpeedRequestedThisFrame = false;
	#endregion
	Dictionary<EffectTypeVisual, AppliedEffect> _appliedEffects = new Dictionary<EffectTypeVisual, AppliedEffect>(new EffectTypeVisualComparer());
	float healDamageThisFrame = 0;

	public GameObject[] additionalLayeredChilds = null;
	protected Rigidbody2D rb2d;

	private int currentManeuverTargetShortId;

	protected bool canUseActions = true;
	public int delayDeactivationUntilTimeStamp = -1;
}
