/*
 * Tracks spawned inventory items by id, with their spawn time, lifetime and intended recipient, so
 * a peer's later claim on an item can be checked. SpawnItem fills a pooled record, DespawnItem
 * returns records to the pool, and CanPlayerSeeThisItem answers from the live map.
 */
using System.Collections.Generic;
using Copper;
using VeldeNia.Common;

	public class AuditItemTracker
	{
		private class ItemData
		{
			public InventoryItem Item;
			public float SpawnTime;
			public float Lifetime;
			public bool ForAnyone;
			public PeerId ForThisPeer;
			
		}

		private ObjectPool<ItemData> pool = new ObjectPool<ItemData>(()=>new ItemData());

		private Dictionary<InventoryId, ItemData> itemMap = new Dictionary<InventoryId, ItemData>();
		private const float LIFETIME_ADD = 1f;

		public AuditItemTracker()
		{
			
		}

		/// <summary>
		/// Each id must be tracked, because the indexer throws KeyNotFoundException for an unknown
		/// one.
		/// </summary>
		public void DespawnItem( List<InventoryItem> items, float time )
		{
			foreach (var item in items)
			{
				var data = itemMap[item.id];
				pool.Put( data );
				itemMap.Remove( item.id );
			}
		}

		public void SpawnItem( UnityEngine.Vector3 pos, InventoryItem item, bool forAnyone, PeerId recipient, float lifeTime, float time )
		{
			var data = pool.Get();
			data.Item = item;
			data.SpawnTime = time;
			data.Lifetime = lifeTime;
			data.ForAnyone = forAnyone;
			data.ForThisPeer = recipient;

			itemMap[item.id] = data;
		}

		public bool CanPlayerSeeThisItem( InventoryItem item, PeerId peer, float time )
		{
			ItemData data = null;
			if (itemMap.TryGetValue( item.id, out data ))
			{
				// This allows one second of grace past the lifetime: an item spawned at 10 with
				// lifetime 5 is still visible at time 16 and dead just after it.
				if ((data.SpawnTime + data.Lifetime + LIFETIME_ADD) < time)
				{
					Jot.Warn( "AuditItemTracker", "item", item, "was already dead, cant see");
					return false;
				}

				if (!data.ForAnyone && data.ForThisPeer != peer)
				{
					Jot.Warn( "AuditItemTracker","item", item, "was not for the peer" );
					return false;
				}

				return true;
			}
			Jot.Warn( "AuditItemTracker","item", item, "does not exist" );
			return false;
		}
	}
