/*
 * Compares many separate particle systems against one shared system that emits at many positions.
 * Separate mode instantiates one system per position. Shared mode instantiates a single system,
 * and Update emits one particle at each stored position once that position's emission period has
 * passed, either through emit parameters or by moving the system's transform. Any change to the
 * count or the mode calls Relayout, which destroys everything and rebuilds the positions and
 * timers.
 */
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class ParticlePerfTest : MonoBehaviour
{
    List<GameObject> spawned = new List<GameObject>();
    /// <summary>
    /// Starts at 0, so nothing is built until a number is entered.
    /// </summary>
    private int numParticleSystems;
    public GameObject separateParticlesPrefab;
    public GameObject globalParticlesPrefab;

    List<Vector3> positions = new List<Vector3>();
    List<float> emitTimes = new List<float>();
    private bool emitByMovingTransform;
    private bool isSeparate = true;

    void OnGUI()
    {
        GUILayout.BeginArea(new Rect(0f, 0f, 300f, 30f));
        GUILayout.BeginHorizontal();
        
        // The field redraws from the current count each frame, so text that doesn't parse snaps
        // back.
        string newInput = GUILayout.TextField(numParticleSystems.ToString());
        int newNum = numParticleSystems;
        if(int.TryParse(newInput, out newNum) && newNum != numParticleSystems)
        {
            numParticleSystems = newNum;
            Relayout();
        }

        bool newValue = GUILayout.Toggle(isSeparate, "Separate");
        if(newValue != isSeparate)
        {
            isSeparate = newValue;
            Relayout();
        }

        // This toggle only changes how Update emits, so it needs no relayout.
        emitByMovingTransform = GUILayout.Toggle(emitByMovingTransform, "Emit By Moving");

        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    void Update()
    {
        if (!isSeparate)
        {
            // In shared mode, the first spawned object is the only system.
            ParticleSystem ps = spawned[0].GetComponent<ParticleSystem>();
            Transform t = spawned[0].transform;
            // The per-position period is one over the system's constant rate: a rate of 4 gives
            // 0.25 s.
            float t0 = 1f / ps.emission.rateOverTime.constant;
            float time = Time.time;

            int limit = 200; // Avoid the hitch on the first frame.
            for(int i = 0; i < emitTimes.Count; ++i)
            {
                float lastEmitTime = emitTimes[i];
                if(time - lastEmitTime < t0)
                {
                    continue;
                }
                else if(--limit <= 0)
                {
                    break;
                }

                // Restamping the position's time starts its next period.
                emitTimes[i] = time;
                if(!emitByMovingTransform)
                {
                    ps.Emit(new ParticleSystem.EmitParams
                    {
                        angularVelocity = 180f * (0.5f + Random.value),
                        axisOfRotation = Vector3.back,
                        startColor = ps.main.startColor.color,
                        position = positions[i],
                        randomSeed = (uint)(Random.value * 16384),
                        rotation = 0,
                        startSize = ps.main.startSize.constant,
                        startLifetime = ps.main.startLifetime.constant,
                        velocity = ps.main.startSpeed.constant * Random.insideUnitCircle.XYZ() * 0.1f // The multiply here prevents the particles from instantly moving out of frame.
                    }, 1);
                }
                else
                {
                    // Moving the transform makes Emit(1) place the particle at this position.
                    t.position = positions[i];
                    ps.Emit(1);
                }
            }
        }
    }

    void Relayout()
    {
        foreach(GameObject g in spawned)
        {
            Destroy(g);
        }
        spawned.Clear();
        positions.Clear();
        emitTimes.Clear();

        if (isSeparate)
        {
            for (int i = 0; i < numParticleSystems; ++i)
            {
                // Separate systems are placed at random within a radius of 2.5 of the origin.
                GameObject g = Instantiate(separateParticlesPrefab, Random.insideUnitCircle.XYZ() * 2.5f, Quaternion.identity);
                spawned.Add(g);
            }
        }
        else
        {
            GameObject g = Instantiate(globalParticlesPrefab, Vector3.zero, Quaternion.identity);
            spawned.Add(g);

            for (int i = 0; i < numParticleSystems; ++i)
            {
                positions.Add(Random.insideUnitCircle.XYZ() * 2.5f);
                // Every timer starts now, so a position's first emission comes one period after
                // the layout.
                emitTimes.Add(Time.time);
            }
        }
    }
}
