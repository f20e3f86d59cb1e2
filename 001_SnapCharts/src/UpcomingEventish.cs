/*
 * Describes an upcoming event with an ID, client visibility and optional notice period; subclasses
 * supply its URL, start time and running state.
 */
using System;

public abstract class UpcomingEventish
{
    public string ID;
    public bool IsVisibleToClient = true;
    public TimeSpan? NoticePeriod;

    public abstract String GetUrl();
    public abstract DateTime GetUpcomingStartTime(DateTime utcNow);
    public abstract bool IsRunningAt(DateTime utcNow);
}

public class NewsEvent: UpcomingEventish
{
    public DateTime Time;
    public string Url;

    public override string GetUrl() { return this.Url; }
    public override DateTime GetUpcomingStartTime(DateTime utcNow) { return this.Time; }
    /// <summary>
    /// A news event is never reported as running, whatever the time.
    /// </summary>
    public override bool IsRunningAt(DateTime utcNow) { return false; }
}
