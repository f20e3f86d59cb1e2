/*
 * Part of the unit script: a client-side quick heal that picks the first healing consumable in
 * cargo, a shield strength animation driven by shieldT, art replacement lookup, and the shared
 * static buffers, enums and small structs the unit code uses.
 */
using UnityEngine;
using System;
using System.IO;
using System.Net.Sockets;
using VeldeNia.Common;
using DarkConfig;
using Copper;
using Random = UnityEngine.Random;
using System.Collections.Generic;

public partial class UnitScript : GunWielder, Replays.IReplayable
{
	public void TryToQuickHeal()
	{
		// Client only; the heal is requested through TryEquippingItem rather than applied here.
		gameBase.AssertClient();
		UnitScript blob = this;
		Inventory.StandardInventory standardInventory = blob.GetInventory();
		if (standardInventory == null)
		{
			return;
		}

		// Scans cargo in order and stops at the first ConsumableAction item holding a
		// HealthEnergyAction with positive health, so each call acts on at most one item.
		for (int i = 0; i < standardInventory.Cargo.Count; i++)
		{
			InventoryItem inventoryItem = standardInventory.Cargo[i];
			if ((inventoryItem != null) &&
				(inventoryItem.slot == EquipmentSlot.ConsumableAction) &&
				(inventoryItem.actions != null) &&
				(inventoryItem.actions.Count > 0))
			{
                foreach (IActionableConfig iActionableConfig in inventoryItem.actions)
                {
					HealthEnergyAction healAction = iActionableConfig as HealthEnergyAction;
					if (healAction != null && healAction.health > 0)  //  heals
					{
						GameClient.Instance.TriggerClientEvent("input_quick_heal", blob.transform.position);
						// The position carries the cargo index i, so the equip call targets this
						// exact slot.
						Inventory.InventoryPosition fromPos = new Inventory.InventoryPosition(Inventory.InventoryLocation.Cargo, i);
						Jot.Msg("inv", "Trying to consume item", inventoryItem, "at", fromPos, "because of quick heal");
						GameClient.Instance.TryEquippingItem(standardInventory, fromPos, inventoryItem, blob);
						return;
					}
                }
			}
		}

		// Reached only when no healing item was found; the warning is skipped when there is no
		// chat panel.
		if (ChatPanel.Instance != null)
		{
			ChatPanel.Instance.AddText(TextMachine.GetUI("no_quick_heal_item_in_inventory"), Magic.COLOR_WARN);
		}
	}

	void updateShieldAnimation(float elapsed)
	{
		// The sign of shieldT gives the direction: values in (-1, 0) fade out and values in (0, 1)
		// fade in, while exactly -1, 0 or 1 leave the shield alone. Each step moves by elapsed /
		// 0.5, so a full fade takes half a second.
		if (shieldT < 0 && shieldT > -1)
		{
			shieldT = Mathf.Clamp(shieldT - (elapsed / 0.5f), -1, 0);
			if (shieldT > -1)
			{
				// Lerp clamps its factor to [0, 1], so strength flickers between 2 and 0 as
				// sin(50·s)·s swings, the swings widening as s grows toward 1.
				ApplyArtShieldStrength(Mathf.Lerp(2f, 0f, Mathf.Sin(-shieldT * 50) * -shieldT));
			}
			else
			{
				ApplyArtShieldStrength(0f);
			}
		}
		// Strength eases from 10 down to 1; shieldT 0.2 with elapsed 0.1 becomes 0.4, giving 10 -
		// 9·0.4 = 6.4. At 1 the final strength of 1 is applied and the branch stops.
		if (shieldT > 0 && shieldT < 1)
		{
			shieldT = Mathf.Clamp(shieldT + (elapsed / 0.5f), 0, 1);
			ApplyArtShieldStrength(Mathf.Lerp(10f, 1f, shieldT));
		}
	}

