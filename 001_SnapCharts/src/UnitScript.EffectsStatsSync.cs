/*
 * Applies, removes and displays status effects on a unit, routes heal and energy changes to the
 * authoritative side, applies values received from network sync, computes cached stat values, and
 * tears the unit down on kill or despawn. Gameplay effects live in _activeEffects, while their
 * visuals are tracked separately in _appliedEffects, keyed by EffectTypeVisual.
 * AnnounceEffectVisually spawns pooled art into _appliedEffects, and UnannounceEffect returns it
 * to the PFX pool. Non-authoritative copies send heal and recharge requests through
 * IncrementPlayerStatsGameObject instead of changing their own values. ModifyStat caches each stat
 * by name until WipeCachedStatMods or WipeCachedStatMod clears it, so any change to a modifier
 * source must be followed by a wipe.
 */
using UnityEngine;
using VeldeNia.Common;
using DarkConfig;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using PathologicalGames;
using Copper;
using Rewired;
using CodeStage.AntiCheat.ObscuredTypes;

public partial class UnitScript : GunWielder, Replays.IReplayable
{
	#region applying effects

	public void ApplyEffect(EffectType effect, float effectAmount = 1f, float effectTime = 9999f)
	{
		// Only player-team units can pass the Has check. It runs first because
		// GetFloatPlayerDebugSetting throws when the setting is missing.
		if (HasFloatPlayerDebugSetting(GameServer.DebugSetting.damageReceivedMultiplier) && GetFloatPlayerDebugSetting(GameServer.DebugSetting.damageReceivedMultiplier) == 0f)
		{
			if (effect != EffectType.WarpToNexus && effect != EffectType.Shielded)
			{
				// Testing mode, sorry no effects for you
				return;
			}
		}

		// The enum value doubles as the slot index into _activeEffects, which the loop below walks
		// by index.
		int fx = (int)effect;

		// If this is a new effect, unless it is already active, make
		// sure to clear out all other effects first
		if (!IsEffectAllowedToCoexist(fx))
		{
			// A new exclusive effect is refused while any other exclusive effect is active.
			// Coexisting effects and the same effect are skipped, so reapplying an active
			// exclusive effect still reaches Set.
			for (int i = 0; i < _activeEffects.Length; ++i)
			{
				if (IsEffectAllowedToCoexist(i))
				{
					// Effects allowed to coexist don't exclude others
					continue;
				}
				if (i == fx)
				{
					// We're only setting one effect time, so it doesn't make
					// sense to compare time to itself
					continue;
				}
				// Returning here drops the new effect entirely rather than replacing the one
				// already running.
				if (_activeEffects.IsActiveFor((EffectType)i))
				{
					return;
				}
			}
		}

		// When Set refuses, the Silence energy drain and the client report below are skipped too.
		if (!_activeEffects.Set(effect, effectAmount, effectTime))
		{
			// effects are exclusive and one of the others was the current max
			return;
		}

		// One-time effects
		if (effect == EffectType.Silence)
		{
			// Silence drains a share of max energy once, at application. With 100 max energy and
			// an amount of 0.3, 30 energy is removed, and the result never goes below zero.
			_currentEnergyPoints = Mathf.Max(0f, _currentEnergyPoints - maxEnergyPoints * effectAmount);
		}

		// The report goes out only from the local player's own unit on a client, not from every
		// copy that sees the effect.
		if (isLocalPlayerPlane && gameBase.IsClient)
		{
			gameClient.ReportPlayerEffect(effect, effectAmount, effectTime);
		}
	}

	/// <summary>
	/// Only the gameplay slot is cleared here; visuals in _appliedEffects are removed separately
	/// through UnannounceEffect.
	/// </summary>
	public void RemoveEffect(EffectType effect)
	{
		_activeEffects.Clear(effect);
	}

	public bool IsEffectActive(EffectType fxToFind)
	{
		return _activeEffects.IsActiveFor(fxToFind);
	}

	/// <summary>
	/// An entry whose AppliedEffect is null counts as not shown and is spawned again.
	/// AnnounceEffectVisually repeats both checks itself.
	/// </summary>
	void AnnounceEffect(EffectTypeVisual effect)
	{
		if (!DoesShowArt())
		{
			return;
		}
		if (_appliedEffects.ContainsKey(effect))
		{
			if (!_appliedEffects[effect].IsNull)
			{
				return; //if this effect is already announced and DOES have an active transform, skip it
			}
		}
		AnnounceEffectVisually(effect);
	}
	
	/// <summary>
	/// A radius of zero or less falls back to half the larger of height and width, so height 3 and
	/// width 5 give 2.5.
	/// </summary>
	public float GetLocalColliderRadius()
	{
		if (unitConfig.colliderRadius <= 0) 
		{
			return Mathf.Max(unitConfig.colliderHeight, unitConfig.colliderWidth)/2;
		}
		return unitConfig.colliderRadius;

	}

