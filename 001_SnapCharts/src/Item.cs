/*
 * Describes a loot item. It matches inventory entries either by exact id or, when id is empty, by
 * tier and an optional slot. FromDoc also derives publishVisibility when the doc does not set it,
 * and GetReliableHash folds the fields into one int.
 */
using DarkConfig;
using UnityEngine;

public class Item : ReliablyHashable
{
    public readonly string id;
    public readonly EquipmentSlot? slot;
    public readonly int tier;
    public bool publishVisibility = true;
    public readonly PublishWeight publishWeight = PublishWeight.Vague;
    public readonly InstantLoot instant;

    public static Item FromDoc(Item existing, DocNode doc)
    {
        if(existing == null)
        {
            existing = new Item();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        // When the doc leaves publishVisibility unset, the slot from the id's item config takes
        // precedence over this item's own slot. Energy, Health and Consumable slots then hide the
        // item. Example: an id whose config slot is Health gives publishVisibility = false.
        if(!doc.ContainsKey("publishVisibility"))
        {
            var slot = existing.slot;
            if(existing.id != null)
            {
                var itemConfig = SBConfig.Instance.GetItemConfig(existing.id);
                if(itemConfig != null)
                {
                    slot = itemConfig.slot;
                }
            }

            if(slot != null && (slot.Value == EquipmentSlot.Energy || slot.Value == EquipmentSlot.Health || slot.Value == EquipmentSlot.Consumable))
            {
                existing.publishVisibility = false;
            }
        }

        return existing;
    }

    /// <summary>
    /// With an id set, only the defId is compared. Otherwise the inventory item's config must have
    /// this tier and, if slot has a value, this slot.
    /// </summary>
    public bool IsMatch(InventoryItem invItem)
    {
        if(!string.IsNullOrEmpty(this.id))
        {
            return invItem.defId == this.id;
        }
        else
        {
            var itemConfig = SBConfig.Instance.GetItemConfig(invItem.defId);
            return itemConfig.tier == this.tier
                && (!this.slot.HasValue || itemConfig.slot == this.slot.Value);
        }
    }

    public int GetReliableHash()
    {
        int hash = 0;

        hash = (hash * 397) ^ id.GetReliableHash();
        // A Nullable's GetHashCode is 0 when it has no value, so an item with no slot adds 0 here.
        hash = (hash * 397) ^ slot.GetHashCode();
        hash = (hash * 397) ^ tier.GetReliableHash();
        hash = (hash * 397) ^ instant.GetReliableHashNullCheck();
        hash = (hash * 397) ^ publishVisibility.GetReliableHash();
        hash = (hash * 397) ^ publishWeight.GetReliableHash();

        return hash;
    }
}
