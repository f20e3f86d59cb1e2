/*
 * Base for effects that fade out after StartTermination: Amount stays as set until then, and after
 * TerminationDelay seconds it falls linearly from 1 to 0 over TerminationFadeoutTime. Subclasses
 * call base.Update and react to Amount. Init resets the state for reuse.
 */
using UnityEngine;
using System.Collections.Generic;

public class EffectControl : MonoBehaviour
{
	public static void Apply(EffectControl[] controls, float amount)
	{
		for (int i=0; i<controls.Length; i++)
		{
			controls[i].Amount = amount;
		}
	}

	public static void Apply(List<EffectControl> controls, float amount)
	{
		for (int i=0, len=controls.Count; i<len; i++)
		{
			controls[i].Amount = amount;
		}
	}

	public float TerminationDelay;
	public float TerminationFadeoutTime;

	protected float m_terminatedAt;

	public float Amount = 1f;

	public virtual void Init()
	{
		m_terminatedAt = 0f;
		Amount = 1f;
	}

	public void StartTermination()
	{
		m_terminatedAt = Time.time;
	}

	protected virtual void Update()
	{
		// A zero timestamp means no termination is running, which is why Init resets it to 0.
		if (m_terminatedAt == 0)
		{
			return;
		}

		float fromTerminationStart = Time.time - m_terminatedAt;

		if (fromTerminationStart >= TerminationDelay)
		{
			float realTerminationProgress = fromTerminationStart-TerminationDelay;
			
			if (TerminationFadeoutTime <= 0)
			{
				Amount = 0f;
			}
			else
			{
				// With delay 1 and fadeout 2, at 2 s after termination progress is 1/2 and Amount
				// is 0.5; Lerp clamps, so Amount stays 0 after 3 s.
				Amount = Mathf.Lerp(1f, 0f, realTerminationProgress / TerminationFadeoutTime);
			}
		}
	}
}
