/*
 * Static helpers for lists of actionable configs. ListFromDoc rebuilds an action list from a
 * config document, handing each new entry the previous action at the same position as the object
 * for the reifier to fill; AddMissingActionIDs then gives each action an ID and registers it. At
 * run time, GetActionsForSlot collects what one equipment slot fires, and IsAffordable,
 * FindBestShieldReaction and Find inspect that result.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using VeldeNia.Common;
using DarkConfig;
using Inventory;

public static class IActionableConfigHelpers
{
	/// <summary>
	/// A null list adds nothing. gunsOut is never created here, so the caller must pass a list.
	/// </summary>
	public static void GatherGuns<T>(this IList<T> actions, ref List<GunMountConfig> gunsOut)
		where T:class,IActionableConfig
	{
		if(actions == null)
			return;
		for(int i = 0; i < actions.Count; ++i)
		{
			var gun = actions[i] as GunMountConfig;
			if(gun != null)
				gunsOut.Add(gun);
		}
	}

	/// <summary>
	/// The set is created only when a spawn action is found, so it stays null for lists without
	/// one. Equal unit hashes collapse into one entry.
	/// </summary>
	public static void GatherUnitSpawnHashes<T>(this IList<T> actions, ref HashSet<int> unitSpawnHashes)
		where T:class,IActionableConfig
	{
		if(actions == null)
			return;
		for(int i = 0; i < actions.Count; ++i)
		{
			var spawn = actions[i] as SpawnActionConfig;
			if(spawn != null)
			{
				if(unitSpawnHashes == null)
					unitSpawnHashes = new HashSet<int>();
				unitSpawnHashes.Add(spawn.unit.GetReliableHash());
			}
		}
	}

	/// <summary>
	/// Uses the same lazy creation as the spawn gatherer, keyed by the hash of each cloud's name.
	/// </summary>
	public static void GatherCloudSpawnHashes<T>(this IList<T> actions, ref HashSet<int> cloudSpawnHashes)
		where T:class,IActionableConfig
	{
		if(actions == null)
			return;
		for(int i = 0; i < actions.Count; ++i)
		{
			var cloud = actions[i] as CloudConfig;
			if(cloud != null)
			{
				if(cloudSpawnHashes == null)
					cloudSpawnHashes = new HashSet<int>();
				cloudSpawnHashes.Add(cloud.name.GetReliableHash());
			}
		}
	}

	/// <summary>
	/// A null inventory or an empty slot passes a null item on, which leaves only class and
	/// permanent actions.
	/// </summary>
	public static void GetActionsForSlot(this StandardInventory inv, PlayerClassConfig playerClass, EquipmentSlot slot, ref List<IActionableConfig> actionsOut, bool justPressed, int planeLevel, UnitScript.States currentManeuverState)
	{
		InventoryItem item = null;
		if(inv != null)
			inv.Equipped.TryGetValue(slot, out item);
		GetActionsForSlot(item, slot, playerClass, ref actionsOut, justPressed, planeLevel, currentManeuverState);
	}

	public static void GetActionsForSlot(InventoryItem item, EquipmentSlot slot, PlayerClassConfig playerClass, ref List<IActionableConfig> actionsOut, bool justPressed, int planeLevel, UnitScript.States currentManeuverState)
	{
		var itemActions = (item != null) ? item.actions : null;
		var itemActionsCount = (itemActions != null) ? itemActions.Count : 0;
		for(int i = 0; i < itemActionsCount; ++i) 
		{
			var action = itemActions[i];
			// Press-only actions are kept only on the frame the slot was pressed; all others are
			// added on every call.
			if(!action.OnlyTriggersOnPress || justPressed)
				actionsOut.Add(action);
		}

		// Class actions are added when there is no item, when the class combo is Append, or when
		// the item has no actions. Otherwise the item's actions replace them; for example, an item
		// with two actions under a non-Append class yields just those two.
		if(item == null || (playerClass != null && playerClass.itemActionCombo == ActionCombo.Append || itemActionsCount == 0)) 
		{
			var classActions = (playerClass == null) ? null : playerClass.GetActions(slot);
			var classActionsCount = (classActions != null) ? classActions.Count : 0;
			for(int i = 0; i < classActionsCount; ++i)
			{
				var action = classActions[i];
				if(!action.OnlyTriggersOnPress || justPressed)
					actionsOut.Add(action);
			}
		}

		// Permanent actions are checked on every call. Each matching condition names an item whose
		// bound actions are appended without the press filter.
		if(playerClass != null && playerClass.permanentActionsBasedOnItems != null)
		{
			// See if our item matches the conditions for any of these.
			List<PlayerClassConfig.ConditionBasedItemActions> playerBasedActions = null;
			if(playerClass.permanentActionsBasedOnItems.TryGetValue(slot, out playerBasedActions))
			{
				if(playerBasedActions != null) {
					var itemConfig = (item != null) ? SBConfig.Instance.GetItemConfig(item.defId) : null;
					// With no item, or with an item whose config is not found, tier 0 is used for
					// matching.
					var itemTier = (itemConfig != null) ? itemConfig.tier : 0;
					foreach(var conditionBasedActions in playerBasedActions)
					{
						if(conditionBasedActions.Matches(planeLevel, itemTier, currentManeuverState))
						{
							var itemConfigToAdd = SBConfig.Instance.GetItemConfig(conditionBasedActions.id);
							if(itemConfigToAdd != null) {
								// The ConditionBasedActions gives us an item, which contains the consumable.
								if(itemConfigToAdd.boundActions != null) {
									actionsOut.AddRange(itemConfigToAdd.boundActions);
								}
							} else {
								Jot.Warn("Unknown item id", conditionBasedActions, "in permanent class actions");
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Subtracts each scaled cost from the budget. Budget 10, costs 4 and 5, and modifier 1.5 give
	/// 10 - 6 - 7.5 = -3.5, so the result is false. An empty list is affordable whenever the budget
	/// is not negative.
	/// </summary>
	public static bool IsAffordable(this IList<IActionableConfig> actions, float energyBudget, float energyCostMod)
	{
		for(int i = 0; i < actions.Count; ++i)
		{
			energyBudget -= actions[i].EnergyCost * energyCostMod;
		}
		return energyBudget >= 0f;
	}

	/// <summary>
	/// Keeps the greatest reaction by enum order, starting from Skipped. An empty list, or one
	/// holding only lower values, returns Skipped. Gun mounts are passed over when gun fire
	/// messages are ignored.
	/// </summary>
	public static ShieldReaction FindBestShieldReaction(this IList<IActionableConfig> actions, bool ignoreGunFireMessages)
	{
		var lowestReaction = ShieldReaction.Skipped;
		foreach(var action in actions)
		{
			if(action is GunMountConfig && ignoreGunFireMessages) continue;
			var reaction = action.ReactToShield;
			lowestReaction = (reaction <= lowestReaction) ? lowestReaction : reaction;
		}
		return lowestReaction;
	}

	/// <summary>
	/// The local player's record when the actor is the plane it flies on this client, else null:
	/// what an action performed there changes of the player's own data.
	/// </summary>
	public static PlayerRecord GetLocalPlayerRecordOf(UnitScript actor)
	{
		if (actor == null || actor.gameBase.Bucket != EntityBucket.Client)
			return null;
		var record = GameClient.Instance.GetLocalPlayerRecord();
		return record != null && record.entity != null && record.entity.shortId == actor.shortId ? record : null;
	}

	/// <summary>
	/// Returns the first action whose ActionID equals the name by ordinal comparison, or null if
	/// none does.
	/// </summary>
	public static IActionableConfig Find(this IList<IActionableConfig> actions, string nameToFind)
	{
		for(int i = 0; i < actions.Count; ++i)
		{
			var action = actions[i];
			if(action.ActionID == nameToFind)
				return action;
		}
		return null;
	}

	/// <summary>
	/// A scratch copy of the list being rebuilt, shared by every ListFromDoc call. It is needed
	/// because that list is cleared before its old entries are paired with the new ones.
	/// </summary>
	static List<IActionableConfig> s_prevActionCache = new List<IActionableConfig>();

	public static object ListFromDoc(object existingList, DocNode doc)
	{
		var config = SBConfig.Instance;
		// A List<IActionableConfig> passed in is reused and returned as the same object, so anyone
		// holding it sees the new contents. Any other input gets a fresh list.
		var listWasProvided = existingList != null && (existingList is List<IActionableConfig>);
		var list = listWasProvided ? (List<IActionableConfig>)existingList : new List<IActionableConfig>();
		s_prevActionCache.Clear();
		s_prevActionCache.AddRange(list);
		list.Clear();
		foreach(var node in doc.Values)
		{
			// Pairing is by output position, not document position: entries with no known key or
			// the wrong node type add nothing. If the old list was [gun, buff] and the document
			// now lists buff then gun, the buff meets the old gun and is built fresh.
			var prevActionInSameSlot = (s_prevActionCache.Count > list.Count) ? s_prevActionCache[list.Count] : null;
			
			// The first key found, in this fixed order, decides the action type; any other keys in
			// the same node are ignored.
			if(node.ContainsKey("cloud")) {
				var cloudNode = node["cloud"];
				if(cloudNode.Type == DocNodeType.Value) {
					var cloudId = cloudNode.StringValue;
					if(config != null)
						list.Add(config.GetCloudConfigs()[cloudId]);
				}
				else if(cloudNode.Type == DocNodeType.Dictionary) {
					list.Add(HotloadConfigFrom<CloudConfig>(cloudNode, prevActionInSameSlot));
				}
			} else if(node.ContainsKey("gunMount")) {
				var gunNode = node["gunMount"];
				if(gunNode.Type == DocNodeType.Dictionary) {
					list.Add(HotloadConfigFrom<GunMountConfig>(gunNode, prevActionInSameSlot));
				}
			} else if(node.ContainsKey("buff")) {
				var buffNode = node["buff"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var buff = HotloadConfigFrom<StatModActionConfig>(buffNode, prevActionInSameSlot);
					list.Add(buff);
				} else if(buffNode.Type == DocNodeType.List) {
					// A bare list of mods makes a buff with zero cost, cooldown and duration. It
					// reuses the previous buff at this position when there is one.
					var buff = (prevActionInSameSlot is StatModActionConfig) ? ((StatModActionConfig)prevActionInSameSlot) : new StatModActionConfig();
					buff.cost = 0f;
					buff.cooldown = 0f;
					buff.duration = 0f;
					ConfigReifier.Reify<StatMod[]>(ref buff.mods, buffNode);
					list.Add(buff);
				}
			} else if(node.ContainsKey("soulbound")) {
				var buffNode = node["soulbound"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var soulbound = HotloadConfigFrom<SoulboundAction>(buffNode, prevActionInSameSlot);
					list.Add(soulbound);
				}
			} else if(node.ContainsKey("currency")) {
				var buffNode = node["currency"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var currency = HotloadConfigFrom<CurrencyAction>(buffNode, prevActionInSameSlot);
					list.Add(currency);
				}
			} else if(node.ContainsKey("unlock")) {
				var buffNode = node["unlock"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var currency = HotloadConfigFrom<UnlockAction>(buffNode, prevActionInSameSlot);
					list.Add(currency);
				}
			} else if(node.ContainsKey("deco")) {
				var buffNode = node["deco"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var deco = HotloadConfigFrom<DecorationAction>(buffNode, prevActionInSameSlot);
					list.Add(deco);
				}
			} else if(node.ContainsKey("variant")) {
				var buffNode = node["variant"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var variant = HotloadConfigFrom<VariantAction>(buffNode, prevActionInSameSlot);
					list.Add(variant);
				}
			} else if(node.ContainsKey("planexpboost")) {
				var buffNode = node["planexpboost"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var boost = HotloadConfigFrom<PlaneXpBoostAction>(buffNode, prevActionInSameSlot);
					list.Add(boost);
				}
			} else if(node.ContainsKey("healthenergy")) {
				var buffNode = node["healthenergy"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var boost = HotloadConfigFrom<HealthEnergyAction>(buffNode, prevActionInSameSlot);
					list.Add(boost);
				}
			} else if(node.ContainsKey("dungeon")) {
				var buffNode = node["dungeon"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var dung = HotloadConfigFrom<DungeonAction>(buffNode, prevActionInSameSlot);
					list.Add(dung);
				}
			} else if(node.ContainsKey("spawn")) {
				var buffNode = node["spawn"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var spawn = HotloadConfigFrom<SpawnActionConfig>(buffNode, prevActionInSameSlot);
					list.Add(spawn);
				}
			} else if(node.ContainsKey("maneuver")) {
				var buffNode = node["maneuver"];
				if(buffNode.Type == DocNodeType.Value) {
					var mName = buffNode.StringValue;
					// The name superspeed, in any letter case, maps to the shared SuperSpeedConfig
					// instance. Other names are looked up in the config and dropped when there is
					// no config.
					var isSuperSpeed = string.Equals(mName, "superspeed", StringComparison.OrdinalIgnoreCase);
					if(isSuperSpeed)
						list.Add(SuperSpeedConfig.Instance);
					else
					if(config != null)
						list.Add(config.GetManeuverConfig(mName));
				}
				else if(buffNode.Type == DocNodeType.Dictionary) {
					list.Add(HotloadConfigFrom<ManeuverConfig>(buffNode, prevActionInSameSlot));
				}
			} else if(node.ContainsKey("playerbuff")) {
				var buffNode = node["playerbuff"];
				if(buffNode.Type == DocNodeType.Dictionary) {
					var spawn = HotloadConfigFrom<PlayerBuffAction>(buffNode, prevActionInSameSlot);
					list.Add(spawn);
				}
			}
		}

		return list;
	}

	// These use type resolution to preserve classes.
	public static void AddMissingActionIDs<T>(this IList<T> actions, string baseName, SBConfig configs)
		where T:class,IActionableConfig
	{
		if(actions == null)
			return;
		// Each action's list index is passed as its unique index. Registration is skipped when
		// configs is null.
		for(int i = 0; i < actions.Count; ++i)
		{
			var action = actions[i];
			action.EnsureHasActionID(baseName, i);
			if(configs != null) configs.RegisterAction(action);
		}
	}

	static T HotloadConfigFrom<T>(DocNode node, IActionableConfig prevInstance)
		where T:class,IActionableConfig
	{
		// The previous instance is reused only when it already has type T; otherwise null is
		// passed and Reify is left to produce the object.
		T obj = (prevInstance is T) ? ((T)prevInstance) : (T)(null);
		ConfigReifier.Reify<T>(ref obj, node);
		return obj;
	}
}
