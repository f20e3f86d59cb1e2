/*
 * Specialises the worker so each job is a delegate run on the worker thread and given the worker
 * itself.
 */
using System;

namespace VeldeNia.Common {
    public class ThreadWorkerAction : ThreadWorker<ThreadWorkerActionJobData> {
        public ThreadWorkerAction() :
            base(ProcessJobData) {
        }

        public void QueueWork(Action<ThreadWorkerAction> action) {
            QueueWork(new ThreadWorkerActionJobData {
                action = action
            });
        }

        private static void ProcessJobData(ThreadWorker<ThreadWorkerActionJobData> worker, ThreadWorkerActionJobData jobData) {
            // A null action throws here, and the base class catches it and queues it for logging.
            jobData.action(worker as ThreadWorkerAction);
        }
    }
}