	/// <summary>
	/// Picks a prefab from the PFX pool for the visual effect and spawns it either under artParent
	/// or in world space. It then stores the transform and any particle clone in _appliedEffects.
	/// Shield and safe spawn nothing and only set shieldT.
	/// </summary>
	void AnnounceEffectVisually(EffectTypeVisual effect)
	{
		if (!DoesShowArt())
		{
			return;
		}

		if (_appliedEffects.ContainsKey(effect))
		{
			AppliedEffect transform = _appliedEffects[effect];
			if (!transform.IsNull)
			{
				return; //if this effect is already announced and DOES have an active transform, skip it
			}
		}

		var pool = PoolManager.Pools["PFX"];
		// isChildEffect decides whether the spawn is parented to artParent. needsZOffset resets
		// local rotation after a world-space spawn, and uniformScale multiplies the prefab's own
		// scale.
		bool isChildEffect = true;
		bool needsZOffset = false;
		float uniformScale = 1.0f;
		GameObject effectPrefab = null;

		ExplicitParticlesHolder tempTransform = null;

		switch (effect)
		{
			case EffectTypeVisual.Slow :
				effectPrefab = pool.prefabs["freezeEffect"].gameObject;
				break;
			case EffectTypeVisual.Blind :
				effectPrefab = pool.prefabs["blindEffect"].gameObject;
				break;
			case EffectTypeVisual.Confuse :
				effectPrefab = pool.prefabs["confusionEffect"].gameObject;
				break;
			case EffectTypeVisual.Weaken :
				effectPrefab = pool.prefabs["weakenEffect"].gameObject;
				break;
			case EffectTypeVisual.Burn :
				effectPrefab = pool.prefabs["fireEffect"].gameObject;
				break;
			case EffectTypeVisual.Shielded :
			case EffectTypeVisual.Safe :
				// UnannounceEffect sets the matching small negative value for these two.
				shieldT = 0.001f;
				break;
			// Other players' units get no warp prefab here, so nothing is stored for them, though
			// UpdateTeleportEffect below still runs.
			case EffectTypeVisual.WarpToNexus :
				// don't parent warp-related effects, because we need to rotate teleport effect frames only along one axis
				if (isLocalPlayerPlane)
				{
					isChildEffect = false;
					effectPrefab = pool.prefabs["warpToNexusEffect"].gameObject;
					needsZOffset = true;
				}
				break;
			case EffectTypeVisual.DamageBoosted :
				effectPrefab = pool.prefabs["damageBoostEffect"].gameObject;
				break;
			case EffectTypeVisual.DamageResisted :
				// Damage resist spawns in world space and tracks artParent through a FollowScript,
				// when the prefab has one.
				isChildEffect = false;
				effectPrefab = pool.prefabs["damageResistEffect"].gameObject;
				break;
			case EffectTypeVisual.ExternalShielded :
				uniformScale = 1.0f;
				effectPrefab = pool.prefabs["PlaneShieldTank"].gameObject;
				break;
			// Scaled reuses the PlaneShieldTank prefab of ExternalShielded but multiplies its
			// scale by the scale of the "tank" maneuver config.
			case EffectTypeVisual.Scaled :
				ManeuverConfig maneuverConfig = GetManeuverConfig("tank");
				uniformScale = maneuverConfig.scale;
				effectPrefab = pool.prefabs["PlaneShieldTank"].gameObject;
				break;
			case EffectTypeVisual.Bash :
				// Bash plays a one-shot start burst, takes a particle clone that is stored with
				// the effect, and also spawns a shockwave prefab.
				AllParticlesHolder.Instance.DoInstant("bashStart", transform.position, transform.rotation, 1f);
				tempTransform = AllParticlesHolder.Instance.GetClone("bashParticles");
				effectPrefab = pool.prefabs["BashShockwave"].gameObject;
				break;
		}

		// The result of GetDefault is filled in below and is stored only if it is no longer null
		// according to IsNull.
		AppliedEffect newTrans = _appliedEffects.GetDefault(effect);

		if (effectPrefab != null)
		{
			Transform newTransform;
			if (isChildEffect)
			{
				// Child spawns are reset to the parent's origin and orientation so the effect sits
				// on the unit.
				newTransform = pool.Spawn(effectPrefab, artParent);
				newTransform.localPosition = Vector3.zero;
				newTransform.localRotation = Quaternion.identity;
			}
			else
			{
				newTransform = pool.Spawn(effectPrefab, transform.position, transform.rotation);
				
				FollowScript followScript = newTransform.GetComponent<FollowScript>();
				if (followScript != null) 
				{
					followScript.SetFollow(artParent.gameObject);
				}
				
				// For warp, the local rotation is reset after the world-space spawn instead of
				// keeping the unit's rotation.
				if (needsZOffset)
				{
					newTransform.localRotation = Quaternion.identity;
				}
			}

			// Scale comes from the prefab asset rather than the pooled instance, so a reused
			// instance does not compound earlier scaling. A prefab scale of 2 with uniformScale
			// 1.5 gives 3.
			newTransform.localScale = effectPrefab.transform.localScale*uniformScale;
			newTrans.trf = newTransform;
		}

		if (tempTransform != null)
		{
			// The particle clone is tied to the unit's transform and its current scale.
			tempTransform.OnEnable(transform, _currentScale);
			newTrans.particles = tempTransform;
		}

		// Only non-empty entries are stored, so an effect that produced nothing is attempted again
		// on the next announce.
		if (!newTrans.IsNull)
			_appliedEffects[effect] = newTrans;

		if (effect == EffectTypeVisual.WarpToNexus)
		{
			UpdateTeleportEffect();
		}
	}

