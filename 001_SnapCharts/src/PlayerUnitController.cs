/*
 * Drives the local player's unit each frame by turning input into throttle, rudder, gun rotation
 * and action flags on the base controller. LocalUpdate lets the autopilot update first, then
 * InputMovement takes either the autopilot's values or desktop and joystick input. Desktop input
 * goes through the active steer type, which is the unit config's steering type unless a joystick
 * user's per-class preference overrides it. The steer type also picks which of the two stored
 * movement tunings is applied. When the global config sets an input lag, the fire, boost, maneuver
 * and rudder readings come through delayed-input wrappers instead of direct reads.
 */
using System.Linq;
using Rewired;
using VeldeNia.Common;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

public class PlayerUnitController : UnitController
{
    /// <summary>
    /// True only when artificialInputLag was above zero at init. The Delayed* wrappers below are
    /// built and read only in that case; otherwise they stay null and are never touched.
    /// </summary>
    private bool DelayedInput;
    private ArtificiallyDelayedInput<bool> DelayedMainGun;
    private ArtificiallyDelayedInput<bool> DelayedSecondaryItem;
    private ArtificiallyDelayedInput<bool> DelayedEngine;
    private ArtificiallyDelayedInput<bool> DelayedArmor;
    private ArtificiallyDelayedInput<float> DelayedRudder;

    /// <summary>
    /// One entry per gun group, indexed by casting GunGroup to int. SetFireAction writes it, and
    /// getFireActions and GetFireAction read it.
    /// </summary>
    private readonly uint[] fireActions = new uint[GunMountInfo.gunGroupCount];

    public override void Init(EntityParams initParams)
    {
        InitWithUnitConfig(initParams, null);
    }


    /// <summary>
    /// Commonly we like to pass in a unit config to re-tune the movement
    /// controller.
    /// </summary>
    /// <param name="unitConfig"></param>
    public override void InitWithUnitConfig(EntityParams initParams, UnitConfig unitConfig)
    {
        base.InitWithUnitConfig(initParams, unitConfig);

        _rudder = new Element(0, Element.Config.Constant(float.MaxValue));

        if (SBConfig.Instance.GetGlobalConfig().artificialInputLag > 0)
        {
            DelayedInput = true;
            // Each wrapper gets a function that reads the current input. InputPlaneMovementDesktop
            // then calls Get() in place of the direct read.
            DelayedMainGun = new ArtificiallyDelayedInput<bool>(() => InputManager.Instance.Fire);
            DelayedSecondaryItem = new ArtificiallyDelayedInput<bool>(() => InputManager.Instance.SecondaryFire);
            DelayedEngine = new ArtificiallyDelayedInput<bool>(() => InputManager.Instance.Boost);
            DelayedArmor = new ArtificiallyDelayedInput<bool>(() => InputManager.Instance.Maneuver);
            // The rudder wrapper reads through GetRudderRespectingSteerType, so steer-type
            // handling happens before the delay.
            DelayedRudder = new ArtificiallyDelayedInput<float>(GetRudderRespectingSteerType);
        }
        else
        {
            DelayedInput = false;
        }

        // Both tunings are stored so InputMovementDesktop can retune when the steer type changes
        // later. If unitConfig is null or does not ask for tuning, both stay null, and a later
        // steer-type change logs an error instead of retuning.
        if (unitConfig != null && unitConfig.tuneUnitController)
        {
            var activeSteerType = GetActiveSteerType();
            movementTuningAbsolute = unitConfig.movementTuningAbsolute;
            movementTuningRelative = unitConfig.movementTuningRelative;
            lastTunedSteerType = activeSteerType;

            // Only the tuning for the current steer type is applied here, and a null one is
            // skipped without an error.
            var newTuning = activeSteerType == SteerType.Absolute ? unitConfig.movementTuningAbsolute : unitConfig.movementTuningRelative;

            if (newTuning != null)
            {
                Tune(newTuning);
            }
        }
    }


    public void SetFireAction(GunGroup fireGroup, uint fireAction)
    {
        var gunGroup = (int) fireGroup;
        fireActions[gunGroup] = fireAction;
    }

