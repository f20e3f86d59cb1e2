/*
 * Maps cloud lifecycle and interaction calls onto an EntityLinkedClientServerEventInspector keyed
 * by int ids; position, radius and type are accepted but unused. A removed cloud is dropped 5 time
 * units later, and only when Update is called with the current time, which is also when OnTracked
 * reports fire.
 */
using System;
using TypedDoc;
using UnityEngine;

public class CloudTracking : StatsTracker.IStatsTrackerSource {
	public EntityLinkedClientServerEventInspector<int,int>.OnTrackedCallback OnTracked
	{
		get { return inspector.OnTracked; }
		set { inspector.OnTracked = value; }
	}

	EntityLinkedClientServerEventInspector<int, int> inspector = new EntityLinkedClientServerEventInspector<int, int>();

	public void AddCloud(bool isServer, float time, int shortId, Vector2 position, float radius, string type) {
		inspector.EstablishEntity(shortId, time, true);
	}

	public void RemoveCloud(bool isServer, float time, int shortId) {
		inspector.FreeEntity(shortId, time, 5);
	}

	public void TrackEvent(bool isServer, float time, int shortId, Vector2 position, int otherId, string type) {
		inspector.TrackEvent(isServer, shortId, otherId, time);
	}

	public void Update(float time) {
		inspector.Update(time);
	}

	[Doc("# 'cloudInspector.pool' : Unused events in pool")]
	[Doc("# 'cloudInspector.entityEventsMap' : Currently tracking clouds")]
	[Doc("# 'cloudInspector.freeed' : Cleanup queue")]
	public void StatsTracker_FillData(String prefix, Action<String, string, int> incFun) {
		// Uses a fixed prefix instead of the one it receives.
		inspector.StatsTracker_FillData("cloudInspector", incFun);
	}
}
