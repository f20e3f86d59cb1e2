/*
 * Abstract base for action configs that may share a cooldown with another action. A non-empty
 * syncCooldown names the sync target, and slot locking until release stays off unless a subclass
 * overrides it.
 */
using UnityEngine;
using VeldeNia.Common;

public abstract class SyncableActionConfig : IActionableConfig
{
	// IActionableConfig
	public abstract bool OnlyTriggersOnPress { get; }
	public abstract string PhantasmName { get; }
	public abstract float EnergyCost { get; }
	public abstract ShieldReaction ReactToShield { get; }
	public abstract void EnsureHasActionID(string baseName, int uniqueIndex);
	public abstract string ActionID { get; }
	public abstract void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId);
	public abstract void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord);
	public abstract bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error);

	// SyncableActionConfig
	[ConfigAllowMissing]
	public string syncCooldown;
	/// <summary>
	/// Null and empty both count as not synced, so leaving syncCooldown out of a document keeps the
	/// cooldown independent.
	/// </summary>
	public bool IsCooldownSyncd { get { return !string.IsNullOrEmpty(syncCooldown); } }
	public string CooldownSyncTarget { get { return syncCooldown; } }
	public virtual bool IsLockingSlotUntilRelease() { return false; }
}
