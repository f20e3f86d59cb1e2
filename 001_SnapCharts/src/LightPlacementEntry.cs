/*
 * Grid placement entry that also holds a light, sprite, active flag and distance from centre.
 */
using DarkConfig;
using VeldeNia.Common;
using UnityEngine;

public class LightPlacementEntry: GridPlacementEntry
{
    public GameObject light;
    public SpriteRenderer sprite;
	public bool active;
    public float distFromCenter;
}
