/// <summary>
/// Three parts numbered 0 to 2; the default zero value is Art.
/// </summary>
public enum PlanePartToFollow
{
    Art,
    Collider,
    Aim
}
