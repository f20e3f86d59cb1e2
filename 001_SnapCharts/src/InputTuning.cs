/*
 * Asset that holds input tuning. A response curve turns a steering delta into a turn-speed
 * multiplier. Per-channel mode and slew fields are packed by the Get...Config methods into
 * Element.Config values for rudder, throttle and gun rotation.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "SO/InputTuning")]
public class InputTuning : ScriptableObject
{
    public bool OverrideSettings;

    [Header("Curve to get a multiplier for the turning speed depending on the delta")]
    public AnimationCurve RudderResponseToAngle;
    public float RudderResponseToAngleMultiplierX;
    public float RudderResponseToAngleMultiplierY;

    [Header("Limits the change/s for certain values")]
    public Element.Mode rudderMode;
    public float rudderSlew0 = 20f;
    public float rudderSlew1 = 20f;
    public float rudderSlew2;
    public float rudderSlew3;
    public float rudderSlew4;
    public Element.Mode throttleMode;
    public float throttleSlew0 = 1f;
    public float throttleSlew1 = 1f;
    public float throttleSlew2;
    public float throttleSlew3;
    public float throttleSlew4;
    public Element.Mode gunRotationMode = Element.Mode.SmoothDamp;
    public float gunRotationSlew0 = 0.1f;
    public float gunRotationSlew1 = 720f;
    public float gunRotationSlew2;
    public float gunRotationSlew3;
    public float gunRotationSlew4;

    public float CalcRudderResponseToAngle(float steerDelta)
    {
        // Scales the input by MultiplierX before sampling the curve, then scales the sample by
        // MultiplierY. Example: delta 30, X 0.01 and Y 2 sample the curve at 0.3 and double the
        // result.
        return RudderResponseToAngle.Evaluate(steerDelta * RudderResponseToAngleMultiplierX) * RudderResponseToAngleMultiplierY;
    }

    /// <summary>
    /// Copies the mode, the circular flag and the first two slew values into a new Element.Config.
    /// </summary>
    private Element.Config GetConfig(Element.Mode mode, float slew0, float slew1, bool circular)
    {
        return new Element.Config()
        {
            Mode = mode,
            Circular = circular,
            Slew0 = slew0,
            Slew1 = slew1
        };
    }

    public Element.Config GetRudderConfig()
    {
        return GetConfig(rudderMode, rudderSlew0, rudderSlew1, false);
    }

    public Element.Config GetThrottleConfig()
    {
        return GetConfig(throttleMode, throttleSlew0, throttleSlew1, false);
    }

    public Element.Config GetGunRotationConfig()
    {
        // Gun rotation is the only channel built with Circular set to true.
        return GetConfig(gunRotationMode, gunRotationSlew0, gunRotationSlew1, true);
    }
}