    public override uint getFireActions(EquipmentSlot slot)
    {
        // The slot is mapped to its gun group through PlayerScript, then the stored action for
        // that group is returned.
        var gunGroup = (int) PlayerScript.GetGroupFromEquipmentSlot(slot);

        return fireActions[gunGroup];
    }

    private uint GetFireAction(GunGroup fireGroup)
    {
        var gunGroup = (int) fireGroup;

        return fireActions[gunGroup];
    }

    public override void LocalUpdate(float elapsed)
    {
        base.LocalUpdate(elapsed);

        // The autopilot updates before InputMovement, so InputMovementAutopilot reads values
        // computed this same frame.
        if (GameClient.Instance.autopilot != null)
        {
            GameClient.Instance.autopilot.UpdatePlane();
            GameClient.Instance.AutoPilotLog = GameClient.Instance.autopilot.Log();
        }

        InputMovement();
    }

    public void OnDrawGizmos()
    {
        if (GameClient.Instance.autopilot != null)
        {
            GameClient.Instance.autopilot.LocalOnDrawGizmos();
        }
    }

    SteerType lastTunedSteerType;
    MovementTuning movementTuningAbsolute;
    MovementTuning movementTuningRelative;
    const PreferredSteerType defaultSteerType = PreferredSteerType.Default;

    void InputPlaneMovementDesktop()
    {
        _throttle.setTarget(GetThrottleRespectingSteerType());
        // The maneuver target is reset every frame and set again only while the HUD has a teleport
        // target carrying an Entity; 0 stands for no target.
        _currentManeuverTargetShortId = 0;
        if (PlayerHud.Instance != null && PlayerHud.Instance.teleportTarget != null)
        {
            var entity = PlayerHud.Instance.teleportTarget.GetComponent<Entity>();
            if (entity != null)
            {
                _currentManeuverTargetShortId = entity.shortId;
            }
        }

        _gunRotation.setTarget(GetGunRotation());
        // In delayed mode the automatic main-gun fire below is never evaluated, so the main gun
        // follows only the delayed Fire reading.
        if (DelayedInput)
        {
            _rudder.setTarget(DelayedRudder.Get());
            IsMainGunActioned = DelayedMainGun.Get();
            IsSecondaryItemActioned = DelayedSecondaryItem.Get();
            IsEngineActioned = DelayedEngine.Get();
            IsArmorActioned = DelayedArmor.Get();
        }
        else
        {
            _rudder.setTarget(GetRudderRespectingSteerType());
            var autoGunFire = false;
            // With automatic shooting, the main gun is always actioned for mouse users. For
            // joystick users it fires only when the stick is pushed far enough and points close to
            // the current aim.
            if (InputManager.Instance.ActiveMainGunShootingType == MainGunShootingType.Automatic)
            {
                if (InputManager.Instance.PreferredControllerType == ControllerType.Joystick)
                {
                    var direction = InputManager.Instance.WorldAim;
                    var minMagnitude = SBConfig.Instance.GetGlobalConfig().autoGunFireThreshold;
                    if (direction.sqrMagnitude >= minMagnitude*minMagnitude)
                    {
                        var thresh = SBConfig.Instance.GetGlobalConfig().autoGunAimDeltaThreshold;
                        // The difference is wrapped into [-180, 180). Example: currentAim 350 and
                        // stick angle 10 give 340, which wraps to -20, so 20 is compared with the
                        // threshold.
                        var delta = unitScript.currentAim - direction.Angle2D();
                        while (delta >= 180f)
                        {
                            delta -= 360;
                        }
                        while (delta < -180f)
                        {
                            delta += 360;
                        }

                        autoGunFire = Mathf.Abs(delta) < thresh;
                    }
                }
                else
                {
                    autoGunFire = true;
                }
            }
            
            IsMainGunActioned = InputManager.Instance.Fire || autoGunFire;
            IsSecondaryItemActioned = InputManager.Instance.SecondaryFire;
            IsEngineActioned = InputManager.Instance.Boost;
            IsArmorActioned = InputManager.Instance.Maneuver;
        }

        
    }

    /// <summary>
    /// The last gun rotation in degrees taken from an aim long enough to trust. It is returned when
    /// the stick is near centre or the mouse ray misses the plane, so the gun holds its heading.
    /// </summary>
    private float lastNon0ControllerAim;

