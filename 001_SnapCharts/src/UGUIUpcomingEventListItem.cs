/*
 * Builds a list row for an upcoming event: it stores the event and sets a two-line rich-text
 * title. The first line is the event's title in bold at size 18. The second line shows either
 * "happening now" or the local start time for a ScheduledEvent, and a "posted at" line for any
 * other event.
 */
using System;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

internal class UGUIUpcomingEventListItem : UGUIBase
{
    [SerializeField]
    private Text title;
    public string Title
    {
        get { return title.text; }
        set { title.text = value; }
    }

    [HideInInspector]
    public UpcomingEventish Eventish;

    public void Setup(int index, Action<UGUIEvent, int> cb, DateTime start_time, UpcomingEventish evt)
    {
        // The index and click callback go to the base setup before the event is stored.
        base.Setup(index, cb);
        Eventish = evt;

        if (Eventish is ScheduledEvent)
        {
            var sevt = Eventish as ScheduledEvent;
            var now = DateTime.UtcNow;
            // Whether the event is running is checked against the current UTC time, not against
            // start_time.
            var isThisEventRunning = sevt.IsRunningAt(now);            
            Title = string.Format("<b><size=18><color=ffffffff>{0}</color></size></b>\n{1}",
                        TextMachine.GetEventField(evt.ID, "title"),
                        isThisEventRunning ? TextMachine.GetUI("upcoming_events_happening_now") : start_time.ToLocalTime().ToString(TextMachine.GetUI("upcoming_events_time_format")));
        }
        else
        {
            Title = string.Format("<b><size=18><color=ffffffff>{0}</color></size></b>\n{1}",
                        TextMachine.GetEventField(evt.ID, "title"),
                        string.Format(TextMachine.GetUI("upcoming_events_news_posted_at"),start_time.ToLocalTime().ToString(TextMachine.GetUI("upcoming_events_time_format")))
                        );
        }
    }
}
