/// <summary>
/// Three emission kinds numbered 0 to 2; the default zero value is Time.
/// </summary>
public enum ExplicitEmissionType
{
    Time,
    Distance,
    Initial
}
