/// <summary>
/// Extension predicates that classify equipment slots, plus an equality comparer for EquipmentSlot
/// keys. Equippability comes from InventoryDisplay, and the other tests combine it with fixed slot
/// checks.
/// </summary>
public static class EquipmentSlotHelpers
{
    public static bool HasAlternativeSlot(this EquipmentSlot slot)
    {
        return slot == EquipmentSlot.MainGun;
    }

    public static bool IsEquippable(this EquipmentSlot slot)
    {
        return InventoryDisplay.IsValidEquipmentSlot(slot);
    }

    public static bool IsSlotPerformable(this EquipmentSlot slot)
    {
        // DeathGun and ManeuverGun count as performable even when InventoryDisplay does not treat
        // them as equippable.
        return ( slot == EquipmentSlot.DeathGun || slot == EquipmentSlot.ManeuverGun || IsEquippable( slot ) );
    }

    public static bool IsPermanentUpgrade(this EquipmentSlot slot)
    {
        return (slot == EquipmentSlot.Upgrade || slot == EquipmentSlot.UserUpgrade );
    }

    /// <summary>
    /// Used on inventory clicks.
    /// </summary>
    public static bool IsActionableFromInventory(this EquipmentSlot slot)
    {
        return IsEquippable(slot) || IsPermanentUpgrade(slot) || slot == EquipmentSlot.ConsumableAction;
    }
}

// Used for implementing dictionary on enums in Unity iOS and preventing HashCode based allocs
public class EquipmentSlotComparer : System.Collections.Generic.IEqualityComparer<EquipmentSlot>
{
   public bool Equals(EquipmentSlot a, EquipmentSlot b)
   {
       return a == b;
   }

   /// <summary>
   /// The hash is the enum's integer value, so MainGun hashes to 4.
   /// </summary>
   public int GetHashCode(EquipmentSlot obj)
   {
       return (int)obj;
   }
}