	/// <summary>
	/// Removes the entry first, returns the transform to the PFX pool and disables any particle
	/// clone. A despawn that throws MissingReferenceException, as for an already destroyed object,
	/// is logged as a warning and cleanup continues.
	/// </summary>
	void UnannounceEffect(EffectTypeVisual effect)
	{
		if (effect == EffectTypeVisual.Safe || effect == EffectTypeVisual.Shielded)
		{
			// This runs even though nothing is stored for shield and safe, because
			// AnnounceEffectVisually spawns nothing for these two.
			shieldT = -0.001f;
		}

		if (_appliedEffects.ContainsKey(effect))
		{
			AppliedEffect appliedEffect = _appliedEffects[effect];
			_appliedEffects.Remove(effect);

			Transform appliedTransform = appliedEffect.trf;
			if (appliedTransform != null)
			{
				try {
                	PoolManager.Pools["PFX"].Despawn(appliedTransform);
				}
				catch (MissingReferenceException e) 
				{
					VeldeNia.Common.Jot.Warn(e + "\n" + e.StackTrace);
				}
				appliedEffect.trf = null;
			}

			var particles = appliedEffect.particles;
			if (particles != null)
			{
				particles.OnDisable();
			}
		}
	}

	void UnannounceAllEffects()
	{
		_announcedFlags = 0;

		// Keys are copied into the shared s_tempEffectTypes list first, because UnannounceEffect
		// removes entries from _appliedEffects, which would break a foreach over the dictionary.
		s_tempEffectTypes.Clear();
		foreach (var kvp in _appliedEffects)
		{
			s_tempEffectTypes.Add(kvp.Key);
		}
		for (int i = 0; i < s_tempEffectTypes.Count; ++i)
		{
			UnannounceEffect(s_tempEffectTypes[i]);
		}

		PlaneEffects me = GetComponent<PlaneEffects>();
		if (me != null)
		{
			me.ManualDespawn();
		}

	}

	/// <summary>
	/// Healing is capped per frame at the largest amount requested. With healDamageThisFrame at 20,
	/// a request of 50 heals 30 and raises the mark to 50, and a later request of 40 heals nothing.
	/// Non-authoritative copies forward the full amount with the last argument true, where
	/// healDamageOnOwner passes false.
	/// </summary>
	public void healDamageOnOwnerWithCap(float healAmount)
	{
		if (!CanBeHealed())
		{
			return;
		}
		if (isAuthoritative())
		{
			if (healAmount > healDamageThisFrame)
			{
				healDamageOnOwner(healAmount - healDamageThisFrame);
				healDamageThisFrame = healAmount;
			}
		}
		else
		{
			gameServer.IncrementPlayerStatsGameObject(gameObject, shortId, healAmount, 0.0f, Vector3.zero, true);
		}
	}
	/// <summary>
	/// Same per-frame cap as healDamageOnOwnerWithCap, but it is applied locally with no authority
	/// check.
	/// </summary>
	public void healDamageWithCap(float healAmount)	
	{
		if (!CanBeHealed())
		{
			return;
		}
		if(healAmount > healDamageThisFrame) {
			healDamage(healAmount-healDamageThisFrame);
			healDamageThisFrame = healAmount;
		}

	}
	/// <summary>
	/// Authoritative units heal directly. Other copies send the amount as a stat increment with
	/// zero energy.
	/// </summary>
	public void healDamageOnOwner(float healAmount)
	{
		if (!CanBeHealed())
		{
			return;
		}
		if (isAuthoritative())
		{
			healDamage(healAmount);
		}
		else
		{
			gameServer.IncrementPlayerStatsGameObject(gameObject, shortId, healAmount, 0.0f, Vector3.zero, false);
		}
	}

	/// <summary>
	/// Burn is cleared only on the authoritative side and only while FLAG_BURNING is set. Other
	/// copies do nothing here.
	/// </summary>
	public void HealBurning()
	{
		if (!CanBeHealed())
		{
			return;
		}
		if (isAuthoritative())
		{
			if ((_flags & FLAG_BURNING) != 0)
			{
				RemoveEffect(EffectType.Burn);
			}
		}
	}

	/// <summary>
	/// Same pattern as HealBurning, using FLAG_SLOWED and Slow.
	/// </summary>
	public void RemoveSlow()
	{
		if (!CanBeHealed())
		{
			return;
		}
		if (isAuthoritative())
		{
			if ((_flags & FLAG_SLOWED) != 0)
			{
				RemoveEffect(EffectType.Slow);
			}
		}
	}

	/// <summary>
	/// The heal is scaled by the factor GetNegativeStrengthOf gives for Sicken, then capped at
	/// maxHitPoints. A heal of 40 with a factor of 0.5 adds 20, and at 90 of 100 hit points the
	/// result is 100. healSinceLastDisplay gets the scaled amount, not the capped gain.
	/// </summary>
	public void healDamage(float healAmount)
	{
		if (!CanBeHealed())
		{
			return;
		}
		healAmount *= _activeEffects.GetNegativeStrengthOf(EffectType.Sicken);
		healSinceLastDisplay += healAmount;

		_currentHitPoints = Mathf.Min(maxHitPoints, _currentHitPoints + healAmount);

        // On the local player's plane, every heal that gets this far also tones down the camera's
        // jam effect.
        if (isLocalPlayerPlane)
            Camera.main.GetComponent<CameraScript>().DeemphasizeJam();
	}

	/// <summary>
	/// Only positive deltas are blocked by CanBeHealed. The result is capped at maxHitPoints but
	/// has no lower limit.
	/// </summary>
	public void skillHealthChange(float delta)
	{
		if (!CanBeHealed() && delta > 0)
		{
			return;
		}
		_currentHitPoints = Mathf.Min(maxHitPoints, _currentHitPoints + delta);
	}

	/// <summary>
	/// Energy counterpart of healDamageOnOwner; the amount goes in the energy argument of the stat
	/// increment.
	/// </summary>
	public void rechargeEnergyOnOwner(float rechargeAmount)
	{
		if (isAuthoritative())
		{
			rechargeEnergy(rechargeAmount);
		}
		else
		{
			gameServer.IncrementPlayerStatsGameObject(gameObject, shortId, 0f, rechargeAmount, Vector3.zero, false);
		}
	}

