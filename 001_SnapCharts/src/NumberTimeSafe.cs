/*
 * Keeps, for each integer index, a history of float values in which each entry applies from its
 * ValidSince time until the next entry's. Put appends an entry, Get finds the value in force at a
 * given time, Prune drops entries that can no longer apply once time has reached a point, and
 * First reads the oldest entry still kept. Every public method checks the index first; if it is
 * out of range, the method logs an error and returns 0, null or nothing.
 */
using VeldeNia.Common;

/// <summary>
/// Designed to store a list of numbers, each of which is valid within a time range.
/// </summary>
public class NumberTimeSafe
{
    public const int DEFAULT_INDEX_COUNT = 1;

    /// <summary>
    /// One circular list per index, all created in the constructor with the same capacity.
    /// </summary>
    CircularList<NumberTime>[] numberTimes;
    public struct NumberTime
    {
        public float Number;
        public float ValidSince;

        public override string ToString()
        {
            return string.Format("{0} since {1}", Number, ValidSince);
        }
    }

    public NumberTimeSafe(int indexCount, int indexCapacity = 64)
    {
        numberTimes = new CircularList<NumberTime>[indexCount];
        for (int i = 0; i < indexCount; ++i)
        {
            numberTimes[i] = new CircularList<NumberTime>(indexCapacity);
        }
    }

    public void Prune(int index, float time)
    {
        if (index < 0 || index >= numberTimes.Length)
        {
            Jot.Error("Invalid NumberTimeSafe index", index, "for prune");
            return;
        }

        CircularList<NumberTime> ns = numberTimes[index];
        // The front entry is dropped only while the next entry already applies at time, so at
        // least one entry always remains. For example, with entries since 0, 10 and 20 and a time
        // of 15, the entry since 0 goes and the one since 10 stays, because 20 > 15.
        while (ns.Count != 0 && ns.Count != 1 && ns[1].ValidSince <= time)
        {
            ns.Dequeue();
        }
    }

    public float First(int index)
    {
        if (index < 0 || index >= numberTimes.Length)
        {
            Jot.Error("Invalid NumberTimeSafe index", index, "for first");
            return 0;
        }

        CircularList<NumberTime> ns = numberTimes[index];
        if (ns.Count == 0)
            return 0;

        return ns[0].Number;
    }

    public float Get(int index, float time)
    {
        if (index < 0 || index >= numberTimes.Length)
        {
            Jot.Error("Invalid NumberTimeSafe index", index, "for get");
            return 0;
        }

        CircularList<NumberTime> ns = numberTimes[index];

        if (ns.Count == 0)
            return 0;

        if (ns.Count == 1)
        {
            if (ns[0].ValidSince <= time)
                return ns[0].Number;
        }
        else
        {
            // Entries are tested as half-open ranges [ValidSince, next ValidSince), which gives
            // the expected value only when Put was called with nondecreasing times. With entries 5
            // since 0 and 7 since 10, this returns 5 at time 3, 7 at time 10, and 0 at time -1.
            for (int i = 0; i < ns.Count-1; ++i)
            {
                if (ns[i].ValidSince <= time &&
                    time < ns[i+1].ValidSince)
                {
                    return ns[i].Number;
                }
            }

            if (ns[ns.Count-1].ValidSince <= time)
                return ns[ns.Count-1].Number;
        }

        return 0;
    }

    public void Put(int index, float number, float time)
    {
        if (index < 0 || index >= numberTimes.Length)
        {
            Jot.Error("Invalid NumberTimeSafe index", index, "for put");
            return;
        }

        numberTimes[index].Add(new NumberTime(){Number=number, ValidSince=time});
    }

    public void Clear()
    {
        for (int i = 0; i < numberTimes.Length; ++i)
        {
            numberTimes[i].Clear();
        }
    }

    public CircularList<NumberTime> GetNumbers( int index )
    {
        if ( index < 0 || index >= numberTimes.Length )
        {
            Jot.Error( "Invalid NumberTimeSafe index", index, "for get numbers" );
            return null;
        }
        
        return numberTimes[ index ];
    }
}
