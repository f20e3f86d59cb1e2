/*
 * Animates one flame from its Start time. Each frame it sets shader channel weights that cycle
 * over loopDuration, and it reads the range, scale and upward speed curves at elapsed time divided
 * by animDuration.
 */
using UnityEngine;

public class FireAnimation : MonoBehaviour
{
	public float loopDuration;
	public float animDuration;
	public float scaleAmount;
	public float speedAmount;

	float startTime;

	Vector3 startScale;

	public AnimationCurve minRange;
	public AnimationCurve maxRange;
	public AnimationCurve clippingCurve;
	public AnimationCurve scale;
	public AnimationCurve speed;

	// Use this for initialization
	void Start()
	{
		startTime = Time.time;
		startScale = transform.localScale;
	}

	// Update is called once per frame
	void Update()
	{
		// The three sines are a third of a cycle apart and each lies in -0.25..0.75; their sines
		// sum to zero, so the raw values always total 0.75. At time 0 they are 0.25, 0.683 and
		// -0.183, which become 0.333, 0.911 and -0.244 after scaling.
		var x = Mathf.Sin((Time.time / loopDuration) * (Mathf.PI * 2)) * 0.5f + 0.25f;
		var y = Mathf.Sin((Time.time / loopDuration + 1.0f / 3.0f) * 2 * Mathf.PI) * 0.5f + 0.25f;
		var z = Mathf.Sin((Time.time / loopDuration + 2.0f / 3.0f) * 2 * Mathf.PI) * 0.5f + 0.25f;
		var mod = 1 / (x + y + z);
		x *= mod;
		y *= mod;
		z *= mod;
		// Reading material gives this renderer its own material instance, so other flames sharing
		// the asset are not changed.
		GetComponent<Renderer>().material.SetVector("_ChannelFactor", new Vector4(x, y, z, 0));

		// Elapsed time since Start, while the channel cycle above uses absolute time.
		float tRatio = (Time.time - startTime);
		GetComponent<Renderer>().material.SetVector("_Range", new Vector3(minRange.Evaluate(tRatio / animDuration), maxRange.Evaluate(tRatio / animDuration), 0));

		transform.localScale = startScale * scale.Evaluate(tRatio / animDuration) * scaleAmount;

		transform.Translate(Vector3.up * speed.Evaluate(tRatio / animDuration) * speedAmount);
	}
}