	/// <summary>
	/// Recharge is scaled by the Silence factor, the same way Sicken scales heals, and capped at
	/// maxEnergyPoints.
	/// </summary>
	public void rechargeEnergy(float rechargeAmount)
	{
		rechargeAmount *= _activeEffects.GetNegativeStrengthOf(EffectType.Silence);
		_currentEnergyPoints = Mathf.Min(maxEnergyPoints, _currentEnergyPoints + rechargeAmount);
	}

	/// <summary>
	/// The delta is applied unscaled, and only the upper bound is enforced.
	/// </summary>
	public void skillEnergyChange(float delta)
	{
		_currentEnergyPoints = Mathf.Min(maxEnergyPoints, _currentEnergyPoints + delta);
	}

    /// <summary>
    /// Of the external boosts, only the damage boost is reported from the local player's client.
    /// The shield, resist and speed setters below just set their values.
    /// </summary>
    public void receiveExternalDamageBoost(float boostFactor, float boostClock)
    {
        externalDamageBoost.Set(boostFactor, boostClock);

        if (isLocalPlayerPlane && gameBase.IsClient)
        {
            gameClient.ReportDamageBoost(boostFactor, boostClock);
        }
    }
	public float getExternalDamageBoost()
	{
		return externalDamageBoost.Strength;
	}

    public void receiveExternalShielded(float shieldedFactor, float shieldedClock)
    {
        externalShielded.Set(shieldedFactor, shieldedClock);
    }

    public void receiveExternalDamageResist(float resistFactor, float resistClock)
    {
        externalDamageResist.Set(resistFactor, resistClock);
    }

	public void receiveExternalSpeedBoost(float boostFactor, float boostClock)
	{
    	externalSpeedBoost.Set(boostFactor, boostClock);
	}

	#endregion

	/// <summary>
	/// After the base class applies the synced flags, the effect visuals are refreshed to match
	/// them.
	/// </summary>
	protected override void SyncFlags(uint flags)
	{
		base.SyncFlags(flags);
		RefreshEffectAnnounceStatus();
	}

	/// <summary>
	/// Health and energy arrive as fractions of the maximum, so 0.25 with 200 max hit points sets
	/// 50.
	/// </summary>
	public override void SyncHealth(float health)
	{
		_currentHitPoints = maxHitPoints * health;
	}

	public override void SyncEnergy(float energy)
	{
		_currentEnergyPoints = maxEnergyPoints * energy;
	}

	/// <summary>
	/// Authoritative units ignore a synced state; other copies queue it in nextState.
	/// </summary>
	public override void SyncState(States state)
	{
		if (!isAuthoritative())
		{
			nextState = state;
		}
	}

	/// <summary>
	/// Only the first gun mount receives synced ammo, and units with no mounts ignore it.
	/// </summary>
	public override void SyncAmmo(int ammo)
	{
		if (isAuthoritative())
		{
			return;
		}
		IList<GunMountInfo> gunMounts = GetGunMounts();
		GunMountInfo firstMount = (gunMounts == null || (gunMounts.Count <= 0)) ? null : gunMounts[0];
		if (firstMount != null)
		{
			firstMount.SyncAmmo(ammo);
		}
	}

	public override void SyncName(string name)
	{
		setLabelText(name);
	}

	public override void SyncGuns(byte[] gunData)
	{
		if (isAuthoritative())
		{
			return;
		}
		EncodingReader reader = new EncodingReader(new System.IO.MemoryStream(gunData));
		IList<GunMountInfo> gunMounts = GetGunMounts();
		// The gun list ends with a -1 index. An index beyond the local mount list is skipped
		// after reading its two values, so later gun records stay in step.
		while (true)
		{
			int gunNum = reader.ReadVLI();
			if (gunNum == -1)
			{
				break;
			}

			// The scale arguments, 64 for cooldown and 32 for angle, must match the ones the
			// sending side encoded with, or the values come out wrong.
			float cooldownRemaining = reader.ReadScaled(1 << 6); //This precision should be sufficient for any interval.
			float syncAngle = reader.ReadScaled(1 << 5);
			if (gunNum >= gunMounts.Count)
			{
				continue;
			}
			gunMounts[gunNum].SyncTargetAngle(syncAngle);
			gunMounts[gunNum].SyncCooldown(cooldownRemaining);
		}
	}

	/// <summary>
	/// A repeated sync of the same value does nothing. Otherwise the old instance is ended before
	/// the new one starts, and the new value is stored even when art is hidden and start and end
	/// were skipped.
	/// </summary>
	public override void SyncEffectState1(StatefulEffectInstance es)
	{
		if (effectState1.Equals(es))
			return;

		if (!effectState1.IsNone)
			OnStatefulEffectEnded(effectState1);

		if (!es.IsNone)
			OnStatefulEffectStarted(ref es);

		effectState1 = es;
	}

	/// <summary>
	/// Second effect slot, handled the same way as effectState1.
	/// </summary>
	public override void SyncEffectState2(StatefulEffectInstance es)
	{
		if (effectState2.Equals(es))
			return;

		if (!effectState2.IsNone)
			OnStatefulEffectEnded(effectState2);

		if (!es.IsNone)
			OnStatefulEffectStarted(ref es);

		effectState2 = es;
	}

