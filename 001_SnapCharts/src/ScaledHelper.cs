using UnityEngine;

/// <summary>
/// Rounds values to the nearest multiple of 1/scale, so values that differ by less than a step
/// store the same.
/// </summary>
public static class ScaledHelper
{
    public static float SnapToScale(float value, int scale)
    {
        return Mathf.Round(value * scale) / scale;
    }

    public static Vector3 SnapToScale(Vector3 value, int scale)
    {
        return new Vector3(SnapToScale(value.x, scale), SnapToScale(value.y, scale), SnapToScale(value.z, scale));
    }
}
