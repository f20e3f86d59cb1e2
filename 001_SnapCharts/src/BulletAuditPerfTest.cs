/*
 * Each frame expires old bullets, tops the world back up to Bullets live bullets near randomly
 * chosen units, and then asks the world once per unit for a collision, removing the bullet found.
 * BulletWorld holds all bullet state and does the timing and hit tests. This class keeps only the
 * fixed unit positions and the next id.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Create a bunch of simulated bullets and a bunch of simulated units, then check
/// for collision between them. In this test, bullets don't ever move. Single-threaded.
/// </summary>
public class BulletAuditPerfTest : MonoBehaviour
{
    BulletWorld bulletWorld;
    List<Vector2> unitPositions = new List<Vector2>();
    /// <summary>
    /// Starts at 1 and increases by one per bullet, so ids don't repeat within a run.
    /// </summary>
    ulong nextId = 1;
    
    public int Units;
    public float UnitRadius;
    public float MinBulletRadius;
    public float MaxBulletRadius;
    public float MinLifetime;
    public float MaxLifetime;
    public int Bullets;
    public float BulletSpawnRadius;
    public Rect UnitArea;

    void Start()
    {
        bulletWorld = new BulletWorld();

        for (int i = 0; i < Units; i++)
        {
            // Units are placed once and never move.
            unitPositions.Add(GetRandomUnitPosition());
        }
    }
    
    Vector2 GetRandomUnitPosition()
    {
        return new Vector2(
            Random.Range(UnitArea.xMin, UnitArea.xMax),
            Random.Range(UnitArea.yMin, UnitArea.yMax));
    }

    void Update()
    {
        // Expiry runs before the refill, so the count below reflects only live bullets.
        bulletWorld.ForgetOld(Time.time);
        while (bulletWorld.BulletCount < Bullets)
        {
            // The integer Range excludes its upper bound, so the pick is any valid unit index.
            Vector2 origin = unitPositions[Random.Range(0, unitPositions.Count)];
            Vector2 velocity = origin + (Random.insideUnitCircle * BulletSpawnRadius);
            Vector2 destination = origin + (Random.insideUnitCircle * BulletSpawnRadius);
            BulletWorld.Bullet bullet = bulletWorld.PrepareBullet();
            BulletId bulletId = new BulletId(nextId);
            ++nextId;
            // Each bullet's lifetime ends a random MinLifetime to MaxLifetime seconds from now.
            bullet.SetFrom(bulletId, velocity, Time.time, destination,
                Time.time + Random.Range(MinLifetime, MaxLifetime),
                Random.Range(MinBulletRadius, MaxBulletRadius));
            bulletWorld.AddBullet(bullet);
        }
        float t = Time.time;
        int idx;
        foreach (Vector2 pos in unitPositions)
        {
            // At most one bullet is removed per unit per frame. The returned index is handed back
            // to the world to remove that exact bullet.
            BulletWorld.Bullet bullet = bulletWorld.FindCollision(pos, UnitRadius, t, out idx);
            if (bullet != null)
            {
                // In a "real" game, you'd be killing your unit here.
                bulletWorld.KillBulletAtIdx(bullet, idx);
            }
        }
    }

    public void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        if (bulletWorld != null)
        {
            bulletWorld.OnDrawGizmos(Time.time);
        }
        if (unitPositions != null)
        {
            foreach (Vector2 unitPosition in unitPositions)
            {
                // Units are drawn at z 0 with their hit radius.
                Gizmos.DrawSphere(new Vector3(unitPosition.x, unitPosition.y), UnitRadius);
            }
        }
        Vector2 unitAreaCenter = UnitArea.center;
        // Outlines the unit spawn area as a flat box.
        Gizmos.DrawWireCube(
            new Vector3(unitAreaCenter.x, UnitArea.center.y),
            new Vector3(UnitArea.size.x, UnitArea.size.y, 0f));
    }
}
