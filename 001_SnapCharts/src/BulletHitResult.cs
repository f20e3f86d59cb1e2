/// <summary>
/// Stored in a byte; None is 0 and ElementalArmor is 4.
/// </summary>
public enum BulletHitResult : byte
{
    None,
    Damage,
    Shield,
    ElementalWeak,
    ElementalArmor
}
