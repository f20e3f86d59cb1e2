/*
 * Spawns bullets from a prefab at a fixed rate and destroys each one once it is older than
 * lifetime seconds; Fire records each bullet with its creation time so Update can expire it.
 */
using System.Collections.Generic;
using UnityEngine;

public class DummyGunFirer : MonoBehaviour
{
    public Transform bulletPrefab;
    float lastFired;
    public float rof = 1f;
    public float scale = 1.0f;
    public float speed = 1f;
    public float lifetime = 5f;
    private List<BulletCarrier> bullets = new List<BulletCarrier>();

    struct BulletCarrier
    {
        public BulletScript bullet;
        public float createdAt;
        public Vector3 velocity;
    }

    private void Update()
    {
        float now = Time.time;
        // The interval is 1/rof seconds: rof 2 fires every 0.5 s, while rof 0 makes the interval
        // infinite, so nothing fires.
        if (now - lastFired > 1f/rof)
        {
            lastFired = now;
            Fire();
        }

        for (int i = 0; i < bullets.Count; i++)
        {
            if (now - bullets[i].createdAt > lifetime)
            {
                 Destroy(bullets[i].bullet.gameObject);
                bullets.RemoveAt(i);
                // Stepping back keeps the element that RemoveAt shifted into slot i from being
                // skipped.
                i--;
            }
        }
    }

    private void Fire()
    {
        var go = (Transform)Instantiate(bulletPrefab, transform.position, transform.rotation);
        var bullet = go.GetComponent<BulletScript>();
        bullet.EstablishForTesting(transform.position, Utils.RotationFromTransform(transform), speed);
        bullet.setSize(scale);
        Vector3 velocity = transform.up * speed;
        bullets.Add(new BulletCarrier { bullet = bullet, createdAt = Time.time, velocity = velocity });
    }
}
