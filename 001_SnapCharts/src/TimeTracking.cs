/*
 * Keeps one pooled record per client short id, updating its last client time on each Track and
 * returning it to the pool on Free. StatsTracker_FillData reports how many records sit idle in the
 * pool and how many ids are mapped.
 */
using VeldeNia.Common;
using UnityEngine;
using System.Collections.Generic;
using System;

public class TimeTracking : StatsTracker.IStatsTrackerSource
{
	public delegate void OnDetectedAnomalyCallback(int shortId, string reason);
	public OnDetectedAnomalyCallback OnDetectedAnomaly;

	private float lastT;

	public class ClientTimes
	{
		public int shortId;
		public float lastClientTime;
		public float firstClientTime;
		public MinMaxAvg minMaxAvgRecentTimeSpeed = new MinMaxAvg(100);
		/// <summary>
		/// Resets every field so a record taken from the pool starts empty.
		/// </summary>
		public void Clear()
		{
			shortId = 0;
			firstClientTime = 0f;
			lastClientTime = 0f;
			minMaxAvgRecentTimeSpeed.Reset();
		}
	}

	private ObjectPool<ClientTimes> pool = new ObjectPool<ClientTimes>(() => new ClientTimes());
	private Dictionary<int, ClientTimes> shortIdClientTimesMap = new Dictionary<int, ClientTimes>();

	public void Update(float time)
	{
	}

	public void Track(int shortId, float clientTime, float clientServerTime, float serverTime, float realTime)
	{
		using (AnomalyScript.Detector.Block("TimeTracking.Track"))
		{
			ClientTimes client = null;
			if (!shortIdClientTimesMap.TryGetValue(shortId, out client))
			{
				// The first Track for an id takes a record from the pool and maps it.
				client = pool.Get();
				client.shortId = shortId;
				shortIdClientTimesMap[shortId] = client;
		    }
			client.lastClientTime = clientTime;
		}
	}
		
	public void Free(int shortId)
	{
		ClientTimes client = null;
		// Unknown ids are ignored; known records are reset before they go back to the pool.
		if (shortIdClientTimesMap.TryGetValue(shortId, out client))
		{
			client.Clear();
			pool.Put(client);
			shortIdClientTimesMap.Remove(shortId);
		}
    }


	public void StatsTracker_FillData(string prefix, System.Action<string, string, int> incFun)
	{
		incFun(prefix, "TimeTracking.pool", pool.CountUnused);
		incFun(prefix, "TimeTracking.shortIdClientTimesMap", shortIdClientTimesMap.Count);
	}
}