	/// <summary>
	/// Non-authoritative copies take gun range and bullet speed as overrides from sync instead of
	/// computing them.
	/// </summary>
	public override void SyncGunRange(float gunRange)
	{
		if (isAuthoritative())
		{
			return;
		}
		_gunRangeModOverride = gunRange;
	}

	public override void SyncBulletSpeed(float bulletSpeed)
	{
		if (isAuthoritative())
		{
			return;
		}
		_gunBulletSpeedModOverride = bulletSpeed;
	}

	/// <summary>
	/// es is passed by ref, so whatever Start changes in it ends up in the value the
	/// SyncEffectState caller stores afterwards.
	/// </summary>
	void OnStatefulEffectStarted(ref StatefulEffectInstance es)
	{
		if (!DoesShowArt())
		{
			return;
		}
		es.Start(this, this.transform, this.artParent, this.AimTransform);
	}

	void OnStatefulEffectEnded(StatefulEffectInstance es)
	{
		if (!DoesShowArt())
		{
			return;
		}
		es.End(this);
	}

	/// <summary>
	/// Unsubscribing the counter handlers and cancelling the chat token keep them from reaching
	/// this unit once it is back in the pool. The server also takes the unit off its grid.
	/// </summary>
	protected override void OnDespawned()
	{
	    base.OnDespawned();
		if(gameBase.IsServer)
		{
			gameServer.RemoveUnitFromGrid(this);
		}

		CleanupFamilyStuff();
		timedCancels.Clear();

		safetyCounter.ServiceReleased -= makeUnsafeFromCounter;
		stuckCounter.ServiceReleased -= makeUnstuckFromCounter;
		chatToken.EnsureCancelled();
		teleportSafetyToken = null;


	}

	public static bool IsHuman(Team checkTeam)
	{
		return checkTeam == Team.playerTeam;
	}
	public static bool IsAIAlly(Team checkTeam)
	{
		return checkTeam == Team.greenTeam;
	}

	/// <summary>
	/// A cached value is returned as is. Otherwise dirty pilot skills are refreshed, then the stat
	/// is computed and cached. If a value for the same name was stored while CalculateStat ran,
	/// that stored value wins and is returned.
	/// </summary>
	public float ModifyStat(float stat, string statName)
	{
		ObscuredFloat result;
		if (!statCache.TryGetValue(statName, out result))
		{
			Pilot pilot = GetPilot();
			if (pilot != null)
			{
				pilot.UpdateActiveSkillsIfDirty();
			}
			result = CalculateStat(stat, statName);


			if (statCache.ContainsKey(statName))
			{
				result = statCache[statName];
				Jot.Msg("stats", "Stat", statName, "calculated in parallel to be", result);
				return result;
			}
			
			// The log reads s_tmpStatMods, which still holds the modifiers from the calculation
			// just made.
			Jot.Msg("stats", "Total for", statName, "(", stat, "+", s_tmpStatMods.CombinedAddifiers, ") *", s_tmpStatMods.CombinedMultipliers, "+", s_tmpStatMods.CombinedPostAddifiers, "=", result);

			statCache[statName] = result;
		}
		return result;
	}

	/// <summary>
	/// Provisional stat mods are left out, and the result bypasses statCache.
	/// </summary>
	protected float CalculatePermanentMinSpeed()
	{
		return CalculateStat(_minSpeed, "minSpeed", false);
	}

	/// <summary>
	/// Collects modifiers into the shared static s_tmpStatMods, cleared at the start of each call,
	/// and lets EvaluateStat combine them with the base. The ModifyStat log shows the form (base +
	/// addifiers) * multipliers + post addifiers. Only human units gather upgrades, equipment,
	/// plane, pilot traits and buffs, while provisional mods apply to any unit unless excluded.
	/// </summary>
	float CalculateStat(float stat, string statName, bool isProvoStatsIncluded = true)
	{
        // 500 is the cap used when the unit has no playerClass.
        int upgradeCap = 500;
        if (playerClass != null)
        {
            upgradeCap = playerClass.GetUpgradeCap(statName);
        }

		Jot.Msg("stats", "Computing stat", statName, "base:", stat, "upgrade cap:", upgradeCap);

		s_tmpStatMods.Clear();

		int numNearby = GetNearbyOtherPlayers();

		if (IsHuman(team))
		{
			Pilot pilot = GetPilot();
			// planeLevel stays 0 when no player or plane record is found, whereas GetLevelBySource
			// falls back to 1 in the same case.
			int planeLevel = 0;
            PlayerRecord playerRecord = gameBase.PlayerDir.GetPlayerRecord(playerAuthority);
            if (playerRecord != null && playerRecord.playerData != null)
            {
                PlaneRecord planeRecord = playerRecord.playerData.GetPlaneRecord(playerCharacterId);
                if (planeRecord != null)
                {
                    planeLevel = planeRecord.level;
                }
            }
            int pilotLevel = pilot == null ? 0 : pilot.level;
            //Let's add up all those pretty multipliers.

            //First, we check upgrades
			var inventory = GetInventory();
			if (inventory != null)
			{
	            s_tmpStatMods.ResolveUpgradesForStat(statName, inventory.Upgrades, upgradeCap, planeLevel, pilotLevel, numNearby);

	            //Now we figure out what they have equipped
	            s_tmpStatMods.ResolveEquipmentForStat(statName, inventory.Equipped.Values, planeLevel, pilotLevel, numNearby);
			}

			if (playerClass != null)
			{
				s_tmpStatMods.ResolvePlaneForStat(statName, playerClass, planeLevel, GetLevelBySource, CurrentState);
			}


			//finally, we include the player's traits
			if (pilot != null)
			{
				s_tmpStatMods.ResolveProviderForStat(statName, pilot, planeLevel, pilotLevel, numNearby);				
			}

			var buffs = GetBuffs();
			if (buffs != null)
			{
				//finally, aura buff stat changes
				s_tmpStatMods.ResolveProviderForStat(statName, buffs, planeLevel, pilotLevel, numNearby);
			}


		}

		if (isProvoStatsIncluded)
		{
			// Provisional mods use GetPlaneLevel and GetPilotLevel rather than the record lookup
			// above.
			int planeLevel = GetPlaneLevel();
			int pilotLevel = GetPilotLevel();
			for (int i = 0; i < provisionalStatMods.Count; ++i)
			{
				var provider = provisionalStatMods[i];

				s_tmpStatMods.ResolveProviderForStat(statName, provider, planeLevel, pilotLevel, numNearby);
			}
		}

		return s_tmpStatMods.EvaluateStat(stat);
	}

