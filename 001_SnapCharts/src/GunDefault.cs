/// <summary>
/// One rule of a GunDefaults entry: a gun whose damage, or whose bullet speed, falls in the range
/// [min, max) gets the bullet size, prefab, hue and palette given here. A range with neither bound
/// set is no condition; a bound left out is open. Unset results (NaN, empty) change nothing.
/// </summary>
public class GunDefault
{
    public float damageMin = float.NegativeInfinity;
    public float damageMax = float.PositiveInfinity;
    public float speedMin = float.NegativeInfinity;
    public float speedMax = float.PositiveInfinity;

    public float useBulletSize = float.NaN;
    public string usePrefab;
    public string useHue;
    public string usePalette;

    public bool HasDamageCondition { get; private set; }
    public bool HasSpeedCondition { get; private set; }

    /// <summary>Turns the bounds read from the document into conditions; runs after each load.</summary>
    public void Setup()
    {
        HasDamageCondition = !float.IsNegativeInfinity(damageMin) || !float.IsPositiveInfinity(damageMax);
        HasSpeedCondition = !float.IsNegativeInfinity(speedMin) || !float.IsPositiveInfinity(speedMax);
    }
}
