/*
 * Draws a jittering beam from this object to target with a LineRenderer. Start creates one node
 * for each 1/nodesPerUnit of distance; each node holds its progress along the beam (x), a random
 * angle (y) and a random strength (z). Update moves every node forward at nodeSpeed, renews the
 * nodes that pass the end and keeps the list ordered by progress. It then places each line point
 * on the beam, offset sideways by the curves and by the node's angle and strength.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class LightningBeam : MonoBehaviour
{
	public Transform target;
	public LineRenderer beam;
	private List<Vector3> nodeDatas;
	public float nodeSpeed;
	public float nodesPerUnit;
	public AnimationCurve nodeMovementAlongBeam;
	public AnimationCurve nodeMovementAwayFromBeam;
	public float minAwayFromBeam;
	public float maxAwayFromBeam;

	float beamDistance;
	float nodeTravelTime;
	int nodeCount;
	Vector3 towardsTarget;

	void Start()
	{
		beamDistance = Vector3.Distance(transform.position, target.position);
		towardsTarget = target.position - transform.position;
		// A distance of 5 with 2 nodes per unit gives 10 inner nodes, or 12 line points counting
		// the fixed start and end.
		nodeCount = Mathf.FloorToInt(beamDistance * nodesPerUnit);
		beam.positionCount = nodeCount + 2;

		nodeDatas = new List<Vector3>();
		for (int i = 0; i < nodeCount; i++)
		{
			// Initial progress is spread evenly, so 10 nodes get 0, 0.1, … 0.9.
			nodeDatas.Add(new Vector3(i * (1.0f / nodeCount), UnityEngine.Random.Range(0.0f, 1.0f), UnityEngine.Random.Range(0.0f, 1.0f)));
		}
	}

	void Update()
	{
		if (target == null)
		{
			return;
		}

		bool resort = false;
		for (int i = 0; i < nodeCount; i++)
		{
			var node = nodeDatas[i];
			float newX = node.x + Time.deltaTime * nodeSpeed;
			if (newX >= 1)
			{
				// Repeat wraps progress past 1 back near 0, and fresh random values make it a new
				// node.
				nodeDatas[i] = new Vector3(Mathf.Repeat(newX, 1.0f), UnityEngine.Random.Range(0.0f, 1.0f), UnityEngine.Random.Range(0.0f, 1.0f));
				resort = true;
			}
			else
			{
				nodeDatas[i] = new Vector3(newX, nodeDatas[i].y, nodeDatas[i].z);
			}
		}
		if (resort)
		{
			// Sorting keeps the points in order along the beam after a wrapped node jumps back to
			// the start.
			nodeDatas.Sort((a,b) => a.x.CompareTo(b.x));
		}

		beam.SetPosition(0, Vector3.zero);
		for (int i = 0; i < nodeCount; i++)
		{
			Vector3 pos = Vector3.Lerp(Vector3.zero, target.localPosition, this.nodeMovementAlongBeam.Evaluate(nodeDatas[i].x));
			float awayFromBeamMax = Mathf.Lerp(this.minAwayFromBeam, this.maxAwayFromBeam, nodeDatas[i].z) * this.nodeMovementAwayFromBeam.Evaluate(nodeDatas[i].x);
			// The offset is Vector3.up rotated by y×360 degrees about the Start-time direction to
			// the target; its length lies between min and max according to z and is shaped along
			// the beam by the curve.
			beam.SetPosition(1 + i, pos + Quaternion.AngleAxis((nodeDatas[i].y * 360), towardsTarget) * Vector3.up * awayFromBeamMax);
		}
		beam.SetPosition(nodeCount + 1, target.localPosition);
	}
}
