/// <summary>
/// Adds None at 0, so each slot's number is one higher than in PortraitSlotEnum.
/// </summary>
public enum PortraitSlotExclusionEnum
{
    None,
    Base,
    Beak,
    Deco,
    Clothes,
    Eye,
    Hat,
    Mask,
    Pattern
}
