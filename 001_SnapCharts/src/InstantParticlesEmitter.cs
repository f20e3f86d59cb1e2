/*
 * Each time the object is spawned in play mode, emits NumParticles from Particles through the
 * shared ExplicitParticleManager with the given Deadline.
 */
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine;

public class InstantParticlesEmitter : MonoBehaviour
{
    public ParticleSystem Particles;
    public int NumParticles = 1;
    public float Deadline = 0.1f;

    void OnSpawned()
    {
        if (!Application.isPlaying) return;

        Emit(transform);
    }

    public void Emit(Transform trf)
    {
        var mgr = ExplicitParticleManager.Instance;
        var p = mgr.GetSystemInitial(Particles, trf, NumParticles, Deadline);
        mgr.Add(p);
    }
}
