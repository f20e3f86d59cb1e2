/*
 * Runs a unit's per-update movement, timed effects, teleport sequence and control input.
 * authoritativeUpdatePosition either applies a queued teleport pose or moves the unit by its
 * driven speed. applyTime and updateTimers advance effects, regeneration, burn damage and the
 * teleport countdown. A teleport runs in stages: a TeleportTo* call, then InitiateTeleport, a
 * warm-up countdown, CompleteTeleport, an optional arrival phase, and finally a pose queued by
 * TeleportToCoordsNextFrame and applied on the next position update. applyController reads the
 * controller each frame, sends input to the server for the local plane, and routes slot presses
 * through PerformActionsFromItem into Perform.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CodeStage.AntiCheat.ObscuredTypes;
using VeldeNia.Common;
using Replays;
using System;

public partial class UnitScript : GunWielder, IReplayable {
	/// <summary>
	/// Forwards to basicFireDelegate only when freeFire is set; otherwise it reports that nothing
	/// fired.
	/// </summary>
	protected bool specialFireOnlyDelegate(int mountIndex, bool freeFire){
		if (!freeFire){
			return false; // Can't perform a special key
		}
		return basicFireDelegate(mountIndex, freeFire);
	}

	////////////////////////////////// Movement //////////////////////////////////

	protected override void authoritativeUpdateRotation(float elapsed){
		// The angle is also kept in currentRotation, which the teleport code overwrites and
		// applyController sends as check data.
		currentRotation = defaultRotation(elapsed);
		transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back); //Back means down Z
	}

	/// <summary>
	/// A queued teleport replaces the movement step for that update. timeSinceLastTeleport resets
	/// to 0 on a teleport and otherwise adds up elapsed time.
	/// </summary>
	protected override void authoritativeUpdatePosition(float elapsed){

		if (teleportNextFrame != null){//Teleport next frame instead of movement
			VeldeNia.Common.Jot.Out("teleportNextFrame", teleportNextFrame.Value);
			// The leave effect is given the old position before the move. The arrive effect below
			// is triggered after the move.
			gameBase.TriggerInstantEffect(this, "teleport_leave", transform.position);
			transform.position = teleportNextFrame.Value;
			// Rotation changes only when one was queued. It is cleared so it is not applied again.
			if (teleportRotationNextFrame != null){
				currentRotation = teleportRotationNextFrame.Value;
				transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back);
				teleportRotationNextFrame = null;
			}
			// Clearing the pose makes the teleport one-shot, so the next update goes back to
			// driven movement.
			teleportNextFrame = null;
			gameBase.TriggerInstantEffect(this, "teleport_arrive");
			timeSinceLastTeleport = 0;
		}else{ //regular movement
			UpdateDrivenPosition(elapsed);
			timeSinceLastTeleport += elapsed;
		}
	}

	/// <summary>
	/// _speedFactor is refreshed before the translation is taken; getUnitSpeed and IsMoving read
	/// this cached value.
	/// </summary>
	protected void UpdateDrivenPosition(float elapsed){
		_speedFactor = defaultSpeed(elapsed);
		var translation = defaultTranslation(elapsed);
		transform.Translate(translation, Space.World);
		// Velocity is the translation per second, so elapsed must be nonzero here.
		currentVelocity = translation / elapsed;
	}

	/// <summary>
	/// Spawning units report speed 0. Otherwise throttle blends linearly from minSpeed to maxSpeed,
	/// and the result is scaled by the speed boost, _speedFactor, and the Slow and Confuse
	/// strengths.
	/// </summary>
	protected float getUnitSpeed(){
		if (IsSpawning){
			return 0;
		}

		var just_pos = minSpeed;
		// Example: minSpeed 2, maxSpeed 10, throttle 0.5 and all factors 1 gives 2 + 0.5 * 8 = 6.
		float desiredSpeed = externalSpeedBoost.Strength * _speedFactor * (just_pos + _throttle*( maxSpeed - just_pos)) * _activeEffects.GetNegativeStrengthOf(EffectType.Slow) * _activeEffects.GetNegativeStrengthOf(EffectType.Confuse);
		return desiredSpeed;
	}

	public bool IsMoving{
		// Each term must be above 0.0001. At zero throttle this is false, even though getUnitSpeed
		// would still return a minSpeed-based value.
		get{return (_throttle > .0001f && _speedFactor > .0001f && getUnitSpeed() > .0001f);}
	}

	/// Converts actual speed to throttle
	public float throttleForSpeed(float desiredSpeed){
		// Inverts the throttle blend. With min 2 and max 10, a speed of 6 gives 0.5; a speed of 12
		// clamps to 1 and a speed of 1 clamps to 0.
		if (Mathf.Abs(maxSpeed - minSpeed) > .001f){
			return Mathf.Clamp01((desiredSpeed - minSpeed)/(maxSpeed - minSpeed));
		}else{
			// When min and max are equal the range has no width, so throttle is all or nothing: 1
			// only for speeds above maxSpeed.
			if (desiredSpeed > maxSpeed){
				return 1;
			}else{
				return 0;
			}
		}
	}
	////////////////////////////////// Controllers //////////////////////////////////
	public virtual void setController(IUnitController controller){
		// applyController warns and skips all input handling while no controller is set.
		_controller = controller;
	}

	public IUnitController getController(){
		return _controller;
	}

	public float GetSpeedFactor(){
		return _speedFactor;
	}
	///////////////////// applying body and timer effects
	private void UpdateTimedCancelTokens(float elapsed){
		// Each entry's time is reduced and written back to the list before the expiry check.
		// Expired tokens are cancelled and removed, and --i revisits the same index because
		// RemoveAt shifts later entries down.
		for (var i = 0; i < timedCancels.Count; ++i){
			var entry = timedCancels[i];
			entry.RemainingTime -= elapsed;
			timedCancels[i] = entry;
			if (entry.RemainingTime <= 0){
				entry.Token.EnsureCancelled();
				timedCancels.RemoveAt(i);
				--i;
			}
		}
	}

	/// <summary>
	/// The token is cancelled on the first updateTimers pass where the accumulated elapsed time
	/// reaches remainingTime. A value of zero or less is cancelled on the next pass.
	/// </summary>
	public void AddTimedTokenCancel(CancellationToken token, float remainingTime){
		timedCancels.Add(new TimedCancel(){ Token=token, RemainingTime=remainingTime});
	}

	/// <summary>
	/// Cooldowns always advance. Cached stat mods are wiped only when the provisional mods report a
	/// change, and skill guns resync only while marked dirty.
	/// </summary>
	private void earlyApplyTime(float elapsed){
		cooldowns.Update(elapsed);
		if (provisionalStatMods.Update(elapsed)){
			WipeCachedStatMods(false);
		}
		if (skillGunsDirty){
			SyncSkillGuns();
		}
	}

	/// <summary>
	/// Keeps the FLAG_CHILLING bit in step with IsChillingState. IsChilling reads the bit, so it
	/// lags the state until this runs.
	/// </summary>
	private void applyChillingFlag(float elapsed){
		if (IsChillingState && (_flags & FLAG_CHILLING) == 0){
			_flags |= FLAG_CHILLING;
		}else if (!IsChillingState && (_flags & FLAG_CHILLING) != 0){
			_flags &= ~FLAG_CHILLING;
		}
	}

	/// <summary>
	/// Effects and timers always advance. While the unit is safe and not Docked, the method returns
	/// after refreshing flags, so gun timing, external boosts, regeneration, burn, dieCountdown and
	/// bulletBalance are frozen for that update.
	/// </summary>
	private void applyTime(float elapsed){
		_activeEffects.Update(elapsed);
		updateTimers(elapsed);
		// applying gun timing
		if (isSafe() && currentState != UnitScript.States.Docked){ //no need to apply guns if protected
			UpdateFlags();
			return;
		}
		var mounts = GetGunMounts();
		for (int nn=0; nn<mounts.Count; ++nn){
			GunMountInfo gunData = mounts[nn];
			// Each mount's ApplyTime result switches its gun signal on or off for this update.
			if (gunData.ApplyTime(elapsed)){
				GunSignalOn(gunData);
			}else{
				GunSignalOff(gunData);
			}
		}
		externalDamageBoost.Update(elapsed);
		externalSpeedBoost.Update(elapsed);
		externalDamageResist.Update(elapsed);
		externalShielded.Update(elapsed);
		// applying additional damage types
		if (IsRegenerating()){
			// Sicken strength scales healing, and docking multiplies it by 4. For example, a rate
			// of 2 with a strength of 1 heals 8 per second while Docked.
			var heal = healthRegenRate * _activeEffects.GetNegativeStrengthOf(EffectType.Sicken);
			if (currentState == States.Docked){
				heal *= 4;
			}
			var healApply = (heal * elapsed);
			// Accumulated separately so the amount healed can be displayed later; hit points
			// themselves are capped at maxHitPoints.
			healSinceLastDisplay += healApply;
			_currentHitPoints = Mathf.Min(_currentHitPoints + healApply, maxHitPoints);
			// Energy regenerates under the same gate, scaled by Silence strength and capped at
			// maxEnergyPoints.
			float energyHeal = energyRegenRate * _activeEffects.GetNegativeStrengthOf(EffectType.Silence);
			_currentEnergyPoints = Mathf.Min(_currentEnergyPoints + energyHeal * elapsed, maxEnergyPoints);
		}
		float burnDamage = _activeEffects.GetStrengthOf(EffectType.Burn);
		if (burnDamage > 0f){
			// Damage is elapsed × burn strength × susceptibility. For example, strength 10,
			// susceptibility 1 and elapsed 0.1 gives 1 point.
			float appliedDamage = elapsed * burnDamage * GetElementSusceptibility(EffectType.Burn);
			Jot.Msg("dmg", "Burn", this, burnDamage, "*", GetElementSusceptibility(EffectType.Burn), "=", appliedDamage);
			float oldHitPoints = _currentHitPoints;
			// For the local player, burn cannot take hit points below 1, or below the current
			// value if that is already under 1. With 5 HP and 10 damage the result is 1; with 0.5
			// HP it stays 0.5.
			float minHitPoints = Mathf.Min(oldHitPoints, 1);
			if (isLocalPlayerPlane){
				_currentHitPoints = Mathf.Max(minHitPoints, _currentHitPoints - appliedDamage);
			}else{
                _currentHitPoints = _currentHitPoints - appliedDamage;
			}
			// The amount recorded for display is the actual drop in hit points, so any clamping
			// above is reflected.
			damageSinceLastDisplay += oldHitPoints - _currentHitPoints;
		}
		// Both timers count down only while the unit is not in the safe early-return path.
		// bulletBalance drains at BULLET_RATE_LIMIT per second and is floored at 0.
		dieCountdown -= elapsed;
		bulletBalance -= elapsed * BULLET_RATE_LIMIT;
		if (bulletBalance < 0){
			bulletBalance = 0;
		}
		UpdateFlags();
	}

	/// <summary>
	/// Mirrors each listed effect's active state into its own _flags bit, setting or clearing it
	/// every call.
	/// </summary>
	private void UpdateFlags(){
		UpdateEffectFlag(EffectType.Slow, 8u);
		UpdateEffectFlag(EffectType.Jam, 16u);
		UpdateEffectFlag(EffectType.Burn, 32u);
		UpdateEffectFlag(EffectType.Silence, 64u);
		UpdateEffectFlag(EffectType.Weaken, 128u);
		UpdateEffectFlag(EffectType.Sicken, FLAG_SICKENED);
		UpdateEffectFlag(EffectType.Confuse, FLAG_CONFUSED);
		UpdateEffectFlag(EffectType.Blind, FLAG_BLIND);
		UpdateEffectFlag(EffectType.Shielded, FLAG_SHIELDED);
		UpdateEffectFlag(EffectType.Scaled, FLAG_SCALED);
		UpdateEffectFlag(EffectType.Bash, FLAG_BASH);
		UpdateEffectFlag(EffectType.WarpToNexus, FLAG_NEXUSING);
	}

	/// <summary>
	/// A dead unit stops regenerating unless it is the local player plane or a mirror.
	/// </summary>
	public virtual bool IsRegenerating(){
		return isLocalPlayerPlane || _currentHitPoints > 0 || IsMirror; // Don't regenerate if player is dead, except if we're showing dying anim
	}

	/// <summary>
	/// Order matters: timed tokens first, then the dead-player abort, the warm-up countdown, the
	/// arrival phase, the cooldown and finally the post-processing flag.
	/// </summary>
	private void updateTimers(float elapsed){
		UpdateTimedCancelTokens(elapsed);
		
		//Remove token if possible
		if (isLocalPlayerPlane && _currentHitPoints <= 0 && !IsMirror && !whileTeleporting.IsCancelled){
			secondsUntilTeleport = 0;
			teleportArrivingTimeLeft = 0;
			teleportTargetId = 0;
			teleportingToNexus = false;
			teleportTargetPlayer = GeneralID.None;
			whileTeleporting.EnsureCancelled();
		}
		if (secondsUntilTeleport > 0){
			float lastSecondsUntilTeleport = secondsUntilTeleport;
			
			secondsUntilTeleport -= elapsed;
			const float threshold = 0.25f;
			float warmUpFactor = 0f;
			// The nexus delay applies only when going to the nexus without a player target. This
			// is the same choice InitiateTeleport uses to set the countdown, so the factor starts
			// near 0.
			float totalWarmUpTime = (!teleportingToNexus || teleportTargetPlayer.IsValid) ? gameBase.globals.teleportDelay : gameBase.globals.teleportNexusDelay;
			// With a total delay under 0.25 s the progress bar stays at 0, which also avoids
			// dividing by zero or a negative width.
			if (totalWarmUpTime >= threshold){
				// Example: total 3 s with 1.625 s left gives 1 - 1.375 / 2.75 = 0.5; the bar
				// reaches 1 when 0.25 s remain.
				warmUpFactor = 1f - ((secondsUntilTeleport - threshold) / (totalWarmUpTime - threshold));
				if (warmUpFactor > 1f){
					warmUpFactor = 1f;
				}else if (warmUpFactor < 0f){
					warmUpFactor = 0f;
				}
			}

			// True only on the single update that crosses 0.25 s. For example, the previous value
			// 0.3 and the current value 0.2 fire the warp animation once.
			bool triggerWarp = secondsUntilTeleport <= threshold && lastSecondsUntilTeleport > threshold;

			UpdateTeleportEffect(warmUpFactor, triggerWarp);

			// The target's pose is recorded every update so CompleteTeleport and the arrival phase
			// can fall back to it if the entity disappears.
			if (teleportTargetId != 0){
				Entity entity = gameBase.EntHand._lookupUnitNoRequest(teleportTargetId);
				if (entity != null){
					var trf = entity.transform;
					lastKnownTeleportPosition = trf.position;
					lastKnownTeleportRotation = Utils.RotationFromTransform(trf);
				}
			}
			// CompleteTeleport zeroes secondsUntilTeleport, so this runs once per teleport.
			if (secondsUntilTeleport <= 0){
				CompleteTeleport();
			}
		}
		// During arrival a teleport to the target's current pose is queued every update, so the
		// unit follows a moving target for teleportArrivalTime.
		if (teleportArrivingTimeLeft > 0){//going to be teleported there in a bit
			teleportArrivingTimeLeft -= elapsed;
			Entity entity = gameBase.EntHand._lookupUnitNoRequest(teleportTargetId);
			if (entity == null){
				// If the target is gone, the last known pose is used; if no pose was ever
				// recorded, the arrival phase ends at once.
				if (lastKnownTeleportPosition != null){
					TeleportToCoordsNextFrame(lastKnownTeleportPosition.Value.XY(), lastKnownTeleportRotation.Value);
				}else{
					Jot.Warn("Teleport target lost during arriving: ", teleportTargetId);
					teleportArrivingTimeLeft = 0;
				}
			}else{
				var trf = entity.transform;
				var targetPos = (Vector2)trf.position;
				TeleportToCoordsNextFrame(targetPos, Utils.RotationFromTransform(trf));
			}
			
			// Clearing the target id, which CompleteTeleport kept through arrival, also releases
			// the in-progress guard.
			if (teleportArrivingTimeLeft <= 0){ //just finished
				teleportArrivingTimeLeft = 0;
				teleportTargetId = 0;
			}
		}
		if (teleportArrivingCooldown > 0){
			teleportArrivingCooldown -= elapsed;
		}
		
		// The static flag reflects only this unit's arrival phase, not the warm-up.
		TeleportPostProcessing.IsTeleporting = teleportArrivingTimeLeft > 0;
	}

	/// <summary>
	/// Finds the warp visual's "warmUpProgress" child image and caches it, searching again each
	/// call until one is found. It sets the fill to the warm-up factor and fires the animator's
	/// "warp" trigger when asked. InitiateTeleport nulls both caches because they refer to the
	/// previous effect instance.
	/// </summary>
	private void UpdateTeleportEffect(float warmUpFactor = 0f, bool triggerWarp = false){
		if (_appliedEffects.ContainsKey(EffectTypeVisual.WarpToNexus)){
			var ae = _appliedEffects[EffectTypeVisual.WarpToNexus];
			if (!ae.IsNull){
				var trf = _appliedEffects[EffectTypeVisual.WarpToNexus].trf;
				if (teleportWarmUpImage == null){
					for (var i = 0; i < trf.childCount; ++i){
						var child = trf.GetChild(i);
						if (child.name == "warmUpProgress"){
							teleportWarmUpImage = child.GetComponent<Image>();
						}
					}
				}
				if (teleportWarmUpImage != null){
					teleportWarmUpImage.fillAmount = warmUpFactor;
				}
				if (triggerWarp){
					if (teleportAnimator == null){
						teleportAnimator = trf.GetComponent<Animator>();
					}
					if (teleportAnimator != null){
						teleportAnimator.SetTrigger("warp");
					}
				}
			}
		}
	}
	////////////////////////////////// TeleportPostProcessing //////////////////////////////////
	public void TeleportToObject(GameObject target){
		// Safety is dropped first, even if the teleport is then refused.
		CancelTeleportSafety();
		
		//Early bail on the teleport if target is visible
		var targeViewportPos = Camera.main.WorldToViewportPoint(target.transform.position);
		// The target counts as on screen inside the viewport plus a 1% margin on each side, so no
		// teleport is started toward it.
		if (targeViewportPos.x > -.01f && targeViewportPos.x < 1.01f &&
			targeViewportPos.y > -.01f && targeViewportPos.y < 1.01f
		)
		{
			Jot.Out("Not teleporting to onscreen target", target); //target is really close
			return;
		}
		
		// Only objects carrying an Entity can be teleported to, because the request is keyed by
		// shortId.
		Entity entity = target.GetComponent<Entity>();
		if (entity == null){
			return;
		}
		
		TeleportToShortId(entity.shortId);
	}
	
	public void TeleportToShortId(int targetId){
		CancelTeleportSafety();
		
		// A teleport is in progress while any of the three target fields is set. This covers the
		// warm-up and, for client targets, the arrival phase.
		if (teleportTargetId != 0 || teleportingToNexus || teleportTargetPlayer.IsValid){ // already teleporting, early out to prevent spamming
			return;
		}
		
		// A targetId of 0 is ignored, since 0 also marks "no target" in teleportTargetId.
		if (targetId == 0){ // special values that mean don't teleport
			return;
		}

		teleportTargetId = targetId;
		teleportingToNexus = false;
		InitiateTeleport();
	}
	
	public void TeleportToNexus(){
		if (teleportTargetId != 0 || teleportingToNexus || teleportTargetPlayer.IsValid){ // already teleporting, early out to prevent spamming
			return;
		}

		// Teleport safety is not cancelled here directly; InitiateTeleport does it.
		teleportingToNexus = true;
		teleportTargetId = 0;
		
		InitiateTeleport();
	}

	public void TeleportToPlayerServer(GeneralID targetPlayer){ // only call me on the server!
		if (teleportTargetId != 0 || teleportingToNexus || teleportTargetPlayer.IsValid){ // already teleporting, early out to prevent spamming
			return;
		}

		// teleportingToNexus is also set, but CompleteTeleport checks the player target first, and
		// the delay formula uses teleportDelay whenever a player target is valid.
		teleportingToNexus = true;
		teleportTargetId = 0;
		teleportTargetPlayer = targetPlayer;
		
		InitiateTeleport();
	}
	
	/// <summary>
	/// Plays the start sound and drops safety. It resets whileTeleporting to an uncancelled state
	/// and starts the countdown with the same delay choice as updateTimers.
	/// </summary>
	private void InitiateTeleport(){
		if (teleportingToNexus){
			Audio.PlaySoundAndForget("Teleport - Rebel City");
		}else{
			Audio.PlaySoundAndForget("Teleport - Another Player");
		}
		
		CancelTeleportSafety();
		whileTeleporting.Reset();
		secondsUntilTeleport = (!teleportingToNexus || teleportTargetPlayer.IsValid) ? gameBase.globals.teleportDelay : gameBase.globals.teleportNexusDelay;

		// The fallback pose is cleared so a stale pose from an earlier teleport is never used.
		lastKnownTeleportPosition = null;
		lastKnownTeleportRotation = null;
		
		// The visual is removed and reapplied so it restarts, and it is set to last one second
		// longer than the countdown.
		RemoveEffect(EffectType.WarpToNexus);
		teleportWarmUpImage = null;
		teleportAnimator = null;
		ApplyEffect(EffectType.WarpToNexus, 1, secondsUntilTeleport + 1);
	}


    /// <summary>
    /// Runs when the countdown ends. It gives safety for the safety plus arrival time and blocks
    /// firing for 2 s, then dispatches to a player, the nexus, a client target or a mirror target.
    /// It always resets the target fields afterwards.
    /// </summary>
    private void CompleteTeleport(){
		if (teleportTargetId == 0 && !teleportingToNexus && !teleportTargetPlayer.IsValid){ // nowhere to go
			return;
		}
		whileTeleporting.EnsureCancelled();
		
        makeSafeForTime(gameBase.globals.teleportSafety + gameBase.globals.teleportArrivalTime, "tp complete");
        DisableFiringForTime(2, "tp complete"); //can't shoot while jumping
		
		// Stays 0 unless the client branch starts an arrival phase, in which case the target id
		// survives the reset below.
		int prevTeleportTargetId = 0;

        if (teleportTargetPlayer.IsValid){
        	// plot a course
            if (CanTeleport()){
                //Handbrake for 15 seconds on teleport home
                makeSafeForTime(15, "teleporting home handbrake");

                // The server request is made only when CanTeleport allows it; otherwise the
                // teleport just ends.
                RemotePlayerData friendData = GameClient.Instance.friendList.FindFriendByAccountId(teleportTargetPlayer);
                gameClient.TeleportToPlayerServer(friendData);
            }
        }else if (teleportingToNexus){
        	//off to town!
            if (CanTeleport()){
                ForceReturnHome();
            }
        }else if (IsClient){
        	// find requested target
			Entity targetEntity = gameBase.EntHand._lookupUnitNoRequest(teleportTargetId);
			// A client target is lost only when both the live entity and the recorded pose are
			// missing.
			if (targetEntity == null && lastKnownTeleportPosition == null){
				Jot.Warn("Teleport target lost: ", teleportTargetId);
			}else{
				Vector3 targetPos;
				float targetRotation;
				if (targetEntity != null){
            		targetPos = targetEntity.transform.position;
            		targetRotation = Utils.RotationFromTransform(targetEntity.transform);
				}else{
					targetPos = lastKnownTeleportPosition.Value;
					targetRotation = lastKnownTeleportRotation.Value;
				}
				// The immediate jump is skipped for an on-screen target, but the arrival phase
				// below is still set up on both paths.
				Vector3 viewportPos = Camera.main.WorldToViewportPoint(targetPos);
				if (viewportPos.x > -.01f && viewportPos.x < 1.01f &&
					viewportPos.y > -.01f && viewportPos.y < 1.01f
				)
				{
					Jot.Out("Not teleporting to onscreen target", targetEntity); //target is really close
				}
				else
				{
					var targetCoords = (Vector2)targetPos;
					TeleportToCoordsNextFrame(targetCoords, targetRotation);
				}
				
				// A zero arrival time skips the arrival phase, and the target id is then cleared
				// with the other fields.
				teleportArrivingTimeLeft = gameBase.globals.teleportArrivalTime;
				teleportArrivingCooldown = 0;
				if (teleportArrivingTimeLeft > 0){
					prevTeleportTargetId = teleportTargetId;
					// The direction runs from the current position to the target and is read by
					// the teleport post-processing.
					TeleportPostProcessing.TeleportingDirection = targetPos.XY() - transform.position.XY();
				}
			}
        }else{ // mirror mode
            // find requested target
			NetworkUnitRecord record = gameBase.EntHand.GetUnitRecord(teleportTargetId);
			if (record == null || record.entity == null){
				Jot.Warn("Mirror Teleport target lost: ", teleportTargetId);
			}else{
				var targetTransform = record.entity.transform;
				//Prevent nudging in mirror mode (which is bad because we don't autoupdate things, and the rapid and consistant minor teleports (of targets we momentarily sync to create a jerky movement)
				float minTeleportDistance = 10f;
				if (Vector3.Distance(transform.position, targetTransform.position) < minTeleportDistance){
					Jot.Out("Mirror Not teleporting to onscreen target", targetTransform); //target is really close
				}
				else
				{
					var targetPos = (Vector2)targetTransform.position;
					TeleportToCoordsNextFrame(targetPos, Utils.RotationFromTransform(targetTransform));
				}
			}
		}
		// The target id is restored to prevTeleportTargetId so the arrival phase in updateTimers
		// can keep following it.
		teleportTargetPlayer = GeneralID.None;
		teleportTargetId = prevTeleportTargetId;
		teleportingToNexus = false;
		secondsUntilTeleport = 0;
    }

	/// <summary>
	/// The current z is kept. A later call in the same update overwrites the queued pose;
	/// authoritativeUpdatePosition consumes it.
	/// </summary>
	public void TeleportToCoordsNextFrame(Vector2 coords, float rotation){
		var targetPos = coords.XYZ().SetZ(transform.position.z); // keep our z height
		teleportNextFrame = targetPos;
		teleportRotationNextFrame = rotation;
	}

	private void UpdateEffectFlag(EffectType effect, uint flagValue){
		if (_activeEffects.IsActiveFor(effect)){
			_flags |= flagValue;
		}else{
			_flags &= ~flagValue;
		}

	}
	///////////////////// nonlocal planes/////////////////////
	public void SetupNonLocal(){
	}

	/// when a creature unit becomes active on the server
	public void SetupEnemy(){
		if (gameBase.IsServer){
			gameServer.SetActiveIfNearPlayer(gameObject);
		}
	}

	protected override void OnEnable(){
		base.OnEnable();
		// The activation timestamp is stored so DurationActive can report the time since the last
		// enable.
		mostRecentActivationTime = Phantasm.UnixTimestamp();
	}

	public double DurationActive{
		get{return Phantasm.UnixTimestamp() - mostRecentActivationTime;}
	}

	/// <summary>
	/// The controller is attached before InitWithUnitConfig, and ReturnToDefaultState must follow
	/// it. The stored subterritory is copied only when it is non-empty.
	/// </summary>
	public void SetupPlayerUnitController(){
		PlayerUnitController controller = gameObject.AddComponent<PlayerUnitController>();
		setController(controller);
		controller.InitWithUnitConfig(GetInitParams(), unitConfig);
		if (storedSubterritoryName != string.Empty){
		    currentSubterritoryName = storedSubterritoryName;
		}
		ImportConfig();
		// enable out of range indicator on local plane for all other players
		if (aimlineObject != null){
			var aimlineRend = aimlineObject.GetComponent<Renderer>();
			aimlineRend.enabled = true;
		}
		ReturnToDefaultState(); // required for PlayerUnitController to connect to the state system
		// setting up chat-based stuff
		if (gameClient.chatManager != null){
			gameClient.chatManager.OnChatInputChanged -= OnChatManagerChanged; // prevent double-registration, should not be necessary
			gameClient.chatManager.OnChatInputChanged += OnChatManagerChanged;
		}
	}

	public bool IsChilling {
		get { return (_flags & FLAG_CHILLING) != 0; }
	}

	public bool IsChillingState {
		// Also true while stuckCounter is requested, even outside the chill states.
		get { return currentState == States.Chilling_Intro || currentState == States.Chilling || stuckCounter.IsRequested; } // Currently allow it during intro period, may want to stop actions during intro
	}

	public virtual bool CanChillNow() {
		return true;
	}

	public bool IsChillRequested(){ // checks input but not allow status
		return _controller.getActionChill();
	}

	public bool IsFiringMainGun {
		get {
			// False when no controller is set, rather than failing.
			return _controller != null && _controller.IsSlotActioned(EquipmentSlot.MainGun);
		}
	}

	private void OnChatManagerChanged(bool state){
		// The chat token is reset while the chat input is open and cancelled when it closes.
		if (state){ // opened
            chatToken.Reset();
		}else{ // closed
            chatToken.EnsureCancelled();
		}
	}

    public int GetPilotLevel() {
        Pilot pilot = GetPilot();
        // Defaults to level 1 without a pilot.
        return pilot == null ? 1 : pilot.level;
    }


    /// <summary>
    /// Only the local player plane on a client reads its level from the player record. Every other
    /// case, or a missing record, gives 1.
    /// </summary>
    public int GetPlaneLevel(){
        var result = 1;
        if (isLocalPlayerPlane && gameBase.IsClient){
            var playerData = gameClient.GetLocalPlayerRecord();
            if (playerData != null && playerData.currentPlaneRecord != null){
                result = playerData.currentPlaneRecord.level;
            }
        }
        return result;
    }

	/// <summary>
	/// Per-frame input handling in this order: controller update, reading inputs, sending them to
	/// the server, the death-animation stop, chill, slot actions, rudder and throttle, the maneuver
	/// gun, firing, return home, the teleport maneuver, the super speed reset and finally inputIdx.
	/// </summary>
	public void applyController(float elapsed){
		if (_controller == null){
			Jot.Warn("No controller on " + shortId + " " + gameObject);
			return;
		}
		if (!IsSpawning){
			// Spawning units skip the controller's update but still read its current outputs
			// below.
			_controller.LocalUpdate(elapsed);
		}

		//////////////////// control inputs ////////////////////
		currentAim = MathPlus.NormalizeAngle0To360(_controller.getGunRotation()); // sets aim, for server planes is set from input
		var turningDelta = _controller.getRudder();
		var desiredSpeed = _controller.getThrottle();
		uint fireActions = _controller.getFireActions();
		setLabelText(_controller.getLabelText());
		var planeLevel = GetPlaneLevel();
		///////////////////// send input to server /////////////////////
		//server ignores input from server-side generated planes
		if (isLocalPlayerPlane && gameBase.IsClient){
			ALInputAction input = new ALInputAction(_controller, currentState, inputIdx, currentManeuverTargetShortId, InputManager.Instance.ActiveSteerType);
			var gSett = SBConfig.Instance.GetGlobalConfig();
			//We want to tell the server when we suspect teleports to help keep it in sync
			if (teleportArrivingTimeLeft >= 0 || gSett.sendMovementCheckDataWithInputs){
				input.AddCheckData(transform.position, currentRotation, currentAim);
			}
			gameBase.ClientPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReceivePlayerInput(input, Time.fixedTime, gameBase.EntHand.GetServerGameTime()));
			lastSentFixedTime = Time.fixedTime;
		}

		//////////////////// local controls ////////////////////
		if (m_isPlayingDeathAnimation){
			SuperSpeedActive = false;
			return;
		}

		///// Maneuver Gun /////

		// chill
		if (_controller.getActionChill() && !IsChillingState) {
			if (legalManeuverTransition(States.Chilling_Intro, "chill")) {
				SetNextState(States.Chilling_Intro, GetManeuverConfig("chill"));
			}
		}

		///// Non-Maneuver Gun /////
		for (var i = 0; i < InventoryDisplay.VISIBLE_SLOT_COUNT; ++i){
			var slot = InventoryDisplay.GetSlotFromIndex(i).Value;
			var slotIndex = (int)slot;
			var shiftedSlot = 1u << slotIndex;
			var isSlotLockedUntilReleased = (slotsLockedUntilRelease & shiftedSlot) != 0u;
			var wasPressedLastFrame = (slotsWasPressedLastFrame & shiftedSlot) != 0u;
			if (_controller.IsSlotActioned(slot)){
				if (!isSlotLockedUntilReleased){
					bool isSlotLocked;
					PerformActionsFromItem(slot, elapsed, ref fireActions, 0, false, out isSlotLocked, !wasPressedLastFrame, planeLevel);
					if (isSlotLocked){
						slotsLockedUntilRelease |= shiftedSlot;
					}
				}
				slotsWasPressedLastFrame |= shiftedSlot;
			}else{
				slotsLockedUntilRelease &= ~shiftedSlot;
				slotsWasPressedLastFrame &= ~shiftedSlot;
				if (wasPressedLastFrame){
					// allow cooldowns to proceed once button has been released
					cooldowns.Unpause(slot);
					provisionalStatMods.Unpause(slot);
				}
			}
		}

		// While chilling, rudder and throttle are forced to 0 whatever the controller asks.
		var isChilling = IsChillingState;
		if (isChilling) {
			_setRudder(0);
			_setThrottle(0);
		}
		else {
			_setRudder(turningDelta);
			_setThrottle(desiredSpeed);
		}

		// run maneuver gun
		bool isManueverGunRunning;
		// The maneuver gun runs only when not chilling and not in Smooth or any docking state.
		if (!isChilling && currentState != States.Smooth && currentState != States.Dock && currentState != States.Docked && currentState != States.Dock_Intro){
			PerformActionsFromItem(EquipmentSlot.ManeuverGun, elapsed, ref fireActions, 0, false, out isManueverGunRunning, false, planeLevel);
		}
		
		// Any fire action outside the arrival phase ends teleport safety.
		if (fireActions > 0 && !isChilling && teleportArrivingTimeLeft <= 0) {
			CancelTeleportSafety();
		}
		// Firing is processed only when not spawning, chilling, confused or arriving, and while
		// actions are usable. Pilot fire actions are merged in.
		var stopped_firing = !IsSpawning && !isChilling && currentState != UnitScript.States.Chilling && currentState != UnitScript.States.Chilling_Intro && _activeEffects.GetStrengthOf(EffectType.Confuse) <= 0f && teleportArrivingTimeLeft <= 0f && canUseActions; //confused units don't control firing, either by self or remote
		if (stopped_firing) {
			var pilot = GetPilot();
			if (pilot != null){
				fireActions |= pilot.GetFireActions(this);
			}
			executeFireAction(fireActions); //IMPORTANT: this fires control signals such as is_planetside or is_spawning!
		} else {
			// stop all non-ManeuverGun effects if we're blocked from firing
			EndStatefulEffectsFromSource(StatefulEffectInstance.SourceType.GunMount);
		}

		if (_controller.getActionReturnHome()){
			PlayerHud.Instance.ShowInventory(false, true); //define your travel method before you bail
			TryReturnHome();
		}
		// The teleport maneuver is requested with the controller's chosen target, after teleport
		// safety is dropped.
		if (_controller.getActionTeleport() && !isChilling) { 
			CancelTeleportSafety();
			doManeuver("teleport", EquipmentSlot.Plane, _controller.getManeuverTargetShortId());
		}

		// reset speed
		if (!isSuperSpeedRequestedThisFrame){
			SuperSpeedActive = false;
		}
		isSuperSpeedRequestedThisFrame = false;

		inputIdx++;
		/////////////////////////////////////////////////////////////////
	}

    /// <summary>
    /// Does nothing when no safety token exists.
    /// </summary>
    public void CancelTeleportSafety() {
        if (teleportSafetyToken != null) {
            teleportSafetyToken.EnsureCancelled();
		}
    }
	

	/// <summary>
	/// actionCache is a shared list that is cleared and refilled for this slot. Perform then
	/// filters it in place.
	/// </summary>
	private ActionResult PerformActionsFromItem(EquipmentSlot slot, float elapsed, ref uint fireActions, int targetShortId, bool isIgnoringChill, out bool isSlotLockedUntilRelease,
	                                            bool justPressed, int planeLevel)
	{
		actionCache.Clear();
		IActionableConfigHelpers.GetActionsForSlot(GetInventory(), playerClass, slot, ref actionCache, justPressed, planeLevel, CurrentState);
		return Perform(actionCache, slot, elapsed, ref fireActions, targetShortId, isIgnoringChill, out isSlotLockedUntilRelease);
	}


    /// <summary>
    /// Returns NoActions on a chill request, a pending kill or an empty list. It returns Fizzled
    /// for an unusable slot, NotEnoughEnergy when the actions are unaffordable, ShieldCancel when
    /// the shield blocks them, and otherwise performs what remains after filtering.
    /// </summary>
    public ActionResult Perform(IList<IActionableConfig> actions, EquipmentSlot slot, float elapsed, ref uint fireActions, int targetShortId, bool isIgnoringChill, out bool isSlotLockedUntilRelease){
		isSlotLockedUntilRelease = false;
		if (!isIgnoringChill && IsChillRequested()){
			return ActionResult.NoActions;
		}else if (IsPleaseKillMe()){
			return ActionResult.NoActions;
		}
		if (actions.Count <= 0){
			return ActionResult.NoActions;
		}

		if (isAuthoritative() && !GetCachedSlotUsability(slot)){
			if (!IsMirror && ChatPanel.Instance != null){
				// The unusable-item warning is limited to once every 3 seconds.
				if (lastUnusableWarnTime + 3 < Time.time){
					var slotItem = GetInventory().Equipped.GetDefault(slot);
					ChatPanel.Instance.AddText(string.Format(TextMachine.GetUI("unusable_item"), (slotItem != null ? slotItem.displayName : "?")), Magic.COLOR_WARN);
					lastUnusableWarnTime = Time.time;
					
				}
			}
			return ActionResult.Fizzled;
		}

		// Cost is checked against current energy using the product of the unit and slot energy
		// modifiers.
		if (!IActionableConfigHelpers.IsAffordable(actions, _currentEnergyPoints, energyCostMod*GetEnergyModForSlot(slot))){
			ranOutOfSteamThisFrame = true; //So that we know to fire OnSteamOut events
			return ActionResult.NotEnoughEnergy;
		}

		// An unsafe unit firing a performable slot bypasses the paused cooldown and the empty-list
		// return, and its fire actions are merged at the end.
		bool isAttackIgnoringSafety = !isSafe() && EquipmentSlotHelpers.IsSlotPerformable(slot) && _controller.getFireActions(slot) != 0;
		if (cooldowns.ContainsPause(slot) && !isAttackIgnoringSafety){
			return ActionResult.NoActions;
		}

		// prefilter
		for (var i = 0; i < actions.Count; ++i) {
			var action = actions[i];
			if (!action.IsCooldownSyncd){
				continue;
			}

			var cooldownConfig = action as ICooldownConfig;
			if (cooldowns.Contains(cooldownConfig)){
				actions.QuickRemoveWithChangedOrder(i);
				--i;
				continue;
			}
			else {
				// Cooldowns use the TYPE_NAME of the config as key, we need the original config value to synced cooldown with it
				var targetConfig = actions.Find(action.CooldownSyncTarget);
				if (IsOnCooldown(slot, targetConfig)){
					actions.QuickRemoveWithChangedOrder(i);
					--i;
					continue;
				}
			}

		}
		if (actions.Count <= 0 && !isAttackIgnoringSafety){
			return ActionResult.NoActions;
		}
		// While safe, the best shield reaction decides the outcome. Perform keeps only the actions
		// marked Perform. PerformWithCancel drops safety and continues only if that ends it.
		// Skipped aborts.
		if (isSafe()) {
			var shieldReaction = IActionableConfigHelpers.FindBestShieldReaction(actions, disableAttackRequests.IsRequested);
			switch (shieldReaction) {
				case ShieldReaction.Perform:
					// only execute those that say to execute
					for (var i = 0; i < actions.Count; ++i) {
						var action = actions[i];
						if (action.ReactToShield != ShieldReaction.Perform) {
							actions.QuickRemoveWithChangedOrder(i);
							--i;
						}
					}
					break;
				case ShieldReaction.PerformWithCancel:
					CancelTeleportSafety();
					if (isSafe()) {
						return ActionResult.ShieldCancel;
					}
					break;
				case ShieldReaction.Skipped:
					return ActionResult.ShieldCancel;
			}
		}
		
		for (var i = 0; i < actions.Count; ++i) {
			var action = actions[i];
			// One locking action is enough to lock the slot until it is released.
			if (action.IsLockingSlotUntilRelease()) {
				isSlotLockedUntilRelease = true;
			}
			actions[i].Perform(this, slot, elapsed, targetShortId);
		}
		
		if (isAttackIgnoringSafety){
			fireActions |= _controller.getFireActions(slot);
		}
		// An empty list after filtering reports NoActions even though the method got this far.
		var actionResult = actions.Count <= 0 ? ActionResult.NoActions : ActionResult.Performed; // We may have filtered out all on the cooldown
		// A performed secondary attack notifies the pilot's OnSecondary skill trigger.
		if (slot == EquipmentSlot.SecondaryAttack && actionResult == ActionResult.Performed) {
			var pilot = GetPilot();
			if (pilot != null) {
				pilot.OnTrigger(SkillTriggerType.OnSecondary);
			}
		}
		return actionResult;
	}

}  // class
