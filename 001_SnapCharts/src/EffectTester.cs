/*
 * Spawns test effects in a row along x. Each press of Fire1 spawns every triggered effect once,
 * and every secondsPerSpawn seconds every per-second effect is spawned; any Rigidbody on a spawned
 * copy starts at startVelocity.
 */
using UnityEngine;

public class EffectTester : MonoBehaviour
{
    public GameObject[] triggeredEffects;
    public GameObject[] perSecondEffects;
    public float spacing;
    public float secondsPerSpawn;
    public Vector3 startVelocity;

    private float lastSpawnTime;

    private void Awake()
    {
        // Starting the timer at wake-up makes the first per-second batch wait a full
        // secondsPerSpawn.
        lastSpawnTime = Time.time;
    }

    private void Update()
    {
        if (Input.GetButtonDown("Fire1"))
        {
            for (int i = 0; i < triggeredEffects.Length; i++)
            {
                // The i-th effect is offset by i * spacing along world x, so spacing 2 places
                // three effects at x+0, x+2 and x+4.
                Vector3 loc = new Vector3(transform.position.x + i * spacing, transform.position.y, transform.position.z);
                GameObject instance = Instantiate(triggeredEffects[i], loc, transform.rotation) as GameObject;
                Rigidbody rb = instance.GetComponent<Rigidbody>();
				if (rb != null) {
					rb.velocity = startVelocity;
				}
            }
        }

        if (Time.time - lastSpawnTime > secondsPerSpawn)
        {
            for (int i = 0; i < perSecondEffects.Length; i++)
            {
                Vector3 loc = new Vector3(transform.position.x + i * spacing, transform.position.y, transform.position.z);
                GameObject instance = Instantiate(perSecondEffects[i], loc, transform.rotation) as GameObject;
                Rigidbody rb = instance.GetComponent<Rigidbody>();
				if (rb != null) {
					rb.velocity = startVelocity;
				}
            }
            lastSpawnTime = Time.time;
        }
    }
}
