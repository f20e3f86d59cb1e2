/*
 * Stores time-stamped rows of N floats in ascending time order and reads them back by linear
 * interpolation between neighbouring rows. Row arrays come from an ObjectPool: Add takes them,
 * while DropOld and Set give them back. Helpers resample two series and score their distance,
 * either as the area and peak of a weighted gap or by dynamic time warping within a band, with
 * DTWPools keeping scratch arrays between calls. Readers index Entries directly, so they expect at
 * least one entry.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public class LinearTimeSeries {
	public static readonly ObjectPool<float[]> DefaultLtsPool4 = new ObjectPool<float[]>(() => new float[4], -1);
	public static readonly ObjectPool<float[]> DefaultLtsPool1 = new ObjectPool<float[]>(() => new float[1], -1);

    /// <summary>
    /// Supplies every Values array handed to entries; DropOld and Set return arrays here.
    /// </summary>
    ObjectPool<float[]> pool;
    
    public List<Entry> Entries;
    public int N;

    public LinearTimeSeries(int n, ObjectPool<float[]> pool) {
        Entries = new List<Entry>();
        N = n;
        this.pool = pool;
    }

    public bool HasData {
        get { return Entries != null && Entries.Count > 0; }
    }

    public override string ToString() {
        return string.Format("LTS[N={0} Entries={1}]", N, Entries == null ? -1 : Entries.Count);
    }

    /// <summary>
    /// Copies of an Entry share one Values array: writing into Values reaches every copy, while
    /// writing Time changes only the copy at hand.
    /// </summary>
    public struct Entry {
        public float Time;
        public float[] Values;

        public override string ToString() {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("{0} |", Time);
            foreach (var e in Values) sb.AppendFormat(" {0}", e);
            return sb.ToString();
        }

        public static Entry CreateEmpty(int n) {
            return new Entry {
                Values = new float[n]
            };
        }

        public static float Distance(Entry a, Entry b, float[] weights) {
            var sumDist = 0f;
            var maxDist = 0f;
            // Returns the largest weighted gap over a's values, e.g. a=[1,5], b=[2,2],
            // weights=[1,0.5] gives gaps 1 and 1.5, so 1.5.
            for (var i = 0; i < a.Values.Length; i++) {
                var d = Mathf.Abs(a.Values[i] - b.Values[i]) * weights[i];
                sumDist += d;
                maxDist = Mathf.Max(maxDist, d);
            }
            return maxDist;
        }

        public float DistanceTo(Entry b, float[] weights) {
            return Distance(this, b, weights);
        }

        /// <summary>
        /// result.Values must already hold at least a's length; Mathf.Lerp clamps r to 0..1, so r
        /// outside that range gives a or b.
        /// </summary>
        public static void Interpolate(Entry a, Entry b, float r, ref Entry result) {
            for (var i = 0; i < a.Values.Length; i++) {
                result.Values[i] = Mathf.Lerp(a.Values[i], b.Values[i], r);
            }
            result.Time = Mathf.Lerp(a.Time, b.Time, r);
        }

        public void SetFrom(Entry entry) {
            Time = entry.Time;
            for (var i = 0; i < Values.Length; i++) Values[i] = entry.Values[i];
        }
    }

    static float BinarySearchNearestSmallerFun(LinearTimeSeries.Entry e) { return e.Time; }
    public static class Helpers {
        /// <summary>
        /// On an ascending list, returns the index of the last element at or below queryVal: times
        /// [0,10,20,30] give 1 for query 15 and 2 for query 20. A query below the first value gives
        /// 0, and an empty list throws on reading the last element.
        /// </summary>
        public static int BinarySearchNearestSmaller<T>(List<T> sortedList, Func<T, float> funVal, float queryVal) {
            var  lo = 0;
            var  hi = sortedList.Count-1;
            var maxVal = funVal(sortedList[hi]);
            while (hi-lo>1) {
                var mid = (hi+lo)/2;
                var val = funVal(sortedList[mid]);
                if (val<queryVal) lo = mid;
                else { hi = mid; maxVal = val; }
            }
            // hi wins only when its value does not exceed the query, covering an exact match and a
            // query past the end.
            if (maxVal<=queryVal) return hi;
            return lo;
        }

        public static Smooth.Algebraics.Tuple<float,float> CompareSumMax1(
            LinearTimeSeries a, LinearTimeSeries b,
            float minTime, float maxTime, float deltaTime, float[] weights, int idx
        ) {
            var maxDist = 0f;
            var areaDist = 0f;
            var aEntry = Entry.CreateEmpty(a.N);
            var bEntry = Entry.CreateEmpty(b.N);
            // Samples from minTime in steps of deltaTime up to maxTime; areaDist adds gap times
            // step as a rectangle estimate of area, and maxDist keeps the peak. A range of 0 to 1
            // with step 0.5 samples 0, 0.5 and 1.
            for (var t = minTime; t <= maxTime; t+=deltaTime) {
                a.Interpolate(t, ref aEntry);
                b.Interpolate(t, ref bEntry);
                var d = Mathf.Abs(aEntry.Values[idx]-bEntry.Values[idx])*weights[idx];
                areaDist += d*deltaTime;
                maxDist = Mathf.Max(maxDist, d);
                // Ends after one sample when the step is not positive, since t would then never
                // pass maxTime.
                if (deltaTime<=0f || maxTime<=minTime) break;
            }
            return new Smooth.Algebraics.Tuple<float, float>(areaDist, maxDist);
        }
        public static Smooth.Algebraics.Tuple<float,float> CompareSumMax(
            LinearTimeSeries a, LinearTimeSeries b,
            float minTime, float maxTime, float deltaTime, float[] weights
        ) {
            var maxDist = 0f;
            var areaDist = 0f;
            var aEntry = Entry.CreateEmpty(a.N);
            var bEntry = Entry.CreateEmpty(b.N);
            for (var t = minTime; t <= maxTime; t+=deltaTime) {
                a.Interpolate(t, ref aEntry);
                b.Interpolate(t, ref bEntry);
                // Same sampling as CompareSumMax1, but the gap at each time is Distance's weighted
                // maximum over all values rather than one index.
                var distance = aEntry.DistanceTo(bEntry, weights);
                areaDist += distance*deltaTime;
                maxDist = Mathf.Max(maxDist, distance);
                if (deltaTime<=0f || maxTime<=minTime) break;
            }
            return new Smooth.Algebraics.Tuple<float, float>(areaDist, maxDist);
        }

        // https://en.wikipedia.org/wiki/Dynamic_time_warping
        public static float CompareDTW(
            LinearTimeSeries a, LinearTimeSeries b,             // inputs
            float minTime, float maxTime, float deltaTime,      // timing
            float[] weights,                                    // weighting
            float localityWindowTime,                           // sphere of awareness for matching
            DTWPools pools = null                               // optional, reduces allocations per call
        ) {
            var L = maxTime-minTime;
            // Sample count from the span: L=10 and deltaTime=2 give 6, used for both series.
            var n = Mathf.CeilToInt(L/deltaTime)+1;
            var m = n;

            if (pools==null) pools = new DTWPools();
            pools.Setup(n, m, a.N, b.N);

            // Cache for interpolation, as it's otherwise highly repetitive
            var s = (Entry[])null;
            pools.s.TryToGet(ref s);
            // Each series is resampled at even fractions of its own MinTime..MaxTime, so minTime
            // and maxTime set only the sample count.
            for (int i = 0;  i < n; i++) { var e = s[i]; a.InterpolateRelative(i/(float)(n-1), ref e); s[i] = e; }
            var t = (Entry[])null;
            pools.t.TryToGet(ref t);
            for (int q = 0;  q < m; q++) { var e = t[q]; b.InterpolateRelative(q/(float)(m-1), ref e); t[q] = e; }

            // Band half-width in samples, e.g. a window of 3 with deltaTime 2 gives 2; widening it
            // to |n-m| keeps the end cell reachable.
            var r = Mathf.CeilToInt(localityWindowTime/deltaTime);

            var DTW = (float[,])null;
            pools.DTW.TryToGet(ref DTW);
            r = Mathf.Max(r, Mathf.Abs(n-m));
            // Every cell starts unreachable except the origin, so each path begins at [0,0].
            for (var i = 0; i < n+1; i++)
                for (var j = 0; j < m+1; j++)
                    DTW[i, j] = float.MaxValue;
            DTW[0, 0] = 0;

            for (var i = 1; i <= n; i++)
                for (var q = Mathf.Max(1, i-r); q <= Mathf.Min(m, i+r); q++) {
                    var cost = s[i-1].DistanceTo(t[q-1], weights);
                    DTW[i, q] = cost + Mathf.Min(DTW[i-1, q  ],
                                         Mathf.Min(DTW[i  , q-1],
                                                   DTW[i-1, q-1]));
                }
            // Cost of the cheapest warping path pairing first with first and last with last.
            var cumulative = DTW[n, m];

            pools.s.Put(s);
            pools.t.Put(t);
            pools.DTW.Put(DTW);
            return cumulative;
        }


        public class DTWPools {
            // s, t, DTW
            int n, m;
            int nN, mN;

            public ObjectPool<Entry[]> s;
            public ObjectPool<Entry[]> t;
            public ObjectPool<float[,]> DTW;

            /// <summary>
            /// Drops any pool whose sizes changed, then creates each missing pool; the factories
            /// read the fields when called, so new arrays match the stored sizes. DTW carries one
            /// extra row and column for the boundary.
            /// </summary>
            public void Setup(int n, int m, int nN, int mN) {
                if (this.n != n || this.nN != nN) s = null;
                if (this.m != m || this.mN != mN) t = null;
                if (this.n != n || this.m != m) DTW = null;
                this.n = n; this.m = m;
                this.nN = nN; this.mN = mN;
                if (s == null) s = new ObjectPool<Entry[]>(() => {
                    var x = new Entry[this.n];
                    for (var i = 0; i < x.Length; i++) x[i] = Entry.CreateEmpty(this.nN);
                    return x;
                }, -1);
                if (t == null) t = new ObjectPool<Entry[]>(() => {
                    var x = new Entry[this.m];
                    for (var i = 0; i < x.Length; i++) x[i] = Entry.CreateEmpty(this.mN);
                    return x;
                }, -1);
                if (DTW == null) DTW = new ObjectPool<float[,]>(() => new float[this.n+1, this.m+1], -1);
            }
        }
    }

    public void Interpolate(float time, ref Entry result) {
        // A single entry or a time at or before the first row returns the first row, and one at or
        // after the last returns the last row.
        if (Entries.Count == 1 || time <= MinTime) { result.SetFrom(Entries[0]); return; }
        if (time >= MaxTime) { result.SetFrom(Entries[Entries.Count-1]); return; }
        // Rows (0, 2) and (10, 6) with time 2.5 give r=0.25 and value 3; needs ascending, distinct
        // times, which AddIfNew keeps.
        var lowerIdx = Helpers.BinarySearchNearestSmaller(Entries, BinarySearchNearestSmallerFun, time);
        var upperIdx = lowerIdx+1;
        var lowerTime = Entries[lowerIdx].Time;
        var upperTime = Entries[upperIdx].Time;
        {
            var r = (time-lowerTime)/(upperTime-lowerTime);
            Entry.Interpolate(Entries[lowerIdx], Entries[upperIdx], r, ref result);
        }
    }

    public void InterpolateRelative(float r, ref Entry result) {
        Interpolate(Mathf.Lerp(MinTime, MaxTime, r), ref result);
    }

    public float MinTime { get { return Entries[0].Time; } }
    public float MaxTime { get { return Entries[Entries.Count-1].Time; } }
    public void AddIfNew(float time, float v0) {
        // Appends only a time strictly after the last entry, so older or repeated times are
        // silently dropped.
        if (Entries.Count==0 || time > MaxTime) Add(time, v0);
    }
    public void Add(float time, float v0) {
        var values = pool.Get();
        // Writes slot 0 only, matching one-element pools such as DefaultLtsPool1.
        values[0] = v0;
        Entries.Add(new Entry {
            Time = time,
            Values = values,
        });
    }
    public void AddIfNew(float time, float v0, float v1, float v2, float v3) {
        if (Entries.Count==0 || time > MaxTime) Add(time, v0, v1, v2, v3);
    }
    public void Add(float time, float v0, float v1, float v2, float v3) {
        var values = pool.Get();
        values[0] = v0;
        values[1] = v1;
        values[2] = v2;
        values[3] = v3;
        Entries.Add(new Entry {
            Time = time,
            Values = values,
        });
    }
    public void DropOld(float timeThreshold) {
        var i = 0;
        while (Entries.Count > 0 && i < Entries.Count && Entries[i].Time < timeThreshold) ++i;
        if (i>0) {
            for (var ix = 0; ix < i; ix++) pool.Put(Entries[ix].Values);
            Entries.RemoveRange(0, i);
        }
    }
    /// <summary>
    /// Unlike DropOld, returns no arrays to the pool.
    /// </summary>
    public void Clear() { Entries.Clear(); }

    public void Set(LinearTimeSeries ts) {
        // Trims from the end, or grows with pooled arrays, until the counts match.
        while (Entries.Count > ts.Entries.Count) {
            pool.Put(Entries[Entries.Count-1].Values);
            Entries.RemoveAt(Entries.Count-1);
        }
        while (Entries.Count < ts.Entries.Count) {
            var entry = new Entry { Values = pool.Get() };
            Entries.Add(entry);
        }
        for (var i = 0; i < Entries.Count; i++) {
            var entry = Entries[i];
            entry.Time = ts.Entries[i].Time;
            var v = ts.Entries[i].Values;
            // Copies as many values as this entry's array holds, so ts needs at least that many
            // per entry.
            for (var d = 0; d < entry.Values.Length; d++) entry.Values[d] = v[d];
            // Writes the struct back; entry is a copy, so its new Time would otherwise be lost.
            Entries[i] = entry;
        }
    }
}
