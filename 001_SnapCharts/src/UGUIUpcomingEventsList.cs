/*
 * Builds a left-menu list from the client's schedule, keeps the client-visible events that
 * IsUpcoming accepts and sorts them by start time. The events list and the inserted items share
 * indices, and OnCoreSelect and OnButtonChoose rely on that to find the event behind a control.
 * Init must run before any selection or choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The left-menu list of events and news: every event shown to clients that runs now or starts
/// within its notice period, soonest first, with the selected one's details beside the list.
/// Choosing one opens its page; closing reports -1 through OnCompleted, choosing the event's index.
/// </summary>
public class UGUIUpcomingEventsList : UGUILeftMenuList
{
    public UGUIUpcomingEventDetail Detail;

    public event Action<int> OnCompleted;

    /// <summary>
    /// Index i matches the list item at index i.
    /// </summary>
    readonly List<UpcomingEventish> events = new List<UpcomingEventish>();

    public override void Init(UGUIGenericLeftMenu leftMenu)
    {
        base.Init(leftMenu);

        LeftMenu.TitleText = TextMachine.GetUI("upcoming_events");
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_close");
        HideAlternateButton();

        // One timestamp serves filtering, sorting and item setup, so every step sees the same now.
        DateTime now = DateTime.UtcNow;
        // Cleared so events from an earlier Init are not kept.
        events.Clear();
        ScheduleRunner schedule = GameClient.Instance.EntHand.scheduleRunner;
        if (schedule != null && schedule.Events != null)
        {
            foreach (ScheduledEvent evt in schedule.Events.Values)
            {
                if (evt.IsVisibleToClient && IsUpcoming(evt, now))
                {
                    events.Add(evt);
                }
            }
        }
        events.Sort((a, b) => a.GetUpcomingStartTime(now).CompareTo(b.GetUpcomingStartTime(now)));

        RectTransform prefab = GetPrefab("UpcomingEventListItem");
        foreach (UpcomingEventish evt in events)
        {
            var item = InsertItemFromPrefab(prefab).GetComponent<UGUIUpcomingEventListItem>();
            // ItemCount - 1 is the index of the item just inserted, which matches this event's
            // index in events.
            item.Setup(ItemCount - 1, null, evt.GetUpcomingStartTime(now), evt);
        }

        if (Detail != null)
        {
            Detail.gameObject.SetActive(false);
        }
        // With no events nothing is selected and the detail stays hidden.
        if (ItemCount > 0)
        {
            SelectItemAtIndex(0);
        }
        UpdateNavigation();
    }

    /// <summary>
    /// Running now, or starting within the notice period (any time ahead without one).
    /// </summary>
    static bool IsUpcoming(UpcomingEventish evt, DateTime now)
    {
        if (evt.IsRunningAt(now))
        {
            return true;
        }
        DateTime start = evt.GetUpcomingStartTime(now);
        // With now at 12:00, a start at 14:00 passes under a one-day notice period and fails under
        // a one-hour one; a start before now that is not running fails.
        return start >= now && (!evt.NoticePeriod.HasValue || start - now <= evt.NoticePeriod.Value);
    }

    public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreSelect(obj, eventData);
        if (Detail != null && obj.Index >= 0 && obj.Index < events.Count)
        {
            Detail.gameObject.SetActive(true);
            // Show receives the event and the selected row's anchored y position.
            Detail.Show(events[obj.Index], ((RectTransform)GetItemAtIndex(obj.Index)).anchoredPosition.y);
        }
    }

    protected override void OnButtonChoose(int idx, UICoreControl obj)
    {
        base.OnButtonChoose(idx, obj);
        if (idx < 0 || idx >= events.Count)
        {
            return;
        }
        // An event with no URL still completes with its index.
        string url = events[idx].GetUrl();
        if (!string.IsNullOrEmpty(url))
        {
            Application.OpenURL(url);
        }
        if (OnCompleted != null)
        {
            OnCompleted(idx);
        }
    }

    public override void OnButtonCancel()
    {
        base.OnButtonCancel();
        // Stops a second cancel during closing from reporting -1 again.
        if (isBeingPutAway)
        {
            return;
        }
        PutSelfAway();
        if (OnCompleted != null)
        {
            OnCompleted(-1);
        }
    }
}
