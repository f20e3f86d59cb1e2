/*
 * Records time series of four sampled values per short id and compares the two series kept for
 * each id over a recent time window. CreateWriter registers a series in one of two slots of
 * shortIdLTSMap and returns a Writer whose samples are queued to a ThreadWorker. ProcessJobData
 * handles each queued JobData, either appending a sample or invoking an action. ReadTimeSeries and
 * Compare go through the same worker queue, and Compare passes its result to QueueForMainThread
 * instead of calling the callback directly, while Update calls PumpMainThread on that worker.
 * LocalOutlierFactor computes a one-dimensional local outlier factor over a list sorted by one
 * float value.
 */
using System.Collections.Generic;
using System;
using System.IO;
using SysThreading = System.Threading;
using UnityEngine;
using VeldeNia.Common;

public class LinearTimeSeriesProcessor : StatsTracker.IStatsTrackerSource {
    /// <summary>
    /// Handle given to one producer for one series slot; AddIfNew does nothing until ltsProcessor
    /// is set, which CreateWriter does.
    /// </summary>
    public class Writer {
        internal int shortId;
        internal int idx;
        internal LinearTimeSeries lts;
        internal LinearTimeSeriesProcessor ltsProcessor;
        public void AddIfNew(float time, float x, float y, float health, float energy) {
            if (ltsProcessor != null) {
                ltsProcessor.AddIfNew(shortId, idx, lts, time, x, y, health, energy);
            }
        }
    }

    /// <summary>
    /// dtw, sum and max come from comparing all four values together; each sumN and maxN pair comes
    /// from comparing value N alone.
    /// </summary>
    public class CompareResult {
        public float dtw, maxTime, minTime, max, sum;
        public string playerClass;
        public int shortId;
        public GeneralID accountId;
        public float sum0, max0;
        public float sum1, max1;
        public float sum2, max2;
        public float sum3, max3;
        public override string ToString() {
            return string.Format("dtw={0:0.00} maxT={1:0.00} minT={2:0.00} max={3:0.00} sum={4:0.00} pClass={5:0.00} sId={6:0.00} pId={7:0.00} sm0={8:0.00} {9:0.00} sm1={10:0.00} {11:0.00} sm2={12:0.00} {13:0.00} sm3={14:0.00} {15:0.00}", dtw, maxTime, minTime, max, sum, playerClass, shortId, accountId, sum0, max0, sum1, max1, sum2, max2, sum3, max3);
        }
    }

    /// <summary>
    /// Number of values per sample and the length of weights; CreateWriter builds every series with
    /// this many values.
    /// </summary>
    public const int VALUES = 4;
    /// <summary>
    /// Read when Compare is called, not when its job runs, so a change affects only comparisons
    /// queued afterwards.
    /// </summary>
    public static bool IsProcessingDisabled;
    /// <summary>
    /// Read inside the Compare job when it runs.
    /// </summary>
    public static bool IsWritingResultsToDisk;

    /// <summary>
    /// Maps a short id to its two series slots, 0 and 1; every access locks the dictionary itself,
    /// because queued jobs and the caller both reach it.
    /// </summary>
    Dictionary<int, LinearTimeSeries[]> shortIdLTSMap = new Dictionary<int, LinearTimeSeries[]>();
    ThreadWorker<JobData> worker;
    LinearTimeSeries.Helpers.DTWPools dtwPools;
    float[] weights;
    readonly string serverId;
    readonly AuditMassLogger massLogger;
    /// <summary>
    /// Column order must match the order of the writes in Save.
    /// </summary>
    readonly string header = "day,persistId,shortId,playerClass,dtw,sum,max,minTime,maxTime,sum0,max0,sum1,max1,sum2,max2,sum3,max3\n";
    public LinearTimeSeriesProcessor(string serverId, AuditMassLogger massLogger) {
        // The delegate is cached in a static field so every processor hands the same instance to
        // its ThreadWorker.
        if (_pw == null) {
            _pw = ProcessJobData;
        }
        worker = new ThreadWorker<JobData>(_pw);
        dtwPools = new LinearTimeSeries.Helpers.DTWPools();
        // Per-value weights passed to every comparison; the last two values count 25 times as much
        // as the first two.
        weights = new float[VALUES] { 1f, 1f, 25f, 25f };
        this.serverId = serverId;
        this.massLogger = massLogger;
        // Registers this instance so StatsTracker_FillData is called for its reports.
        StatsTracker.AddSource(this);
    }

