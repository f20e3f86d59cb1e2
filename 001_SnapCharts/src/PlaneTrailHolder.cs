/*
 * Holds normal and super trail prefabs. On enable it only logs a warning for each one that is
 * unassigned.
 */
using UnityEngine;

using VeldeNia.Common;

public class PlaneTrailHolder : MonoBehaviour
{
	public Transform normalTrailPrefab;
	public Transform superTrailPrefab;

	void OnEnable()
	{
		if(normalTrailPrefab == null)
		{
			Jot.Warn("Null prefab in PlaneTrailHolder on " + gameObject);
		}

		if(superTrailPrefab == null)
		{
			Jot.Warn("Null super prefab in PlaneTrailHolder on " + gameObject);
		}
	}
}
