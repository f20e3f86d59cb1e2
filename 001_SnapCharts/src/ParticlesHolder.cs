/*
 * Enabling registers one emitter per listed particle system with ExplicitParticleManager, driven
 * by this transform, and disabling removes them from the manager. Emitters are kept across enable
 * cycles and rebuilt only when their count differs from Systems.
 */
using System.Collections.Generic;

using UnityEngine;
using Action = System.Action;



public class ParticlesHolder : MonoBehaviour
{
	public Transform Prefab;
	public List<ParticleSystem> Systems = new List<ParticleSystem>();
	public ExplicitEmissionType EmitBy = ExplicitEmissionType.Distance;

	public bool useRotation;
	private List<ExplicitEmitter> m_emitters = new List<ExplicitEmitter>();

	void OnValidate()
	{
		if(Application.isPlaying)
		{
			return;
		}

		m_emitters.Clear();
		if(Prefab != null)
		{
			Systems.Clear();
			List<ParticleSystem> particleSystems = Prefab.GetComponentsInChildrenBFS<ParticleSystem>();
			Systems.AddRange(particleSystems);
		}
	}

	public void OnEnable()
	{
		if(ExplicitParticleManager.Instance == null)
		{
			return;
		}
		Transform trf = transform;
		var ins = ExplicitParticleManager.Instance;
		// On the first enable there are no emitters, so any non-empty Systems builds them. A
		// mismatch returns the old emitters to the pool before rebuilding.
		if(m_emitters.Count != Systems.Count)
		{
			for(int i = 0; i < m_emitters.Count; i++)
			{
				ins.PutInPool(m_emitters[i]);
			}
			m_emitters.Clear();
			switch(EmitBy)
			{
				case ExplicitEmissionType.Distance:
					for(int i = 0; i < Systems.Count; i++)
					{
						ExplicitEmitter emitter = ins.GetSystemDistance(Systems[i], trf);
						emitter.useRotation = useRotation;
						m_emitters.Add(emitter);
					}
					break;
				case ExplicitEmissionType.Time:
					for(int i = 0; i < Systems.Count; i++)
					{
						ExplicitEmitter emitter = ins.GetSystemTime(Systems[i], trf);
						emitter.useRotation = useRotation;
						m_emitters.Add(emitter);
					}
					break;
				// Initial emission is not handled here and throws.
				default:
					throw new System.NotSupportedException("Don't support emission type " + this.EmitBy + " yet");
			}
		}

		for(int i = 0; i < m_emitters.Count; i++)
		{
			ins.Add(m_emitters[i]);
		}
	}

	public void OnDisable()
	{
		var ins = ExplicitParticleManager.Instance;
		for(int i = 0; i < m_emitters.Count; i++)
		{
			// The emitters stay in the list for the next OnEnable to register again.
			ins.Remove(m_emitters[i]);
		}
	}
}
