/*
 * Holds the particle systems taken from a prefab and runs them as emitters through the
 * ExplicitParticleManager singleton. Outside play mode, OnValidate refills Systems with the
 * prefab's child particle systems, found breadth-first. TriggerInitial fires one-shot emitters at
 * a fixed position and rotation. OnEnable builds one emitter per system according to EmitBy,
 * registers each with the manager, and keeps the Distance and Time emitters so that OnDisable can
 * remove them and return them to the pool.
 */
using UnityEngine;
using PathologicalGames;


using System.Collections.Generic;

using VeldeNia.Common;

using Copper;

[System.Serializable]
public class ExplicitParticlesHolder
{
	[SerializeField]
	public Transform Prefab;

	[SerializeField]
	public bool doesScaleParticles;

	[SerializeField]
	public bool doesUseRotation;

	[SerializeField]
	public List<ParticleSystem> Systems = new List<ParticleSystem>();

	[SerializeField]
	public ExplicitEmissionType EmitBy = ExplicitEmissionType.Distance;

	[SerializeField]
	public int numInitialParticles = 10;

	/// <summary>
	/// Counts only tracked emitters, so it is zero after OnDisable or after an OnEnable that used
	/// Initial emission.
	/// </summary>
	public int NumEmitters { get { return m_emitters.Count; } } 

	private List<ExplicitEmitter> m_emitters = new List<ExplicitEmitter>();

	public void OnValidate()
	{
		// In play mode, Systems and the tracked emitters are left untouched while the manager may
		// still hold them.
		if(Application.isPlaying)
		{
			return;
		}

		m_emitters.Clear();
		// With no Prefab set, Systems keeps whatever was assigned by hand.
		if(Prefab != null)
		{
			Systems.Clear();
			List<ParticleSystem> particleSystems = Prefab.GetComponentsInChildrenBFS<ParticleSystem>();
			Systems.AddRange(particleSystems);
		}
	}
	
	/// <summary>
	/// These emitters go straight to the manager and are not tracked, so OnDisable never removes
	/// them; with no manager the call does nothing.
	/// </summary>
	public void TriggerInitial(Vector3 position, Quaternion rotation, float currentScale)
	{
		if(ExplicitParticleManager.Instance == null)
		{
			return;
		}

		var ins = ExplicitParticleManager.Instance;

		for(int i = 0; i < this.Systems.Count; i++)
		{
			var emitter = ins.GetSystemInitial(this.Systems[i], position, rotation, numInitialParticles);
			// Scale is set only when the flag is on; otherwise the emitter keeps the scale the
			// manager gave it.
			if(doesScaleParticles)
			{
				emitter.scale = currentScale;
			}
			emitter.useRotation = doesUseRotation;;
			ins.Add(emitter);
		}
	}

	public void OnEnable(Transform trf, float currentScale)
	{
		if(ExplicitParticleManager.Instance == null)
		{
			return;
		}
		
		// Releasing the previous emitters first keeps one registered emitter per system when
		// OnEnable runs twice without OnDisable.
		if(m_emitters.Count > 0) {
			OnDisable();
		}

		var ins = ExplicitParticleManager.Instance;
		switch(EmitBy)
		{
			case ExplicitEmissionType.Distance:
				for(int i = 0; i < Systems.Count; i++)
				{
					ExplicitEmitter emitter = ins.GetSystemDistance(Systems[i], trf);
					if(doesScaleParticles)
					{
						emitter.scale = currentScale;
					}
					emitter.useRotation = doesUseRotation;
					m_emitters.Add(emitter);
				}
				break;
			case ExplicitEmissionType.Time:
				for(int i = 0; i < Systems.Count; i++)
				{
					ExplicitEmitter emitter = ins.GetSystemTime(Systems[i], trf);
					if(doesScaleParticles)
					{
						emitter.scale = currentScale;
					}
					emitter.useRotation = doesUseRotation;
					m_emitters.Add(emitter);
				}
				break;
			case ExplicitEmissionType.Initial:
				for(int i = 0; i < Systems.Count; i++)
				{
					ExplicitEmitter emitter = ins.GetSystemInitial(Systems[i], trf, numInitialParticles);
					if(doesScaleParticles)
					{
						emitter.scale = currentScale;
					}
					emitter.useRotation = doesUseRotation;
					m_emitters.Add(emitter);
				}
				break;
			default:
				// Any other EmitBy value throws after earlier emitters were released, so nothing
				// new is registered.
				throw new System.NotSupportedException("Don't support emission type " + this.EmitBy + " yet");
		}
		
		for(int i = 0; i < m_emitters.Count; i++)
		{
			ins.Add(m_emitters[i]);
		}

		// Initial emitters are pooled by the manager once fired, so they are not tracked here.
		if(EmitBy == ExplicitEmissionType.Initial)
		{
			m_emitters.Clear();
		}
	}

	public void OnDisable()
	{
		var ins = ExplicitParticleManager.Instance;
		for(int i = 0; i < m_emitters.Count; i++)
		{
			ins.Remove(m_emitters[i]);
			ins.PutInPool(m_emitters[i]);
		}
		m_emitters.Clear();
	}

	/// <summary>
	/// Only the settings are copied; Systems is assigned by reference, so both holders share one
	/// list, and the clone starts with no emitters.
	/// </summary>
	public ExplicitParticlesHolder Clone()
	{
		ExplicitParticlesHolder p = new ExplicitParticlesHolder();
		p.Prefab = this.Prefab; // dont clone children
		p.Systems = this.Systems;
		p.EmitBy = this.EmitBy;
		p.doesScaleParticles = this.doesScaleParticles;
		p.doesUseRotation = this.doesUseRotation;
		p.numInitialParticles = this.numInitialParticles;
		return p;
	}
}