	/// <summary>
	/// Passed to ResolvePlaneForStat to pick the level for each mod. It returns the plane level
	/// from the player record (1 when there is none), the pilot level, the caller's context level,
	/// or 1 for any other source.
	/// </summary>
	int GetLevelBySource(int contextLevel, StatMod.LevelingSource levelingSource)
	{
		switch (levelingSource)
		{
			case StatMod.LevelingSource.Plane:
	            int planeLevel = 1;
	            PlayerRecord playerRecord = gameBase.PlayerDir.GetPlayerRecord(playerAuthority);
	            if (playerRecord != null && playerRecord.playerData != null)
	            {
	                PlaneRecord planeRecord = playerRecord.playerData.GetPlaneRecord(playerCharacterId);
	                if (planeRecord != null)
	                {
	                    planeLevel = planeRecord.level;
	                }
	            }
	            return planeLevel;
			case StatMod.LevelingSource.Pilot:
	            return GetPilotLevel();
			case StatMod.LevelingSource.Context:
				return contextLevel;
	        default:
	            return 1;
		}
	}

	/// <summary>
	/// A multiplier of 1.1 at level 3 becomes 1 + 0.1 * 3 = 1.3, so only the part above 1 grows
	/// with level. Without leveling, the amount is returned unchanged.
	/// </summary>
	public static float ComputeMultiplicativeSkillMod(float modAmount, int lev, bool leveling = true)
	{
		if (!leveling)
		{
			return modAmount;
		}
		return 1 + (modAmount - 1) * lev;
	}
	/// <summary>
	/// Additive mods scale linearly, so 5 at level 3 gives 15.
	/// </summary>
	public static float ComputeAdditiveSkillMod(float modAmount, int lev, bool leveling = true)
	{
		if (!leveling)
		{
			return modAmount;
		}
		return modAmount * lev;
	}

	/// <summary>
	/// An override wins. Otherwise only player-team units have an inventory, read from the local
	/// record on the owning client or from the player directory on the server. Other clients'
	/// copies, an invalid authority, a missing record and an empty character id all give null.
	/// </summary>
	public Inventory.StandardInventory GetInventory()
	{
		if (inventoryOverride != null)
		{
			return inventoryOverride;
		}
		if (team != Team.playerTeam)
		{
			return null;
		}
		PlayerRecord rec = null;

		// A client reads the local player's record only for the local player's unit.
		if (gameBase.IsClient && playerAuthority == gameClient.LocalPeer.Id)
		{
			rec = gameClient.GetLocalPlayerRecord();
		}
		else if (gameBase.IsServer)
		{
			if (!playerAuthority.IsValid)
			{
				return null;
			}
			rec = gameServer.PlayerDir.GetPlayerRecord(playerAuthority);
		}
		else
		{
			return null;
		}
		if (rec == null || rec.playerData == null)
		{
			return null;
		}
		if (string.IsNullOrEmpty(playerCharacterId))
		{
			return null;
		}
		return rec.playerData.GetInvAndStorableCharacter(playerCharacterId).Item1;
	}

	/// <summary>
	/// Same lookup as GetInventory, except the server branch comes first and there is no else. On a
	/// client, a unit owned by another peer leaves rec null and returns null.
	/// </summary>
	public Pilot GetPilot()
	{
		if (pilotOverride != null)
		{
			return pilotOverride;
		}
		if (team != Team.playerTeam)
		{
			return null;
		}
		PlayerRecord rec = null;

		if (gameBase.IsServer)
		{
			if (!playerAuthority.IsValid)
			{
				return null;
			}
			rec = gameServer.PlayerDir.GetPlayerRecord(playerAuthority);
		}
		else if (playerAuthority == gameClient.LocalPeer.Id)
		{
			rec = gameClient.GetLocalPlayerRecord();
		}
		if (rec == null)
		{
			return null;
		}
		return rec.GetPilot();
	}

	/// <summary>
	/// Buffs use the same lookup as GetPilot.
	/// </summary>
	public BuffList GetBuffs()
	{
		if (buffsOverride != null)
		{
			return buffsOverride;
		}
		if (team != Team.playerTeam)
		{
			return null;
		}
		PlayerRecord rec = null;
		if (gameBase.IsServer)
		{
			if (!playerAuthority.IsValid)
			{
				return null;
			}
			rec = gameServer.PlayerDir.GetPlayerRecord(playerAuthority);
		}
		else if (playerAuthority == gameClient.LocalPeer.Id)
		{
			rec = gameClient.GetLocalPlayerRecord();
		}
		if (rec == null)
		{
			return null;
		}
		return rec.buffs;
	}

