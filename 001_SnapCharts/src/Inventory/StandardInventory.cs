/*
 * Keeps one character's items in four stores: a fixed-size cargo list in which null marks a free
 * cell, two slot-keyed equipment dictionaries (main and alternative), and an append-only list of
 * permanent items. It also keeps a count, per item definition id, of items consumed by Accumulate.
 * Add, Remove and Get choose a store from the InventoryPosition's location, and Add and Remove
 * raise OnAddItem and OnRemoveItem after each change. Accumulate turns a removed item into a
 * count, rebuilds one stat provider per counted definition, and Upgrades merges those providers
 * with the permanents. Positions can also be locked by UTask objects, which release their lock
 * when they complete, and GetFirstFreeSpaceCargoSpace prefers unlocked empty cargo cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using UnityEngine;

using VeldeNia.Common;

namespace Inventory {

	public class StandardInventory {
		/// <summary>
		/// Slots that SanityCheckEquipment accepts as keys; any other key in either equipment
		/// dictionary is reported. The field is static and mutable, so changing it affects every
		/// instance.
		/// </summary>
		public static IList<EquipmentSlot> UsedEquipmentSlots = new[] {
			EquipmentSlot.MainGun,
			EquipmentSlot.Armor,
			EquipmentSlot.SecondaryAttack,
			EquipmentSlot.Engine,
		};

        public readonly InventoryOwner Owner;

		/// <summary>
		/// The list length is the capacity. Only the constructor, IncreaseCargoCapacity, CloneFrom
		/// and Sort change that length; Add and Remove only fill or null out cells.
		/// </summary>
		readonly IList<InventoryItem> cargo;
		/// <summary>
		/// Holds at most one item per slot, compared with SBAComparer.EquipmentSlot; Add throws
		/// instead of replacing an occupied slot.
		/// </summary>
		readonly Dictionary<EquipmentSlot, InventoryItem> equipped;
		readonly Dictionary<EquipmentSlot, InventoryItem> equipped_alternative;
        
		/// <summary>
		/// Remove deletes permanents with RemoveAt, so every later item shifts down one index and
		/// any stored Permanent position past it then points at a different item.
		/// </summary>
		readonly List<InventoryItem> permanents_;

        /// <summary>
        /// Each entry becomes one ItemBasedUpgradeWithoutItem built with that count, so stacked
        /// copies of one definition act through a single provider.
        /// </summary>
        public Dictionary<string, int> _accumulatedItems = new Dictionary<string, int>();
        /// <summary>
        /// Stays null until RebuildUpgradesFromAccumulatedItems runs, which Accumulate, Clone,
        /// CloneFrom or the first read of Upgrades triggers.
        /// </summary>
        List<IStatModifierProvider> upgradesFromAccumulatedItems;

		/// <summary>
		/// A key's presence is what IsLocked checks; the entry is removed by the completion handler
		/// that Lock attaches to the task.
		/// </summary>
		readonly Dictionary<InventoryPosition, LockInfo> locks;

		readonly GeneralID accountId;
		readonly string characterId;

		/// <summary>
		/// Only IsLockedAtAll looks at this; IsLocked and GetFirstFreeSpaceCargoSpace ignore it.
		/// </summary>
		UTask wholeInvLock;

        /// <summary>
        /// Stat provider for an accumulated definition with no concrete item: the config is looked
        /// up once in the constructor, and each modifier query applies Times with the stored count.
        /// </summary>
        public class ItemBasedUpgradeWithoutItem : IStatModifierProvider {
            string itemDefId;
            int count;
            ItemConfig itemConfig;
            /// <summary>
            /// These stay 0 until SetStatModLevels is called, so a freshly rebuilt provider
            /// resolves Pilot, Plane and NearbyPlayers levels as 0.
            /// </summary>
            int statModLevel_plane, statModLevel_pilot, statModLevel_nearbyPlayers;
            public ItemBasedUpgradeWithoutItem(string _itemDefId, int _count) {
                itemDefId = _itemDefId;
                count = _count;
                itemConfig = SBConfig.Instance.GetItemConfig(itemDefId);
            }
            public AdditiveStatMod GetAdditiveStatModifier(string stat) {
                // Uses StatModMath.Add here; GetPostAdditiveStatModifier makes the same call with
                // StatModMath.PostAdd, and that is the only difference between the two.
                var mod = StatProviderHelpers.GetAdditiveStatModifier(itemConfig.statMods, stat, StatModMath.Add, itemConfig.tier, GetLevelBySource);
                mod.Times(count);
                return mod;
            }
            public MultiplicativeStatMod GetMultiplicativeStatModifier(string stat) {
                var mod = StatProviderHelpers.GetMultiplicativeStatModifier(itemConfig.statMods, stat, itemConfig.tier, GetLevelBySource);
                mod.Times(count);
                return mod;
            }
            public AdditiveStatMod GetPostAdditiveStatModifier(string stat) {
                var mod = StatProviderHelpers.GetAdditiveStatModifier(itemConfig.statMods, stat, StatModMath.PostAdd, itemConfig.tier, GetLevelBySource);
                mod.Times(count);
                return mod;
            }
		    /// <summary>
		    /// Handed to StatProviderHelpers to pick the level for each stat mod. Context passes
		    /// the caller's level through, three sources read the stored levels, and any other
		    /// source counts as level 1.
		    /// </summary>
		    int GetLevelBySource(int contextLevel, StatMod.LevelingSource levelingSource) {
			    switch (levelingSource) {
			    case StatMod.LevelingSource.Context:
				    return contextLevel;
			    case StatMod.LevelingSource.Pilot:
				    return statModLevel_pilot;
			    case StatMod.LevelingSource.NearbyPlayers:
				    return statModLevel_nearbyPlayers;
			    case StatMod.LevelingSource.Plane:
				    return statModLevel_plane;
			    default:
				    return 1;
			    }
            }

            public void SetStatModLevels(int planeLevel, int pilotLevel, int nearbyPlayers) {
                statModLevel_plane = planeLevel;
                statModLevel_pilot = pilotLevel;
                statModLevel_nearbyPlayers = nearbyPlayers;
            }
        }

		/// <summary>
		/// Records when a lock began and how long it is expected to last, so the UI can show
		/// progress without knowing the task's internals.
		/// </summary>
		struct LockInfo {
			public UTask Lock;
			public float StartTime;
			public float EstimatedDuration;

			public LockInfo(UTask newLock, float estimatedDuration) {
				Lock = newLock;
				StartTime = Time.timeSinceLevelLoad;
				EstimatedDuration = estimatedDuration;
			}

			public float EstimatedCompletion {
				get {
					var elapsed = Time.timeSinceLevelLoad - StartTime;
					// Example: started at 10 s with a 2 s estimate; at 11 s this gives 0.5, and
					// from 12 s on it is clamped to 1. With a zero estimate, as in None, any
					// positive elapsed time gives 1.
					return Mathf.Min(1f, elapsed / EstimatedDuration);
				}
			}

			public static readonly LockInfo None = new LockInfo(null, 0f);
		}

		/// <summary>
		/// Invalid ids are only logged and pause the editor through Debug.Break; construction still
		/// completes. A capacity of zero or less leaves cargo empty.
		/// </summary>
		public StandardInventory(GeneralID accountId, string characterId, int cargoCapacity, InventoryOwner owner) {
			if ( !accountId.IsValid || characterId == null ) {
				Debug.LogError("invalid inventory");
				Debug.Break();
			}

			this.accountId = accountId;
			this.characterId = characterId;

			cargo = new List<InventoryItem>();
			while (cargoCapacity > 0 && cargo.Count < cargoCapacity) {
				cargo.Add(null);
			}

			equipped = new Dictionary<EquipmentSlot, InventoryItem>(SBAComparer.EquipmentSlot);
			equipped_alternative = new Dictionary<EquipmentSlot, InventoryItem>(SBAComparer.EquipmentSlot);
			permanents_ = new List<InventoryItem>(12);
            Owner = owner;

			locks = new Dictionary<InventoryPosition, LockInfo>();
		}

		/// <summary>
		/// Reports problems without changing anything: keys outside UsedEquipmentSlots, and items
		/// whose own slot differs from the key they are stored under.
		/// </summary>
		void SanityCheckEquipment(Dictionary<EquipmentSlot, InventoryItem> equipped) {
			foreach ( var kv in equipped ) {
				var id = kv.Key;
				var item = kv.Value;

				if ( !UsedEquipmentSlots.Contains(id) ) {
					ErrorTrackingIntegration.LogError("rogue equipment slot in inventory", id + " has " + item);
				}

				if ( item.slot != id ) {
					ErrorTrackingIntegration.LogError("equipment in wrong slot", id + " has " + item);
				}
			}
		}

		public void SanityCheck() {
			SanityCheckEquipment(this.equipped);
			SanityCheckEquipment(this.equipped_alternative);
		}

		/// <summary>
		/// Cargo needs an in-range index and an empty cell. The equipment stores key by item.slot
		/// rather than pos.slot, skip null items and reject an occupied slot. Permanents ignore
		/// pos.index, append at the end and reject an id already present.
		/// </summary>
		public void Add(InventoryItem item, InventoryPosition pos) {
			switch ( pos.location ) {
			case InventoryLocation.Cargo:
				if ( pos.index < 0 || pos.index >= cargo.Count ) {
					throw new ApplicationException("Index invalid " + pos.index + " " + cargo.Count);
				}
				if ( cargo[pos.index] != null ) {
					throw new ApplicationException("Conflicting cargo index " + pos.index + " " + item + " " + cargo[pos.index]);
				}
				cargo[pos.index] = item;
				break;
			case InventoryLocation.Equipped_Alternative:
				if ( item == null ) { return; }
				if ( equipped_alternative.ContainsKey(item.slot) ) {
					throw new ApplicationException("Conflicting equipment alternatives " + item.slot + " " + item + " " + equipped_alternative[item.slot]);
				}
				equipped_alternative[item.slot] = item;
				break;
			case InventoryLocation.Equipped:
				if ( item == null ) { return; }
				if ( equipped.ContainsKey(item.slot) ) {
					throw new ApplicationException("Conflicting equipment " + item.slot + " " + item + " " + equipped[item.slot]);
				}
				equipped[item.slot] = item;
				break;
			case InventoryLocation.Permanent:
				for ( int i = 0; i < permanents_.Count; i++) {
					if ( permanents_[i] != null && permanents_[i].id == item.id ) {
						throw new ArgumentException("Getting a duplicate permanent inventory item in slot " + i + " " + item + " existing " + permanents_[i]);
					}
				}
				permanents_.Add(item);
				break;
			}
			// Raised after the item is stored, so handlers already see it in place. Null equipment
			// items returned earlier and raise nothing.
			if (this.OnAddItem != null) {
				this.OnAddItem(this, item, pos);
			}
		}

        /// <summary>
        /// Example: the first call for definition "x" sets its count to 1 and the second sets it to
        /// 2. The OnAccumulateItem handler receives the new count together with the item's config.
        /// </summary>
        public void Accumulate(InventoryPosition pos, bool isForUpdate = false) {
            var item = Get(pos);
            if (item == null) {
                throw new ApplicationException("No item to accumulate at " + pos);
            }
            // permitEmpty is true because the item was just found. OnRemoveItem fires inside
            // Remove before the count changes, so removal handlers don't yet see the new count.
            Remove(pos, true, isForUpdate);

            int currentItemDefCount = 0;
            if (_accumulatedItems.TryGetValue(item.defId, out currentItemDefCount)) {
                currentItemDefCount++;
            } else {
                currentItemDefCount = 1;
            }
            _accumulatedItems[item.defId] = currentItemDefCount;

            RebuildUpgradesFromAccumulatedItems();

            if (OnAccumulateItem != null) {
                OnAccumulateItem(this, SBConfig.Instance.GetItemConfig(item.defId), currentItemDefCount);
            }
		}

        /// <summary>
        /// Discards and recreates every provider rather than updating one, so levels set earlier
        /// with SetStatModLevels do not carry over to the new instances.
        /// </summary>
        public void RebuildUpgradesFromAccumulatedItems() {
            if (upgradesFromAccumulatedItems == null) {
                upgradesFromAccumulatedItems = new List<IStatModifierProvider>();
            }
            upgradesFromAccumulatedItems.Clear();
            foreach(var kvp in _accumulatedItems) {
                upgradesFromAccumulatedItems.Add(new ItemBasedUpgradeWithoutItem(kvp.Key, kvp.Value));
            }
        }

		/// <summary>
		/// Cargo indexes outside the list always throw, even with permitEmpty. Both equipment
		/// stores remove by pos.slot. OnRemoveItem fires even when permitEmpty let an empty
		/// position through.
		/// </summary>
		public void Remove(InventoryPosition pos, bool permitEmpty = false, bool isForUpdate = false) {
            switch ( pos.location ) {
            case InventoryLocation.Cargo:
                if (pos.index < 0 || pos.index >= cargo.Count) {
                    throw new IndexOutOfRangeException("Index out of range" + pos + " " + cargo.Count);
                }
                if ( cargo[pos.index] == null && !permitEmpty ) {
                    throw new ApplicationException("No cargo to remove at " + pos);
                }

                cargo[pos.index] = null;
                break;
            case InventoryLocation.Equipped_Alternative:
                if ( !equipped_alternative.ContainsKey(pos.slot) && !permitEmpty ) {
                    throw new ApplicationException("No equipment alternative to remove at " + pos);
                }
                equipped_alternative.Remove(pos.slot);
                break;
			case InventoryLocation.Equipped:
				if ( !equipped.ContainsKey(pos.slot) && !permitEmpty ) {
					throw new ApplicationException("No equipment to remove at " + pos);
				}
				equipped.Remove(pos.slot);
				break;
			case InventoryLocation.Permanent:
				if ( pos.index < 0 || pos.index >= permanents_.Count) {
					// Returns before OnRemoveItem, so an out-of-range permanent removal that is
					// permitted raises no event.
					if ( permitEmpty ) { return; }
					throw new IndexOutOfRangeException("Index out of range" + pos + " " + permanents_.Count);
				}
				permanents_.RemoveAt(pos.index);
				break;
			}

			if (OnRemoveItem != null) {
				OnRemoveItem(this, pos, isForUpdate);
			}
		}

		/// <summary>
		/// Example: cells [item, empty-locked, empty] give index 2, while [item, empty-locked]
		/// gives index 1 as a fallback. A full cargo gives Invalid.
		/// </summary>
		public InventoryPosition GetFirstFreeSpaceCargoSpace() {
			//Search for an unlocked free space
			int lockedPos = -1;
			for ( int i = 0; i < cargo.Count; i++ ) {
				if ( cargo[i] != null ) { continue; }

				if ( IsLocked(new InventoryPosition(InventoryLocation.Cargo, i)) ) {
					// Keeps only the lowest locked empty index, which is the fallback when no
					// unlocked empty cell exists.
					lockedPos = lockedPos < 0 ? i : lockedPos;
					continue;
				}

				//Found an unlocked free space
				return new InventoryPosition(InventoryLocation.Cargo, i);
			}

			if ( lockedPos >= 0 ) {
				return new InventoryPosition(InventoryLocation.Cargo, lockedPos);
			}
			
			return InventoryPosition.Invalid;
		}

		public event Action<InventoryPosition, bool> OnLocksChanged;
		public event Action<StandardInventory, InventoryItem, InventoryPosition> OnAddItem;
		public event Action<StandardInventory, InventoryPosition, bool /* isForUpdate */> OnRemoveItem;
        public event Action<StandardInventory, ItemConfig, int /* count */> OnAccumulateItem;

		public bool IsLocked(InventoryPosition pos) {
			return locks.ContainsKey(pos);
		}

		public bool IsLockedAtAll() {
			return (( wholeInvLock != null ) || locks.Count > 0);
		}

		public UTask GetLock(InventoryPosition pos) {
			if ( IsLocked(pos) ) {
				return locks[pos].Lock;
			}
			return null;
		}

		/// <summary>
		/// Check IsLocked first, because the dictionary indexer throws KeyNotFoundException for a
		/// position that isn't locked.
		/// </summary>
		public float GetEstimatedUnlockCompletion(InventoryPosition pos) {
			return locks[pos].EstimatedCompletion;
		}

		/// <summary>
		/// A position can hold only one lock at a time. OnLocksChanged(pos, true) is raised now,
		/// and (pos, false) is raised when the task completes and its entry is removed.
		/// </summary>
		public void Lock(InventoryPosition pos, UTask task, float estimatedDuration = 0.1f) {
			if ( locks.ContainsKey(pos) ) {
				throw new ArgumentException("Can't lock already-locked " + pos + " " + accountId + " " + characterId);
			}

			locks[pos] = new LockInfo(task, estimatedDuration);
			if (OnLocksChanged != null) { OnLocksChanged(pos, true); }

			task.OnComplete += (t) => {
				locks.Remove(pos);
				if (OnLocksChanged != null) { OnLocksChanged(pos, false); }
			};
		}

		/// <summary>
		/// Replaces any earlier whole-inventory lock and raises no OnLocksChanged. The reference
		/// check in the handler stops an older task that completes late from clearing a newer lock.
		/// </summary>
		public void LockAll(UTask task) {
			wholeInvLock = task;
			wholeInvLock.OnComplete += (t) => {
				if ( wholeInvLock == task ) {
					wholeInvLock = null;
				}
			};
		}

		public bool IsEmpty(InventoryPosition pos) {
			return Get(pos) == null;
		}

		/// <summary>
		/// Invalid positions and empty equipment slots give null, and so do permanent indexes past
		/// the end. A cargo index out of range throws, and a negative permanent index makes the
		/// list indexer throw; CanGetPosition relies on these throws.
		/// </summary>
		public InventoryItem Get(InventoryPosition pos) {
			if ( !pos.IsValid ) { return null; }

			switch ( pos.location ) {
			case InventoryLocation.Cargo:
				if (pos.index < 0 || pos.index >= cargo.Count) {
					throw new IndexOutOfRangeException("Cargo Index Out of Range " + pos + " " + cargo.Count);
				}
				return cargo[pos.index];
            case InventoryLocation.Equipped_Alternative:
                InventoryItem item = null;
                return equipped_alternative.TryGetValue(pos.slot, out item) ? item : null;
			case InventoryLocation.Equipped:
				InventoryItem item2 = null;
				return equipped.TryGetValue(pos.slot, out item2) ? item2 : null;
			case InventoryLocation.Permanent:
				bool outOfRange = pos.index >= permanents_.Count;
				return outOfRange ? null : permanents_[pos.index];
			default:
				return null;
			}
		}

		public IList<InventoryItem> Cargo { get { return cargo; } }
		/// <summary>
		/// Scans every cell on each read, so the cost grows with capacity.
		/// </summary>
		public int CargoUsedCount {
			get {
				var count = 0;
				for ( int i = 0; i < cargo.Count; i++ ) {
					if ( cargo[i] != null ) {
						count++;
					}
				}
				return count;
			}
		}
		public int CargoCapacity { get { return cargo.Count; } }
		/// <summary>
		/// Counts locked empty cells as free.
		/// </summary>
		public int CargoFreeSpace { get { return CargoCapacity - CargoUsedCount; } }
		/// <summary>
		/// These properties return the live collections, so changes made through them skip Add,
		/// Remove and their events.
		/// </summary>
		public IList<InventoryItem> Permanents_ { get { return permanents_; } }
		public Dictionary<EquipmentSlot, InventoryItem> Equipped { get { return equipped; } }
		public Dictionary<EquipmentSlot, InventoryItem> EquippedAlternative { get { return equipped_alternative; } }
		public GeneralID AccountId { get { return accountId; } }
		public string CharacterId { get { return characterId; } }

		/// <summary>
		/// Gives the permanents alone, the accumulated providers alone, or their Union. Union drops
		/// equal duplicates and runs lazily. Each permanent is cast when the result is enumerated,
		/// so an item that isn't an IStatModifierProvider throws at that point.
		/// </summary>
		public IEnumerable<IStatModifierProvider> Upgrades {
			get {
                if (upgradesFromAccumulatedItems == null) {
                    RebuildUpgradesFromAccumulatedItems();
                }
                if (upgradesFromAccumulatedItems.Count == 0) {
				    return Permanents_.Cast<IStatModifierProvider>();
                }
                if (Permanents_.Count == 0) {
                    // Returns the live list, which a later rebuild clears and refills in place.
                    return upgradesFromAccumulatedItems;
                }
                return upgradesFromAccumulatedItems.Union(Permanents_.Cast<IStatModifierProvider>());
			}
		}

		/// <summary>
		/// Example: with capacity 8, cargo index 3 gives 4 and index 7 gives Invalid. Permanents
		/// are bounded by their current count instead of the capacity, and equipment locations
		/// throw.
		/// </summary>
		public InventoryPosition NextAfter(InventoryPosition current) {
			switch(current.location) {
			case InventoryLocation.Cargo:
			case InventoryLocation.Permanent:
				var max = current.location == InventoryLocation.Permanent ? permanents_.Count : CargoCapacity;
				var result = current.index >= max-1 ? InventoryPosition.Invalid : new InventoryPosition(current.location, current.index + 1);
				return result;
			case InventoryLocation.Equipped:
			case InventoryLocation.Equipped_Alternative:
				throw new NotImplementedException("todo: get equipment next from UGUIHud (!!)");
			}
			return InventoryPosition.Invalid;
		}

		public bool IsItemInInventory(InventoryItem item) {
			return Find(item).IsValid;
		}

		/// <summary>
		/// Matches by reference, not by id, and searches in a fixed order: main equipment,
		/// alternative equipment, cargo, then permanents. The first match wins.
		/// </summary>
		public InventoryPosition Find(InventoryItem item) {
			if ( item == null ) {
				return InventoryPosition.Invalid;
			}

			foreach ( var kv in equipped ) {
				if ( kv.Value == item ) {
					return new InventoryPosition(kv.Key);
				}
			}

			foreach ( var kv in equipped_alternative ) {
				if ( kv.Value == item ) {
					return new InventoryPosition(kv.Key, true);
				}
			}

			for ( int i = 0; i < cargo.Count; i++ ) {
				if ( item == cargo[i] ) {
					return new InventoryPosition(InventoryLocation.Cargo, i);
				}
			}

			for ( int i = 0; i < permanents_.Count; i++ ) {
				if ( item == permanents_[i] ) {
					return new InventoryPosition(InventoryLocation.Permanent, i);
				}
			}

			return InventoryPosition.Invalid;
		}

		/// <summary>
		/// Returns 1 when the other item's tier is higher or the slot is empty, 0 when the tiers
		/// are equal, and -1 when it is lower. Only the main equipment is consulted.
		/// </summary>
		public int CompareToEquipped(InventoryItem other) {
			InventoryItem curEquip = null;
			if ( Equipped.TryGetValue(other.slot, out curEquip) ) {
				if ( other.GetTier() > curEquip.GetTier() ) {
					return 1;
				}
				if ( curEquip.GetTier() == other.GetTier() ) {
					return 0;
				}
				return -1;
			}
			return 1;
		}

		/// <summary>
		/// Appends to the caller's list without clearing it, in the same location order as Find,
		/// and skips null entries.
		/// </summary>
		public void AllItems(List<InvItemPair> result) {
			if ( result == null ) {
				throw new ArgumentException("Null result passed to AllItems");
			}
			foreach ( var kv in equipped ) {
				var pos = kv.Key;
				var item = kv.Value;
				if ( item != null ) {
					result.Add(new InvItemPair(item, new InventoryPosition(pos)));
				}
			}

			foreach ( var kv in equipped_alternative ) {
				var pos = kv.Key;
				var item = kv.Value;
				if ( item != null ) {
					result.Add(new InvItemPair(item, new InventoryPosition(pos, true)));
				}
			}

			for ( int i = 0; i < cargo.Count; i++ ) {
				if ( cargo[i] != null ) {
					result.Add(new InvItemPair(cargo[i], new InventoryPosition(InventoryLocation.Cargo, i)));
				}
			}

			for ( int i = 0; i < permanents_.Count; i++ ) {
				if ( permanents_[i] != null ) {
					result.Add(new InvItemPair(permanents_[i], new InventoryPosition(InventoryLocation.Permanent, i)));
				}
			}
		}

		/// <summary>
		/// Copies item references, not the items themselves, and carries over the accumulated
		/// counts before rebuilding the providers. Locks and event subscribers start fresh in the
		/// copy.
		/// </summary>
		public StandardInventory Clone() {
			var result = new StandardInventory(accountId, characterId, CargoCapacity, Owner);
			for ( int i = 0; i < cargo.Count; i++ ) {
				result.cargo[i] = cargo[i];
			}
			result.equipped.AddRange(equipped);
			result.permanents_.AddRange(permanents_);
            result._accumulatedItems.AddRange(_accumulatedItems);
            result.RebuildUpgradesFromAccumulatedItems();
			return result;
		}

		/// <summary>
		/// Clears before copying, so nothing from this inventory's earlier contents remains. Cargo
		/// takes the source's length, and items are shared by reference with the source.
		/// </summary>
		public void CloneFrom(StandardInventory inv) {
			equipped.Clear();
			permanents_.Clear();
            _accumulatedItems.Clear();

			cargo.ResizeTo(inv.cargo.Count);
			for ( int i = 0; i < inv.cargo.Count; i++ ) {
				cargo[i] = inv.cargo[i];
			}

			equipped.AddRange(inv.equipped);
			permanents_.AddRange(inv.permanents_);
            _accumulatedItems.AddRange(inv._accumulatedItems);
            RebuildUpgradesFromAccumulatedItems();
		}

		/// <summary>
		/// Compares cargo and permanents in order, and the counts and main equipment structurally;
		/// ids, owner and locks play no part.
		/// </summary>
		public override bool Equals(object other) {
			var invOther = other as StandardInventory;
			if ( invOther == null ) {
				return false;
			}
            return this.cargo.IsSequenceEqual(invOther.cargo) &&
                   this.permanents_.IsSequenceEqual(invOther.permanents_) &&
                   this._accumulatedItems.IsStructurallyEqual(invOther._accumulatedItems) &&
                   this.equipped.IsStructurallyEqual(invOther.equipped);
		}

		/// <summary>
		/// Combines the hash codes of the four collection objects with the usual 23/31 scheme.
		/// </summary>
		public override int GetHashCode() {
			var hash = 23;
			hash = hash*31 + cargo.GetHashCode();
			hash = hash*31 + permanents_.GetHashCode();
			hash = hash*31 + _accumulatedItems.GetHashCode();
			hash = hash*31 + equipped.GetHashCode();
			return hash;
		}

		/// <summary>
		/// Sorts a copy, then writes it back over the same number of cells, so capacity is
		/// unchanged. Tier puts higher tiers first and gives empty cells -2. Type orders by
		/// ascending slot value and gives empty cells 1000. List.Sort is unstable, so equal keys
		/// may change order.
		/// </summary>
		public void Sort(InventorySortType sortType) {
			var copy = new List<InventoryItem>(cargo);
			if ( sortType == InventorySortType.Tier ) {
				copy.Sort( (InventoryItem a, InventoryItem b) => {
					int tierA = -2;
					int tierB = -2;
					if ( a != null ) { tierA = a.GetTier(); }
					if ( b != null ) { tierB = b.GetTier(); }
					return tierB.CompareTo(tierA);
				});
			}

			if ( sortType == InventorySortType.Type ) {
				copy.Sort( (InventoryItem a, InventoryItem b) => {
					int tierA = 1000;
					int tierB = 1000;
					if ( a != null ) { tierA = (int)a.slot; }
					if ( b != null ) { tierB = (int)b.slot; }
					return tierA.CompareTo(tierB);
				});
			}

			// After Clear the list is empty, so ResizeTo restores the original length before the
			// cells are refilled by index.
			cargo.Clear();
			cargo.ResizeTo(copy.Count);
			for ( int i = 0; i < copy.Count; i++ ) {
				cargo[i] = copy[i];
			}
		}

		/// <summary>
		/// Shows only the four main equipment slots and the occupied cargo cells; the hash in the
		/// header comes from GetHashCode.
		/// </summary>
		public override string ToString() {
			StringBuilder builder = new StringBuilder(string.Format("StdInv( {0} {1} {2}\n", equipped.Count, CargoUsedCount, GetHashCode() ));
			builder.AppendFormat("Armor: {0}\n" , equipped.GetDefault(EquipmentSlot.Armor, null));
			builder.AppendFormat("Gun: {0}\n"   , equipped.GetDefault(EquipmentSlot.MainGun, null));
			builder.AppendFormat("Cloud: {0}\n" , equipped.GetDefault(EquipmentSlot.SecondaryAttack, null));
			builder.AppendFormat("Eng: {0}\n"   , equipped.GetDefault(EquipmentSlot.Engine, null));
			builder.AppendFormat("Cargo:\n");
			for ( int i = 0; i < this.CargoCapacity; i++ ) {
				if ( cargo[i] != null ) {
					builder.AppendFormat("  {0}: {1}\n", i, cargo[i]);
				}
			}
			builder.Append(")");
			return builder.ToString();
		}

        /// <summary>
        /// A smaller value is logged and ignored unless the flag is set. With the flag set, the
        /// loop count is negative and capacity still stays the same, so cargo never shrinks here.
        /// Example: raising 10 to 14 appends 4 null cells.
        /// </summary>
        public void IncreaseCargoCapacity(int newCapacity, bool ignoreErrorsTooSmallErrors = false) {
            if (!ignoreErrorsTooSmallErrors && newCapacity < CargoCapacity) {
                Jot.Error("Invalid new capacity", newCapacity, "for account", this.accountId, "and char", this.characterId);
                return;
            }
            if (newCapacity == CargoCapacity) {
                return; // no-op
            }

            var oldCap = this.CargoCapacity;
            for (int i=0; i < (newCapacity - oldCap); ++i) {
                cargo.Add(null);
            }
        }

        /// <summary>
        /// Example: two copies in cargo, one equipped and an accumulated count of 3 give 6.
        /// </summary>
        public int CountItemDefId(string itemDefId) {
            var toReturn = 0;
            foreach(var item in cargo) {
                if (item == null) continue;
                if (item.defId == itemDefId) ++toReturn;
            }
            foreach(var item in permanents_) {
                if (item == null) continue;
                if (item.defId == itemDefId) ++toReturn;
            }
            foreach(var item in equipped.Values) {
                if (item == null) continue;
                if (item.defId == itemDefId) ++toReturn;
            }
            {
                int accumulatedCount = 0;
                if (_accumulatedItems.TryGetValue(itemDefId, out accumulatedCount)) {
                    toReturn += accumulatedCount;
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Returns false for any exception that Get throws, and true for Invalid positions, because
        /// Get returns null for them instead of throwing.
        /// </summary>
        public bool CanGetPosition(InventoryPosition pos) {
            try {
                Get(pos);
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Definitions that were never accumulated give 0.
        /// </summary>
        public int GetAccumulatedItemCount(string itemDefId) {
            int currentCount = 0;
            if (_accumulatedItems.TryGetValue(itemDefId, out currentCount)) {
                return currentCount;
            }
            return 0;
        }
	}
}
