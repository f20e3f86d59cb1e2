/*
 * Covers the unit's gameplay actions and its damage intake: cooldown queries for HUD slots, firing
 * gun mounts from a trigger bitmask, gun-flash signals, stat-mod, cloud, ally-spawn and maneuver
 * actions, superspeed, docking, teleport checks, and the damage pipeline. Most actions follow one
 * pattern: check CanAttack or state legality, check cooldowns, check energy against cost times
 * energyCostMod times the per-slot modifier, tell the server when running as a client, then add
 * the cooldown and subtract energy locally. Maneuvers end by calling SetNextState, and the state
 * machine does the rest. takeDamage mitigates raw and elemental damage, rate-limits hits on the
 * local player, records who caused the damage, and then lowers hit points.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using PathologicalGames;
using VeldeNia.Common;
using CodeStage.AntiCheat.ObscuredTypes;
using DarkConfig;
using Replays;
using DG.Tweening;

public partial class UnitScript : GunWielder, IReplayable
{
    /// <summary>
    /// Only slots that have an item are cached. An empty slot is neither cached nor checked and
    /// always counts as usable, so equipping an item later still gets evaluated through AllowsItem.
    /// </summary>
    private bool GetCachedSlotUsability(EquipmentSlot slot)
    {
        bool v;
        if (slotUsabilityCache.TryGetValue(slot, out v))
        {
            return v;
        }
        else
        {
            var inv = GetInventory().Equipped.GetDefault(slot, null);
            if (inv != null)
            {
                v = AllowsItem(inv);
                slotUsabilityCache[slot] = v;
                return v;
            }
            else
            {
                //Slots with nothing equipped (like manuevers currently) must implicitly be allowed since UnitScript.AllowsItem can't answer the question.
                return true;
            }
        }
    }

    /// <summary>
    /// Returns the largest remaining-cooldown fraction (0..1) among the actions bound to the slot.
    /// Inactive, dying, docking and docked units report 0, so the HUD shows nothing while those
    /// states last.
    /// </summary>
    public float GetPublicCooldownRemainingOnSlot(EquipmentSlot slot, float minDuration, int planeLevel)
    {
        if (!gameObject.activeInHierarchy || isDeathRequested || currentState == States.Dock || currentState == States.Docked)
        {
            return 0f;
        }

        // actionCache is a shared list that gets reused, so it is cleared before GetActionsForSlot
        // fills it for this slot.
        actionCache.Clear();
        IActionableConfigHelpers.GetActionsForSlot(GetInventory(), playerClass, slot, ref actionCache, true, planeLevel, CurrentState);
        // Several gun-mount configs can sit on one slot, but only the first one found feeds the
        // maximum. Every non-gun config is always checked.
        bool gunAlreadyCounted = false;
        float cd = 0f;
        for (int cfgs = 0; cfgs < actionCache.Count; cfgs++)
        {
            IActionableConfig config = actionCache[cfgs];

            var isGun = config is GunMountConfig;
            if (!gunAlreadyCounted || !isGun)
            {
                var cooldown = GetCooldownRemaining(slot, config, minDuration);
                cd = Mathf.Max(cd, cooldown);
            }
            gunAlreadyCounted = gunAlreadyCounted || isGun;
        }

        // The main gun also reflects the disable-attack cooldown. For example, a disable fraction
        // of 0.6 and a gun fraction of 0.2 give 0.6.
        if (slot == EquipmentSlot.MainGun)
        {
            return Mathf.Max(GetDisableAttackRelativeCooldown(), cd);
        }
        else
        {
            return cd;
        }
    }

    bool IsOnCooldown(EquipmentSlot slot, IActionableConfig action)
    {
        return GetCooldownRemaining(slot, action) > 0;
    }

    /// <summary>
    /// Returns the remaining fraction of the action's cooldown rather than seconds. A null action
    /// or a gun mount that cannot be found returns 1, which reads as fully on cooldown. Cooldowns
    /// shorter than minDuration report 0.
    /// </summary>
    private float GetCooldownRemaining(EquipmentSlot slot, IActionableConfig action, float minDuration = 0f)
    {
        if (action == null) return 1f;

        if (action is GunMountConfig)
        {
            var gunMount = FindGunMount(action as GunMountConfig);
            if (gunMount == null)
            {
                return 1f;
            }
            // A gun counts as cooling down only while its magazine is empty. For example, a
            // cooldown of 4s with 1s until reload gives 0.25.
            if (gunMount.cooldown >= minDuration && gunMount.CurrentAmmo() <= 0)
            {
                // A cooldown of 0 is valid, and in that case we really do want to return 0.
                return gunMount.cooldown != 0 ? gunMount.TimeTillReload() / gunMount.cooldown : 0;
            }
        }
        else if (action is ICooldownConfig)
        {
            var cooldownConfig = action as ICooldownConfig;
            if (cooldownConfig == null)
            {
                return 1f;
            }

            // For example, a base of 2, a moddable part of 4 and a slot modifier of 0.5 give 4s.
            // With 1s left in the cooldown list, the result is 0.25.
            var cooldownTime = cooldownConfig.CooldownBase + cooldownConfig.CooldownModdable * GetCooldownModifier(slot);
            if (cooldownTime == 0) return 0f;

            // Minimum duration filters out things that really don't matter
            if (cooldownTime >= minDuration)
            {
                var cooldownLeft = cooldowns.TimeRemainingForItem(cooldownConfig);
                return cooldownLeft / cooldownTime;
            }
        }

        return 0f;
    }

    /// <summary>
    /// Only a living, undocked local player can go home this way, and only on maps that allow
    /// teleporting and while not already connected to a Nexus server.
    /// </summary>
    public void TryReturnHome()
    {
        if (CanTeleport())
        {
            if (gameClient != null && gameClient.IsTeleportAllowedOnMap() && gameClient.ConnectedServerRole != ServerRole.Nexus)
            {
                TeleportToNexus();
            }
        }
    }

    public bool CanTeleport()
    {
        return isLocalPlayerPlane && (float)_currentHitPoints > 0f && !(currentState == States.Docked);
    }

    /// <summary>
    /// reset zeroes the stored cooldown first. While a teleport is pending or still arriving, the
    /// cooldown becomes the sum of both timers plus the global safety margin. For example, 2 + 1 +
    /// 0.5 gives 3.5, so the check returns false.
    /// </summary>
    public bool CanEnterPortal(bool reset = false)
    {
        if (reset)
            teleportArrivingCooldown = 0f;

        if (secondsUntilTeleport > 0f || teleportArrivingTimeLeft > 0f)
            teleportArrivingCooldown = secondsUntilTeleport + teleportArrivingTimeLeft + gameBase.globals.teleportSafety;

        return teleportArrivingCooldown <= 0f;
    }

    /// <summary>
    /// On a pure client, either leaves a non-Nexus server for the Nexus, or moves from the current
    /// Nexus to the preferred one. Before the transfer request it makes the unit safe for a very
    /// long time, so it can't be hurt during the handoff.
    /// </summary>
    public void ForceReturnHome()
    {
        if (gameClient.ConnectedServerRole != ServerRole.Nexus && gameBase.IsPureClient)
        {
            makeSafeForTime(9999f, "teleporting home handbrake");
            gameClient.SendPlayerToNexus();
        }
        else
        {
            var preferredNexus = gameClient.GetPreferredNexusProcId();
            if (gameClient.ConnectedServerRole == ServerRole.Nexus && preferredNexus != gameClient.ConnectedServerProcId && gameBase.IsPureClient)
            {
                makeSafeForTime(9999f, "teleporting home handbrake");
                gameClient.SendPlayerToOtherNexus(preferredNexus);
            }
            else
            {
                Jot.Out("No home because in nexus", gameClient.ConnectedServerRole);
            }
        }
    }

    protected virtual void callStateChangeDelegate(States prevState, States newState)
    {

    }

    /// <summary>
    /// Subclasses can intercept firing. The base version passes straight to doubleableFireDelegate.
    /// </summary>
    protected virtual bool callFireDelegate(int gunMountIndex, bool freeFire)
    {
        return doubleableFireDelegate(gunMountIndex, freeFire);
    }

    /// <summary>
    /// Bit k of fireActions drives gunMounts[k]. For example, 5 (binary 101) holds the triggers of
    /// mounts 0 and 2 and releases mount 1.
    /// </summary>
    protected void executeFireAction(uint fireActions, bool freeFire = false)
    {
        uint mask = 1;
        // The status of statefulness, a property that requires at least one active gun!
        var activeStatefulness = false;
        var gunMounts = GetGunMounts();
        for (var k = 0; k < gunMounts.Count; ++k)
        {
            var gi = gunMounts[k];
            if ((fireActions & mask) != 0)
            {
                // The no-ammo sound plays only on a fresh press, because isTriggerHeld is read
                // before HoldTrigger sets it.
                if (isLocalPlayerPlane && !gi.isTriggerHeld && gi.GetFireState(freeFire) == GunMountInfo.FireState.OutOfAmmo) { Audio.PlaySoundAndForget("No Ammo", 1f, null, 0, null); }

                // The trigger is held even when the jam roll below stops the shot, so the hold
                // state matches the input.
                gi.HoldTrigger(true);

                // The jam checkers.

                if (UnityEngine.Random.value >= _activeEffects.GetStrengthOf(EffectType.Jam))
                {
                    // Random.value is compared against the Jam effect strength. At a strength of
                    // 0.3, about 70% of frames fire, and at 1 firing is effectively blocked.
                    callFireDelegate(k, freeFire);
                }
            }
            else
            {
                // A released mount loses its guaranteed target entry, so the next press starts
                // without it.
                gi.HoldTrigger(false);

                // Forget guaranteed targets.
                guaranteedTargets.Remove(gi);
            }
            // Each mount refreshes its stateful effect whether or not its trigger is held, so a
            // released mount can wind its effect down.
            gi.UpdateStatefulEffectOn(this, freeFire);

            if (gi.isTriggerHeld)
            {
                // A gun has its trigger held this frame, so the stateful effects from gun mounts stay active.
                activeStatefulness = true;
            }

            mask <<= 1;
        }

        // Gun-mount stateful effects end only when no mount at all has its trigger held this
        // frame.
        if (activeStatefulness == false)
        {
            EndStatefulEffectsFromSource(StatefulEffectInstance.SourceType.GunMount);
        }
    }

    void setLabelText(string text)
    {
        labelText = text;
    }

    /// <summary>
    /// Callers never get null: an unset label comes back as an empty string.
    /// </summary>
    public string GetLabelText()
    {
        if (labelText == null)
        {
            return string.Empty;
        }
        return labelText;
    }

    /// <summary>
    /// _lastNonzeroRudderCommand keeps the last turn direction, so it survives frames where the
    /// rudder is centred at 0.
    /// </summary>
    void _setRudder(float r)
    {
        _rudderCommand = r;

        if (_rudderCommand != 0f)
        {
            _lastNonzeroRudderCommand = _rudderCommand;
        }
    }
    public float _getRudder()
    {
        return _rudderCommand;
    }

    void _setThrottle(float t)
    {
        _throttle = t;
    }
    /// <summary>
    /// The reported throttle never drops below _minThrottle, whatever _setThrottle stored.
    /// </summary>
    public float _getThrottle()
    {
        return Mathf.Max(_minThrottle, _throttle);
    }

    #region Gun signal

    /// <summary>
    /// Subclasses return true to show the gun signal even when showGunSignal is off.
    /// </summary>
    protected virtual bool DoesForceSignal(GunMountInfo gi)
    {
        return false;
    }

    protected void GunSignalOn(GunMountInfo gi)
    {
        // Precondition: gunMount is available and has the proper 180-angle encoded.
        if (!DoesShowArt())
            return;

        var forceSignal = DoesForceSignal(gi);
        if (!forceSignal && !showGunSignal)
            return;

        // The fire angle is turned about Vector3.back into a direction. For example, 90 degrees
        // maps Vector3.up to +x. The flash then sits flashOffset units along that direction from
        // the mount's offset.
        var angle = gi.GetFireAngle();
        var fireRotation = Quaternion.AngleAxis(angle, Vector3.back);
        var velocityDirection = fireRotation * Vector3.up;
        var offset = gi.offset.XYZ() + velocityDirection * gi.flashOffset;

        // The signal transform is spawned from the PFX pool once per mount and reused on later
        // shots. Only GunSignalCleanup releases it.
        if (gi.signal == null)
        {
            var pool = PoolManager.Pools["PFX"];
            var signal = pool.Spawn(pool.prefabs["gunSignal"]);
            signal.parent = artParent;
            signal.localPosition = offset;

            // Setting localRotation on a Transform without a parent doesn't affect the actual transform's world
            // space rotation.  Also, base.unityParent isn't set until DoAfterReady, which happens the next Update,
            // and if this method happens to be called after the base's Ready call and before the next DoAfterReady,
            // trying to use base.unityParent here will null out the parent of the spawned transform.  Thus I set it
            // manually here.
            gi.signal = signal;
        }
        // Position and rotation are reapplied on every call, because the fire angle can change
        // between shots.
        var signalFX = gi.signal.GetComponent<GunSignalEffect>();
        gi.signal.localPosition = offset;
        gi.signal.localRotation = fireRotation;
        signalFX.go();
    }

    /// <summary>
    /// Only stops the effect. The pooled transform stays attached to the mount for reuse.
    /// </summary>
    protected void GunSignalOff(GunMountInfo gi)
    {
        if (gi.signal != null)
        {
            var signalFX = gi.signal.GetComponent<GunSignalEffect>();
            signalFX.stop();
        }
    }

    protected void GunSignalCleanup(GunMountInfo gi)
    {
        if (gi == null) return;
        if (gi.signal == null) return;

        // The signal is unparented before it is despawned, so the pooled object doesn't stay under
        // this unit's art. The reference is then cleared so the next GunSignalOn spawns a fresh
        // one.
        gi.signal.parent = null;
        PoolManager.Pools["PFX"].Despawn(gi.signal);
        gi.signal = null;
    }

    #endregion

    /// <summary>
    /// Armor and ManeuverGun share the maneuver modifier. Every other slot pays the unmodified cost
    /// (factor 1).
    /// </summary>
    float GetEnergyModForSlot(EquipmentSlot slot)
    {
        switch (slot)
        {
            case EquipmentSlot.SecondaryAttack:
                return secondaryEnergyCostMod;
            case EquipmentSlot.Armor:
            case EquipmentSlot.ManeuverGun:
                return maneuverEnergyCostMod;
            default:
                return 1f;
        }
    }

    public void DoStatModAction(StatModActionConfig modAction, EquipmentSlot slot)
    {
        //There's a design question here in that whether the trigger actions should kick
        //off stat mods that supercede other actions like pin. Today, actions in cooldown
        //really do block every time we trigger them, so there's no harm in checking here
        //even though this covers the global cooldown.
        if (!CanAttack(slot == EquipmentSlot.MainGun)) { return; }

        // An action already in the cooldown list is ignored with no cost charged.
        if (cooldowns.Contains(modAction)) { return; }

        // Cached stat mods are wiped before the new provisional mod is added, so they get
        // recomputed including it.
        WipeCachedStatMods(false);
        _currentEnergyPoints -= modAction.cost * energyCostMod * GetEnergyModForSlot(slot);
        CooldownHelpers.AddCooldown(cooldowns, modAction, modAction.cooldownStartsOnRelease, slot, GetCooldownModifier(slot));
        provisionalStatMods.Add(modAction, modAction.duration, false, slot);
    }

    /// <summary>
    /// Teleport safety is cancelled first, even if a later check rejects the drop.
    /// </summary>
    public void doDropCloud(CloudConfig ci, EquipmentSlot slot)
    {
        CancelTeleportSafety();

        if (!CanAttack(false)) { return; }

        if (cooldowns.Contains(ci)) { return; }
        if (cooldowns.ContainsPause(slot)) { return; }

        // A cloud that has a CooldownClass is blocked while any active cooldown shares that class,
        // not only its own entry.
        if (ci.CooldownClass != null)
        {
            for (int i = 0; i < cooldowns.Count; ++i)
            {
                if (cooldowns[i].CooldownClass == ci.CooldownClass)
                {
                    return;
                }
            }
        }

        int actionIndex = 2;

        var energyMod = GetEnergyModForSlot(slot);
        // A failed energy check sets ranOutOfSteamThisFrame and returns before the server is told
        // or any cooldown is added.
        if (_currentEnergyPoints < ci.cost * energyCostMod * energyMod)
        {
            ranOutOfSteamThisFrame = true;
            return;
        }

        // The client sends the request, then predicts locally by charging energy and adding the
        // cooldown itself.
        if (gameBase.IsClient)
        {
            gameBase.ClientPeer.SendToServer(ChannelIndex.BaseReliable,
                GeneratedDispatcher.Pack_ServerUnitAction(shortId, actionIndex, transform.position, currentRotation, 0, ci.name)
                );
        }

        _currentEnergyPoints -= ci.cost * energyCostMod * energyMod;
        CooldownHelpers.AddCooldown(cooldowns, ci, false, slot, GetCooldownModifier(slot));

        if (gameBase.IsClient)
        {
            Audio.PlaySound3DAtVector3AndForget("Drop cloud", transform.position, 1f, null, 0, null);
        }
    }

    public void localDropCloud(Vector3 dropPosition, CloudConfig cloudConfig, ArtReplacementConfig artReplacement, PlayerRecord record)
    {
    }

    /// <summary>
    /// Runs only on clients. The ally itself is spawned by the server from the packed request.
    /// </summary>
    public void SpawnGreenTeamAllies(SpawnActionConfig spawner, EquipmentSlot slot)
    {
        if (!gameBase.IsClient)
        {
            return;
        }

        gameBase.AssertClient();

        if (!CanAttack(false)) { return; }
        if (IsOnCooldown(slot, spawner)) { return; }

        var energyMod = GetEnergyModForSlot(slot);
        if (_currentEnergyPoints < spawner.cost * energyCostMod * energyMod)
        {
            ranOutOfSteamThisFrame = true;
            return;
        }

        // Here the cooldown is added before energy is charged. Both happen before the request is
        // sent, so local state is already updated if the send goes through.
        CooldownHelpers.AddCooldown(cooldowns, spawner, false, slot, GetCooldownModifier(slot));
        _currentEnergyPoints -= spawner.cost * energyCostMod * energyMod;

        // If the spawner has no offset, the absolute default offset is used, and its angle,
        // distance and relative flag go into the request.
        var defaultOffset = OffsetConfig.GetDefault(spawner.offset, OffsetConfig.DefaultAbsolute);
        Jot.Out("Spawning ally", defaultOffset);

        gameBase.ClientPeer.SendToServer(ChannelIndex.BaseReliable,
            GeneratedDispatcher.Pack_ServerSpawnGreenTeamAlly(shortId, spawner.unit, spawner.count, transform.position, currentRotation, defaultOffset.angle, defaultOffset.distance, defaultOffset.isRelative));
    }

    //You can try to trigger a maneuver from any state.
    bool checkAndToggleManeuver(States state, string maneuver)
    {
        if (state == States.Siege && maneuver == "siege")
        {
            SetNextSubstate(States.Siege_Outro_Anim);
            return true;
        }

        return false;
    }

    //But you can only START a maneuver from certain states.
    bool legalManeuverTransition(States state, string maneuver)
    {
        if (state == States.Default)
        {
            return true;
        }

        if (state == States.Chilling && !CanChillNow())
        {
            return false;
        }

        if (state == States.Chilling ||
            state == States.Chilling_Intro)
        {
            // This reads the currentState field, not the state parameter. From doManeuver both are
            // the same value.
            if (currentState == States.Dock ||
                currentState == States.Dock_Intro ||
                currentState == States.Docked ||
                currentState == States.Undocking)
            {
                return false;
            }
        }

        if (state == States.Chilling_Intro)
        {
            return true;
        }

        if (state == States.Chilling && maneuver == "teleport")
        {
            return true;
        }

        if (maneuver == "dock")
        {
            if (state == States.Chilling || state == States.Reverse)
            {
                return true;
            }
        }

        if (state == States.Stop_2 && maneuver == "stop")
        {
            return true;
        }

        if (state == States.Chilling && !IsChillRequested())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The position, rotation and callback are stored before the maneuver starts, so the dock
    /// states can read them. The target must be non-null because its shortId is sent with the
    /// maneuver.
    /// </summary>
    public bool doDock(Vector3 targetPos, float targetRotation, Action<UnitScript> cb, Entity target)
    {
        if (m_isPlayingDeathAnimation)
            return false;

        dockTargetPos = targetPos;
        dockTargetRotation = targetRotation;
        dockCallback = cb;
        return doManeuver("dock", EquipmentSlot.Plane, target.shortId);
    }

    /// <summary>
    /// Skips the legality, cooldown and energy checks. CheckStateChange runs before currentState
    /// and CurrentManeuver are committed, so the change takes effect in this call instead of at the
    /// next state update.
    /// </summary>
    public void PutInDockedStateImmediately(Vector3 targetPos, float targetRotation)
    {
        totalManeuverTime = 0f;
        currentPos = targetPos;
        currentRotation = targetRotation;
        SetNextState(States.Docked, GetManeuverConfig("dock"), EquipmentSlot.Plane);
        CheckStateChange(currentState, nextState);
        currentState = nextState;
        CurrentManeuver = nextManeuver;
    }

    /// <summary>
    /// Only queues Undocking. The state machine applies it later.
    /// </summary>
    public void unDock()
    {
        totalManeuverTime = 0f;
        SetNextState(States.Undocking, GetManeuverConfig("dock"), EquipmentSlot.Plane);
    }

    private bool doManeuver(string name, EquipmentSlot triggerAction, int targetShortId)
    {
        ManeuverConfig config = GetManeuverConfig(name);
        return doManeuver(config, triggerAction, targetShortId);
    }

    /// <summary>
    /// Checks run in this order: arrival lock, toggle-off, legal transition, safety (only dock and
    /// teleport are allowed while safe), cooldown, energy. Returns true once the maneuver is paid
    /// for, even when the name matches no state.
    /// </summary>
    public bool doManeuver(ManeuverConfig config, EquipmentSlot triggerAction, int targetShortId)
    {
        if (teleportArrivingTimeLeft > 0f)
        {
            return false;
        }

        //First, check to see if we're toggling something off.
        if (checkAndToggleManeuver(currentState, config.name))
        {
            return false;
        }

        //No? We're initiating it then.   But only if the state transitions legally.
        if (!legalManeuverTransition(currentState, config.name))
        {
            return false;
        }

        if (isSafe() && config.name != "dock" && config.name != "teleport")
        { return false; }

        // The cooldown check always looks at the ManeuverGun slot, whatever slot triggered the
        // maneuver.
        if (IsOnCooldown(EquipmentSlot.ManeuverGun, config))
        {
            return false;
        }

        //Maneuver will become the player's current maneuver now.
        //Need to see if we can afford the energy.
        var energyMod = GetEnergyModForSlot(triggerAction);
        if (_currentEnergyPoints < config.energy * energyCostMod * energyMod)
        {
            ranOutOfSteamThisFrame = true;
            return false;
        }

        // Non-server callers fire the local client event and send the server the action hash,
        // slot, target and both clocks, then apply cooldown and energy locally as a prediction.
        if (!gameBase.IsServer)
        {
            GameClient.Instance.TriggerClientEvent("maneuver_" + config.name, transform.position, shortId);
            gameBase.ClientPeer.SendToServer(ChannelIndex.BaseReliable,
                GeneratedDispatcher.Pack_ServerUnitManeuver(shortId, config.ActionID.GetReliableHash(), triggerAction, targetShortId, Time.fixedTime, gameBase.EntHand.GetServerGameTime())
                );
        }

        this.currentManeuverTargetShortId = targetShortId;

        CooldownHelpers.AddCooldown(cooldowns, config, config.cooldownStartsOnRelease, triggerAction, GetCooldownModifier(triggerAction));
        PayManeuverExecutionCosts(config, triggerAction);

        _speedFactor = 1f;

        // The default target is the current heading. Some turning maneuvers replace it below. For
        // example, a himmelman started at 30 degrees targets 210.
        ManeuverTargetAngle = currentRotation;

        var newState = States.Default;
        switch (config.name)
        {
            case "himmelman":
                newState = States.Himmelman_1;
                ManeuverTargetAngle = Utils.normalizeAngle(currentRotation + 180f);
                break;
            case "flat180":
                newState = States.Flat180_1;
                ManeuverTargetAngle = Utils.normalizeAngle(currentRotation + 180f);
                break;
            case "pin360":
                newState = States.Pin360_1;
                // After normalising, +360 lands back on the starting heading, so pin360 ends
                // facing the way it began.
                ManeuverTargetAngle = Utils.normalizeAngle(currentRotation + 360f);
                break;
            case "barrelRoll":
                newState = States.BarrelRoll_Intro;
                break;
            case "invincibleDash":
                newState = States.InvincibleDash_Intro;
                break;
            case "siege":
                newState = States.Siege_Intro;
                break;
            case "shortShield":
                newState = States.ShortShield_Start;
                break;
            case "flak":
                newState = States.Flak_Start;
                break;
            case "warpForward":
                newState = States.WarpForward_Start;
                break;
            case "warpToAim":
                newState = States.WarpToAim_Start;
                break;
            case "stopNSpin":
                newState = States.StopNSpin_Intro;
                break;
            case "tank":
                newState = States.Tank_Intro;
                break;
            case "strafe":
                newState = States.Strafe;
                break;
            case "reverse":
                newState = States.Reverse_Intro;
                break;
            case "bash":
                newState = States.Bash_Intro;
                break;
            case "dock":
                newState = States.Dock_Intro;
                break;
            case "slow":
                newState = States.Slow;
                break;
            case "dash":
                newState = States.Dash_Intro;
                break;
            case "dash_back":
                newState = States.Dash_Back_Intro;
                break;
            // Teleport sets no state. newState stays Default, so no SetNextState call follows.
            case "teleport":
                CancelTeleportSafety();
                TeleportToShortId(targetShortId);
                break;
            case "teleportToTurret":
                newState = States.TeleportToTurret_Start;
                break;
        }

        // Names missing from this switch still pay their cost and cooldown but change no state.
        if (newState != States.Default)
        {
            SetNextState(newState, config, triggerAction);
        }

        return true;
    }

    /// <summary>
    /// Runs only for the local player with art shown. States without a mapping leave an empty sound
    /// name, which is still passed to TriggerLocalInstantEffect.
    /// </summary>
    private void PlaySFXForState(States sfxState)
    {
        if (!isLocalPlayerPlane) return;
        if (!DoesShowArt()) return;

        gameBase.AssertClient();

        var soundToPlay = string.Empty;
        switch (sfxState)
        {
            case States.Tank_Intro:
                soundToPlay = "maneuverTankActivate";
                break;
            case States.Tank_Outro:
                soundToPlay = "maneuverTankDeactivate";
                break;
            case States.Tank_Up:
                break;
            case States.Strafe:
                break;
            case States.Reverse_Intro:
                soundToPlay = "maneuverWalkerReverse";
                break;
            case States.Reverse:
                break;
            case States.Reverse_Outro:
                break;
            case States.Bash_Intro:
                soundToPlay = "maneuverBash";
                break;
            default:
                switch (sfxState)
                {
                    case States.Himmelman_1:
                        soundToPlay = "maneuver180";
                        break;
                    case States.BarrelRoll_Intro:
                        soundToPlay = "maneuverBarrelRoll";
                        break;
                    case States.Dash_Intro:
                        soundToPlay = "maneuverDash";
                        break;
                }
                break;
        }
        if (soundToPlay != null)
        {
            gameClient.TriggerLocalInstantEffect(soundToPlay, Vector3.zero, 1f);
        }
    }

    /// <summary>
    /// Called each frame while superspeed is requested. A chill request cancels it. An active boost
    /// stops once energy reaches 0, if sustaining costs anything. A new boost needs at least
    /// superspeedMinEnergy to start.
    /// </summary>
    public bool doSuperspeed(float elapsed)
    {
        if (IsChillRequested())
        {
            SuperSpeedActive = false;
            isSuperSpeedRequestedThisFrame = false;
            return false;
        }

        if (SuperSpeedActive)
        {
            if (_currentEnergyPoints <= 0f && superspeedSustainEnergy > 0f)
            {
                SuperSpeedActive = false;
                return false;
            }
        }
        else
        {
            if (_currentEnergyPoints < superspeedMinEnergy)
            {
                SuperSpeedActive = false;
                return false;
            }
        }

        // The server charges the sustain cost through localSuperspeed. A client sends a request
        // and subtracts the cost itself to predict.
        if (gameBase.IsServer)
        {
            localSuperspeed(elapsed);
        }
        else
        {
            gameBase.ClientPeer.SendToServer(ChannelIndex.BaseReliable,
                GeneratedDispatcher.Pack_ServerUnitAction(shortId, 3, transform.position, currentRotation, 0, string.Empty)
                );
            _currentEnergyPoints -= superspeedSustainEnergy * elapsed; // cost for local prediction
        }

        SuperSpeedActive = true;
        isSuperSpeedRequestedThisFrame = true;

        return true;
    }

    /// <summary>
    /// The server-side path: it looks up the maneuver by its reliable hash and charges the same
    /// energy cost the client already predicted.
    /// </summary>
    public void localManeuver(int actionID, EquipmentSlot slot)
    {
        var config = SBConfig.Instance.GetActionWithIDHash(actionID);
        PayManeuverExecutionCosts(config as ManeuverConfig, slot);
    }
    private void PayManeuverExecutionCosts(ManeuverConfig maneuverToExecute, EquipmentSlot slot)
    {
        // The cost is energy times the global energyCostMod times the slot modifier. For example,
        // 20, 1.0 and a maneuver mod of 0.5 give 10 energy.
        _currentEnergyPoints -= maneuverToExecute.energy * energyCostMod * GetEnergyModForSlot(slot);
    }

    public void localSuperspeed(float elapsed)
    {
        _currentEnergyPoints -= superspeedSustainEnergy * elapsed * energyCostMod;
    }

    void OnDeath()
    {
        if (_controller != null)
            _controller.OnDeath();
    }

    void OnTakeDamage()
    {
        if (_controller != null)
            _controller.OnTakeDamage();
    }

    #region TakeDamage

    public void serverPinata()
    {
        // do nothing, all the pinata stuff is now serverside in GameServer.
    }

    /// <summary>Whether the unit's death pays out its XP and loot (a self-destruct doesn't).</summary>
    public bool DoesPinata { get { return doPinata; } }

    /// <summary>
    /// Any one condition is enough: no hit points, no maximum hit points, or an expired death
    /// countdown.
    /// </summary>
    public bool IsPleaseKillMe()
    {
        return _currentHitPoints <= 0f || maxHitPoints <= 0f || dieCountdown <= 0f;
    }

    /// <summary>
    /// Marks the death as self-inflicted for scribing but leaves doPinata alone, so loot and XP
    /// still pay out.
    /// </summary>
    public void DieFromAI(float delay)
    {
        enemyTypeMostRecentlyDamagedBy = "SELF-KILL";
        rootAncestorOfEnemyTypeMostRecentlyDamagedBy = "SELF-KILL";
        dieCountdown = delay;
        killInfo.killReason = KillReason.DestroyedFromAI;
    }

    /// <summary>
    /// Clears doPinata, so this death pays out no XP or loot.
    /// </summary>
    public void SelfDestructFromAI(float delay, KillReason reason = KillReason.DestroyedSelfDestruct)
    {
        doPinata = false;
        dieCountdown = delay;
        killInfo.killReason = reason;
    }

    /// <summary>
    /// off is the world angle from this unit to the other, measured from +x. For example, with the
    /// other unit straight up (off = 90) and currentRotation 0, bearingTo is 0, and an other unit
    /// at +x gives 90.
    /// </summary>
    public void getBearings(UnitScript other, out float bearingTo, out float bearingFrom)
    {
        Vector3 dist = other.transform.position - transform.position;

        const float RAD_TO_DEG = 180.0f / Mathf.PI;
        float off = RAD_TO_DEG * Mathf.Atan2(dist.y, dist.x);

        bearingTo = Utils.normalizeAngle(90.0f - off - currentRotation);
        bearingFrom = Utils.normalizeAngle(off - 90.0f + other.currentRotation);
    }

    /// <summary>
    /// Damage flows through these steps: elemental scaling, mitigation, debug and received
    /// multipliers, hit rate-limiting, damage-source recording, then hit-point loss. The returned
    /// pair holds normal and elemental damage after mitigation and rate-limiting, but not after the
    /// received multipliers.
    /// </summary>
    public DamagePair takeDamage(float damageInput, EffectType effect, float effectDamage, NetworkUnitRecord owningUnit, bool isRateLimited = true, DamageSource damageSource = DamageSource.Bullet, GeneralID sourceAccountId = new GeneralID(), string sourceCharacterId = null, bool doesShowHitFX = true)
    {
        float normal = damageInput;
        float element = GetElementalDamage(effect, effectDamage);

        // A unit with permanent Confuse immunity still takes Confuse elemental damage, scaled by
        // the global stunImmunityDamageMultiplier.
        if (effect == EffectType.Confuse && _activeEffects._permanentImmunityFactors[(int)effect] > 0)
        { element *= SBConfig.Instance.GetGlobalConfig().stunImmunityDamageMultiplier; }

        if (effect != EffectType.None && effectDamage > 0)
        {
            //don't want to build a big string every time we do effect damage
            Jot.Msg("dmg", "Instant", this, effect, effectDamage, "*", GetElementSusceptibility(effect));
            tookEffectDamageThisFrame = effect;
        }

        float shield = _activeEffects.GetStrengthOf(EffectType.Shielded);
        // For example, shield 0.2, reduction 0.1 and the larger external strength at 1 give 0.7. A
        // negative result is clamped to 0 below, so mitigation can never turn into healing.
        float damageModifier = (1f - shield - damageReduction) / Mathf.Max(externalDamageResist.Strength, externalShielded.Strength);

        // totalEffectDamage is captured before mitigation, so the damage history records the
        // unmitigated amount.
        var totalEffectDamage = normal + element; //this is chaff from the refactor. we should change it to snag one and fold it back into ApplyEffect at some point
        normal *= Mathf.Max(0f, damageModifier);
        element *= Mathf.Max(0f, damageModifier);

        Jot.Msg("dmg", "shield", shield, "reduction", damageReduction, "external", externalDamageResist, externalShielded, "total", damageModifier);
        float totalDamage = normal + element;

        // Blah, copy-and-pasted. debug hack.
        if (HasFloatPlayerDebugSetting(GameServer.DebugSetting.damageReceivedMultiplier))
        {
            totalDamage *= GetFloatPlayerDebugSetting(GameServer.DebugSetting.damageReceivedMultiplier);
            totalEffectDamage *= GetFloatPlayerDebugSetting(GameServer.DebugSetting.damageReceivedMultiplier);
        }

        totalDamage *= damageReceivedMultiplier * damageReceivedMod;
        totalEffectDamage *= damageReceivedMultiplier * damageReceivedMod;

        // The local player's hits are counted in m_hitsRecord. Once more than five are recorded,
        // further positive hits are zeroed and shown as dodged instead.
        if (isRateLimited && isLocalPlayerPlane && totalDamage > 0)
        {
            if (m_hitsRecord.Count > 5)
            {
                PlayDodgedBulletFX();
                totalDamage = 0;
                normal = 0;
                element = 0;
            }
            else
            {
                m_hitsRecord.Add(0);
            }
        }

        // Mirrors record nothing. Human sources (or an explicit character id) get server-side
        // history entries. AI allies are recorded without an id. Other enemies set the enemy-type
        // strings, and only while this unit is alive.
        if (!IsMirror && totalDamage > 0f)
        {
            if (sourceCharacterId != null || (owningUnit != null))
            {
                if (sourceCharacterId != null || (owningUnit != null && UnitScript.IsHuman(owningUnit.team)))
                {
                    if (gameBase.IsServer)
                    {
                        GeneralID damageSource_accountId = sourceAccountId;
                        string damageSource_characterId = sourceCharacterId;
                        // On the server, the owning player's record replaces any account and
                        // character ids the caller passed in.
                        if (owningUnit != null)
                        {
                            var record = gameServer.PlayerDir.GetPlayerRecord(owningUnit.playerAuthority);
                            if (record != null)
                            {
                                damageSource_accountId = record.accountId;
                                damageSource_characterId = record.activeCharacterId;
                            }
                        }
                        if (damageSource_characterId != null)
                        {
                            // The history entry stores hit points from before this hit is
                            // subtracted.
                            damageHistory.Add(new DamageInfo(totalDamage, Phantasm.UnixTimestamp(), _currentHitPoints, damageSource_accountId, damageSource_characterId, damageSource, totalEffectDamage));
                        }
                    }
                }
                else if (owningUnit != null)
                {
                    if (IsAIAlly(owningUnit.team))
                    {
                        if (gameBase.IsServer)
                        {
                            damageHistory.Add(new DamageInfo(totalDamage, Phantasm.UnixTimestamp(), _currentHitPoints, GeneralID.None, null, damageSource, totalEffectDamage));
                        }
                    }
                    else if (_currentHitPoints > 0)
                    {
                        // Intentionally allow recording the template name of AIs.
                        var owningUnitEntity = owningUnit.entity as UnitScript;
                        var owningUnitTemplateName = owningUnit.templateName;
                        // If the network record has no template name, the name comes from the live
                        // entity instead.
                        if (string.IsNullOrEmpty(owningUnitTemplateName) && (owningUnitEntity != null) && !string.IsNullOrEmpty(owningUnitEntity.templateName))
                        { owningUnitTemplateName = owningUnitEntity.templateName; }
                        // Units marked noScribing clear the recorded enemy type rather than
                        // leaving the previous attacker in place.
                        if (owningUnitEntity != null && owningUnitEntity.unitConfig.noScribing)
                        { enemyTypeMostRecentlyDamagedBy = null; }
                        else if (!string.IsNullOrEmpty(owningUnitTemplateName))
                        { enemyTypeMostRecentlyDamagedBy = owningUnitTemplateName; }

                        if (owningUnitEntity != null)
                        {
                            var rootOwningUnitEntity = owningUnitEntity.GetRootAncestor();
                            if (rootOwningUnitEntity != null && !string.IsNullOrEmpty(rootOwningUnitEntity.templateName))
                            { rootAncestorOfEnemyTypeMostRecentlyDamagedBy = rootOwningUnitEntity.templateName; }
                        }
                    }
                }
            }
        }

        // Hit points can go below zero here. Only the debug epic setting below clamps them, and
        // only for the local player.
        _currentHitPoints -= totalDamage;
        if (totalDamage > 0)
        {
            var pilot = GetPilot();
            if (pilot != null) { pilot.OnTrigger(SkillTriggerType.OnHit, totalDamage, false); }
            OnTakeDamage();
        }

        if (isLocalPlayerPlane && _currentHitPoints < 1.0f && HasFloatPlayerDebugSetting(GameServer.DebugSetting.epic) && GetFloatPlayerDebugSetting(GameServer.DebugSetting.epic) == 1f)
        {
            if (ChatPanel.Instance != null) { ChatPanel.Instance.AddText("Epic admin state prevented you from dying.", Color.yellow); }
            _currentHitPoints = 1f;
        }

        // Hit points of exactly 0 leave killReason unchanged. Only negative values mark the kill
        // as damage.
        if (_currentHitPoints < 0f)
        {
            killInfo.killReason = KillReason.DestroyedFromDamage;
        }

        // The camera shakes and the jam is emphasized only for the local player, when hit FX are
        // requested, even if the damage was zero.
        if (isLocalPlayerPlane)
        {
            if (doesShowHitFX)
            {
                var cs = Camera.main.GetComponent<CameraScript>();
                cs.Shake(1f, 0.0f);
                cs.EmphasizeJamFor(SBConfig.Instance.GetGlobalConfig().jamFadingTime);
            }
        }

        return new DamagePair(normal, element);
    }

    /// <summary>
    /// The yellow sprite is spawned with a random 0–180 degree spin. It drifts 2 units up and up to
    /// ±1 sideways over 1s, fades out over the last 0.5s, and then returns to the pool.
    /// </summary>
    private void PlayDodgedBulletFX()
    {
        if (!GlobalConfig.doesRender || !DoesShowArt()) { return; }
        var pool = PoolManager.Pools["PFX"];
        var fx = pool.Spawn(pool.prefabs["DodgedBulletFX"], transform.position, Quaternion.AngleAxis(UnityEngine.Random.value * 180f, Vector3.forward));
        var r = fx.GetComponent<SpriteRenderer>();
        r.color = Color.yellow;
        Sequence s = DOTween.Sequence();
        s.Append(fx.DOMove(transform.position + new Vector3((UnityEngine.Random.value - 0.5f) * 2f, 2f, 0f), 1.0f, false).SetEase(Ease.OutCubic));
        s.Insert(0.5f, r.DOColor(Color.yellow.SetA(0f), 0.5f));
        s.OnComplete(() =>
        {
            pool.Despawn(fx);
        });
    }

    #endregion

    #region Utility

    /// <summary>
    /// For example, a susceptibility of 1.5 and effectDamage of 10 give 15 elemental damage before
    /// mitigation.
    /// </summary>
    public float GetElementalDamage(EffectType effect, float effectDamage)
    {
        float elementSusceptibility = GetElementSusceptibility(effect);
        return elementSusceptibility * effectDamage;
    }

    /// <summary>
    /// Returns true only for Confuse, HitRate, Pierce and ScrapCoefficient. Every other effect
    /// number gives false.
    /// </summary>
    static bool IsEffectAllowedToCoexist(int effectNumber)
    {
        return (
            effectNumber == (int)EffectType.Confuse ||
            effectNumber == (int)EffectType.HitRate ||
            effectNumber == (int)EffectType.Pierce ||
            effectNumber == (int)EffectType.ScrapCoefficient
            );
    }
    #endregion
}
