/*
 * Blends a set of particle systems by one 0–1 amount: each pool entry can map the amount through a
 * gradient or curves to start color, start size, start lifetime and emission rate. Setting Amount,
 * Start, OnValidate and the context menu all reapply the mapping, so Inspector edits show at once.
 */
using UnityEngine;

public class CrossFadeEffects : MonoBehaviour
{
	[Range(0, 1)][SerializeField]
	private float	amount;
	public float	Amount
	{
		get
		{
			return amount;
		}
		set
		{			
			amount = value;
			UpdateEffects();
		}
	}

	public EffectOptions[] effectOptionsPool;

	private void Start()
	{
		UpdateEffects();
	}

	private void OnValidate()
	{
		UpdateEffects();
	}

	[ContextMenu("Update Effects")]
	void UpdateEffects()
	{
		// With no pool assigned there is nothing to update, which also covers OnValidate running
		// before the array exists.
		if (effectOptionsPool == null)
		{
			return;
		}

		foreach (var opt in effectOptionsPool)
		{
			var sys = opt.effect;
			var main = sys.main;

			if (opt.useStartColor)
			{
				// startColor returns a MinMaxGradient copy, so it is changed and assigned back;
				// only its constant color is set.
				var col = main.startColor;
				col.color = opt.startColor.Evaluate(amount);
				main.startColor = col;
			}

			if (opt.useStartSize)
			{
				// Only the constant is written, and it matters when the module uses a constant
				// size; for example a linear curve from 1 to 3 gives 2 at amount 0.5.
				var size = main.startSize;
				size.constant = opt.startSize.Evaluate(amount);
				main.startSize = size;
			}

			if (opt.useStartLifetime)
			{
				var lifetime = main.startLifetime;
				lifetime.constant = opt.startLifetime.Evaluate(amount);
				main.startLifetime = lifetime;
			}

			if (opt.useEmission)
			{
				var emission = sys.emission;
				// Like the other options, emission takes a value evaluated at the amount (a constant
				// rate).
				emission.rateOverTime = opt.emission.Evaluate(amount);
			}
		}
	}
}

[System.Serializable]
public class EffectOptions
{
	public ParticleSystem effect;
	
	public bool useStartColor;
	public Gradient	startColor;

	public bool useStartSize;
	public AnimationCurve startSize;

	public bool useStartLifetime;
	public AnimationCurve startLifetime;
	
	public bool useEmission;
	public AnimationCurve emission;
}
