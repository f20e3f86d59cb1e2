/*
 * Builds and runs one gun mount on a wielder: its config, ammo, timing and aim, plus its firing
 * sound. Instances come from a static pool through Get, which calls Setup to reset all per-mount
 * state, and go back through Put. Each frame ApplyTime runs the fire and reload clocks, reloads
 * and steers the aim element for the fire mode; FireBullet uses ammo and restarts the reload
 * clock. A mount can hold synced child mounts, whose timing is reset by Sync when the parent
 * wakes, reloads or has its trigger pressed. GunMountSFX throttles, picks and positions the shot
 * sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using JetBrains.Annotations;
using VeldeNia.Common;
using UnityEngine;

[Serializable]
public class GunMountInfo {
	private GunTypeConfig _gtc;
	private GunMountConfig _gmc;
	private GunWielder wielder;

	[NonSerialized]
	private HashSet<GunMountInfo> syncedMounts = new HashSet<GunMountInfo>();

	public string mountName;
	public float mountAngle;
	public string gunTemplateName;
	public bool isSleeping;

	/// <summary>
	/// Seconds until the next shot in a burst is allowed; checked against TIME_EPSILON.
	/// </summary>
	private float _fireClock;
	/// <summary>
	/// Seconds until the clip may refill; also the value signalled and encoded for other clients.
	/// </summary>
	private float _reloadClock;
	private Element _targetAngle = new Element(0f, Element.Config.Constant(0f));
	private int _ammo;

	private bool sprinklerReverse;

	private GunMountSFX sfx;
	public Transform signal;

	public bool isTriggerHeld;

	public GunGroup group { get; private set; }

	/// <summary>
	/// Resets every field, so a pooled instance keeps nothing from its last use. Only mounts with
	/// no syncTo reset their own timing here; a synced child gets its timing when a parent calls
	/// AddSyncedMount. SetupGunTypeConfig runs after the gun type has been taken from the mount
	/// config, so the name lookup runs only when no gun type was attached.
	/// </summary>
	private void Setup(GunWielder wielder, GunMountConfig gmc, SBConfig config, GunGroup group) {
		this.wielder = wielder;
		this.group = group;
		_gmc = gmc;
		mountName = gmc.mountName;
		mountAngle = gmc.mountAngle;
		if (gmc.gunTypeConfig != null) {
			_gtc = gmc.gunTypeConfig;
			gunTemplateName = gmc.gunTypeConfig.name;
		} else {
			_gtc = null;
			gunTemplateName = gmc.gunTemplateName;
		}
		syncedMounts.Clear();

		isSleeping = false;
		_fireClock = 0f;
		_reloadClock = 0f; // AddSyncedMount might call Sync so cannot use "gmc.syncOffset;
		_ammo = 0;
		_targetAngle.Setup(mountAngle, Element.Config.Constant(gmc.slewRate));
		sprinklerReverse = false;
		sfx = null;

		signal = null;

		isTriggerHeld = false;

		if(string.IsNullOrEmpty(gmc.syncTo)) {
			Sync();
		}
		SetupGunTypeConfig(config);
		if(GlobalConfig.doesRender)
			sfx = new GunMountSFX(this);
	}

	private void SetupGunTypeConfig(SBConfig config) {
		if(_gtc == null && !string.IsNullOrEmpty(gunTemplateName)) {
			// Logs an error when the lookup finds nothing, and _gtc stays null.
			_gtc = config.LookupGun(gunTemplateName, true);
			if(_gtc == null) {
				Jot.Error("Null GTC on mount", mountName, gunTemplateName);
			}
		}
	}


	public uint mountId { get { return _gmc.mountId; } }
	public FireMode fireMode { get { return _gmc.fireMode; } }
	public bool isShowingFlash { get { return _gmc.isShowingFlash; } }
	public float flashOffset { get { return _gmc.flashOffset; } }
	public string flashPrefab { get { return _gmc.flashPrefab; } }
	public float firingArc { get { return _gmc.firingArc; } }
	public string syncTo { get { return _gmc.syncTo; } }
	public Vector2 offset { get { return _gmc.offset; } }

	public float rof { get { return _gmc.GetRof(_gtc); } }

	/// <summary>
	/// Here and in the overrides below, a zero, empty or default mount override means "not set" and
	/// falls through to the gun type, so zero can't be forced from the mount config.
	/// </summary>
	public float lifetime {
		get {
			if(_gmc.lifetimeOverride != 0) {
				return _gmc.lifetimeOverride;
			} else {
				return _gtc.lifetime;
			}
		}
	}

	public float speed {
		get {
			if(_gmc.speedOverride != 0) {
				return _gmc.speedOverride;
			} else {
				return _gtc.speed;
			}
		}
	}

	public float spread {
		get {
			if(_gmc.spreadOverride != 0) {
				return _gmc.spreadOverride;
			} else {
				return _gtc.spread;
			}
		}
	}

	public float damage {
		get {
			if(_gmc.damageOverride != 0) {
				return _gmc.damageOverride;
			} else {
				return _gtc.damage;
			}
		}
	}

	/// <summary>
	/// The wielder's modifier for this gun group scales both sources, e.g. an override of 2 with a
	/// modifier of 0.5 gives 1 second.
	/// </summary>
	public float cooldown {
		get {
			var cooldownModifier = wielder == null
				? 1f
				: wielder.GetCooldownModifier(group);
			if(_gmc.cooldownOverride != 0) {
				return _gmc.cooldownOverride * cooldownModifier;
			} else {
				return _gtc.cooldown * cooldownModifier;
			}
		}
	}

	/// <summary>
	/// The int cast drops the fraction and the result is at least 1, e.g. burst 3 with an ammo
	/// modifier of 1.5 gives 4.5, then 4.
	/// </summary>
	public int burst {
		get {
			var ammoModifier = wielder == null
				? 1f
				: wielder.GetAmmoModifier();
			if(_gmc.burstOverride != 0) {
				return (int) Mathf.Max(1, _gmc.burstOverride * ammoModifier);
			} else {
				return (int) Mathf.Max(1, _gtc.burst * ammoModifier);
			}
		}
	}

	public float bulletSize {
		get {
			if(_gmc.bulletSizeOverride > 0) {
				return _gmc.bulletSizeOverride;
			} else if(_gtc.bulletSize > 0) {
				return _gtc.bulletSize;
			} else {
				return _gmc.defaultBulletSize;
			}
		}
	}
	/// <summary>
	/// Grows with the cube root of damage and has a floor: damage 27 gives about 1.5 × 3 = 4.5,
	/// while damage 0.1 uses the 0.66 floor and gives 0.99.
	/// </summary>
	public float bulletAutoSize() {
		return 1.5f * Mathf.Max(0.66f, Mathf.Pow(damage, 0.333f));
	}

	public string bulletPalette {
		get {
			if(!string.IsNullOrEmpty(_gmc.paletteOverride)) {
				return _gmc.paletteOverride;
			} else if(!string.IsNullOrEmpty(_gtc.bulletPalette)) {
				return _gtc.bulletPalette;
			} else {
				return _gmc.defaultPalette;
			}
		}
	}

	public string bulletHue {
		get {
			if(!string.IsNullOrEmpty(_gmc.hueOverride)) {
				return _gmc.hueOverride;
			} else if(!string.IsNullOrEmpty(_gtc.bulletHue)) {
				return _gtc.bulletHue;
			} else {
				return _gmc.defaultHue;
			}
		}
	}

	/// <summary>
	/// The effect getters fall back to the shared effect spec named by effectId when the gun type
	/// leaves its own value at None or zero.
	/// </summary>
	public EffectType effect {
		get {
			if(_gmc.effectOverride != EffectType.None) {
				return _gmc.effectOverride;
			} else if(_gtc.effect == EffectType.None && _gtc.effectId != null) {
				return SBConfig.Instance.GetEffectSpec(_gtc.effectId).effect;
			} else {
				return _gtc.effect;
			}
		}
	}

	public float effectAmount {
		get {
			if(_gmc.effectAmountOverride != 0) {
				return _gmc.effectAmountOverride;
			} else if(_gtc.effectAmount == 0f && _gtc.effectId != null) {
				return SBConfig.Instance.GetEffectSpec(_gtc.effectId).effectAmount;
			} else {
				return _gtc.effectAmount;
			}
		}
	}

	public float effectTime {
		get {
			if(_gmc.effectTimeOverride != 0) {
				return _gmc.effectTimeOverride;
			} else if(_gtc.effectTime == 0f && _gtc.effectId != null) {
				return SBConfig.Instance.GetEffectSpec(_gtc.effectId).effectTime;
			} else {
				return _gtc.effectTime;
			}
		}
	}

	public float effectDamage {
		get {
			if(_gmc.effectDamageOverride != 0) {
				return _gmc.effectDamageOverride;
			} else if(_gtc.effectDamage == 0f && _gtc.effectId != null) {
				return SBConfig.Instance.GetEffectSpec(_gtc.effectId).effectDamage;
			} else {
				return _gtc.effectDamage;
			}
		}
	}

	public BulletConfig bulletConfig {
		get {
			if(!string.IsNullOrEmpty(_gmc.prefabOverride)) {
				return GunTypeConfig.GetBulletConfigByName(_gmc.prefabOverride, mountName);
			} else if(!string.IsNullOrEmpty(_gtc.bulletPrefab)) {
				return _gtc.bulletConfig;
			} else {
				return GunTypeConfig.GetBulletConfigByName(_gmc.defaultPrefab, mountName);
			}

		}
	}

	/// <summary>
	/// Uses the gun type's local prefab when it has one, else the same config as bulletConfig.
	/// </summary>
	public BulletConfig localBulletConfig {
		get {
			if(!string.IsNullOrEmpty(_gtc.localBulletPrefab)) {
				return GunTypeConfig.GetBulletConfigByName(_gtc.localBulletPrefab, mountName);
			} else {
				return bulletConfig;
			}
		}
	}

	public float turn {
		get {
			if(_gmc.turnOverride != 0) {
				return _gmc.turnOverride;
			} else {
				return _gtc.turn;
			}
		}
	}

	public int multiBullets {
		get {
			if(_gmc.multiBulletsOverride != 0) {
				return _gmc.multiBulletsOverride;
			} else if(_gtc.multi > 1) {
				return _gtc.multi;
			} else {
				return 1;
			}
		}
	}

	public float multiSpread {
		get {
			if(_gmc.multiSpreadOverride != 0) {
				return _gmc.multiSpreadOverride;
			} else {
				return _gtc.multiSpread;
			}
		}
	}

	public Vector2 multiOffset {
		get {
			if(_gmc.multiOffsetOverride != Vector2.zero) {
				return _gmc.multiOffsetOverride;
			} else {
				return _gtc.multiOffset;
			}
		}
	}

	public float multiLifetime {
		get {
			if(_gmc.multiLifetimeOverride != 0f) {
				return _gmc.multiLifetimeOverride;
			} else {
				return _gtc.multiLifetime;
			}
		}
	}

	public float multiSpeed { get { return _gtc.multiSpeed; } }
	public bool isPiercing { get { return _gtc.isPiercing; } }
	public bool isIgnoringWalls { get { return _gtc.isIgnoringWalls; } }
	public bool isRicocheting { get { return _gtc.isRicocheting; } }
	public bool showHitFX { get { return _gtc.showHitFX; } }
	public GunMountSFXConfig SFX { get { return _gmc.sfx; } }

	public GunTypeConfig.GuaranteedHitMode guaranteedHitMode { get { return _gtc.guaranteedHitMode; } }
	public float guaranteedHitMinRange { get { return _gtc.guaranteedHitMinRange; } }
	public float guaranteedHitMaxRange { get { return _gtc.guaranteedHitMaxRange; } }
	/// <summary>
	/// Capped at 359 degrees. A positive arc centres the A and B bounds on mountAngle, e.g. angle
	/// 90 with arc 60 gives 60 and 120; otherwise the gun type's fixed bounds are used.
	/// </summary>
	public float guaranteedHitArc { get { return Mathf.Min(_gtc.guaranteedHitArc, 359f); } }
	public float guaranteedHitArcA {
		get {
			if(guaranteedHitArc > 0f) {
				return mountAngle - guaranteedHitArc/2;
			} else {
				return _gtc.guaranteedHitArcA;
			}
		}
	}
	public float guaranteedHitArcB {
		get {
			if(guaranteedHitArc > 0f) {
				return mountAngle + guaranteedHitArc/2;
			} else {
				return _gtc.guaranteedHitArcB;
			}
		}
	}

	/// <summary>
	/// A gun type range under 0.1 is derived from speed: speed 4 gives 12, and speed 0.2 gives 0.6,
	/// raised to the 1.5 floor.
	/// </summary>
	public float GetEffectiveRange() {
		if(_gmc.rangeOverride != 0) {
			return _gmc.rangeOverride;
		} else if(_gtc.range < 0.1) {
			return Mathf.Max(1.5f, speed*3);
		} else {
			return _gtc.range;
		}
	}

	public GunTypeConfig GetGunInfo() {
		return _gtc;
	}

	/// <summary>
	/// Matches by mount name alone.
	/// </summary>
	public bool IsConfiguredBy(GunMountConfig mountConfig) {
		return mountConfig.mountName == _gmc.mountName;
	}

	public void ShutDown() {
		HoldTrigger(false);

		IdleGun();
		if(sfx != null) {
			sfx.ShutDown();
		}
	}

	/// <summary>
	/// Puts the aim back at the rest position for the fire mode. The arc modes rest at the end
	/// where their sweep begins, and both sprinkler modes restart at the start angle going forward.
	/// </summary>
	public void IdleGun() {
		switch(_gmc.fireMode) {
			case FireMode.Aimed:
			case FireMode.JustShootDammit:
				_targetAngle.force(mountAngle);
				break;
			case FireMode.ArcRight:
				_targetAngle.force(mountAngle - firingArc*0.5f);
				break;
			case FireMode.ArcLeft:
				_targetAngle.force(mountAngle + firingArc*0.5f);
				break;
			case FireMode.Hose:
				_targetAngle.force(mountAngle);
				break;
			case FireMode.Sprinkler:
				_targetAngle.force(_gmc.sprinklerStartAngle);
				sprinklerReverse = false;
				break;
			case FireMode.SprinklerTurnback:
				_targetAngle.force(_gmc.sprinklerStartAngle);
				sprinklerReverse = false;
				break;
		}
	}

	/// <summary>
	/// Empties the clip and sets the reload clock to the sync offset, so the reload happens at once
	/// only when that offset is zero or less.
	/// </summary>
	public void StartInstantSkillGun() {
		_reloadClock = _gmc.syncOffset;
		_ammo = 0;
		MaybeReload();
	}

	/// <summary>
	/// Offsets reload timing for synced mounts: the clip is emptied and refills once syncOffset
	/// seconds have run down.
	/// </summary>
	private void Sync() {
		_reloadClock = _gmc.syncOffset;
		_ammo = 0;
		_fireClock = 0f;
	}

	public void AddSyncedMount(GunMountInfo gmi) {
		syncedMounts.Add(gmi);
		gmi.Sync();
	}

	/// <summary>
	/// Same-state calls return early, which also ends the recursion into children. On waking,
	/// children are resynced, and so is this mount if it has no syncTo. The new state is then
	/// passed down to every child.
	/// </summary>
	public void SetSleep(bool shouldSleep) {
		if(isSleeping == shouldSleep) {
			return;
		}
		isSleeping = shouldSleep;

		if(!shouldSleep) {
			foreach(var i in syncedMounts) {
				i.Sync();
			}
			if(string.IsNullOrEmpty(_gmc.syncTo)) {
				Sync();
			}
		}

		foreach(var i in syncedMounts) {
			i.SetSleep(shouldSleep);
		}
	}

	public bool CanReload() {
		return (_ammo <= 0 || (_gtc != null && _gtc.doesReloadNonemptyClips));
	}

	/// <summary>
	/// Refills only after the reload clock has run out, and then only an empty clip, or a partly
	/// used one when the gun type reloads non-empty clips. Children are resynced here unless the
	/// config resyncs them on trigger press instead.
	/// </summary>
	public void MaybeReload() {
		if(_reloadClock <= 0) {
			if(_ammo <= 0 || (_gtc != null && _gtc.doesReloadNonemptyClips && _ammo < burst)) {
				Reload();
				if(!_gmc.doesSyncChildrenWhenTriggerPressed) {
					foreach(var i in syncedMounts) {
						i.Sync();
					}
				}
			}
		}
	}

	/// <summary>
	/// The fire clock stops at the epsilon, so it can overshoot below zero by at most one step;
	/// ResetFireClock carries that overshoot. The reload clock pauses while the trigger is held if
	/// the config asks for it. The order matters: clocks, then reload, then aim target, then the
	/// element update, then the signal check.
	/// </summary>
	public bool ApplyTime(float elapsed) {
		if(_fireClock > TIME_EPSILON) {
			_fireClock -= elapsed;
		}
		if(_reloadClock >= 0) {
			if(!_gmc.doesStopReloadingWhenTriggerHeld || !isTriggerHeld) {
				_reloadClock -= elapsed;
			}
		}

		MaybeReload();

		switch(_gmc.fireMode) {
			case FireMode.Aimed:
			case FireMode.JustShootDammit:
				_targetAngle.setSlewLimit(_gmc.slewRate);
				break;
			case FireMode.ArcRight:
				// Empty arc guns snap back fast to the start end. Loaded ones sweep the whole arc
				// over the burst's duration, e.g. burst 5 at rof 10 gives 0.05 + 0.4 = 0.45 s, and
				// a 90 degree arc then slews at 200 degrees per second.
				if(_ammo <= 0) {
					_targetAngle.setSlewLimit(1000f);
					_targetAngle.setTarget(mountAngle - firingArc*0.5f);
				} else {
					float burstTime = 0.05f + (burst - 1)/rof;
					_targetAngle.setSlewLimit(firingArc/burstTime);
					_targetAngle.setTarget(mountAngle + firingArc*0.5f);
				}
				break;
			case FireMode.ArcLeft:
				if(_ammo <= 0) {
					_targetAngle.setSlewLimit(1000f);
					_targetAngle.setTarget(mountAngle + firingArc*0.5f);
				} else {
					float burstTime = 0.05f + (burst - 1)/rof;
					_targetAngle.setSlewLimit(firingArc/burstTime);
					_targetAngle.setTarget(mountAngle - firingArc*0.5f);
				}
				break;
			case FireMode.Hose:
				{
					// When slew limit is high, sometimes the turret gets an initial burst of rotation BEFORE it's started the timeChange
					// this causes the turret to wind up in the wrong direction.  The below fix puts a max on the slew that SHOULD NOT be visible
					// in the client, but locks in the direction before it's locked too many metrics:
					float currDelta = _targetAngle.currentDelta();
					float target = _targetAngle.getTarget();
					bool  force = false;
					if(Mathf.Abs(currDelta) < 1f) {
						force = true;
					}
					if(Mathf.Abs(target - mountAngle) < 0.49f*firingArc) {
						force = true;
					}   // we're about to wind up the wrong way.
       
					// Flips the target to the far end on the opposite side, e.g. mount angle 0,
					// arc 60, target 30 once it is reached: the delta of 30 is positive, so the
					// new target is -30.
					if(force) { 
						float deltaAngle = Mathf.DeltaAngle(mountAngle, target);
						if (deltaAngle > 0) {
							_targetAngle.setTarget(mountAngle - firingArc * 0.5f);
						} else {
							_targetAngle.setTarget(mountAngle + firingArc * 0.5f);
						}
					}
				}
				break;
			case FireMode.Sprinkler:
				break;
			case FireMode.SprinklerTurnback:
				break;
		}

		_targetAngle.Update(elapsed);

		return CheckSignal();
	}

	/// <summary>
	/// Fills to the current burst, which includes the wielder's ammo modifier.
	/// </summary>
	public void Reload() {
		_ammo = burst;
	}

	/// <summary>
	/// Carries overshoot into the next interval and caps any leftover at one interval, e.g. rof 10
	/// and rofMod 1 give 0.1; a fire clock of -0.02 becomes 0.08. Free fire leaves the clock alone.
	/// </summary>
	public void ResetFireClock(float rofMod, bool freeFire) {
		if(!freeFire) {
			var extraRecharge = 1f/(rof*rofMod);
			_fireClock = Mathf.Min(_fireClock + extraRecharge, extraRecharge);
		}
	}

	/// <summary>
	/// Free fire neither uses ammo nor restarts the reload clock. Sprinkler modes step the aim once
	/// per shot and fly back to the start angle when the clip empties, if configured.
	/// </summary>
	public void FireBullet(float rofMod, bool freeFire) {
		if(!freeFire) {
			_ammo--;
		}
		if(!freeFire) {
			_reloadClock = cooldown;
		}

		if(_gmc.fireMode == FireMode.Sprinkler) {
			_targetAngle.force(_targetAngle.getTarget() + _gmc.sprinklerIncrementAngle);
			if(_ammo == 0 && _gmc.sprinklerFlyback) {
				_targetAngle.force(_gmc.sprinklerStartAngle);
			}
		}
		if(_gmc.fireMode == FireMode.SprinklerTurnback) {
			// Calculate direction
			if(sprinklerReverse) {
				float deltaToFinish = _gmc.sprinklerStartAngle - _targetAngle.getTarget();
				sprinklerReverse = deltaToFinish*_gmc.sprinklerIncrementAngle < 0f;
			} else {
				float deltaToTurn = _gmc.sprinklerTurnbackAngle - _targetAngle.getTarget();
				sprinklerReverse = deltaToTurn*_gmc.sprinklerIncrementAngle < 0f;
			}
			// Move angle
		   
			if(sprinklerReverse) {
				_targetAngle.force(_targetAngle.getTarget() - _gmc.sprinklerIncrementAngle);
			} else {
				_targetAngle.force(_targetAngle.getTarget() + _gmc.sprinklerIncrementAngle);
			}

			if(_ammo == 0 && _gmc.sprinklerFlyback) {
				_targetAngle.force(_gmc.sprinklerStartAngle);
			}
		}
	}

	private static float s_gunSignalMinDamage;
	private static float s_gunSignalMinInterval;
	private static float s_gunSignalTime;

	/// <summary>
	/// Copies the global signal thresholds into statics shared by all mounts; a null globals keeps
	/// the previous values.
	/// </summary>
	public static void UpdateStatics(GlobalConfig globals) {
		if(globals != null) {
			s_gunSignalMinDamage = globals.gunSignalMinDamage;
			s_gunSignalMinInterval = globals.gunSignalMinInterval;
			s_gunSignalTime = globals.gunSignalTime;
		}
	}

	/// <summary>
	/// Either the mount's own signalTime is used, e.g. 0.5 with 0.3 s left on the reload clock
	/// gives true, or, without one, only guns meeting the global damage and cooldown minimums
	/// signal inside the global window.
	/// </summary>
	public bool CheckSignal() {
		return (_gmc.signalTime > 0f && _reloadClock < _gmc.signalTime)
			|| (_gmc.signalTime <= 0f && damage >= s_gunSignalMinDamage && cooldown >= s_gunSignalMinInterval && _reloadClock < s_gunSignalTime);
	}

	/// <summary>
	/// Uses the same eligibility rule as CheckSignal, minus the time check, and writes nothing for
	/// ineligible mounts. The return value tells the caller whether an entry was written.
	/// </summary>
	public bool EncodeSignalState(EncodingWriter writer, int index) {
		if(_gmc.signalTime <= 0f && (damage < s_gunSignalMinDamage || cooldown < s_gunSignalMinInterval)) {
			return false;
		}
		writer.WriteVLI(index);
		writer.WriteScaled(_reloadClock, 64f);
		writer.WriteScaled(_targetAngle.getTarget(), 32f);
		return true;
	}

	/// <summary>
	/// Both actions fire only when the trigger goes from released to held, so the stored flag must
	/// be compared before it is overwritten at the end.
	/// </summary>
	public void HoldTrigger(bool isTriggerHeld) {
		if(_gmc.doesSyncChildrenWhenTriggerPressed && !this.isTriggerHeld) {
			if(isTriggerHeld) {
				foreach(var i in syncedMounts) {
					i.Sync();
				}
			}
		}
		if(_gmc.doesReloadWhenTriggerPressed && !this.isTriggerHeld) {
			if(isTriggerHeld) {
				Reload();
			}
		}

		this.isTriggerHeld = isTriggerHeld;
	}

	/// <summary>
	/// Keeps the gun type's held-trigger effect on the actor in step with the trigger. If
	/// configured, the effect is ended while the clip is empty even though the trigger is held.
	/// </summary>
	public void UpdateStatefulEffectOn(UnitScript actor, bool freeFire) {
		if(string.IsNullOrEmpty(_gtc.statefulEffectOnHeld)) {
			return;
		}

		var btnIsHeld = isTriggerHeld;
		var myFireState = GetFireState(freeFire);
		var se = SBConfig.Instance.FindStatefulEffect(_gtc.statefulEffectOnHeld);
		var outOfAmmo = (myFireState == FireState.OutOfAmmo);

		if(btnIsHeld) {
			if(outOfAmmo && _gtc.statefulEffectHiddenDuringOutOfAmmo) {
				btnIsHeld = false;
			}
		}

		if(btnIsHeld) {
			actor.StartStatefulEffect(se, StatefulEffectInstance.SourceType.GunMount);
		} else {
			actor.EndStatefulEffect(se);
		}
	}

	private static readonly float TIME_EPSILON = 0.00001f;

	public enum FireState {
		Sleeping,
		OutOfAmmo,
		Cooldown,
		Ready,
	}

	/// <summary>
	/// Sleeping wins over free fire; free fire skips the ammo and cooldown checks.
	/// </summary>
	public FireState GetFireState(bool freeFire) {
		if(isSleeping) {
			return FireState.Sleeping;
		} else if(!freeFire && _ammo <= 0) {
			return FireState.OutOfAmmo;
		} else if(!freeFire && _fireClock > TIME_EPSILON) {
			return FireState.Cooldown;
		} else {
			return FireState.Ready;
		}
	}

	public bool CanFire(bool freeFire) {
		return GetFireState(freeFire) == FireState.Ready;
	}

	/// <summary>
	/// Only the aimed modes take outside targets; the other modes steer themselves in ApplyTime and
	/// FireBullet.
	/// </summary>
	public void SetTargetAngle(float angle) {
		if(_gmc.fireMode == FireMode.Aimed || _gmc.fireMode == FireMode.JustShootDammit) {
			_targetAngle.setTarget(angle);
		}
	}

	public float GetFireAngle() {
		// Relies on the Element's conversion to float for the current angle.
		return _targetAngle;
	}

	/// <summary>
	/// Snapshot of the ammo and clocks that CreateCache takes and ApplyCache writes back; aim and
	/// sleep state are not included.
	/// </summary>
	public struct Cache {
		public int Ammo;
		public float ReloadClock;
		public float FireClock;

		public override string ToString() {
			return string.Format("cf,{2},rel,{1},am,{0}", Ammo, ReloadClock, FireClock);
		}
	}

	public Cache CreateCache() {
		return new Cache {
			Ammo = _ammo,
			ReloadClock = _reloadClock,
			FireClock = _fireClock
		};
	}

	public void ApplyCache(Cache newCache) {
		_ammo = newCache.Ammo;
		_reloadClock = newCache.ReloadClock;
		_fireClock = newCache.FireClock;
	}

	/// <summary>
	/// SyncAmmo and SyncCooldown overwrite state with values from outside, skipping reload rules.
	/// </summary>
	public void SyncAmmo(int ammo) {
		_ammo = ammo;
	}

	public void SyncCooldown(float cooldown) {
		_reloadClock = cooldown;
	}

	public void SyncTargetAngle(float angle) {
		if(_targetAngle == null) {
			Jot.Warn("Inexplicable null _targetAngle in SyncTargetAngle");
		} else {
			_targetAngle.setTarget(angle);
		}
	}

	public int CurrentAmmo() {
		return _ammo;
	}

	/// <summary>
	/// Reports 0 for guns that reload on trigger press, since their clock does not gate the refill.
	/// </summary>
	public float TimeTillReload() {
		return _gmc.doesReloadWhenTriggerPressed ? 0f : _reloadClock;
	}

	public override string ToString() {
		return string.Format("GMI {0} gun {1}", mountName, gunTemplateName);
	}

	public void PlayGunSFX(Entity wielder, Vector3 worldPos, Team firerTeam, bool isLocallyTriggered) {
		if(sfx != null) {
			sfx.PlayGunSFX(wielder, worldPos, firerTeam, isLocallyTriggered);
		}
	}

	#region Pooling
	/// <summary>
	/// Shared free list; Put adds instances back as they are, and Setup clears them on the next
	/// Get.
	/// </summary>
	private static List<GunMountInfo> s_pool = new List<GunMountInfo>();

	[NotNull]
	public static GunMountInfo Get(GunWielder wielder, GunMountConfig gmc, SBConfig config, GunGroup group = GunGroup.Main) {
		GunMountInfo ret;
		if(s_pool.Count == 0) {
			ret = new GunMountInfo();
			const int fillCount = 128;
			for(int i = 0; i < fillCount; ++i) {
				s_pool.Add(new GunMountInfo());
			}
		} else {
			var i = s_pool.Count-1;
			ret = s_pool[i];
			s_pool.RemoveAt(i);
		}
		ret.Setup(wielder, gmc, config, group);
		return ret;
	}

	public static void Put(GunMountInfo gmi) {
		s_pool.Add(gmi);
	}

	/// <summary>
	/// Prefills 1024 instances and counts the GunGroup values once.
	/// </summary>
	static GunMountInfo() {
		for(int i = 0; i < 1024; ++i) {
			s_pool.Add(new GunMountInfo());
		}
		gunGroupCount = Enum.GetValues(typeof(GunGroup)).Length;
	}

	public static readonly int gunGroupCount;

	#endregion
}

/// <summary>
/// Plays, throttles and tracks the firing sound of one mount; created only when rendering is on.
/// </summary>
class GunMountSFX {
	private readonly GunMountInfo mount;

	public GunMountSFX(GunMountInfo mount) {
		this.mount = mount;
	}

	PlaySoundResult activeGunSfx;
	float lastSFXTime = float.MinValue;
	float lastFireTime = float.MinValue;

	Vector2 loopingSoundOffset;

	/// <summary>
	/// float.MinValue marks "not generated yet" for the per-mount minimum interval.
	/// </summary>
	float fixedMountMinInterval = float.MinValue;

	/// <summary>
	/// lastFireTime is stamped before the throttle check, so a looping sound stays alive while
	/// shots continue even if their sounds are skipped. Looping or completionist sounds that are
	/// still playing are left running instead of restarted.
	/// </summary>
	public void PlayGunSFX(Entity wielder, Vector3 worldPos, Team firerTeam, bool isLocallyTriggered) {
		if(!GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless) {
			return;
		}

		lastFireTime = Time.time;

		var timeSince = (Time.time - lastSFXTime);
		if(timeSince < MinInterval) {
			return;
		}
		lastSFXTime = Time.time;
		if(wielder != null) {
			loopingSoundOffset = worldPos - wielder.transform.position;
		}

		if(activeGunSfx.IsPlaying()) {
			bool canStackLoops = activeGunSfx.IsLooping() || mount.SFX.isCompletionist;
			if(canStackLoops) {
				return; //Don't stop current
			} else {
				activeGunSfx.ActingVariation.Stop();
			}
		}

		// Reset the sound.
		activeGunSfx = null;

		// A sound name of "Null" means no sound. Other players' shots are played at half volume
		// under a separate sound name.
		if(firerTeam == Team.playerTeam) {
			var soundName = mount.SFX.sound ?? "fallback";  // "fallback" may not be specified, so hard discoded is simplist
			soundName = SBConfig.Instance.GetSoundsConfig().FindSFXName(soundName);
			if(soundName != "Null") {
				PlayElementalSFX(worldPos, isLocallyTriggered);     // Play Layer SFX as well if elemental

				float effectiveGunVolume = mount.SFX.volume;
				if(!isLocallyTriggered) {
					// if it's not ME firing, then tweak sfx bit:
					effectiveGunVolume *= 0.5f;
					// and choose new bullet:
					soundName = GetOtherPlayerSoundName(soundName);
				}
				activeGunSfx = Audio.PlaySound3DAtVector3(
					soundName, worldPos, effectiveGunVolume
				);
			}
		} else {
			var soundCfg = SBConfig.Instance.GetSoundsConfig();
			var nameInConfig = soundCfg.FindSFXName(mount.SFX.sound);
			var needToFallback = string.IsNullOrEmpty(nameInConfig);

			// Enemy mounts without a configured sound get one picked from bullet size, speed and
			// lifetime.
			var effectiveSound = needToFallback
				? soundCfg.FindEnemyBullet(mount.bulletSize, mount.speed, mount.lifetime)
				: nameInConfig
			;

			if(effectiveSound != "Null") {
				activeGunSfx = Audio.PlaySound3DAtVector3(
					effectiveSound, worldPos, mount.SFX.volume
				);
			}
		}

		if(activeGunSfx.IsPlaying()) {
			// Shifts the pitch by the gap between the configured and the original pitch, so the
			// override lands on the configured value.
			if(mount.SFX.IsPitchOverridden) {
				float pitchModifier = mount.SFX.pitch - activeGunSfx.ActingVariation.OriginalPitch;
				activeGunSfx.ActingVariation.VarAudio.pitch += pitchModifier;
			}
			// Looping sounds follow the wielder through a coroutine, and are stopped at once when
			// there is no active wielder to run it.
			if(activeGunSfx.IsLooping()) {
				if(wielder == null || !wielder.IsObjectActive) {
					activeGunSfx.ActingVariation.Stop();
				} else {
					wielder.StartCoroutine(TrackTransform(wielder.transform));
				}
			}
		}
	}

	public void ShutDown() {
		if(activeGunSfx.IsPlaying() && activeGunSfx.IsLooping()) {
			activeGunSfx.ActingVariation.Stop();
		}

		// Reset the sound.
		activeGunSfx = null;

		fixedMountMinInterval = float.MinValue;
	}

	static Dictionary<string, string> OtherPlayerSoundNameCache = new Dictionary<string, string>();

	/// <summary>
	/// Caches the prefixed name, e.g. "Rifle" becomes "Other Player Rifle", so no new string is
	/// built per shot.
	/// </summary>
	private static string GetOtherPlayerSoundName(string soundName) {
		string newSoundname;
		var inCache = OtherPlayerSoundNameCache.TryGetValue(soundName, out newSoundname);
		if(!inCache) {
			newSoundname = "Other Player " + soundName;
			OtherPlayerSoundNameCache[soundName] = newSoundname;
		}
		return newSoundname;
	}

	/// <summary>
	/// Clears the stored interval so the next MinInterval call generates it again; the range itself
	/// passes through unchanged.
	/// </summary>
	private Range OnIntervalHotload(Range input) {
		fixedMountMinInterval = float.MinValue;
		return input;
	}

	/// <summary>
	/// Adds a layer sound only for guns with effect damage, chosen by effect type; other effects
	/// add nothing.
	/// </summary>
	private void PlayElementalSFX(Vector3 position, bool isLocallyTriggered) {
		// Early out if the gun is not elemental
		if(mount.effectDamage <= 0f) {
			return;
		}

		string sfxName = null;
		switch(mount.effect) {
			case EffectType.Lightning:
				sfxName = "Shoot layer electricity";
				break;
			case EffectType.Water:
				sfxName = "Shoot layer water";
				break;
			case EffectType.Burn:
				sfxName = "Shoot layer fire";
				break;
			case EffectType.Slow:
				sfxName = "Shoot layer ice";
				break;
			case EffectType.Poison:
				sfxName = "Shoot layer poison";
				break;
			default:
				sfxName = null;
				break;
		}

		if(sfxName != null) {
			Audio.PlaySound3DAtVector3(
				sfxName,
				position,
				1f
			).Force2DIfPlayer(isLocallyTriggered);
		}
	}

	/// <summary>
	/// The mount's own interval is generated once and then kept until ShutDown or a hotload clears
	/// it; otherwise the global minimum gun interval applies.
	/// </summary>
	private float MinInterval {
		get {
			if(fixedMountMinInterval == float.MinValue && mount.SFX.IsSoundMinIntervalSet) {
				fixedMountMinInterval = mount.SFX.soundMinInterval.Generate();
			}
			return mount.SFX.IsSoundMinIntervalSet
				? fixedMountMinInterval
				: SBConfig.Instance.GetSoundsConfig().minGunInterval;
		}
	}

	/// <summary>
	/// Moves the looping sound with the wielder, keeping its offset, until it stops, is replaced,
	/// or no shot comes for 1.2 fire intervals (rof 5 gives 0.24 s). The sound is then stopped.
	/// </summary>
	IEnumerator TrackTransform(Transform t) {
		var mySfx = activeGunSfx;
		var abortInterval = 1.2f / mount.rof;
		while(mySfx.IsPlaying() && mySfx == activeGunSfx && Time.time - lastFireTime < abortInterval) {
			mySfx.ActingVariation.transform.position = t.position + loopingSoundOffset.XYZ();
			yield return new WaitForEndOfFrame();
		}
		if(mySfx != null && mySfx.ActingVariation != null) {
			mySfx.ActingVariation.Stop();
		}
	}
}
