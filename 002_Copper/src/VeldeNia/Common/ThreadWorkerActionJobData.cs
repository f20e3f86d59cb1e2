using System;

namespace VeldeNia.Common
{
    /// <summary>
    /// One job of a ThreadWorkerAction: the action its background thread runs.
    /// </summary>
    public class ThreadWorkerActionJobData
    {
        public Action<ThreadWorkerAction> action;
    }
}
