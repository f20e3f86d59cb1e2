/*
 * Holds the per-emitter state that ExplicitParticleManager reads each frame. This covers the
 * source system and its shared global clone, the followed transform with a local offset and
 * rotation, and the timing, distance or one-shot bookkeeping for each emission type.
 */
using UnityEngine;


public class ExplicitEmitter {
    public ParticleSystem system;
    public ParticleSystem globalSystem;

    public Quaternion rotationRelativeToTransform = Quaternion.identity;

    public Vector3 offsetRelativeToTransform;
    public Transform transform;

    public bool enabled = true;
    public ExplicitEmissionType type;

    public float scale;
    public bool useRotation;
    public Vector3 lastEmitLocation;

    /// <summary>
    /// Squared spacing between distance emissions, so it can be compared with squared movement.
    /// </summary>
    public float emitDistanceSq;
    public float lastEmitTime;
    public float emissionTimeDelta;

    public float initialDeadline;
    public int initialParticles;
    public Quaternion initialRotation;

    public Vector3 position {
        get {
            // A zero offset skips TransformPoint and uses the transform position as it is.
            if (offsetRelativeToTransform.sqrMagnitude == 0f) {
                return transform.position;
            }
            return transform.TransformPoint(offsetRelativeToTransform);
        }
    }

    public Quaternion rotation {
        get {
            return transform.rotation * rotationRelativeToTransform;
        }
    }
}
