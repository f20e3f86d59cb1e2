using UnityEngine;

// This class helps us to place a camera on a desired position, with a desired angle from a target.

[ExecuteInEditMode, RequireComponent (typeof(Camera))]
public class PreviewCamera : MonoBehaviour {
    // Target around which the camera will fly.
    public GameObject Target;
    // This will offset look at position.
    [Tooltip("This will offset look at position")]
    public Vector3 TargetOffset;
    // This will offset the camera source position.
    [Tooltip("This will offset the camera source position")]
    public Vector3 CameraOffset;
    // If this script is part of the map, we need a pointer to the fly around center.
    public FlyAroundCenter FlyAroundCenter;
    // Distance from camera to target.
    [Tooltip("Distance from camera to target")]
    public float Distance = 10f;
    // Camera view direction.
    [Tooltip("Camera view direction")]
    public Vector3 Direction = new Vector3(1f, -1f, 0f);
    // Clipping area around the target. Increase until the target is not clipped.
    [Tooltip("Clipping area around the target. Increase until the target is not clipped.")]
    public float ClippingArea = 20f;

    private Camera cam;

    private void Awake() {
        cam = GetComponent<Camera>();
    }

    // This function tries to position the camera and adjust its clipping to match the given settings.
    private void Setup() {
        if (Target != null) {
            // Normalizing lets Distance alone set the range; a zero Direction leaves the camera at
            // the target plus CameraOffset.
            transform.position = Target.transform.position - Direction.normalized*Distance + CameraOffset;
            cam.transform.LookAt(Target.transform.position + TargetOffset);
            // With the defaults, 10 - 20 gives -10, so the floor keeps the near plane at 0.1 and
            // the far plane at 30.
            cam.nearClipPlane = Mathf.Max(0.1f, Distance - ClippingArea);
            cam.farClipPlane = Distance + ClippingArea;
        }
    }

    /// <summary>
    /// LateUpdate sees target movement from this frame's Update, and it also runs in edit mode.
    /// </summary>
    void LateUpdate() {
        Setup();
    }
    
    public void SetFlyAroundCenter(bool flyAroundCenter) {
        if (FlyAroundCenter == null) return;
        FlyAroundCenter.SetActive(flyAroundCenter);
    }
}
