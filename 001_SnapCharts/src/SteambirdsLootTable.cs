/*
 * Rolls loot from a list of loot table definitions. The caller's Rng is passed by ref, so every
 * draw advances the caller's own generator state. The list overload runs each table in order and
 * appends into one shared DrawnLoot. The per-table overload checks the table's conditions and
 * picks one weighted ItemSet. It then decides usability and protected slots, passes instant
 * entries straight through, and turns the other entries into LootElements. A LootElement is either
 * a fixed item name or a slot and tier, resolved against bucketed item configs and filtered by
 * which item tags the target unit allows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;

public static class SteambirdsLootTable
{
	public static List<LootTableDef> EmptyLootTables = new List<LootTableDef>();

    public class DrawnLoot
    {
        public List<string> items;
        public List<InstantLoot> instants;
    }
    public static DrawnLoot DrawLoot(List<LootTableDef> lootTables, int baseTier, UnitScript targetUnit, Inventory.StandardInventory stdInv, ref VeldeNia.Common.Rng rng )
    {
        // The using block disposes the detector block on every return path, including the early
        // one below.
        using (AnomalyScript.Detector.Block("DrawLoot"))
        {
            // build a raw list
            DrawnLoot loot = new DrawnLoot()
            {
                items = new List<string>(),
                instants = new List<InstantLoot>()
            };

            // A null table list yields an empty DrawnLoot rather than null, so callers can always
            // read both lists.
            if (lootTables == null)
                return loot;

            foreach ( LootTableDef def in lootTables )
            {
                // Both lists are shared by all tables, so results pile up in table order.
                DrawLoot(def, baseTier, targetUnit, stdInv, ref loot.items, ref loot.instants, ref rng);
            }

            return loot;
        }
    }

    public enum LootUsability
    {
        None = 0,
        Usable,
        Unusable
    }

    /// <summary>
    /// Each early return leaves items and instants untouched: an empty table, unmet conditions, or
    /// a picked ItemSet that is null or has no items.
    /// </summary>
    public static void DrawLoot(LootTableDef def, int baseTier, UnitScript targetUnit, Inventory.StandardInventory stdInv, ref List<string> items, ref List<InstantLoot> instants, ref VeldeNia.Common.Rng rng)
    {
        if (def.lootTable == null || def.lootTable.Length == 0)
        {
            return;
        }

        // Null conditions mean the table always applies.
        if (def.conditions != null && !def.AreConditionsSatisfied(targetUnit))
        {
            return;
        }


        // Exactly one ItemSet is chosen, weighted by its weight, and all of its items are drawn
        // together.
        ItemSet itemSet = RandomPlus.PickRandomWeighted(def.lootTable, (itS) => itS.weight, ref rng);
		if( itemSet == null || itemSet.items == null )
        {
			return;
        }

        // draw all the items in this item set
        LootUsability usable = LootUsability.None;

        // The roll is scaled by 100, so usableChance reads as a percentage; a negative chance
        // skips the roll and uses no random number. Example: chance 30 and roll 0.2 give 20 < 30,
        // so the result is Usable. Either roll can set Usable and neither clears it, and Unusable
        // is never chosen in this method.
        if(def.usableChance >= 0.0f)
        {
            if( (rng.GetNextFloat() * 100.0f) < def.usableChance )
            {
                usable = LootUsability.Usable;
            }
        }
        if (itemSet.usableChance >= 0.0f)
        {
            if ((rng.GetNextFloat() * 100.0f) < itemSet.usableChance)
            {
                usable = LootUsability.Usable;
            }
        }

        // Protected slots are the union of the table's and the ItemSet's ensureUsableSlots. The
        // set stays null when neither defines any, which switches slot filtering off in
        // FilterByUsability.
        HashSet<EquipmentSlot> usableSlots = null;
        if ( def.ensureUsableSlots != null )
        {
            usableSlots = new HashSet<EquipmentSlot>(def.ensureUsableSlots);
        }
        if (itemSet.ensureUsableSlots != null)
        {
            if (usableSlots == null)
                usableSlots = new HashSet<EquipmentSlot>();

            foreach (EquipmentSlot slot in itemSet.ensureUsableSlots)
            {
                usableSlots.Add(slot);
            }
        }

        if (itemSet.items != null)
        {
            for (int i = 0; i < itemSet.items.Length; i++)
            {
                Item itemData = itemSet.items[i];
                // Instant entries bypass tier and usability handling and go into instants as they
                // are.
                if (itemData.instant != null)
                {
                    // just pass this up the chain, individual providers at the top know if they can use this or not
                    instants.Add(itemData.instant);
                    continue;
                }


                LootElement el = new LootElement(itemData);
                // baseTier - 1 is passed as extra tiers, and GetItem adds it only when positive.
                // Example: tier 3 with baseTier 4 gives tier 6, while baseTier 1 leaves tier 3 as
                // configured.
                string itemId = el.GetItem(baseTier - 1, usable, usableSlots, targetUnit, stdInv, ref rng);
                // A null or empty id means no config matched, so nothing is added.
                if (!string.IsNullOrEmpty(itemId))
                {
                    items.Add(itemId);
                }

            }
        }
    }
    
    public class LootElement
    {
        public string itemName;
        public EquipmentSlot? slot;
        static readonly EquipmentSlot[] slotsForUnspecifiedItems = new EquipmentSlot[] { EquipmentSlot.Armor, EquipmentSlot.Engine, EquipmentSlot.MainGun, EquipmentSlot.SecondaryAttack };
        /// <summary>
        /// Left null when the element has a fixed itemName; GetItem reads tier.Value only after
        /// that name check.
        /// </summary>
        int? tier;

        public LootElement(Item item)
        {
            if (item.id != null)
            {
                itemName = item.id;                
            }
            else
            {
                if(item.slot != null )
                {
                    this.slot = item.slot;
                }
                else
                {
                    this.slot = null;
                }
                this.tier = item.tier;
            }
        }
        public LootElement(string _itemName)
        {
            itemName = _itemName;
        }

        public LootElement(EquipmentSlot _slot, int _tier)
        {
            slot = _slot;
            tier = _tier;
        }

        /// <summary>
        /// When no filtering applies (no target unit, or neither a usability mode nor protected
        /// slots), the same list is returned, not a copy. Usable keeps items whose tag the unit
        /// allows, and Unusable keeps the rest; both return before usableSlots is consulted. With
        /// protected slots only, an item the unit cannot use is dropped only if its slot is
        /// protected. For example, an unusable Armor item is removed when Armor is protected, while
        /// an unusable Engine item is kept.
        /// </summary>
        List<ItemConfig> FilterByUsability(List<ItemConfig> rawItems, LootUsability usability, HashSet<EquipmentSlot> usableSlots, UnitScript targetUnit, Inventory.StandardInventory stdInv)
        {
            // only bother filtering if we are checking of specific usability
            if (targetUnit == null || ( usability == LootUsability.None && usableSlots == null ))
                return rawItems;

            if( usability == LootUsability.Usable)
            {
                List<ItemConfig> usableItems = new List<ItemConfig>(rawItems.Count);
                for (int i = 0; i < rawItems.Count; i++)
                {
                    if (targetUnit.AllowsItemTag(rawItems[i].tag))
                    {
                        usableItems.Add(rawItems[i]);
                    }
                }

                return usableItems;
            }
            else if (usability == LootUsability.Unusable )
            {
                List<ItemConfig> unusableItems = new List<ItemConfig>(rawItems.Count);
                for (int i = 0; i < rawItems.Count; i++)
                {
                    if ( !targetUnit.AllowsItemTag(rawItems[i].tag) )
                    {
                        unusableItems.Add(rawItems[i]);
                    }
                }

                return unusableItems;
            }
            
            if ( usableSlots != null )
            {
                List<ItemConfig> itemsUsableInSlot = new List<ItemConfig>(rawItems.Count);
                for (int i = 0; i < rawItems.Count; i++)
                {
                    if (targetUnit.AllowsItemTag(rawItems[i].tag))
                    {
                        itemsUsableInSlot.Add(rawItems[i]);
                    }
                    else
                    {
                        // item not usable normally, so check if it is in a slot we care about
                        if (usableSlots.Contains(rawItems[i].slot))
                        {
                            continue;
                        }
                        else
                        {
                            itemsUsableInSlot.Add(rawItems[i]);
                        }
                    }

                }

                return itemsUsableInSlot;
            }

            return rawItems;
        }

        /// <summary>
        /// A fixed name returns at once. Otherwise the tier is raised by addTiers when positive and
        /// clamped to 1..10; for example, tier 9 plus 4 gives 13, which is clamped to 10.
        /// </summary>
        public string GetItem(int addTiers, LootUsability usability, HashSet<EquipmentSlot> usableSlots, UnitScript targetUnit, Inventory.StandardInventory stdInv, ref VeldeNia.Common.Rng rng)
        {
            if ( itemName != null )
                return itemName;

            int useTier = tier.Value;
            int realTier = useTier;
            if (addTiers > 0 )
            {
                realTier = useTier + addTiers;                
            }
            if (realTier < 1)
                realTier = 1;
            if (realTier > 10)
                realTier = 10;

            Dictionary<EquipmentSlot, Dictionary<int, List<ItemConfig>>> byTier = SBConfig.Instance.GetBucketedItemConfigs();

            // s_tmpSlots is one static scratch list shared by every element, so calls to GetItem
            // must not overlap.
            s_tmpSlots.Clear();
            if (slot != null)
            {
                s_tmpSlots.Add(slot.Value);
            }
            else
            {
                s_tmpSlots.AddRange(slotsForUnspecifiedItems);
                // With no slot given, the four candidate slots are tried in random order, and the
                // first one whose filtered list is non-empty supplies the item.
                RandomPlus.ShuffleInPlace(s_tmpSlots, ref rng);
            }
            while (s_tmpSlots.Count > 0)
            {
                EquipmentSlot useSlot = s_tmpSlots[0];
                s_tmpSlots.RemoveAt(0);

                // A missing slot bucket, a missing tier bucket or an empty bucket ends the search
                // with null instead of trying the next slot; only an empty list after filtering
                // moves on to the next slot.
                if (!byTier.ContainsKey(useSlot))
                {
                    Jot.Warn("Configs do not contain slot", useSlot, "in item", itemName);
                    return null;
                }

                if (!byTier[useSlot].ContainsKey(realTier))
                {                    
                    Jot.Warn("Configs for slot", useSlot, "don't contain tier", realTier);
                    return null;
                }
                List<ItemConfig> rawItems = byTier[useSlot][realTier];
                if (rawItems.Count == 0)
                {
                    Jot.Warn("No possible items for slot", useSlot, "at tier", realTier);
                    return null;                    
                }
                List<ItemConfig> possibleItems = FilterByUsability(rawItems, usability, usableSlots, targetUnit, stdInv);
                if (possibleItems.Count > 0)
                {
                    return RandomPlus.Choose(possibleItems, ref rng).id;
                }
            }
			// Reached when every candidate slot filtered down to nothing.
			return null;
        }

        /// <summary>
        /// Two elements with the same name, slot and tier are equal, so elements for one slot and
        /// tier compare equal even if built separately.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            LootElement loot = obj as LootElement;
            if (loot == null)
                return false;

            return itemName == loot.itemName && slot == loot.slot && tier == loot.tier;
        }

        public bool Equals(LootElement p)
        {
            if ((object)p == null)
            {
                return false;
            }

            return itemName == p.itemName && slot == p.slot && tier == p.tier;
        }

        public override int GetHashCode()
        {
            if ( itemName != null )
                return itemName.GetHashCode();

            // Hash for slot-and-tier elements: slot value times 37 plus tier, so slot value 2 with
            // tier 5 gives 79.
            return (int)slot.Value * 37 + tier.Value;
        }

        /// <summary>
        /// Reused by every GetItem call instead of allocating a new slot list for each draw.
        /// </summary>
        static readonly List<EquipmentSlot> s_tmpSlots = new List<EquipmentSlot>();
    }

}
