/*
 * Abstract base for dockable building entities. On the client, when the local player's unit
 * overlaps the trigger, it picks an unblocked exit quadrant, computes a docked pose and asks the
 * unit to dock, passing OnDocked as the callback. A unit then moves through attemptingToDock,
 * docked and the time-stamped undocking map. LateFixedUpdate drops undocking entries older than
 * two seconds, after which the trigger can start a new dock. OnDocked runs the subclass's OnDock
 * task and either undocks the unit or hands it to OnDockComplete, depending on how the task ends.
 */
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;

public abstract class Building : Entity
{
    public UnityEngine.GameObject artPrefab;
    public bool IsNEExitBlocked;
    public bool IsSEExitBlocked;
    public bool IsSWExitBlocked;
    public bool IsNWExitBlocked;
    public string AnnounceClientTrigger;
    public string DockedClientTrigger;
    protected static readonly UTask<string> DOCK_IN_PROGRESS;

    protected abstract UTask<string> OnDock();

    private UnityEngine.Vector3 localPlaneDockedPosition;
    private float localPlaneDockedRotation;

    /// <summary>
    /// The three collections hold the docking state of each unit, and OnTriggerEnter2D ignores any
    /// unit found in any of them.
    /// </summary>
    private System.Collections.Generic.HashSet<UnitScript> attemptingToDock = new System.Collections.Generic.HashSet<UnitScript>();
    private System.Collections.Generic.HashSet<UnitScript> docked = new System.Collections.Generic.HashSet<UnitScript>();
    /// <summary>
    /// Maps each unit to the Time.time at which it was last undocked, so it is not re-docked at
    /// once.
    /// </summary>
    private System.Collections.Generic.Dictionary<UnitScript, float> undocking = new System.Collections.Generic.Dictionary<UnitScript, float>();
    public float DockingRadius = 1.0f;

    protected virtual void OnDockComplete(UnitScript dockedUnit)
    {
    }

    public float AnnounceTimeout = 0.5f;

    protected override void Init(EntityParams initParams)
    {
        base.Init(initParams);

        attemptingToDock.Clear();
        docked.Clear();
        undocking.Clear();
        // Clears the tracking sets so no unit state carries over into a fresh Init.
        descriptor.minUpdateInterval = 1000.0f; // doesn't really make sense to get updates about these
        descriptor.visibleRadius = 10.0f; // we always want to know when the player is near

        if (initParams.Flags.Is(EntityFlags.IsClient))
        {
            SetupArtObject(artPrefab.name, "Planes");
        }
    }

    protected override void Awake()
    {
        base.Awake();

        if (!string.IsNullOrEmpty(AnnounceClientTrigger))
        {
            // Repeats every AnnounceTimeout seconds, with the first call also after that delay.
            InvokeRepeating("Announce", AnnounceTimeout, AnnounceTimeout);
        }
    }

    void Announce()
    {
        // An inactive object skips this tick but keeps the repeat scheduled.
        if (!this.gameObject.activeInHierarchy)
        {
            return;
        }
        if (GameClient.Instance != null && !string.IsNullOrEmpty(AnnounceClientTrigger))
        {
            GameClient.Instance.TriggerClientEvent(AnnounceClientTrigger, this.transform.position, this.shortId);
        }
        else if (!this.gameBase.IsClient)
        {
            CancelInvoke("Announce");
        }
    }
    
    void OnTriggerEnter2D(UnityEngine.Collider2D collider)
    {
        if (!isDockable) return;
        if (!this.gameBase.IsClient)
        {
            return;
        }

        UnitScript unitScript = Entity.GetUnitScriptFromCollider(collider);
        if (unitScript == null)
        {
            VeldeNia.Common.Jot.Warn("collider", collider, "triggered building but without a UnitScript");
            return;
        }

        if (unitScript == UnitScript.localPlayerUnitScript)
        {
            // OnTriggerStay2D calls this every physics step, so this guard keeps a unit that is
            // already being handled from starting a second dock.
            if (docked.Contains(unitScript) || attemptingToDock.Contains(unitScript) || undocking.ContainsKey(unitScript))
            {
                return;
            }

            UnityEngine.Vector3 exitDir;
            exitDir = (unitScript.transform.position - this.transform.position).normalized;

            float exitAngle = VeldeNia.Common.MathPlus.NormalizeAngle0To360(Vector3Extensions.Angle2D(exitDir));
            // Steps 90 degrees at a time through the quadrants until one is open; for example, 100
            // (NW) with NW blocked becomes 190 (SW).
            while (!IsAllowedToExit(exitAngle))
                exitAngle = (exitAngle + 90.0f) % 360.0f;
            UnityEngine.Vector2 exitDirVec = ExitDirFromExitAngle(exitAngle);

            // The position uses the raw direction from the building, while the rotation uses the
            // quadrant's diagonal.
            localPlaneDockedPosition = exitDir * DockingRadius + this.transform.position;
            localPlaneDockedRotation = Utils.RotationFromDirection(exitDirVec);

            bool didStartDock = unitScript.doDock(localPlaneDockedPosition, localPlaneDockedRotation, OnDocked, this);
            if (didStartDock)
            {
                attemptingToDock.Add(unitScript);
                GameClient.Instance.TriggerLocalInstantEffect("maneuverDockingInitiate");
            }
        }
    }

