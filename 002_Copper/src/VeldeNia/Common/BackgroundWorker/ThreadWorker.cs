using System;
using UnityEngine;

namespace VeldeNia.Common.BackgroundWorker
{
    /// <summary>
    /// The process-wide background thread for work that would stall a frame. QueueWork must come
    /// from the main thread: the first call starts the worker, and any call that finds no pump
    /// object (it may have been destroyed with the scene) makes one, whose Update runs, each frame,
    /// up to MainThreadTasksPerFrame of the actions the work hands back with QueueForMainThread.
    /// </summary>
    public static class ThreadWorker
    {
        const int MainThreadTasksPerFrame = 10;

        static ThreadWorkerAction s_worker;
        static Pump s_pump;

        public static void QueueWork(Action<ThreadWorkerAction> work)
        {
            if (s_worker == null)
                s_worker = new ThreadWorkerAction();
            if (s_pump == null)
            {
                var go = new GameObject("ThreadWorker");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_pump = go.AddComponent<Pump>();
            }
            s_worker.QueueWork(work);
        }

        class Pump : MonoBehaviour
        {
            void Update()
            {
                s_worker.PumpMainThread(MainThreadTasksPerFrame);
            }
        }
    }
}
