/// <summary>
/// Hose is 3 and Sprinkler is set to 5, so no member has the value 4.
/// </summary>
public enum FireMode
{
    Aimed,
    ArcRight,
    ArcLeft,
    Hose,
    Sprinkler = 5,
    SprinklerTurnback,
    JustShootDammit
}