	/// <summary>
	/// Clears both caches so the next ModifyStat recomputes. For humans it also marks pilot skills
	/// dirty, which ModifyStat resolves through UpdateActiveSkillsIfDirty, and resyncs skill guns.
	/// Passing false skips that refresh.
	/// </summary>
	public void WipeCachedStatMods(bool dirtySkills = true)
	{
		statCache.Clear();
		slotUsabilityCache.Clear();
		if (dirtySkills && IsHuman(team))
		{
			//Just force all of the player's stuff to update on next attempt.
			Pilot pilot = GetPilot();
			if (pilot != null)
			{
				pilot.MarkActiveSkillsAsDirty();
			}
			SyncSkillGuns();
		}
	}

	/// <summary>
	/// Drops a single stat so only it is recomputed on next use.
	/// </summary>
	public void WipeCachedStatMod(string statName)
	{
		statCache.Remove(statName);
	}

	public void StatChangeReport(InventoryItem item)
	{
	}

	/// <summary>
	/// Both ends of the territory's elevation band count as inside.
	/// </summary>
	public bool IsInTerritory(TerritoryConfig territory)
	{
		float elevation = GameServer.Instance.GetElevation(transform.position);
		return elevation >= territory.minElevation && elevation <= territory.maxElevation;
	}

	/// <summary>
	/// On the server, the authority must be in the player directory; on a client, only the local
	/// player's unit can have settings. It returns false instead of throwing, so it serves as the
	/// guard before GetFloatPlayerDebugSetting.
	/// </summary>
	public bool HasFloatPlayerDebugSetting(GameServer.DebugSetting setting)
	{
		if (team != Team.playerTeam)
		{
			return false;
		}
		PeerId pid;
		if (gameBase.IsServer)
		{
			if (gameServer.PlayerDir.HasPeerId(playerAuthority))
			{
				pid = playerAuthority;
			}
			else
			{
				return false;
			}
		}
		else if (this == localPlayerUnitScript)
		{
			pid = gameClient.LocalPeer.Id;
		}
		else
		{
			return false;
		}

		Dictionary<GameServer.DebugSetting, ObscuredFloat> dict;
		if (!GameServer.Instance.floatPlayerDebugSettings.TryGetValue(pid, out dict))
		{
			return false;
		}
		return dict.ContainsKey(setting);
	}

	/// <summary>
	/// Unlike the float check, the server branch here does not verify that the authority is in the
	/// player directory.
	/// </summary>
	public bool HasStringPlayerDebugSetting(GameServer.DebugSetting setting)
	{
		if (team != Team.playerTeam)
		{
			return false;
		}
		PeerId pid;
		if (gameBase.IsServer)
		{
			pid = playerAuthority;
		}
		else if (this == localPlayerUnitScript)
		{
			pid = gameClient.LocalPeer.Id;
		}
		else
		{
			return false;
		}

		Dictionary<GameServer.DebugSetting, ObscuredString> dict;
		if (!GameServer.Instance.stringPlayerDebugSettings.TryGetValue(pid, out dict))
		{
			return false;
		}
		return dict.ContainsKey(setting);
	}

	/// <summary>
	/// Throws MissingMemberException when the unit has no known peer id, the peer has no settings,
	/// or the setting is absent, so call HasFloatPlayerDebugSetting first. There is no team check
	/// here.
	/// </summary>
	public float GetFloatPlayerDebugSetting(GameServer.DebugSetting setting)
	{
		PeerId pid;
		if (gameBase.IsServer)
		{
			pid = playerAuthority;
		}
		else if (this == localPlayerUnitScript)
		{
			pid = gameClient.LocalPeer.Id;
		}
		else
		{
			throw new MissingMemberException("PlayerId unknown for this unit. " + gameObject);
		}

		Dictionary<GameServer.DebugSetting, ObscuredFloat> dict;
		if (!GameServer.Instance.floatPlayerDebugSettings.TryGetValue(pid, out dict))
		{
			throw new MissingMemberException("No player debug settings for view id " + pid);
		}
		if (!dict.ContainsKey(setting))
		{
			throw new MissingMemberException("No player debug setting for view id " + pid + ", setting " + setting.ToString());
		}
		return dict[setting];
	}

	/// <summary>
	/// String counterpart, with the same throwing rules.
	/// </summary>
	public string GetStringPlayerDebugSetting(GameServer.DebugSetting setting)
	{
		PeerId pid;
		if (gameBase.IsServer)
		{
			pid = playerAuthority;
		}
		else if (this == localPlayerUnitScript)
		{
			pid = gameClient.LocalPeer.Id;
		}
		else
		{
			throw new MissingMemberException("PlayerId unknown for this unit.  " + gameObject);
		}

		Dictionary<GameServer.DebugSetting, ObscuredString> dict;
		if (!GameServer.Instance.stringPlayerDebugSettings.TryGetValue(pid, out dict))
		{
			throw new MissingMemberException("No player debug settings for view id " + pid);
		}
		if (!dict.ContainsKey(setting))
		{
			throw new MissingMemberException("No player debug setting for view id " + pid + ", setting " + setting.ToString());
		}
		return dict[setting];
	}
	

	/// <summary>
	/// Being safe is what counts as hidden.
	/// </summary>
	public bool IsHidden()
	{
		return isSafe();
	}

	public bool IsHittable()
	{
		return unitConfig.isHittable;
	}

	public virtual bool IsReadyForDeath()
	{
		return true;
	}

	public virtual bool IsPlayingDeathAnim
	{
		get { return isDeathRequested; }
	}