    /// <summary>
    /// Quadrants go counter-clockwise from 0: [0,90) NE, [90,180) NW, [180,270) SW, and the rest
    /// SE.
    /// </summary>
    bool IsAllowedToExit(float exitAngle)
    {
        if (exitAngle < 90.0f)
            return !IsNEExitBlocked;
        if (exitAngle < 180.0f)
            return !IsNWExitBlocked;
        if (exitAngle < 270.0f)
            return !IsSWExitBlocked;
        return !IsSEExitBlocked;
    }

    UnityEngine.Vector2 ExitDirFromExitAngle(float exitAngle)
    {
        // Snaps to the quadrant's 45-degree diagonal: 100 gives floor(100/90)=1, so 45+90=135.
        float angleAtAlignment = 45.0f + Mathf.Floor(exitAngle / 90.0f) * 90.0f;
        return UnityEngine.Vector2.right.RotateBy2D(angleAtAlignment);
    }

    void OnTriggerStay2D(UnityEngine.Collider2D collider)
    {
        OnTriggerEnter2D(collider);
    }

    void OnDocked(UnitScript us)
    {
        if (gameBase.MyPeerRole == Copper.PeerRole.Client)
        {
            TriggerMusicForEnteringBuilding();
        }
        attemptingToDock.Remove(us);
        docked.Add(us);
        GameClient.Instance.TriggerLocalInstantEffect("maneuverDocking");
        // Subclasses return the dock's work as a task, and a null task adds no continuation, so
        // the unit stays in docked.
        UTask<string> onDockTask = OnDock();
        if (onDockTask != null)
        {
            onDockTask.OnComplete += (_)=> {
                // this continuation is provided for all sorts of Buildings system behaviors
                GameClient.Instance.TriggerLocalInstantEffect("maneuverDockingUndocked");
                TriggerMusicForExitingBuilding();
                // A faulted task or an empty result undocks the unit; a non-empty result goes to
                // OnDockComplete, and the unit leaves docked without an undocking timestamp.
                if (onDockTask.IsFaulted)
                {
                    Undock(us);
                    return;
                }

                if (string.IsNullOrEmpty(onDockTask.Result))
                {
                    Undock(us);
                }
                else
                {
                    OnDockComplete(us);
                    docked.Remove(us);
                }
            };
        }

        // Fires unless the task exists and has already faulted by the time this line runs.
        if (GameClient.Instance != null && !string.IsNullOrEmpty(DockedClientTrigger) && (onDockTask == null || !onDockTask.IsFaulted))
        {
            GameClient.Instance.TriggerClientEvent(DockedClientTrigger, this.transform.position, this.shortId);
        }
    }
    public string OverlayMusicId
    {
        get
        {
            return AnnounceClientTrigger;
        }
    }
    void TriggerMusicForEnteringBuilding()
    {
         SteambirdsAudioMixer.insideBuilding = OverlayMusicId;
    }
    void TriggerMusicForExitingBuilding()
    {
       SteambirdsAudioMixer.insideBuilding = null;
    }
    private List<UnitScript> m_tempRemoval = new List<UnitScript>();
    protected void Undock(UnitScript us)
    {
        EnsureNotAttemptingToDock(us);
        docked.Remove(us);
        // Re-undocking refreshes the timestamp, so the two-second cooldown starts over.
        if (undocking.ContainsKey(us))
        {
            undocking[us] = UnityEngine.Time.time;
        }
        else
        {
            undocking.Add(us, UnityEngine.Time.time);
        }
        us.unDock();
    }

    protected void EnsureNotAttemptingToDock(UnitScript maybeDocking)
    {
        attemptingToDock.Remove(maybeDocking);
    }

    /// <summary>
    /// Reuses the pose from the most recent dock attempt on this building, which stays at default
    /// values if no attempt has been made.
    /// </summary>
    protected void ForceDocked(UnitScript newDocker)
    {
        docked.Add(newDocker);
        newDocker.PutInDockedStateImmediately(localPlaneDockedPosition, localPlaneDockedRotation);
    }

    public override void Kill(KillInfo killInfo)
    {
        DespawnCompositeArt();
        base.Kill(killInfo);
    }


    private bool isDockable = true;

    public override void LateFixedUpdate(float elapsed)
    {
        base.LateFixedUpdate(elapsed);
        // Expired keys are collected first because removing entries from a Dictionary while
        // enumerating it invalidates the enumerator.
        System.Collections.Generic.Dictionary<UnitScript, float>.Enumerator iter = undocking.GetEnumerator();
        float timeNow = UnityEngine.Time.time;
        m_tempRemoval.Clear();
        while (iter.MoveNext())
        {
            // Keeps a unit blocked from re-docking for two seconds after Undock.
            if ((timeNow - iter.Current.Value) > 2.0f)
            {
                m_tempRemoval.Add(iter.Current.Key);
            }
        }
        for (int i = 0; i < m_tempRemoval.Count; i++)
        {
            undocking.Remove(m_tempRemoval[i]);
        }
    }

    public override bool HasTag(string tag)
    {
        return base.HasTag(tag) || tag == "building";
    }

    public override void GetTags(List<string> tags)
    {
        base.GetTags(tags);
        tags.Add("building");
    }

    public virtual string Title { get { return string.Empty; } }
    public virtual bool IsInteresting() { return false; }
}
