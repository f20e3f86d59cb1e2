/// <summary>
/// Reports when at least countThreshold events fall within the last timeWindow, then ignores checks
/// for snoozeTimeAfterTriggered. Event times go into a ring of countThreshold + 1 slots that
/// overwrites the oldest, and a triggering check empties the slots it counted so they are not
/// counted again.
/// </summary>
public class EventCounterWithThreshold {
	/// <summary>
	/// Marks an empty slot, so events at negative times are never counted.
	/// </summary>
	const float TIME_EMPTY = -1;

	float[] eventTimes;
	readonly int countThreshold;
	float timeWindow;
	float snoozeTimeAfterTriggered;
	int nextInsertIdx;
	float lastTriggeredTime;

	public EventCounterWithThreshold(int countThreshold, float timeWindow, float snoozeTimeAfterTriggered) {
		this.countThreshold = countThreshold;
		this.timeWindow = timeWindow;
		this.snoozeTimeAfterTriggered = snoozeTimeAfterTriggered;

		const float early = float.MinValue;
		// Starting at the lowest float keeps early checks from counting as snoozed.
		lastTriggeredTime = early;

		var idxCount = countThreshold + 1;
		eventTimes = new float[idxCount];
		for (var i = 0; i < idxCount; i++) {
			eventTimes[i] = TIME_EMPTY;
		}
		nextInsertIdx = 0;
	}

	public void AddEvent(float time) {
		eventTimes[nextInsertIdx] = time;
		nextInsertIdx = (nextInsertIdx + 1) % eventTimes.Length;
	}

	bool IsSnoozing(float nowTime) {
		return (nowTime - lastTriggeredTime) < snoozeTimeAfterTriggered;
	}

	public bool AddEventAndCheckAndResetIfTriggered(float time) {
		AddEvent(time);
		return CheckAndResetIfTriggered(time);
	}

	public bool CheckAndResetIfTriggered(float nowTime) {
		if (IsSnoozing(nowTime)) return false;

		var eventsWithinWindow = 0;
		for (var i = 0; i < eventTimes.Length; i++) {
			var t = eventTimes[i];
			// An event counts when it is strictly less than timeWindow before now; with threshold
			// 3, window 2 and events at 1, 1.5 and 2.5, a check at 2.5 counts 3 and triggers,
			// while a check at 3 counts 2.
			if (t >= 0 && nowTime - t < timeWindow) {
				eventsWithinWindow++;
			}
		}

		var isTriggered = eventsWithinWindow >= countThreshold;

		if (isTriggered) {
			for (var i = 0; i < eventTimes.Length; i++) {
				var t = eventTimes[i];
				if (t >= 0 && nowTime - t < timeWindow) {
					eventTimes[i] = TIME_EMPTY;
				}
			}
			lastTriggeredTime = nowTime;
			return true;
		}
		return false;
	}
}
