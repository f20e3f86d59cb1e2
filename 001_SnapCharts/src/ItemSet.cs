using UnityEngine;
using DarkConfig;

/// <summary>
/// A weighted group of items dropped together.
/// </summary>
public class ItemSet : ReliablyHashable
{
    // weights are relative, so they don't have to add up to exactly 1
    public float weight;
    public Item[] items;
    public EquipmentSlot[] ensureUsableSlots;
    public float usableChance = -1; // default to -1, meaning that client will use default per equipment slot values

    public int GetReliableHash()
    {
        int hash = 0;

        hash = (hash * 397) ^ weight.GetReliableHash();
        hash = (hash * 397) ^ items.GetReliableHash();
        hash = (hash * 397) ^ usableChance.GetReliableHash();
        hash = (hash * 397) ^ ensureUsableSlots.GetReliableHashStructArray();

        return hash;
    }
}
