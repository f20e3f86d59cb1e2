/*
 * Runs queued jobs on one background thread that polls a locked queue and hands each item to the
 * constructor's delegate. A job's exception becomes a logging action on a second queue, which runs
 * only when a caller drains it with PumpMainThread. Shutdown only clears the loop flag.
 */
using System.Threading;
using System.Collections.Generic;
using System;

namespace VeldeNia.Common {
    public class ThreadWorker<TJobData> {
        /// <summary>
        /// The worker is passed in so a job can call QueueForMainThread or QueueWork on it.
        /// </summary>
        public delegate void ProcessJobData(ThreadWorker<TJobData> worker, TJobData jobData);

        private object numLock;
        private long numLoops;
        private long numEventsProcessed;
        /// <summary>
        /// volatile so the loop sees the false written by Shutdown from another thread.
        /// </summary>
        private volatile bool isAlive;
        private Thread workerThread;
        private Queue<TJobData> workQueue;
        private Queue<Action> mainThreadEvents;
        private ProcessJobData processJobData;

        public ThreadWorker(ProcessJobData _processJobData) {
            isAlive = true;
            processJobData = _processJobData;
            workQueue = new Queue<TJobData>();
            mainThreadEvents = new Queue<Action>();

            workerThread = new Thread(ThreadMain);
            workerThread.IsBackground = true;            
            workerThread.Start();

            numLock = new System.Object(); 
            numLoops = 0;
            numEventsProcessed = 0;
        }

        // returns true if work processed
        // false if no work to do
        private bool ProcessWork() {
            TJobData work = default(TJobData);
            bool gotWork = false;
            lock (workQueue) {
                if (workQueue.Count > 0) {
                    // Only the dequeue is locked, and the job runs outside the lock, so QueueWork
                    // callers are not blocked by a long job.
                    work = workQueue.Dequeue();
                    gotWork = true;
                }
            }

            if (gotWork) {
                lock (numLock) {
                    // Counted before the job runs, so jobs that throw are included.
                    numEventsProcessed++;
                }

                try {
                    if (processJobData != null) {
                        processJobData(this, work);
                    }
                }
                catch (Exception e) {
                    // The exception is captured here and logged later by whichever thread pumps
                    // the main-thread queue.
                    QueueForMainThread(() => {
                        UnityEngine.Debug.LogException(e);
                    });
                }

                return true;
            }

            return false;
        }

        private void ThreadMain() {
            while (isAlive) {
                if (!ProcessWork()) {
                    // With nothing to do the thread sleeps 20 ms, so newly queued work may wait
                    // about that long.
                    Thread.Sleep(20);
                }

                lock (numLock) {
                    numLoops++;
                }                
            }                
        }

        public void QueueWork(TJobData jobData) {
            lock (workQueue) {
                workQueue.Enqueue(jobData);
            }
        }

        public void QueueForMainThread(Action action) {
            lock (mainThreadEvents) {
                mainThreadEvents.Enqueue(action);
            }
        }

        /// <summary>
        /// Runs at most numTasks actions in order and stops early when the queue empties. Each
        /// action runs outside the lock, so it can queue more.
        /// </summary>
        public void PumpMainThread(int numTasks) {
            for (int i = 0; i < numTasks; i++) {
                Action action = null;
                lock (mainThreadEvents) {
                    if (mainThreadEvents.Count > 0) {
                        action = mainThreadEvents.Dequeue();
                    }
                    else {
                        break;
                    }
                }
                // An exception here reaches the caller and leaves the remaining actions queued.
                action();
            }
        }

        public void Shutdown() {
            // The thread stops after its current pass. It is not joined, and any queued jobs stay
            // unprocessed.
            isAlive = false;
        }

        public int WorkCount {
            get {
                lock (workQueue) {
                    return workQueue.Count;
                }
            }
        }

        public int MainThreadCount {
            get {
                lock (mainThreadEvents) {
                    return mainThreadEvents.Count;
                }
            }
        }

        public long NumLoops {
            get {
                lock (numLock) {
                    return numLoops;
                }
            }
        }

        public long NumEventsProcessed {
            get {
                lock (numLock) {
                    return numEventsProcessed;
                }
            }
        }
    }
}
