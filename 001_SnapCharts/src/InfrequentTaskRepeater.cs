/*
 * Runs registered callbacks at their intervals, at most one per LocalUpdate call, scanning
 * round-robin from the task after the last one run so due tasks take turns. Each callback receives
 * its interval, a new task is due at once, and an exception is logged without stopping the scan.
 */
using System;
using System.Collections.Generic;
using static AnomalyScript;
using VeldeNia.Common;
using UnityEngine;

public class InfrequentTaskRepeater
{
    public class InfrequentTask
    {
        public Action<float> task;
        public float interval;
        public float lastTime;
        public float nextTime;
        public string name;

        /// <summary>
        /// Makes the task next due one interval after now.
        /// </summary>
        public void Reset()
        {
            var now = Time.time;
            lastTime = now;
            nextTime = now + interval;
        }
    }

    List<InfrequentTask> tasks = new List<InfrequentTask>(20);
    int currentIndex = 0;

    public InfrequentTaskRepeater()
    { }

    /// <summary>
    /// lastTime one interval back and nextTime now make the task due on the first LocalUpdate where
    /// Time.time exceeds now.
    /// </summary>
    public InfrequentTask Add(string name, float interval, Action<float> task)
    {
        var now = Time.time;
        InfrequentTask inst = new InfrequentTask()
        {
            name = name,
            interval = interval,
            lastTime = now - interval,
            nextTime = now,
            task = task
        };
        tasks.Add(inst);
        return inst;
    }

    public void Remove(InfrequentTask taskObj)
    {
        if (taskObj == null)
        {
            return;
        }
        tasks.Remove(taskObj);
    }

    public void RemoveByName(string taskName)
    {
        for (int i = 0; i < tasks.Count; ++i)
        {
            if (tasks[i].name == taskName)
            {
                tasks.RemoveAt(i);
                // Stepping back keeps the element shifted into slot i from being skipped, so every
                // task with the name is removed.
                --i;
            }
        }
    }

    public void LocalUpdate()
    {
        using (Detector.Block("InfrequentTaskRepeater"))
        {
            var now = Time.time;
            for (int i = 0; i < tasks.Count; ++i)
            {
                // The scan starts at currentIndex, so the task after the last one run is checked
                // first.
                int index = (currentIndex + i) % tasks.Count;
                var currentTask = tasks[index];
                if (now > currentTask.nextTime)
                {
                    //if it runs significantly late, we keep cycling, but run it on time. Dont stack up tasks.                    
                    currentTask.nextTime = currentTask.lastTime + 2 * currentTask.interval;
                    // Scheduling advances from lastTime, not now: interval 1, lastTime 10, run at
                    // 13.5 gives lastTime 11 and nextTime 12, so it stays due on later calls until
                    // it catches up, one run per call.
                    currentTask.lastTime = currentTask.lastTime + currentTask.interval;

                    try
                    {
                        using (Detector.Block(currentTask.name))
                        {
                            currentTask.task(currentTask.interval);
                        }
                    }
                    catch (Exception ex)
                    {
                        Jot.Error("Error while running task", currentTask.name, ":", ex);
                    }
                    // currentIndex may reach or pass tasks.Count after a run or a removal; the
                    // modulo above wraps it, and an empty list never enters the loop.
                    currentIndex = index + 1;
                    break;
                }
            }
        }
    }
}
