/*
 * Each time the object is enabled, instantiates Prefab at the object's position and rotation and
 * parents the copy to it, so re-enabling adds another copy.
 */
using UnityEngine;
using VeldeNia.Common;

public class SpawnPrefab : MonoBehaviour
{
	public Transform Prefab;

	void OnEnable()
	{
		if(this.Prefab == null) {
			Jot.Warn("Null prefab in SpawnPrefab on", this.gameObject);
			return;
		}
		var instance = (Transform)GameObject.Instantiate(this.Prefab, this.transform.position, this.transform.rotation);
		instance.parent = this.transform;
	}
}
