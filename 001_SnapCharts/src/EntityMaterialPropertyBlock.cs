/*
 * Wraps one MaterialPropertyBlock with cached shader property IDs for shield strength, additive
 * tint, three extra colors, the main texture and the livery texture. Each property has two forms.
 * Apply methods read the renderer's current block, set one value and write the block back, so
 * values set earlier on the renderer are kept. Add methods only set the value in the held block,
 * so several can be batched and written once with Apply(Renderer). Because the block is shared, an
 * Apply method first replaces whatever the block held with the renderer's values.
 */
using UnityEngine;

public class EntityMaterialPropertyBlock
{
	public MaterialPropertyBlock mpb;

	private int shieldStrengthTagId;
	private int addTintTagId;
	private int extraColor1TagId;
	private int extraColor2TagId;
	private int extraColor3TagId;
	private int mainTexTagId;
	private int liveryTexTagId;

	/// <summary>
	/// The IDs are looked up once here, so each setter avoids hashing the property name on every
	/// call.
	/// </summary>
	public EntityMaterialPropertyBlock()
	{
		mpb = new MaterialPropertyBlock();
		shieldStrengthTagId = Shader.PropertyToID("_ShieldStrength");
		addTintTagId = Shader.PropertyToID("_AddTint");
		extraColor1TagId = Shader.PropertyToID("_ExtraColor1");
		extraColor2TagId = Shader.PropertyToID("_ExtraColor2");
		extraColor3TagId = Shader.PropertyToID("_ExtraColor3");
		mainTexTagId = Shader.PropertyToID("_MainTex");
		liveryTexTagId = Shader.PropertyToID("_LiveryTex");
	}

	public void Clear()
	{
		mpb.Clear();
	}

	/// <summary>
	/// Loads the renderer's current block into mpb, replacing its contents; calling this before Add
	/// methods extends the renderer's values rather than replacing them.
	/// </summary>
	public void Copy(Renderer renderer)
	{
		renderer.GetPropertyBlock(mpb);
	}

	/// <summary>
	/// Writes the whole block, so properties the renderer had that mpb lacks are dropped.
	/// </summary>
	public void Apply(Renderer renderer)
	{
		renderer.SetPropertyBlock(mpb);
	}

	/// <summary>
	/// A null texture returns early, so a missing texture never clears the one already set; the Add
	/// and livery variants behave the same way.
	/// </summary>
	public void ApplyMainTex(Renderer renderer, Texture2D tex)
	{
		if (tex == null)
		{
			return;
		}
		renderer.GetPropertyBlock(mpb);
		mpb.SetTexture(mainTexTagId, tex);
		renderer.SetPropertyBlock(mpb);
	}

	public void AddMainTex(Texture2D tex)
	{
		if (tex == null)
		{
			return;
		}

		mpb.SetTexture(mainTexTagId, tex);
	}

	public void ApplyLiveryTex(Renderer renderer, Texture2D tex)
	{
		if (tex == null)
		{
			return;
		}
		renderer.GetPropertyBlock(mpb);
		mpb.SetTexture(liveryTexTagId, tex);
		renderer.SetPropertyBlock(mpb);
	}

	public void AddLiveryTex(Texture2D tex)
	{
		if (tex == null)
		{
			return;
		}

		mpb.SetTexture(liveryTexTagId, tex);
	}

	public void ApplyShieldStrength(Renderer renderer, float strength)
	{
		renderer.GetPropertyBlock(mpb);
		mpb.SetFloat(shieldStrengthTagId, strength);
		renderer.SetPropertyBlock(mpb);
	}

	public void AddShieldStrength(float strength)
	{
		mpb.SetFloat(shieldStrengthTagId, strength);
	}

	public void ApplyAddTint(Renderer renderer, Color color)
	{
		renderer.GetPropertyBlock(mpb);
		mpb.SetColor(addTintTagId, color);
		renderer.SetPropertyBlock(mpb);
	}

	public void AddAddTint(Color color)
	{
		mpb.SetColor(addTintTagId, color);
	}

	public void ApplyExtraColor1(Renderer renderer, Color color)
	{
		renderer.GetPropertyBlock(mpb);
		mpb.SetColor(extraColor1TagId, color);
		renderer.SetPropertyBlock(mpb);
	}

	public void AddExtraColor1(Color color)
	{
		mpb.SetColor(extraColor1TagId, color);
	}

	public void ApplyExtraColor2(Renderer renderer, Color color)
	{
		renderer.GetPropertyBlock(mpb);
		mpb.SetColor(extraColor2TagId, color);
		renderer.SetPropertyBlock(mpb);
	}

	public void AddExtraColor2(Color color)
	{
		mpb.SetColor(extraColor2TagId, color);
	}

	public void ApplyExtraColor3(Renderer renderer, Color color)
	{
		renderer.GetPropertyBlock(mpb);
		mpb.SetColor(extraColor3TagId, color);
		renderer.SetPropertyBlock(mpb);
	}

	public void AddExtraColor3(Color color)
	{
		mpb.SetColor(extraColor3TagId, color);
	}
}
