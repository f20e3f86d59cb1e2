/*
 * Wraps UnityWebRequest into UTask-based HTTP calls with a timeout, optional retries, timing
 * statistics and reports on requests that take too long. Call builds and sends the request, and a
 * coroutine on the caller's MonoBehaviour waits for it and then runs Finish, which turns it into a
 * Result or an Error. When more than one attempt is allowed, a separate task re-issues the call on
 * retryable failures. Static state is shared by all calls: the tracker registers each task at
 * start and removes it in Finish, and the measured duration goes into a 50-entry circular list for
 * averaging.
 */
using VeldeNia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public static class Rest
{
    /// <summary>
    /// Read when each request is built, so a change affects only requests started afterwards. It
    /// applies per attempt, not to the whole retry chain.
    /// </summary>
    public static int TimeoutSeconds = 30;

    /// <summary>
    /// HttpCode is either the server's status or 598 for a network-level failure; in the 598 case
    /// Response is null. ToString gives, for example, "[404] Not Found: &lt;body&gt;".
    /// </summary>
    public class Error : Exception
    {
        public readonly int HttpCode;
        public readonly string Response;

        public Error(int httpCode, string message, string response)
            : base(message)
        {
            HttpCode = httpCode;
            Response = response;
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1}: {2}", HttpCode, Message, Response);
        }
    }

    /// <summary>
    /// For a default Result with no request, ResponseCode returns 0 and the header methods return
    /// null.
    /// </summary>
    public struct Result
    {
        private DownloadHandlerBuffer downloadHandler;
        private UnityWebRequest request;

        public Result(DownloadHandlerBuffer downloadHandler, UnityWebRequest request)
        {
            this.downloadHandler = downloadHandler;
            this.request = request;
        }

        public int ResponseCode { get { return request == null ? 0 : (int)request.responseCode; } }
        public string GetResponseHeader(string key) { return request == null ? null : request.GetResponseHeader(key); }
        public Dictionary<string, string> GetResponseHeaders() { return request == null ? null : request.GetResponseHeaders(); }
        public string Text { get { return downloadHandler.text; } }
        public byte[] Data { get { return downloadHandler.data; } }
    }

    /// <summary>
    /// With attempts of 1 or less, the single request's task is returned directly. Otherwise a
    /// repeater task is returned that re-calls Call with one fewer attempt after a 408, a 5xx or a
    /// network error (598), with no delay between attempts. For example, attempts = 3 with
    /// responses 503, 503, 200 sends three requests and completes with the 200 result. Other
    /// faults, such as 404, end the chain at once.
    /// </summary>
    public static UTask<Result> Call(int attempts, string url, string method, string body, IDictionary<string, string> headers, MonoBehaviour coroutineContext)
    {
        Jot.Msg("rest", "call", method, url, "with body", body, "and headers", headers == null ? "null" : DictionaryExtensions.PrettyPrint(headers), "attempts", attempts);

        var task = new UTask<Result>(string.Format("{0} {1}", url, method));
        longRunningTracker.AddStart(task, DateTime.UtcNow);

        var downloadHandler = new DownloadHandlerBuffer();
        // A null body sends no upload handler. Otherwise the string is sent as UTF-8 bytes.
        var uploadHandler = body == null ? null : new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
        var request = new UnityWebRequest(url, method, downloadHandler, uploadHandler);
        request.timeout = TimeoutSeconds;

        if (headers != null)
        {
            foreach (var header in headers)
            {
                request.SetRequestHeader(header.Key, header.Value);
            }
        }

        var asyncOp = request.SendWebRequest();
        Process(request, asyncOp, task, downloadHandler, coroutineContext);

        if (attempts <= 1)
            return task;

        var repeater = new UTask<Result>(string.Format("repeater: {0} {1}", url, method));
        task.OnComplete += t =>
        {
            if (t.IsFaulted)
            {
                int code = 0;
                bool retry = false;
                // Faults that are not Rest.Error have no HTTP code, so they are never retried.
                var error = task.Fault as Error;
                if (error != null)
                {
                    code = error.HttpCode;
                    if (code == 408 || (code >= 500 && code <= 599))
                        retry = true;
                }

                if (retry)
                {
                    Jot.Msg("rest", "failed call", method, url, "with code", code, "so attempting again");
                    var retryTask = Call(attempts - 1, url, method, body, headers, coroutineContext);
                    retryTask.OnComplete += _ =>
                    {
                        if (retryTask.IsFaulted)
                            repeater.CompleteFault(retryTask.Fault);
                        else
                            repeater.CompleteResult(retryTask.Result);
                    };
                }
                else
                {
                    repeater.CompleteFault(task.Fault);
                }
            }
            else
            {
                repeater.CompleteResult(task.Result);
            }
        };

        return repeater;
    }

    private static void Process(UnityWebRequest request, AsyncOperation asyncOp, UTask<Result> task, DownloadHandlerBuffer downloadHandler, MonoBehaviour coroutineContext)
    {
        coroutineContext.StartCoroutine(WaitAndFinish(request, asyncOp, task, downloadHandler));
    }

    public static void CheckForLongRunningTasks()
    {
        longRunningTracker.Check(DateTime.UtcNow);
    }

    /// <summary>
    /// Returns the floored mean of up to the last 50 recorded durations, or -1 when none have been
    /// recorded. For example, 100 and 151 ms give 125.
    /// </summary>
    public static int AvgRunningTimeInMs()
    {
        if (runningTimesInMs.Count > 0)
        {
            int total = 0;
            foreach (int time in runningTimesInMs)
            {
                total += time;
            }
            return Mathf.FloorToInt((float)total / runningTimesInMs.Count);
        }
        return -1;
    }

    /// <summary>
    /// The tracker entry is removed first. A dt of -1 means the task was not tracked, and that
    /// value is kept out of the statistics. Only successful calls are logged with Jot.Msg here.
    /// </summary>
    private static void Finish(UnityWebRequest request, UTask<Result> task, DownloadHandlerBuffer downloadHandler)
    {
        int dt = longRunningTracker.GetDeltaTimeInMsAndRemove(task, DateTime.UtcNow);
        if (dt >= 0)
        {
            runningTimesInMs.Add(dt);
        }

        if (request.isNetworkError)
        {
            Jot.Error("rest", "network error", request.url, request.error, "dt", dt);
            task.CompleteFault(new Error(598, request.error, null));
        }
        else if (request.isHttpError)
        {
            task.CompleteFault(new Error((int)request.responseCode, request.error, downloadHandler.text));
        }
        else
        {
            int code = (int)request.responseCode;
            Jot.Msg("rest", "call to", request.url, "complete with result", code, downloadHandler.text, "dt", dt);
            task.CompleteResult(new Result(downloadHandler, request));
        }
    }

    private static IEnumerator WaitAndFinish(UnityWebRequest request, AsyncOperation asyncOp, UTask<Result> task, DownloadHandlerBuffer downloadHandler)
    {
        yield return asyncOp;
        Finish(request, task, downloadHandler);
    }

    /// <summary>
    /// Three parallel lists indexed by slot, with taskIdxs mapping each task to its slot. Freed
    /// slots are reused through freeIdxs, so the lists never shrink. nullTime and a null task mark
    /// an empty slot.
    /// </summary>
    public class LongRunningTracker
    {
        List<UTask> tasks;
        List<DateTime> startTimes;
        List<DateTime> checkTimes;
        Dictionary<UTask, int> taskIdxs;
        Queue<int> freeIdxs;
        DateTime nullTime;
        public Action<string, string> OnOverlong;
        public TimeSpan OverLongDuration;

        public LongRunningTracker()
        {
            tasks = new List<UTask>(32);
            startTimes = new List<DateTime>(32);
            checkTimes = new List<DateTime>(32);
            taskIdxs = new Dictionary<UTask, int>();
            freeIdxs = new Queue<int>();
            nullTime = new DateTime(1, 1, 1);
            OnOverlong = ErrorTrackingIntegration.LogError;
            OverLongDuration = new TimeSpan(0, 0, seconds: 5);
        }

        int AllocateFreeIdx()
        {
            if (freeIdxs.Count == 0)
            {
                int idx = tasks.Count;
                tasks.Add(null);
                startTimes.Add(nullTime);
                checkTimes.Add(nullTime);
                return idx;
            }
            else
            {
                int idx = freeIdxs.Dequeue();
                return idx;
            }
        }

        public void AddStart(UTask task, DateTime now)
        {
            using (AnomalyScript.Detector.Block("Rest.AddStart"))
            {
                int idx = AllocateFreeIdx();
                taskIdxs[task] = idx;
                tasks[idx] = task;
                startTimes[idx] = now;
                checkTimes[idx] = now;
            }
        }

        /// <summary>
        /// Reports at most one task per call because of the break. The reported task's check time
        /// is reset, so it is reported again only after another full OverLongDuration. For example,
        /// a task started at 0 s is reported at a 6 s check; at an 8 s check it is skipped and
        /// later slots get their turn.
        /// </summary>
        public void Check(DateTime now)
        {
            using (AnomalyScript.Detector.Block("Rest.Check"))
            {
                for (int t = 0; t < tasks.Count; t += 1)
                {
                    var task = tasks[t];
                    if (task == null) continue;
                    var check = checkTimes[t];
                    if (now - check > OverLongDuration)
                    {
                        checkTimes[t] = now;
                        if (OnOverlong != null)
                        {
                            OnOverlong("Overlong Rest request", string.Format("Duration: {0}, Task: {1}", now - startTimes[t], task));
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 and changes nothing when the task is not tracked, for example if it was
        /// already removed. Otherwise it frees the slot for reuse.
        /// </summary>
        public int GetDeltaTimeInMsAndRemove(UTask task, DateTime now)
        {
            using (AnomalyScript.Detector.Block("Rest.GetDeltaTimeInMsAndRemove"))
            {
                int dt = -1;
                if (taskIdxs.TryGetValue(task, out var idx))
                {
                    dt = (int)(now - startTimes[idx]).TotalMilliseconds;
                    tasks[idx] = null;
                    startTimes[idx] = nullTime;
                    checkTimes[idx] = nullTime;
                    freeIdxs.Enqueue(idx);
                    taskIdxs.Remove(task);
                }
                return dt;
            }
        }
    }
    /// <summary>
    /// One static tracker shared by every Rest.Call, so CheckForLongRunningTasks sees all in-flight
    /// requests.
    /// </summary>
    static LongRunningTracker longRunningTracker = new LongRunningTracker();

    /// <summary>
    /// Holds only the 50 most recent durations, so AvgRunningTimeInMs is a rolling average.
    /// </summary>
    static CircularList<int> runningTimesInMs = new CircularList<int>(50);
}
