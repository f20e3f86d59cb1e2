/*
 * Holds a position and a rotation, each passed once through ScaledHelper.SnapToScale in the
 * constructor, with 1024 for the position and 32 for the rotation.
 */
using DarkConfig;
using UnityEngine;

[System.Serializable][System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=1)]
public struct PositionRotationSnapped
{
	public PositionRotationSnapped(Vector3 pos, float rot)
	{
		this.position = ScaledHelper.SnapToScale(pos, 1024);
		this.rotation = ScaledHelper.SnapToScale(rot, 32);
	}

	public Vector3 position { get; private set; } // can only set this with a nonserial method
	public float rotation { get; private set; }
}
