/// <summary>
/// Three roles numbered 0 to 2; the default zero value is Susceptibility.
/// </summary>
public enum ElementRole
{
    Susceptibility,
    Damage,
    Amount
}
