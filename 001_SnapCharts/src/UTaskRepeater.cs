/*
 * Retries a task factory until an attempt succeeds or maxTries attempts have faulted, returning a
 * task that carries the first success or a MaxAttemptsException. After a fault, the next attempt
 * is delayed by a coroutine on the given MonoBehaviour, or starts at once when that is null.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

public static class UTaskRepeater
{
    public static UTask<T> RepeatOnError<T>(Func<UTask<T>> factory, MonoBehaviour coroutineContext, int maxTries)
    {
        var finishTask = new UTask<T>();
        Try(factory, coroutineContext, 1, finishTask, maxTries);
        return finishTask;
    }

    public static UTask RepeatOnError(Func<UTask> factory, MonoBehaviour coroutineContext, int maxTries)
    {
        // Each attempt's untyped task is linked into a UTask<object> so the generic retry loop can
        // drive it; on success the result is null.
        var finishTask = new UTask<object>();
        Try<object>(() =>
        {
            var t = new UTask<object>();
            factory().SetChild(t);
            return t;
        }, coroutineContext, 1, finishTask, maxTries);

        return finishTask;
    }

    [Serializable]
    public class MaxAttemptsException : Exception
    {
        public UTask Task;

        public MaxAttemptsException() : base("Max number of utask retries reached.") {}
        public MaxAttemptsException(UTask finishTask) : base("Max number of utask retries reached.") { Task = finishTask; }
        public MaxAttemptsException(string message) : base(message) { }
        public MaxAttemptsException(string message, Exception innerException) : base(message, innerException) { }
        protected MaxAttemptsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    private static void Try<T>(Func<UTask<T>> factory, MonoBehaviour coroutineContext, int attemptNum, UTask<T> finishTask, int maxTries)
    {

        // Attempts are counted from 1, so a maxTries of 3 allows three factory calls and a
        // maxTries of 0 or less faults without calling the factory. The last attempt's own fault
        // is not kept.
        if (attemptNum > maxTries)
        {
            finishTask.CompleteFault(new MaxAttemptsException(finishTask));
            return;
        }

        try
        {
            var t = factory();
            t.OnComplete += _ =>
            {
                if (t.IsFaulted)
                {
                    if (coroutineContext != null)
                        coroutineContext.StartCoroutine(CoroWaitAndRetry(factory, coroutineContext, attemptNum + 1, finishTask, maxTries));
                    else
                        Try(factory, coroutineContext, attemptNum + 1, finishTask, maxTries);
                }
                else
                    finishTask.CompleteResult(t.Result);
            };
        }
        catch (Exception e)
        {
            // A factory that throws ends retrying at once instead of counting as a failed attempt.
            finishTask.CompleteFault(e);
        }
    }

    private static IEnumerator CoroWaitAndRetry<T>(Func<UTask<T>> factory, MonoBehaviour coroutineContext, int attemptNum, UTask<T> finishTask, int maxTries)
    {
        // The delay grows as 1.2 to the power of the attempt number, in real seconds: attempt 2
        // waits 1.44 s, and from attempt 17 (1.2^17 is about 22) the 20 s cap applies.
        var waitTime = Mathf.Clamp(Mathf.Pow(1.2f, attemptNum), 0.2f, 20);
        yield return new WaitForSecondsRealtime(waitTime);
        Try(factory, coroutineContext, attemptNum, finishTask, maxTries);
    }
}
