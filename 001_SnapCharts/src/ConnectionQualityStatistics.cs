/*
 * Keeps the latest connection-quality report received for each player short id and lets callers
 * look one up by that id. FeedInfo stores each report, overwriting any earlier one with the same
 * id, and draws a debug circle at the reported position. The nested serializer defines the wire
 * layout of a report. Update records the level time at most once every sendLocalTimeout seconds,
 * and only while the client is connected and the local player has an entity.
 */
using UnityEngine;
using System.Collections.Generic;
using Smooth.Pools;
using Lidgren.Network;
using System;
using VeldeNia.Common;

public class ConnectionQualityStatistics
{
	/// <summary>
	/// Holds one entry per short id; a newer report for the same id replaces the older one.
	/// </summary>
	private Dictionary<int, ConnectionQualityInfo> shortIdQualityInfoMap = new Dictionary<int, ConnectionQualityInfo>();

	public struct ConnectionQualityInfo
	{
		public int ShortId;
		public int PingInMs;
		public Vector2 Position;
		public float ServerGameTime;
		public override string ToString ()
		{
			return string.Format ("[ShortId={0} PingInMs={1} Position={2} ServerGameTime={3}]", ShortId, PingInMs, Position, ServerGameTime);
		}
	}
	/// <summary>
	/// Starts at the lowest float so that the first qualifying Update passes the timeout check at
	/// once.
	/// </summary>
	private float lastSendLocalTime = Single.MinValue;
	/// <summary>
	/// Interval in seconds between recorded times in Update; it is also how long each debug circle
	/// stays visible.
	/// </summary>
	private float sendLocalTimeout = 60.0f;

	public class ConnectionQualityInfoSerializer : Copper.ICopperSerializer<ConnectionQualityInfo>
	{
		/// <summary>
		/// Writes the five fields in a fixed order, and Read must consume them in that same order.
		/// </summary>
		public void Write (NetBuffer buf, ref ConnectionQualityInfo data)
		{
			buf.Write (data.ShortId);
			buf.Write (data.PingInMs);
			buf.Write (data.Position.x);
			buf.Write (data.Position.y);
			buf.Write (data.ServerGameTime);
		}
		public void Read (NetBuffer buf, out ConnectionQualityInfo data)
		{
			var shortId = buf.ReadInt32 ();
			var pingInMs = buf.ReadInt32 ();
			float x = buf.ReadFloat ();
			float y = buf.ReadFloat ();
			float gameTime = buf.ReadFloat ();
			data = new ConnectionQualityInfo {
				ShortId = shortId,
				PingInMs = pingInMs,
				Position = new Vector2(x, y),
				ServerGameTime = gameTime,
			};
		}
		/// <summary>
		/// Always 20 bytes: two ints and three floats, whatever the data holds.
		/// </summary>
		public int GetSize(ref ConnectionQualityInfo data) {
			return sizeof(int) + sizeof(int) + sizeof(float) + sizeof(float) + sizeof(float);
		}
			
	}

	public void Update() {
		GameClient client = GameClient.Instance;
		if (client != null 
			&& client.LocalPeer != null 
			&& client.LocalPeer.IsConnected) 
		{

			PlayerRecord localRecord = client.GetLocalPlayerRecord ();
			if (localRecord != null 
				&& localRecord.entity != null
				&& Time.timeSinceLevelLoad - lastSendLocalTime > sendLocalTimeout) 
			{
				// From here on, the check above fails until sendLocalTimeout seconds of level time
				// have passed. For example, a time recorded at 5s lets the next one be recorded
				// only after 65s.
				lastSendLocalTime = Time.timeSinceLevelLoad;
			}
		}
	}

	public void FeedInfo(ConnectionQualityInfo info) {		
		shortIdQualityInfoMap [info.ShortId] = info;

		DebugPlus.DrawCircle (info.Position.XYZ(), 0.5f, Color.magenta, sides: 20, duration: sendLocalTimeout);
	}

	/// <summary>
	/// Returns false, with info set to its default value, when no report has been fed for that id.
	/// </summary>
	public bool TryToGet(int shortId, out ConnectionQualityInfo info)
	{
		return shortIdQualityInfoMap.TryGetValue (shortId, out info);
	}
}
