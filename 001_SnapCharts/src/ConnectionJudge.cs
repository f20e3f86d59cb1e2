/*
 * Samples Lidgren connection statistics and the peer ping for one connection and stores them in a
 * CircularList created with capacity 50. Consecutive samples are turned into rates for whichever
 * MeasurementDisplay charts are assigned. Measure is the sampling step, called from the
 * constructor through Reset and from Update. The per-second helpers read the same list and average
 * over the newest samples covering about averageOverTime seconds.
 */
using VeldeNia;
using VeldeNia.Common;
using UnityEngine;
using Lidgren.Network;

using System;


public class ConnectionJudge
{
	public struct CheckRecord
	{
		public float checkTime;
		public long bytesSent;
		public long bytesReceived;
		public long packetsSent;
		public long packetsReceived;
		public long messagesSent;
		public long messagesReceived;
		public long messagesDropped;
		public long messagesResent;
		public float connectionPing;
	}

	public MeasurementDisplay pingChart;
	public MeasurementDisplay bandwidthChart;
	public MeasurementDisplay dropsChart;
	public MeasurementDisplay resendsChart;
	public MeasurementDisplay msgRecvChart;

	CircularList<CheckRecord> records;
	Copper.Peer peer;
	Copper.PeerId connectionId;
	float averageOverTime = 5.0f; // 5 seconds.

	public ConnectionJudge(Copper.Peer peer, Copper.PeerId connectionId)
	{
		this.peer = peer;
		this.connectionId = connectionId;

		this.records = new CircularList<CheckRecord>(50);
		this.Reset();
	}
	void Reset()
	{
		this.records.Clear();
		this.Measure();
	}
	public void Measure()
	{
		// No sample is taken while disconnected or without stats, so rates keep using older
		// samples.
		if (!peer.IsConnectedTo(connectionId))
		{
			return;
		}
		NetConnectionStatistics connectionInfo = peer.GetConnectionStats(connectionId);
		if (connectionInfo == null)
		{
			return;
		}

		// Ping is recorded as 0 until time sync has data for this peer.
		var time = 0f;
		if (peer.TimeSync.HasPeerTime(connectionId))
		{
			time = (float)peer.TimeSync.PeerPing(connectionId);
		}

		this.records.Add(new CheckRecord {
									checkTime = Time.realtimeSinceStartup,
			bytesSent = connectionInfo.SentBytes,
			bytesReceived = connectionInfo.ReceivedBytes,
			messagesSent = connectionInfo.SentMessages,
			messagesReceived = connectionInfo.ReceivedMessages,
			packetsSent = connectionInfo.SentPackets,
			packetsReceived = connectionInfo.ReceivedPackets,
			messagesDropped = connectionInfo.DroppedMessages,
			messagesResent = connectionInfo.ResentMessages,
			connectionPing = time
		});


		// Charts need two samples. Each value is a counter difference divided by the real time
		// elapsed between them, except ping, which is charted raw. Bandwidth converts bytes per
		// second to kilobits: 25,000 bytes over 0.5 s is 50,000 B/s, which times 8 and divided by
		// 1000 gives 400.
		if (records.Count > 1)
		{
			var last = records[records.Count - 1];
			var prev = records[records.Count - 2];
			if (pingChart != null)
				pingChart.AcceptMeasurement(last.checkTime, last.connectionPing);
			if (bandwidthChart != null)
				bandwidthChart.AcceptMeasurement(last.checkTime, ((last.bytesReceived - prev.bytesReceived)/(last.checkTime-prev.checkTime))*8/1000);
			if (dropsChart != null)
				dropsChart.AcceptMeasurement(last.checkTime, (last.messagesDropped - prev.messagesDropped)/(last.checkTime-prev.checkTime));
			if (resendsChart != null)
				resendsChart.AcceptMeasurement(last.checkTime, (last.messagesResent - prev.messagesResent)/(last.checkTime-prev.checkTime));
			if (msgRecvChart != null)
				msgRecvChart.AcceptMeasurement(last.checkTime, (last.messagesReceived - prev.messagesReceived) / (last.checkTime - prev.checkTime));
		}
	}

	public void Update()
	{
		using (AnomalyScript.Detector.Block("ConnectionJudge.Update"))
		{
			using (AnomalyScript.Detector.Block("ConnectionJudge.Measure"))
			{
				this.Measure();
			}


			using (AnomalyScript.Detector.Block("ConnectionJudge.Rate"))
			{
			}
		}
	}

	/// <summary>
	/// Walks back from the newest sample, adding the absolute change of the getter value and the
	/// elapsed time, until the time reaches averageOverTime, then divides. With samples 1 s apart
	/// it covers the last five intervals. Because changes are absolute, a ping that rises and then
	/// falls adds both moves. With fewer than two samples it computes 0/0, which gives NaN.
	/// </summary>
	float RatePerSecond(Func<CheckRecord, float> getter)
	{
		int index = this.records.Count - 1;
		float deltaSum = 0f;
		float time = 0f;
		while (index > 0)
		{
				int next = index - 1;
				var a = this.records[index];
				 var b = this.records[next];
				var dt = System.Math.Abs(a.checkTime - b.checkTime);
				deltaSum += System.Math.Abs(getter(a) - getter(b));
				time += dt;

				if (time >= averageOverTime)
						break;

				index = next;
		}
		return deltaSum / time;
	}


	public float MessagesReceivedPerSecond()
	{
		return this.RatePerSecond((x) => { return x.messagesReceived; });
	}

	public float MessagesSentPerSecond()
	{
		return this.RatePerSecond((x) => { return x.messagesSent; });
	}

	public float DropsPerSecond()
	{
		return this.RatePerSecond((x) => { return x.messagesDropped; });
	}

	public float ResendsPerSecond()
	{
		return this.RatePerSecond((x) => { return x.messagesResent; });
	}

	 public float LatencyChangePerSecond()
	{
		return this.RatePerSecond((x) => { return x.connectionPing; });
	}
}