	/// <summary>
	/// Visuals, composite art, emitters and gun signals are cleaned up, and auto-despawns are told
	/// about it. Then both stateful effect slots are synced to None, which ends any running
	/// instance through OnStatefulEffectEnded.
	/// </summary>
	void KillGraphics()
	{
		UnannounceAllEffects();
		DespawnCompositeArt();
		CleanupParticleEmitters();
		IList<GunMountInfo> gunMounts = GetGunMounts();
		if (gunMounts != null)
		{
			for (int i = 0; i < gunMounts.Count; ++i)
			{
				GunSignalCleanup(gunMounts[i]);
			}
		}
		autoDespawns.OnParentDespawn();
		SyncEffectState1(StatefulEffectInstance.None);
		SyncEffectState2(StatefulEffectInstance.None);
	}

	/// <summary>
	/// Detaches the unit from its family, its parent and each child, and clears quest targets. Both
	/// Kill and OnDespawned call it, so it runs again after a kill.
	/// </summary>
	void CleanupFamilyStuff()
	{
		family.QuickRemoveWithChangedOrder(this);
		if (parent != null)
		{
			parent.UntrackChild(this);
		}
		parent = null;
		for (int d = 0; d < children.Count; ++d)
		{
			children[d].ClearParent();
		}
		children.Clear();

		questTargetFor.Clear();

	}

	/// <summary>
	/// Tears down family links, the wall and graphics first. Only when art is shown and the reason
	/// counts as destroyed does it spawn an explosion and play its sound. Self-destruct and
	/// kill-family deaths switch to the shutdown explosion unless the unit uses
	/// planeExplosionEmpty.
	/// </summary>
	public override void Kill(KillInfo killInfo)
	{
		CleanupFamilyStuff();

		if (isLocalPlayerPlane && gameClient.chatManager != null)
			gameClient.chatManager.OnChatInputChanged -= OnChatManagerChanged;

		TeardownWall();
		KillGraphics();
		if (DoesShowArt() && killInfo.reasonIsDestroyed())
		{
			var pfx = PoolManager.Pools["PFX"];

			var name = explosionPrefab;

			if (killInfo.killReason == KillReason.DestroyedSelfDestruct || killInfo.killReason == KillReason.DestroyedKillFamily)
			{
				if (name != "planeExplosionEmpty")
				{
					name = "ExplosionShutDown";
				}
			}

			// A missing prefab logs an error and returns before any sound is played.
			if (!pfx.prefabs.ContainsKey(name))
			{
				Jot.Error("Trying to spawn explosion prefab " + name + " but it is not in PFX pool.");
				return;
			}

			var clone = pfx.prefabs[name];
			// The prefab's own rotation is applied on top of the unit's rotation.
			pfx.Spawn(clone, transform.position, transform.rotation*clone.rotation);

			string alertName = SBConfig.Instance.GetSoundsConfig().FindSFXName(name);

			// Player-team units always play the player death sound, overriding whatever name the
			// sounds config gave.
			if (team == Team.playerTeam)
			{
				alertName = "Player death explosion";
			}

			if (!string.IsNullOrEmpty(alertName))
			{
				Audio.PlaySound3DAtVector3AndForget(alertName, transform.position, 1.0f);
			}
		}
	}

	/// <summary>
	/// AllowsItemTier accepts every tier, so only the tag check can reject an item.
	/// </summary>
	public bool AllowsItem(InventoryItem item)
	{
		return AllowsItemTag(item.tag) && AllowsItemTier(item.GetTier());
	}

	public bool AllowsItemTag(string tag)
	{
		return playerClass.DoesAllowItemTag(tag, GetPilot());
	}

	public bool AllowsItemTier(int itemTier)
	{
		return true;
	}

	protected override void scaleRendererTransforms(float scale)
	{
		base.scaleRendererTransforms(scale);
	}

	/// <summary>
	/// Units without a config are shown on radar.
	/// </summary>
	public bool isVisibleInRadar()
	{
		if (unitConfig == null)
		{
			return true;
		}
		return unitConfig.isVisibleInRadar;
	}
	
	// for others to read
	public virtual void UpdateReplayBuffer(Replays.IReplayBuffer buff, bool isRecording)
	{
		// do not write with !isRecording
		//   buff method identifies IO direction
		buff.Update(ref _currentHitPoints);
		// Recording and playback must pass hit points, position and rotation through buff in this
		// same order.
		Vector3 pos = transform.position;
		float rot = currentRotation;
		// pos and rot are copies; on playback the values read into them are applied to the unit.
		buff.Update(ref pos);
		buff.Update(ref rot);
		if (!isRecording)
		{
			transform.position = pos;
			currentRotation = rot;
			// Playback rebuilds the transform's rotation from the replayed angle about
			// Vector3.back.
			transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back);
		}
	}
	
	/// <summary>
	/// Units hidden during a replay are shrunk to half size rather than disabled; OnReplayShow
	/// restores full size.
	/// </summary>
	public void OnReplayHide()
	{
		transform.localScale = Vector3.one * 0.5f;
	}

	protected void OnReplayShow()
	{
		transform.localScale = Vector3.one;
	}

	/// <summary>
	/// The class id serves as the livery suffix, and a unit without a class gives null.
	/// </summary>
	protected override string GetLiverySuffix()
	{
		return playerClass == null ? null : playerClass.id;
	}

	/// <summary>
	/// Every heal entry point above checks this, and skillHealthChange checks it for positive
	/// deltas. Subclasses can override it to block healing.
	/// </summary>
	public virtual bool CanBeHealed()
	{
		return true;
	}
}
