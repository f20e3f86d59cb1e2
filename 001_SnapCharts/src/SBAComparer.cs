/*
 * Supplies one shared equality comparer for EquipmentSlot keys, comparing with == and hashing by
 * the slot's integer value.
 */
using System.Collections.Generic;

public static class SBAComparer
{
    public static readonly EquipmentSlotComparer EquipmentSlot = new EquipmentSlotComparer();

    public class EquipmentSlotComparer : IEqualityComparer<EquipmentSlot>
    {
        public bool Equals(EquipmentSlot x, EquipmentSlot y) { return x == y; }
        public int GetHashCode(EquipmentSlot obj) { return (int)obj; }
    }
}