    /// <summary>
    /// Gets the desired world gun rotation in degrees.
    /// </summary>
    /// <returns></returns>
    private float GetGunRotation()
    {
        if (InputManager.Instance.PreferredControllerType == ControllerType.Joystick)
        {
            var aim = InputManager.Instance.WorldAim;
            // A squared length of 0.1 is a stick deflection of about 0.32; anything smaller is
            // treated as centred.
            if (aim.sqrMagnitude > 0.1f)
            {
                var result = aim.Angle2D();
                lastNon0ControllerAim = result;
                return result;
            }
            else
            {
                return lastNon0ControllerAim;
            }

        }

        // The ray from the camera through the cursor is cast onto the plane facing +Z through the
        // unit, and the XY offset from the unit to the hit point gives the aim.
        var position = unitScript.transform.position;
        var mousePosition = Input.mousePosition;
        var ray = Camera.main.ScreenPointToRay(mousePosition);
        var plane = new Plane(new Vector3(0, 0, 1), position);
        float rayDistance;
        if (plane.Raycast(ray, out rayDistance))
        {
            var hitPoint = ray.GetPoint(rayDistance);
            var pointerDiff = (hitPoint - position).XY();

            // Because screen coords are OG, and we're calculating a world space direction here
            pointerDiff.y *= -1;
            // The angle is returned even for a tiny offset, but it is only remembered when the
            // squared length is above 0.1.
            var gunRot = pointerDiff.Angle2D() + 90;
            if (pointerDiff.sqrMagnitude > 0.1f)
            {
                lastNon0ControllerAim = gunRot;
            }
            return gunRot;
        }
        else
        {
            return lastNon0ControllerAim;
        }
    }

    /// <summary>
    /// What type of steering we want to use, taking into account the unit config and the user's preferences.
    /// </summary>
    /// <returns></returns>
    private SteerType GetActiveSteerType()
    {
        // Without a unitScript or its config, the steer type falls back to Relative.
        if (unitScript != null && unitScript.unitConfig != null)
        {
            PreferredSteerType preferredSteerType = defaultSteerType;

            // NOTE: Controller always overrides.
            var controller = InputManager.Instance.PreferredControllerType;
            // Only joystick users' per-class preference is consulted. Mouse users keep Default,
            // which resolves to the config's steeringType.
            if (controller == ControllerType.Joystick
                 && GameClient.Instance != null
                 && GameClient.Instance.Preferences != null)
            {
                preferredSteerType = GameClient.Instance.Preferences.GetPreferredSteerType(unitScript.playerClass.id);
            }

            switch (preferredSteerType)
            {
                case PreferredSteerType.Relative:
                    return SteerType.Relative;
                case PreferredSteerType.Absolute:
                    return SteerType.Absolute;
                case PreferredSteerType.Default:
                default:
                    return unitScript.unitConfig.steeringType;
            }
        }

        // default
        return SteerType.Relative;
    }

    private float GetThrottleRespectingSteerType()
    {
        // Throttle is 0 while the game lacks input control. Otherwise it is 1 for relative
        // steering or a lean longer than about 0.32, and 0 in other cases, with minSteering acting
        // as a floor either way.
        if (!InputManager.Instance.DoesGameHaveControl())
        {
            return 0;
        }

        if (GetActiveSteerType() == SteerType.Relative || InputManager.Instance.WorldLean.sqrMagnitude > 0.1f)
        {
            return Mathf.Max(minSteering, 1);
        }

        return Mathf.Max(minSteering, 0);
    }

    private float GetRudderRespectingSteerType()
    {
        // Relative steering uses the turn input directly, scaled by turnMultiplier.
        if (GetActiveSteerType() == SteerType.Relative)
        {
            return turnMultiplier*InputManager.Instance.Turn;
        }

        var lean = InputManager.Instance.WorldLean;

        // In absolute steering the rudder turns toward the lean direction, and no lean gives no
        // rudder.
        if (lean == Vector2.zero)
        {
            return 0;
        }

        // Example: a lean angle of 30 with currentRotation 300 gives -270, which wraps to +90.
        // GetLeanResponse then receives 90 and the result keeps a positive sign.
        var delta = lean.Angle2D() - unitScript.currentRotation;
        while (delta >= 180)
        {
            delta -= 360;
        }

        while (delta < -180f)
        {
            delta += 360;
        }

        var perc = GetLeanResponse((PlayerScript) unitScript, Mathf.Abs(delta));
        var signedPerc = perc * (delta > 0 ? 1 : -1);

        return turnMultiplier * signedPerc;
    }

