/*
 * A loot table: weighted item sets, a usable chance, slots whose drops should be usable, and
 * conditions on the player and plane. Append merges another table into this one.
 * AreConditionsSatisfied finds the records for a unit and evaluates the condition tree in the same
 * way as BuffPoolOptionConfig, with one extra test on buff counts.
 */
using System.Collections.Generic;
using System.Linq;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// Pairs a stat name with an integer cap.
/// </summary>
public class UpgradeCap
{
    public string statName = null;
    public int cap = 0;
}

public class LootTableDef
{
    // first purpose was to help id only in the server log files...
    public string lootTableId = null;

    public LootTableDef() {}

    /// <summary>
    /// A null items array becomes an empty one, so lootTable is never null after this constructor.
    /// </summary>
    public LootTableDef(ItemSet[] items)
    {
        if(items == null)
        {
            items = new ItemSet[0];
        }

        this.lootTable = items;
    }

    /// <summary>
    /// Merges lt into this table: item sets and conditions are appended, usableChance keeps the
    /// larger value, and ensureUsableSlots becomes the union of both. Because all top-level
    /// conditions must pass, the merged table requires the conditions of both tables.
    /// </summary>
    public void Append(LootTableDef lt)
    {
        if(lt == null)
        {
            return;
        }

        Append(lt.lootTable);
        // Taking the maximum means the default -1 loses to any set value: -1 and 0.3 give 0.3.
        if(usableChance < lt.usableChance)
        {
            usableChance = lt.usableChance;
        }

        if(lt.ensureUsableSlots != null)
        {
            // The HashSet removes duplicate slots, and its order decides the order of the
            // resulting array.
            HashSet<EquipmentSlot> slotsSet = new HashSet<EquipmentSlot>();
            if(ensureUsableSlots != null)
            {
                foreach(var slot in ensureUsableSlots)
                {
                    slotsSet.Add(slot);
                }
            }
            foreach(var slot in lt.ensureUsableSlots)
            {
                slotsSet.Add(slot);
            }
            ensureUsableSlots = slotsSet.ToArray();
        }

        Append(lt.conditions);
    }

    /// <summary>
    /// When this table has no conditions, the given array is assigned by reference rather than
    /// copied. Otherwise a new array holds the old entries followed by the new ones.
    /// </summary>
    public void Append(LootCondition[] additionalConditions)
    {
        if(additionalConditions != null)
        {
            if(conditions == null)
            {
                conditions = additionalConditions;
            }
            else
            {
                // allocate new array
                var newSet = new LootCondition[conditions.Length + additionalConditions.Length];

                // fill in the blanks
                int newSetIdx = 0;
                for(int i = 0; i < conditions.Length; i++)
                {
                    newSet[newSetIdx] = conditions[i];
                    newSetIdx++;
                }
                for(int i = 0; i < additionalConditions.Length; i++)
                {
                    newSet[newSetIdx] = additionalConditions[i];
                    newSetIdx++;
                }

                // update ptrs
                conditions = newSet;
            }
        }
    }

    /// <summary>
    /// A null lootTable, as the parameterless constructor leaves it, is treated as empty.
    /// </summary>
    void Append(ItemSet[] additionalItems)
    {
        // Appending nothing returns early and leaves lootTable as it was, even when it is null.
        if(additionalItems == null || additionalItems.Length == 0)
        {
            return;
        }

        if(lootTable == null)
        {
            lootTable = new ItemSet[0];
        }

        // allocate new array
        var newLootTable = new ItemSet[lootTable.Length + additionalItems.Length];

        // fill in the blanks
        int newLootTableIdx = 0;
        for(int i = 0; i < lootTable.Length; i++)
        {
            newLootTable[newLootTableIdx] = lootTable[i];
            newLootTableIdx++;
        }
        for(int i = 0; i < additionalItems.Length; i++)
        {
            newLootTable[newLootTableIdx] = additionalItems[i];
            newLootTableIdx++;
        }

        // update ptrs
        lootTable = newLootTable;
    }

