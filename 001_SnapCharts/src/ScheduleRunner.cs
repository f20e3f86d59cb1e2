/*
 * Tracks which configured scheduled events are running and reports when that set changes. The
 * constructor loads the "events" config into Events, keyed by event name. Each Update checks every
 * event against the current UTC time and compares the result with the previous call's set. It then
 * passes the names that started and ended to OnEventsChanged. IsEventRunning and both
 * GetRunningEvents read the set from the last Update, while IsEventRunningAtTime asks the event
 * itself.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using static AnomalyScript;
using DarkConfig;
using VeldeNia.Common;

public class ScheduleRunner
{
    public Dictionary<string, ScheduledEvent> Events;
    private int eventIndex;

    private HashSet<string> runningEvents = new HashSet<string>();
    private HashSet<string> prevRunningEvents = new HashSet<string>();

    private List<string> newEvents = new List<string>(5);
    private List<string> removedEvents = new List<string>(5);

    public System.Action<List<string>, List<string>> OnEventsChanged;

    public ScheduleRunner()
    {
        Config.Load("events", delegate(DocNode d) {
            ConfigReifier.Reify(ref Events, d, null);
            foreach (var e in Events) {
                // Copies each dictionary key into its event's ID, so an event carries its own
                // name.
                e.Value.ID = e.Key;
            }
            return true;
        });
    }

    public void Update() {
        DateTime utcNow = DateTime.UtcNow;
        {
            // Swapping reuses both sets: last call's running set becomes prev, and the old prev is
            // cleared and refilled as the new running set.
            var t = prevRunningEvents;
            prevRunningEvents = runningEvents;
            runningEvents = t;
        }
        newEvents.Clear();
        removedEvents.Clear();
        runningEvents.Clear();
        using (Detector.Block("RunningAndNew")) {
            foreach (var e in Events) {
                if (e.Value.IsRunningAt(utcNow)) {
                    runningEvents.Add(e.Key);
                    if (!prevRunningEvents.Contains(e.Key)) {
                        newEvents.Add(e.Key);

                        Jot.Out("Starting event", e.Key);
                    }
                }
            }
        }
        using (Detector.Block("Removed")) {
            foreach (var event_ in prevRunningEvents) {
                if (!runningEvents.Contains(event_)) {
                    removedEvents.Add(event_);

                    Jot.Out("Ending event", event_);
                }
            }
        }
        using (Detector.Block("OnEventsChanged")) {
            if (OnEventsChanged != null) {
                // Both lists are cleared and refilled on every Update, so a handler must copy them
                // if it needs them after returning.
                OnEventsChanged(newEvents, removedEvents);
            }
        }
    }

    public bool IsEventRunning(string eventName) {
        return runningEvents.Contains(eventName);
    }

    public bool IsEventRunningAtTime(string eventName, DateTime time) {
        // An unknown event name returns false instead of throwing.
        ScheduledEvent el = Events.GetDefault(eventName, null);
        if (el != null) {
            return el.IsRunningAt(time);
        }
        return false;
    }

    /// <summary>
    /// Appends to result without clearing it, so the caller supplies and empties the list.
    /// </summary>
    public void GetRunningEvents(List<ScheduledEvent> result) {
        foreach (var rEvent in runningEvents) {
            result.Add(Events[rEvent]);
        }
    }

    public void GetRunningEvents(List<string> result) {
        foreach (var rEvent in runningEvents) {
            result.Add(rEvent);
        }
    }


}
