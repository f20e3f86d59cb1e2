/*
 * Keeps one record per account holding the highest values seen for four quantities and for missed
 * bullet hits, plus five lists that rank those records. Merge creates a record on first sight and
 * appends it to every list. It then raises any value the call beats and re-sorts only the affected
 * lists. The map and all lists share the same Data objects, so a field raised through the map is
 * seen by each list at once.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;

public class LinearTimeArchive {
    /// <summary>
    /// Keyed by Key's result, which is the account id alone, so each account holds one Data
    /// whatever its shortId or playerClassId.
    /// </summary>
    public readonly Dictionary<GeneralID, Data> AccountIdDataMap = new Dictionary<GeneralID, Data>();
    
    /// <summary>
    /// Each list is sorted ascending by its own field, lowest first and highest last; List.Sort is
    /// unstable, so ties have no fixed order.
    /// </summary>
    public readonly List<Tup<GeneralID, Data>> SortedMax0 = new List<Tup<GeneralID, Data>>();
    public readonly List<Tup<GeneralID, Data>> SortedMax1 = new List<Tup<GeneralID, Data>>();
    public readonly List<Tup<GeneralID, Data>> SortedMax2 = new List<Tup<GeneralID, Data>>();
    public readonly List<Tup<GeneralID, Data>> SortedMax3 = new List<Tup<GeneralID, Data>>();
    public readonly List<Tup<GeneralID, Data>> SortedMissedBulletHits = new List<Tup<GeneralID, Data>>();

    public Data TryToGet(GeneralID accountId, int shortId, string playerClassId) {
        var keyAccountId = Key(accountId, shortId, playerClassId);
        // The dictionary indexer throws KeyNotFoundException for an account Merge has never seen.
        return AccountIdDataMap[keyAccountId];
    }
    
    /// <returns>True if anything changed</returns>
    public bool Merge(GeneralID accountId, int shortId, string playerClassId, float max0, float max1, float max2, float max3, float missedBulletHits) {
        var changed = false;
        var keyAccountId = Key(accountId, shortId, playerClassId);

        { // New entries
            Data data;
            // A new Data starts with every value at 0, so a first call with negative values
            // returns true for the new entry but leaves those fields at 0.
            if (!AccountIdDataMap.TryGetValue(keyAccountId, out data)) {
                data = new Data {
                    AccountId = accountId
                };
                AccountIdDataMap[keyAccountId] = data;
                var dataPtr = new Tup<GeneralID, Data>(keyAccountId, data);
                // Sorting right after each Add keeps every list ordered before any value is raised
                // below.
                SortedMax0.Add(dataPtr); SortList(SortedMax0, CompareMax0);
                SortedMax1.Add(dataPtr); SortList(SortedMax1, CompareMax1);
                SortedMax2.Add(dataPtr); SortList(SortedMax2, CompareMax2);
                SortedMax3.Add(dataPtr); SortList(SortedMax3, CompareMax3);
                SortedMissedBulletHits.Add(dataPtr); SortList(SortedMissedBulletHits, CompareMissedBulletHits);
                changed = true;
            }
            
            // Values only rise: Max0 of 5 followed by 3 keeps 5 and skips the sort, while a later
            // 7 replaces it and re-sorts SortedMax0 alone.
            if (max0 > data.Max0) { data.Max0 = max0; SortList(SortedMax0, CompareMax0); changed = true; }
            if (max1 > data.Max1) { data.Max1 = max1; SortList(SortedMax1, CompareMax1); changed = true; }
            if (max2 > data.Max2) { data.Max2 = max2; SortList(SortedMax2, CompareMax2); changed = true; }
            if (max3 > data.Max3) { data.Max3 = max3; SortList(SortedMax3, CompareMax3); changed = true; }
            if (missedBulletHits > data.MissedBulletHits) { data.MissedBulletHits = missedBulletHits; SortList(SortedMissedBulletHits, CompareMissedBulletHits); changed = true; }
        }

        return changed;
    }

    GeneralID Key(GeneralID accountId, int shortId, string playerClassId) {
        return accountId;
    }

    void SortList(List<Tup<GeneralID, Data>> partiallySortedList, Comparison<Tup<GeneralID, Data>> funCompare) {
        partiallySortedList.Sort(funCompare);
    }
    
    static int CompareMax0(Tup<GeneralID, Data> a, Tup<GeneralID, Data> b) {
        return Comparer<float>.Default.Compare(a.Item2.Max0, b.Item2.Max0);
    }
    
    static int CompareMax1(Tup<GeneralID, Data> a, Tup<GeneralID, Data> b) {
        return Comparer<float>.Default.Compare(a.Item2.Max1, b.Item2.Max1);
    }
    
    static int CompareMax2(Tup<GeneralID, Data> a, Tup<GeneralID, Data> b) {
        return Comparer<float>.Default.Compare(a.Item2.Max2, b.Item2.Max2);
    }
    
    static int CompareMax3(Tup<GeneralID, Data> a, Tup<GeneralID, Data> b) {
        return Comparer<float>.Default.Compare(a.Item2.Max3, b.Item2.Max3);
    }
    
    static int CompareMissedBulletHits(Tup<GeneralID, Data> a, Tup<GeneralID, Data> b) {
        return Comparer<float>.Default.Compare(a.Item2.MissedBulletHits, b.Item2.MissedBulletHits);
    }

    public class Data {
        public GeneralID AccountId;
        public float Max0, Max1, Max2, Max3;
        public float MissedBulletHits;
        
        /// <summary>
        /// Merge never writes the LOF fields; ToString prints them in its last group.
        /// </summary>
        public float LOF2, LOF3;
        public float LOFMissedBulletHits;
        
        public override string ToString() {
            // Prints the account id, then Max0 to Max3 with MissedBulletHits, then the three LOF
            // values.
            return string.Format("[{6} | {0} {1} {2} {3} {7} | {4} {5} {8}]", Max0, Max1, Max2, Max3, LOF2, LOF3, AccountId, MissedBulletHits, LOFMissedBulletHits);
        }
    }
}
