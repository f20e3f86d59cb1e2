using UnityEngine;

/// <summary>
/// Constants shared across the game.
/// </summary>
public static class Magic
{
    // Chat line colours.
    public static readonly Color COLOR_POSITIVE = new Color(0.45f, 1f, 0.45f);
    public static readonly Color COLOR_NEGATIVE = new Color(1f, 0.4f, 0.4f);
    public static readonly Color COLOR_WARN = new Color(1f, 0.8f, 0.25f);

    /// <summary>
    /// The PFX pool prefab for muzzle flashes without one of their own.
    /// </summary>
    public const string DEFAULT_MUZZLE_FLASH = "MuzzleFlash";

    // Seconds the mouse must rest on something before it counts as hovering.
    public const float MOUSE_HOVER_DURATION_UI = 0.15f;
    public const float MOUSE_HOVER_DURATION_RADAR_MARKER = 0.3f;

    /// <summary>
    /// The error text of a payment the player cancelled; the server tells cancels from other
    /// errors by it.
    /// </summary>
    public const string PAYMENT_ERROR_CANCEL = "payment_canceled";

    // Event types of in-app purchase tracking.
    public const string TRACKING_IAP_TYPE_ATTEMPT = "attempt";
    public const string TRACKING_IAP_TYPE_CANCEL = "cancel";
    public const string TRACKING_IAP_TYPE_ERROR = "error";
    public const string TRACKING_IAP_TYPE_SUCCESS = "success";
}