    /// <summary>
    /// Looks up the player record by playerAuthority and the plane record by playerCharacterId.
    /// Either may be null, and the static evaluator treats that as failing the tests that need it.
    /// With no conditions the result is true without any lookup.
    /// </summary>
    public bool AreConditionsSatisfied(UnitScript us)
    {
        if(conditions != null)
        {
            var playerRecord = us.gameBase.PlayerDir.GetPlayerRecord(us.playerAuthority);
            Pilot.IPlaneRecord planeRecord = null;
            if(playerRecord != null && playerRecord.playerData != null)
            {
                planeRecord = playerRecord.playerData.GetPlaneRecord(us.playerCharacterId);
            }
            return AreConditionsSatisfied(conditions, playerRecord, planeRecord);
        }

        return true;
    }

    // this stores all the random drop option
    public float usableChance = -1; // default to -1, meaning that client will use default per equipment slot values
    /// <summary>
    /// Item set options; Append grows this array in place of the old one.
    /// </summary>
    public ItemSet[] lootTable;
    /// <summary>
    /// Append turns this into the union of the merged tables' slots.
    /// </summary>
    public EquipmentSlot[] ensureUsableSlots;
    public LootCondition[] conditions;  // used if defined; ALL conditions in array must pass

    /// <summary>
    /// Same walk and short-circuit rules as BuffPoolOptionConfig's evaluator. Here a missing
    /// playerData is also tolerated for quests, and a buff test is added at the end. An empty list
    /// returns true as an AND and false as an OR.
    /// </summary>
    static bool AreConditionsSatisfied(LootCondition[] conditions, PlayerRecord playerRecord, Pilot.IPlaneRecord planeRecord, bool booleanOr = false)
    {
        if(conditions == null)
        {
            return true;
        }

        for(int i = 0; i < conditions.Length; i++)
        {
            var c = conditions[i];

            if(c.or != null)
            {
                var result = AreConditionsSatisfied(c.or, playerRecord, planeRecord, true);
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.not != null)
            {
                var result = !AreConditionsSatisfied(c.not, playerRecord, planeRecord, false);
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.and != null)
            {
                var result = AreConditionsSatisfied(c.and, playerRecord, planeRecord, false);
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.pilotLevelAboveOrEq != null)
            {
                int pilotLevel = (playerRecord == null) ? 0 : playerRecord.pilotLevel;

                var result = pilotLevel >= c.pilotLevelAboveOrEq.Value;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(!string.IsNullOrEmpty(c.planeClass))
            {
                var result = planeRecord != null && planeRecord.planeClass == c.planeClass;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(c.planeLevelAboveOrEq != null)
            {
                var result = planeRecord != null && planeRecord.level >= c.planeLevelAboveOrEq.Value;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(!string.IsNullOrEmpty(c.quest))
            {
                var prevQuests = playerRecord == null || playerRecord.playerData == null ? null : playerRecord.playerData.prevQuests;
                var questData = prevQuests == null ? null : prevQuests.GetDefault(c.quest);
                var result = questData != null && questData.successful;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            if(!string.IsNullOrEmpty(c.buff))
            {
                var buffList = playerRecord == null ? null : playerRecord.buffs;
                // GetBuffOrTagCount must reach buffCount. With buffCount 2 and one "shield"
                // present, a {buff: "shield", buffCount: 2} test fails.
                var result = buffList != null && buffList.GetBuffOrTagCount(c.buff) >= c.buffCount;
                if(result)
                {
                    if(booleanOr)
                    {
                        // shortcircuit (TRUE OR (...) = TRUE)
                        return true;
                    }
                }
                else if(!booleanOr)
                {
                    // shortcircuit (FALSE AND (...) = FALSE)
                    return false;
                }
            }

            // add more conditions here - returning false automatically skip this option
        }

        // if we manage to get through the entire array without returning false, then it was satisfied
        return !booleanOr;
    }
}
