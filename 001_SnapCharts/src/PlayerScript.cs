/*
 * Drives a player plane: it decodes the spawn options that choose its class, variant, account and
 * decoration. It also runs per-state delegate tables for rotation, speed, translation, minimum
 * throttle, firing and action permission, and manages gun mounts grouped by equipment slot.
 * authoritativeUpdateRotation and authoritativeUpdatePosition look up the delegate for
 * currentState and fall back to the Default entry, so a maneuver registers only the parts it
 * changes and moves through substates with SetNextSubstate until ReturnToDefaultState. Mirrored
 * units queue their movement, which FixedUpdate merges into straight rigidbody moves. Gun changes
 * go through ReplaceGroup and ClearGroup, which keep per-owner ammo caches and mark fire actions
 * dirty until UpdateDirtyFireActions rebuilds the controller's bitmasks.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Copper;
using DarkConfig;
using DarkTonic.MasterAudio;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Lidgren.Network;
using PathologicalGames;
using Rewired;
using Smooth.Algebraics;
using VeldeNia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


using Camera = UnityEngine.Camera;
using EaseFn = System.Func<float, float>;
using Tuple = Smooth.Algebraics.Tuple;

public class PlayerScript : UnitScript
{
	[SerializeField]
	private Animator artParentAnimator;

	/// <summary>
	/// Optional sink for position, health and energy samples; CaptureInTimeSeries does nothing
	/// while it is null.
	/// </summary>
	public LinearTimeSeriesProcessor.Writer ltsWriter;

	/// <summary>
	/// Health fraction from the previous updateHud call on the local plane, used to detect the
	/// downward crossing of the 0.2 low-health threshold.
	/// </summary>
	private float previousUpdateHealthPct = 0f;

	public InputTuning inputTuning = null;
	/// <summary>
	/// Death animation flags: started is set when the coroutine launches and finished when it
	/// completes. Both are reset on spawn, and finished pins hit points to zero in
	/// updateDeathState.
	/// </summary>
	private bool m_hasStartedDeathAnimation = false;
	private bool m_hasFinishedDeathAnimation = false;
	/// <summary>
	/// Main-gun ammo seen by the previous getFirstMountStatus call; a rise since then is reported
	/// as a reload.
	/// </summary>
	private int m_previousMainAmmo = 0;


	/// <summary>
	/// Looping Bash sound started by PlayFX; FrameUpdate stops it once Time.time reaches
	/// loopingStateSFXEndTime.
	/// </summary>
	private PlaySoundResult loopingStateSFX;
	private float loopingStateSFXEndTime;
	/// <summary>
	/// Velocity state that Mathf.SmoothDampAngle carries from frame to frame while easing
	/// chillPitch.
	/// </summary>
	private float chillPitchVelocity;


	/// <summary>
	/// Pool shared by all player instances; each spawn borrows one queue (initial capacity 128) for
	/// mirrored movement and returns it emptied on despawn.
	/// </summary>
	private static ObjectPool<Queue<Vector3>> movementsForNextFixedUpdatePool = new ObjectPool<Queue<Vector3>>(() => new Queue<Vector3>(128));
	/// <summary>
	/// Gate for OrphanFixedUpdate; it is reset to false on every spawn, so it must be set again
	/// before orphan simulation runs.
	/// </summary>
	public bool isOrphanUpdateEnabled = false;

	public float lastMirrorSimulatedServerTime = 0f;
	public float lastMirrorSimulatedClientTime = 0f;

	/// <summary>
	/// Scratch vector shared by maneuvers: Himmelman and Pin360 store the entry heading in it so
	/// later substates keep moving along it, and the barrel roll stores its roll duration in x.
	/// </summary>
	private Vector3 fixedManeuverVector;

	/// <summary>
	/// Per-state delegate tables filled by CreateManeuversDelegates. A state missing from a table
	/// falls back to that table's Default entry, except in stateChangeDelegates, which is keyed by
	/// the state being left and has no fallback.
	/// </summary>
	protected Dictionary<UnitScript.States, EaseFn> rotationDelegates = new Dictionary<UnitScript.States, EaseFn>(new StatesComparer());
	protected Dictionary<UnitScript.States, Func<float, Vector3>> translationDelegates = new Dictionary<UnitScript.States, Func<float, Vector3>>(new StatesComparer());
	protected Dictionary<UnitScript.States, EaseFn> speedDelegates = new Dictionary<UnitScript.States, EaseFn>(new StatesComparer());
	protected Dictionary<UnitScript.States, Func<int, bool, bool>> fireDelegates = new Dictionary<UnitScript.States, Func<int, bool, bool>>(new StatesComparer());
	protected Dictionary<UnitScript.States, EaseFn> minThrottleDelegates = new Dictionary<UnitScript.States, EaseFn>(new StatesComparer());
	protected Dictionary<UnitScript.States, Func<float, bool>> canUseActionsDelegates = new Dictionary<UnitScript.States, Func<float, bool>>(new StatesComparer());
	protected Dictionary<UnitScript.States, Action<UnitScript.States, UnitScript.States>> stateChangeDelegates = new Dictionary<UnitScript.States, Action<UnitScript.States, UnitScript.States>>(new StatesComparer());

	/// <summary>
	/// Owner of the mounts currently in each gun group; ClearGroup reads it to file ammo caches
	/// under the right owner.
	/// </summary>
	private Dictionary<GunGroup, GunOwnerId> m_currentMountedOwners = new Dictionary<GunGroup, GunOwnerId>(2);
	/// <summary>
	/// Saved ammo state keyed by (owner, gun hash). A gun removed and later re-equipped by the same
	/// owner has its cache applied again in ReplaceGroup.
	/// </summary>
	private Dictionary<Smooth.Algebraics.Tuple<GunOwnerId, short>, GunMountInfo.Cache> m_ammoCache = new Dictionary<Smooth.Algebraics.Tuple<GunOwnerId, short>, GunMountInfo.Cache>(5);
	/// <summary>
	/// Mount names per gun group, rebuilt by ReplaceGroup; DoesForceSignal checks the Main list.
	/// </summary>
	private Dictionary<GunGroup, List<string>> m_gunGroups = new Dictionary<GunGroup, List<string>>();
	/// <summary>
	/// Set whenever a group changes; UpdateDirtyFireActions rebuilds the controller's fire masks
	/// only while this is true.
	/// </summary>
	private bool isFireActionsDirty = true;

	/// <summary>
	/// Serializers shared by all instances. The static gun lists below are scratch buffers whose
	/// contents hold only until the next call that clears them.
	/// </summary>
	private static DecorationSerializer s_decoSerializer = new DecorationSerializer();
	private static GeneralIDSerializer s_genIdSerializer = new GeneralIDSerializer();

	private static List<GunMountConfig> cachedGunConfigs = new List<GunMountConfig>();
	private static List<IActionableConfig> cachedActions = new List<IActionableConfig>();
	private static List<GunMountInfo> cachedGunMountInfos = new List<GunMountInfo>();
	/// <summary>
	/// Hit buffer for the warp circle casts; only the first entry is read, as the clamp distance.
	/// </summary>
	private static RaycastHit2D[] s_hits = new RaycastHit2D[5];

	private NumberTimeSafe reliableStats = new NumberTimeSafe(1, 64);
	/// <summary>
	/// Rotation sign for the current maneuver, set when the maneuver starts and read by later
	/// substates.
	/// </summary>
	private float maneuverDirection = 1f;
	/// <summary>
	/// Degrees turned so far in Pin360; set to 0 when the maneuver starts and compared against 360
	/// to end it.
	/// </summary>
	private float totalManeuverRotation = 360;
	#region ent|lifecycle
	public void CaptureInTimeSeries(float time)
	{
		if(ltsWriter == null)
		{
			return;
		}

		var pos = transform.position;
		ltsWriter.AddIfNew(time, pos.x, pos.y, getHealth(), getEnergy());
	}

	//This is a server function. It is used externally for playerprefab upgrade
	public override void ApplyEntOptions()
	{
		if (_entOptions == null)
		{
			Jot.Error("Null entOptions in PlayerScript", shortId);
			return;
		}
		// Rewinds the buffer so the options can be decoded again. Fields are read in exactly the
		// order CreateEntOptions writes them: two short ids, account id, character id, decoration.
		_entOptions.Position = 0;
		var planeConfigIdShort = _entOptions.ReadInt16();
		var planeVariantIdShort = _entOptions.ReadInt16();
		s_genIdSerializer.Read(_entOptions, out playerAccountId);
		GeneralID charId;
		s_genIdSerializer.Read(_entOptions, out charId);
		// The character id travels as a GeneralID and is turned back into a string here.
		playerCharacterId = charId.ToString();


		// Class and variant are resolved from their short net ids through the shared config, so
		// both ends must hold matching config data.
		playerClass = SBConfig.Instance.GetPlayerClassConfig(planeConfigIdShort);
		playerVariant = playerClass.GetVariantByNetIdShort(planeVariantIdShort);

		s_decoSerializer.Read(_entOptions, out _decoration);

		CalculateManeuverChangesFromPermanentItems();
	}

	/// <summary>
	/// Resets identity to unassigned: no account, character, class or variant, and a default
	/// decoration.
	/// </summary>
	public override void ApplyEmptyEntOptions()
	{
		playerAccountId = GeneralID.None;
		playerCharacterId = null;
		playerClass = null;
		playerVariant = null;
		_decoration = new Decoration();
	}

	/// <summary>
	/// Encodes the options that ApplyEntOptions reads back. It returns null when class, variant or
	/// character id is missing or the account id is invalid, so callers must handle a null buffer.
	/// </summary>
	public static NetBuffer CreateEntOptions(PlayerClassConfig classConfig, VariantConfig variantConfig, GeneralID accountId, string characterId, Decoration decoration)
	{
		if(classConfig == null || variantConfig == null || characterId == null || !accountId.IsValid)
		{
			return null;
		}
		// Capacity hint for the pooled buffer: 4 bytes cover the two short ids and 32 cover the
		// two 16-byte ids, plus the decoration's serialized size.
		var entOptions = 4 + 1 + 32 + s_decoSerializer.GetSize(ref decoration);
		var buffer = NetBufferCopperSerializer.Pool.Get(entOptions);
		buffer.Write(classConfig.netIdShort);
		buffer.Write(variantConfig.netIdShort);
		s_genIdSerializer.Write(buffer, ref accountId);//16
		// The character id string is parsed from Base64 into a GeneralID before it is written.
		var charId = GeneralID.FromBase64(characterId);
		s_genIdSerializer.Write(buffer, ref charId);//16
		s_decoSerializer.Write(buffer, ref decoration);
		return buffer;
	}

	/// <summary>
	/// Pooled units are reused, so spawn resets the maneuver tables and scratch values and borrows
	/// a fresh movement queue. Emptying the tables also makes the next setController call rebuild
	/// the maneuver delegates.
	/// </summary>
	protected override void OnSpawned()
	{
		base.OnSpawned();

		ClearManeuvers();
		InitManeuverVars();
		m_hasStartedDeathAnimation = false;
		m_hasFinishedDeathAnimation = false;
		isOrphanUpdateEnabled = false;
		_movementsForNextFixedUpdate = movementsForNextFixedUpdatePool.Get();
	}

	/// <summary>
	/// Undoes spawn setup: puts the camera jam back to the full-health value, destroys an orphan
	/// controller that is itself a PlayerScript, detaches the controller and returns the movement
	/// queue to the pool.
	/// </summary>
	protected override void OnDespawned()
	{
		base.OnDespawned();

		SetCameraJam(1f);
		var orphan = getController() as PlayerScript;
		if (orphan != null)
		{
			Destroy(orphan);
		}
		setController(null);

		// The queue and its running sum and length are emptied before the queue goes back to the
		// pool, so the next borrower starts clean.
		MovementsForNextFixedUpdateClear();
		movementsForNextFixedUpdatePool.Put(_movementsForNextFixedUpdate);
	}

	public override void LateFixedUpdate(float elapsed)
	{
		base.LateFixedUpdate(elapsed);

		// A negative countdown means the timed death is due. Hit points go just below zero and the
		// countdown is reset to LIVE_FOREVER, so this branch runs only once.
		if(dieCountdown < 0f)
		{
			_currentHitPoints = -0.00001f;
			dieCountdown = LIVE_FOREVER;
		}

		// Death state is updated before the HUD, so the HUD reads this step's hit points,
		// including the zero pinned after the death animation.
		updateDeathState();
		updateHud();
		if(_controller != null)
		{
			// Input tuning is pushed to the controller every step, so a change to inputTuning
			// takes effect on the next step.
			_controller.Tune(inputTuning);
		}
	}

	private Queue<Vector3> _movementsForNextFixedUpdate;
	Vector3 _movementsForNextFixedUpdateSum = Vector3.zero;
	float _movementsForNextFixedUpdateLength = 0f;

	/// <summary>
	/// Applies queued mirrored movement in physics steps. Consecutive queued moves that point the
	/// same way are merged into one MovePosition, and merging stops at the first change of
	/// direction, leaving the rest for later steps. For example, queued (1,0), (2,0), (0,1) give a
	/// move of (3,0) now and (0,1) on the next step.
	/// </summary>
	private void FixedUpdate()
	{
		if(_movementsForNextFixedUpdate.Count > 0)
		{
			// Consolidate mevements and move
			var consolidatedMovement = Vector3.zero;
			var consolidationCount = 0;
			while(_movementsForNextFixedUpdate.Count > 0)
			{
				var potentialMovement = _movementsForNextFixedUpdate.Peek();
				// Near-zero moves are dropped, because their direction is undefined for the dot
				// test below.
				if(potentialMovement.sqrMagnitude < 1e-10f)
				{
					MovementsForNextFixedUpdateDequeue();
				}
				else if(consolidationCount > 0)
				{
					var newMove = consolidatedMovement + potentialMovement;
					var dot = Vector3.Dot(consolidatedMovement.normalized, newMove.normalized);
					// A move is merged only while the combined direction stays within 1e-4 of the
					// current direction's dot product, so each physics step follows one straight
					// segment.
					if(Mathf.Abs(dot - 1f) < 1e-4f)
					{
						consolidatedMovement = newMove;
						MovementsForNextFixedUpdateDequeue();
						++consolidationCount;
					}
					else
					{
						break;  // break out of this frame
					}
				}
				else
				{
					// Always accept the movement if we don't have one yet
					consolidationCount = 1;
					MovementsForNextFixedUpdateDequeue();
					consolidatedMovement = potentialMovement;
				}
			}
			var finalPosition = transform.position + consolidatedMovement;
			rb2d.MovePosition(finalPosition);
			rb2d.velocity = Vector2.zero;  // Override velocity to make sure we don't move at all outside our control
		}
	}

	/// <summary>
	/// Total length of the movement still queued, kept up to date by the enqueue and dequeue
	/// helpers.
	/// </summary>
	public float AccumulatedLength
	{
		get
		{
			return _movementsForNextFixedUpdateLength;
		}
	}

	/// <summary>
	/// Where the unit will be once all queued movement is applied: the current position plus the
	/// pending sum.
	/// </summary>
	public Vector3 AccumulatedPosition
	{
		get
		{
			return transform.position + _movementsForNextFixedUpdateSum;
		}
	}

	private void MovementsForNextFixedUpdateClear()
	{
		_movementsForNextFixedUpdate.Clear();
		_movementsForNextFixedUpdateSum = Vector3.zero;
		_movementsForNextFixedUpdateLength = 0f;
	}

	/// <summary>
	/// Every removal must go through here so the running sum and length stay equal to the queue's
	/// contents.
	/// </summary>
	private Vector3 MovementsForNextFixedUpdateDequeue()
	{
		var offset = _movementsForNextFixedUpdate.Dequeue();
		_movementsForNextFixedUpdateSum -= offset;
		_movementsForNextFixedUpdateLength -= offset.magnitude;
		return offset;
	}

	/// <summary>
	/// Counterpart of the dequeue helper: it adds to the queue and to the running totals together.
	/// </summary>
	private void MovementsForNextFixedUpdateEnqueue(Vector3 v)
	{
		_movementsForNextFixedUpdate.Enqueue(v);
		_movementsForNextFixedUpdateSum += v;
		_movementsForNextFixedUpdateLength += v.magnitude;
	}

	public float TimeSinceLastTeleport
	{
		get
		{
			return timeSinceLastTeleport;
		}
	}
	#endregion

	/// <summary>
	/// Runs art-only work before the base frame update. It stops the bash loop sound once its end
	/// time passes, and it eases chillPitch toward 25 degrees while chilling on a connected server
	/// and toward 0 otherwise.
	/// </summary>
	public override void FrameUpdate(float elapsed)
	{
		if (DoesShowArt())
		{
			if (loopingStateSFXEndTime <= Time.time && loopingStateSFX.IsPlaying())
			{
				loopingStateSFX.ActingVariation.Stop();
			}

			if (IsChilling && gameClient.ConnectedServerRole != ServerRole.None)
			{
				float newPitch = Mathf.SmoothDampAngle(chillPitch, 25, ref chillPitchVelocity, 0.3f);
				// The art rotation is marked dirty only when the pitch moves by more than half a
				// degree in a frame, so a settled pitch stops causing art updates; a dirty flag
				// set earlier is kept.
				isDirtyArtLocalRot = isDirtyArtLocalRot || Mathf.Abs(chillPitch - newPitch) > 0.5f;
				chillPitch = newPitch;
			}
			else
			{
				float newPitch = Mathf.SmoothDampAngle(chillPitch, 0, ref chillPitchVelocity, 0.3f);
				isDirtyArtLocalRot = isDirtyArtLocalRot || Mathf.Abs(chillPitch - newPitch) > 0.5f;
				chillPitch = newPitch;
			}
		}

		base.FrameUpdate(elapsed);
	}

	#region maneuvers
	/// <summary>
	/// Maneuver delegates are built once per spawn, the first time a controller is attached;
	/// afterwards the tables are non-empty, which IsManeuversConfigured checks.
	/// </summary>
	public override void setController(IUnitController controller)
	{
		base.setController(controller);
		if (_controller != null && !IsManeuversConfigured)
		{
			ConfigureManeuvers();
		}
	}

	void ClearManeuvers()
	{
		rotationDelegates.Clear();
		translationDelegates.Clear();
		speedDelegates.Clear();
		fireDelegates.Clear();
		minThrottleDelegates.Clear();
		canUseActionsDelegates.Clear();
		stateChangeDelegates.Clear();
	}

	/// <summary>
	/// True once the Default rotation delegate is registered; every rotation entry is added by
	/// CreateManeuversDelegates, so a non-empty table means the build has run.
	/// </summary>
	bool IsManeuversConfigured
	{
		get
		{
			return rotationDelegates.Count > 0;
		}
	}

	void ConfigureManeuvers()
	{
		CreateManeuversDelegates();
	}

	#endregion

	/// <summary>
	/// Simulates the unit without the regular update when enabled, in this order: attack cooldown,
	/// input, rotation, position and progress. Rotation comes before position because the
	/// translation delegates read transform.up, which the rotation step has just set.
	/// </summary>
	public override void OrphanFixedUpdate(float elapsed)
	{
		if (!isOrphanUpdateEnabled)
		{
			return;
		}

		UpdateDisableAttackTime(elapsed);
		FixedUpdateInput(elapsed);
		authoritativeUpdateRotation(elapsed);
		authoritativeUpdatePosition(elapsed);
		authoritativeUpdateProgress(elapsed);
	}

	/// <summary>
	/// Picks the rotation delegate for currentState, falling back to Default, and applies the
	/// result as a rotation about the negative z axis. The action-permission delegate is chosen the
	/// same way.
	/// </summary>
	protected override void authoritativeUpdateRotation(float elapsed)
	{
		EaseFn rotationMethod;
		if (!rotationDelegates.TryGetValue(currentState, out rotationMethod))
		{
			rotationDelegates.TryGetValue(UnitScript.States.Default, out rotationMethod);
		}
		// This needs configured maneuvers: the Default entry is the fallback for any state without
		// its own delegate.
		currentRotation = rotationMethod(elapsed);
		transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back);

		Func<float, bool> canUseActionsMethod;
		if (!canUseActionsDelegates.TryGetValue(currentState, out canUseActionsMethod))
		{
			canUseActionsDelegates.TryGetValue(UnitScript.States.Default, out canUseActionsMethod);
		}
		canUseActions = canUseActionsMethod(elapsed);
	}

	/// <summary>
	/// Either performs a pending teleport, or builds this step's displacement from the speed,
	/// throttle and translation delegates and applies it in one of three ways depending on who owns
	/// the unit.
	/// </summary>
	protected override void authoritativeUpdatePosition(float elapsed)
	{
		// A pending teleport replaces normal movement for the step: leave effect at the old spot,
		// the jump, an optional rotation, the arrive effect, and the teleport timer restarts at
		// zero.
		if (teleportNextFrame != null)
		{
			Jot.Out("teleportNextFrame", teleportNextFrame.Value);

			gameBase.TriggerInstantEffect(this, "teleport_leave", transform.position);

			transform.position = teleportNextFrame.Value;
			if (teleportRotationNextFrame != null)
			{
				currentRotation = teleportRotationNextFrame.Value;
				transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back);
				teleportRotationNextFrame = null;
			}

			teleportNextFrame = null;
			gameBase.TriggerInstantEffect(this, "teleport_arrive");
			timeSinceLastTeleport = 0;
		}
		else
		{
			var oldPosition = transform.position;
			// update speedfactor and minThrottle. These must be updated before translation since translationfunc need these
			EaseFn speedMethod;
			if (!speedDelegates.TryGetValue(currentState, out speedMethod))
			{
				speedDelegates.TryGetValue(UnitScript.States.Default, out speedMethod);
			}
			_speedFactor = speedMethod(elapsed);

			EaseFn minThrottleMethod;
			if (!minThrottleDelegates.TryGetValue(currentState, out minThrottleMethod))
			{
				minThrottleDelegates.TryGetValue(UnitScript.States.Default, out minThrottleMethod);
			}
			_minThrottle = minThrottleMethod(elapsed);

			Func<float, Vector3> translationMethod;
			if (!translationDelegates.TryGetValue(currentState, out translationMethod))
			{
				translationDelegates.TryGetValue(UnitScript.States.Default, out translationMethod);
			}
			Vector3 dp = translationMethod(elapsed);

			// The local plane moves through the rigidbody only for steps shorter than 2 units
			// (squared length under 4). Mirrors queue the step for FixedUpdate. Anything else,
			// including long warps on the local plane, is translated directly.
			if (isLocalPlayerPlane && dp.sqrMagnitude < 2 * 2)
			{
				// Only allow regular movement of the unit if the local player is the only one. This resolves the OutOfRange warp issue
				var newPosition = oldPosition + dp;
				rb2d.MovePosition(newPosition);
				rb2d.velocity = Vector2.zero;
			}
			else if (IsMirror)
			{
				// Zero steps are not queued, so the queue holds only moves that FixedUpdate can
				// merge.
				if(dp.sqrMagnitude > 0f)
				{
					MovementsForNextFixedUpdateEnqueue(dp);
				}
			}
			else
			{
				Jot.Out("Warp!", isLocalPlayerPlane, shortId, dp, dp.sqrMagnitude, _speedFactor);
				transform.Translate(dp, Space.World);
			}

			// Velocity comes from this step's displacement; for example, 0.5 units over 0.02 s
			// gives 25 units per second.
			currentVelocity = dp / elapsed;
			timeSinceLastTeleport += elapsed;
		}
	}

	/// <summary>
	/// Hard correction for a mirror: pending queued moves are dropped so they are not applied on
	/// top of the forced pose, then position and rotation are set directly.
	/// </summary>
	public void MirrorForcePosition(Vector3 pos, float rot)
	{
		DebugPlus.DrawCircle(pos, 0.7f, Color.white, 20, 15f);

		MovementsForNextFixedUpdateClear();
		rb2d.position = pos;
		currentRotation = rot;
		transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back);
	}

	/// <summary>
	/// Adds a correction offset to the mirror's queue; FixedUpdate merges and applies it like any
	/// other queued move.
	/// </summary>
	public void MirrorChangeAccumulatedMovement(Vector3 delta)
	{
		if(delta.sqrMagnitude > 0f)
		{
			MovementsForNextFixedUpdateEnqueue(delta);
		}
	}

	/// <summary>
	/// Runs the cleanup registered for the state being left; states without an entry get no
	/// callback.
	/// </summary>
	protected override void callStateChangeDelegate(States prevState, States nextState)
	{
		Action<States, States> onStateChangeMethod;
		if (stateChangeDelegates.TryGetValue(prevState, out onStateChangeMethod))
		{
			onStateChangeMethod(prevState, nextState);
		}
	}

	/// <summary>
	/// Fire handling follows currentState with fallback to Default, whose entry is
	/// doubleableFireDelegate.
	/// </summary>
	protected override bool callFireDelegate(int gunMountIndex, bool freeFire)
	{
		Func<int, bool, bool> fireMethod;
		if (!fireDelegates.TryGetValue(currentState, out fireMethod))
		{
			fireDelegates.TryGetValue(UnitScript.States.Default, out fireMethod);
		}
		return fireMethod(gunMountIndex, freeFire);
	}

	/// <summary>
	/// Reports the first Main-group mount for the HUD as (exists, ammo fraction, reload-time
	/// fraction, cooldown, reloaded since last call, can reload, sound config). With no Main mount
	/// it returns false, zeros and a null sound config.
	/// </summary>
	public Smooth.Algebraics.Tuple<bool, float, float, float, bool, bool, GunMountSFXConfig> getFirstMountStatus()
	{
		const GunGroup CAMERA_GUN_GROUP = GunGroup.Main;
		var gi = GetFirstGunOfGroup(CAMERA_GUN_GROUP);

		if (gi == null)
		{
			return Tuple.Create(false, 0f, 0f, 0f, false, false, (GunMountSFXConfig)null);
		}

		// Reload detection compares ammo with the previous call, so it is true once per rise: ammo
		// 0 then 5 reports true, and a following 5 reports false. Every caller shares this stored
		// value.
		var isReload = m_previousMainAmmo < gi.CurrentAmmo();
		m_previousMainAmmo = gi.CurrentAmmo();
		// Both fractions are clamped to 0..1; for example, 1.5 s left of a 3 s cooldown gives 0.5,
		// and 3 of 6 rounds gives 0.5.
		var timePercent = Mathf.Clamp01(gi.TimeTillReload() / gi.cooldown);
		var ammoPercent = Mathf.Clamp01(gi.CurrentAmmo() / (float)gi.burst);

		var canReload = gi.CanReload();

		return Tuple.Create(true, ammoPercent, timePercent, gi.cooldown, isReload, canReload, gi.SFX);
	}

	/// <summary>
	/// Linear scan in mount order; returns the lowest-index mount of the group, or null.
	/// </summary>
	private GunMountInfo GetFirstGunOfGroup(GunGroup groupToQuery)
	{
		var mounts = GetGunMounts();
		for (var i = 0; i < mounts.Count; ++i)
		{
			var mount = mounts[i];
			if (mount.group == groupToQuery)
			{
				return mount;
			}
		}
		return null;
	}

	/// <summary>
	/// Local plane only: refreshes the HUD, sets the camera jam from the health fraction (treated
	/// as full when damage indicators are off) and plays a warning when health drops below 0.2.
	/// </summary>
	void updateHud()
	{
		if (isLocalPlayerPlane)
		{
			PlayerHud.Instance.UpdateHealthSteam();

			var healthPct = (float)_currentHitPoints / maxHitPoints;
			//if user has disabled damage smear. pretend like they have full health
			if (!GameClient.Instance.Preferences.DoesShowDamageIndicators)
			{
				healthPct = 1f;
			}

			SetCameraJam(healthPct);
			// Only a crossing from above 0.2 to below it plays the warning: 0.25 then 0.15 plays
			// once, and staying at 0.15 plays nothing more.
			if (healthPct < 0.2f && previousUpdateHealthPct > 0.2f)
			{
				Audio.PlaySoundAndForget("Player Low Health Warning");
			}
			previousUpdateHealthPct = healthPct;
		}
	}

	/// <summary>
	/// Sums the DPS of every Main-group mount and scales it by the Main damage modifier; for
	/// example, two 10 DPS guns with a 1.5 modifier give 30.
	/// </summary>
	public float getDPS()
	{
		var dps = 0f;
		var mounts = GetGunMounts();
		for(var i = 0; i < mounts.Count; ++i)
		{
			var mount = mounts[i];
			if(mount.group == GunGroup.Main)
			{
				dps += mount.GetGunInfo().getDPS();
			}
		}
		return dps * GetDamageModifier(GunGroup.Main);
	}

	public int GetDamageRating()
	{
		// The modifier as a floored percentage: 1.25 becomes 125.
		return Mathf.FloorToInt(100f * GetDamageModifier(GunGroup.Main));
	}

	public virtual float GetVisibleHitPoints()
	{
		// Any death phase shows zero hit points, and negative hit points are also shown as zero.
		if (m_isPlayingDeathAnimation || m_hasStartedDeathAnimation || m_hasFinishedDeathAnimation)
		{
			return 0f;
		}
		else
		{
			return Mathf.Max(0f, _currentHitPoints);
		}
	}

	public float GetVisibleEnergyPoints()
	{
		return Mathf.Max(0f, _currentEnergyPoints);
	}

	public override bool IsRegenerating()
	{
		// Regeneration stops while the death animation plays, after it has finished, and once the
		// unit is ready for death.
		return !m_isPlayingDeathAnimation && !m_hasFinishedDeathAnimation && !IsReadyForDeath();
	}

	public override bool IsPlayingDeathAnim
	{
		get
		{
			return m_isPlayingDeathAnimation;
		}
	}

	public override bool CanChillNow()
	{
		return !m_isPlayingDeathAnimation && !IsReadyForDeath();
	}

	/// <summary>
	/// Sets the camera jam from a health fraction clamped to 0..1. It does nothing when there is no
	/// main camera or the camera has no CameraScript.
	/// </summary>
	void SetCameraJam(float healthPct)
	{
		if (Camera.main == null)
		{
			return;
		}

		var cameraScript = Camera.main.GetComponent<CameraScript>();
		if (cameraScript == null)
		{
			return;
		}

		cameraScript.SetJamSize(Mathf.Clamp01(healthPct));
	}

	/// <summary>
	/// Client-side death flow. When the unit asks to be killed, the death coroutine is started
	/// once; after it finishes, hit points are kept at zero; when the unit is alive again, the
	/// playing and started flags are cleared so a later death can play again.
	/// </summary>
	void updateDeathState()
	{
		if (!gameBase.IsClient)
		{
			return;
		}

		// Keep playing player death animation until its finished
		if(m_isPlayingDeathAnimation)
		{
			// Playing must mean started and not finished. Any other combination is logged and
			// playing is switched off, which makes the coroutine stop at its next check.
			if (!m_hasStartedDeathAnimation || m_hasFinishedDeathAnimation)
			{
				Jot.Error("Should not reach this state, hit points " + _currentHitPoints + " " + maxHitPoints + " self " + this + " start " + m_hasStartedDeathAnimation + " finished " + m_hasFinishedDeathAnimation);
				m_isPlayingDeathAnimation = false;
			}
		}

		if (m_hasFinishedDeathAnimation)
		{
			_currentHitPoints = 0;
		}
		else if (IsPleaseKillMe())
		{
			if (!m_hasStartedDeathAnimation)
			{
				m_hasStartedDeathAnimation = true;
				m_isPlayingDeathAnimation = true;
				StartCoroutine(PlayerDeathAnimation());
			}
		}
		else  // is not dead
		{
			m_isPlayingDeathAnimation = false;
			m_hasStartedDeathAnimation = false;
		}
	}

	/// <summary>
	/// By precedence this is ((not local plane or not a client) and not a mirror) or finished.
	/// Remote non-mirror units are ready at once; the local client plane and mirrors are ready only
	/// after the death animation has finished.
	/// </summary>
	public override bool IsReadyForDeath()
	{
		return (!isLocalPlayerPlane || !gameBase.IsClient) && !IsMirror || m_hasFinishedDeathAnimation;
	}

	public override bool CanBeHealed()
	{
		// Same grouping: remote non-mirror units can always be healed, while the local client
		// plane and mirrors can be healed only until their death animation has finished.
		return (!isLocalPlayerPlane || !gameBase.IsClient) && !IsMirror || !m_hasFinishedDeathAnimation;
	}

	void UpdateRoll()
	{
		// The art roll combines the negated smoothed bank, the maneuver roll and the death roll
		// about the art's up axis.
		artParent.localRotation = Quaternion.AngleAxis(-smoothedBank + GetManeuverRoll() + GetDeathRoll(), Vector3.up);
	}

	/// <summary>
	/// Death sequence of ten explosions. On the local plane it first hides chat, sets the jam and
	/// shakes the camera. Each round plays a sound rising from volume 0.4 to 1.0 and pitch 0.8 to
	/// 1.2, and spawns an explosion that despawns after 4 s. Whenever m_isPlayingDeathAnimation
	/// turns false, the sequence stops and clears the death roll; otherwise it marks the animation
	/// finished and, on the local plane, fires the Death gun group.
	/// </summary>
	private IEnumerator PlayerDeathAnimation()
	{
		// Set local player dead and trigger camera shake effect and jam effect
		if (isLocalPlayerPlane)
		{
			GameClient.Instance.chatManager.TryHide();

			if (GameClient.Instance.Preferences.DoesShowDamageIndicators)
			{
				SetCameraJam(0f);
			}
			else
			{
				SetCameraJam(1f);
			}

			// The jam emphasis and the shake use Camera.main directly, so this part expects a main
			// camera with a CameraScript.
			Camera.main.GetComponent<CameraScript>().EmphasizeJamFor(20f);
			Camera.main.GetComponent<CameraScript>().Shake(3f, 0f);
		}

		var effectsPool = PoolManager.Pools["PFX"];
		var recurringPrefab = effectsPool.prefabs["planeExplosionSmall"];
		for (var i = 0; i < 10; ++i)
		{
			if (!m_isPlayingDeathAnimation)
			{
				SetDeathRoll(0f);
				UpdateRoll();
				yield break;
			}

			// Play explosion sound effect with increasing volume
			var soundEffectToPlay = SBConfig.Instance.GetSoundsConfig().FindSFXName("planeExplosionSmall");
			if (!string.IsNullOrEmpty(soundEffectToPlay))
			{
				var volume = 0.4f + 0.6f * (i / 9.0f);
				var pitch = 0.8f + 0.4f * (i / 9.0f);
				Audio.PlaySound3DAtVector3AndForget(soundEffectToPlay, transform.position, volume, pitch);
			}

			var trf = effectsPool.Spawn(recurringPrefab, transform.position, transform.rotation * recurringPrefab.rotation);
			effectsPool.Despawn(trf, 4.0f);

			// Increase the rate at which explosion occurs
			var t = Mathf.Lerp(0.3f, 0.05f, i / 9.0f);
			var nextT = Time.time + t;


			while (Time.time < nextT)
			{
				// While waiting, the plane rolls at 720 degrees per second against the sign of its
				// bank, but only when it is off the ground.
				float rollDirection = Mathf.Sign(smoothedBank);

				// Let player roll out of control
				if (!IsOnGround())
				{
					SetDeathRoll(GetDeathRoll() - rollDirection * Time.deltaTime * 720f);
					UpdateRoll();
				}

				yield return null;

				if (!m_isPlayingDeathAnimation)
				{
					SetDeathRoll(0f);
					UpdateRoll();
					yield break;
				}
			}
		}

		if (!m_isPlayingDeathAnimation)
		{
			SetDeathRoll(0f);
			UpdateRoll();
			yield break;
		}

		// Stop playing Death Animation
		m_isPlayingDeathAnimation = false;
		// Finished is set before the death guns fire, so IsReadyForDeath is true for the local
		// plane from here on.
		m_hasFinishedDeathAnimation = true;

		//Last frame of explosion
		if (isLocalPlayerPlane)
		{
			// Death guns are synced just before firing, so the mask built for GunGroup.Death
			// covers the current mounts.
			SyncDeathGun();
			var fireAction = CreateFireActionForGunGroup(GunGroup.Death);
			executeFireAction(fireAction, true);
			Camera.main.GetComponent<CameraScript>().Shake(5f, 0f);
		}
	}

	/// <summary>
	/// Adds the plane's maneuver-slot guns under the fixed owner "maneuver"; if there are none, the
	/// group stays as the base sync left it.
	/// </summary>
	protected override void SyncManeuverGuns()
	{
		base.SyncManeuverGuns();

		var newConfigs = GatherGunsFrom(null, EquipmentSlot.ManeuverGun, GetPlaneLevel());
		//double check that plane has maneuver gun...
		if (newConfigs.Count > 0)
		{
			EquipGun(GunGroup.Maneuver, newConfigs, GunOwnerId.Create("maneuver"));
			UpdateDirtyFireActions();
		}
	}

	/// <summary>
	/// Equips guns gathered from the pilot under owner "skills" and lets the pilot refresh its
	/// instant mount infos; an empty result leaves the group untouched.
	/// </summary>
	protected override void SyncSkillGuns()
	{
		base.SyncSkillGuns();

		var newConfigs = GatherGunsForSkills();

		if(newConfigs.Count > 0)
		{
			EquipGun(GunGroup.Skills, newConfigs, GunOwnerId.Create("skills"));
			UpdateDirtyFireActions();

		    var pilot = GetPilot();
		    if (pilot != null)
		    {
		        pilot.UpdateInstantGunMountInfosIfDirty(this);
		    }
		}
	}

	/// <summary>
	/// Equips death-slot guns if the slot yields any. Otherwise it falls back to the unit config's
	/// deathGuns, and when there are none it replaces the group with an empty list.
	/// </summary>
	private void SyncDeathGun()
	{
		var owner = GunOwnerId.Create("death");
		var newConfigs = GatherGunsFrom(null, EquipmentSlot.DeathGun, GetPlaneLevel());
		//double check that plane has death gun...
		if (newConfigs.Count > 0)
		{
			EquipGun(GunGroup.Death, newConfigs, owner);
		}
		else
		{
			cachedGunMountInfos.Clear();
			if (unitConfig.deathGuns != null && unitConfig.deathGuns.Length > 0)
			{
				for (int i = 0; i < unitConfig.deathGuns.Length; ++i)
				{
					var gi = GunMountInfo.Get(this, unitConfig.deathGuns[i], SBConfig.Instance, GunGroup.Death);
					cachedGunMountInfos.Add(gi);
				}
			}
			ReplaceGroup(owner, GunGroup.Death, cachedGunMountInfos);
		}
	}

	/// <summary>
	/// A destroy kill with visible art spawns a pilot effect offset by -2 on z, which despawns
	/// after 20 s; then the base kill runs.
	/// </summary>
	public override void Kill(KillInfo killInfo)
	{
		if (killInfo.reasonIsDestroyed() && DoesShowArt())
		{
			var effectsPool = PoolManager.Pools["PFX"];
			var recurringPrefab = effectsPool.prefabs["Pilot_01"];
			var trf = effectsPool.Spawn(recurringPrefab, transform.position + new Vector3(0, 0, -2f), transform.rotation);
			effectsPool.Despawn(trf, 20f);
		}
		base.Kill(killInfo);
	}

	/// <summary>
	/// Do not call this Externally!!! This is done in InventoryItem.ApplyModifiersTo on the server side;
	/// Must iterate inventory to fix currentHP/E, like halved HP bar bug
	/// </summary>
	public void StatChangeSideEffects(InventoryItem item, float priorMaxHitPoints, float priorMaxEnergyPoints)
	{
		// Keeps current hit points and energy at the same fraction of their new maximums; for
		// example, 50 of 100 becomes 100 of 200.
		var hpChangeRatio = 1f * _currentHitPoints / priorMaxHitPoints;
		_currentHitPoints = hpChangeRatio * maxHitPoints;
		var epChangeRatio = 1f * _currentEnergyPoints / priorMaxEnergyPoints;
		_currentEnergyPoints = epChangeRatio * maxEnergyPoints;
		var inventory = GetInventory();
		// Only an item that is currently equipped has its guns equipped again.
		if (item != null && inventory != null && inventory.Equipped.ContainsValue(item))
		{
			TryEquipGun(item.slot, item, GetPlaneLevel());
		}

		if (PlayerHud.Instance != null)
		{
			PlayerHud.Instance.SyncUGUI();
		}
	}

	/// <summary>
	/// Rebuilds every visible slot's gun group from the equipped items. Slots that yield guns are
	/// equipped under the item's id, and the others are cleared. Fire actions are rebuilt once at
	/// the end, and only if something changed.
	/// </summary>
	public void SyncInventory()
	{
		Jot.Msg("inv", "SyncInventory", GetInventory());

		var inventory = GetInventory();
		if (inventory == null) return;
		var equipped = inventory.Equipped;
		for (int i = 0; i < InventoryDisplay.VISIBLE_SLOT_COUNT; ++i)
		{
			// This will never be null since its under the visible slot count
			var slot = InventoryDisplay.GetSlotFromIndex(i).Value;

			InventoryItem item = equipped.GetDefault(slot, null);
			var gunConfigs = GatherGunsFrom(item, slot, GetPlaneLevel());

			var group = GetGroupFromEquipmentSlot(slot);
			if (gunConfigs.Count > 0)
			{
				// A slot that yields guns but has no item cannot supply an owner id, so that case
				// is logged and the group is cleared.
				if (item != null)
				{
					EquipGun(group, gunConfigs, GunOwnerId.Create(item.id));
				}
				else
				{
					Jot.Error("Equipped contains a null item at slot", slot, "so we just clean the whole slot");
					ClearGroup(group);
				}
			}
			else
			{
				ClearGroup(group);
			}

		}
		UpdateDirtyFireActions();
	}

	/// <summary>
	/// Collects the gun configs for an item and slot at the given plane level into the shared
	/// static list and returns that list. The next call overwrites it, so callers must use the
	/// result right away.
	/// </summary>
	private IList<GunMountConfig> GatherGunsFrom(InventoryItem item, EquipmentSlot slot, int planeLevel)
	{
		cachedActions.Clear();
		IActionableConfigHelpers.GetActionsForSlot(item, slot, playerClass, ref cachedActions, true, planeLevel, CurrentState);
		cachedGunConfigs.Clear();
		IActionableConfigHelpers.GatherGuns(cachedActions, ref cachedGunConfigs);

		return cachedGunConfigs;
	}

	/// <summary>
	/// Puts the pilot's skill guns into the same shared list; the list is empty when there is no
	/// pilot.
	/// </summary>
	private IList<GunMountConfig> GatherGunsForSkills()
	{
		cachedGunConfigs.Clear();
		cachedGunConfigs.Clear();
		var pilot = GetPilot();
		if(pilot != null)
		{
		    pilot.GatherGuns(ref cachedGunConfigs);
		}

		return cachedGunConfigs;
	}

	/// <summary>
	/// Equips guns for one changed slot and blocks attacks for the longer of the group's longest
	/// remaining reload and the global equip delay. For example, reloads of 0.4 s and 1.5 s with a
	/// 0.5 s global delay block attacks for 1.5 s.
	/// </summary>
	private void TryEquipGun(EquipmentSlot slot, InventoryItem item, int planeLevel)
	{
		var gunConfigs = GatherGunsFrom(item, slot, planeLevel);

		var mounts = GetGunMounts();
		var group = GetGroupFromEquipmentSlot(slot);
		if (gunConfigs.Count > 0)
		{
			// We are changing a gun set so invalidate the current order by magnitude
			// Coalesce the currently firing gun groups delay
			float maneuverDelay = 0f;

			// Reload times are read before EquipGun replaces the mounts, since afterwards only the
			// new guns remain.
			for (var i = 0; i < mounts.Count; ++i)
			{
				var mount = mounts[i];

				if (mount.group != group)
				{
					continue;
				}

				maneuverDelay = Mathf.Max(maneuverDelay, mount.TimeTillReload());
			}

			EquipGun(group, gunConfigs, GunOwnerId.Create(item.id));
			UpdateDirtyFireActions();
			SetDisableAttackForDuration( Mathf.Max(maneuverDelay, SBConfig.Instance.GetGlobalConfig().disableAttackOnEquipDuration) );
		}
	}

	/// <summary>
	/// Wraps each config in a GunMountInfo for this unit and group, in the shared static list, and
	/// hands them to ReplaceGroup.
	/// </summary>
	private void EquipGun(GunGroup group, IList<GunMountConfig> newGuns, GunOwnerId owner)
	{
		SBConfig sbconf = SBConfig.Instance;

		cachedGunMountInfos.Clear();
		for (int i = 0; i < newGuns.Count; ++i)
		{
			var gi = GunMountInfo.Get(this, newGuns[i], sbconf, group);
			cachedGunMountInfos.Add(gi);
		}
		ReplaceGroup(owner, group, cachedGunMountInfos);

		if (group == GunGroup.Main)
		{
			// Skills sync to main, re-sync skills when we change the main mount
			SetupGunSync(GunGroup.Skills);
		}
	}

	/// <summary>
	/// Removes every mount of a group. When the previous owner is valid, it saves each mount's ammo
	/// under (previous owner, gun hash); then it forgets the owner and marks fire actions dirty.
	/// </summary>
	private void ClearGroup(GunGroup group)
	{
		var prevOwner = m_currentMountedOwners.GetDefault(group, GunOwnerId.None);
		var mounts = GetGunMounts();

		for (var i = 0; i < mounts.Count; ++i)
		{
			var mount = mounts[i];

			if (mount.group != group) continue;

			GunSignalCleanup(mount);

			if(mount != null && prevOwner.IsValid)
			{
				var key = Tuple.Create(prevOwner, mount.GetGunInfo().hash);
				m_ammoCache[key] = mount.CreateCache();
			}

			// Mounts are only marked here and are removed together afterwards, so index i keeps
			// pointing at the same mount throughout the loop.
			ClearGunMountAtIndex(i);
		}

		RemoveClearedGunMounts();
		m_currentMountedOwners.Remove(group);
		isFireActionsDirty = true;
	}

	/// <summary>
	/// Clears the group, records the new owner and mount names, and turns each mount's signal off
	/// and back on if its check passes. It then adds the mounts, sets up syncing, and finally
	/// applies any saved ammo for this owner and gun.
	/// </summary>
	private void ReplaceGroup(GunOwnerId owner, GunGroup group, IList<GunMountInfo> newMounts)
	{
		ClearGroup(group);
		m_currentMountedOwners[group] = owner;

		List<string> newGroup;
		if (m_gunGroups.TryGetValue(group, out newGroup))
		{
			newGroup.Clear();
		}
		else
		{
			newGroup = new List<string>(newMounts.Count);
		}

		// Primary gun needs to reset ammo when swapping
		if (group == GunGroup.Main)
		{
			for (var i = 0; i < newMounts.Count; ++i)
			{
				// Refill newMounts
				newMounts[i].MaybeReload();
			}
			// Replacing Main needs at least one mount; the callers shown equip Main only from
			// non-empty lists. The reload-detection baseline is taken from the refilled ammo.
			m_previousMainAmmo = newMounts[0].CurrentAmmo();
		}

		for (var i = 0; i < newMounts.Count; ++i)
		{
			var gunInfo = newMounts[i];
			newGroup.Add(gunInfo.mountName);

			GunSignalOff(gunInfo);

			if (gunInfo.CheckSignal())
			{
				GunSignalOn(gunInfo);
			}
			AddGunMount(gunInfo);
		}
		m_gunGroups[group] = newGroup;

		SetupGunSync(group);

		// Saved caches are applied last, after the Main refill and after syncing is set up.
		for (var i = 0; i < newMounts.Count; ++i)
		{
			var gunInfo = newMounts[i];
			var key = Tuple.Create(owner, gunInfo.GetGunInfo().hash);
			GunMountInfo.Cache cache;
			if (m_ammoCache.TryGetValue(key, out cache))
			{
				gunInfo.ApplyCache(cache);
			}
		}

		isFireActionsDirty = true;
	}

	/// <summary>
	/// Rebuilds fire actions at most once per batch of group changes.
	/// </summary>
	private void UpdateDirtyFireActions()
	{
		if (isFireActionsDirty)
		{
			UpdateFireActions();
			isFireActionsDirty = false;
		}
	}

	/// <summary>
	/// Pushes one fire mask per gun group to a PlayerUnitController; other controller types get
	/// none.
	/// </summary>
	private void UpdateFireActions()
	{
		var controller = getController() as PlayerUnitController;
		if (controller == null) return;

		for (int i = 0; i < GunMountInfo.gunGroupCount; ++i)
		{
			GunGroup gunGroup = (GunGroup)i;
			controller.SetFireAction(gunGroup, CreateFireActionForGunGroup(gunGroup));
		}
	}

	/// <summary>
	/// Builds a bitmask with bit i set for each mount index i in the group; for example, mounts of
	/// the group at indices 0 and 2 give binary 101, which is 5. Skills always get 0.
	/// </summary>
	private uint CreateFireActionForGunGroup(GunGroup group)
	{
		if(group == GunGroup.Skills)
		{
			return 0;
		}

		uint fireAction = 0;
		var mounts = GetGunMounts();
		for (var i = 0; i < mounts.Count; ++i)
		{
			var gun = mounts[i];

			if (gun.group != group)
			{
				continue;
			}

			// Bit positions are mount indices, so a mask matches only the mount order it was built
			// from.
			fireAction |= (uint)1 << i;
		}

		return fireAction;
	}

	/// <summary>
	/// Full rebuild in this order: clear all groups, equip from the inventory, then death guns,
	/// then skill guns. Skills come after the Main gun they may sync to.
	/// </summary>
	protected override void SetupGunMounts(UnitConfig config, SBConfig configInstance)
	{
		ClearGunGroups();
		SyncInventory();
		SyncDeathGun();
		SyncSkillGuns();
	}

	/// <summary>
	/// Links each mount of the group that names a syncTo target to that target. "_main_" means the
	/// first Main mount; any other name means another mount with that mountName, and the last match
	/// wins. Missing targets are logged and skipped.
	/// </summary>
	private void SetupGunSync(GunGroup syncGroup)
	{
		var mounts = GetGunMounts();
		for (var i = 0; i < mounts.Count; ++i)
		{
			var mount = mounts[i];

			if (mount.group != syncGroup)
			{
				continue;
			}

			var syncToName = mount.syncTo;
			if (string.IsNullOrEmpty(syncToName))
			{
				continue;
			}

			if (syncToName == "_main_")
			{
				var gi = GetFirstGunOfGroup(GunGroup.Main);
				if (gi != null)
				{
					gi.AddSyncedMount(mount);
				}
				else
				{
					Jot.Error("No main gun for", mount.mountName);
				}
			}
			else
			{
				var syncToIndex = -1;
				for(var j = 0; j < mounts.Count; ++j)
				{
					// A mount never syncs to itself, even if it carries the same name.
					if (j == i) continue;

					if(mounts[j].mountName == syncToName)
					{
						syncToIndex = j;
					}
				}

				if (syncToIndex < 0)
				{
					Jot.Error("Not able to find mount to sync to", syncToName, "from", mount);
				}
				else
				{					
					var syncMount = mounts[syncToIndex];
					syncMount.AddSyncedMount(mount);
				}
			}
		}
	}


	/// <summary>
	/// Forces the signal only on the local plane, and only for Main-group mounts while the equipped
	/// main gun item is tagged "shotgun".
	/// </summary>
	protected override bool DoesForceSignal(GunMountInfo gi)
	{
		if (!isLocalPlayerPlane) return false;
		if (gi == null) return false;

		var userPlayerInventory = GetInventory();
		var equippedItems = userPlayerInventory != null ? userPlayerInventory.Equipped : null;
		if (userPlayerInventory != null && equippedItems != null && equippedItems.ContainsKey(EquipmentSlot.MainGun) && equippedItems[EquipmentSlot.MainGun] != null && equippedItems[EquipmentSlot.MainGun].tag == "shotgun")
		{
			var mainGroup = m_gunGroups.GetDefault(GunGroup.Main, null);
			if (mainGroup != null)
			{
				for (int i = 0; i < mainGroup.Count; ++i)
				{
					if (mainGroup[i] == gi.mountName)
					{

						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Drops every mount and all bookkeeping, and pushes empty fire masks at once without going
	/// through the dirty flag.
	/// </summary>
	protected void ClearGunGroups()
	{
		Jot.Out("ClearGunGroups", this, shortId, this.GetHashCode());

		ClearAllGunMounts();
		m_gunGroups.Clear();
		m_currentMountedOwners.Clear();
		UpdateFireActions();
	}

	/// <summary>
	/// Maps an equipment slot to its gun group; any slot not listed falls into Death.
	/// </summary>
	public static GunGroup GetGroupFromEquipmentSlot(EquipmentSlot equipSlot)
	{
		switch (equipSlot)
		{
			case EquipmentSlot.MainGun:
				return GunGroup.Main;
			case EquipmentSlot.SecondaryAttack:
				return GunGroup.Secondary;
			case EquipmentSlot.Armor:
				return GunGroup.Armor;
			case EquipmentSlot.Engine:
				return GunGroup.Engine;
			case EquipmentSlot.DeathGun:
				return GunGroup.Death;
			case EquipmentSlot.ManeuverGun:
				return GunGroup.Maneuver;
			default:
				// A lot of legacy configs exist due to old exports for item-inventory-is-sitting-next-to-me.
				return GunGroup.Death;
		}
	}

	/// <summary>
	/// Client-only. When the effect id matches the maneuverBash instant effect, it starts the Bash
	/// loop sound for the bash maneuver's secondsToVelocity1, after which FrameUpdate stops it.
	/// Nothing happens when rendering is off or the autopilot runs headless.
	/// </summary>
	public void PlayFX(short fxID)
	{
		gameBase.AssertClient();
		if (!GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless) return;
		if (fxID == (SBConfig.Instance.instantEffects.byName.GetDefault(ManeuverBash, null).ID))
		{
			loopingStateSFX = Audio.PlaySound3DAtTransform("Bash Loop", transform);
			var maneuverBash = GetManeuverConfig("bash");
			loopingStateSFXEndTime = Time.time + maneuverBash.secondsToVelocity1;
		}
	}



	/// <summary>
	/// Energy is recorded and restored along with the base replay state; during playback
	/// OnReplayShow runs after the restore.
	/// </summary>
	public override void UpdateReplayBuffer(Replays.IReplayBuffer buff, bool isRecording)
	{
		base.UpdateReplayBuffer(buff, isRecording);
		buff.Update(ref _currentEnergyPoints);
		if (!isRecording)
		{
			OnReplayShow();
		}

	}

	public override void EarlyFixedUpdate(float elapsed)
	{
		base.EarlyFixedUpdate(elapsed);
	}

	#region delegate initialization
	/// <summary>
	/// Instant-effect name that PlayFX compares incoming effect ids against.
	/// </summary>
	private const string ManeuverBash = "maneuverBash";

	#region helper class

	/// <summary>
	/// Compares states by value and hashes each one to its integer value; every delegate table is
	/// built with it.
	/// </summary>
	class StatesComparer : IEqualityComparer<UnitScript.States>
	{
		public bool Equals(UnitScript.States a, UnitScript.States b)
		{
			return a == b;
		}

		public int GetHashCode(UnitScript.States obj)
		{
			return (int)obj;
		}
	}
	#endregion

	/// <summary>
	/// True for classes whose default movement is "Taxi" and for any plane in a nexus; it selects
	/// the taxi maneuver config and the taxi speed handling.
	/// </summary>
	private bool isTaxiing  //In NEXUS or taxi
	{
		get
		{
			return playerClass.defaultMovement == "Taxi" || inNexus;
		}
	}

	/// <summary>
	/// Servers and mirrors ask the GameServer whether it is a nexus; clients check the role of the
	/// server they are connected to.
	/// </summary>
	private bool inNexus
	{
		get
		{
			if (IsMirror || IsServer)
			{
				return ((GameServer)gameBase).IsNexus;
			}
			else
			{
				return GameClient.Instance.ConnectedServerRole == ServerRole.Nexus;
			}
		}
	}

	// Initialize the maneuvers
	void CreateManeuversDelegates()
	{
		// default state
		setupPlayerDefaultState();
		// flat180 maneuver
		setupFlat180();
		// pin360 maneuver
		setupPin360();
		// himmelman maneuver
		setupHimmelman();
		// siege maneuver
		setupSiege();
		// invincible dash maneuver
		setupInvincibleDash();
		// barrel roll maneuver
		setupBarrelRoll();
		//shortshield maneuver
		setupShortShield();
		//flak
		setupFlak();
		// warp
		setupWarpForward();
		// Warp To Insult (Aim)
		setupWarpToAim();
		//stopnspin maneuver
		setupStopNSpin();
		//Tank
		setupTank();
		//Strafe
		setupStrafe();
		//Reverse
		setupReverse();
		//Bash
		setupBash();
		//Dash Front
		setupDash();
		//Dash Back
		setupDashBack();
		//Dock
		setupDock();
		//Chilling
		setupChilling();
		//Slow
		setupSlow();
		//TurretTeleport
		setupTurretTeleport();
	}

	/// <summary>
	/// Registers the Default entries that every other state falls back to. Both configs are fetched
	/// once, when the delegates are built, and captured by the lambdas.
	/// </summary>
	private void setupPlayerDefaultState()
	{
		var configDefault = GetManeuverConfig("default");
		var configTaxi = GetManeuverConfig("taxi");
		canUseActionsDelegates.Add(States.Default, (elapsed) => true);

		// The turn rate accelerates in two stages toward rudder times maxTurnRate. For example,
		// maxTurnRate 180, turnRate2AsPercentOfMax 0.5, secondsToTurnRate1 0.25 and
		// secondsToTurnRate2 0.5 give 360 deg/s² below half the maximum and 180 deg/s² above it.
		rotationDelegates.Add(States.Default, (elapsed) =>
		{
			// Only grab the maxTurnRate once
			var config = isTaxiing ? configTaxi : configDefault;
			var maxTurnRate = GetCurrentMaxTurnRate();
			var turnRate1 = maxTurnRate * config.turnRate2AsPercentOfMax / config.secondsToTurnRate1;
			var turnRate2 = maxTurnRate * (1f - config.turnRate2AsPercentOfMax) / config.secondsToTurnRate2;
			var turnRateS = maxTurnRate / config.secondsToNeutralFromTurnRate2;

			// With no rudder, the rate drifts to zero at maxTurnRate /
			// secondsToNeutralFromTurnRate2; for example, 180 / 0.2 gives 900 deg/s².
			if (_getRudder() == 0)
			{
				// Drift out to 0
				currentTurnRate = Mathf.MoveTowards(currentTurnRate, 0, turnRateS * elapsed);
			}
			else
			{
				var acceleration = turnRate1;

				if (Mathf.Abs(currentTurnRate / maxTurnRate) >= config.turnRate2AsPercentOfMax)
				{
					acceleration = turnRate2;    // Past the threshold we accelerate to the second level
				}

				// Above the maximum, the fastest of the three rates pulls the turn rate back.
				if (Mathf.Abs(currentTurnRate / maxTurnRate) > 1f)
				{
					acceleration = Mathf.Max(turnRate1, Mathf.Max(turnRate2, turnRateS));
				}

				// Bring back to 0 when rudder has changed direction
				// or to max opposite
				if (_getRudder() * currentTurnRate < 0)
				{
					acceleration = Mathf.Max(acceleration, turnRateS);
				}

				// Setting the targetedTurnRate directly for now. Smoothing of the target turnRates is handled by acceleration^.
				var targetTurnRate = _getRudder() * maxTurnRate;

				currentTurnRate = Mathf.MoveTowards(currentTurnRate, targetTurnRate, acceleration * elapsed);
			}

			// Rotation advances by the new turn rate and is normalized through
			// Utils.normalizeAngle.
			return Utils.normalizeAngle(currentRotation + currentTurnRate * elapsed);
		});

		// Direct moves head for the controller's target and snap onto it when it is closer than
		// one step. Otherwise the unit flies along its up vector at speed times throttle.
		translationDelegates.Add(States.Default, (elapsed) =>
		{
			if (getController().isDirectMoving())
			{
				var targetPos = getController().directTargetPos;
				var moveSpeed = getUnitSpeed() * _getThrottle();
				var positionDifference = targetPos - transform.position;
				var distToMove = moveSpeed * elapsed;

				if (positionDifference.sqrMagnitude < distToMove * distToMove)
				{
					return positionDifference;
				}
				return positionDifference.normalized * distToMove;
			}
			else
			{
				return getUnitSpeed() * _getThrottle() * elapsed * transform.up;
			}
		});

		minThrottleDelegates.Add(States.Default, (elapsed) =>
		{
			return 0f;
		});

		// Returns the speed factor eased with SmoothDamp. Taxiing moves toward the superspeed (2
		// in a nexus) when going forward and toward 0 otherwise; flying moves toward
		// superspeedFactor while SuperSpeedActive and back toward 1 otherwise.
		speedDelegates.Add(States.Default, (elapsed) =>
		{
			var config = isTaxiing ? configTaxi : configDefault;
			// This is probably redundant to set bank to 0, already handled in FixedUpdateInput
			if (isTaxiing)
			{
				SetManeuverRoll(0);

				var taxiTargetVelocity = GetSpeedFactor();
				var taxiSuperspeed = inNexus ? 2f : superspeedFactor;
				var taxiProceed = getController().WantsToGoForward();
				if (taxiProceed)
				{
					taxiTargetVelocity = Mathf.SmoothDamp(taxiTargetVelocity, taxiSuperspeed, ref speedAcceleration, config.secondsToVelocity1 / 1.8f, float.PositiveInfinity, elapsed);
				}
				else
				{
					taxiTargetVelocity = Mathf.SmoothDamp(taxiTargetVelocity, 0f, ref speedAcceleration, config.secondsToNormalVelocityFromVelocity2 / 2f, float.PositiveInfinity, elapsed);
				}


				return taxiTargetVelocity;
			}
			else
			{
				var targetVelocity = GetSpeedFactor();
				var superSpeed = superspeedFactor;
				float baseSpeed = 1.0f;
				float minimumSpeed = 1.0f;

				if (SuperSpeedActive)
				{
					// Beyond secondSuperSpeed the climb uses secondsToVelocity2, and below it
					// secondsToVelocity1; for example, superspeed 2 with
					// velocity2AsPercentOfMaxChange 0.8 puts the switch point at 1.8.
					var secondSuperSpeed = minimumSpeed + config.velocity2AsPercentOfMaxChange * (superSpeed - minimumSpeed);

					//if we're starting the super speed maneuver or we've dropped below secondSuperSpeed
					if (Mathf.Abs(minimumSpeed - targetVelocity) > Mathf.Abs(minimumSpeed - secondSuperSpeed))
					{
						targetVelocity = Mathf.SmoothDamp(targetVelocity, superSpeed, ref speedAcceleration, config.secondsToVelocity2 / 1.8f, float.PositiveInfinity, elapsed);
					}
					else
					{
						targetVelocity = Mathf.SmoothDamp(targetVelocity, superSpeed, ref speedAcceleration, config.secondsToVelocity1 / 1.8f, float.PositiveInfinity, elapsed);
					}
				}
				else
				{
					targetVelocity = Mathf.SmoothDamp(targetVelocity, baseSpeed, ref speedAcceleration, config.secondsToNormalVelocityFromVelocity2 / 2f, float.PositiveInfinity, elapsed);
				}

				return targetVelocity;
			}
		});

		// Default firing uses doubleableFireDelegate; Pin360 overrides it with
		// specialFireOnlyDelegate.
		fireDelegates.Add(States.Default, doubleableFireDelegate);
	}

	/// <summary>
	/// Himmelman: _1 records the turn direction from the last nonzero rudder and slows down. At
	/// target1Speed, _2 turns at the maneuver's turnRate until it passes ManeuverTargetAngle, snaps
	/// to that angle and levels the roll. _3 accelerates back to 1 and returns to default. While
	/// slowing, speed never drops below target2Speed.
	/// </summary>
	private void setupHimmelman()
	{
		rotationDelegates.Add(States.Himmelman_1, (elapsed) =>
		{
			maneuverDirection = Mathf.Sign(_lastNonzeroRudderCommand);
			return currentRotation;
		});

		rotationDelegates.Add(States.Himmelman_2, (elapsed) =>
		{
			var newRotation = Utils.normalizeAngle(currentRotation + maneuverDirection * CurrentManeuver.turnRate * elapsed);

			// Goal rotation
			if ((maneuverDirection > 0 && Utils.aClockwiseFromB(newRotation, ManeuverTargetAngle)) || (maneuverDirection < 0 && !Utils.aClockwiseFromB(newRotation, ManeuverTargetAngle)))
			{
				// Crossing the target in the turn direction ends the turn exactly on the target
				// angle.
				newRotation = ManeuverTargetAngle;
				SetManeuverRoll(0);
				SetNextSubstate(States.Himmelman_3);
			}

			return newRotation;
		});

		speedDelegates.Add(States.Himmelman_1, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();

			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, CurrentManeuver.target2Speed);

			if (returnSpeed <= CurrentManeuver.target1Speed)
			{
				SetNextSubstate(States.Himmelman_2);
			}

			return returnSpeed;
		});

		speedDelegates.Add(States.Himmelman_2, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, CurrentManeuver.target2Speed);

			return returnSpeed;
		});

		speedDelegates.Add(States.Himmelman_3, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Min(returnSpeed + CurrentManeuver.acceleration * elapsed, 1.0f);

			// Min caps the speed at exactly 1.0, so this equality test is what ends the maneuver.
			if (returnSpeed == 1.0f)
			{
				ReturnToDefaultState();
			}

			return returnSpeed;
		});

		translationDelegates.Add(States.Himmelman_1, (elapsed) =>
		{
			// The heading at entry is stored so _2 keeps flying along it while the nose turns.
			fixedManeuverVector = transform.up;
			return getUnitSpeed() * elapsed * fixedManeuverVector;
		});

		translationDelegates.Add(States.Himmelman_2, (elapsed) =>
		{
			return getUnitSpeed() * elapsed * fixedManeuverVector;
		});
	}

	/// <summary>
	/// Pin360: _1 picks the direction from the rudder sign (positive unless the rudder is
	/// negative), resets the turn total, and slows to target1Speed while keeping the entry heading.
	/// _2 spins a full 360 degrees, drifting along that heading and firing as it goes. Only special
	/// fire is allowed in both substates.
	/// </summary>
	private void setupPin360()
	{
		rotationDelegates.Add(States.Pin360_1, (elapsed) =>
		{
			maneuverDirection = 1.0f;
			totalManeuverRotation = 0.0f;

			if (_getRudder() < 0)
			{
				maneuverDirection = -1f;
			}

			return currentRotation;
		});

		translationDelegates.Add(States.Pin360_1, (elapsed) =>
		{
			fixedManeuverVector = transform.up;
			return getUnitSpeed() * elapsed * fixedManeuverVector;
		});

		speedDelegates.Add(States.Pin360_1, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();

			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, CurrentManeuver.target2Speed);

			if (returnSpeed <= CurrentManeuver.target1Speed)
			{
				SetNextSubstate(States.Pin360_2);
			}
			return returnSpeed;
		});

		fireDelegates.Add(States.Pin360_1, specialFireOnlyDelegate);

		translationDelegates.Add(States.Pin360_2, (elapsed) =>
		{
			return getUnitSpeed() * elapsed * fixedManeuverVector;
		});

		rotationDelegates.Add(States.Pin360_2, (elapsed) =>
		{
			var oldTotalManeuverRotation = totalManeuverRotation;
			var maneuverChange = maneuverDirection * CurrentManeuver.turnRate * elapsed;
			totalManeuverRotation += maneuverChange;
			var newRotation = Utils.normalizeAngle(currentRotation + maneuverChange);

			// Goal rotation
			if (System.Math.Abs(totalManeuverRotation) >= 360)
			{
				// Once the total reaches 360, the rotation is set to ManeuverTargetAngle and the
				// maneuver ends; the shot check below still runs in this step.
				newRotation = ManeuverTargetAngle;
				ReturnToDefaultState();
			}

			// Fire every time we're another 360/numBullets -1 degrees around.
			var angleBetweenShots = 360f / (CurrentManeuver.numBullets - 1);
			// account for first shot (the funny -1)
			if (Mathf.Ceil(Mathf.Abs(totalManeuverRotation / angleBetweenShots)) > Mathf.Ceil(Mathf.Abs(oldTotalManeuverRotation / angleBetweenShots)))
			{
				// Fires with a fixed mask value and free fire set, without going through the fire
				// delegates.
				executeFireAction(255, true);
			}
			return newRotation;
		});

		fireDelegates.Add(States.Pin360_2, specialFireOnlyDelegate);
	}

	/// <summary>
	/// Flat180: holds heading while slowing to target1Speed, then turns clockwise at turnRate until
	/// it passes ManeuverTargetAngle and snaps to it. It then accelerates back to 1 and returns to
	/// default, moving by the Default translation throughout.
	/// </summary>
	private void setupFlat180()
	{

		rotationDelegates.Add(States.Flat180_1, (elapsed) =>
		{
			return currentRotation;
		});

		rotationDelegates.Add(States.Flat180_2, (elapsed) =>
		{
			var maneuverChange = CurrentManeuver.turnRate * elapsed;
			var newRotation = Utils.normalizeAngle(currentRotation + maneuverChange);

			// Goal rotation
			if (Utils.aClockwiseFromB(newRotation, ManeuverTargetAngle))
			{
				newRotation = ManeuverTargetAngle;
				SetNextSubstate(States.Flat180_3);
			}

			return newRotation;
		});

		speedDelegates.Add(States.Flat180_1, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();

			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, CurrentManeuver.target2Speed);

			if (returnSpeed <= CurrentManeuver.target1Speed)
			{
				SetNextSubstate(States.Flat180_2);
			}
			return returnSpeed;
		});

		speedDelegates.Add(States.Flat180_2, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();

			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, CurrentManeuver.target2Speed);

			return returnSpeed;
		});

		speedDelegates.Add(States.Flat180_3, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Min(returnSpeed + CurrentManeuver.acceleration * elapsed, 1.0f);

			if (returnSpeed == 1.0f)
			{
				ReturnToDefaultState();
			}

			return returnSpeed;
		});
	}

	/// <summary>
	/// Siege: the unit stands still (speed 0) throughout. The intro animation lasts duration, the
	/// siege drains energy until it runs out, the outro animation lasts duration2, and the outro
	/// returns to default at speed 1. Actions are blocked during both animations.
	/// </summary>
	private void setupSiege()
	{
		speedDelegates.Add(States.Siege_Intro, (elapsed) =>
		{
			totalManeuverTime = 0f;
			SetNextSubstate(States.Siege_Intro_Anim);

			return 0f;
		});

		canUseActionsDelegates.Add(States.Siege_Intro_Anim, (elapsed) => false);

		speedDelegates.Add(States.Siege_Intro_Anim, (elapsed) =>
		  {
			  totalManeuverTime += elapsed;
			  if (totalManeuverTime >= CurrentManeuver.duration)
			  {
				  SetNextSubstate(States.Siege);
				  totalManeuverTime = 0f;
			  }

			  return 0f;
		  });

		speedDelegates.Add(States.Siege, (elapsed) =>
		{
			// Energy drains at energySustained per second times both cost modifiers; for example,
			// 10 per second from 100 energy lasts 10 s.
			_currentEnergyPoints = _currentEnergyPoints - CurrentManeuver.energySustained * elapsed * energyCostMod * maneuverEnergyCostMod;
			if (_currentEnergyPoints <= 0)
			{
				SetNextSubstate(States.Siege_Outro_Anim);
			}

			return 0f;
		});

		canUseActionsDelegates.Add(States.Siege_Outro_Anim, (elapsed) => false);

		// this state is a dummy state for animation only
		speedDelegates.Add(States.Siege_Outro_Anim, (elapsed) =>
		   {
			   totalManeuverTime += elapsed;
			   if (totalManeuverTime >= CurrentManeuver.duration2)
			   {
				   SetNextSubstate(States.Siege_Outro);
				   totalManeuverTime = 0f;
			   }

			   return 0f;
		   });

		speedDelegates.Add(States.Siege_Outro, (elapsed) =>
		    {
		        ReturnToDefaultState();

		        return 1f;
		    });
	}

	/// <summary>
	/// Invincible dash: the unit is made safe for secondsToVelocity1 seconds and holds target1Speed
	/// for that long with heading locked and full minimum throttle. It then slows to 1 and returns
	/// to default.
	/// </summary>
	private void setupInvincibleDash()
	{
		speedDelegates.Add(States.InvincibleDash_Intro, (elapsed) =>
		{
			totalManeuverTime = 0f;
			SetNextSubstate(States.InvincibleDash);
			makeSafeForTime(CurrentManeuver.secondsToVelocity1, "invincible dash");

			return CurrentManeuver.target1Speed;
		});

		minThrottleDelegates.Add(States.InvincibleDash_Intro, (elapsed) => 1f);

		rotationDelegates.Add(States.InvincibleDash_Intro, (elapsed) =>
		{
			return this.currentRotation;
		});

		speedDelegates.Add(States.InvincibleDash, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime > CurrentManeuver.secondsToVelocity1)
			{
				SetNextSubstate(States.InvincibleDash_Outro);
			}

			return CurrentManeuver.target1Speed;
		});

		minThrottleDelegates.Add(States.InvincibleDash, (elapsed) => 1f);

		rotationDelegates.Add(States.InvincibleDash, (elapsed) =>
		{
			return this.currentRotation;
		});

		speedDelegates.Add(States.InvincibleDash_Outro, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();

			// Max floors the speed at 1.0, so the test below passes only once the slowdown reaches
			// 1.
			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, 1.0f);
			if (returnSpeed <= 1.0f)
			{
				returnSpeed = 1.0f;
				ReturnToDefaultState();
			}
			return returnSpeed;
		});

		minThrottleDelegates.Add(States.InvincibleDash_Outro, (elapsed) => 1f);
	}

	/// <summary>
	/// Barrel roll: the intro cancels any leftover roll tween and slows to target1Speed. The roll
	/// substate sidesteps toward the last rudder side while the art rolls from ±180 to ∓30. The
	/// outro accelerates back to 1, and the cooldown keeps Default speed for secondsToVelocity1
	/// before returning.
	/// </summary>
	private void setupBarrelRoll()
	{
		rotationDelegates.Add(States.BarrelRoll_Intro, ((elapsed) =>
		{
			// The tween started at the end of the previous roll is tagged "BarrelRoll"; killing it
			// here keeps it from fighting the new roll.
			DOTween.Kill("BarrelRoll");
			SetManeuverRoll(0);
			return currentRotation;
		}));

		speedDelegates.Add(States.BarrelRoll_Intro, ((elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, CurrentManeuver.target1Speed);

			if (returnSpeed <= CurrentManeuver.target1Speed)
			{
				totalManeuverTime = 0f;

				var minSpeedPermanent = CalculatePermanentMinSpeed();
				// x holds the roll duration, distance / (permanent minimum speed × target2Speed);
				// for example, distance 6, minimum 4 and target2Speed 0.5 give 3 s, which is also
				// the safe time.
				fixedManeuverVector = new Vector2(CurrentManeuver.distance / (minSpeedPermanent * CurrentManeuver.target2Speed), 0); // Store max time
				makeSafeForTime(fixedManeuverVector.x, "barrel roll");
				maneuverDirection = _lastNonzeroRudderCommand;

				SetNextSubstate(States.BarrelRoll_Roll);
			}

			return returnSpeed;
		}));

		rotationDelegates.Add(States.BarrelRoll_Roll, (elapsed) =>
		{
			return currentRotation;
		});

		translationDelegates.Add(States.BarrelRoll_Roll, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			var perc = Mathf.Clamp01(totalManeuverTime / fixedManeuverVector.x);
			SetManeuverRoll(maneuverDirection > 0 ? Mathf.Lerp(180f, -30, perc) : Mathf.Lerp(-180f, 30, perc));
			if (perc >= 1.0f)
			{
				// The roll ends with a 0.8 s elastic tween back to 0, tagged so the next intro can
				// kill it.
				DOTween.To(GetManeuverRoll, SetManeuverRoll, 0f, 0.8f).SetEase(Ease.OutElastic).SetId("BarrelRoll");
				SetNextSubstate(States.BarrelRoll_Outro);
			}

			// Sideways offset along transform.right, added to the Default forward translation for
			// this step.
			var barrelRollMove = minSpeed * elapsed * CurrentManeuver.target2Speed * (maneuverDirection > 0 ? 1 : -1) * this.transform.right;

			return barrelRollMove + translationDelegates[States.Default](elapsed);
		});

		rotationDelegates.Add(States.BarrelRoll_Outro, (elapsed) =>
		{
			return currentRotation;
		});

		speedDelegates.Add(States.BarrelRoll_Outro, ((elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Min(returnSpeed + CurrentManeuver.acceleration * elapsed, 1.0f);
			SetManeuverRoll(0);

			// Add some extra linear time to avoid motion of prop
			if (returnSpeed == 1.0f)
			{
				totalManeuverTime = 0f;
				SetNextSubstate(States.BarrelRoll_Cooldown);
			}
			return returnSpeed;
		}));

		speedDelegates.Add(States.BarrelRoll_Cooldown, ((elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime > CurrentManeuver.secondsToVelocity1)
			{
				ReturnToDefaultState();
			}

			return speedDelegates[States.Default](elapsed);
		}));
	}

	/// <summary>
	/// Flak: on start, non-mirror units trigger count explosions in a box ahead along the aim. The
	/// state returns to default after secondsToVelocity1, and speed is left unchanged.
	/// </summary>
	private void setupFlak()
	{
		speedDelegates.Add(States.Flak_Start, (elapsed) =>
		{
			totalManeuverTime = 0;
			SetNextSubstate(States.Flak_End);

			if (!IsMirror)
			{
				var dirVec = Quaternion.AngleAxis(currentAim - currentRotation, Vector3.back) * Vector3.up;
				// The random sequence is seeded from the unit id and the floored aim and rotation.
				var rng = Rng.Create(shortId, Mathf.FloorToInt(currentAim), Mathf.FloorToInt(currentRotation));

				var dirCross = Vector3.Cross(dirVec, Vector3.back);

				// Distances along the aim run from distance − spreadY/2 to distance + spreadY/2,
				// and sideways from −spreadX/2 to +spreadX/2; for example, distance 10 and spreadY
				// 4 give 8 to 12 ahead.
				var fowardLength = CurrentManeuver.distance - CurrentManeuver.spreadY / 2f;
				var foardLengthMax = CurrentManeuver.distance + CurrentManeuver.spreadY / 2f;
				var sideLength = -CurrentManeuver.spreadX / 2f;
				var sideLengthMax = CurrentManeuver.spreadX / 2f;

				for (var i = 0; i < CurrentManeuver.count; i++)
				{
					GameClient.Instance.TriggerLocalInstantEffect(
						"flakExplosion",
						dirVec * rng.GetNextFloat(fowardLength, foardLengthMax) +
						dirCross * rng.GetNextFloat(sideLength, sideLengthMax),
						CurrentManeuver.scale
					);
				}
			}

			return GetSpeedFactor();
		});

		speedDelegates.Add(States.Flak_End, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime >= CurrentManeuver.secondsToVelocity1)
			{
				ReturnToDefaultState();
			}

			return GetSpeedFactor();
		});
	}

	/// <summary>
	/// Short shield: non-mirrors trigger the shield effect scaled by scale times vortexSizeMod, and
	/// the state returns to default after secondsToVelocity1 without changing speed.
	/// </summary>
	private void setupShortShield()
	{
		speedDelegates.Add(States.ShortShield_Start, (elapsed) =>
		{
			totalManeuverTime = 0;
			SetNextSubstate(States.ShortShield_Protect);

			if (!IsMirror)
			{
				GameClient.Instance.TriggerLocalInstantEffect("maneuverShortShield", Vector3.zero, CurrentManeuver.scale * vortexSizeMod);
			}

			return GetSpeedFactor();
		});

		speedDelegates.Add(States.ShortShield_Protect, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime >= CurrentManeuver.secondsToVelocity1)
			{
				ReturnToDefaultState();
			}

			return GetSpeedFactor();
		});
	}

	/// <summary>
	/// Warp to aim: a one-step move of distance along the limited gun rotation, cut short at the
	/// first wall that the collider-sized circle cast hits. The returned vector becomes dp, so a
	/// warp of 2 units or more on the local plane is applied with transform.Translate.
	/// </summary>
	private void setupWarpToAim()
	{
		translationDelegates.Add(States.WarpToAim_Start, (elapsed) =>
		{

			// Opt: SmoothTime for camera to follow us during warp
			if (isLocalPlayerPlane && Camera.main != null)
			{
				var camscript = Camera.main.GetComponent<CameraScript>();
				camscript.smoothTime = 0.3f;
			}

			if (!IsMirror)
			{
				GameClient.Instance.TriggerLocalInstantEffect("maneuverWarpEnd", transform.position);
			}

			var rot = Quaternion.Euler(0, 0, -getLimitedGunRotation());
			var moveVector = ((rot * new Vector3(0, 1, 0)) * CurrentManeuver.distance);
			var numHits = Physics2D.CircleCastNonAlloc(transform.position, unitConfig.colliderRadius, moveVector, s_hits, CurrentManeuver.distance, StaticLayers.GetLayerMask(GameLayer.Wall, bucket));

			// Clamp to walls
			if (numHits > 0)
			{
				var clampedDist = s_hits[0].distance;
				moveVector = moveVector.normalized * clampedDist;
			}

			if (!IsMirror)
			{
				GameClient.Instance.TriggerLocalInstantEffect("maneuverWarpStart", transform.position + moveVector);
			}

			// Returning to default inside the translation delegate makes the warp last exactly one
			// step.
			ReturnToDefaultState();
			return moveVector;
		});
	}


	/// <summary>
	/// Same as warp to aim, but along the plane's own up vector.
	/// </summary>
	private void setupWarpForward()
	{
		translationDelegates.Add(States.WarpForward_Start, (elapsed) =>
		{

			// Opt: SmoothTime for camera to follow us during warp
			if (isLocalPlayerPlane && Camera.main != null)
			{
				var camscript = Camera.main.GetComponent<CameraScript>();
				camscript.smoothTime = 0.3f;
			}

			if (!IsMirror)
			{
				GameClient.Instance.TriggerLocalInstantEffect("maneuverWarpEnd", transform.position);
			}

			var moveVector = this.transform.up * CurrentManeuver.distance;

			var numHits = Physics2D.CircleCastNonAlloc(transform.position, unitConfig.colliderRadius, moveVector, s_hits, CurrentManeuver.distance, StaticLayers.GetLayerMask(GameLayer.Wall, bucket));

			// Clamp to walls
			if (numHits > 0)
			{
				var clampedDist = s_hits[0].distance;
				moveVector = moveVector.normalized * clampedDist;
			}
			if (!IsMirror)
			{
				GameClient.Instance.TriggerLocalInstantEffect("maneuverWarpStart", transform.position + moveVector);
			}

			ReturnToDefaultState();
			return moveVector;
		});
	}

	//Formerly known as SetupBalloonHome
	private void setupTurretTeleport()
	{
		// Teleports toward the newest known unit that shares this unit's familyGuid, other than
		// itself, clamped at walls. With none found, non-mirrors get a chat warning and the unit
		// stays put; either way the state returns to default in this step.
		translationDelegates.Add(States.TeleportToTurret_Start, (elapsed) =>
		{
			// Opt: SmoothTime for camera to follow us during warp
			if (isLocalPlayerPlane && Camera.main != null)
			{
				var camscript = Camera.main.GetComponent<CameraScript>();
				if (camscript != null)
				{
					camscript.smoothTime = 0.3f;
				}
			}

			// Candidates come from the client's known units; this unit is excluded by shortId.
			var sameFamilyUnits = GameClient.Instance.EntHand._knownUnits.Values
				.Where(x => (x.entity as UnitScript) != null && (x.entity as UnitScript).familyGuid == familyGuid && !((x.entity as UnitScript).shortId == shortId));

			var newestValidTurret = sameFamilyUnits.OrderByDescending(x => x.spawnTime).FirstOrDefault();
			if (newestValidTurret == null)
			{
				if (!IsMirror)
				{
					ChatPanel.Instance.AddText(TextMachine.GetUI("no_turrets"), Magic.COLOR_WARN);
				}

				ReturnToDefaultState();
				return Vector3.zero;
			}

			// Trigger effects
			if (!IsMirror)
			{
				GameClient.Instance.TriggerLocalInstantEffect("maneuverWarpEnd", transform.position);
			}

			var posTurret = newestValidTurret.gameObject.transform.position;
			var deltaPos = posTurret - transform.position;

			// Clamp to walls.
			var distanceTurret = deltaPos.magnitude;
			// The cast uses the unit direction and the full distance; a hit shortens the jump to
			// the hit distance.
			var numHits = Physics2D.CircleCastNonAlloc(transform.position, unitConfig.colliderRadius, deltaPos / distanceTurret, s_hits, distanceTurret, StaticLayers.GetLayerMask(GameLayer.Wall, bucket));
			if (numHits > 0)
			{
				deltaPos = deltaPos.normalized * s_hits[0].distance;
			}

			if (!IsMirror)
			{
				GameClient.Instance.TriggerLocalInstantEffect("maneuverWarpStart", transform.position + deltaPos);
			}

			ReturnToDefaultState();
			return deltaPos;
		});
	}

	/// <summary>
	/// Stop and spin: the unit slows to 0, then holds still while draining energy and turning
	/// faster. Releasing the trigger or running out of energy switches to the outro, which
	/// accelerates back to 1.
	/// </summary>
	private void setupStopNSpin()
	{
		speedDelegates.Add(States.StopNSpin_Intro, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, 0);

			// Early termination check
			if (!getController().IsSlotActioned(ManeuverTriggerAction) || _currentEnergyPoints <= 0)
			{
				SetNextSubstate(States.StopNSpin_Outro);
			}

			// Stopped!
			if (returnSpeed <= 0)
			{
				totalManeuverTime = 0f;
				SetNextSubstate(States.StopNSpin_Stopped);
			}

			return returnSpeed;
		});

		speedDelegates.Add(States.StopNSpin_Stopped, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			_currentEnergyPoints = _currentEnergyPoints - CurrentManeuver.energySustained * elapsed * energyCostMod * maneuverEnergyCostMod;

			// Early termination check
			if (!getController().IsSlotActioned(ManeuverTriggerAction) || _currentEnergyPoints <= 0)
			{
				SetNextSubstate(States.StopNSpin_Outro);
			}

			return 0f;
		});

		rotationDelegates.Add(States.StopNSpin_Stopped, (elapsed) =>
		{
			var currentMaxTurnRate = maxTurnRate;
			// maxTurnRate is scaled only for the Default rotation call and restored right after,
			// so the boost ends with this state.
			maxTurnRate = maxTurnRate * CurrentManeuver.turnRate;
			var val = rotationDelegates[States.Default](elapsed);
			maxTurnRate = currentMaxTurnRate;    // Reset everything back to what it was

			return val;
		});

		speedDelegates.Add(States.StopNSpin_Outro, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Min(returnSpeed + CurrentManeuver.acceleration * elapsed, 1.0f);

			if (returnSpeed == 1.0f)
			{
				ReturnToDefaultState();
			}

			return returnSpeed;
		});
	}

	/// <summary>
	/// Tank: scales the unit and sets damage reduction while keeping Default speed. It ends after
	/// secondsToVelocity1 or when the scale effect is gone.
	/// </summary>
	private void setupTank()
	{

		speedDelegates.Add(States.Tank_Intro, ((elapsed) =>
		{
			ApplyEffect(EffectType.Scaled, CurrentManeuver.scale);
			totalManeuverTime = 0f;
			damageReduction = CurrentManeuver.damageReduction;
			SetNextSubstate(States.Tank_Up);

			return speedDelegates[States.Default](elapsed);
		}));

		speedDelegates.Add(States.Tank_Up, ((elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime > CurrentManeuver.secondsToVelocity1 || !IsEffectActive(EffectType.Scaled))
			{
				SetNextSubstate(States.Tank_Outro);
			}

			return speedDelegates[States.Default](elapsed);
		}));

		speedDelegates.Add(States.Tank_Outro, ((elapsed) =>
		{
			RemoveEffect(EffectType.Scaled);
			damageReduction = 0.0f;
			ReturnToDefaultState();
			return speedDelegates[States.Default](elapsed);
		}));

		// Registered for all three Tank states, so leaving any of them for a non-Tank state
		// removes the scale effect and damage reduction, even when the maneuver is cut short.
		Action<States, States> tankStateCleanup = (prevState, nextState) =>
		{
			if (nextState == States.Tank_Intro || nextState == States.Tank_Up || nextState == States.Tank_Outro)
			{
				return;
			}
			RemoveEffect(EffectType.Scaled);
			damageReduction = 0.0f;
		};

		stateChangeDelegates.Add(States.Tank_Intro, tankStateCleanup);
		stateChangeDelegates.Add(States.Tank_Up, tankStateCleanup);
		stateChangeDelegates.Add(States.Tank_Outro, tankStateCleanup);
	}



	/// <summary>
	/// Strafe: the heading is locked, and the move is the Default forward translation plus a
	/// sideways move proportional to rudder and target1Speed. It drains energy and returns to
	/// default when the trigger is released or energy runs out.
	/// </summary>
	private void setupStrafe()
	{
		translationDelegates.Add(States.Strafe, (elapsed) =>
		{
			// Early termination check
			if (!getController().IsSlotActioned(ManeuverTriggerAction) || _currentEnergyPoints <= 0)
			{
				ReturnToDefaultState();
			}
			// Energy is still drained in the step that returns to default.
			_currentEnergyPoints = _currentEnergyPoints - CurrentManeuver.energySustained * elapsed * energyCostMod * maneuverEnergyCostMod;

			var sideDirection = transform.right;
			var sideMove = getUnitSpeed() * elapsed * _getRudder() * CurrentManeuver.target1Speed * sideDirection;

			return translationDelegates[States.Default](elapsed) + sideMove;
		});

		rotationDelegates.Add(States.Strafe, (elapsed) => currentRotation);
	}

	/// <summary>
	/// Reverse: translation is the Default one scaled by a factor eased from 0 to −target1Speed
	/// over 1/acceleration seconds (0.5 s for acceleration 2). Releasing the trigger or running out
	/// of energy moves to the outro.
	/// </summary>
	private void setupReverse()
	{
		translationDelegates.Add(States.Reverse_Intro, ((elapsed) =>
		{
			totalManeuverTime = 0f;
			SetNextSubstate(States.Reverse);

			return Vector3.zero;
		}));

		translationDelegates.Add(States.Reverse, ((elapsed) =>
		{
			// Early termination check
			if (!getController().IsSlotActioned(ManeuverTriggerAction) || _currentEnergyPoints <= 0)
			{
				totalManeuverTime = 0f;
				SetNextSubstate(States.Reverse_Outro);
			}
			_currentEnergyPoints = _currentEnergyPoints - CurrentManeuver.energySustained * elapsed * energyCostMod * maneuverEnergyCostMod;
			totalManeuverTime += elapsed;
			float speedFactorA = Mathf.SmoothStep(0f, -CurrentManeuver.target1Speed, totalManeuverTime * CurrentManeuver.acceleration);
			return speedFactorA * translationDelegates[States.Default](elapsed);
		}));

		speedDelegates.Add(States.Reverse, ((elapsed) =>
		{
			// Speed follows Default unless reverseDoesntUseSuperspeed is set, in which case it
			// stays at 1.
			return !CurrentManeuver.reverseDoesntUseSuperspeed ? speedDelegates[States.Default](elapsed) : 1f;
		}));

		translationDelegates.Add(States.Reverse_Outro, ((elapsed) =>
		{
			var speedFactor = GetSpeedFactor();
			// During the outro the speed factor doubles as the backwards scale; for example, a
			// factor of 0.5 moves half the Default step backwards.
			return -speedFactor * translationDelegates[States.Default](elapsed);
		}));

		speedDelegates.Add(States.Reverse_Outro, ((elapsed) =>
		 {
			 totalManeuverTime += elapsed;
			 // With reverseDoesntUseSuperspeed set, the factor eases from target1Speed to 0 and
			 // the maneuver ends at 0; otherwise Default speed is used.
			 float speedFactorA = Mathf.SmoothStep(CurrentManeuver.target1Speed, 0, totalManeuverTime * CurrentManeuver.acceleration);
			 if (CurrentManeuver.reverseDoesntUseSuperspeed)
			 {
				 if (speedFactorA <= 0f)
				 {
					 ReturnToDefaultState();
					 speedFactorA = 0f;
				 }
				 return speedFactorA;
			 }
			 return speedDelegates[States.Default](elapsed);
		 }));
	}

	/// <summary>
	/// Bash: enables the bashCollider child with the maneuver's damage and id, and applies the Bash
	/// effect and damage reduction. It holds target1Speed with heading locked for
	/// secondsToVelocity1, then slows to 1 and undoes all of it.
	/// </summary>
	private void setupBash()
	{
		speedDelegates.Add(States.Bash_Intro, (elapsed) =>
		{
			// transform.Find is called on each use, so the player object needs a child named
			// bashCollider carrying a BashColliderScript.
			var bashCollider = transform.Find("bashCollider").gameObject;
			bashCollider.SetActive(true);
			var bashScript = bashCollider.GetComponent<BashColliderScript>();
			bashScript.Damage = CurrentManeuver.damage;
			bashScript.ManeuverID = CurrentManeuver.id;

			ApplyEffect(EffectType.Bash);
			damageReduction = CurrentManeuver.damageReduction;
			totalManeuverTime = 0f;
			SetNextSubstate(States.Bash);

			return CurrentManeuver.target1Speed;
		});

		rotationDelegates.Add(States.Bash_Intro, (elapsed) =>
		{
			return this.currentRotation;
		});

		speedDelegates.Add(States.Bash, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime > CurrentManeuver.secondsToVelocity1)
			{
				SetNextSubstate(States.Bash_Outro);
			}

			return CurrentManeuver.target1Speed;
		});

		rotationDelegates.Add(States.Bash, (elapsed) =>
		{
			return this.currentRotation;
		});

		speedDelegates.Add(States.Bash_Outro, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();

			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, 1.0f);
			if (returnSpeed <= 1.0f)
			{
				returnSpeed = 1.0f;
				var bashCollider = transform.Find("bashCollider").gameObject;
				bashCollider.SetActive(false);
				RemoveEffect(EffectType.Bash);
				damageReduction = 0.0f;
				ReturnToDefaultState();
			}
			return returnSpeed;
		});

		// The same cleanup runs on leaving for any non-Bash state, so an interrupted bash does not
		// leave its collider or effect on.
		Action<States, States> bashStateCleanup = (prevState, nextState) =>
		 {
			 if (nextState == States.Bash_Intro || nextState == States.Bash || nextState == States.Bash_Outro)
			 {
				 return;
			 }

			 var bashCollider = transform.Find("bashCollider").gameObject;
			 bashCollider.SetActive(false);
			 RemoveEffect(EffectType.Bash);
			 damageReduction = 0.0f;
		 };

		stateChangeDelegates.Add(States.Bash_Intro, bashStateCleanup);
		stateChangeDelegates.Add(States.Bash, bashStateCleanup);
		stateChangeDelegates.Add(States.Bash_Outro, bashStateCleanup);
	}

	/// <summary>
	/// Dash back: the dash with every speed factor negated, so the Default translation moves
	/// backwards; minimum throttle is full in every substate.
	/// </summary>
	private void setupDashBack()
	{
		speedDelegates.Add(States.Dash_Back_Intro, (elapsed) =>
		{
			totalManeuverTime = 0f;
			SetNextSubstate(States.Dash_Back);
			makeSafeForTime(CurrentManeuver.secondsToVelocity1, "dash back");

			return -CurrentManeuver.target1Speed;
		});

		minThrottleDelegates.Add(States.Dash_Back_Intro, (elapsed) => 1f);

		rotationDelegates.Add(States.Dash_Back_Intro, (elapsed) =>
		{
			return this.currentRotation;
		});

		speedDelegates.Add(States.Dash_Back, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime > CurrentManeuver.secondsToVelocity1)
			{
				SetNextSubstate(States.Dash_Back_Outro);
			}

			return -CurrentManeuver.target1Speed;
		});

		minThrottleDelegates.Add(States.Dash_Back, (elapsed) => 1f);

		rotationDelegates.Add(States.Dash_Back, (elapsed) =>
		{
			return this.currentRotation;
		});

		minThrottleDelegates.Add(States.Dash_Back_Outro, (elapsed) => 1f);

		speedDelegates.Add(States.Dash_Back_Outro, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, 1.0f);

			if (returnSpeed <= 1.0f)
			{
				returnSpeed = 1.0f;
				ReturnToDefaultState();
			}

			// Returned negated, so the slowdown ends at a factor of −1.
			return -returnSpeed;
		});
	}

	/// <summary>
	/// Dash: holds target1Speed for secondsToVelocity1, then slows to 1, with heading locked and
	/// minimum throttle full throughout.
	/// </summary>
	private void setupDash()
	{
		speedDelegates.Add(States.Dash_Intro, (elapsed) =>
		{
			totalManeuverTime = 0f;
			SetNextSubstate(States.Dash);

			return CurrentManeuver.target1Speed;
		});

		minThrottleDelegates.Add(States.Dash_Intro, (elapsed) => 1f);

		rotationDelegates.Add(States.Dash_Intro, (elapsed) =>
		{
			return this.currentRotation;
		});

		speedDelegates.Add(States.Dash, (elapsed) =>
		{
			totalManeuverTime += elapsed;
			if (totalManeuverTime > CurrentManeuver.secondsToVelocity1)
			{
				SetNextSubstate(States.Dash_Outro);
			}

			return CurrentManeuver.target1Speed;
		});

		minThrottleDelegates.Add(States.Dash, (elapsed) => 1f);

		rotationDelegates.Add(States.Dash, (elapsed) =>
		{
			return this.currentRotation;
		});

		speedDelegates.Add(States.Dash_Outro, (elapsed) =>
		{
			var returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Max(returnSpeed - CurrentManeuver.deceleration * elapsed, 1.0f);

			if (returnSpeed <= 1.0f)
			{
				returnSpeed = 1.0f;
				ReturnToDefaultState();
			}
			return returnSpeed;
		});

		minThrottleDelegates.Add(States.Dash_Outro, (elapsed) => 1f);
	}
	/// <summary>
	/// Docking eases toward dockTargetPos and dockTargetRotation over duration, waits for the bank
	/// to settle, then stays Docked. Undocking ramps back to full speed over duration2.
	/// </summary>
	private void setupDock()
	{
		// Start pose captured by the lambdas below; Dock_Intro writes it and Dock reads it, so the
		// intro must run before Dock.
		Vector3 startPos = Vector3.zero;
		float startRot = 0;

		translationDelegates.Add(States.Dock_Intro, (elapsed) =>
		{
			totalManeuverTime = 0f;
			SetNextSubstate(States.Dock);

			startPos = transform.position;
			startRot = currentRotation;

			return translationDelegates[States.Default](elapsed);
		});

		translationDelegates.Add(States.Dock, (elapsed) =>
		{
			totalManeuverTime += elapsed;

			// For example, halfway through a 2 s dock (t = 1) perc is 0.5, with slower motion near
			// both ends.
			float perc = Mathf.SmoothStep(0f, 1f, totalManeuverTime / CurrentManeuver.duration);    // t goes 0..1 while perc accelerates to 1
			var newPosition = Vector3.Lerp(startPos, dockTargetPos, perc);

			if (totalManeuverTime > CurrentManeuver.duration)
			{
				// Docked is entered only once the smoothed bank is within 10 degrees; until then
				// the unit holds at the target each step.
				if (Mathf.Abs(MathPlus.NormalizeAngle(smoothedBank)) < 10f)
				{
					ResetSmoothBank();
					totalManeuverTime = 0f;

					if (Camera.main != null)
					{
						Camera.main.GetComponent<CameraScript>().Shake(1f, 0);
					}

					SetNextSubstate(States.Docked);
					dockCallback((UnitScript)this);
				}

				// Returning the remaining offset places the unit exactly on the target.
				return dockTargetPos - transform.position;
			}

			return newPosition - transform.position;
		});

		rotationDelegates.Add(States.Dock, ((elapsed) =>
		{
			float perc = Mathf.SmoothStep(0f, 1f, totalManeuverTime / CurrentManeuver.duration);    // t goes 0..1 while perc accelerates to 1
			var newRotation = Mathf.LerpAngle(startRot, dockTargetRotation, perc);

			if (totalManeuverTime > CurrentManeuver.duration)
			{
				newRotation = dockTargetRotation;
			}

			return newRotation;
		}));

		translationDelegates.Add(States.Docked, (elapsed) =>
		{
			return dockTargetPos - transform.position;
		});

		rotationDelegates.Add(States.Docked, (elapsed) =>
		{
			return dockTargetRotation;
		});

		speedDelegates.Add(States.Docked, (elapsed) => 0f);

		translationDelegates.Add(States.Undocking, (elapsed) =>
		{
			totalManeuverTime += elapsed;

			float returnSpeedFactor = 1f;
			// The factor is target1Speed for the first half of duration2, moves linearly toward
			// unit speed in the second half, and is full unit speed after that. At exactly half or
			// exactly all of duration2, none of the branches applies and the factor is 1.
			if (totalManeuverTime < CurrentManeuver.duration2 * 0.5f)
			{
				returnSpeedFactor = CurrentManeuver.target1Speed;
			}
			else if (totalManeuverTime < CurrentManeuver.duration2 && totalManeuverTime > CurrentManeuver.duration2 * 0.5f)
			{
				float t = (totalManeuverTime - CurrentManeuver.duration2 * 0.5f) / (CurrentManeuver.duration2 * 0.5f);
				returnSpeedFactor = Mathf.Lerp(CurrentManeuver.target1Speed, getUnitSpeed(), t);
			}
			else if (totalManeuverTime > CurrentManeuver.duration2)
			{
				returnSpeedFactor = getUnitSpeed();
				ReturnToDefaultState();
			}

			// The factor here is an absolute speed, not a fraction, and it multiplies elapsed time
			// and the heading directly.
			return returnSpeedFactor * elapsed * transform.up;
		});

		rotationDelegates.Add(States.Undocking, (elapsed) =>
		{
			return currentRotation;
		});
	}
	/// <summary>
	/// Chilling: the intro removes the Scaled and Bash effects and eases speed to 0, and the state
	/// then holds at 0 until chill is no longer requested. The outro eases back to 0 when taxiing
	/// or to 1 otherwise, and a new chill request during the outro restarts the intro.
	/// </summary>
	private void setupChilling()
	{
		speedDelegates.Add(States.Chilling_Intro, ((elapsed) =>
		{
			RemoveEffect(EffectType.Scaled);
			RemoveEffect(EffectType.Bash);
			SetManeuverRoll(0);

			float returnSpeed = GetSpeedFactor();
			var notSuper = 0f;
			returnSpeed = Mathf.SmoothDamp(returnSpeed, notSuper, ref speedAcceleration, CurrentManeuver.secondsToVelocity2, float.PositiveInfinity, elapsed);

			// Arbitrary, but try to match SmoothDamp rate for rapid initial decay (avoid big asymptotic approach time, instead do it in about 2 NETWORK_UPDATE_PERIODs - this matches SmoothDamp about 0.3 secondsToVelocity2 (e.g. 2 network frames). Change 0.3 / Debugger feeling to fix
			if (Mathf.Abs(returnSpeed - notSuper) < NETWORK_UPDATE_PERIOD)
			{
				SetNextSubstate(States.Chilling);

				totalManeuverTime = 0f;
			}

			return returnSpeed;
		}));

		speedDelegates.Add(States.Chilling, ((elapsed) =>
		{
			// Exit early
			if (!IsChillRequested())
			{
				SetNextSubstate(States.Chilling_Outro);
			}

			return 0f;
		}));

		speedDelegates.Add(States.Chilling_Outro, ((elapsed) =>
		{
			RemoveEffect(EffectType.Scaled);
			SetManeuverRoll(0);

			float returnSpeed = GetSpeedFactor();
			var defaultSpeed = isTaxiing ? 0f : 1f;
			returnSpeed = Mathf.SmoothDamp(returnSpeed, defaultSpeed, ref speedAcceleration, CurrentManeuver.secondsToVelocity2, float.PositiveInfinity, elapsed);

			// The chill offset's z shrinks by 0.02 per step, and the offset is zeroed when the
			// outro ends within 0.05 of the target speed.
			m_chillOffset.z = Mathf.MoveTowards(m_chillOffset.z, 0, 0.02f);

			// Early termination of outro if we get another chill
			if (IsChillRequested())
			{
				SetNextSubstate(States.Chilling_Intro);
			}
			else if (Mathf.Abs(returnSpeed - defaultSpeed) < 0.05f)
			{
				m_chillOffset = Vector3.zero;
				ReturnToDefaultState();
			}

			SetLocalArtPosDirty();

			return returnSpeed;
		}));
	}

	/// <summary>
	/// Slow: decelerates to target1Speed while the trigger is held, then accelerates back, clamped
	/// to 1, and returns to default on reaching 1.
	/// </summary>
	private void setupSlow()
	{
		// Slow maneuver is also the hack maneuver, making us visible and slow
		speedDelegates.Add(States.Slow, ((elapsed) =>
		{
			float returnSpeed = GetSpeedFactor();
			returnSpeed = System.Math.Max(CurrentManeuver.target1Speed, returnSpeed - CurrentManeuver.deceleration * elapsed);

			// Early termination check
			if (!getController().IsSlotActioned(ManeuverTriggerAction))
			{
				SetNextSubstate(States.Slow_Outro);
			}

			return returnSpeed;
		}));

		speedDelegates.Add(States.Slow_Outro, ((elapsed) =>
		{
			float returnSpeed = GetSpeedFactor();
			returnSpeed = Mathf.Clamp01(returnSpeed + CurrentManeuver.acceleration * elapsed);

			if (returnSpeed == 1.0f)
			{
				ReturnToDefaultState();
			}

			return returnSpeed;
		}));
	}

	// Initialize Maneuver member vars.
	void InitManeuverVars()
	{
		// Scratch values go back to their field-initializer values, and the bash collider starts
		// disabled after each spawn.
		fixedManeuverVector = Vector3.zero;
		maneuverDirection = 1f;
		totalManeuverRotation = 360;

		// Find can return null, so the check lets spawn proceed on objects without a bashCollider
		// child.
		var bashCollider = transform.Find("bashCollider");
		if (bashCollider != null && bashCollider.gameObject != null)
		{
			bashCollider.gameObject.SetActive(false);
		}
	}


	#endregion // delegate initialization

	/// <summary>
	/// Stores a number for the stat index at the given time; the arguments go to Put in (index,
	/// number, time) order.
	/// </summary>
	public void NotifyReliableStats(int idx, float time, float number)
	{
		reliableStats.Put(idx, number, time);
	}

	public override int GetNearbyOtherPlayers()
	{
		// Reads stat 0 at the current server game time, floors it and subtracts one; for example,
		// a stored 3.7 gives 2.
		return Mathf.FloorToInt(reliableStats.Get(0, gameBase.EntHand.GetServerGameTime())) - 1;
	}
}
