/// <summary>
/// Eight portrait slots numbered 0 to 7; the default zero value is Base.
/// </summary>
public enum PortraitSlotEnum
{
    Base,
    Beak,
    Deco,
    Clothes,
    Eye,
    Hat,
    Mask,
    Pattern
}
