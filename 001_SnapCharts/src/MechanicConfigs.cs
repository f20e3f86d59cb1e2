/*
 * Plain config shapes: a starting item per slot, and camera settings that must all be present.
 */
using DarkConfig;

public class StartingItem {
    public EquipmentSlot slot;
    public string item;
}

[ConfigMandatory]
public class CameraConfig {
    public float tiltAngle;

    /// <summary>
    /// Tilt is offset from straight down: a tilt of 30 gives -60 degrees.
    /// </summary>
    public float angle {
        get { return -90f + tiltAngle; }
    }

    public float fov;

    public float sideLength;
    public float sideLengthFadeTime;
    public float sideLengthStayTime;

    public bool isOrthographic;
    public float orthographicSize;

    public bool doesCameraRotateWithPlayer;
    public float cameraRotationTimeConstant;
    public float cameraRotationMaxRate;

    public float audioListenerHeight;
}
