/*
 * Returns a getter's values after a lag read once from the global config: each Get records the
 * current value as due delay seconds later, drops entries already overdue, and returns the oldest
 * left.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using VeldeNia.Common;

class ArtificiallyDelayedInput<T>
{
    public delegate T Getter();
    Getter getter;

    float delay;
    Queue<KeyValuePair<float,T>> queue;

    public ArtificiallyDelayedInput(Getter getter)
    {
        this.getter = getter;
        this.delay = SBConfig.Instance.GetGlobalConfig().artificialInputLag;
        this.queue = new Queue<KeyValuePair<float, T>>();
        // The seed entry keeps Peek off an empty queue.
        this.queue.Enqueue(new KeyValuePair<float, T>(Time.time + delay, getter()));
    }

    public T Get()
    {
        this.queue.Enqueue(new KeyValuePair<float, T>(Time.time + delay, getter()));

        while(this.queue.Count > 1 && this.queue.Peek().Key < Time.time)
        {
            this.queue.Dequeue();
        }

        return this.queue.Peek().Value;
    }
}
