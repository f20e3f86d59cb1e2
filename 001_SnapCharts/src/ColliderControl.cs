/*
 * Drives a 2D collider from the inherited fade Amount: off at zero or below, on above zero, using
 * a sibling Collider2D if none is assigned.
 */
using UnityEngine;

public class ColliderControl : EffectControl
{
	public Collider2D Collider;

	private void Awake()
	{
		if (Collider == null)
		{
			Collider = GetComponent<Collider2D>();
		}
	}

	protected override void Update()
	{
		base.Update();

		bool wasEnabled = Collider.enabled;

		if (Amount <= 0)
		{
			if (wasEnabled)
			{
				Collider.enabled = false;
			}
		}

		if (Amount > 0 && !wasEnabled)
		{
			Collider.enabled = true;
		}
	}
}
