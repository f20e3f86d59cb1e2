/*
 * Counts, for each tracked entity, how many events it had with each other id, keeping client and
 * server reports apart, and passes the totals to OnTracked when the entity is dropped. Entries are
 * created by EstablishEntity or implicitly by a first TrackEvent. FreeEntity schedules an entry
 * for removal, and Update removes it once its removal time has passed. Update also periodically
 * frees implicitly created entries that have lingered. Entries and their lists are reused through
 * a pool.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using TypedDoc;
using UnityEngine;

public class EntityLinkedClientServerEventInspector<T0, T1> : StatsTracker.IStatsTrackerSource where T1 : IEquatable<T1> {
	public delegate void OnTrackedCallback(T0 id, T1 otherId, int clientCounts, int serverCounts);

	/// <summary>
	/// An establish call for an existing id more than this far from its first establish time is
	/// logged as an error.
	/// </summary>
	const float ESTABLISH_TIMEOUT_LIMIT = 5f;
	/// <summary>
	/// Sweeps run when more than 10 has passed since the last one, force-freeing implicitly created
	/// entries older than 30 with a timeout of 30.
	/// </summary>
	const float CLEANUP_TIMEOUT_LIMIT = 30f;
	const float TIME_BEETWEEN_CLEANUP_RUNS = 10;

	float lastCleanupTime;

	public OnTrackedCallback OnTracked;

	ObjectPool<EntityEvents> pool = new ObjectPool<EntityEvents>(() => new EntityEvents(), -1);
	Dictionary<T0, EntityEvents> entityEventsMap = new Dictionary<T0, EntityEvents>();
	/// <summary>
	/// Freed entries in call order; Update drains from the front only while entries are due, so an
	/// entry with a later removal time holds back those behind it.
	/// </summary>
	Queue<EntityEvents> freeed = new Queue<EntityEvents>();

	public EntityEvents EstablishEntity(T0 id, float time, bool establishedByEntity) {
		EntityEvents events = null;
		// A new entry is reset from the pool; an id already in the map is returned as is, even if
		// freed, and keeps its freed state and removal time.
		if (!entityEventsMap.TryGetValue(id, out events)) {
			events = pool.Get();
			events.establishedByEntity = establishedByEntity;
			if (events.otherIds == null) events.otherIds = new List<T1>();
			if (events.otherEventCountsClient == null) events.otherEventCountsClient = new List<int>();
			if (events.otherEventCountsServer == null) events.otherEventCountsServer = new List<int>();
			events.otherIds.Clear();
			events.otherEventCountsClient.Clear();
			events.otherEventCountsServer.Clear();
			events.id = id;
			events.timeEstablished = time;
			events.timeFreeed = 0;
			events.timeRemove = 0;
			events.isFreeed = false;
			entityEventsMap[id] = events;
		}
		// Once any call marks the entity as self-established, it stays that way.
		events.establishedByEntity = events.establishedByEntity ? true : establishedByEntity;
		if (Mathf.Abs(time - events.timeEstablished) > ESTABLISH_TIMEOUT_LIMIT) Jot.Error("far too late establish message in cloud tracking", id);
		return events;
	}

	public void FreeEntity(T0 id, float time, float timeout) {
		EntityEvents events = null;
		if (!entityEventsMap.TryGetValue(id, out events)) return;
		// Repeated frees are ignored, so the first timeout stands.
		if (events.isFreeed) return;
		events.timeFreeed = time;
		events.timeRemove = time + timeout;
		events.isFreeed = true;
		freeed.Enqueue(events);
	}

	public void TrackEvent(bool isServer, T0 id, T1 otherId, float time) {
		EntityEvents events = null;
		if (entityEventsMap.TryGetValue(id, out events)) {
			events.IncEvent(isServer, otherId, 1);
		} else {
			// An event for an unknown id creates an entry that is not self-established, which
			// makes it eligible for the forced free.
			EstablishEntity(id, time, false).IncEvent(isServer, otherId, 1);
		}
	}

	public void Update(float time) {
		while (freeed.Count > 0) {
			var events = freeed.Peek();
			// Removal requires time strictly past timeRemove; an entry freed at 10 with timeout 5
			// goes on the first Update after 15.
			if (events.timeRemove < time) {
				freeed.Dequeue();
				Cleanup(events);
			} else {
				break;
			}
		}
		if (time - lastCleanupTime > TIME_BEETWEEN_CLEANUP_RUNS) {
			lastCleanupTime = time;
			var forceCount = 0;
			var time2 = time - CLEANUP_TIMEOUT_LIMIT;
			// FreeEntity changes only the entry and the queue, not the map, so this iteration is
			// not disturbed.
			foreach(var pair in entityEventsMap) {
				var events = pair.Value;
				if (events.isFreeed || events.establishedByEntity || events.timeEstablished >= time2)
					continue;
				forceCount++;
				FreeEntity(pair.Key, time, CLEANUP_TIMEOUT_LIMIT);
			}
			if (forceCount > 0) Jot.Out("EntityLinkedClientServerEventInspector clean up", forceCount, "entities");
		}
	}

	void Cleanup(EntityEvents events) {
		// The entry goes back to the pool before its counts are reported; its lists are cleared
		// only when EstablishEntity reuses it.
		entityEventsMap.Remove(events.id);
		pool.Put(events);
		if(OnTracked != null)
			for(int C = events.otherIds.Count, i = 0; i < C; i++)
				OnTracked(events.id, events.otherIds[i], events.otherEventCountsClient[i], events.otherEventCountsServer[i]);
	}

	[Doc("# 'ELCSEI.pool' : Unused events in pool")]
	[Doc("# 'ELCSEI.entityEventsMap' : Currently tracking entities")]
	[Doc("# 'ELCSEI.freeed' : Cleanup queue")]
	public void StatsTracker_FillData(string prefix, Action<string, string, int> incFun) {
		incFun(prefix, "ELCSEI.pool", pool.CountUnused);
		incFun(prefix, "ELCSEI.entityEventsMap", entityEventsMap.Count);
		incFun(prefix, "ELCSEI.freeed", freeed.Count);
	}

	public class EntityEvents {
		public T0 id;
		public bool establishedByEntity;
		public float timeEstablished;
		public float timeFreeed;
		public float timeRemove;
		public bool isFreeed;
		public List<T1> otherIds;
		public List<int> otherEventCountsClient;
		public List<int> otherEventCountsServer;
		/// <summary>
		/// The three lists are parallel, with index i holding one other id and its client and
		/// server counts; a new id is appended with inc on the reporting side and 0 on the other.
		/// </summary>
		public void IncEvent(bool isServer, T1 otherId, int inc) {
			for (int i = 0; i < otherIds.Count; i++) {
				if (otherIds[i].Equals(otherId)) {
					if (isServer) {
						otherEventCountsServer[i] += inc;
					} else {
						otherEventCountsClient[i] += inc;
					}
					return;
				}
			}
			otherIds.Add(otherId);
			otherEventCountsClient.Add(isServer ? 0 : inc);
			otherEventCountsServer.Add(isServer ? inc : 0);
		}
	}
}
