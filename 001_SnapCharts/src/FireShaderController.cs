/*
 * Feeds a fire shader its channel weights, range, displacement and clip values, advancing its own
 * time by cycleSpeed. Update calls UpdateShader with the frame delta each frame. It can also be
 * called directly with useSharedMaterial to write into the shared material instead of this
 * renderer's property block.
 */
using System;
using UnityEngine;

public class FireShaderController : MonoBehaviour
{
	[Range(0, 1)]
	public float minRange;
	[Range(0, 1)]
	public float maxRange = 1;
	[Range(0, 1)]
	public float displacement = 0.2f;
	[Range(0, 1)]
	public float clip = 0.9f;
	[NonSerialized]
	public bool cycleInEditor;
	public float cycleSpeed = 1;
	public bool randomCycleOffset;
	public float cycleOffset;

	float time;

	Renderer myRenderer;
	MaterialPropertyBlock materialPropertyBlock;

	void Awake()
	{
		myRenderer = GetComponent<Renderer>();
		materialPropertyBlock = new MaterialPropertyBlock();
	}

	// Use this for initialization
	void Start()
	{
		if(randomCycleOffset)
		{
			// A random offset of 0..1 shifts the phase by up to a full cycle, so several copies
			// pulse out of step.
			cycleOffset = UnityEngine.Random.value;
		}
	}

	// Update is called once per frame
	void Update()
	{
		UpdateShader(Time.deltaTime);
	}

	public void UpdateShader(float timeDelta, bool useSharedMaterial = false)
	{
		// Fetched lazily so that direct calls still work when the field has not been set yet.
		if (myRenderer == null)
		{
			myRenderer = GetComponent<Renderer>();
		}

		time += timeDelta * cycleSpeed;

		// The three sines are a third of a cycle apart and sum to zero, so the raw values always
		// total 0.75 and each weight is scaled by 4/3.
		var x = Mathf.Sin((time + cycleOffset) * (Mathf.PI * 2)) * 0.5f + 0.25f;
		var y = Mathf.Sin((time + cycleOffset + 1.0f / 3.0f) * 2 * Mathf.PI) * 0.5f + 0.25f;
		var z = Mathf.Sin((time + cycleOffset + 2.0f / 3.0f) * 2 * Mathf.PI) * 0.5f + 0.25f;
		var mod = 1 / (x + y + z);
		x *= mod;
		y *= mod;
		z *= mod;

		if (useSharedMaterial)
		{
			// These write into the shared asset, changing every renderer that uses that material.
			myRenderer.sharedMaterial.SetVector("_ChannelFactor", new Vector4(x, y, z, 0));
			myRenderer.sharedMaterial.SetVector("_Range", new Vector3(minRange, maxRange, 0));
			myRenderer.sharedMaterial.SetFloat("_Displacement", displacement);
			myRenderer.sharedMaterial.SetFloat("_ClipRange", clip);
		}
		else
		{
			// Cleared first so the block holds only these four values, and it then replaces this
			// renderer's whole block.
			materialPropertyBlock.Clear();

			materialPropertyBlock.SetVector(Shader.PropertyToID("_ChannelFactor"), new Vector4(x, y, z, 0));
			materialPropertyBlock.SetVector(Shader.PropertyToID("_Range"), new Vector3(minRange, maxRange, 0));
			materialPropertyBlock.SetFloat(Shader.PropertyToID("_Displacement"), displacement);
			materialPropertyBlock.SetFloat(Shader.PropertyToID("_ClipRange"), clip);
			myRenderer.SetPropertyBlock(materialPropertyBlock);
		}
	}

}
