/*
 * A pickup entity carries health, energy or regular items; it drifts after spawning, expires after
 * a lifetime and can be collected by player-team units. GenerateEntOptions writes the spawn data
 * and ApplyEntOptions reads it back. ApplyEntOptions then fills drawnItems through SetDrawnItems,
 * which sets Appearance and MaxTier, renders the icon and re-registers tags. Trigger contacts pass
 * through TryToBeCollectedBy and _TryToBeCollectedBy to collectToken, which reports the pickups.
 * Collect mode then steers the bag toward the collector until its shortened lifetime ends. On the
 * server, CheckLifetime records the items as moved to the void and flags the bag for killing once
 * its age passes its lifetime.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using Copper;
using Lidgren.Network;
using VeldeNia.Common;
using PathologicalGames;
using TMPro;

public class LootBagScript : Entity
{
	/// <summary>
	/// Speed that drift decays from; set at Init and raised by wall bounces.
	/// </summary>
	public float initialSpeed;
	/// <summary>
	/// Seconds of drift taken from global config; after this the drift speed is zero.
	/// </summary>
	float driftTime;
	/// <summary>
	/// Seconds the bag lives, read from the entity options and cut short on collection.
	/// </summary>
	float _lifetime;

	/// <summary>
	/// Unit the bag flies toward after collection; while it is set, further collection attempts are
	/// ignored.
	/// </summary>
	UnitScript collecting;

	/// <summary>
	/// SyncPosVel accepts network position and velocity only while this is false.
	/// </summary>
	bool wasInitialized = false;

	public List<InventoryItem> drawnItems;
	public string itemArt;
	public ItemIcon itemIcon;
	/// <summary>
	/// Highest tier among the drawn items; left as it was when SetDrawnItems gets an empty list.
	/// </summary>
	public int MaxTier = 0;

	public enum AppearanceEnum
	{
		HEALTH,
		ENERGY,
		ITEM
	}
	
	public AppearanceEnum Appearance;

	/// <summary>
	/// True when the bag is limited to one peer and that peer is not the local one;
	/// RenderAppearance then draws nothing.
	/// </summary>
	private bool IsInvisible
	{
		get { return clientOnly != null && clientOnly != gameBase.EntHand.Peer.Id; }
	}

	#region Entity methods

	protected override void OnSpawned()
	{
		base.OnSpawned();

		initialSpeed = 0;
		_lifetime = 0;
		collecting = null;
		drawnItems = null;

		wasInitialized = false;
	}

	protected override void Init(EntityParams initParams)
	{
		base.Init(initParams);
		descriptor.minUpdateInterval = 1000f;

		establishScale(0.87f);

		// Drift starts from whatever velocity the entity has when Init runs.
		initialSpeed = currentVelocity.magnitude;
		driftTime = SBConfig.Instance.GetGlobalConfig().lootbagDriftTime;
		
		gameObject.layer = StaticLayers.GetLayer(GameLayer.HitHuman, bucket);
		
		wasInitialized = true;
	}

	/// <summary>
	/// A regular item becomes collectible only after one second of age, while health and energy
	/// bags are collectible at once; LateUpdate blinks the icon until then.
	/// </summary>
	public bool _IsCollectible
	{
		get
		{
			if (_age > 1.0f)
				return true;

			if (Appearance == AppearanceEnum.HEALTH || Appearance == AppearanceEnum.ENERGY)
				return true;

			return false;
		}
	}


	public void collectToken(UnitScript collector)
	{
		if (collector.team != Team.playerTeam)
		{
			return;
		}
		PickupItems(collector);
		EnterCollectMode(collector);
	}

	public void SetDrawnItems(List<InventoryItem> setDrawn)
	{
		// Tags come from drawnItems, so the bag leaves the tag index before the list changes and
		// rejoins after it, keeping the index in step with HasTag and GetTags.
		RemoveSelfFromTagIndex();
		drawnItems = setDrawn;
		
		if (drawnItems.Count > 0)
			MaxTier = drawnItems.Max(item => item.GetTier());
		
		// Appearance follows the last item in the list; e.g. a health item followed by a regular
		// item shows as ITEM.
		foreach (InventoryItem item in drawnItems)
		{
			if (item.slot == EquipmentSlot.Health)
				Appearance = AppearanceEnum.HEALTH;
			else if (item.slot == EquipmentSlot.Energy)
				Appearance = AppearanceEnum.ENERGY;
			else Appearance = AppearanceEnum.ITEM;
		}
		
		RenderAppearance();
		
		AddSelfToTagIndex();
	}

	public void Refresh()
	{
		if (itemIcon != null)
			itemIcon.Refresh();
	}

	/// <summary>
	/// Shared by all bags, so the inventory-full popup appears at most once every two seconds.
	/// </summary>
	static float s_lastTimeInvFullFXPlayed = 0.0f;
	
	public void RenderAppearance()
	{
		if (!DoesShowArt())
			return;

		if (IsInvisible)
		{
			return;
		}

		// Old art is removed before the empty-list return, so an empty bag is left with no
		// composite art.
		DespawnCompositeArt();

		if (drawnItems == null || drawnItems.Count <= 0)
		{
			return;
		}

		// Every case shows the first item; ITEM also plays the "newItem" instant effect on this
		// entity.
		switch (Appearance)
		{
			case AppearanceEnum.ITEM:
				itemIcon.SetItem(drawnItems[0], true);
				itemIcon.SetRotation(Quaternion.identity);
				
				short newItemEffect = SBConfig.Instance.instantEffects.byName.GetDefault("newItem").ID;
				
				var fxRequest = new InstantEffectRequest()
				{
					shortID = shortId,
					fxID = newItemEffect,
					offset = Vector3.zero,
					scale = 1.0f,
				};
				GameClient.Instance.ClientInstantEffect(fxRequest);
				
				break;
			case AppearanceEnum.HEALTH:
				itemIcon.SetItem(drawnItems[0], true);
				itemIcon.SetRotation(Quaternion.identity);

				
				break;
			case AppearanceEnum.ENERGY:
				itemIcon.SetItem(drawnItems[0], true);
				itemIcon.SetRotation(Quaternion.identity);
				
				break;
		}
	}

	protected void PickupItems(UnitScript collectorUnit)
	{
		if (drawnItems == null)
		{
			return;
		}

		// Local peer id used as the key in the server add-item request and the pickup report.
		var key = gameBase.LocalPeer.Id;
		var collectedPos = transform.position;
		
		GameClient.Instance.TriggerClientEvent("pickup_lootbag", collectedPos, collectorUnit.shortId);
		
		// Health and energy go through GameClient's pickup calls; any other item sends a reliable
		// add-inventory request to the server, and every item is reported once.
		foreach (InventoryItem item in drawnItems)
		{
			if (item.slot == EquipmentSlot.Health)
			{
				GameClient.Instance.pickupHealth(collectorUnit.gameObject, item.amount, transform.position);
				GameClient.Instance.TriggerClientEvent("pickup_health", collectedPos, collectorUnit.shortId);
			}
			else if (item.slot == EquipmentSlot.Energy)
			{
				GameClient.Instance.pickupEnergy(collectorUnit.gameObject, item.amount, transform.position);

				GameClient.Instance.TriggerClientEvent("pickup_energy", collectedPos, collectorUnit.shortId);
			}
			else
			{
				// The panel always shows the first item, even when the loop is on a later one.
				var shownItem = drawnItems[0];

				// Runs after 0.03 s; the sound and panel only run when the notifications setting
				// is off, and the panel is skipped if it already shows this bag.
				PlayerHud.Instance.Delay(0.03f, () => {
					if (!SBConfig.Instance.GetGlobalConfig().showNotifications) {
						InventoryDisplay.PlayPickupSFFor(shownItem);
						
						bool alreadyShowing = PlayerHud.Instance.IsShowingItemPanelFor(this);
						if (!alreadyShowing)  {
							PlayerHud.Instance.ShowItemPanel(shownItem, this, 7.0f);
						}
					}

				});

				GameClient.Instance.TriggerClientEvent("pickup_item", collectedPos, collectorUnit.shortId);
				gameBase.ClientPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestAddInventoryItem(key, item.id, transform.position, shortId));

			}
			
			GameClient.Instance.ReportItemPickup(key, item, transform.position, shortId);
		}
	}

	/// <summary>
	/// Write order must match ApplyEntOptions: lifetime float, defId, id string, soulbound flag,
	/// then variable-length uses; the buffer size is estimated from the two string lengths.
	/// </summary>
	public static NetBuffer GenerateEntOptions(InventoryItem item, float lifetime)
	{
		var buffer = Copper.NetBufferCopperSerializer.Pool.Get(2 + item.defId.Length + item.id.ToString().Length + 4);
		buffer.Write(lifetime);
		buffer.Write(item.defId);
		buffer.Write(item.id.ToString());
		buffer.Write(item.soulboundInstance);
		buffer.WriteVariableInt32(item.uses);
		
		return buffer;
	}

	public override void ApplyEntOptions()
	{
		if (_entOptions == null)
		{
			Jot.Error("Null entOptions in LootBagScript");
			return;
		}
		List<InventoryItem> items = new List<InventoryItem>();
		// Rewinds so reading starts from the beginning even if the buffer was read before.
		_entOptions.Position = 0;
		
		this._lifetime = _entOptions.ReadFloat();

		// Reads exactly one item, matching the one item GenerateEntOptions writes.
		const int count = 1;
		for (var i = 0; i < count; ++i)
		{
			var defId = _entOptions.ReadString();
			var idString = _entOptions.ReadString();
			var soulbound = _entOptions.ReadBoolean();
			var uses = _entOptions.ReadVariableInt32();
			var config = GameBase.GetItem(defId);
			
			// An unknown defId is logged and skipped; SetDrawnItems still runs with an empty list,
			// so no art appears.
			if (config == null)
			{
				Jot.Error("No ItemConfig found for defId", defId);
				continue;
			}
			
			var item = new InventoryItem(InventoryId.Create(idString), config);
			item.uses = uses;
			item.soulboundInstance = soulbound;
			items.Add(item);
		}
		SetDrawnItems(items);
		// the server keeps what of the bag is still there to be picked up
		if (gameBase.IsServer)
		{
			// The server gets its own list holding the same item objects.
			GameServer.Instance.SetLootBagItemsStillAvailable(shortId, new List<InventoryItem>(items));
		}
	}

	protected override void authoritativeUpdateProgress(float elapsed)
	{
		CheckLifetime();
	}

	public override void SubmissiveFixedUpdate(float elapsed)
	{
		base.SubmissiveFixedUpdate(elapsed);

			// Drifts here with the same formula as the authoritative path, then updates the shrink
			// effect.
			driftPleasingly(elapsed);	

		FXForAge();
	}

	void CheckLifetime()
	{
		// Only logs; the lifetime check still goes on.
		if (!gameBase.IsServer && gameBase.IsClient && !GameClient.Instance.IsConnectedToServer())
		{
			ErrorTrackingIntegration.LogError("updated lootbag after disconnect", this.ToString());
		}

		FXForAge();

		// Expiry is handled only on the server and only once, since isDeathRequested blocks
		// repeats.
		if (_age > _lifetime && !isDeathRequested && gameBase.IsServer)
		{
			string transID = Utils.GenerateRandomId();

			
			// Every item is recorded as moving from World to Void under one transaction id.
			for(int i = 0; i < drawnItems.Count; i++)
			{
				InventoryItem item = drawnItems[i];
				GameServer.scribing.TrackMoveItem(transID, 
				item,
					transform.position,
					null,
					PhantasmBinding.MoveItemVenue.World,
					null, Inventory.InventoryPosition.Invalid, null,
					null, PhantasmBinding.MoveItemVenue.Void, null, Inventory.InventoryPosition.Invalid, null);
			}
			
			GameServer.Instance.flagUnitForKilling(this, new KillInfo(KillReason.LootBagTimeout, currentPos));
		}
	}
	
	public void FXForAge()
	{		
		if (!DoesShowArt())
			return;
		// The icon shrinks over the last 7 seconds from full scale down to 0.4; e.g. 3.5 s left
		// gives t = 0.5 and scale 0.7.
		float ageRemaining = _lifetime - _age;
		float shrinkTime = 7.0f;
		
		if (ageRemaining < shrinkTime)
		{
			var t = Mathf.Clamp01(ageRemaining / shrinkTime);
			itemIcon.HolderTrf.localScale = Vector3.one * (0.4f + (0.6f * t));
		}
	}

	public override string ToString()
	{
		var part1 = Appearance + " LootBag ";
		// -1 marks a null list, kept apart from an empty one.
		int drawnItemsCount = drawnItems != null ? drawnItems.Count : -1;
		string part2 = drawnItemsCount > 0 ? drawnItems[0] != null ? drawnItems[0].id.ToString() : "NULL" : "EMPTY";
		string part3;
		
		switch (drawnItemsCount)
		{
			case -1: part3 = "NOT SET"; break;
			case 0: part3 = "EMPTY"; break;
			case 1: part3 = part2; break;
			default: part3 = drawnItemsCount + " items, first: " + part2; break;
		}
		
		var part4 = " " + this._age + "/" + this._lifetime + "s";
		return part1 + part3 + part4;
	}

	protected override void authoritativeUpdatePosition(float elapsed)
	{
		if (collecting == null)
		{
			driftPleasingly(elapsed);
		}
		else
		{
			// Velocity is chosen so the bag reaches the collector's predicted position just as its
			// lifetime runs out; e.g. 2 units away with 0.5 s left gives 4 units/s. At zero time
			// left it stops instead of dividing by zero.
			float lifetimeRemaining = _lifetime - _age;

			if (lifetimeRemaining <= 0.0f)
			{
				currentVelocity = Vector2.zero;
			}
			else
			{
				var position = collecting.PredictedPosition(lifetimeRemaining);
				currentVelocity = (position - transform.position) / lifetimeRemaining;
			}

			transform.Translate(currentVelocity * elapsed, Space.World);
		}
		
	}

	void driftPleasingly(float elapsed)
	{
		// Speed falls off quadratically; e.g. at half of driftTime it is (1 − 0.5)² = 0.25 of
		// initialSpeed, and zero after driftTime.
		float mul =  _age > driftTime ? 0f : (initialSpeed * Mathf.Clamp(Mathf.Pow(1f - (_age / driftTime), 2f), 0f, 1f));
		currentVelocity = currentVelocity.normalized * mul;
		transform.Translate(currentVelocity * elapsed, Space.World);
	}

	public override void SyncPosVel(Vector3 position, Vector2 velocity)
	{
		// After Init the bag ignores network sync and moves by itself.
		if (!wasInitialized)
		{
			currentPos = position;
			currentVelocity = velocity;
		}
	}

	protected override void encodeFields(FieldUpdate fields)
	{
		fields.ApplyPosition(transform.position);
		fields.ApplyVelocity(currentVelocity);
	}

	void OnTriggerEnter2D(Collider2D entering)
	{
		// Walls bounce the bag, and initialSpeed rises to the bounced speed so drift goes on from
		// it.
		if (entering.tag == "Wall")
		{
			Ricochet(entering);
			initialSpeed = Mathf.Max(initialSpeed, currentVelocity.magnitude);
		}
		else
			TryToBeCollectedBy(entering);
	}

	void OnTriggerStay2D(Collider2D staying)
	{
	}

	void TryToBeCollectedBy(Collider2D other)
	{
		// Proceeds only on the side authoritative for this collision, and only while the bag is
		// not already being collected.
		if (other.gameObject == null || !isCollisionAuthoritativeWithMoveAuthoritative(other))
		{
			return;
		}

		if (collecting != null)
		{
			return;
		}

		UnitScript unitScript = GetUnitScriptFromCollider(other);
		_TryToBeCollectedBy(unitScript);
		
	}

	public void _TryToBeCollectedBy(UnitScript unitScript)
	{
		if (unitScript == null)
			return;
			
		// A peer-limited bag can only be taken by the unit whose playerAuthority matches.
		if (clientOnly != null && clientOnly != unitScript.playerAuthority)
		{
			return;
		}

		if (!_IsCollectible)
		{
			return;
		}

		{
			// A local player with no free cargo space cannot take a regular item: it plays a
			// sound, shows a warning and may show a throttled popup; health and energy bags are
			// not blocked.
			if (unitScript.isLocalPlayerPlane && Appearance == AppearanceEnum.ITEM && GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.stdInv.CargoFreeSpace == 0)
			{
				Audio.PlaySoundAndForget("Out of steam");
				PlayerHud.Instance.invFullWarning.Trigger(false);
							
				if (Time.time > s_lastTimeInvFullFXPlayed + 2.0f)
				{
					var pool = PoolManager.Pools["PFX"];
					var popupPrefab = pool.prefabs["InventoryFull"];
					var instance = pool.Spawn(popupPrefab, transform.position, Camera.main.transform.rotation);
					var textComponent = instance.GetComponent<TextMeshPro>();
					textComponent.text = TextMachine.ReplaceInputActions(TextMachine.GetUI("inventory_full_overlay"));
					s_lastTimeInvFullFXPlayed = Time.time;
				}
				
				return;
			}
			
			collectToken(unitScript);
		}
	}

	protected void EnterCollectMode(UnitScript collector)
	{
		if (collecting == null)
		{
			collecting = collector;

			GameClient.Instance.RequestKillUnit(this, new KillInfo(KillReason.LootBagCollected));

			// Lifetime ends one network update period from now; authoritativeUpdatePosition flies
			// the bag to the collector within that time.
			_lifetime = _age + NETWORK_UPDATE_PERIOD;
		
			itemIcon.Kill();
			DespawnCompositeArt();
		}
	}
	
	public override void Kill(KillInfo killInfo)
	{
		// Bags that show no art skip the visual teardown; the scale reset undoes the FXForAge
		// shrink.
		if (!DoesShowArt())
			return;
		
		itemIcon.HolderTrf.localScale = Vector3.one;
		itemIcon.Kill();
		
		DespawnCompositeArt();
		
		ExplicitParticlesHolder fizzle = AllParticlesHolder.Instance.GetClone("bulletFizzle");
		fizzle.OnEnable(transform, _currentScale);
	}

	void LateUpdate()
	{
		if (itemIcon != null)
		{
			if (!_IsCollectible)
			{
				// sin(time × 10π) repeats every 0.2 s, so the icon is hidden for half of each 0.2
				// s.
				itemIcon.SetVisible(Mathf.Sin(Time.time * Mathf.PI * 10f) < 0);
			}
			else
			{
				itemIcon.SetVisible(true);
			}
		}
	}

	
    /// <summary>
    /// Tags are "item" plus each defId in lowercase; the tag itself is not lowercased, so only a
    /// lowercase tag can match a defId.
    /// </summary>
    public override bool HasTag(string tag)
    {
        return base.HasTag(tag)
            || tag == "item" || (drawnItems != null && drawnItems.Any(it => it.defId.ToLower() == tag));
    }

    public override void GetTags(List<string> tags)
    {
        base.GetTags(tags);
        tags.Add("item");
        if (drawnItems != null)
        {
            foreach (var item in drawnItems)
                tags.Add(item.defId.ToLower());
        }
    }

    /// <summary>
    /// True when any drawn item satisfies the given item's IsMatch.
    /// </summary>
    public bool HasMatch(Item item)
    {
        return drawnItems != null && drawnItems.Any(it => item.IsMatch(it));
    }
	#endregion
}
