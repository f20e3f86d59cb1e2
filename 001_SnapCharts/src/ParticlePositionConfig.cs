/*
 * Named position and rotation pair, listed in UnitConfig's particlePositions.
 */
using UnityEngine;

public class ParticlePositionConfig {
	public string name;
	public Vector3 pos;
	public Vector3 rot;
}
