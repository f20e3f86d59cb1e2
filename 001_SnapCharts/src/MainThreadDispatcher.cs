/*
 * Lets code on any thread hand actions to Unity's main thread, which runs them in first-in order
 * from a locked queue.
 */
using VeldeNia.Common;
using System.Collections.Generic;
using UnityEngine;

public class MainThreadDispatcher : MonoBehaviour
{
    static MainThreadDispatcher instance;
    Queue<System.Action> mainThreadEvents = new Queue<System.Action>();

    /// <summary>
    /// Throws NullReferenceException until some dispatcher's Awake has set instance; with several,
    /// the last to wake receives all work.
    /// </summary>
    public static void DispatchOnMain(System.Action action) {
        instance.QueueForMainThread(action);
    }

    void Awake()
    {
        instance = this;
    }

    void Update()
    {
        // At most ten actions run per frame, so a large backlog drains over several frames.
        PumpMainThread(10);
    }

    public void PumpMainThread(int numTasks)
    {
        for(int i=0; i<numTasks; i++)
        {
            System.Action action = null;
            lock (mainThreadEvents)
            {
                if (mainThreadEvents.Count > 0)
                {
                    action = mainThreadEvents.Dequeue();
                }
                else
                {
                    break;
                }
            }

            // Runs outside the lock so an action can queue more work; an exception here ends this
            // frame's batch.
            action();
        }
    }

    public void QueueForMainThread(System.Action action)
    {
        lock (mainThreadEvents)
        {
            mainThreadEvents.Enqueue(action);
        }
    }
}
