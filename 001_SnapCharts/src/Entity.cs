/*
 * Base MonoBehaviour for networked game objects that live in a server, client or mirror bucket and
 * are reused through pools. OnSpawned clears per-instance state, Init records the spawn flags, and
 * Establish applies a first full FieldUpdate and writes the transform directly. During fixed ticks
 * an entity either moves itself through the authoritative hooks or copies network-synced rotation
 * and position into its transform. The server side builds per-peer delta FieldUpdates against the
 * last update kept for that peer; the receiving side routes each present field to a virtual Sync
 * method. Art is spawned from pools and styled through a shared material property block, and
 * damage numbers are shown as tweened flyups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Copper;
using DarkConfig;
using DG.Tweening;
using Lidgren.Network;
using PathologicalGames;
using Smooth.Algebraics;
using VeldeNia.Common;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Tuple = Smooth.Algebraics.Tuple;

/// <summary>
/// Subclasses customise behaviour by overriding the virtual Sync*, encodeFields and authoritative*
/// hooks; the base versions either store the value, do nothing, or log a warning.
/// </summary>
public class Entity : MonoBehaviour
{
    /// <summary>
    /// Shadows the inherited transform property with a reference cached in Awake, so it is null
    /// until Awake has run.
    /// </summary>
    public Transform transform;
    /// <summary>
    /// Tracks the GameObject's enabled state and is updated just before the Enabled or Disabled
    /// event fires.
    /// </summary>
    public bool IsObjectActive { get; private set; }
    public event Action<Entity> Disabled;
    public event Action<Entity> Enabled;

    /// <summary>
    /// Reset to 0 by OnSpawned, overwritten by Establish and advanced by EarlyFixedUpdate.
    /// </summary>
    protected float _age;
    /// <summary>
    /// Last rotation received from the network; SubmissiveFixedUpdate and Establish copy it into
    /// currentRotation.
    /// </summary>
    protected float _syncRotation;
    /// <summary>
    /// Last aim received from the network; it reaches currentAim the same way _syncRotation reaches
    /// currentRotation.
    /// </summary>
    protected float _syncAim;
    protected float _currentScale;
    /// <summary>
    /// setScale and SyncScale keep the value that was current before the change here, while
    /// establishScale makes it equal to the new scale.
    /// </summary>
    protected float _prevScale;

    /// <summary>
    /// Bitmask of the FLAG_ constants below; OnSpawned clears it and SyncFlags replaces it as a
    /// whole.
    /// </summary>
    protected uint _flags;

    /// <summary>
    /// Stamped with Time.timeSinceLevelLoad by Establish and SyncScale.
    /// </summary>
    protected float _lastRenderUpdateTime = 0f;

    /// <summary>
    /// The decoration wanted for this entity; RefreshDecoration falls back to the configured
    /// default when it has none.
    /// </summary>
    public Decoration _decoration;
    /// <summary>
    /// Together with _appliedDecoration, this lets ApplyArtDecoration skip re-applying the
    /// decoration that is already on the art.
    /// </summary>
    private Decoration _lastAppliedDecoration;
    private bool _appliedDecoration;

    public float smoothAmount;

    public KillInfo killInfo = new KillInfo(KillReason.Unknown);
    /// <summary>
    /// Option buffer that OnSpawned returns to NetBufferCopperSerializer.Pool before clearing the
    /// reference, so a reused instance does not keep an old buffer.
    /// </summary>
    public NetBuffer _entOptions;

    protected EntityFlags initFlags;
    /// <summary>
    /// Asserts that the game is the server before casting; the `as` cast yields null if gameBase is
    /// some other type.
    /// </summary>
    public GameServer gameServer
    {
        get
        {
            gameBase.AssertServer();
            return gameBase as GameServer;
        }
    }

    /// <summary>
    /// Client counterpart of gameServer, with the same assert-then-cast pattern.
    /// </summary>
    public GameClient gameClient
    {
        get
        {
            gameBase.AssertClient();
            return gameBase as GameClient;
        }
    }

    /// <summary>
    /// isAuthoritative compares this value with the local peer's id.
    /// </summary>
    public PeerId playerAuthority = PeerId.None;
    /// <summary>
    /// One scratch list shared by all entities, filled by GetComponents in
    /// GetUnitScriptFromCollider; its contents are only meaningful until the next call.
    /// </summary>
    private static List<UnitScript> tmpUnitScripts = new List<UnitScript>();
    /// <summary>
    /// Filled by setOwningUnitFromId through the entity handler.
    /// </summary>
    protected NetworkUnitRecord owningUnit;
    /// <summary>
    /// When set, only this peer may see the entity (see SetHideFromAllBut and IsVisibleBy).
    /// </summary>
    protected PeerId? clientOnly = null;
    /// <summary>
    /// Per-peer baseline for delta encoding: the last FieldUpdate built for each peer. A replaced
    /// entry is returned to the FieldUpdate pool.
    /// </summary>
    private Dictionary<PeerId, FieldUpdate> previousUpdates = new Dictionary<PeerId, FieldUpdate>();
    /// <summary>
    /// Counts LateFixedUpdate calls, wrapping back to 0 at 100000.
    /// </summary>
    public int processedFixedUpdates = 0;

    public int shortId;

    public GameObject colliderObject;

    public Transform artParent;
    [HideInInspector]
    public Transform artObject;
    [HideInInspector]
    public ArtInfo artInfo;
    private bool isNonstandardPropertyBlock;

    public bool extrapolateForLifetime;
    private Vector2 _currentPos;
	private float _currentRotation;
	public float currentAim;
    public Vector2 currentVelocity;

    /// <summary>
    /// Setting the position marks the submissive transform dirty only when the new value is not
    /// Exactly the old one, so repeated identical syncs do not force a transform write.
    /// </summary>
    public Vector2 currentPos
    {
        get { return _currentPos; }
        set
        {
            dirtySubmissiveTransform = dirtySubmissiveTransform || !_currentPos.Exactly(value);
            _currentPos = value;
        }
    }

    /// <summary>
    /// Same dirty-marking rule as currentPos, using plain float inequality.
    /// </summary>
    public float currentRotation
    {
        get { return _currentRotation; }
        set
        {
            dirtySubmissiveTransform = dirtySubmissiveTransform || _currentRotation != value;
            _currentRotation = value;
        }
    }

    /// <summary>
    /// Starts true so the first SubmissiveFixedUpdate writes the transform. The position and
    /// rotation setters raise it, and SubmissiveFixedUpdate clears it after writing.
    /// </summary>
    private bool dirtySubmissiveTransform = true;

    // Single-client scope *only* for animation concerns of things like Sentries.
    public bool isDeathRequested;
    /// <summary>
    /// Cleared to null by OnSpawned.
    /// </summary>
    public Team team;

    public string templateName;

    public bool initialized;

    public int spawnerShortId;
    // For units that need to stay glued to their spawner, this is the shortId relative to it.
    public int positionRelativeToShortId;

    /// <summary>
    /// Remembers which pool SetupArtObject spawned the art from, so DespawnCompositeArt returns the
    /// art to that same pool.
    /// </summary>
    protected string artPoolName = "Planes";

	/// <summary>
	/// Each status flag is a distinct single bit, so flags can be OR-ed together into _flags and
	/// tested with IsFlagged.
	/// </summary>
	public const uint FLAG_DAMAGEBOOSTED = 0x00000001;
	public const uint FLAG_SPEEDBOOSTED = 0x00000002;
	public const uint FLAG_SAFE = 0x00000004;
	public const uint FLAG_SLOWED = 0x00000008;
	public const uint FLAG_JAMMED = 0x00000010;
	public const uint FLAG_BURNING = 0x00000020;
	public const uint FLAG_SILENCED = 0x00000040;
	public const uint FLAG_WEAKENED = 0x00000080;
	public const uint FLAG_SICKENED = 0x00000100;
	public const uint FLAG_CONFUSED = 0x00000200;
	public const uint FLAG_BLIND = 0x00000400;
	public const uint FLAG_SHIELDED = 0x00000800;
	public const uint FLAG_SUPERSPEED = 0x00001000;
	public const uint FLAG_SCALED = 0x00002000;
	public const uint FLAG_BASH = 0x00004000;
	public const uint FLAG_DAMAGERESISTED = 0x00008000;
	public const uint FLAG_CHILLING = 0x00010000;
	public const uint FLAG_EXTERNAL_SHIELDED = 0x00020000;
    public const uint FLAG_DROPSHIPPING = 0x00040000;
    public const uint FLAG_NEXUSING = 0x00080000;

    /// <summary>
    /// Created in Awake and reused by the art helpers; several of them Clear it before use, so it
    /// holds no lasting state between calls.
    /// </summary>
    public EntityMaterialPropertyBlock empb;

    public List<PeerId> questTargetFor;

    public EntityBucket bucket;

    public GameBase gameBase;

    /// <summary>
    /// Obtained in Awake; InitDescriptor resets its visibility settings and UpdateDescriptor
    /// refreshes its position each fixed tick.
    /// </summary>
    public PVS.EntityDescriptor descriptor;

    public Stopwatch StopWatchSAuthorativesTotal = new Stopwatch();
    public Stopwatch StopWatchSAuthorativesMax = new Stopwatch();

    /// <summary>
    /// Besides its name, this 0.1 value is also used as the descriptor's visibleRadius in
    /// InitDescriptor and as the window for merging damage flyups.
    /// </summary>
    public const float NETWORK_UPDATE_PERIOD = 0.1f;

    /// <summary>
    /// Shared raycast buffer for Ricochet, so at most 20 hits are examined per cast.
    /// </summary>
    private static RaycastHit2D[] s_tmpHits = new RaycastHit2D[20];

    /// <summary>
    /// True only when every bit of testFlag is set. For example, FLAG_SLOWED | FLAG_BURNING (0x28)
    /// needs both bits. A testFlag of 0 always returns true.
    /// </summary>
    public bool IsFlagged(uint testFlag)
    {
        return (_flags & testFlag) == testFlag;
    }

    public bool IsServer { get { return bucket == EntityBucket.Server; } }
    public bool IsClient { get { return bucket == EntityBucket.Client; } }
    public bool IsMirror { get { return bucket == EntityBucket.Mirror; } }

    /// <summary>
    /// Defaults colliderObject to this GameObject, so scaleRendererTransforms always has a target
    /// to scale along with artParent.
    /// </summary>
    protected virtual void Awake()
    {
        descriptor = PVS.EntityDescriptor.Get();
        transform = GetComponent<Transform>();

        if (colliderObject == null)
        {
            colliderObject = gameObject;
        }

        empb = new EntityMaterialPropertyBlock();
        questTargetFor = new List<PeerId>();

    }

    protected virtual void OnEnable()
    {
        IsObjectActive = true;
        if (Enabled != null)
        {
            Enabled(this);
        }
    }

    protected virtual void OnDisable()
    {
        IsObjectActive = false;
        if (Disabled != null)
        {
            Disabled(this);
        }
    }


    /// <summary>
    /// Resets per-instance state so a reused instance starts clean. Setting currentPos and
    /// currentRotation already raises the dirty flag, and the explicit assignment below guarantees
    /// it either way.
    /// </summary>
    protected virtual void OnSpawned()
    {
        initialized = false;

        currentPos = Vector2.zero;
        _age = 0f;
        _syncRotation = 0;
        _flags = 0;
        _lastRenderUpdateTime = 0f;

        if (_entOptions != null)
        {
            NetBufferCopperSerializer.Pool.Put(_entOptions);
            _entOptions = null;
        }

        playerAuthority = PeerId.None;
        owningUnit = null;
        clientOnly = null;
        shortId = 0;

        artObject = null;
        artInfo = null;

        isDeathRequested = false;
        killInfo = new KillInfo(KillReason.Unknown);
        _currentScale = 1f;
        currentRotation = 0f;
        currentVelocity = Vector2.zero;
        dirtySubmissiveTransform = true;
        team = null;
        templateName = null;
        previousUpdates.Clear();
        questTargetFor.Clear();
        lastDamageDisplayNumber = 0;
        lastDamageDisplayTime = 0;
        lastDamageDisplayTrf = null;
    }

    // Called after all spawned entities call SpawnInit - whatever logic we have there that requires
    // all Entities to be alive. Overriders should not be expected to call this method as it is internal.
    public virtual void OnSpawnFinished()
    {
    }

    /// <summary>
    /// Marks the entity initialized and keeps the spawn flags in initFlags; isDeathRequested is
    /// cleared again here as well as in OnSpawned.
    /// </summary>
    protected virtual void Init(EntityParams initParams)
    {
        isDeathRequested = false;

        initialized = true;
        initFlags = initParams.Flags;
    }

    /// <summary>
    /// Applies a complete field set at once. Position, velocity, rotation, aim and state go through
    /// the virtual Sync hooks so overrides see them. The synced rotation and aim are then copied
    /// straight into the current values, and the transform is written immediately instead of
    /// waiting for SubmissiveFixedUpdate. Rotation is in degrees about Vector3.back.
    /// </summary>
    public void Establish(FieldUpdate fields, float spawnTime, float age)
    {
        _age = age;

        _lastRenderUpdateTime = Time.timeSinceLevelLoad;

        currentPos = fields.fieldPosition;

        SyncPosVel(fields.fieldPosition, fields.fieldVelocity);
        SyncRot(fields.fieldRotation);
        SyncAim(fields.fieldAim);
        SyncState(fields.fieldState);

        // Kept dirty even though the transform is written below, so the next SubmissiveFixedUpdate
        // writes it again.
        dirtySubmissiveTransform = true;

        currentVelocity = fields.fieldVelocity;
        scaleRendererTransforms(_currentScale);

        currentRotation = _syncRotation;
        currentAim = _syncAim;
        transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back);
        transform.position = currentPos;
    }

    /// <summary>
    /// Restores the default visibility settings: not visible at all distances, not limited to one
    /// viewpoint, no per-peer update intervals, and a minimum interval of zero.
    /// </summary>
    public virtual void InitDescriptor()
    {
        descriptor.shortId = shortId;
        descriptor.position = transform.position;
        descriptor.visibleRadius = NETWORK_UPDATE_PERIOD;
        descriptor.isVisibleAtAllDistances = false;
        descriptor.isVisibleOnlyToViewpoint = PeerId.None;
        descriptor.perPeerUpdateIntervals.Clear();
        descriptor.minUpdateInterval = 0f;
    }

    public virtual void UpdateDescriptor()
    {
        descriptor.position = transform.position;
    }

    public virtual void EarlyFixedUpdate(float elapsed)
    {
        _age += elapsed;
    }

    /// <summary>
    /// Rotation runs before position so that an override turning the transform changes the heading
    /// that authoritativeUpdatePosition moves along. The descriptor is refreshed last, after the
    /// transform has moved.
    /// </summary>
    public virtual void AuthoritativeFixedUpdate(float elapsed)
    {
        authoritativeUpdateRotation(elapsed);
        authoritativeUpdatePosition(elapsed);
        authoritativeUpdateProgress(elapsed);
        UpdateDescriptor();
    }

    /// <summary>
    /// Applies synced values for entities this peer does not control. The transform is only written
    /// when position or rotation actually changed, while the descriptor is refreshed every tick.
    /// </summary>
    public virtual void SubmissiveFixedUpdate(float elapsed)
    {
        currentRotation = _syncRotation;
        currentAim = _syncAim;
        if (dirtySubmissiveTransform)
        {
            transform.rotation = Quaternion.AngleAxis(currentRotation, Vector3.back);
            transform.position = currentPos;
            dirtySubmissiveTransform = false;
        }
        UpdateDescriptor();
    }

    public virtual void OrphanFixedUpdate(float elapsed)
    {
        UpdateDescriptor();
    }

    public virtual void ServerFixedUpdate(float elapsed)
    {

    }

    public virtual void LateFixedUpdate(float elapsed)
    {
        // For example, a count of 99999 becomes 0 on the next call instead of growing without
        // limit.
        processedFixedUpdates = (processedFixedUpdates + 1) % 100000; // avoid overflowing into tiny negative numbers
    }

    /// <summary>
    /// Art animation only ticks when art exists and this process renders it.
    /// </summary>
    public virtual void FrameUpdate(float elapsed)
    {
        if (artInfo != null && DoesShowArt())
        {
            artInfo.FrameUpdate(elapsed);
        }
    }

    /// <summary>
    /// Returns 0 when nothing has been built for that peer yet.
    /// </summary>
    public float PreviousUpdateTime(PeerId client)
    {
        if (previousUpdates.ContainsKey(client))
        {
            return previousUpdates[client].updateTime;
        }
        return 0;
    }

    /// <summary>
    /// Builds the update against the peer's previous one and only then returns the old baseline to
    /// the pool, because the delta must be computed before the old object can be reused. The result
    /// stays stored as the next baseline, so it remains held by this entity after being returned.
    /// </summary>
    public FieldUpdate DeltaFieldUpdate(PeerId client)
    {
        FieldUpdate prev = null;
        if (previousUpdates.ContainsKey(client))
        {
            prev = previousUpdates[client];
        }
        FieldUpdate result = GetFieldUpdate(prev);

        if (previousUpdates.ContainsKey(client))
        {
            FieldUpdate.Put(previousUpdates[client]);
        }
        previousUpdates[client] = result;

        return result;
    }

    /// <summary>
    /// Uses a null baseline and leaves previousUpdates untouched, so per-peer deltas are not
    /// affected.
    /// </summary>
    public FieldUpdate GetFullFields()
    {
        return GetFieldUpdate(null);
    }

    private FieldUpdate GetFieldUpdate(FieldUpdate previous)
    {
        FieldUpdate fields = FieldUpdate.Get(previous);
        encodeFields(fields);
        return fields;
    }

    /// <summary>
    /// Position is read from the transform rather than from currentPos; subclasses extend this to
    /// add their own fields.
    /// </summary>
    protected virtual void encodeFields(FieldUpdate fields)
    {
        fields.ApplyPosition(transform.position);
        fields.ApplyVelocity(currentVelocity);
        fields.ApplyRotation(currentRotation);
        fields.ApplyScale(_currentScale);
    }

    protected virtual void authoritativeUpdateProgress(float elapsed)
    {
    }

    protected virtual void authoritativeUpdateRotation(float elapsed)
    {
    }

    public void setOwningUnitFromId(int shortId)
    {
        owningUnit = gameBase.EntHand.GetUnitRecord(shortId);
    }

    public bool isAuthoritativeNoMirror()
    {
        return isAuthoritative() && !IsMirror;
    }

    /// <summary>
    /// Mirrors always count as authoritative. Any missing link in gameBase, EntHand or Peer makes
    /// the result false; otherwise the entity is authoritative when playerAuthority matches the
    /// local peer id.
    /// </summary>
    public bool isAuthoritative()
    {
        if (IsMirror)
        {
            return true;
        }
        if (gameBase == null || gameBase.EntHand == null || gameBase.EntHand.Peer == null)
        {
            return false;
        }
        return playerAuthority == gameBase.EntHand.Peer.Id;
    }

    /// <summary>
    /// Looks for the UnitScript in a fixed order: the collider's parent, then the grandparent,
    /// then, only for colliders tagged HasUnitParent, any ancestor. It returns null when the
    /// collider has no parent or nothing is found. The first component in the list wins.
    /// </summary>
    public static UnitScript GetUnitScriptFromCollider(Collider2D collider)
    {
        using (AnomalyScript.Detector.Block("GetUnitScriptFromCollider"))
        {
            Transform colliderParent = collider.transform.parent;

            if (colliderParent == null)
            {
                return null;
            }

            // IMPORTANT: the components must be querried separately, otherwise if more than one component is found, the order is indeterminate!
            colliderParent.GetComponents(tmpUnitScripts);
            if (tmpUnitScripts.Count > 0)
            {
                return tmpUnitScripts[0];
            }

            if (colliderParent.parent != null)
            {
                colliderParent.parent.GetComponents(tmpUnitScripts);
                if (tmpUnitScripts.Count > 0)
                {
                    return tmpUnitScripts[0];
                }
            }

            if (collider.gameObject.CompareTag("HasUnitParent"))
            {
                UnitScript unitScript = colliderParent.GetComponentInParent<UnitScript>();
                return unitScript;
            }

            return null;
        }
    }

    /// <summary>
    /// Colliders without a UnitScript count as not authoritative.
    /// </summary>
    public bool isCollisionAuthoritativeWithMoveAuthoritative(Collider2D other)
    {
        UnitScript otherUnit = GetUnitScriptFromCollider(other);
        if (otherUnit == null)
        {
            return false;
        }
        return otherUnit.isAuthoritative();
    }

    /// <summary>
    /// Keeps the current speed but points the velocity along the transform's up axis, then moves by
    /// velocity times elapsed. For example, a velocity of (3,4) has speed 5; facing (0,1) it
    /// becomes (0,5), and with elapsed 0.1 the entity moves 0.5 units.
    /// </summary>
    protected virtual void authoritativeUpdatePosition(float elapsed)
    {
        float speed = currentVelocity.magnitude;
        currentVelocity = transform.up * speed;
        transform.Translate(currentVelocity * elapsed, Space.World);
        currentPos = transform.position.XY();
    }

    public float getScale()
    {
        return _currentScale;
    }

    public void setScale(float scale)
    {
        _prevScale = _currentScale;
        _currentScale = scale;
        scaleRendererTransforms(scale);
    }

    /// <summary>
    /// Unlike setScale, the previous scale is set to the new value as well, so the two match right
    /// after this call.
    /// </summary>
    public void establishScale(float scale)
    {
        _prevScale = scale;
        _currentScale = scale;
        scaleRendererTransforms(scale);
    }

    /// <summary>
    /// Each field present in the mask is handled on its own. Velocity is only applied together with
    /// position, so a velocity without a position is logged and dropped; a position without a
    /// velocity keeps the current velocity. Both the alpha and the colour fields read fieldColor.
    /// </summary>
    public void ReceiveNetworkUpdate(float sentTime, FieldUpdate fields)
    {
        using (AnomalyScript.Detector.Block("ReceiveNetworkUpdate"))
        {
            if (fields.HasField(FieldUpdate.FIELDMASK_VEL))
            {
                if (!fields.HasField(FieldUpdate.FIELDMASK_POS))
                {
                    Utils.LogWarning("received velocity update without position update");
                }
                else
                {
                    SyncPosVel(fields.fieldPosition, fields.fieldVelocity);
                }
            }
            else if (fields.HasField(FieldUpdate.FIELDMASK_POS))
            {
                SyncPosOnly(fields.fieldPosition);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_ROT))
            {
                SyncRot(fields.fieldRotation);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_AIM))
            {
                SyncAim(fields.fieldAim);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_STATE))
            {
                SyncState(fields.fieldState);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_HEALTH))
            {
                SyncHealth(fields.fieldHealth);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_ENERGY))
            {
                SyncEnergy(fields.fieldEnergy);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_AMMO))
            {
                SyncAmmo(fields.fieldAmmo);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_SCALE))
            {
                SyncScale(fields.fieldScale);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_ALPHA))
            {
                SyncAlpha(fields.fieldColor);
            }

            if (fields.HasField(FieldUpdate.FIELDMASK_COLOR))
            {
                SyncColor(fields.fieldColor);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_NAME))
            {
                SyncName(fields.fieldName);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_FLAGS))
            {
                SyncFlags(fields.fieldFlags);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_GUNS))
            {
                SyncGuns(fields.fieldGuns);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_EFFECTSTATE1))
            {
                SyncEffectState1(fields.fieldEffectState1);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_EFFECTSTATE2))
            {
                SyncEffectState2(fields.fieldEffectState2);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_DECORATION))
            {
                SyncDecoration(fields.fieldDecoration);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_GUNRANGE))
            {
                SyncGunRange(fields.fieldGunRange);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_BULLETSPEED))
            {
                SyncBulletSpeed(fields.fieldBulletSpeed);
            }
            if (fields.HasField(FieldUpdate.FIELDMASK_VARIANT))
            {
                SyncVariant(fields.fieldVariant);
            }
        }
    }

    public virtual void SyncPosVel(Vector3 position, Vector2 velocity)
    {
        currentPos = position;
        currentVelocity = velocity;
    }

    public virtual void SyncPosOnly(Vector3 position)
    {
        currentPos = position;
    }

    public virtual void SyncAim(float aim)
    {
        _syncAim = aim;
    }

    public virtual void SyncState(UnitScript.States state)
    {

    }

    public virtual void SyncRot(float rotation)
    {
        _syncRotation = rotation;
    }

    /// <summary>
    /// Unlike setScale, this stores the scale without rescaling the renderer transforms.
    /// </summary>
    public virtual void SyncScale(float scale)
    {
        _prevScale = _currentScale;
        _currentScale = scale;

        _lastRenderUpdateTime = Time.timeSinceLevelLoad;
    }

    public virtual void SyncAlpha(Color c)
    {

    }

    public virtual void SyncColor(Color c)
    {
    }

    protected virtual void SyncFlags(uint flags)
    {
        _flags = flags;
    }

    /// <summary>
    /// The base handlers only log a warning, so any subclass that receives this field must override
    /// the method.
    /// </summary>
    public virtual void SyncHealth(float health)
    {
        Utils.LogWarning("health synced for Entity with no handler");
    }

    public virtual void SyncEnergy(float energy)
    {
        Utils.LogWarning("energy synced for Entity with no handler");
    }

    public virtual void SyncAmmo(int ammo)
    {
        Utils.LogWarning("ammo synced for Entity with no handler");
    }

    public virtual void SyncName(string name)
    {
        Utils.LogWarning("name synced for Entity with no handler");
    }

    public virtual void SyncGuns(byte[] gunData)
    {
        Utils.LogWarning("guns synced for Entity with no handler " + shortId + " " + templateName);
    }

    public virtual void SyncEffectState1(StatefulEffectInstance es)
    {
        Utils.LogWarning("EffectState1 synced for Entity with no handler " + shortId + " " + templateName);
    }

    public virtual void SyncEffectState2(StatefulEffectInstance es)
    {
        Utils.LogWarning("EffectState2 synced for Entity with no handler " + shortId + " " + templateName);
    }

    /// <summary>
    /// Stores the decoration and then applies it; if no art exists yet, ApplyArtDecoration returns
    /// early and SetupArtObject applies it later.
    /// </summary>
    public virtual void SyncDecoration(Decoration deco)
    {
        _decoration = deco;
        RefreshDecoration();
    }

    public virtual void SyncVariant(string variant)
    {
    }
    
    public virtual void SyncGunRange(float gunRange)
    {
        Utils.LogWarning("gun range synced for Entity with no handler");
    }

    public virtual void SyncBulletSpeed(float bulletSpeed)
    {
        Utils.LogWarning("bullet speed synced for Entity with no handler");
    }

    /// <summary>
    /// Linear extrapolation: a position of (1,2,0) with velocity (2,0) and advance 0.5 gives
    /// (2,2,0).
    /// </summary>
    public Vector3 PredictedPosition(float advance)
    {
        return transform.position + advance * currentVelocity.XYZ();
    }

    /// <summary>
    /// Limits visibility both in the PVS descriptor and in clientOnly, which IsVisibleBy reads.
    /// </summary>
    public void SetHideFromAllBut(PeerId client)
    {
        descriptor.isVisibleOnlyToViewpoint = client;
        clientOnly = client;
    }

    public PeerId? GetHideFromAllBut()
    {
        return clientOnly;
    }

    /// <summary>
    /// Warns only when a non-empty options buffer is present and a subclass has not overridden this
    /// method.
    /// </summary>
    public virtual void ApplyEntOptions()
    {
        if (_entOptions != null && _entOptions.LengthBytes > 0)
        {
            Jot.Warn("Entity has no ApplyUnitOptions() implementation; override in derived class?", templateName, GetType());
        }
    }

    public virtual void ApplyEmptyEntOptions()
    {
    }

    public virtual void Kill(KillInfo killInfo)
    {
    }

    /// <summary>
    /// With the baseline removed, the next DeltaFieldUpdate for this peer is built against null,
    /// like GetFullFields.
    /// </summary>
    public void ClearPreviousUpdate(PeerId player)
    {
        previousUpdates.Remove(player);
    }

    /// <summary>
    /// State used to merge rapid hits into one flyup and to throttle shield and resist labels.
    /// </summary>
    float lastDamageDisplayNumber;
    float lastDamageDisplayTime;
    float lastDamageResistDisplayTime;
    Transform lastDamageDisplayTrf;
    /// <summary>
    /// End offsets above the damage point, chosen by damageDisplayCounter so that consecutive
    /// popups spread out.
    /// </summary>
    static Vector2[] damageDisplayOffsets = new Vector2[]
    {
        new Vector2(+0.0f, 2.0f),
        new Vector2(-0.8f, 2.2f),
        new Vector2(+0.9f, 1.7f),
        new Vector2(-1.0f, 1.8f),
        new Vector2(+0.6f, 2.2f),
        new Vector2(-0.1f, 2.4f),
        new Vector2(+1.0f, 2.1f),
        new Vector2(-1.0f, 1.9f),
        new Vector2(+0.1f, 1.6f)
    };
    protected byte damageDisplayCounter;

    /// <summary>
    /// Shows a damage number only on rendering clients, and only when the local player dealt or
    /// took the damage. Shielded hits are suppressed for 3 s after a zero-damage flyup, and resist
    /// labels appear at most once every 3 s. Small hits arriving within NETWORK_UPDATE_PERIOD of
    /// the previous popup are added to its text. Otherwise a new popup is spawned from the PFX
    /// pool, moved, scaled and faded, and despawned when its move completes.
    /// </summary>
    protected void ShowDamageNumberFlyup(
        UnitScript unitBeingDamaged, Vector3 damagePos, float healthChange, bool isHeal, bool isShielded, ElementCategory? elementCategory,
            EffectType effectType, Team damagedTeam, bool damagerIsLocalPlayer, bool isCrit)
	{
        if (!GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless)
        {
            return;
        }
    	if (bucket != EntityBucket.Client)
    	{
    		return;
    	}

    	PlayerRecord localPlayer = GameClient.Instance.GetLocalPlayerRecord();
        var damagedIsLocalPlayer = unitBeingDamaged != null
            && localPlayer != null
            && localPlayer.entity != null
            && unitBeingDamaged.shortId == localPlayer.entity.shortId;
    	if (!damagerIsLocalPlayer && !damagedIsLocalPlayer)
    	{
    		return;
    	}

    	float elapsedSinceLastDamage = Time.time - lastDamageDisplayTime;
        // A shielded hit is skipped when the previous flyup showed zero and less than 3 s have
        // passed.
        if (isShielded && lastDamageDisplayNumber.IsZero() && elapsedSinceLastDamage < 3) { return; }
    	float elapsedSinceLastResistDamage = Time.time - lastDamageResistDisplayTime;

    	string elementalString = null;
        // Despite its name, this is true when the last resist label is more than 3 s old, which is
        // what allows a new one.
        bool hasRecentResistanceFeeback = isElemental(effectType) && elementCategory.HasValue
            && elapsedSinceLastResistDamage > 3;

        bool showShielded = isShielded;
        bool showElemental = !showShielded && hasRecentResistanceFeeback;
        bool showSpecialDamageType = showShielded || showElemental;

        if (isShielded)
        {
            elementalString = "<size=150%>" + TextMachine.GetUI("damage_shielded");
        }
        else if (showElemental)
        {
            var resisted = elementCategory.Value == ElementCategory.Resist || elementCategory.Value == ElementCategory.Armor;
            // Resist and Armor categories get the resisted label; any other category gets the
            // critical label.
            elementalString = "<size=150%>" + elementalEffectSprite(effectType, elementCategory) + TextMachine.GetUI(resisted ? "damage_resisted" : "damage_critical");
            // The timestamp is set before the local-player check below, so the 3 s throttle starts
            // even when that check suppresses the label.
            lastDamageResistDisplayTime = Time.time;
        }

        // Shield and elemental labels are never shown on the local player's own ship.
        if (showSpecialDamageType && damagedIsLocalPlayer)
        {
            // Don't display shielded or elemental resist damage numbers on the player's ship, regardless of who damaged it.
            return;
        }

        // Merging: for example, hits of 1.2 and 0.9 within 0.1 s sum to 2.1, and the existing
        // popup then shows 3 because of CeilToInt. Hits of 2.5 or more always get their own popup.
        if (lastDamageDisplayTrf != null && elapsedSinceLastDamage < NETWORK_UPDATE_PERIOD
             && healthChange < 2.5f)
        {
            lastDamageDisplayNumber += healthChange;
            lastDamageDisplayTrf.GetComponent<TextMeshPro>().text = showSpecialDamageType
                ? elementalString
                : Mathf.CeilToInt(lastDamageDisplayNumber).ToString();
            return;
        }

        // Heals are green, crits yellow, damage to any team other than the AI team reddish, and
        // everything else white.
        Color valsCol = Color.white;
        if (isHeal)
        {
            valsCol = new Color(0.1f, 1, 0.1f, 1);
        }
        else if (isCrit)
        {
            valsCol = Color.yellow;
        }
        else if (damagedTeam != Team.aiTeam)
        {
            valsCol = new Color(1, 0.2f, 0.1f, 1);
        }
        var pool = PoolManager.Pools["PFX"];
        Transform prefab = pool.prefabs["DamageNumber"];
        Vector3 prefabScale = prefab.localScale;
        Transform spawned = pool.Spawn(prefab, damagePos, Quaternion.identity);
        spawned.localScale = prefabScale;
        Camera cam = Camera.main;
        if (cam != null)
        {
            spawned.localRotation = Quaternion.LookRotation(cam.transform.forward);
        }

        // Kills any tweens still running on a reused pooled transform before new ones are started
        // on it.
        DOTween.Kill(spawned);
        lastDamageDisplayTrf = spawned;
        lastDamageDisplayTime = Time.time;
        lastDamageDisplayNumber = healthChange;
	    var textMesh = spawned.GetComponent<TextMeshPro>();
        textMesh.text = showSpecialDamageType
            ? elementalString
            : Mathf.CeilToInt(lastDamageDisplayNumber).ToString();
	    textMesh.color = valsCol;

        Ease ease = isCrit ? Ease.InCubic : Ease.OutCubic;
        float animDuration = showSpecialDamageType ? 2.5f : 1.5f;

        // Crits (which can be non-resisted damage, unlike resisted) POP above all else.
        var popFactor = isCrit ? 2.0f : 1.0f;
        // For example, a prefab x-scale of 1 gives 0.7, or 1.4 for a crit; shield and elemental
        // labels snap to 0.7 without a scale tween.
        float endScale = (prefabScale.x * 0.7f) * (showSpecialDamageType ? 1f : popFactor);
        if (showSpecialDamageType)
        {
            spawned.localScale = Vector3.one * endScale;
        }
        else
	    {
		    spawned.DOScale(endScale, animDuration).SetEase(ease);
	    }
	    Vector3 endOffset = isCrit ? Vector3.up * 0.5f : (showSpecialDamageType ? Vector3.up : Vector3.zero);
	    // The counter modulo 3 selects the end offset, so successive popups land at different
	    // spots.
	    Vector3 endPos = damagePos + damageDisplayOffsets[damageDisplayCounter++ % 3].XYZ() + endOffset;
	    spawned.DOMove(endPos, animDuration).SetEase(ease).OnComplete(() => pool.Despawn(spawned));

        // The fade starts 0.5 s before the move ends and lasts 0.5 s; for example, a 1.5 s move
        // gets a 1.0 s delay, so the text is fully clear as the popup despawns.
        DOTween.To(()=> textMesh.color, x => textMesh.color = x, valsCol.SetA(0), 0.5f)
            .SetDelay(animDuration - 0.5f);
	}

    /// <summary>
    /// The same five effect types that elementalEffectSprite maps to sprite names.
    /// </summary>
    private bool isElemental(EffectType effectType)
    {
        switch (effectType)
        {
            case EffectType.Lightning:
            case EffectType.Water:
            case EffectType.Poison:
            case EffectType.Slow:
            case EffectType.Burn:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a TextMeshPro sprite tag named from the lowercased category and the element. For
    /// example, Resist with Burn gives "resist_fire". It returns an empty string when there is no
    /// category or the effect is not elemental.
    /// </summary>
    private string elementalEffectSprite(EffectType effectType, ElementCategory? category)
    {
        if (!category.HasValue) { return string.Empty; }

        string elementString;
        switch (effectType)
        {
            case EffectType.Lightning:
                elementString = "lightning";
                break;
            case EffectType.Water:
                elementString = "water";
                break;
            case EffectType.Poison:
                elementString = "poison";
                break;
            case EffectType.Slow:
                elementString = "ice";
                break;
            case EffectType.Burn:
                elementString = "fire";
                break;
            default:
                return string.Empty;
        }

	    return string.Format("<sprite name=\"{0}_{1}\">", category.Value.ToString().ToLowerInvariant(), elementString);
    }

    /// <summary>
    /// Variant of the flyup that writes to every TextMesh child and does no gating or merging.
    /// Children whose colour channels sum to more than the threshold take damageColor, while the
    /// others keep their own colour at the new alpha. Each child fades out from 0.5 s to 1.0 s, and
    /// the popup despawns after its 1.5 s move.
    /// </summary>
    protected void ShowSingleDamagePopup(Vector3 damagePos, float healthChange, Team damagedTeam, bool damagerIsLocalPlayer, Color damageColor)
	{
		var pool = PoolManager.Pools["PFX"];
		Transform prefab = pool.prefabs["DamageNumber"];
		Transform spawned = pool.Spawn(prefab, damagePos, Quaternion.identity);
		spawned.localScale = prefab.localScale;
		string text = string.Format("{0}", Mathf.CeilToInt(healthChange));
		List<TextMesh> myTextMeshes = spawned.GetComponentsInChildrenBFS<TextMesh>();

		for (int i = 0; i < myTextMeshes.Count; ++i)
		{
			TextMesh tm = myTextMeshes[i];
			tm.text = text;
			Color c = tm.color.SetA(0.7882353f);
			if (c.r + c.g + c.b > 0.07843137f)
			{
				c = damageColor;
			}
			tm.color = c;

			Color targetColor = tm.color.SetA(0);
			Sequence seq = DOTween.Sequence();
			seq.AppendInterval(0.5f);
			seq.Append(DOTween.To(()=> tm.color, x => tm.color = x, targetColor, 0.5f));
		}

		spawned.DOScale(prefab.localScale.x * 0.7f, 1.5f).SetEase(Ease.OutCubic);
		spawned.DOMove(damagePos + damageDisplayOffsets[damageDisplayCounter++ % 3].XYZ(), 1.5f).SetEase(Ease.OutCubic).OnComplete(() => pool.Despawn(spawned));
	}

    /// <summary>
    /// Art is shown only when rendering is on, and then when there is no gameBase, on clients, or
    /// on a server that is configured to show its units in local play.
    /// </summary>
    public bool DoesShowArt()
    {
        return GlobalConfig.doesRender && (gameBase == null || (gameBase.Bucket == EntityBucket.Client ||
            (gameBase.Bucket == EntityBucket.Server && gameBase.globals.doesShowServerUnitsInLocalPlay)));
    }

    /// <summary>
    /// Spawns and parents the art without keeping world position. It tints server-side units grey
    /// so they can be told apart in local play, initialises the ArtInfo, and then forces the
    /// decoration to be applied again by clearing _appliedDecoration.
    /// </summary>
    protected void SetupArtObject(string artName, string poolName = "Planes")
    {
        if (!DoesShowArt())
        {
            return;
        }
        artPoolName = poolName;
        var pool = PoolManager.Pools[poolName];
        var tuple = GetArtObject(artName, pool, empb);
        artObject = tuple.Item1;
        artInfo = tuple.Item2;
        if (artObject == null)
        {
            return;
        }
        artObject.SetParent(artParent, false);

        if (gameBase != null && gameBase.Bucket == EntityBucket.Server && gameBase.globals.doesShowServerUnitsInLocalPlay)
        {
            ApplyArtTint(Color.grey);
        }

        artInfo.Init();

        _appliedDecoration = false;
        RefreshDecoration();
    }

    /// <summary>
    /// Falls back to the default decoration from SBConfig when the entity has none.
    /// </summary>
    private void RefreshDecoration()
    {
        if (_decoration.HasDecoration)
        {
            ApplyArtDecoration(_decoration);
        }
        else
        {
            ApplyArtDecoration(Decoration.GetDefault(SBConfig.Instance));
        }
    }

    /// <summary>
    /// Resolves the art in order: a prefab with that name in the pool; otherwise a mesh asset
    /// placed on a generic textured prefab (when a palette texture is listed) or a generic
    /// untextured one; otherwise the UnknownArt prefab. A missing texture logs an error and pauses
    /// the editor through Debug.Break. It returns a null pair when the spawned prefab has no
    /// ArtInfo.
    /// </summary>
    public static Smooth.Algebraics.Tuple<Transform, ArtInfo> GetArtObject(
        string artName, SpawnPool pool,
        EntityMaterialPropertyBlock empb, Transform parent = null)
    {
        MeshAsset asset = null;
        TextureAsset texAsset = null;
        string usePrefabName = artName;
        string mainTex;

        if (!pool.prefabs.ContainsKey(usePrefabName))
        {
            asset = GameClient.Instance.MeshAssets.ByName.GetDefault(usePrefabName, null);
            if (asset != null)
            {
                if (SBConfig.Instance.unitPaletteTextures.TryGetValue(usePrefabName, out mainTex))
                {
                    usePrefabName = "GenericPlaneTexturedMesh";
                    texAsset = GameClient.Instance.TextureAssets.ByName.GetDefault(mainTex, null);
                    if (texAsset == null)
                    {
                        Jot.Error("Missing texture asset named", mainTex, "in art", artName, " -- check PlaneTextureAssets, and if the texture is missing from there, hit the Postprocess button.");
                        Debug.Break();
                    }
                }
                else
                {
                    usePrefabName = "GenericPlaneMesh";
                }
            }
            else
            {
                if (!CommandLine.IsAutopilotHeadless)
                {
                    Jot.Warn("Art named ", artName, "not found in", pool.poolName);
                }
                usePrefabName = "UnknownArt";
            }
        }
        Transform artObject = pool.Spawn(pool.prefabs[usePrefabName], parent);
        artObject.localRotation = Quaternion.identity;
        artObject.localScale = Vector3.one;
        ArtInfo artInfo = artObject.GetComponent<ArtInfo>();
        if (artInfo == null)
        {
            Jot.Warn("No artInfo for prefab ", usePrefabName, "art", artName);
            return Tuple.Create((Transform)null, (ArtInfo)null);
        }
        // Mesh-asset art gets the asset's mesh and bounds, and its centre is forced to zero.
        if (asset != null)
        {
            var mf = artObject.GetComponent<MeshFilter>();
            mf.sharedMesh = asset.meshAsset;
            artInfo.bounds = asset.meshAsset.bounds;
            artInfo.OverrideCenter = Vector3.zero;
            artInfo.ShouldOverrideCenter = true;
            if (texAsset != null)
            {
                // The block is cleared so that only the main texture is applied to each renderer.
                empb.Clear();
                empb.AddMainTex(texAsset.textureAsset);
                for (int i = 0; i < artInfo.renderers.Length; ++i )
                {
                    var rend = artInfo.renderers[i];
                    if (rend == null)
                    {
                        continue;
                    }
                    empb.Apply(rend);
                }
            }
        }
        // Offsets the art by its centre so that the centre sits at the parent's origin.
        artObject.localPosition = -artInfo.GetCenter();

        artInfo.SetHighPoly(false);
        return Tuple.Create(artObject, artInfo);
    }

    /// <summary>
    /// If decorations, a tint or shield strength changed the property block, the art is reset to
    /// the default decoration and an empty block before being despawned, so the pooled object does
    /// not carry this entity's look.
    /// </summary>
    protected void DespawnCompositeArt()
    {
        if (artObject != null)
        {
            if (this.isNonstandardPropertyBlock)
            {
                ClearArtDecoration();
                empb.Clear();
                for (int i = 0; i < artInfo.renderers.Length; ++i)
                {
                    empb.Apply(artInfo.renderers[i]);
                }
                isNonstandardPropertyBlock = false;
            }
            PoolManager.Pools[artPoolName].Despawn(artObject);
            artObject = null;
            artInfo = null;
        }
    }

    public NetBuffer GetEntOptions()
    {
        return _entOptions;
    }

    /// <summary>
    /// Applies a uniform scale; when colliderObject is still the default from Awake, this scales
    /// the entity's own GameObject as well.
    /// </summary>
    protected virtual void scaleRendererTransforms(float scale)
    {
        this.artParent.transform.localScale = new Vector3(scale, scale, scale);
        if (this.colliderObject != null)
        {
            this.colliderObject.transform.localScale = new Vector3(scale, scale, scale);
        }
    }

    /// <summary>
    /// Paired with AddSelfToTagIndex; the entity leaves the tag index when it is despawned.
    /// </summary>
    protected virtual void OnDespawned()
    {
        RemoveSelfFromTagIndex();
    }

    /// <summary>
    /// For each renderer, empb is filled with Copy(rend), gets the extra colours (Color.clear where
    /// the decoration sets none) and the livery texture, and is applied back. Trail overrides are
    /// reset to null first, so a decoration without a trail id, or with an id that has no config,
    /// removes any previous override before SetupArt runs.
    /// </summary>
    public static void ApplyDecoration(ArtInfo artInfo, Decoration decoration, EntityMaterialPropertyBlock empb, TextureCatalog liveryTexCatalog, string liverySuffix,
        PlaneEffects planeEffects = null)
    {
        if (artInfo == null)
        {
            return;
        }
        if (artInfo.renderers == null || artInfo.renderers.Length <= 0)
        {
            return;
        }

        for (int i = 0; i < artInfo.renderers.Length; ++i)
        {
            var rend = artInfo.renderers[i];
            if (rend == null)
            {
                continue;
            }
            empb.Copy(rend);

            empb.AddExtraColor1(decoration.color1 ?? Color.clear);
            empb.AddExtraColor2(decoration.color2 ?? Color.clear);
            empb.AddExtraColor3(decoration.color3 ?? Color.clear);
            empb.AddLiveryTex(decoration.GetLiveryTexture(liveryTexCatalog, liverySuffix));

            empb.Apply(rend);
        }

        if (planeEffects != null)
        {
            var cfg = SBConfig.Instance;
            var pool = PoolManager.Pools["Trails"];

            planeEffects.NormalTrailPrefabOverride = null;
            if (decoration.normalTrailId.HasValue)
            {
                var trailCfg = cfg.TrailFXConfigs.Get(decoration.normalTrailId.Value);

                if (trailCfg != null)
                {
                    planeEffects.NormalTrailPrefabOverride = pool.prefabs[trailCfg.prefabName];
                }
            }

            planeEffects.SuperTrailPrefabOverride = null;
            if (decoration.superTrailId.HasValue)
            {
                var trailCfg = cfg.TrailFXConfigs.Get(decoration.superTrailId.Value);

                if (trailCfg != null)
                {
                    planeEffects.SuperTrailPrefabOverride = pool.prefabs[trailCfg.prefabName];
                }
            }

            planeEffects.SetupArt(artInfo.transform);
        }
    }

    protected virtual string GetLiverySuffix()
    {
        return null;
    }

    /// <summary>
    /// empb is cleared first, so values left from earlier calls are not carried into the tint.
    /// </summary>
    public static void ApplyTint(ArtInfo artInfo, Color color, EntityMaterialPropertyBlock empb)
    {
        if (artInfo == null)
        {
            return;
        }
        if (artInfo.renderers == null || artInfo.renderers.Length <= 0)
        {
            return;
        }

        empb.Clear();
        for (int i = 0; i < artInfo.renderers.Length; ++i)
        {
            var rend = artInfo.renderers[i];
            if (rend == null)
            {
                continue;
            }
            empb.ApplyAddTint(rend, color);
        }
    }

    /// <summary>
    /// Same clear-then-apply pattern as ApplyTint, but for shield strength.
    /// </summary>
    public static void ApplyShieldStrength(ArtInfo artInfo, float strength, EntityMaterialPropertyBlock empb)
    {
        if (artInfo == null)
        {
            return;
        }
        if (artInfo.renderers == null || artInfo.renderers.Length <= 0)
        {
            return;
        }
        
        empb.Clear();
        for (int i = 0; i < artInfo.renderers.Length; ++i)
        {
            var rend = artInfo.renderers[i];
            if (rend == null)
            {
                continue;
            }
            empb.ApplyShieldStrength(rend, strength);
        }
    }

    /// <summary>
    /// Requires art to be set up, since artInfo is read without a null check.
    /// </summary>
    public Bounds GetArtBounds()
    {
        return artInfo.bounds;
    }

    /// <summary>
    /// Records the default as already applied, so a later ApplyArtDecoration with the same
    /// decoration is skipped. PlaneEffects is not passed in, so trail overrides are cleared here
    /// directly instead of through SetupArt.
    /// </summary>
    public void ClearArtDecoration()
    {
        var deco = Decoration.GetDefault(SBConfig.Instance);
        _appliedDecoration = true;
        _lastAppliedDecoration = deco;

        ApplyDecoration(artInfo, deco, empb, AssetReferences.Instance.LiveryTextureCatalog, GetLiverySuffix(), null);
        var effects = GetComponent<PlaneEffects>();
        if (effects != null)
        {
            effects.NormalTrailPrefabOverride = null;
            effects.SuperTrailPrefabOverride = null;
        }
    }

    /// <summary>
    /// Does nothing without art or when the same decoration is already applied.
    /// isNonstandardPropertyBlock only ever turns on here; it is cleared in DespawnCompositeArt.
    /// </summary>
    public void ApplyArtDecoration(Decoration decoration)
    {
        if (artObject == null)
        {
            return;
        }

        if (_appliedDecoration && _lastAppliedDecoration == decoration)
        {
            return;
        }

        var planeEffects = this.GetComponent<PlaneEffects>();

        _appliedDecoration = true;
        _lastAppliedDecoration = decoration;
        ApplyDecoration(artInfo, decoration, empb, AssetReferences.Instance.LiveryTextureCatalog, GetLiverySuffix(), planeEffects);
        isNonstandardPropertyBlock |= decoration.HasDecoration;
    }

    /// <summary>
    /// Any tint with non-zero alpha marks the block as needing a reset on despawn.
    /// </summary>
    public void ApplyArtTint(Color color)
    {
        if (artObject == null)
        {
            return;
        }
        ApplyTint(artInfo, color, empb);
        isNonstandardPropertyBlock |= color.a > 0;
    }
    /// <summary>
    /// Any positive shield strength marks the block as needing a reset on despawn.
    /// </summary>
    public void ApplyArtShieldStrength(float strength)
    {
        if (artObject == null)
        {
            return;
        }
        ApplyShieldStrength(artInfo, strength, empb);
        isNonstandardPropertyBlock |= strength > 0;
    }

    public virtual IList<GunMountInfo> GetGunMounts()
    {
        return null;
    }

    /// <summary>
    /// Casts from the entity toward the collider along its velocity, or along its facing when it is
    /// stationary, on the collider's layer only, for the distance to the collider's centre. If a
    /// hit point lies beyond its collider's centre along that direction, the method returns early.
    /// A hit on the given collider reflects the velocity about the hit normal.
    /// </summary>
    protected void Ricochet(Collider2D collider)
    {
        Vector3 p = transform.position;
        Vector3 offset = collider.transform.position - p;
        bool stationary = currentVelocity == Vector2.zero;
        Vector2 direction = stationary ? currentRotation.FromAngle() : currentVelocity.normalized;
        int numHits = Physics2D.RaycastNonAlloc(
			p,
			direction,
            s_tmpHits,
			offset.magnitude,
			1 << collider.transform.gameObject.layer);
        
        Vector2 ricochetVelocity = currentVelocity;

        for (int i = 0; i < numHits; ++i)
        {
            RaycastHit2D hit = s_tmpHits[i];
            Vector2 forwardHit = hit.point - hit.collider.transform.position.XY();
            bool isAhead = Vector2.Dot(direction, forwardHit) > 0;
            if (isAhead)
            {
                if (stationary)
                {
                    // A stationary entity is given speed 1 along its facing, so it has something
                    // to bounce with.
                    currentVelocity = direction * 1;
                }
                return;
            }

            if (s_tmpHits[i].collider == collider)
            {
                if (stationary)
                {
                    currentVelocity = direction * 1;
                }
                // Reflection v - 2(v·n)n: for example, v=(3,-4) with n=(0,1) gives v·n=-4, so the
                // result is (3,4).
                ricochetVelocity = currentVelocity - 2 * (Vector2.Dot(currentVelocity, hit.normal) * hit.normal);
            }
        }

        currentVelocity = ricochetVelocity;
    }

    /// <summary>
    /// Depends only on the connected server's role being Nexus, not on anything about this entity.
    /// </summary>
    public bool IsOnGround()
    {
        return GameClient.Instance.ConnectedServerRole == ServerRole.Nexus;
    }

    public override string ToString()
    {
        return "[" + gameObject.name+ " " + this.GetType() + " " + shortId + "]";
    }

    public virtual bool HasTag(string tag)
    {
        return false;
    }

    public virtual void GetTags(List<string> tags)
    {
    }

    public void RemoveSelfFromTagIndex()
    {
        this.gameBase.tagIndex.RemoveFromIndex(this);
    }

    public void AddSelfToTagIndex()
    {
        this.gameBase.tagIndex.AddToIndex(this);
    }

    /// <summary>
    /// Entities without a clientOnly restriction are visible to every peer; otherwise only the
    /// matching peer can see them.
    /// </summary>
    public bool IsVisibleBy(PeerId playerId)
    {
        return clientOnly.HasValue == false || clientOnly.Value == playerId;
    }

    public virtual bool IsValidGuidanceTarget()
    {
        return true;
    }

    protected ArtReplacementConfig artReplacement;

    public virtual void SetArtReplacement(ArtReplacementConfig _artReplacement)
    {
        artReplacement = _artReplacement;
    }

    /// <summary>
    /// Returns the stored replacement, which is null when none has been set.
    /// </summary>
    public virtual ArtReplacementConfig GetArtReplacement()
    {
        if (artReplacement != null)
        {
            return artReplacement;
        }
        return null;
    }

    protected string ApplyArtReplacement(string art)
    {
        return ArtReplacementConfig.ApplyPrefab(art, artReplacement);
    }

    /// <summary>
    /// Prefers the animator recorded on ArtInfo, falls back to an Animator on the art object, and
    /// returns null when there is no art.
    /// </summary>
    public Animator GetAnimator()
    {
        if (artInfo != null && artInfo.animator != null)
        {
            return artInfo.animator;
        }
        if (artObject != null)
        {
            return artObject.GetComponent<Animator>();
        }
        return null;
    }
}