    /// <summary>
    /// One queued job: when action is set only the action runs and the sample fields are ignored;
    /// otherwise the sample is appended to lts.
    /// </summary>
    struct JobData {
        public Action action;
        public LinearTimeSeries lts;
        public float time, x, y, health, energy;
    }

    static ThreadWorker<JobData>.ProcessJobData _pw;
    static void ProcessJobData(ThreadWorker<JobData> threadWorker, JobData jobData) {
        if (jobData.action != null) {
            jobData.action.Invoke();
        } else {
            jobData.lts.AddIfNew(jobData.time, jobData.x, jobData.y, jobData.health, jobData.energy);
        }
    }

    /// <summary>
    /// Queues the sample instead of appending it, so series in the map are changed only inside
    /// worker jobs.
    /// </summary>
    void AddIfNew(int shortId, int idx, LinearTimeSeries lts, float time, float x, float y, float health, float energy) {
        worker.QueueWork(new JobData {
            time = time, x = x, y = y, health = health, energy = energy, lts = lts
        });
    }

    public void Update() {
        worker.PumpMainThread(10);
    }

    public void Shutdown() {
        worker.Shutdown();
    }

    /// <summary>
    /// Drops both slots for the id; Writers made earlier still hold their series and keep queuing
    /// samples to it, but Compare reports null and ReadTimeSeries leaves outTs unchanged for this
    /// id.
    /// </summary>
    public void CleanupShortId(int shortId) {
        lock (shortIdLTSMap) {
            if (shortIdLTSMap.ContainsKey(shortId)) {
                shortIdLTSMap.Remove(shortId);
            }
        }
    }

    /// <summary>
    /// idx must be 0 or 1, the two slots Compare reads; a second writer for the same slot replaces
    /// the earlier series in the map.
    /// </summary>
    public Writer CreateWriter(int shortId, int idx) {
        LinearTimeSeries lts = new LinearTimeSeries(VALUES, LinearTimeSeries.DefaultLtsPool4);
        lock (shortIdLTSMap) {
            if (!shortIdLTSMap.ContainsKey(shortId)) {
                shortIdLTSMap[shortId] = new LinearTimeSeries[2];
            }
            shortIdLTSMap[shortId][idx] = lts;
        }
        Writer w = new Writer();
        w.shortId = shortId;
        w.idx = idx;
        w.lts = lts;
        w.ltsProcessor = this;
        return w;
    }

