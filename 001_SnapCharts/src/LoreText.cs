using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;
using Copper;
using Lidgren.Network;
using PathologicalGames;
using TMPro;

/// <summary>
/// Shows one piece of story or event text while the local player's ship is inside Trigger, and
/// keeps one spawned effect at most per instance.
/// </summary>
public class LoreText : MonoBehaviour
{
	/// <summary>
	/// Static sets let other code and IsActiveText see every enabled lore text and every live
	/// effect; entries leave them only through OnDisable and Despawn.
	/// </summary>
	public static HashSet<LoreText> ActiveLoreTexts = new HashSet<LoreText>();
	public static HashSet<Transform> ActiveLoreTextEffects = new HashSet<Transform>();

	public string PrefabNameInPool = "LoreTextEffect";
	public float DespawnAnimationDuration = 8;
	public string Pool = "ClientOnly";

	public string TextId;
	public int Seed;

	public bool IsEffectUsingSameRotation;

	enum LoreTextSource
	{
		Lore,
		Text,
		EventStart,
		EventEnd,
	}
	public Collider2D Trigger;

	LoreTextSource textSource;
	Transform spawnedLoreText;
	string resolvedTextId;
	Rng rng;
	bool doDespawnOnTriggerExit = true;

	/// <summary>
	/// Writes textId then seed; the reader has to read them back in that same order.
	/// </summary>
	public static NetBuffer CreateEntOptions(string textId, int seed)
	{
		NetBuffer bb = NetBufferCopperSerializer.Pool.Get(textId == null ? 0 : textId.Length);
		bb.Write(textId);
		bb.Write(seed);
		return bb;
	}

	public void Setup(string textId, int seed)
	{
		textSource = LoreTextSource.Lore;
		TextId = textId;
		Seed = seed;
		SetupImpl();
	}

	public void SetupText(string text)
	{
		textSource = LoreTextSource.Text;
		TextId = text;
		// string.GetHashCode is not stable across runtimes, so this seed is only good inside one
		// process.
		Seed = text.GetHashCode(); // Not good!  But these should at least differ...
		SetupImpl();
	}

	public void SetupEventStart(string eventId)
	{
		textSource = LoreTextSource.EventStart;
		TextId = eventId;
		Seed = eventId.GetHashCode();
		SetupImpl();
	}

	public void SetupEventEnd(string eventId)
	{
		textSource = LoreTextSource.EventEnd;
		TextId = eventId;
		Seed = eventId.GetHashCode();
		SetupImpl();
	}

	/// <summary>
	/// Seeds the Rng before resolving, so the same TextId and Seed always pick the same lore
	/// variant.
	/// </summary>
	void SetupImpl()
	{
		rng = Rng.Create(Seed);

		switch (textSource)
		{
			case LoreTextSource.Lore:
				resolvedTextId = TextMachine.GetLoreText(TextId, ref rng);
			break;
			case LoreTextSource.Text:
				resolvedTextId = TextId;
			break;
			case LoreTextSource.EventStart:
				resolvedTextId = TextMachine.GetEventFieldWithDefault(TextId, "starting_server_message", string.Empty); // Possible that a server restarted between the warning and the connection timing out, so tolerate missing field
			break;
			case LoreTextSource.EventEnd:
				resolvedTextId = TextMachine.GetEventFieldWithDefault(TextId, "ending_server_message", string.Empty); // Possible that a server restarted between the warning and the connection timing out, so tolerate missing field
			break;
		}

		// Every setup goes back to exit-based despawn; a timed despawn has to be requested after
		// setup.
		doDespawnOnTriggerExit = true;
	}

	/// <summary>
	/// Turns off despawn on trigger exit, so the text stays until the timer ends or the object is
	/// disabled.
	/// </summary>
	public void DespawnAfterVisibleDuration(float duration)
	{
		doDespawnOnTriggerExit = false;
		StartCoroutine(DespawnAfterVisibleDurationCoro(duration));
	}

	IEnumerator DespawnAfterVisibleDurationCoro(float duration)
	{
		// The timer only starts once the effect has actually spawned, so the text is shown for the
		// full duration.
		while (spawnedLoreText == null)
		{
			yield return null;
		}

		yield return new WaitForSeconds(duration);

		// Despawning through the pool runs OnDisable, which removes the spawned effect at once.
		if (gameObject.activeInHierarchy)
		{
			RequestDespawn();
		}
	}

	public void RequestDespawn()
	{
		PoolManagerUtils.TryToDespawn(Pool, transform);
	}

	void Refresh()
	{
		// if we're not spawned, doesn't matter
		if (spawnedLoreText == null)
		{
			return;
		}

		TextMeshPro tm = spawnedLoreText.GetComponentInChildren<TextMeshPro>();

		// Possible we could have spawned but not have text mesh?  Love pool managers...
		if (tm == null)
		{
			return;
		}

		// Placeholders are resolved again on every refresh, so text can change while it is on
		// screen; SetText runs only when the result differs.
		string potentialNewText = TextMachine.ReplacePlaceholders(resolvedTextId);
		if (potentialNewText != tm.text)
		{
			tm.SetText(potentialNewText);
		}
	}

