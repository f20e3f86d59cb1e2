using System;
using UnityEngine;
using DarkConfig;
using NCrontab;

/// <summary>
/// An event that runs during any of its scheduled time windows.
/// </summary>
public class ScheduledEvent : UpcomingEventish {
    [Cfg(processor:"ScheduledTime.CrontabFromDoc")]
    public ScheduledTime[] Times;
    public float LoreWithinRadiusOfPlayer = 4;
    public float LoreDistanceFromWall = 8;
    public float LoreDuration = 10;

    override public string GetUrl() {
        // Don't have URLs.
        return null;
    }

    /// <summary>
    /// Example: a window starting at 12:00 and running 2 hours, checked at 13:30, searches from
    /// 11:30 and returns 12:00, the start of the window already in progress.
    /// </summary>
    public static DateTime GetUpcomingStartTime(ScheduledTime t, DateTime utcNow)
    {
        // the crontab library starts looking from the next minute at 0 seconds. This can be confusing (see the hour)
        // so we move it back by the run length so *all* times in the start time are good.
        var back = utcNow - t.RunsFor;
        return t.StartsAt.GetNextOccurrence(back);
    }

    /// <summary>
    /// Earliest start over all Times; returns DateTime.MaxValue when Times is empty.
    /// </summary>
    override public DateTime GetUpcomingStartTime(DateTime utcNow) {
        DateTime next = DateTime.MaxValue;
        foreach (var t in Times) {
            DateTime time = GetUpcomingStartTime(t, utcNow);
            if (time < next) {
                next = time;
            }
        }
        return next;
    }

    override public bool IsRunningAt(DateTime utcNow) {
        foreach (var t in Times) {
            if (t.IsRunningAt(utcNow)) {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// A cron start time paired with how long each occurrence lasts.
/// </summary>
public class ScheduledTime {
    public CrontabSchedule StartsAt;
    public TimeSpan RunsFor;

    /// <summary>
    /// Running when an occurrence starts in (utcDate - RunsFor, utcDate], so a zero RunsFor never
    /// counts as running.
    /// </summary>
    public bool IsRunningAt(DateTime utcDate) {
        // Same shift back by the run length as in GetUpcomingStartTime.
        var back = utcDate - RunsFor;
        var start = StartsAt.GetNextOccurrence(back);
        // If the next time we'd start is before right now, we're running.
        return start <= utcDate;
    }

    /// <summary>
    /// Accepts either a cron string or a map of fields; setting a coarser field zeroes the finer
    /// fields left unset, so {day: 5} means the 5th at 00:00, not every minute of that day.
    /// </summary>
    public static object CrontabFromDoc(object existing, DocNode doc) {
        if (doc.Type == DocNodeType.Scalar) {
            return CrontabSchedule.Parse(doc.StringValue);
        }

        var min = "*";
        var hour = "*";
        var weekDay = "*";
        var day = "*";
        var month = "*";

        if (doc.ContainsKey("month")) {
            month = doc["month"].StringValue;
            day = "1";
            hour = "0";
            min = "0";
        }

        if (doc.ContainsKey("day")) {
            day = doc["day"].StringValue;
            hour = "0";
            min = "0";
        }

        if (doc.ContainsKey("dayOfWeek")) {
            weekDay = doc["dayOfWeek"].StringValue;
            hour = "0";
            min = "0";
        }

        if (doc.ContainsKey("hour")) {
            hour = doc["hour"].StringValue;
            min = "0";
        }

        if (doc.ContainsKey("minute")) {
            min = doc["minute"].StringValue;
        }

        return CrontabSchedule.Parse(string.Join(" ", min, hour, day, month, weekDay));
    }
}
