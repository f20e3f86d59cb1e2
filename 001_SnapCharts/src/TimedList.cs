/*
 * Tracks timed entries against an internal clock that only Update advances. Each entry stores an
 * absolute end time, a pause key and a paused flag. Update expires entries and pushes paused
 * entries' end times forward by the elapsed time, so their remaining time holds still. Entries are
 * structs held in a list, so every change is written back into its slot. Lookups use the two
 * equality delegates given at construction.
 */
using System.Collections.Generic;

public class TimedList<TItemId, TPauseId>
{
    private struct NamedTimer
    {
        public TItemId Id;
        public float EndTime;
        public TPauseId PauseId;
        public bool IsPaused;
    }

    public delegate bool ItemEquals(TItemId a, TItemId b);
    public delegate bool PauseEquals(TPauseId a, TPauseId b);

    private float clock;
    private IList<NamedTimer> timers = new List<NamedTimer>();
    private ItemEquals itemEquals;
    private PauseEquals pauseEquals;

    public TimedList(ItemEquals _itemEquals, PauseEquals _pauseEquals)
    {
        itemEquals = _itemEquals;
        pauseEquals = _pauseEquals;
    }

    public void Clear()
    {
        timers.Clear();
    }

    /// <summary>
    /// Returns true if at least one entry expired in this call, without saying which. An entry
    /// counts as expired when its end time is at or before the clock. So an entry added paused with
    /// zero duration still expires on the next Update, because its end time and the clock rise by
    /// the same amount.
    /// </summary>
    public bool Update(float elapsed)
    {
        clock += elapsed;
        bool foundComplete = false;
        for (int i = 0; i < timers.Count; i++)
        {
            NamedTimer timer = timers[i];
            if (timer.IsPaused)
            {
                timer.EndTime += elapsed;
                timers[i] = timer;
            }
            if (timer.EndTime <= clock)
            {
                // i is decremented so slot i is examined again after the removal.
                ListExtensions.QuickRemoveWithChangedOrder(timers, i);
                i--;
                foundComplete = true;
            }
        }
        return foundComplete;
    }

    /// <summary>
    /// Changes only the first entry whose Id matches and reports whether one was found.
    /// </summary>
    public bool SetPaused(TItemId config, bool isPaused)
    {
        for (int i = 0; i < timers.Count; i++)
        {
            NamedTimer timer = timers[i];
            if (itemEquals(timer.Id, config))
            {
                timer.IsPaused = isPaused;
                timers[i] = timer; //needs to be set again in order to stick since the timer is a struct
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unpauses only the first entry with a matching pause key, even if several share it.
    /// </summary>
    public bool Unpause(TPauseId pauseId)
    {
        for (int i = 0; i < timers.Count; i++)
        {
            NamedTimer timer = timers[i];
            if (pauseEquals(timer.PauseId, pauseId))
            {
                timer.IsPaused = false;
                timers[i] = timer; //needs to be set again in order to stick since the timer is a struct
                return true;
            }
        }
        return false;
    }

    public bool Contains(TItemId config)
    {
        for (int i = 0; i < timers.Count; i++)
        {
            if (itemEquals(timers[i].Id, config))
            {
                return true;
            }
        }
        return false;
    }

    public bool ContainsPause(TPauseId pauseId)
    {
        for (int i = 0; i < timers.Count; i++)
        {
            if (pauseEquals(timers[i].PauseId, pauseId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns 0 for an unknown item, which cannot be told apart from an entry that is just due.
    /// </summary>
    public float TimeRemainingForItem(TItemId itemToFind)
    {
        for (int i = 0; i < timers.Count; i++)
        {
            if (itemEquals(timers[i].Id, itemToFind))
            {
                var endTime = timers[i].EndTime;
                return endTime - this.clock;
            }
        }
        return 0;
    }


    /// <summary>
    /// Add does not check for duplicates, so an Id may appear more than once. Clear leaves the
    /// clock running, which is harmless because end times are measured from it.
    /// </summary>
    public void Add(TItemId obj, float duration, bool isPaused, TPauseId pauseId)
    {
        timers.Add(new NamedTimer() { Id = obj, EndTime = clock + duration, IsPaused = isPaused, PauseId = pauseId });
    }

    public int Count { get { return timers.Count; } }

    /// <summary>
    /// Indexes follow the internal list, whose order changes as Update removes entries.
    /// </summary>
    public TItemId this[int index] { get { return timers[index].Id; } }
}
