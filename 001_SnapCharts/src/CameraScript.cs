using System;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// The main camera's script: follows its target (an entity or a fixed point) from above at the
/// tilt and distance of the camera config, zooms with the territory and the plane, shakes, shows
/// the jam static when the player's plane is hurt or jammed, fades the screen to black and back,
/// and keeps the audio listener over the target.
/// </summary>
[RequireComponent(typeof(Camera))]
public class CameraScript : MonoBehaviour
{
    public static CameraScript Instance { get; private set; }

    public Transform audioListener;
    /// <summary>
    /// Black overlay faded in by FadeToBlack.
    /// </summary>
    public CanvasGroup fadeOverlay;
    /// <summary>
    /// Static overlay shown by the jam effect.
    /// </summary>
    public CanvasGroup jamOverlay;

    /// <summary>
    /// Seconds the camera takes to catch up with its target.
    /// </summary>
    public float smoothTime = 0.3f;
    /// <summary>
    /// Until this time the camera stays where it is.
    /// </summary>
    [NonSerialized]
    public float holdPositionUntil;
    public bool jamEnabled = true;
    /// <summary>
    /// The jam static's strength when the plane is hurt but not jammed.
    /// </summary>
    public float jamHurtStrength = 0.5f;
    /// <summary>
    /// World units of shake per shake level.
    /// </summary>
    public float shakeScale = 0.2f;

    Camera cam;
    Entity targetEntity;
    Vector3? lookAtPos;
    Vector3 velocity;
    float zoomMultiplier = 1f;
    float zoom = 1f;
    float zoomVelocity;
    float shakeLevel;
    float shakeUntil;
    float jamSize = 1f;
    float jamEmphasisUntil;

    void Awake()
    {
        Instance = this;
        cam = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    static CameraConfig Config
    {
        get { return SBConfig.Instance != null ? SBConfig.Instance.cameraConfig : null; }
    }

    #region target
    /// <summary>
    /// Follows entity; null stops following and leaves the look-at point in charge.
    /// </summary>
    public void SetTargetEntity(Entity entity)
    {
        targetEntity = entity;
        if (entity != null)
        {
            lookAtPos = null;
        }
    }

    public void SetLookAtPos(Vector3 pos)
    {
        lookAtPos = pos;
    }

    /// <summary>
    /// Where the camera looks: the followed entity, else the look-at point; null for neither.
    /// </summary>
    public Vector3? GetTargetPosition()
    {
        if (targetEntity != null)
        {
            return targetEntity.transform.position;
        }
        return lookAtPos;
    }

    /// <summary>
    /// Jumps to the target without catching up.
    /// </summary>
    public void SnapToTarget()
    {
        Vector3? target = GetTargetPosition();
        if (target.HasValue)
        {
            zoom = zoomMultiplier;
            transform.position = CameraPositionFor(target.Value);
            velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// The zoom: the territory's multiplier times the plane's.
    /// </summary>
    public void SetSideLengthMultiplier(float multiplier, float planeMultiplier)
    {
        zoomMultiplier = multiplier * planeMultiplier;
    }

    /// <summary>
    /// How far the target shows from the screen centre, in pixels.
    /// </summary>
    public Vector2 GetVisibleDeltaScreen()
    {
        Vector3? target = GetTargetPosition();
        if (!target.HasValue)
        {
            return Vector2.zero;
        }
        Vector3 onScreen = cam.WorldToScreenPoint(target.Value);
        return new Vector2(onScreen.x - Screen.width * 0.5f, onScreen.y - Screen.height * 0.5f);
    }

    Vector3 CameraPositionFor(Vector3 target)
    {
        CameraConfig config = Config;
        if (config == null)
        {
            return target;
        }
        float distance = config.sideLength * zoom * 0.5f / Mathf.Tan(config.fov * 0.5f * Mathf.Deg2Rad);
        return target + transform.rotation * new Vector3(0f, 0f, -distance);
    }
    #endregion

    #region effects
    public void Shake(float level, float time)
    {
        shakeLevel = Mathf.Max(shakeLevel, level);
        shakeUntil = Mathf.Max(shakeUntil, Time.time + time);
    }

    /// <summary>
    /// 1 is a healthy plane without static; less shows more static.
    /// </summary>
    public void SetJamSize(float size)
    {
        jamSize = Mathf.Clamp01(size);
    }

    /// <summary>
    /// Full static for that many seconds (the plane is jammed).
    /// </summary>
    public void EmphasizeJamFor(float seconds)
    {
        jamEmphasisUntil = Time.time + seconds;
    }

    public void DeemphasizeJam()
    {
        jamEmphasisUntil = 0f;
    }

    public void FadeToBlack(float time)
    {
        Fade(1f, time);
    }

    public void FadeToClear(float time)
    {
        Fade(0f, time);
    }

    void Fade(float alpha, float time)
    {
        if (fadeOverlay == null)
        {
            return;
        }
        DOTween.Kill(fadeOverlay);
        if (time <= 0f)
        {
            fadeOverlay.alpha = alpha;
        }
        else
        {
            fadeOverlay.DOFade(alpha, time).SetId(fadeOverlay);
        }
    }
    #endregion

    void LateUpdate()
    {
        CameraConfig config = Config;
        if (config != null)
        {
            cam.orthographic = config.isOrthographic;
            cam.fieldOfView = config.fov;
            float zoomTime = config.sideLengthFadeTime > 0f ? config.sideLengthFadeTime : smoothTime;
            zoom = Mathf.SmoothDamp(zoom, zoomMultiplier, ref zoomVelocity, zoomTime);
            cam.orthographicSize = config.orthographicSize * zoom;
            Vector3 euler = transform.eulerAngles;
            transform.rotation = Quaternion.Euler(config.angle, 0f, RotationAround(config, euler.z));
        }

        Vector3? target = GetTargetPosition();
        if (target.HasValue && Time.time >= holdPositionUntil)
        {
            Vector3 wanted = CameraPositionFor(target.Value);
            transform.position = Vector3.SmoothDamp(transform.position, wanted, ref velocity, smoothTime);
        }
        if (Time.time < shakeUntil || shakeLevel > 0f)
        {
            transform.position += (Vector3)(UnityEngine.Random.insideUnitCircle * shakeLevel * shakeScale);
            if (Time.time >= shakeUntil)
            {
                shakeLevel = Mathf.MoveTowards(shakeLevel, 0f, Time.deltaTime * 4f);
            }
        }

        if (audioListener != null && target.HasValue)
        {
            float height = config != null ? config.audioListenerHeight : 0f;
            audioListener.position = target.Value + new Vector3(0f, 0f, -height);
        }

        if (jamOverlay != null)
        {
            float strength = Time.time < jamEmphasisUntil ? 1f : (1f - jamSize) * jamHurtStrength;
            jamOverlay.alpha = jamEnabled ? strength : 0f;
        }
    }

    /// <summary>
    /// The camera's roll: it turns after the followed entity's heading when the config says so,
    /// no faster than the config's rate.
    /// </summary>
    float RotationAround(CameraConfig config, float current)
    {
        if (!config.doesCameraRotateWithPlayer || targetEntity == null)
        {
            return 0f;
        }
        float wanted = targetEntity.transform.eulerAngles.z;
        float step = Mathf.DeltaAngle(current, wanted) * Mathf.Clamp01(Time.deltaTime / Mathf.Max(config.cameraRotationTimeConstant, 0.0001f));
        float maxStep = config.cameraRotationMaxRate * Time.deltaTime;
        return current + Mathf.Clamp(step, -maxStep, maxStep);
    }
}
