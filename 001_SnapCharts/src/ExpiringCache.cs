using System.Collections.Generic;

/// <summary>
/// Remembers the value GenerateValue made for each key, for at most maxCapacity keys. When a
/// new key would go over the capacity, the key used least recently expires and is forgotten,
/// so it is generated again if asked for later. Values are only forgotten, never destroyed:
/// they may be shared assets.
/// </summary>
public abstract class ExpiringCache<TKey, TValue>
{
    readonly int maxCapacity;
    readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> entries;
    // Most recently used first.
    readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>>();

    protected ExpiringCache(int maxCapacity)
    {
        this.maxCapacity = maxCapacity;
        entries = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
    }

    public abstract TValue GenerateValue(TKey key);

    public TValue Get(TKey key)
    {
        LinkedListNode<KeyValuePair<TKey, TValue>> node;
        if (entries.TryGetValue(key, out node))
        {
            order.Remove(node);
            order.AddFirst(node);
            return node.Value.Value;
        }

        TValue value = GenerateValue(key);
        while (entries.Count > 0 && entries.Count >= maxCapacity)
        {
            entries.Remove(order.Last.Value.Key);
            order.RemoveLast();
        }
        if (maxCapacity > 0)
            entries[key] = order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
        return value;
    }
}
