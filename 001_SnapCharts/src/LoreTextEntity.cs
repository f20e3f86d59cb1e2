/*
 * Networked entity that sets up its sibling LoreText from entity options. On the authoritative
 * side it turns off the trigger collider.
 */
using UnityEngine;
using Copper;
using Lidgren.Network;

[RequireComponent(typeof(LoreText))]
public class LoreTextEntity : Entity
{
	private LoreText loreText;

	protected override void Awake()
	{
		base.Awake();
		loreText = GetComponent<LoreText>();
	}

	protected override void OnSpawned()
	{
		base.OnSpawned();
	}

	protected override void Init(EntityParams initParams)
	{
		base.Init(initParams);
		if (isAuthoritative())
		{
			loreText.Trigger.enabled = false;
		}
	}

	/// <summary>
	/// The pooled buffer is sized by the id length, and a null id gives size 0.
	/// </summary>
	public static NetBuffer CreateEntOptions(string textId, int seed)
	{
		NetBuffer bb = NetBufferCopperSerializer.Pool.Get(textId == null ? 0 : textId.Length);
		bb.Write(textId);
		bb.Write(seed);
		return bb;
	}

	public override void ApplyEntOptions()
	{
		// The reads follow the write order: string, then int32.
		string textId = _entOptions.ReadString();
		int seed = _entOptions.ReadInt32();
		loreText.Setup(textId, seed);
	}
}
