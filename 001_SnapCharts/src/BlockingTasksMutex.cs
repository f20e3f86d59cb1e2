/*
 * Hands out one MutexUTask per account id and records when each was last requested. A mutex that
 * still has blocked waiters is reset once that time is older than the timeout. All state lives in
 * one dictionary keyed by the exact id string.
 */
using System;
using System.Collections.Generic;

public class BlockingTasksMutex
{
    struct BlockingTask
    {
        public DateTime timeBlocked;
        public MutexUTask mutex;
    }

    /// <summary>
    /// The parameterless constructor sets this to 30 seconds.
    /// </summary>
    TimeSpan blockingTimeout;
    Dictionary<string, BlockingTask> blockingTasks = new Dictionary<string, BlockingTask>();

    public BlockingTasksMutex()
    {
        blockingTimeout = new TimeSpan (0,0,30);
    }

    public BlockingTasksMutex(TimeSpan blockingTimeout)
    {
        this.blockingTimeout = blockingTimeout;
    }

    /// <summary>
    /// Every call stamps the entry with the current UTC time, so the timeout measures the time
    /// since the previous call for the same id. For example, with a 30 s timeout, a call 40 s after
    /// the last one while NumBlocked is 1 logs and resets the mutex before returning it.
    /// </summary>
    public MutexUTask GetOrCreateMutex(string accountId)
    {
        if (blockingTasks.ContainsKey(accountId))
        {
            // If previous task was blocked for at least blockingTimeout, let's override it.
            BlockingTask task = blockingTasks[accountId];

            DateTime timeNow = DateTime.UtcNow;
            if (task.mutex.NumBlocked > 0 && timeNow - blockingTasks[accountId].timeBlocked > blockingTimeout)
            {
                ErrorTrackingIntegration.LogError("Resetting mutex in blockingTasks", "Player " + accountId + " " + task.timeBlocked + " duration " + (timeNow - blockingTasks[accountId].timeBlocked) + " blocker " + task.mutex);

                task.mutex.Reset();
            }

            task.timeBlocked = timeNow;
            blockingTasks[accountId] = task;
        }
        else
        {
            var task = new BlockingTask () { mutex = new MutexUTask () };
            task.mutex.OnAdvance += () =>
            {
                task.timeBlocked = DateTime.UtcNow;
            };
            blockingTasks[accountId] = task;
        }

        var t = blockingTasks[accountId];
        t.timeBlocked = System.DateTime.UtcNow;
        blockingTasks[accountId] = t;

        return t.mutex;
    }
}
