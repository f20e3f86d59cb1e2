/*
 * Spawn data per named config: circular regions given by marker, origin and radius, each with its
 * own spawn entries.
 */
using DarkConfig;
using UnityEngine;

public class SpawnConfigRegion
{
    public string markerId;
    public Vector2 origin;
    public float radius;
    public float playerRamp;
    public SpawnConfigEntry[] spawns;
}

public class SpawnConfig
{
    public string name;
    public SpawnConfigRegion[] spawnRegions;
}
