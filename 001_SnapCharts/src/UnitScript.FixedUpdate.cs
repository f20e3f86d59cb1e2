/*
 * Runs a unit's per-tick and per-frame work. EarlyFixedUpdate commits the state and maneuver
 * chosen on the previous tick, firing state-change callbacks and spawn visuals. The authoritative
 * and orphan updates then step input, time and chill. LateFixedUpdate ages the hit record,
 * refreshes pilot and buffs, and turns changes in the `_flags` bit set into effect announcements.
 * FrameUpdate gathers visual bank, recoil, wall and damage offsets and writes them to the art
 * parent only when a dirty flag is set. The safety, stuck and firing-disable requests are all tied
 * to cancellation tokens, and gun fire picks guaranteed-hit targets from the nearest enemies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using PathologicalGames;
using DarkConfig;

using VeldeNia.Common;
using DG.Tweening;

using Replays;



public partial class UnitScript : GunWielder, IReplayable {

    /// <summary>
    /// The sound and CheckStateChange must run before currentState is overwritten; after the
    /// assignment both states are equal and neither would see a change.
    /// </summary>
    public override void EarlyFixedUpdate(float elapsed) {
        if (currentState != nextState) {
            PlaySFXForState(nextState);
        }
		CheckStateChange(currentState, nextState);
        currentState = nextState;
		CurrentManeuver = nextManeuver;
		base.EarlyFixedUpdate(elapsed);

        // Spawn visuals react only to a transition, tracked through lastSpawnState, so the pooled
        // effect spawns once on entering spawning rather than every tick.
        SpawnState currentSpawnState = IsSpawning ? SpawnState.SPAWNING : SpawnState.SPAWNING_FINISHED;
		if (lastSpawnState != currentSpawnState) {
			// Show spawn anim
			if (DoesShowArt()) {
				if (currentSpawnState == SpawnState.SPAWNING) {
                    // With the flag set, the effect gets a random roll of 0 to 360 degrees about
                    // Z; otherwise it keeps identity rotation.
                    Quaternion randomSpawnRotation = spawnPFXRotateRandomly ? Quaternion.Euler(0f, 0f, UnityEngine.Random.value * 360f) : Quaternion.identity;
					PoolManager.Pools["PFX"].Spawn(spawnPFXPrefab, transform.position, randomSpawnRotation);
				}

				if (currentSpawnState == SpawnState.SPAWNING_FINISHED) {
					// Particle emitters are set up once, on the tick that spawning ends.
					SetupParticleEmitters();
				}
			}

			// Art is hidden while spawning only when art is shown, but the collider is toggled
			// either way, so hit detection follows the spawn state even without visuals.
			if (artParent != null && DoesShowArt()) {
                artParent.gameObject.SetActive(!this.IsSpawning);
            }

			if (colliderObject != null) {
				colliderObject.SetActive(!this.IsSpawning);
			}
			lastSpawnState = currentSpawnState;
		}
	}

    /// <summary>
    /// Rebuilds the set of states whose entry or exit invalidates cached item stat modifiers by
    /// adding every maneuverState under any equipment slot of the player class. Clearing first
    /// means a missing class or table leaves the set empty, and CheckStateChange then never wipes
    /// caches.
    /// </summary>
    protected void CalculateManeuverChangesFromPermanentItems() {
        statesThatInvalidatePermanentItemCaches.Clear();
        if (playerClass != null && playerClass.permanentActionsBasedOnItems != null) {
            foreach (KeyValuePair<EquipmentSlot, List<PlayerClassConfig.ConditionBasedItemActions> > x in playerClass.permanentActionsBasedOnItems) {
                foreach (PlayerClassConfig.ConditionBasedItemActions y in x.Value) {
                    if (y.maneuverState != null) {
                        statesThatInvalidatePermanentItemCaches.Add((UnitScript.States)y.maneuverState);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called once per tick from EarlyFixedUpdate. The delegate fires on every change, but caches
    /// are wiped and maneuver guns resynced only when the old or the new state is in the
    /// invalidating set; leaving such a state counts as much as entering it.
    /// </summary>
    private void CheckStateChange(UnitScript.States currentState, UnitScript.States nextState) {
        bool changing = !(currentState == nextState);
        if (changing) {
            callStateChangeDelegate(currentState, nextState);
        } else {
            return;
        }

        bool invalidatePermanents = statesThatInvalidatePermanentItemCaches.Contains(currentState) || statesThatInvalidatePermanentItemCaches.Contains(nextState);
        if (changing) {
            if (invalidatePermanents) {
                WipeCachedStatMods(true);
                SyncManeuverGuns();
            }
        }
    }

    /// <summary>
    /// Empty in the base class; CheckStateChange calls it after wiping stat caches so subclasses
    /// can rebuild maneuver guns.
    /// </summary>
    protected virtual void SyncManeuverGuns() {
    }

    /// <summary>
    /// Only raises skillGunsDirty; the resync itself happens through SyncSkillGuns.
    /// </summary>
    public void MarkSkillGunsDirty() {
        skillGunsDirty = true;
    }
    /// <summary>
    /// The base implementation only clears the dirty flag.
    /// </summary>
    protected virtual void SyncSkillGuns() {
        skillGunsDirty = false;
    }

	/// <summary>
	/// Order is attack-disable timing, then input (time, controller, chill), then the base class
	/// update.
	/// </summary>
	public override void AuthoritativeFixedUpdate(float elapsed) {
		UpdateDisableAttackTime(elapsed);
 		FixedUpdateInput(elapsed);
		base.AuthoritativeFixedUpdate(elapsed);
	}

	/// <summary>
	/// Unlike the authoritative path this does not call the base update; it runs driven position,
	/// rotation and progress steps itself.
	/// </summary>
	public override void OrphanFixedUpdate(float elapsed) {
		UpdateDisableAttackTime(elapsed);
		// We should have all our vars, but do not care about sending them _out_.
        FixedUpdateInput(elapsed);
        UpdateDrivenPosition(elapsed);
		// regular
        authoritativeUpdateRotation(elapsed);
        authoritativeUpdateProgress(elapsed);
	}

	/// <summary>
	/// earlyApplyTime runs before the controller and applyTime after it; the chill flag is
	/// evaluated last, after both.
	/// </summary>
	protected void FixedUpdateInput(float elapsed) {
		earlyApplyTime(elapsed);
		applyController(elapsed);
		applyTime(elapsed);
		applyChillingFlag(elapsed);
	}

	private static void CheckTrackedInputData() {
	}


    public override void LateFixedUpdate (float elapsed)
    {
        base.LateFixedUpdate (elapsed);
        if (isLocalPlayerPlane) {
            // m_hitsRecord holds hit ages in seconds. Each is aged by elapsed, then entries older
            // than one second are dropped from the front, which relies on the oldest hit being
            // first. Example: ages [0.95, 0.3] with elapsed 0.1 become [1.05, 0.4], and the first
            // is removed.
            for (int i = 0; i < m_hitsRecord.Count; i++) {
                m_hitsRecord[i] += elapsed;
            }
            float recordDuration = 1f;
            while (m_hitsRecord.Count > 0 && m_hitsRecord[0] > recordDuration) {
                m_hitsRecord.RemoveAt(0);
            }
        }
        Pilot pilot = GetPilot();
        if (pilot != null) {
            pilot.UpdateVolatileState(this, false);
        }
        BuffList buffs = GetBuffs();
        if (buffs != null) {
            buffs.Update(DateTime.UtcNow);
        }
        // Cleared at the end of each fixed tick so the next tick accumulates healing from zero.
        healDamageThisFrame = 0f;

        RefreshEffectAnnounceStatus();

        // The aim transform follows the clamped gun rotation, negated and brought into 0 to 360.
        if (AimTransform != null) {
            AimTransform.rotation = Quaternion.Euler(0, 0, MathPlus.NormalizeAngle0To360(-getLimitedGunRotation()));
        }
    }

    /// <summary>
    /// Compares _flags with the snapshot last announced. Bits set now but not before are announced;
    /// bits set before and clear now are unannounced. Example: announced DamageBoosted and Slow (1u
    /// and 8u), flags now 1u: nothing is announced and Slow is unannounced. Bit 2u, set for speed
    /// boost, has no case here.
    /// </summary>
    private void RefreshEffectAnnounceStatus() {
        if (_flags == _announcedFlags) {
            return;
        }

        uint oldAnnounce = _announcedFlags;
        // Bits newly raised since the last announcement.
        uint newAnnounce = _flags & ~oldAnnounce;
        // The snapshot is updated here, so the next call compares against these flags and an
        // unchanged set returns early.
        _announcedFlags = _flags;

        if ((newAnnounce & 1u) != 0) {
            AnnounceEffect(EffectTypeVisual.DamageBoosted);
        }
        if ((newAnnounce & 8u) != 0) {
            AnnounceEffect(EffectTypeVisual.Slow);
        }
        if ((newAnnounce & 16u) != 0) {
            AnnounceEffect(EffectTypeVisual.Jam);
        }
        if ((newAnnounce & 32u) != 0) {
            AnnounceEffect(EffectTypeVisual.Burn);
        }
        if ((newAnnounce & 64u) != 0) {
            AnnounceEffect(EffectTypeVisual.Silence);
        }
        if ((newAnnounce & 128u) != 0) {
            AnnounceEffect(EffectTypeVisual.Weaken);
        }
        if ((newAnnounce & FLAG_SICKENED) != 0) {
            AnnounceEffect(EffectTypeVisual.Sicken);
        }
        if ((newAnnounce & FLAG_CONFUSED) != 0) {
            AnnounceEffect(EffectTypeVisual.Confuse);
        }
        if ((newAnnounce & FLAG_BLIND) != 0) {
            AnnounceEffect(EffectTypeVisual.Blind);
        }
        if ((newAnnounce & FLAG_SHIELDED) != 0) {
            AnnounceEffect(EffectTypeVisual.Shielded);
        }
        if ((newAnnounce & FLAG_SCALED) != 0) {
            AnnounceEffect(EffectTypeVisual.Scaled);
        }
        if ((newAnnounce & FLAG_BASH) != 0) {
            AnnounceEffect(EffectTypeVisual.Bash);
        }
        if ((newAnnounce & FLAG_DAMAGERESISTED) != 0) {
            AnnounceEffect(EffectTypeVisual.DamageResisted);
        }
        if ((newAnnounce & FLAG_EXTERNAL_SHIELDED) != 0) {
            AnnounceEffect(EffectTypeVisual.ExternalShielded);
        }
        if ((newAnnounce & FLAG_NEXUSING) != 0) {
            AnnounceEffect(EffectTypeVisual.WarpToNexus);
        }
        if ((newAnnounce & 4u) != 0) {
            AnnounceEffect(EffectTypeVisual.Safe);
        }

        // unannounce the bullets
        if ((oldAnnounce & 1u) != 0 &&
            (_flags & 1u) == 0) {
            UnannounceEffect(EffectTypeVisual.DamageBoosted);
        }
        if ((oldAnnounce & 8u) != 0 &&
            (_flags & 8u) == 0) {
            UnannounceEffect(EffectTypeVisual.Slow);
        }
        if ((oldAnnounce & 16u) != 0 &&
            (_flags & 16u) == 0) {
            UnannounceEffect(EffectTypeVisual.Jam);
        }
        if ((oldAnnounce & 32u) != 0 &&
            (_flags & 32u) == 0) {
            UnannounceEffect(EffectTypeVisual.Burn);
        }
        if ((oldAnnounce & 64u) != 0 &&
            (_flags & 64u) == 0) {
            UnannounceEffect(EffectTypeVisual.Silence);
        }
        if ((oldAnnounce & 128u) != 0 &&
            (_flags & 128u) == 0) {
            UnannounceEffect(EffectTypeVisual.Weaken);
        }
        if ((oldAnnounce & FLAG_SICKENED) != 0 &&
            (_flags & FLAG_SICKENED) == 0) {
            UnannounceEffect(EffectTypeVisual.Sicken);
        }
        if ((oldAnnounce & FLAG_CONFUSED) != 0 &&
            (_flags & FLAG_CONFUSED) == 0) {
            UnannounceEffect(EffectTypeVisual.Confuse);
        }
        if ((oldAnnounce & FLAG_BLIND) != 0 &&
            (_flags & FLAG_BLIND) == 0) {
            UnannounceEffect(EffectTypeVisual.Blind);
        }
        if ((oldAnnounce & FLAG_SHIELDED) != 0 &&
            (_flags & FLAG_SHIELDED) == 0) {
            UnannounceEffect(EffectTypeVisual.Shielded);
        }
        if ((oldAnnounce & FLAG_SCALED) != 0 &&
            (_flags & FLAG_SCALED) == 0) {
            UnannounceEffect(EffectTypeVisual.Scaled);
        }
        if ((oldAnnounce & FLAG_BASH) != 0 &&
            (_flags & FLAG_BASH) == 0) {
            UnannounceEffect(EffectTypeVisual.Bash);
        }
        if ((oldAnnounce & FLAG_DAMAGERESISTED) != 0 &&
            (_flags & FLAG_DAMAGERESISTED) == 0) {
            UnannounceEffect(EffectTypeVisual.DamageResisted);
        }
        if ((oldAnnounce & FLAG_EXTERNAL_SHIELDED) != 0 &&
            (_flags & FLAG_EXTERNAL_SHIELDED) == 0) {
            UnannounceEffect(EffectTypeVisual.ExternalShielded);
        }
        if ((oldAnnounce & FLAG_NEXUSING) != 0 &&
            (_flags & FLAG_NEXUSING) == 0) {
            UnannounceEffect(EffectTypeVisual.WarpToNexus);
        }
        if ((oldAnnounce & 4u) != 0 &&
            (_flags & 4u) == 0) {
            UnannounceEffect(EffectTypeVisual.Safe);
        }
    }

    /// <summary>
    /// Runs per rendered frame. Each update step only writes offsets and dirty flags, and
    /// updateOffsets applies them, so it has to stay after the others.
    /// </summary>
    public override void FrameUpdate (float elapsed)
    {
        base.FrameUpdate (elapsed);

        updateIncrementalHealthFx();
        updateBank();
        updateRecoil ();
        updateOverWall ();
        updateOffsets();
		updateShieldAnimation(elapsed);
    }

    /// <summary>
    /// Bank comes from how far rotation moved since the last frame, scaled by config bankAmount;
    /// players without super speed use 0.6 of it. Example: bankAmount 20 gives 12; a 10 degree turn
    /// gives 10 * 0.5 * 12 = 60, clamped to 12.
    /// </summary>
    private void updateBank ()
    {
        if (unitConfig == null) {
            return;
        }

        float maxBank = 0.5f;
        float speedMult = this is PlayerScript ? (SuperSpeedActive ? 1f : 0.6f) : 1f;
        float bankAmount = unitConfig.bankAmount * speedMult;

        float bankInput = currentRotation - prevRotation;
        prevRotation = currentRotation;

        if (artObject != null) {
            float bankTarget = Mathf.Clamp(bankInput * maxBank * bankAmount,
                                           -bankAmount, bankAmount);
            // SmoothDamp eases toward the target over bankSmoothing seconds, at most 400 per
            // second.
            smoothedBank = Mathf.SmoothDamp(smoothedBank, bankTarget, ref bankVel, unitConfig.bankSmoothing, 400f);
            // Units on the ground never bank.
            if (IsOnGround()) {
                smoothedBank = 0f;
            }

            // Rotation is marked dirty only when bank moves by more than the NETWORK_UPDATE_PERIOD
            // tolerance from the value last written.
            if (!MathPlus.Approximately(smoothedBank, lastWrittedSmoothedBank, NETWORK_UPDATE_PERIOD)) {
                isDirtyArtLocalRot = true;
                lastWrittedSmoothedBank = smoothedBank;
            }
        }

    }

    /// <summary>
    /// Client only and skipped for player-team units. While the collider circle overlaps a wall the
    /// art sinks along Z toward -2.2, otherwise back to 0, easing over 0.25 seconds.
    /// m_overwallOffset packs the offset in x and the SmoothDamp velocity in y, so y is read before
    /// smoothing and written back after.
    /// </summary>
    private void updateOverWall() {
        if (!gameBase.IsClient) {
            return;
        }
        if (team == Team.playerTeam) {
            return;
        }
        int count = Physics2D.OverlapCircleNonAlloc(transform.position, GetLocalColliderRadius(), s_overWallResults, StaticLayers.GetLayerMask(GameLayer.Wall, bucket));
        float refDamageOffsetVel = m_overwallOffset.y;
        if (count > 0) {
            float t = Mathf.SmoothDamp(m_overwallOffset.x, -2.2f, ref refDamageOffsetVel, 0.25f);
            // Position is marked dirty only when a step exceeds 0.02, so settled offsets stop
            // rewriting the transform.
            if (Mathf.Abs(t - m_overwallOffset.x) > 0.02f) {
                isDirtyArtLocalPos = true;
            }
            m_overwallOffset.x = t;
        } else {
            float t = Mathf.SmoothDamp(m_overwallOffset.x, 0f, ref refDamageOffsetVel, 0.25f);
            if (Mathf.Abs(t - m_overwallOffset.x) > 0.02f) {
                isDirtyArtLocalPos = true;
            }
            m_overwallOffset.x = t;

        }
        m_overwallOffset.y = refDamageOffsetVel;
    }

    /// <summary>
    /// Recoil scales with bullets fired this frame: ln(n) - 0.6, clamped to 0.15..5, times
    /// recoilScale. Example: 1 bullet gives ln 1 - 0.6 = -0.6, clamped to 0.15; 10 bullets give
    /// about 1.70.
    /// </summary>
    private void updateRecoil() {
        if (unitConfig == null) {
            return;
        }
        if (numBulletsFiredThisFrame > 0 && artObject != null) {
            float recoilAmount =
                Mathf.Clamp(Mathf.Log(numBulletsFiredThisFrame) - 0.6f,
                            0.15f,
                            5f) *
                unitConfig.recoilScale;

            // The kick moves to -amount * 0.125 with a quick ease-out, then returns to zero over
            // three times as long.
            Sequence recoilTween = DOTween.Sequence();
            recoilTween.Append(DOTween.To(GetRecoilY, SetRecoilY,
                                          -recoilAmount * 0.125f,
                                          recoilAmount * unitConfig.recoilTimeScale)
                               .SetEase(Ease.OutQuint));
            recoilTween.Append(DOTween.To(GetRecoilY, SetRecoilY,
                                          0,
                                          recoilAmount * unitConfig.recoilTimeScale * 3f)
                               .SetEase(Ease.InOutCubic));
            // The bullet count is reset here, inside the branch.
            numBulletsFiredThisFrame = 0;
        }
    }

    /// <summary>
    /// Shakes the art away from the hit and shows a damage number. Only the whole part of the
    /// damage is shown now; the fraction is carried in damageSinceLastDisplay.
    /// </summary>
    public void ShowDamageTaken(UnitScript target, float damageInput, EffectType effectType, float effectDamage, Vector2 worldDirection, bool damagerIsLocalPlayer, Vector3 damagePos, bool isCrit) {
        if (!DoesShowArt()) {
            return;
        }

        float displayDamage = damageInput + effectDamage;
        if (artObject != null) {
            // The hit direction is moved into the unit's local space so the shake follows its
            // facing.
            Vector2 localDamage = transform.InverseTransformDirection(worldDirection.XYZ()).XY();

            // Shake size is (ln(damage) - 1) / 10, clamped to 0.05..0.2, then jittered by up to 20
            // percent either way. Example: 100 damage gives about 0.36, clamped to 0.2; zero
            // damage gives negative infinity, clamped to 0.05.
            float offsetAmount = Mathf.Clamp((Mathf.Log(displayDamage) - 1f) / 10f, 0.05f, 0.2f);
            offsetAmount *= 1f + (UnityEngine.Random.value * 0.4f - 0.2f);


            // Both tweens are killed so a new hit restarts from the current offset instead of
            // fighting a running return.
            DOTween.Kill("DamageOut");
            DOTween.Kill("RestoreDamageOffset");
            // The combined offset is capped at length 0.2, so repeated hits cannot push the art
            // further.
            Vector2 target2 = m_damageOffset + localDamage * offsetAmount;
            if (target2.magnitude > 0.2f) {
                target2 = target2.normalized * 0.2f;
            }
            DOTween.To(GetDamageOffset, SetDamageOffset, (Vector3)target2, 0.15f).SetId("DamageOut").SetEase(Ease.OutBounce).OnComplete(RestoreDamageOffset);

            if (damagerIsLocalPlayer) {
                gameBase.EntHand.tintQueue.AddTint(Color.white.SetA(0.5f), shortId, 0.05f);
            }
        }

        // Zero total damage is shown as a dot. Example: 12.7 shows 12 and carries 0.7 for
        // updateIncrementalHealthFx.
        bool showAsDot = displayDamage.IsEqualTo(0f);
        float wholeDamage = Mathf.Floor(displayDamage);

        ShowDamageNumberFlyup(target, damagePos, wholeDamage, false, showAsDot, CategoryOfEffect(effectType), effectType, team, damagerIsLocalPlayer, isCrit);
        displayDamage -= wholeDamage;
        damageSinceLastDisplay += displayDamage;
    }

    /// <summary>
    /// Maps susceptibility to a category: exactly 1 gives null, 1.9 and up Weakness, 1 to under 1.9
    /// Weak, 0.24 to under 1 Resist, below 0.24 Armor. Example: 1.5 gives Weak and 0.1 gives Armor.
    /// </summary>
    private ElementCategory? CategoryOfEffect(EffectType effectType) {
        float strengthMod = GetElementSusceptibility(effectType);
        if (strengthMod.IsEqualTo(1f)) {
            return null;
        }
        ElementCategory category = ElementCategory.Weakness;
        if (strengthMod < 1.9f) {
            category = ElementCategory.Weak;
        }
        if (strengthMod < 1f) {
            category = ElementCategory.Resist;
        }
        if (strengthMod < 0.24f) {
            category = ElementCategory.Armor;
        }
        return category;
    }

    /// <summary>
    /// Carried damage fractions are shown once they exceed 1, as a flyup at the unit's own
    /// position; the heal accumulator is only drained, with no flyup.
    /// </summary>
    private void updateIncrementalHealthFx() {
        if (damageSinceLastDisplay > 1f) {
            float whole = Mathf.Floor(damageSinceLastDisplay);
            ShowDamageNumberFlyup(this, transform.position, whole, false, false, null, EffectType.None, team, false, false);
            damageSinceLastDisplay -= whole;
        }
        if (healSinceLastDisplay > 1f) {
            float whole = Mathf.Floor(healSinceLastDisplay);
            healSinceLastDisplay -= whole;
        }
    }

    /// <summary>
    /// Runs when the shake tween completes and eases the offset linearly back to zero over 0.2
    /// seconds, then sets it exactly to zero.
    /// </summary>
    private void RestoreDamageOffset() {
        DOTween.Kill("RestoreDamageOffset");
        DOTween.To(GetDamageOffset, SetDamageOffset, Vector3.zero, 0.2f).SetId("RestoreDamageOffset").SetEase(Ease.Linear).OnComplete(SetDamageOffsetZero);
    }

    /// <summary>
    /// Local position sums damage, recoil and chill offsets; Z adds the wall offset to chill Z.
    /// </summary>
    private void updateOffsets() {
        if (isDirtyArtLocalPos) {
            artParent.localPosition = new Vector3(m_damageOffset.x + m_recoilOffset.x + m_chillOffset.x,
                                          m_damageOffset.y + m_recoilOffset.y + m_chillOffset.y,
                                          m_chillOffset.z + m_overwallOffset.x);
            isDirtyArtLocalPos = false;
        }
        // For the local player's plane, rotation is rewritten every frame whether or not bank
        // changed.
        if (isLocalPlayerPlane) {
			// this should really just be dependant on it actually having rotated
			isDirtyArtLocalRot = true;
        }
        if (isDirtyArtLocalRot) {
            // Bank, maneuver roll and death roll combine about the up axis, then chill pitch about
            // the left axis.
            artParent.localRotation = Quaternion.AngleAxis(-smoothedBank + maneuverRoll + deathRoll, Vector3.up) * Quaternion.AngleAxis(chillPitch, Vector3.left);
            isDirtyArtLocalRot = false;
        }

    }
    /// <summary>
    /// Zeroes bank at once and marks rotation dirty so the next updateOffsets writes it.
    /// </summary>
    protected void ResetSmoothBank() {
        smoothedBank = 0f;
        isDirtyArtLocalRot = true;
    }

    protected void SetLocalArtPosDirty() {
        isDirtyArtLocalPos = true;
    }

    /// <summary>
    /// Mirrors external effect strengths into _flags: a strength above 1 sets the bit, anything
    /// else clears it. These bits feed the is* queries below and effect announcements.
    /// </summary>
    protected override void authoritativeUpdateProgress(float elapsed)
    {
        if (externalDamageBoost.Strength > 1f) {
            _flags |= 1u;
        } else {
            _flags &= ~1u;
        }
        if (externalDamageResist.Strength > 1f) {
            _flags |= FLAG_DAMAGERESISTED;
        } else {
            _flags &= ~0x8000u;
        }
        if (externalShielded.Strength > 1f) {
            _flags |= FLAG_EXTERNAL_SHIELDED;
        } else {
            _flags &= ~0x20000u;
        }
        if (externalSpeedBoost.Strength > 1f) {
            _flags |= 2u;
        } else {
            _flags &= ~2u;
        }
    }

    /// <summary>
    /// Server only. The region update gets both the new position and the one stored last call, then
    /// the stored position moves forward, so each call has to come after this tick's movement.
    /// </summary>
    public void CommitNewServerPosition() {
        gameBase.AssertServer();
        gameServer.UpdateRegionForUnit(this, transform.position, previousPosition);
        previousPosition = transform.position;
    }

    /// <summary>
    /// Runs the base update first, so the region and territory updates see the position after it.
    /// </summary>
    public override void ServerFixedUpdate(float elapsed) {
        base.ServerFixedUpdate(elapsed);

        CommitNewServerPosition();

        if (team == Team.playerTeam) {
            gameServer.UpdateTerritoryForUnit(gameObject, transform.position);
        }

        // A unit the server runs dies on the server, once its hit points or its countdown run out;
        // hit points that end at exactly zero leave no reason, and count as destroyed.
        if (isAuthoritativeNoMirror() && IsPleaseKillMe() && !isDeathRequested) {
            gameServer.flagUnitForKilling(this, new KillInfo(killInfo.killReason == KillReason.Unknown ? KillReason.Destroyed : killInfo.killReason, currentPos));
        }
    }

    /// <summary>
    /// Players go through the safety counter under the reason "invuln", which also stores the token
    /// in teleportSafetyToken; other units get the Shielded effect at strength 1 for the given
    /// seconds.
    /// </summary>
    public void makeInvulnerable(float seconds)
    {
        if (this is PlayerScript) {
            makeSafeForTime(seconds, "invuln");
        } else {
            ApplyEffect(EffectType.Shielded, 1f, seconds);
        }
    }

    /// <summary>
    /// Reads the Shielded effect strength directly, not a flag bit.
    /// </summary>
    public bool isVulnerable()  { return _activeEffects.GetStrengthOf(EffectType.Shielded) < 1f; }
    public bool isSpeedBoosted()   { return (_flags & 2u) != 0; }
    public bool isDamageBoosted()  { return (_flags & 1u) != 0;}
    public bool isDamageResisted() { return (_flags & FLAG_DAMAGERESISTED) != 0; }
    public bool isExternalShielded() { return (_flags & FLAG_EXTERNAL_SHIELDED) != 0; }
    public bool isShielded()       { return (_flags & FLAG_SHIELDED) != 0; }

    public bool isDropshipping() { return (_flags & FLAG_DROPSHIPPING) != 0; }

    /// <summary>
    /// For the token's lifetime the unit is safe, stuck and has the dropshipping bit set;
    /// cancelling the token clears that bit.
    /// </summary>
    public void OnEnteringPortal(CancellationToken whilePortalling) {
        makeSafeWhile(whilePortalling, "going through portal handbrake");
        makeStuckWhile(whilePortalling, "going through portal handbrake");
        _flags |= FLAG_DROPSHIPPING;
        whilePortalling.OnCancel += () => {
            _flags &= ~0x40000u;
        };
    }

    /// <summary>
    /// Creates a cancellable token, registers it, and adds a timedCancels entry holding the token
    /// with its remaining seconds.
    /// </summary>
    public void DisableFiringForTime(float secondsToDisable, string reason) {
        CancellationToken token = new CancellationToken(CancelStartState.Cancellable);
        DisableFiringWhile(token, reason);
        timedCancels.Add(new TimedCancel() { Token = token, RemainingTime = secondsToDisable });
    }

    /// <summary>
    /// Registers the token with disableAttackRequests and logs both disabling and re-enabling.
    /// </summary>
    public void DisableFiringWhile(CancellationToken token, string reason) {
        Jot.Out("disabling firing:", reason);
        token.OnCancel += () => {
            Jot.Out("enabling firing:", reason);
        };
        disableAttackRequests.RequestService(token);
    }

    /// <summary>
    /// Like DisableFiringForTime, but the timed token holds safety.
    /// </summary>
    public void makeSafeForTime(float secondsUntilUnsafe, string reason) {
        CancellationToken token = new CancellationToken(CancelStartState.Cancellable);
        makeSafeWhile(token, reason);
        timedCancels.Add(new TimedCancel() { Token = token, RemainingTime = secondsUntilUnsafe });
    }
    /// <summary>
    /// Requests are counted by safetyCounter; the shield, bit 4u and disabled collider are applied
    /// only when the unit was not already safe. Three reasons store the token in
    /// teleportSafetyToken, replacing any earlier one.
    /// </summary>
    public void makeSafeWhile(CancellationToken token, string reason) {
        bool startSafe = isSafe();
        Jot.Out("safety on:", reason, "enabling:", !startSafe);
        token.OnCancel += () => {
            Jot.Out("safety off:", reason);
        };
        if (reason == "tp to coords" || reason == "invuln" || reason == "tp complete") {
            teleportSafetyToken = token;
        }
        safetyCounter.RequestService(token);
        if (startSafe) {
            return;
        }

        // Safety drops Scaled, shields for 9999 seconds and turns off the collider so nothing can
        // hit the unit.
        RemoveEffect(EffectType.Scaled);
        ApplyEffect(EffectType.Shielded, 1f, 9999f);
        _flags |= 4u;
        colliderObject.GetComponent<Collider2D>().enabled = false;
    }
    /// <summary>
    /// Reverses makeSafeWhile: removes the shield, clears bit 4u and turns the collider back on.
    /// </summary>
    private void makeUnsafeFromCounter() {
        Jot.Out("safety disabled");
        RemoveEffect(EffectType.Shielded);
        _flags &= ~4u;
        colliderObject.GetComponent<Collider2D>().enabled = true;
    }

    /// <summary>
    /// Same counting pattern as safety: stuckCounter holds the token, and the chill flag is
    /// re-evaluated only when not already in the chilling state.
    /// </summary>
    public void makeStuckWhile(CancellationToken token, string reason) {
        bool startStuck = IsChillingState;
        Jot.Out("stuck on:", reason, "enabling:", !startStuck);
        token.OnCancel += () => {
            Jot.Out("stuck off:", reason);
        };
        stuckCounter.RequestService(token);
        if (startStuck) {
            return;
        }
        applyChillingFlag(0f);
    }

    private void makeUnstuckFromCounter() {
        Jot.Out("stuck disabled");
        applyChillingFlag(0f);
    }
    public bool isSignaling() { return signaling; }

    /// <summary>
    /// Base turn rate, multiplied while super speed is active.
    /// </summary>
    protected float GetCurrentMaxTurnRate() {
        float result = maxTurnRate;
        if (SuperSpeedActive) {
            result *= superspeedTurnRateMultiplier;
        }
        return result;
    }

    /// <summary>
    /// In direct movement the unit turns toward the target rotation at most min(target angular
    /// speed, maxTurnRate) * elapsed, snapping to the target once the remaining angle is smaller.
    /// Otherwise the rudder command scales maxTurnRate.
    /// </summary>
    protected float defaultRotation(float elapsed) {
        float dirTo;
        float maxAdjustAmount;
        float rateLimit;
        float availableAdjustment;


        //rotate player
        if(_controller.isDirectMoving()) {			
            dirTo = MathPlus.NormalizeAngle(_controller.directTargetRotation - MathPlus.NormalizeAngle(currentRotation));
            rateLimit = Mathf.Clamp(_controller.directTargetAngularSpeed, 0f, maxTurnRate);
            maxAdjustAmount = rateLimit * elapsed;
            if(Mathf.Abs(dirTo) < maxAdjustAmount) {
                return _controller.directTargetRotation;
            }
            return MathPlus.NormalizeAngle(currentRotation+Mathf.Sign(dirTo)*maxAdjustAmount);
        }			
        //regular behavior:
        else { 
            float turnRate = maxTurnRate;
            availableAdjustment = _rudderCommand * turnRate * elapsed;

            return Utils.normalizeAngle(currentRotation + availableAdjustment);
        }
    }
    /// <summary>
    /// In direct movement the remaining vector is returned once it fits inside one step, so the
    /// unit lands on the target without overshooting. Example: speed 5 and elapsed 0.02 give a 0.1
    /// step; a target 0.05 away returns the full 0.05. Otherwise it moves along its up axis.
    /// </summary>
    protected Vector3 defaultTranslation(float elapsed) {
        Vector3 movement;
        if(_controller.isDirectMoving()) {
            Vector3 dest = _controller.directTargetPos;
            float speed = getUnitSpeed();

            Vector3 todo = dest - transform.position;
            float mvDist = speed*elapsed;
            if(todo.sqrMagnitude < mvDist*mvDist) {
                return todo;
            }
            return todo.normalized*mvDist;
        }
        movement = transform.up*getUnitSpeed()*elapsed;
        return movement;
    }
    /// <summary>
    /// The speed factor decays by 3 per second down to a floor of 1, or superspeedFactor during
    /// super speed. Example: 2 with elapsed 0.1 gives 1.7.
    /// </summary>
    protected float defaultSpeed(float elapsed) {
        //figure out speed
        float speedBoost = _speedFactor;	

		speedBoost -= 3.0f*elapsed;

		if (SuperSpeedActive) {
            speedBoost = Mathf.Max(speedBoost, superspeedFactor);
		}
		else {
            speedBoost = Mathf.Max(speedBoost, 1.0f);
		}
        return speedBoost;
    }


    protected UnitScript GetGuaranteedHitTarget(float withinRange, float arcA, float arcB) {
        ModalAI modeChecker = _controller as ModalAI;
        if (modeChecker != null) {
            //I really don't know how to make this kind of stuff work with modal AI.
            //  For now, we're doing all their guaranteed hit checking on the client.
            return null;
        }
        if (bucket == EntityBucket.Mirror) {
            //Bucket mirrors don't have guaranteed hits enabled, since the bullets don't actually fire on
            //  other clients.
            return null;
        }
        return GetClosestEnemyPlayerClientOnly(withinRange, arcA, arcB);
    }

    /// <summary>
    /// Client only. Scans known active units into the shared allUnits buffer and keeps the nearest
    /// hittable enemy whose collider edge lies within range. Distance is center distance minus
    /// collider radius scaled by artScale.
    /// </summary>
    protected UnitScript GetClosestEnemyPlayerClientOnly(float withinRange, float arcA, float arcB) {
        gameBase.AssertClient();
        UnitScript result = null;
        float minDist = float.PositiveInfinity;
        Vector3 pos = transform.position;
        float arc = MathPlus.NormalizeAngle0To360(arcB - arcA);
        // The arc filter applies only when the two bounds differ and are not both zero, so 0 and 0
        // means no arc limit.
        bool limitArc = (arcA != 0f || arcB != 0f) && (Mathf.Abs(arcA - arcB) > 0.001f);
        float aim = getLimitedGunRotation();
        allUnits.Clear();
        gameBase.EntHand.GetKnownActiveEntities<UnitScript>(allUnits);
        for (int i = 0, mi = allUnits.Count; i < mi; ++i) {
            UnitScript unit = allUnits[i];
            if (!unit.team.isEnemy(team) || !unit.IsHittable()) {
                continue;
            }
            Vector3 otherPos = unit.transform.position;
            float otherR = unit.GetLocalColliderRadius() * unit.artScale;
            if (limitArc) {
                float bearing = UnitController.getBearingTo(aim, transform.position, otherPos);
                if (!UnitController.IsTargetWithinArc(arcA, arc, bearing)) {
                    continue;
                }
            }
            float dist = (otherPos - pos).magnitude - otherR;
            if (dist < withinRange && dist < minDist) {
                minDist = dist;
                result = unit;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns false when attacking is blocked or the mount cannot fire. PerShot looks for a new
    /// target each shot and fires with targetId 0 if none is found. Lock keeps a per-mount target
    /// while it exists and stays within max range; without a lock the shot is refused.
    /// </summary>
    protected bool doubleableFireDelegate(int mountIndex, bool freeFire) {
        if (!CanAttack(true)) {
            return false;
        }
        GunMountInfo mount = GetGunMounts()[mountIndex];
        if (!mount.CanFire(freeFire)) {
            return false;
        }

        int targetId = 0;

        if (mount.guaranteedHitMode == GunTypeConfig.GuaranteedHitMode.PerShot) {
            float rangeModifier = GetBulletRangeModifier();
            UnitScript perShotTarget = GetGuaranteedHitTarget(mount.guaranteedHitMaxRange * rangeModifier, mount.guaranteedHitArcA, mount.guaranteedHitArcB);
            if (perShotTarget != null) {
                targetId = perShotTarget.shortId;
            }
        }else if (mount.guaranteedHitMode == GunTypeConfig.GuaranteedHitMode.Lock) {
            float rangeModifier = GetBulletRangeModifier();
            UnitScript lockTarget = null;
            if (guaranteedTargets.ContainsKey(mount)) {
                lockTarget = gameBase.EntHand._lookupUnitNoRequest(guaranteedTargets[mount]) as UnitScript;
                if (lockTarget != null) {
                    float otherR = lockTarget.GetLocalColliderRadius() * lockTarget.artScale;	// I'm waffling on whether or not to include local art scale. nt has no equivalent at the moment.
                    if ((Vector3.Distance(transform.position, lockTarget.transform.position) - otherR) > mount.guaranteedHitMaxRange * rangeModifier) {
                        lockTarget = null;
                    }
                }
            }
            if (lockTarget == null) {
                guaranteedTargets.Remove(mount);
                // New locks are searched within guaranteedHitMinRange while held locks are kept up
                // to guaranteedHitMaxRange, so acquiring needs a closer target than keeping.
                UnitScript newLockTarget = GetGuaranteedHitTarget(mount.guaranteedHitMinRange * rangeModifier, mount.guaranteedHitArcA, mount.guaranteedHitArcB);
                if (newLockTarget != null) {
                    guaranteedTargets[mount] = newLockTarget.shortId;
                }
            }
            if (guaranteedTargets.ContainsKey(mount)) {
                targetId = guaranteedTargets[mount];
            } else {
                return false;
            }
        }

        // The shot uses the clamped gun rotation, not the raw aim.
        int shotModifier = getShotModifier(mount.group);
        triggerGunFire(mountIndex, transform.position, getLimitedGunRotation(), freeFire, targetId, shotModifier);
        return true; // always fire.  
    }

    /// <summary>
    /// Zero when the unit has no player class.
    /// </summary>
    public float getSecondaryRange() {
        return playerClass == null ? 0f : playerClass.aimSecondaryRange;
    }

    /// <summary>
    /// Each gun in the three groups reaches speed * speed boost * lifetime * range boost, and the
    /// largest is returned, or 0 if none match. Example: speed 10, boost 1.2, lifetime 0.5, range
    /// boost 1 gives 6.
    /// </summary>
    public float getGunMaxRange(GunGroup g0, GunGroup g1, GunGroup g2) {
        float rangeBoost = GetBulletRangeModifier();
        float speedBoost = GetBulletSpeedModifier();
        float range = 0;
        IList<GunMountInfo> mounts = GetGunMounts();
        for (int i = 0; i < mounts.Count; ++i) {
            GunMountInfo mnt = mounts[i];
            if (mnt.group == g0 || mnt.group == g1 || mnt.group == g2) {
                float perGun = (mnt.speed * speedBoost) * (mnt.lifetime * rangeBoost);
                range = Mathf.Max(range, perGun);
            }
        }
        return range;
    }

    /// <summary>
    /// The aim offset from the hull is wrapped into -180..180, then its size is clamped to
    /// maxGunRotationAngleOffset. Example: rotation 10, aim 350 gives 340, wrapped to -20; with a
    /// limit of 15 this returns -5. The result is not normalized.
    /// </summary>
    public float getLimitedGunRotation() {
        float curMaxGunLockAngle = currentAim - currentRotation;
        for (; curMaxGunLockAngle >= 180f; curMaxGunLockAngle -= 360f) {
        }
        for (; curMaxGunLockAngle < -180f; curMaxGunLockAngle += 360f) {
        }
        curMaxGunLockAngle = Mathf.Sign(curMaxGunLockAngle) * Mathf.Min(maxGunRotationAngleOffset, Mathf.Abs(curMaxGunLockAngle));
        return (currentRotation + curMaxGunLockAngle);
    }
}
