/// <summary>
/// Seven gun groups numbered 0 to 6; the default zero value is Main.
/// </summary>
public enum GunGroup
{
    Main,
    Secondary,
    Armor,
    Engine,
    Death,
    Maneuver,
    Skills
}
