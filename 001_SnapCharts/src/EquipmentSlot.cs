/// <summary>
/// Sixteen kinds of equipment slot; declaration order fixes their integer values, starting at Plane
/// = 0.
/// </summary>
public enum EquipmentSlot
{
    Plane,
    Armor,
    Engine,
    Clockwork,
    MainGun,
    SecondaryAttack,
    Health,
    Energy,
    Consumable,
    Portal,
    Upgrade,
    UserUpgrade,
    ConsumableAction,
    Quest,
    DeathGun,
    ManeuverGun
}
