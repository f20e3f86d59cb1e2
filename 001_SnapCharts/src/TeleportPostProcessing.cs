/*
 * Full-screen teleport effect. The static IsTeleporting flag re-enables the most recently awoken
 * instance. LateUpdate copies the flag into the Animator, keeps the effect active for one second
 * after teleporting stops, and then disables the component. While active, OnRenderImage passes
 * colour, cloud rotation, cloud offset and zoom values to a hidden shader material and blits
 * through it; otherwise it copies the screen unchanged.
 */
using UnityEngine;

public class TeleportPostProcessing : MonoBehaviour
{
    public static Vector2 TeleportingDirection;

    public Animator Animator;
    public bool IsActive = true;

    public Texture CouldTexture;
    public Vector2 CouldTexScale;
    public Vector2 CouldTexOffset;
    public Color FullscreenColor;
    public bool Testing;

    [Tooltip("The game will fill in this value to rotate the cloud texture offset")]
    public Vector2 Direction;
    public Vector2 FactorRot;
    public Vector2 FactorOff;
    public float CloudRotationAngleOffset;
    public float CloudOffsetAngleOffset;
    [Tooltip("Blend effect between cloud tex and color")]
    public float LerpCloudColor;
    [Tooltip("Blend between zoomed screen and effect")]
    public float LerpScreenEffect;
    public float Zoom;
    public Vector3 TeleportDirectionAxis = new Vector3(0, 0, 1);

    private static bool _isTeleporting;
    private Material material;
    private static TeleportPostProcessing _instance;
    private float lastTeleportingTime;

    /// <summary>
    /// Gets or sets a value indicating whether this instance is teleporting.
    /// use static variable to make access it faster
    /// </summary>
    /// <value><c>true</c> if this instance is teleporting; otherwise, <c>false</c>.</value>
    public static bool IsTeleporting
    {
        get { return _isTeleporting; }
        set
        {
            _isTeleporting = value;
            // Setting false never disables the component; LateUpdate does that once IsActive
            // lapses.
            if (_isTeleporting && _instance != null)
            {
                _instance.enabled = true;
            }
        }
    }

    void Awake()
    {
        _instance = this;
        material = new Material(Shader.Find("Hidden/TeleportEffect"));
    }

    void LateUpdate()
    {
        // Testing skips all updates, so inspector values drive the effect.
        if (Testing)
        {
            return;
        }

        // Disabling stops later LateUpdate calls; only setting IsTeleporting to true turns the
        // component back on.
        if (!IsActive)
        {
            this.enabled = false;// Update not work when script not enable
        }
        Animator.SetBool("teleporting", IsTeleporting);

        CloudRotationAngleOffset = AngleInDeg(TeleportingDirection);

        if (IsTeleporting)
        {
            lastTeleportingTime = Time.time;
            IsActive = true;
        }
        else
        {
            // Example: if teleporting ends at time 10, IsActive stays true until 11, and the next
            // frame then disables the component.
            IsActive = Time.time - lastTeleportingTime < 1.0f;
        }
    }

    /// <summary>
    /// Angle of the vector in degrees, measured clockwise from up, in the range 0 to 360.
    /// </summary>
    /// <returns>Angle in Degrees.</returns>
    public static float AngleInDeg(Vector2 v)
    {
        // Atan2(x, y) measures clockwise from up in the range -180 to 180, and negative x adds
        // 360. For example, (-1, 0) gives -90 and then 270, while (1, 0) gives 90.
        if (v.x < 0)
        {
            return 360 - (Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg * -1);
        }
        else
        {
            return Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;
        }
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (!IsActive)
        {
            Graphics.Blit(source, destination);
            return;
        }
        material.SetColor("_FullscreenColor", FullscreenColor);
        material.SetFloat("_LerpCloudColor", LerpCloudColor);
        material.SetFloat("_LerpScreenEffect", LerpScreenEffect);
        material.SetTexture("_CloudTex", CouldTexture);
        material.SetTextureScale("_CloudTex", CouldTexScale);
        var dir = Direction;
        dir.Scale(FactorRot);
        var ang = (TeleportPostProcessing.AngleInDeg(dir) + CloudRotationAngleOffset) * Mathf.Deg2Rad;

        // The angle is packed for the shader as a 2x2 rotation matrix: cos, -sin, sin, cos.
        material.SetVector("_RotationMat2", new Vector4(Mathf.Cos(ang),
            -Mathf.Sin(ang),
            Mathf.Sin(ang),
            Mathf.Cos(ang)));

        var off = Direction;
        off.Scale(FactorRot);
        var offAngle = TeleportPostProcessing.AngleInDeg(off) + CloudOffsetAngleOffset;

        // Rotates the configured cloud offset about TeleportDirectionAxis by offAngle degrees; the
        // default z axis keeps the rotation in the texture plane.
        var offTex = Quaternion.Euler(TeleportDirectionAxis * offAngle) * CouldTexOffset;
        material.SetTextureOffset("_CloudTex", offTex);

        // fact is 1 - Zoom, and factInv and addFact map the range fact to 1 - fact onto 0 to 1.
        // For example, Zoom 0.75 gives fact 0.25, factInv 2 and addFact -0.5.
        var fact = -Zoom + 1;
        var factInv = 1 / (1 - 2 * fact);
        var addFact = -fact / (1 - 2 * fact);
        material.SetVector("_Zoom", new Vector4(Zoom, factInv, addFact, fact));
        Graphics.Blit(source, destination, material);
    }
}