    /// <summary>
    /// Blocking read: copies slot idx into outTs inside a queued job, then sleeps 1 ms at a time
    /// until that job clears isWaiting. An unknown id or out-of-range idx leaves outTs unchanged
    /// but still ends the wait.
    /// </summary>
    public void ReadTimeSeries(int shortId, int idx, LinearTimeSeries outTs) {
        bool isWaiting = true;
        worker.QueueWork(new JobData {
            action = () => {
                lock (shortIdLTSMap) {
                    LinearTimeSeries[] synLts = null;
					if (shortIdLTSMap.TryGetValue(shortId, out synLts) && synLts != null) {
						if (0 <= idx && idx < synLts.Length) {
							LinearTimeSeries lts = synLts[idx];
							outTs.Set(lts);
						}
					}
                }
                isWaiting = false;
            }
        });
        while (isWaiting) {
            SysThreading.Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Compares slot 0 with slot 1 over a window that ends timeOff before the latest time in slot 1
    /// and is at most timeDelta long. resultCallback, if given, is called once per Compare, with
    /// null when the id is missing, a slot is empty, the window is too short or processing was
    /// disabled.
    /// </summary>
    public void Compare(GeneralID accountId, int shortId, float timeOff, float timeDelta, string playerClass, Action<CompareResult> resultCallback) {
        // Captured at queue time, so the job sees the flag as it was when Compare was called.
        bool procDisabled = IsProcessingDisabled;
        worker.QueueWork(new JobData {
            action = () => {
                LinearTimeSeries[] synLts = null;
                // Only the lookup is locked; the comparisons then run on the array outside the
                // lock.
                lock (shortIdLTSMap) {
                    if (shortIdLTSMap.ContainsKey(shortId)) {
                        synLts = shortIdLTSMap[shortId];
                    }
                }

                if (synLts != null) {
                    LinearTimeSeries ts0 = synLts[0];
                    LinearTimeSeries ts1 = synLts[1];
                    // If the id is known but a slot is null or empty, the callback gets null.
                    if (ts0 != null && ts1 != null && ts0.Entries.Count > 0 && ts1.Entries.Count > 0) {
                        CompareResult result = null;
                        // Example: slot 1 spanning 100 to 160 with timeOff 2 and timeDelta 30
                        // gives maxTime 158 and minTime 128; if slot 1 started at 140, minTime
                        // would be 140.
                        float maxTime = ts1.MaxTime - timeOff;
                        float minTime = Mathf.Max(maxTime - timeDelta, ts1.MinTime);
                        // A window of 0.1 or less gives a null result and drops nothing from
                        // either series.
                        if (maxTime - minTime <= 0.1f) {
                            if (resultCallback != null) {
                                worker.QueueForMainThread(() => {
                                    resultCallback.Invoke(null);
                                });
                            }
                        } else {
                            // With processing disabled result stays null, but old entries are
                            // still dropped below.
                            if (!procDisabled) {
                                var sumMax = LinearTimeSeries.Helpers.CompareSumMax(ts0, ts1, minTime, maxTime, 0.1f, weights);
                                float dtw = LinearTimeSeries.Helpers.CompareDTW(ts0, ts1, minTime, maxTime, 0.1f, weights, 2.0f, dtwPools);
                                result = new CompareResult {
                                    shortId = shortId,
                                    accountId = accountId,
                                    playerClass = playerClass,
                                    dtw = dtw,
                                    sum = sumMax.Item1,
                                    max = sumMax.Item2,
                                    minTime = minTime,
                                    maxTime = maxTime
                                };
                                // Each CompareSumMax1 call with value index 0 to 3 fills the
                                // matching sumN and maxN fields.
                                sumMax = LinearTimeSeries.Helpers.CompareSumMax1(ts0, ts1, minTime, maxTime, 0.1f, weights, 0);
                                result.sum0 = sumMax.Item1;
                                result.max0 = sumMax.Item2;
                                sumMax = LinearTimeSeries.Helpers.CompareSumMax1(ts0, ts1, minTime, maxTime, 0.1f, weights, 1);
                                result.sum1 = sumMax.Item1;
                                result.max1 = sumMax.Item2;
                                sumMax = LinearTimeSeries.Helpers.CompareSumMax1(ts0, ts1, minTime, maxTime, 0.1f, weights, 2);
                                result.sum2 = sumMax.Item1;
                                result.max2 = sumMax.Item2;
                                sumMax = LinearTimeSeries.Helpers.CompareSumMax1(ts0, ts1, minTime, maxTime, 0.1f, weights, 3);
                                result.sum3 = sumMax.Item1;
                                result.max3 = sumMax.Item2;
                                if (IsWritingResultsToDisk) {
                                    Save(result);
                                }
                            }
                            // remove old entries
                            float dt = minTime - 5.0f;
                            ts0.DropOld(dt);
                            ts1.DropOld(dt);
                            if (resultCallback != null) {
                                worker.QueueForMainThread(() => {
                                    resultCallback.Invoke(result);
                                });
                            }
                        }
                    } else if (resultCallback != null) {
                        worker.QueueForMainThread(() => {
                            resultCallback.Invoke(null);
                        });
                    }
                } else {
                    if (resultCallback != null) {
                        worker.QueueForMainThread(() => {
                            resultCallback.Invoke(null);
                        });
                    }
                }
            }
        });
    }

    /// <summary>
    /// Runs inside the Compare job and appends one CSV row to a file per server, day, short id and
    /// player class. day is GetUnixTime divided by 86400 with integer division, so 1,700,000,000
    /// gives 19675. When PrepareWriterAppend returns null nothing is written.
    /// </summary>
    void Save(CompareResult result) {
        int day = Utils.GetUnixTime() / 60 / 60 / 24;
        string fname = string.Format("result_{0}_{1}_{2}_{3}.csv", serverId, day, result.shortId, result.playerClass);
        StreamWriter sw = massLogger.PrepareWriterAppend(fname, header);
        if (sw != null) {
            sw.Write(day);
            sw.Write(',');
            sw.Write(result.accountId);
            sw.Write(',');
            sw.Write(result.shortId);
            sw.Write(',');
            sw.Write(result.playerClass);
            sw.Write(',');
            sw.Write(result.dtw);
            sw.Write(',');
            sw.Write(result.sum);
            sw.Write(',');
            sw.Write(result.max);
            sw.Write(',');
            sw.Write(result.minTime);
            sw.Write(',');
            sw.Write(result.maxTime);
            sw.Write(',');
            sw.Write(result.sum0);
            sw.Write(',');
            sw.Write(result.max0);
            sw.Write(',');
            sw.Write(result.sum1);
            sw.Write(',');
            sw.Write(result.max1);
            sw.Write(',');
            sw.Write(result.sum2);
            sw.Write(',');
            sw.Write(result.max2);
            sw.Write(',');
            sw.Write(result.sum3);
            sw.Write(',');
            sw.Write(result.max3);
            sw.WriteLine();
        }
    }

    /// <summary>
    /// Reports the number of tracked short ids and the number of weights.
    /// </summary>
    public void StatsTracker_FillData(string prefix, Action<string, string, int> incFun) {
		incFun(prefix, "LTSP.shortIdLTSMap", shortIdLTSMap.Count);
        incFun(prefix, "LTSP.weights", weights.Length);
    }
}

/// <summary>
/// Local outlier factor in one dimension: points are indexes into SortedList, which must be sorted
/// ascending by FunVal, and distance is the absolute difference of FunVal values. Setup must be
/// called before any other member.
/// </summary>
public class LocalOutlierFactor<T> {
    public List<T> SortedList;
    public Func<T, float> FunVal;

    public LocalOutlierFactor() {
    }

    public void Setup(List<T> sortedList, Func<T, float> funVal) {
        SortedList = sortedList;
        FunVal = funVal;
    }

    /// <summary>
    /// Local reachability density of A: the inverse of the mean reachability distance to its k
    /// nearest neighbours. Returns 0 when there are no neighbours or every distance is 0, which
    /// also avoids dividing by n = 0.
    /// </summary>
    public float lrd(int k, int A) {
        float sum = 0f;
        int n = 0;
        foreach (int B in N(k, A)) {
            n++;
            sum += reachability_distance(k, A, B);
        }
        if (sum <= 0f) {
            return 0f;
        }
        return 1f / (sum / n);
    }

    /// <summary>
    /// Distance from A to B, raised to at least B's k-distance, so every point inside B's
    /// neighbourhood counts as that distance.
    /// </summary>
    float reachability_distance(int k, int A, int B) {
        float dist_A = Mathf.Abs(FunVal(SortedList[A]) - FunVal(SortedList[B]));
        float dist_B = k_distance(k, B);
        return Mathf.Max(dist_B, dist_A);
    }

    /// <summary>
    /// Walks outward from idx the same way N does and returns the distance to the last neighbour
    /// taken, the k-th, or the furthest if fewer exist. Example: values 1, 2, 4, 7 with idx 1 and k
    /// 2: the left gap 1 beats the right gap 2, then the left side runs out and 4 is taken, giving
    /// 2. With k 0 or a one-element list it returns float.MaxValue.
    /// </summary>
    float k_distance(int k, int idx) {
        int c = SortedList.Count;
        int L = idx - 1;
        int R = idx + 1;
        float d_prev = float.MaxValue;
        float val_idx = FunVal(SortedList[idx]);
        float val_L = float.MinValue;
        float val_R = float.MaxValue;
        if (L >= 0) {
            val_L = FunVal(SortedList[L]);
        }
        if (R < c) {
            val_R = FunVal(SortedList[R]);
        }
        while (k > 0) {
            --k;
            if (L >= 0 && R < c) {
                // On equal gaps the right neighbour is taken, as in N, so both see the same
                // neighbours.
                if (val_idx - val_L < val_R - val_idx) {
                    d_prev = val_idx - val_L;
                    --L;
                    if (L >= 0) {
                        val_L = FunVal(SortedList[L]);
                    }
                } else {
                    d_prev = val_R - val_idx;
                    ++R;
                    if (R < c) {
                        val_R = FunVal(SortedList[R]);
                    }
                }
            } else {
                // Only one side is left here, so at most one of the two branches runs per step.
                if (L >= 0) {
                    d_prev = val_idx - val_L;
                    --L;
                    if (L >= 0) {
                        val_L = FunVal(SortedList[L]);
                    }
                }
                if (R < c) {
                    d_prev = val_R - val_idx;
                    ++R;
                    if (R < c) {
                        val_R = FunVal(SortedList[R]);
                    }
                }
            }
            if (L < 0 && R >= c) break;
        }
        return d_prev;
    }

    /// <summary>
    /// Mean lrd of A's neighbours divided by A's own lrd; values near 1 mean A is as dense as its
    /// neighbours, larger values mean sparser. Returns 0 when lrd(A) is 0, which also covers having
    /// no neighbours. Each call recomputes k-distances for every neighbour of every neighbour, so
    /// the work grows with the cube of k.
    /// </summary>
    public float LOF(int k, int A) {
        float sum = 0f;
        int n = 0;
        foreach (int B in N(k, A)) {
            n++;
            sum += lrd(k, B);
        }

        float lrd_curr = lrd(k, A);
        if (lrd_curr <= 0f) {
            return 0f;
        }
        return sum / n / lrd_curr;
    }

    /// <summary>
    /// Lazily yields up to k neighbour indexes of idx, nearest first, by moving one pointer left
    /// and one right, and stops early once both ends of the list are reached. Each enumeration
    /// reads FunVal again.
    /// </summary>
    public IEnumerable<int> N(int k, int idx) {
        int c = SortedList.Count;
        int L = idx - 1;
        int R = idx + 1;
        float val_idx = FunVal(SortedList[idx]);
        float val_L = float.MinValue;
        float val_R = float.MaxValue;
        if (L >= 0) {
            val_L = FunVal(SortedList[L]);
        }
        if (R < c) {
            val_R = FunVal(SortedList[R]);
        }
        while (k > 0) {
            --k;
            if (L >= 0 && R < c) {
                if (val_idx - val_L < val_R - val_idx) {
                    yield return L;
                    --L;
                    if (L >= 0) {
                        val_L = FunVal(SortedList[L]);
                    }
                } else {
                    yield return R;
                    ++R;
                    if (R < c) {
                        val_R = FunVal(SortedList[R]);
                    }
                }
            } else {
                if (L >= 0) {
                    yield return L;
                    --L;
                    if (L >= 0) {
                        val_L = FunVal(SortedList[L]);
                    }
                }
                if (R < c) {
                    yield return R;
                    ++R;
                    if (R < c) {
                        val_R = FunVal(SortedList[R]);
                    }
                }
            }
            if (L < 0 && R >= c) break;
        }
    }
}
