/*
 * Configures an equipment action that spawns allied units: performing it passes this config and
 * the triggering slot to the actor's spawn method, while consumption is always refused. FromDoc
 * fills the public fields from a config document, and the action ID, energy cost and cooldown are
 * read back from those fields.
 */
using DarkConfig;
using UnityEngine;

[ConfigAllowMissing]
public class SpawnActionConfig : SyncableActionConfig, ICooldownConfig
{
	public override void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
	{
		actor.SpawnGreenTeamAllies(this, trigger);
	}

	public override void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
	{
	}

	public override string PhantasmName
	{
		get
		{
			return "spawn";
		}
	}

	public override bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
	{
		error = null;
		// Always reports the item as not consumable, and leaves the error message null.
		return false;
	}

	public override bool OnlyTriggersOnPress
	{
		get
		{
			return this.onlyTriggersOnPress;
		}
	}

	public override float EnergyCost
	{
		get
		{
			return this.cost;
		}
	}

	public override ShieldReaction ReactToShield
	{
		get
		{
			return ShieldReaction.PerformWithCancel;
		}
	}

	public override void EnsureHasActionID(string baseName, int uniqueIndex)
	{
		// Only a missing or empty name is generated, so a name set in the document is kept. For
		// example, base "wing" and index 3 give "wing_spawner_3".
		if (string.IsNullOrEmpty(this.name))
		{
			this.name = string.Format("{0}_spawner_{1}", baseName, uniqueIndex);
		}
	}

	public override string ActionID
	{
		get
		{
			return this.name;
		}
	}

	public float CooldownBase
	{
		get
		{
			// The whole cooldown comes from the moddable part, because the base is fixed at zero.
			return 0f;
		}
	}

	public float CooldownModdable
	{
		get
		{
			return this.cooldown;
		}
	}

	public string CooldownClass
	{
		get
		{
			return null;
		}
	}

	public static SpawnActionConfig FromDoc(SpawnActionConfig existing, DarkConfig.DocNode doc)
	{
		if (existing == null)
		{
			existing = new SpawnActionConfig();
		}
		// When an existing instance is passed in, that object is updated instead of a new one
		// being created.
		ConfigReifier.SetFieldsOnObject<SpawnActionConfig>(ref existing, doc, null);
		return existing;
	}

	public string name;

	public float cost;

	/// <summary>
	/// This field must be present in the document, even though the class allows missing fields.
	/// </summary>
	[ConfigMandatory]
	public float cooldown;

	[ConfigMandatory]
	public string unit;

	/// <summary>
	/// Defaults to one when the document omits it.
	/// </summary>
	public int count = 1;

	public OffsetConfig offset;

	public SpawnParam[] spawnParams;

	public bool onlyTriggersOnPress;
}
