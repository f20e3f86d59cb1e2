/*
 * Returns its object to the spawn pool recorded by OnSpawned once the inherited Amount reaches
 * zero, and throws if no pool was recorded.
 */
using UnityEngine;

public class GameObjectControl : EffectControl
{
	PathologicalGames.SpawnPool m_pool;

	void OnSpawned(PathologicalGames.SpawnPool pool)
	{
		m_pool = pool;
	}

	protected override void Update()
	{
		base.Update();

		if (Amount <= 0)
		{
			if (m_pool == null)
			{
				throw new System.ArgumentException("No spawnpool on GameObjectControl " + gameObject);
			}

			m_pool.Despawn(transform);
		}
	}
}
