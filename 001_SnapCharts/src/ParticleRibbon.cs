using System;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;

[RequireComponent(typeof(ParticleSystem), typeof(LineRenderer))]
public class ParticleRibbon : MonoBehaviour
{
    [SerializeField]
    private ParticleSystem particleSystem = null;
    [SerializeField]
    private LineRenderer lineRenderer = null;

    private ParticleSystem.Particle[] particles = null;

    private static readonly ParticleLifetimeComparer lifetimeComparer = new ParticleLifetimeComparer();

    /// <summary>
    /// Draws a line through the live particles plus one point at the emitter.
    /// </summary>
    void LateUpdate()
    {
        // make sure required refs are initialized as much as possible for editor gui
        InitializeIfNeeded();

        // get particles
        int numParticlesAlive = particleSystem.GetParticles(particles);

        // order particles just like they're ordered in the system
        System.Array.Sort(particles, 0, numParticlesAlive, lifetimeComparer);

        // place line position at every particle
        var positions = new Vector3[numParticlesAlive + 1];
        // The extra slot holds the emitter position, so even with no live particles the line has
        // one point.
        lineRenderer.positionCount = numParticlesAlive + 1;
        for (var i = 0; i < numParticlesAlive; ++i)
        {
            positions[i] = particles[i].position;
        }
        // add fake particle at base of system
        positions[numParticlesAlive] = transform.position;
        // set line position
        lineRenderer.SetPositions(positions);
    }

    void InitializeIfNeeded()
    {
        // particle system
        if (particleSystem == null)
        {
            particleSystem = GetComponent<ParticleSystem>();
        }
        // The buffer is only grown, never shrunk, and must hold maxParticles or GetParticles
        // returns a truncated set.
        if (particles == null || particles.Length < particleSystem.main.maxParticles)
        {
            particles = new ParticleSystem.Particle[particleSystem.main.maxParticles];
        }

        // line renderer
        if (lineRenderer == null)
        {
            lineRenderer = GetComponent<LineRenderer> ();
        }
    }

    private class ParticleLifetimeComparer : IComparer<ParticleSystem.Particle>
    {
        public int Compare(ParticleSystem.Particle x, ParticleSystem.Particle y)
        {
            return x.remainingLifetime.CompareTo(y.remainingLifetime);
        }
    }
}