    /// <summary>
    /// Reads plane input first, then publishes the steer type and retunes movement if it changed.
    /// </summary>
    void InputMovementDesktop()
    {
        InputPlaneMovementDesktop();

        var inputManager = InputManager.Instance;
        var steerType = GetActiveSteerType();
        inputManager.ActiveSteerType = steerType; // This is what can be used by other components to know what to do when actioning things like abilities (local ship)

        // Retuning happens only when the steer type differs from the last one tuned, such as when
        // switching to a joystick with a different preference.
        if (lastTunedSteerType != steerType)
        {
            lastTunedSteerType = steerType;

            var newTuning = steerType == SteerType.Absolute ? movementTuningAbsolute : movementTuningRelative;

            if (newTuning != null)
            {
                Tune(newTuning);
            }
            else
            {
                Jot.Error("Missing movement tuning config for steering type", steerType);
            }
        }

        // The chill action is also set while any UI has control. The input_chill event below still
        // fires only for the real Chill input.
        _actionChill = inputManager.Chill
                       || inputManager.DoesSomeUIHaveControlIgnoringApplicationFocus(); // If some UI object has control then we are chilling.
        _actionReturnHome = inputManager.ReturnHome;
        _actionTeleport = inputManager.Teleport;

        if (inputManager.Chill)
        {
            GameClient.Instance.TriggerClientEvent("input_chill", transform.position);
        }
        if (_actionReturnHome)
        {
            GameClient.Instance.TriggerClientEvent("input_returnhome", transform.position);
        }
        if (_actionTeleport)
        {
            GameClient.Instance.TriggerClientEvent("input_teleport", transform.position);
        }

        // Called last, after every input read of this frame, including those made in
        // InputPlaneMovementDesktop.
        inputManager.ResetLatches();
    }

    void InputMovement()
    {
        if (GameClient.Instance.autopilot != null)
            InputMovementAutopilot();
        else
            InputMovementDesktop();
    }

    /// <summary>
    /// Copies every control straight from the autopilot. No steer type, tuning, client events or
    /// latch reset happen on this path.
    /// </summary>
    void InputMovementAutopilot()
    {
        PlayerAutopilot autopilot = GameClient.Instance.autopilot;

        IsMainGunActioned = autopilot.Fire;
        IsSecondaryItemActioned = autopilot.SecondaryFire;
        IsEngineActioned = autopilot.SuperSpeed;
        IsArmorActioned = autopilot.Maneuver;
        _actionChill = autopilot.Chill;

        _throttle.setTarget(autopilot.Throttle);
        _rudder.setTarget(autopilot.Rudder);
        _gunRotation.setTarget(autopilot.GunRotation);

        _actionTeleport = autopilot.Teleport;
        _actionReturnHome = autopilot.ReturnHome;
        _currentManeuverTargetShortId = autopilot.ManeuverTargetShortId;
    }

    public override string getLabelText()
    {
        // The label name is reset on every call from the local player record, falling back to the
        // localized "unknown".
        var playerRecord = GameClient.Instance.GetLocalPlayerRecord();
        if (playerRecord != null && playerRecord.playerData != null)
        {
            SetName(playerRecord.playerData.playerName);
        }
        else
        {
            SetName(TextMachine.GetUI("unknown"));
        }

        return base.getLabelText();
    }

    public override bool WantsToGoForward()
    {
        // With relative steering, going forward means the engine slot is actioned. With absolute
        // steering, it means throttle is above 0.1.
        if (GetActiveSteerType() == SteerType.Relative)
        {
            return IsSlotActioned(EquipmentSlot.Engine);
        }
        else
        {
            return getThrottle() > 0.1f;
        }
    }
}