	void OnEnable()
	{
		ActiveLoreTexts.Add(this);
		// Subscribes on every enable and unsubscribes on every disable, so pooled reuse never
		// leaves a double handler.
		TextMachine.RefreshNecessary += Refresh;

		// A pooled instance that already has a TextId runs setup again, because resolvedTextId and
		// rng are set only in SetupImpl.
		if (!string.IsNullOrEmpty(TextId))
		{
			SetupImpl();
		}
	}

	void OnDisable()
	{
		ActiveLoreTexts.Remove(this);

		TextMachine.RefreshNecessary -= Refresh;

		// Removes the effect straight away with no disappear animation, since this object is
		// leaving the scene.
		Despawn(true);
	}

	void OnTriggerEnter2D(Collider2D collider)
	{
		if (spawnedLoreText != null)
		{
			return;
		}

		// Only the local player's ship shows the text; other units entering are ignored.
		UnitScript unitScript = Entity.GetUnitScriptFromCollider(collider);
		if (unitScript == UnitScript.localPlayerUnitScript)
		{
			Spawn();
		}
	}

	void OnTriggerExit2D(Collider2D collider)
	{
		// If we have spawned lore text, we want our lore text to Despawn
		if (spawnedLoreText == null || !doDespawnOnTriggerExit)
		{
			return;
		}

		UnitScript unitScript = Entity.GetUnitScriptFromCollider(collider);
		if (unitScript == UnitScript.localPlayerUnitScript)
		{
			Despawn(false);
		}
	}

	void Spawn()
	{
		if (spawnedLoreText != null)
		{
			return;
		}

		// Get the spawn pool for the particles
		SpawnPool spawnPool = PoolManager.Pools["PFX"];

		// We need the prefab of the LoreText Effect
		Transform PrefabOfLoreTextEffect = spawnPool.prefabs[PrefabNameInPool];

		// We spawn at the position of the LoreText
		spawnedLoreText = spawnPool.Spawn(PrefabOfLoreTextEffect, transform.position + new Vector3(0, 0, 0.5f),
		                                !IsEffectUsingSameRotation ? Quaternion.identity : transform.rotation);
		ActiveLoreTextEffects.Add(spawnedLoreText);

		// After our text has spawned, we need to get the TextMeshPro in its hierarchy and make it display correctly
		Refresh();

		TriggerAnim(spawnedLoreText, "appear");
	}

	void Despawn(bool now)
	{
		// If we're despawning, we don't want to accidentally keep going with e.g. our timed despawn coroutine
        StopAllCoroutines();

		// if we're not spawned, doesn't matter
		if (spawnedLoreText == null)
		{
			return;
		}
		if (now)
		{
			PoolManagerUtils.TryToDespawn("PFX", spawnedLoreText);
		}
		else
		{
			TriggerAnim(spawnedLoreText, "disappear");
			// The effect goes back to the pool only after DespawnAnimationDuration, 8 seconds by
			// default, so the disappear animation can play.
			PoolManagerUtils.TryToDespawn("PFX", spawnedLoreText, DespawnAnimationDuration);
		}
		ActiveLoreTextEffects.Remove(spawnedLoreText);
		// Cleared straight away, so Spawn can make a new effect while the old one is still fading
		// out.
		spawnedLoreText = null;
	}

	void TriggerAnim(Transform t, string trigger)
	{
		if (t == null)
		{
			return;
		}

		Animator anim = t.GetComponent<Animator>();
		if (anim != null && anim.isActiveAndEnabled)
		{
			anim.SetTrigger(trigger);
		}
	}

    /// <summary>
    /// Re-runs the enter check every frame the player is inside, so text that despawned early can
    /// spawn again without a new entry.
    /// </summary>
    void OnTriggerStay2D(Collider2D collider)
    {
        OnTriggerEnter2D(collider);
    }

    void OnDestroy()
	{
		Despawn(true);
	}

	// This is mostly used for debug/tools-time visualization
	void OnDrawGizmos()
	{
		if (spawnedLoreText == null)
		{
			return;
		}

		TextMesh textMesh = spawnedLoreText.GetComponentInChildren<TextMesh>();
		if (textMesh == null)
		{
			return;
		}

		float halfWidth = textMesh.CalculateWidth() / 2.0f;
		Vector3 linePoint = textMesh.transform.TransformPoint(new Vector3(halfWidth, 0, 0));
		Gizmos.color = Color.magenta;
		Gizmos.DrawWireSphere(textMesh.transform.position, Vector3.Distance(textMesh.transform.position, linePoint));
	}

	// Some state is shared between text, so your text might be long gone But we still know which lore text it corresponds to.
	// We need some mechanism to make sure the right text gets spawned.
	public static bool IsActiveText(int seed)
	{
		// Returns true if any enabled lore text has this seed; null entries are skipped.
		foreach (var text in ActiveLoreTexts)
		{
			if (null != text && text.Seed == seed)
			{
				return true;
			}
		}

		return false;
	}
}
