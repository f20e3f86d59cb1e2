/*
 * Serializable list of rotation modes, with None as the zero default.
 */
using UnityEngine;

[System.Serializable]
public enum RotateCode {
	None,
	ByAngle,
	ToAbsAngle,
	TowardsTarget,
	TowardsNearestEnemy,
	AtRate
}
