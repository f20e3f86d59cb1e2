/*
 * Spawns FirePrefab at this position as a child once on Start, then every secondsBetween seconds
 * after a one-second delay.
 */
using UnityEngine;

public class FireEmitter : MonoBehaviour
{
	public GameObject FirePrefab;
	public float secondsBetween;

	// Use this for initialization
	void Start()
	{
		Emit();
		InvokeRepeating("Emit", 1.0f, secondsBetween);		
	}

	void Emit()
	{
		GameObject fireTemp = GameObject.Instantiate(FirePrefab, transform.position, Quaternion.identity) as GameObject;
		fireTemp.transform.parent = transform;
	}
}