	public override ArtReplacementConfig GetArtReplacement()
	{
		// An explicit artReplacement wins; otherwise the player variant's named replacement is
		// looked up in SBConfig, and null is returned when neither is set.
		if (this.artReplacement != null)
		{
			return this.artReplacement;
		}

		if (this.playerVariant != null && !String.IsNullOrEmpty(this.playerVariant.artReplacement))
		{
			return SBConfig.Instance.ArtReplacementsConfigs.Get(playerVariant.artReplacement);
		}

		return null;
	}

	public static string storedSubterritoryName = string.Empty;
	/// <summary>
	/// Static, so every unit shares this one stream and writer; 2048 is only the stream's starting
	/// capacity.
	/// </summary>
	static MemoryStream s_gunStream = new MemoryStream(2048);
	static EncodingWriter s_gunWriter = new EncodingWriter(s_gunStream);
	/// <summary>
	/// Reused result array with room for 20 colliders.
	/// </summary>
	static Collider2D[] s_overWallResults = new Collider2D[20];
	static List<UnitScript> allUnits = new List<UnitScript>(200);
	public static readonly string[] s_validManeuverNames = new string[] { "himmelman", "flat180", "pin360", "teleport", "barrelRoll", "invincibleDash", "siege", "shortShield", "flak", "warpForward", "warpToAim", "stopNSpin", "tank", "strafe", "reverse", "bash", "dock", "chill", "default", "slow", "dash", "dash_back", "taxi", "teleportToTurret" };
	static readonly GameStatModifiers s_tmpStatMods = new GameStatModifiers();
	static List<EffectTypeVisual> s_tempEffectTypes = new List<EffectTypeVisual>();
	static PeerId Nobody = PeerId.FromString("1");

	struct AppliedEffect
	{
		public Transform trf;
		public ExplicitParticlesHolder particles;

		/// <summary>
		/// True only when both the transform and the particle holder are unset, the state Clear
		/// restores.
		/// </summary>
		public bool IsNull
		{
			get { return trf == null && particles == null; }
		}

		public void Clear()
		{
			trf = null;
			particles = null;
		}
	}

	public enum ActionResult
	{
		NotEnoughEnergy,
		Fizzled,
		NoActions,
		ShieldCancel,
		Performed
	}

	public enum CloudType
	{
		poison,
		heal,
		damageboost,
		recharge,
		speedboost,
		damageresist,
		externalshielded
	}

	struct DamageSum
	{
		public float total;
		public float clouds;
		public float cheats;
		public GeneralID playerAccountId;
	}

	enum SpawnState
	{
		UNINITIALIZED,
		SPAWNING,
		SPAWNING_FINISHED
	}

	public enum States
	{
		Default,
		Flat180_1,
		Flat180_2,
		Flat180_3,
		Himmelman_1,
		Himmelman_2,
		Himmelman_3,
		Pin360_1,
		Pin360_2,
		Stop_1,
		Stop_2,
		Stop_3,
		BarrelRoll_Intro,
		BarrelRoll_Roll,
		BarrelRoll_Outro,
		BarrelRoll_Cooldown,
		InvincibleDash_Intro,
		InvincibleDash,
		InvincibleDash_Outro,
		Siege_Intro,
		Siege_Intro_Anim,
		Siege,
		Siege_Outro_Anim,
		Siege_Outro,
		ShortShield_Start,
		ShortShield_Protect,
		WarpForward_Start,
		WarpToAim_Start,
		StopNSpin_Intro,
		StopNSpin_Stopped,
		StopNSpin_Outro,
		Tank_Intro,
		Tank_Up,
		Tank_Outro,
		Strafe,
		Reverse_Intro,
		Reverse,
		Reverse_Outro,
		Bash_Intro,
		Bash,
		Bash_Outro,
		Dock_Intro,
		Dock,
		Docked,
		Undocking,
		Chilling_Intro,
		Chilling,
		Chilling_Outro,
		Slow,
		Slow_Outro,
		Dash_Intro,
		Dash,
		Dash_Outro,
		Dash_Back_Intro,
		Dash_Back,
		Dash_Back_Outro,
		Flak_Start,
		Flak_End,
		TeleportToTurret_Start,
		Smooth
	}

	protected struct TimedCancel
	{
		public CancellationToken Token;
		public float RemainingTime;
	}
}
