/*
 * Each LateUpdate, and while the object is selected in the editor, kills every live particle whose
 * position lies outside a box, then draws that box as a yellow wire cube.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class KillParticlesOutsideBounds : MonoBehaviour
{
	ParticleSystem m_System;
	ParticleSystem.Particle[] m_Particles;

	public Bounds bounds;
	public bool useLocalPosition;
	Bounds m_Bounds = new Bounds();

	private void OnDrawGizmosSelected()
	{
		DetectAndKillOutOfBounds();

		Gizmos.color = Color.yellow;
		Gizmos.DrawWireCube(m_Bounds.center, m_Bounds.size);
	}

	private void LateUpdate()
	{
		DetectAndKillOutOfBounds();
	}

	void DetectAndKillOutOfBounds()
	{
		InitializeIfNeeded();

		m_Bounds.size = bounds.size;

		// With useLocalPosition, bounds.center is an offset from this transform's position,
		// without rotation or scale; otherwise it is used as it stands.
		m_Bounds.center = useLocalPosition ? transform.position + bounds.center : bounds.center;

		int numParticlesAlive = m_System.GetParticles(m_Particles);

		for (int i=0; i<numParticlesAlive; i++)
		{
			if (!m_Bounds.Contains(m_Particles[i].position))
			{
				// A negative remaining lifetime makes the system remove the particle once the
				// array is set back.
				m_Particles[i].remainingLifetime = -1;
			}
		}

		m_System.SetParticles(m_Particles, numParticlesAlive);
	}

	void InitializeIfNeeded()
	{
		if (m_System == null)
		{
			m_System = GetComponent<ParticleSystem>();
		}

		// The buffer is grown to maxParticles so GetParticles can return every live particle; it
		// never shrinks.
		if (m_Particles == null || m_Particles.Length < m_System.main.maxParticles)
		{
			m_Particles = new ParticleSystem.Particle[m_System.main.maxParticles];
		}
	}
}
