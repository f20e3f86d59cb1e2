/*
 * Shift+F10 toggles rendering for every camera carrying this component. The flag is static, so one
 * toggle is shared by all of them.
 */
using VeldeNia.Common;
using UnityEngine;


[RequireComponent(typeof(Camera))]
public class DisableCameraOnKey : MonoBehaviour {

    public static bool IsDisabled {
        get {
            return isDisabled;
        }
    }

    private static bool isDisabled;
    private static int frameOfLastChange;

    private Camera cam;

    void OnEnable() {
        cam = GetComponent<Camera>();
    }

    void Update() {

        // Every instance sees the same key press in that frame, so recording the frame makes only
        // the first instance flip the flag.
        if (Time.frameCount > frameOfLastChange) {
            if (Input.GetKeyDown(KeyCode.F10)) {

                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                    isDisabled = !isDisabled;
                    frameOfLastChange = Time.frameCount;
                    Jot.Out("Toggle UI rendering. Is is now", isDisabled ? "DISABLED" : "ENABLED");
                }
            }
        }

        if (cam != null) {
            // Each camera follows the shared flag every frame, so cameras enabled later also pick
            // up the current state.
            if (cam.enabled != !isDisabled) {
                cam.enabled = !isDisabled;
            }
        }
    }
}
