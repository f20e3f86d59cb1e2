/*
 * Unity art component that mirrors a UnitScript's state onto a child Animator and rotates its own
 * transform on each art update. Init finds the owning UnitScript among the parents, or drops it
 * once this transform is no longer under it. Until both the unit and the Animator are found,
 * updates do nothing. Each Set flag opts into one animator parameter, and rotation and the forward
 * and right blend values are smoothed over SmoothTime.
 */
using UnityEngine;
using VeldeNia.Common;

public class UnitScriptAnimator : ArtInfo.ComplexChild
{
    private Animator animator;
    private UnitScript unitScript;
    private bool isAttacking = false;

    /// <summary>
    /// Smoothed values and their SmoothDamp velocities persist between frames; leftVel is the
    /// velocity used for right.
    /// </summary>
    private float forward;
    private float forwardVel;
    private float right;
    private float leftVel;
    private float rotation;
    private float rotationVel;

    [Tooltip("Rotate this Transform to align with movement or aim.")]
    public RotateModeType RotateMode;
    
    [Tooltip("Enable this to override the normal rotate mode for one maneuver state.")]
    public bool HasManeuverRotateModeOverride;
    public RotateModeType RotateModeOverride;
    public UnitScript.States RotateModeOverrideManeuver;

    [Tooltip("Sets movement relative to aim in the Animator (forward, right)")]
    public bool SetForwardAndRight;

    [Tooltip("Sets attacking bool based on statefull gunmount effect")]
    public bool SetAttacking;

    [Tooltip("Sets chilling bool")]
    public bool SetChilling;

    [Tooltip("Sets superspeeding bool")]
    public bool SetSuperspeeding;

    [Tooltip("Sets maneuvering bool")]
    public bool SetManeuver;
    [Tooltip("Sets maneuvering 1 bool")]
    public bool SetManeuver1;
    [Tooltip("The state that sets the maneuvering 1 bool")]
    public UnitScript.States Maneuver1State;
    [Tooltip("Sets maneuvering 2 bool")]
    public bool SetManeuver2;
    [Tooltip("The state that sets the maneuvering 2 bool")]
    public UnitScript.States Maneuver2State;

    [Tooltip("Sets moving bool")]
    public bool SetMoving;

    public float SmoothTime = 0.1f;

    void Awake()
    {
        animator = GetComponentInChildren<Animator>();
    }

    public override void ArtInfoUpdate(float elapsed)
    {
        if (unitScript == null || animator == null)
            return;

        var rotateMode = RotateMode;
        // The override applies only while the unit is in exactly the configured maneuver state.
        if(HasManeuverRotateModeOverride && unitScript.CurrentState == RotateModeOverrideManeuver)
        {
            rotateMode = RotateModeOverride;
        }

        // isAttacking is refreshed only here, so outside BOTH mode it keeps its last value, which
        // starts false.
        if (rotateMode == RotateModeType.BOTH && SetAttacking)
        {
            isAttacking = unitScript.HasStatefulEffect(StatefulEffectInstance.SourceType.GunMount);
        }

        if (rotateMode != RotateModeType.NONE)
        {
            float targetRotation = 0;
            switch (rotateMode)
            {
                case RotateModeType.BOTH:
                    // BOTH follows the limited gun rotation while attacking and the movement
                    // rotation otherwise.
                    targetRotation = isAttacking ? unitScript.getLimitedGunRotation() : unitScript.currentRotation;
                    break;
                case RotateModeType.AIM:
                    targetRotation = unitScript.getLimitedGunRotation();
                    break;
                case RotateModeType.MOVE:
                    targetRotation = unitScript.currentRotation;
                    break;
                default:
                    break;
            }

            // SmoothDampAngle takes the shorter way round, so going from 350 to 10 turns 20
            // degrees, not 340.
            rotation = Mathf.SmoothDampAngle(rotation, targetRotation, ref rotationVel, SmoothTime);
            // The angle is negated, so a rising rotation turns the art clockwise in Unity's 2D
            // view.
            transform.rotation = Quaternion.Euler(0, 0, -rotation);
        }

        if (SetForwardAndRight)
        {
            float rot = unitScript.currentRotation;
            float aim = unitScript.currentAim;

            // The offset of movement from aim becomes a unit vector (sin, cos): rot 30 with aim 0
            // gives right 0.5 and forward 0.866, and the sign step makes -30 give right -0.5.
            float relativeRotation = MathPlus.NormalizeAngle(rot - aim);
            float sign = Mathf.Sign(relativeRotation);
            float relativeRotationRad = Mathf.Abs(relativeRotation) * Mathf.Deg2Rad;

            var dir = new Vector2((sign * Mathf.Sin(relativeRotationRad)), Mathf.Cos(relativeRotationRad));

            // Smoothing keeps the blend values from snapping when movement or aim changes
            // abruptly.
            forward = Mathf.SmoothDamp(forward, dir.y, ref forwardVel, SmoothTime);
            right = Mathf.SmoothDamp(right, dir.x, ref leftVel, SmoothTime);

            animator.SetFloat("forward", forward);
            animator.SetFloat("right", right);
        }

        if (SetAttacking)
        {
            animator.SetBool("attacking", isAttacking);
        }

        if (SetChilling)
        {
            // Either the chilling flag or a chilling state is enough.
            bool chilling = unitScript.IsChilling || unitScript.IsChillingState;
            animator.SetBool("chilling", chilling);
        }

        if (SetSuperspeeding)
        {
           var superspeeding = unitScript.SuperSpeedActive;
            animator.SetBool("superspeeding", superspeeding);
        }

        if (SetManeuver)
        {
            // Any state other than Default and the three Chilling states counts, including Slow
            // and Dash.
            var maneuvering = unitScript.CurrentState != UnitScript.States.Default &&
                              unitScript.CurrentState != UnitScript.States.Chilling &&
                              unitScript.CurrentState != UnitScript.States.Chilling_Intro &&
                              unitScript.CurrentState != UnitScript.States.Chilling_Outro;
            animator.SetBool("maneuvering", maneuvering);
        }

        if (SetManeuver1)
        {
            animator.SetBool("maneuvering1", unitScript.CurrentState == Maneuver1State);
        }

        if (SetManeuver2)
        {
            animator.SetBool("maneuvering2", unitScript.CurrentState == Maneuver2State);
        }

        if (SetMoving)
        {
            // A squared speed above 0.1 means a speed above about 0.316.
            bool moving = unitScript.currentVelocity.sqrMagnitude > 0.1f;
            animator.SetBool("moving", moving);
        }
    }

    private void Init()
    {
        // The lookup runs only when a parent exists; a cached unit that HasParent no longer finds
        // above this transform is cleared, so a later Init can find the new owner.
        if (unitScript == null && transform.parent != null)
        {
            unitScript = GetComponentInParent<UnitScript>();            
        }
        else if (unitScript != null && !transform.HasParent(unitScript.transform)) 
        {
            unitScript = null;
        }

        // Only the transform's local rotation is reset; the smoothed rotation field is kept, so
        // the next update reapplies the last smoothed angle.
        transform.localRotation = Quaternion.identity;
    }

    public override void ArtInfoInit(ArtInfo artInfo)
    {
        Init();
    }

    /// <summary>
    /// NONE leaves the transform's rotation untouched; BOTH switches between aim and movement
    /// depending on attacking.
    /// </summary>
    public enum RotateModeType
    {
        BOTH,
        AIM,
        MOVE,
        NONE
    }
}
