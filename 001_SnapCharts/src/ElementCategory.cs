/// <summary>
/// Four categories numbered 0 to 3; the default zero value is Weakness.
/// </summary>
public enum ElementCategory
{
    Weakness,
    Weak,
    Resist,
    Armor
}
