/*
 * Fills an event detail panel with the event's title, description and an optional header image,
 * all looked up by event ID through TextMachine. For a ScheduledEvent the description text is a
 * format string given two arguments: a "happening now" prefix and a newline-joined list of each
 * schedule's next start and end times in local time. Other events get their description text with
 * no format arguments. The header image is loaded from Resources under "ScheduledEvents/", and the
 * image holder is hidden when no image is found.
 */
using System;
using VeldeNia.Common;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class UGUIUpcomingEventDetail : MonoBehaviour
{
    public Text Title;
    public Text Description;
    public Image ImageHolder;

    public PanToFit screenFitter;
    
    public void Show(UpcomingEventish evt, float targetY)
    {
        Title.text = TextMachine.GetEventField(evt.ID, "title");
        if (evt is ScheduledEvent)
        {
            var sevt = evt as ScheduledEvent;
            var now = DateTime.UtcNow;
            var isCurrentlyActive = sevt.IsRunningAt(now);
            var schedules = new List<string>(sevt.Times.Length);
            string upcomingEventsTimeFormat = TextMachine.GetUI("upcoming_events_time_format", true);
            string upcomingEventsScheduleLine = TextMachine.GetUI("upcoming_events_schedule_line", true);
            foreach (var sched in sevt.Times)
            {
                // Each schedule's next start is computed from the same UTC "now" used for the
                // running check, and its end is that start plus the schedule's RunsFor span.
                var startAt = ScheduledEvent.GetUpcomingStartTime(sched, now);
                var endAt = startAt + sched.RunsFor;
                schedules.Add(string.Format(upcomingEventsScheduleLine, startAt.ToLocalTime().ToString(upcomingEventsTimeFormat), endAt.ToLocalTime().ToString(upcomingEventsTimeFormat)));
            }
            // When the event is not running, the prefix is empty, so the description's first
            // placeholder adds nothing.
            var currentlyActive = isCurrentlyActive ? "- " + TextMachine.GetUI("upcoming_events_happening_now") + "\n " : string.Empty;
            Description.text = string.Format(TextMachine.GetEventField(evt.ID, "description"), currentlyActive, string.Join("\n", schedules.ToArray()));
        }
        else
        {
            // The format call gets no arguments, so a placeholder in this description text would
            // make it throw.
            Description.text = string.Format(TextMachine.GetEventField(evt.ID, "description"));
        }
        var hdrImage = TextMachine.GetEventField(evt.ID, "header_image");
        // An image name equal to the event ID is treated the same as having no image.
        if (!string.IsNullOrEmpty(hdrImage) && hdrImage != evt.ID)
        {
            var spriteFolder = $"ScheduledEvents/{hdrImage}";
            var sprite = Resources.Load<Sprite>(spriteFolder);
            if (sprite == null)
            {
                ImageHolder.gameObject.SetActive(false);
            }
            else
            {
                var layoutElement = ImageHolder.GetComponent<LayoutElement>();
                // Example: a 400x200 sprite gives ratio 0.5, so a minWidth of 300 sets minHeight
                // to 150, keeping the sprite's aspect ratio.
                var ratio = sprite.rect.height / sprite.rect.width;
                layoutElement.minHeight = ratio * layoutElement.minWidth;
                ImageHolder.gameObject.SetActive(true);
                ImageHolder.sprite = sprite;
            }
        }
        else
        {
            ImageHolder.gameObject.SetActive(false);
        }
    }

}
