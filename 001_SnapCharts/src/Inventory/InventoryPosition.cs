/*
 * Identifies where an item sits in an inventory: a location, plus an index for list-like locations
 * or an equipment slot for equipped ones, and a validity flag. Positions are built directly, from
 * JSON written by Save, or through FirstIn, and they compare by value across all four fields.
 * IsConsistent checks that the index fits the kind of location, and ToString formats each kind
 * differently.
 */
using System;
using LitJson;

namespace Inventory
{
    public struct InventoryPosition : IEquatable<InventoryPosition>
    {
        /// <summary>
        /// Only isValid is set, so the other fields keep their defaults. Because equality also
        /// compares IsValid, this never equals a valid position whose fields hold the same
        /// defaults. default(InventoryPosition) is also invalid.
        /// </summary>
        public static readonly InventoryPosition Invalid = new InventoryPosition { isValid = false };

        public readonly InventoryLocation location;
        public readonly int index;
        public readonly EquipmentSlot slot;
        /// <summary>
        /// Not readonly and not saved. It is false for any default instance.
        /// </summary>
        bool isValid;

        public InventoryPosition(InventoryLocation location, int index)
        {
            this.location = location;
            this.index = index;
            this.slot = EquipmentSlot.Plane; // default
            this.isValid = true;
        }

        /// <param name="isAlternative">Alterantive equipment slot?</param>
        public InventoryPosition(EquipmentSlot slot, bool isAlternative = false)
        {
            this.location = isAlternative ? InventoryLocation.Equipped_Alternative : InventoryLocation.Equipped;
            this.slot = slot;
            this.index = -1; // no index for equipped items because those slots asserted by hardware in ship
            this.isValid = true;
        }

        public InventoryPosition(InventoryLocation location, EquipmentSlot slot, int index)
        {
            this.location = location;
            this.slot = slot;
            this.index = index;
            this.isValid = true;
        }
        
        /// <summary>
        /// Reads the three keys that Save writes. isValid is not stored, so every loaded position
        /// is valid.
        /// </summary>
        public InventoryPosition(JsonData data)
        {
            index = (int)data["pos_idx"];
            location = (InventoryLocation)(int)data["pos_loc"];
            slot = (EquipmentSlot)(int)data["pos_slot"];
            isValid = true;
        }

        /// <summary>
        /// Cargo and Permanent start at index 0. Any location that the switch does not list yields
        /// Invalid.
        /// </summary>
        public static InventoryPosition FirstIn(InventoryLocation location)
        {
            switch (location)
            {
                case InventoryLocation.Cargo:
                case InventoryLocation.Permanent:
                    return new InventoryPosition(location, 0);

                case InventoryLocation.Equipped:
                case InventoryLocation.Equipped_Alternative:
                {
                    throw new NotImplementedException("todo: get equipment first from UGUIHud (!!)");
                }
            }
            return Invalid;
        }

        public void Save(JsonData data)
        {
            data["pos_idx"] = index;
            data["pos_loc"] = (int)location;
            data["pos_slot"] = (int)slot;
        }

        public bool Equals(InventoryPosition other)
        {
            return location == other.location && index == other.index && slot == other.slot && IsValid == other.IsValid;
        }

        public override bool Equals(object obj)
        {
            if (base.Equals(obj))
                return true;

            return obj is InventoryPosition && Equals((InventoryPosition) obj);
        }

        public override int GetHashCode()
        {
            int hashCode = location.GetHashCode();
            // Because + binds tighter than ^, each step computes (h * 33) ^ next. isValid is left
            // out, so Invalid and a zeroed valid position share a hash, and Equals still tells
            // them apart.
            hashCode = (hashCode << 5) + hashCode ^ slot.GetHashCode();
            hashCode = (hashCode << 5) + hashCode ^ index.GetHashCode();
            return hashCode;
        }

        public bool IsValid { get { return isValid; } }

        /// <summary>
        /// Is position consistent with location type.
        /// </summary>
        public bool IsConsistent { get {
                // True for equipped locations only when the index is -1, and for other locations
                // only when the index is 0 or more. For example, Equipped with index 3 or Cargo
                // with index -1 gives false.
                return   (location == InventoryLocation.Equipped_Alternative && index == -1)
                   ||    (location == InventoryLocation.Equipped && index == -1)
                   || !( (location == InventoryLocation.Equipped || location == InventoryLocation.Equipped_Alternative) 
                            || index < 0);
            } }

        /// <summary>
        /// Delegates to Equals, so all four fields, validity included, must match.
        /// </summary>
        public static bool operator ==(InventoryPosition a, InventoryPosition b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(InventoryPosition a, InventoryPosition b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // Checked first, so an invalid position shows none of its fields.
            if (!isValid)
                return string.Format("[Invalid]");

            if (location == InventoryLocation.Equipped)
                return string.Format("[Equipped {0}]", slot);
            
            if (location == InventoryLocation.Equipped_Alternative)
                return string.Format("[Equipped_Alternative {0}]", slot);
            
             // Non-equipped locations show the index and omit the slot, e.g. [Cargo 2].
             return string.Format("[{0} {1}]", location, index);
        }
    }
}
