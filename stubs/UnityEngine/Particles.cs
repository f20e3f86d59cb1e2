// Stand-in for UnityEngine.ParticleSystem, its modules and value types (not Unity's code). Nothing
// simulates or draws: the settings are held, and Emit/GetParticles/SetParticles keep a list of
// particles that the code can read back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        int m_MaxParticles = 1000;
        bool m_EmissionEnabled = true;
        MinMaxCurve m_StartLifetime = 5f, m_StartRotationZ, m_StartSize = 1f, m_StartSpeed = 5f;
        MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance;
        MinMaxGradient m_StartColor = new MinMaxGradient { mode = ParticleSystemGradientMode.Color, color = Color.white };
        readonly List<Particle> m_Particles = new List<Particle>();

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }

        /// <summary>Nothing plays here.</summary>
        public void Play() { }

        /// <summary>Nothing moves here; a restart clears the particles (and those of the children with withChildren).</summary>
        public void Simulate(float t, bool withChildren, bool restart)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this })
                if (restart) ps.m_Particles.Clear();
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
                Add(new Particle { position = transform.position, remainingLifetime = m_StartLifetime.constant });
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // In Unity, EmitParams values that were never set fall back to the system's own
            // settings; here an unset position gives the origin, and an unset startLifetime gives
            // particles with 0 lifetime that SetParticles then drops.
            for (int i = 0; i < count; i++)
                Add(new Particle { position = emitParams.position, remainingLifetime = emitParams.startLifetime });
        }

        void Add(Particle p)
        {
            if (m_Particles.Count < m_MaxParticles) m_Particles.Add(p);
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }

        /// <summary>Replaces the particles with the first size of the array; those with no lifetime left are gone.</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
                if (particles[i].remainingLifetime > 0) Add(particles[i]);
        }

        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public int maxParticles { get { return m_System.m_MaxParticles; } set { m_System.m_MaxParticles = value; } }
            public MinMaxCurve startLifetime { get { return m_System.m_StartLifetime; } set { m_System.m_StartLifetime = value; } }
            public MinMaxCurve startRotationZ { get { return m_System.m_StartRotationZ; } set { m_System.m_StartRotationZ = value; } }
            public MinMaxCurve startSize { get { return m_System.m_StartSize; } set { m_System.m_StartSize = value; } }
            public MinMaxCurve startSpeed { get { return m_System.m_StartSpeed; } set { m_System.m_StartSpeed = value; } }
            public MinMaxGradient startColor { get { return m_System.m_StartColor; } set { m_System.m_StartColor = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.m_EmissionEnabled; } set { m_System.m_EmissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return m_System.m_RateOverTime; } set { m_System.m_RateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return m_System.m_RateOverDistance; } set { m_System.m_RateOverDistance = value; } }
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public AnimationCurve curve { get; set; }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve { constant = constant }; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public float angularVelocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }
    }
}
