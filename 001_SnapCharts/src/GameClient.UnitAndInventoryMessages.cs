/*
 * Handles the client side of server messages about units, bullets, player progress, inventory and
 * debug settings. Most handlers fetch the local player's record through GetLocalPlayerRecord and
 * change its player data or inventory. When the change affects the active plane, they call
 * SyncCurrentPlane, which refreshes pilot skills, cached stat mods and the HUD score and
 * inventory. Item additions are also sent back to the server as an audit action. The
 * cachedBestItems map, keyed by unit, remembers the best item seen per equipment slot;
 * InitBestItems seeds it from the equipped gear, and ShowUpgradeFXIfBest reads and updates it.
 * Visual effects are spawned from the "PFX" pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.CodeDom.Compiler;

using UnityEngine;
using TMPro;
using DarkConfig;
using Rewired;
using Lidgren.Network;
using PathologicalGames;
using Copper;


using VeldeNia;
using Backend;
using VeldeNia.Common;

using CodeStage.AntiCheat.ObscuredTypes;

#pragma warning disable 108
#pragma warning disable 114
#pragma warning disable 219
#pragma warning disable 414

public partial class GameClient : GameBase
{
  [Message] //for effects from players
  public void ClientCloudEffect( UnitScript.CloudType cloudType, float physicalDamage, EffectType elementType, float elementalDamage, int shortId, Vector3 position, float bufftime )
  {
    // Effects for an entity still under its client-side timeout are dropped entirely, before any
    // damage is shown.
    if( IsEntityOnEffectTimeOut( shortId ) )
      return;

    // nu is null when the unit is not known locally; only the poison case reads it, and that case
    // checks for null first.
    NetworkUnitRecord nu = EntHand._knownUnits.GetDefault( shortId );
    SpawnPool pool = PoolManager.Pools[ "PFX" ];

    Transform tr = null;
    float? timeout = null;
    bool doesParent = false;
    // The externalshielded case and unknown cloud types leave tr null, so they return at the null
    // check without starting a timeout or spawning anything.
    switch ( cloudType )
    {
      case UnitScript.CloudType.poison:
        tr = pool.prefabs[ "poisonHit" ];
        if ( nu != null )
        {
          UnitScript unit = nu.entity as UnitScript;
          if( unit != null )
          {
            // Poison damage is shown on the affected unit itself, using its current velocity. The
            // element type is recorded in tookEffectDamageThisFrame for the rest of this frame.
            unit.ShowDamageTaken( unit, physicalDamage, elementType, elementalDamage, unit.currentVelocity, false, position, false );
            unit.tookEffectDamageThisFrame = elementType;
          }
        }
        doesParent = false;
        break;
      case UnitScript.CloudType.externalshielded:
        break;
      case UnitScript.CloudType.heal:
        tr = pool.prefabs[ "healHit" ];
        break;
      case UnitScript.CloudType.damageboost:
        tr = pool.prefabs[ "damageHit" ];
        break;
      default:
        break;
    }
    if ( tr == null )
      return;
    //client side timeout for effect. set this so it doesn't try to despawn an effect that isn't spawned (cuz of my hastily-thrown together pooling scripts)
    SetEntityOnEffectTimeout( shortId, CLOUD_EFFECT_TIMEOUT );
    // The effect spawns at the position sent in the message, with no rotation.
    var instance = pool.Spawn( tr, position, Quaternion.identity );
    if ( timeout != null )
      PoolManager.Pools[ "PFX" ].Despawn( instance, timeout.Value );
    if ( doesParent && nu != null && nu.entity != null )
    {
      instance.parent = nu.entity.transform;
    }
  }

  /// <summary>
  /// Unlike its neighbours this is not marked as a message, so it is called directly with an
  /// already resolved kill.
  /// </summary>
  public void ClientKillUnit( int shortId, KillInfo killInfo, float time )
  {
    AssertClient();
    // Any spawn still queued for this id is dropped before the kill is queued.
    EntHand.CancelQueuedSpawnUnit( shortId );

    Entity unit = EntHand._lookupUnitNoRequest( shortId );
    // If the unit is not known locally, every event below fires at the origin.
    Vector3 pos = unit == null ? Vector3.zero : unit.transform.position;
    // The mission-complete banner shows only when the dead unit is the local player's guidance
    // target and the local player is within 60 units of it. For example, at 45 units it shows and
    // at 75 it does not.
    if ( unit != null && unit.shortId == localPlayerGuidanceTargetId && localPlayerGuidanceTargetId != null && UnitScript.localPlayerUnitScript != null )
    {
      float distance = Vector3.Distance( UnitScript.localPlayerUnitScript.transform.position, pos );
      if ( distance < 60 )
      {
        PlayerHud.Instance.ShowMissionComplete( unit, unit.templateName );
        TriggerClientEvent( "show_mission_complete", pos, shortId );

      }
    }
    if ( unit != null && UnitScript.localPlayerUnitScript != null )
    {
      // The ally and enemy tests are separate, so each one can fire its own event. The generic
      // unit_killed event after them fires even when the unit is unknown.
      bool allied = unit.team.isAlly( UnitScript.localPlayerUnitScript.team );
      bool enemy = unit.team.isEnemy( UnitScript.localPlayerUnitScript.team );
      if ( allied )
        TriggerClientEvent( "unit_killed_ally", pos, shortId );
      if ( enemy )
        TriggerClientEvent( "unit_killed_enemy", pos, shortId );
    }
    TriggerClientEvent( "unit_killed", pos, shortId );
    // The unit is not removed here; the entity handler removes it when it processes the queued
    // kill at the given time.
    EntHand.QueueKillUnit( shortId, null, killInfo, time );
  }

  [Message]
  public void ClientKillBullet( BulletId bulletId, KillInfo killInfo, float time, MessageInfo info )
  {
    AssertClient();
    // Kill messages from any peer other than the server this client is connected to are logged and
    // ignored.
    if ( info.SenderId != LocalPeer.ServerId )
    {
      Jot.Warn( "Bullet kill message coming from a different server: ", bulletId, killInfo, info.SenderId, LocalPeer.ServerId );
      return;
    }
    EntHand.QueueKillBullet( bulletId, killInfo, time, info.SenderId );
  }

  [Message]
  public void ClientShowDamage( KillInfo killInfo, float time )
  {
    AssertClient();
    // The spark effect is delayed by 0.1 seconds and placed at the kill's position and rotation.
    this.Delay( 0.1f, () =>
      {
        AllParticlesHolder.Instance.DoInstant( "spark", killInfo.pos, Utils.QuaternionFromRotation( killInfo.rotation ), 1f );
      } );
    return;
  }

  [Message]
  public void ClientSetClientMapInfo( ClientMapInfo clientMapInfo )
  {
    // The map info is always stored, but client events are loaded only when the event manager
    // exists and the global config enables them.
    this.clientMapInfo = clientMapInfo;
    if ( clientEventManager != null && SBConfig.Instance.GetGlobalConfig().doesUseClientEvents )
    {
      clientEventManager.Set( clientMapInfo.clientEvents, clientMapInfo.persistentOnceKeys );
    }
  }

  [Message]
  public void ClientSetPlaneRecord( PlaneRecord plane )
  {
    var record = GetLocalPlayerRecord();
    // The plane record is stored under its own characterId. The live unit is resynced only when
    // that character is the one the local unit is flying.
    record.playerData.SetPlaneRecord( plane.characterId, plane );
    if ( UnitScript.localPlayerUnitScript != null && UnitScript.localPlayerUnitScript.playerCharacterId == plane.characterId )
    {
      SyncCurrentPlane();
      UnitScript.localPlayerUnitScript.SyncHealth( 1 );
      UnitScript.localPlayerUnitScript.SyncEnergy( 1 );
      InputManager.Instance.UpdateFocusRelatedControlMaps();
    }
  }

  /// <summary>
  /// Pilot skills are refreshed before the current-plane check, so they update even when no plane
  /// is active. Stat mods are wiped before the inventory sync so the sync does not reuse old
  /// values.
  /// </summary>
  public void SyncCurrentPlane()
  {
    PlayerRecord record = GetLocalPlayerRecord();
    if ( record == null )
      return;

    Pilot pilot = record.GetPilot();
    if ( pilot != null )
      pilot.RefreshSkills();

    var plane = record.currentPlaneRecord;
    if ( plane == null )
      return;

    PlayerScript ps = record.entity as PlayerScript;
    if ( ps != null )
    {
      ps.WipeCachedStatMods();
      ps.SyncInventory();
    }

    PlayerHud.Instance.SyncScore( plane.XP, plane.level );
    PlayerHud.Instance.SyncInventory( plane.stdInv );
  }

  [Message]
  public void ClientUpdatePlayer( string planeCharacterId, int planeXp, int planeLevel, int pilotXp, int pilotLevel,
                                 List<string> unlocks, bool fromPersistence, Dictionary<string, int> currencies )
  {
    PlayerDir pdir = PlayerDir;

    // A server instance receiving this message returns early.
    if ( !IsClient ) // server skip
      return;

    PlayerRecord record = pdir.GetPlayerRecord( LocalPeer.Id );
    // Pilot XP and level are applied before the plane id check, so the pilot still updates when
    // the plane id is empty or unknown.
    record.pilotXp = pilotXp;
    record.SetPilotLevelDirectly( pilotLevel );

    if ( String.IsNullOrEmpty( planeCharacterId ) )
      return;

    PlaneRecord plane = record.playerData.GetPlaneRecord( planeCharacterId );
    if ( plane == null )
      return;

    // The old unlock list is kept so ShowLevelUpFX can tell which unlocks are new after the field
    // is replaced.
    List<string> oldunlocks = record.playerData.unlocks;
    if ( unlocks != null )
      record.playerData.unlocks = unlocks;
    if ( currencies != null )
    {
      // Currencies are copied into the existing obscured dictionary instead of replacing it, and
      // listeners are told through update_currency.
      ObscuredDictionaryPlus.AssignDictionary( currencies, record.playerData.currencies );
      Messenger.Broadcast( "update_currency" );
    }

    plane.XP = planeXp;
    // Both flags compare against the old level, so they must be read before plane.level is
    // overwritten. From level 3 to 4 both are true (effects and tracking); from 4 to 3 only
    // leveledUp is true (remote data refresh); from 3 to 3 the XP-only branch runs.
    bool withinPlaneLevelUpBoundaries = plane.level < planeLevel;
    bool leveledUp = plane.level != planeLevel;
    plane.level = planeLevel;

    ReportPlaneLevel( planeLevel );

    // Updates for a character that is not active only change stored data; no HUD, effects or
    // tracking.
    if ( record.activeCharacterId == planeCharacterId )
    {
      if ( leveledUp )
      {
        SyncCurrentPlane();

        // After any level change, items are refreshed and the open item panel is closed, because
        // the plane's stats have been resynced.
        TriggerItemRefresh();
        PlayerHud.Instance.CloseItemPanel( null );
        if ( withinPlaneLevelUpBoundaries )
        {
          string playerClass = null;
          float? x = null, z = null;
          string species = null;
          UnitScript unit = record.entity as UnitScript;
          if ( unit != null )
          {
            playerClass = unit.playerClass.id;
            x = unit.transform.position.x;
            z = unit.transform.position.y;
            species = unit.currentSubterritoryName;
          }

          if ( clientEventManager != null )
            clientEventManager.Trigger( "levelup", unit != null ? unit.transform.position : Vector3.zero, unit != null ? unit.shortId : 0 );

          GameServer.scribing.TrackClientPlaneLevelUp( record.accountId, planeCharacterId, playerClass, planeLevel, x, z, species );
          // Level-up effects need both a unit to spawn on and a new unlock list to compare with.
          if ( unit != null && unlocks != null )
            ShowLevelUpFX( unit, oldunlocks, unlocks );
        } else // reset xp bar
        {
          remotePlayerCache.RefreshPlayerData( record.accountId );
        }

      } else // level isn't changing, but xp is
      {
        // XP-only path: the HUD score is updated with the persistence flag, and stat mods are
        // wiped so they are recomputed.
        PlayerHud.Instance.SyncScore( planeXp, planeLevel, fromPersistence );
        UnitScript unit = record.entity as UnitScript;
        if ( unit != null )
          unit.WipeCachedStatMods();
      }
    }
  }

  void ShowLevelUpFX( UnitScript us, List<string> oldUnlocks, List<string> newUnlocks )
  {
    // The newly unlocked classes found while spawning the effects are passed to the HUD
    // notification.
    List<PlayerClassConfig> newlyUnlockedClasses = ShowUnlockFXs( us, oldUnlocks, newUnlocks );
    PlayerHud.Instance.ShowLevelUpNotification( newUnlocks, newlyUnlockedClasses );
  }

	List<PlayerClassConfig> ShowUnlockFXs( UnitScript us, List<string> oldUnlocks, List<string> newUnlocks )
	{
    var configs = SBConfig.Instance.GetPlayerClassConfigs();
		var newlyUnlockedClasses = new List<PlayerClassConfig>();
		foreach ( var pair in configs )
		{
			var config = pair.Value;
			string itemId = config.unlockItemId;
			// A class counts as newly unlocked only when its unlock item is in the new list and
			// not in the old one. With old {a} and new {a, b}, the class tied to b gets an effect
			// and the class tied to a does not.
			if ( newUnlocks.Contains( itemId ) && !oldUnlocks.Contains( itemId ) )
			{
				ShowUnlockFX( us, config );
				newlyUnlockedClasses.Add( config );
			}
		}
		return newlyUnlockedClasses;
	}

  void ShowUnlockFX( UnitScript us, PlayerClassConfig classConfig )
  {
    Transform tr = PoolManager.Pools[ "PFX" ].prefabs[ "newClassUnlocked" ];
    // The effect spawns 0.75 units along z from the unit and is set up with the unlocked class's
    // config.
    Transform instance = PoolManager.Pools[ "PFX" ].Spawn( tr, us.transform.position + new Vector3( 0, 0, 0.75f ), Quaternion.identity );
    instance.GetComponent<NewClassUnlockScript>().Init( classConfig );
  }

  [Message]
  public void ClientPostFightDetails( short templateHash, int shortId, Vector2 location, float dmgPct, float dmgThreshold, int xp )
  {
    UnitConfig archetype = SBConfig.Instance.GetUnitConfig( templateHash );
    float duration = globals.postFightDetailsDuration;
    // The global duration applies unless the unit template sets its own.
    if ( archetype != null && archetype.postFightDetailsDuration != null )
      duration = (float)archetype.postFightDetailsDuration;

    // The kill counts as looted when the damage share meets the threshold. With dmgPct 0.3 and
    // threshold 0.25, the loot text shows 30 and the XP; with dmgPct 0.2, the no-loot text shows
    // the threshold as 25.
    bool looted = dmgPct >= dmgThreshold;
    string text = String.Empty;
    if ( looted )
    {
      text = String.Format( TextMachine.GetUI("post_battle_loot"), dmgPct * 100, xp );
    }
    else
    {
      text = String.Format( TextMachine.GetUI("post_battle_noloot"), dmgThreshold * 100, xp );
    }

    Vector2 eventPosition = location + globals.postFightDetailsOffset;
    SpawnPool pool = PoolManager.Pools[ "ClientOnly" ];
    Transform tr = pool.prefabs[ "LoreTextClientPostFightDetails" ];

    // The text spawns at the fight location and then moves to a free spot near the offset
    // position, using the configured distances and 10 as the last argument.
    LoreText instance = pool.Spawn( tr, location, Quaternion.identity ).GetComponent<LoreText>();
    Vector3 optimalPosition = ClientEventManager.FindNearbyFreePosition( eventPosition, globals.postFightDetailsDistanceFromLocation, globals.postFightDetailsDistanceFromWall, 10 );
    instance.transform.position = optimalPosition;
    instance.SetupText( text );
    // If the duration is zero or negative, no despawn is scheduled.
    if ( duration > 0 )
      instance.DespawnAfterVisibleDuration( duration );
  }

  [Message]
  public void ClientNoRoomForPickup()
  {
    PlayerHud.Instance.OnNoRoomForPickup();
  }

  [Message]
  public void ClientConsumedItemOnPickup( InventoryItem item )
  {
    PlayerRecord record = GetLocalPlayerRecord();
    var actions = item.actions;
    // Actions run only when the item has actions and a local entity exists; the consumed
    // notification fires in every case.
    if ( actions != null && record != null && record.entity )
    {
      for ( int i = 0; i < actions.Count; ++i )
      {
        // Each action runs on the local unit with the item's slot and zero for the other two
        // arguments.
        actions[ i ].Perform( record.entity as UnitScript, item.slot, 0, 0 );
      }
    }
    InventoryNotificationManager.Instance.Notify( InventoryNotificationType.Consumed, item );
  }

  [Message]
  public void ClientInvAdd( string characterId, InventoryItem item, Inventory.InventoryPosition pos, Vector3 pickedupAtPos, int auditId )
  {
    Jot.Msg( JotCategory.inv, "ClientInvAdd", item, pickedupAtPos );
    PlayerRecord record = GetLocalPlayerRecord();
    // The character id picks which inventory receives the item; it need not be the active
    // character.
    Tup<Inventory.StandardInventory, IStorableCharacter> invInfo = record.playerData.GetInvAndStorableCharacter( characterId );
    Inventory.StandardInventory inv = invInfo.Item1;
    try
    {
      // Adding the item and sending the audit share one try block. If the add throws, the error is
      // logged, no audit is sent and the HUD steps below are skipped.
      inv.Add( item, pos );
      // The audit returns the server's audit id with the local fixed time and the estimated server
      // game time.
      LocalPeer.SendToServer( ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAuditInvAction( auditId, Time.fixedTime, EntHand.GetServerGameTime(), new ALInvAction()
      {
        InvAction = ALInvAction.InvActionEnum.Add,
        InvACharID = characterId,
        ItemA = item,
        InvPosA = pos,
        clientTime = Time.fixedTime
      } ) );
    }
    catch ( Exception e )
    {
      Jot.Error( e );
      return;
    }

    // Items added to a character that is not active are stored but cause no HUD or plane updates.
    if ( characterId != record.activeCharacterId )
      return;

    // The plane sync waits 0.016 seconds, about one frame at 60 Hz, rather than running at once.
    this.Delay( 0.016f, () => { SyncCurrentPlane(); } );

    // A zero pickup position means there is no world position to animate from, so the cargo-to-HUD
    // animation is skipped.
    if ( pickedupAtPos != Vector3.zero )
      PlayerHud.Instance.AnimateCargoToHud( item, pos, pickedupAtPos );

    HandleNewItemPickup( record, inv, item, pos );
  }

  void HandleNewItemPickup( PlayerRecord record, Inventory.StandardInventory inv, InventoryItem item, Inventory.InventoryPosition pos )
  {
    // Builds that do not render skip all pickup feedback.
    if( GlobalConfig.doesRender == false )
      return;

    PlayerHud.Instance.OnItemPickup( inv, item, pos );

    bool equipped = false;

    if ( item.slot.IsEquippable() )
    {
      UnitScript us = record.entity as UnitScript;
      if ( us.AllowsItem( item ) )
      {
        int cmp = inv.CompareToEquipped( item );
        // A positive comparison with the equipped item leads to auto-equip or upgrade effects. The
        // sound below is chosen by the sign of the result: positive, zero or negative.
        if ( cmp > 0 )
        {
          // With auto-equip on, the upgrade effect always plays and the item is equipped. With it
          // off, the effect plays only if the item beats the cached best for that slot.
          if( Preferences.AutoEquip )
          {
            Jot.Out( "Auto equipping better item", item );
            ShowUpgradeFX( item, us );
            TryEquippingItem( inv, pos, item, us );
            equipped = true;
          } else
            ShowUpgradeFXIfBest( item, us );
        }
        if( cmp > 0 )
          Audio.PlaySoundAndForget( "Pickup Higher Tier" );
        else if( cmp == 0 )
          Audio.PlaySoundAndForget( "Pickup Current Tier" );
        else // cmp < 0 obv
          Audio.PlaySoundAndForget( "Pickup Lower Tier" );
      }
    }

    // Auto-equipped items get no collected notification. For other items, the notification
    // compares against the item equipped in the same slot, or nothing if none is equipped.
    if ( !equipped && SBConfig.Instance.GetGlobalConfig().showNotifications )
    {
      InventoryItem compareTo = null;
      if ( item.slot.IsEquippable() && !inv.Equipped.TryGetValue( item.slot, out compareTo ) )
        compareTo = null;
      
      InventoryNotificationManager.Instance.Notify( InventoryNotificationType.Collected, item, compareTo );
    }

  }

  // Init dictionary with values from current setup.
  // Needed to not think everything is better.
  void InitBestItems()
  {
    PlayerRecord playerRecord = Instance.GetLocalPlayerRecord();
    if ( playerRecord == null )
      return;
    UnitScript us = playerRecord.entity as UnitScript;
    Inventory.StandardInventory ourInventory = playerRecord.currentPlaneRecord.stdInv;
    if ( us == null || ourInventory == null )
      return;

    Dictionary<EquipmentSlot, InventoryItem> dict;
    // The unit's existing slot map is reused if there is one. Each equippable slot is overwritten
    // with the equipped item, and slots with nothing equipped keep their old value and are logged.
    if( !cachedBestItems.TryGetValue( us, out dict ) )
    {
      dict = new Dictionary<EquipmentSlot, InventoryItem>( SBAComparer.EquipmentSlot );
      cachedBestItems[ us ] = dict;
    }

    InventoryItem it;
    foreach ( EquipmentSlot slot in Enum.GetValues( typeof( EquipmentSlot ) ) )
    {
      if ( !slot.IsEquippable() )
        continue;
      if ( ourInventory.Equipped.TryGetValue( slot, out it ) )
        dict[ slot ] = it;
      else
        Jot.Error( "Missing item for slot", slot );
    }
  }

  void ShowUpgradeFXIfBest( InventoryItem item, UnitScript us )
  {
    InventoryItem best = null;

    // If the unit has no cache yet, an empty map is created, so the first item checked for each
    // slot always counts as best.
    Dictionary<EquipmentSlot, InventoryItem> currentBest;
    if ( cachedBestItems.TryGetValue( us, out currentBest ) )
    {
      if ( !currentBest.TryGetValue( item.slot, out best ) )
        best = null;
    }
    else
    {
      currentBest = new Dictionary<EquipmentSlot, InventoryItem>( SBAComparer.EquipmentSlot );
      cachedBestItems[ us ] = currentBest;
    }

    // The tier must be strictly higher. With a cached tier 3, a tier 4 item plays the effect and
    // becomes the new best; another tier 3 item does nothing.
    if ( best == null || item.GetTier() > best.GetTier() )
    {
      ShowUpgradeFX( item, us );
      currentBest[ item.slot ] = item;
    }
  }

  void ShowUpgradeFX( InventoryItem item, UnitScript us )
  {
    // The global config can turn off all upgrade effects. Only the four slots below have one; any
    // other slot shows nothing.
    if ( !SBConfig.Instance.GetGlobalConfig().doesShowUpgradeFX )
      return;

    if ( item.slot == EquipmentSlot.MainGun )
    {
      Transform tr = PoolManager.Pools[ "PFX" ].prefabs[ "itemUpgradeGun" ];
      PoolManager.Pools[ "PFX" ].Spawn( tr, us.transform.position + new Vector3( 0, 0, 0.75f ), Quaternion.identity );
    }
    else if ( item.slot == EquipmentSlot.SecondaryAttack )
    {
      Transform tr = PoolManager.Pools[ "PFX" ].prefabs[ "itemUpgradeSecondary" ];
      PoolManager.Pools[ "PFX" ].Spawn( tr, us.transform.position + new Vector3( 0, 0, 0.75f ), Quaternion.identity );
    }
    else if ( item.slot == EquipmentSlot.Engine )
    {
      Transform tr = PoolManager.Pools[ "PFX" ].prefabs[ "itemUpgradeEngine" ];
      PoolManager.Pools[ "PFX" ].Spawn( tr, us.transform.position + new Vector3( 0, 0, 0.75f ), Quaternion.identity );
    }
    else if ( item.slot == EquipmentSlot.Armor )
    {
      Transform tr = PoolManager.Pools[ "PFX" ].prefabs[ "itemUpgradeArmor" ];
      PoolManager.Pools[ "PFX" ].Spawn( tr, us.transform.position + new Vector3( 0, 0, 0.75f ), Quaternion.identity );
    }
  }

  [Message]
  public void ClientRemoveInventoryItem( string characterId, Inventory.InventoryPosition itemPos )
  {
    PlayerRecord record = GetLocalPlayerRecord();
    // Removal is ignored when the local player has no current plane.
    if ( record.currentPlaneRecord == null )
      return;

    PlayerData pd = record.playerData;
    Inventory.StandardInventory inv = pd.GetInvAndStorableCharacter( characterId ).Item1;
    if ( inv == null )
      return;

    // After removal the plane and items are resynced, even when the character is not the active
    // one.
    inv.Remove( itemPos );

    Jot.Msg( JotCategory.inv, "ClientRemoveInventoryItem", itemPos, inv );

    SyncCurrentPlane();
    Instance.TriggerItemRefresh();
  }

  [Message]
  public void ClientUpdateInventoryItem( string characterId, InventoryItem item )
  {
    PlayerRecord record = GetLocalPlayerRecord();
    if ( record.currentPlaneRecord == null )
      return;

    PlayerData pd = record.playerData;
    Inventory.StandardInventory inv = pd.GetInvAndStorableCharacter( characterId ).Item1;
    if ( inv == null )
      return;

    // Updates for items that cannot be found in the inventory are ignored.
    Inventory.InventoryPosition itemPos = inv.Find( item );
    if ( !itemPos.IsValid )
      return;

    // gross but fast
    inv.Remove( itemPos, false, true );
    // The item goes back at the position it was found at, so it keeps its slot. Only the HUD entry
    // is refreshed; the plane is not resynced.
    inv.Add( item, itemPos );

    Jot.Msg( JotCategory.inv, "ClientUpdateInventoryItem", item, inv );

    PlayerHud.Instance.UpdateItemInInventory( item );
  }

  public PlayerRecord GetLocalPlayerRecord()
  {
    // Returns null until a local peer exists.
    if ( LocalPeer != null )
      return PlayerDir.GetPlayerRecord( LocalPeer.Id );
    else
      return null;
  }

  public IEnumerable<GameObject> GetPlayerUnits()
  {
    // One entry per player record, taken from its unit field, with no filtering of missing units.
    return PlayerDir.AllPlayerRecords.Values.Select( p => p.unit );
  }

  [Message]
  public void ClientSetDebugSetting( int enumIndex, bool truth )
  {
    // The raw index is cast straight to DebugSetting and stored on the shared GameServer instance
    // as an obscured bool.
    GameServer.Instance.debugSettings[((GameServer.DebugSetting)enumIndex)] = (CodeStage.AntiCheat.ObscuredTypes.ObscuredBool) truth;
    Utils.Log( "DebugSetting " + (GameServer.DebugSetting)enumIndex + " is now set to " + truth );
  }

  [Message]
  public void ClientSetFloatPlayerDebugSetting( int enumIndex, float floatVal )
  {
    // Player-specific settings are always stored under the local peer's id.
    LocalSetPlayerDebugSetting( LocalPeer.Id, enumIndex, floatVal );
  }

  [Message]
  public void ClientSetStringPlayerDebugSetting( int enumIndex, string stringVal )
  {
    LocalSetPlayerDebugSetting( LocalPeer.Id, enumIndex, stringVal );
  }

  public void LocalSetPlayerDebugSetting( Copper.PeerId playerId, int enumIndex, float floatVal )
  {
    // The player's settings map is created on first use with the debug-setting comparer; a later
    // value for the same setting replaces the earlier one.
    if ( !GameServer.Instance.floatPlayerDebugSettings.ContainsKey( playerId ) )
      GameServer.Instance.floatPlayerDebugSettings[ playerId ] = new Dictionary<GameServer.DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat>( new GameServer.DebugSettingComparer() );
    GameServer.Instance.floatPlayerDebugSettings[ playerId ][ ( GameServer.DebugSetting )enumIndex ] = ( CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat ) floatVal;
    Utils.Log( "Player DebugSetting " + ( GameServer.DebugSetting )enumIndex + " is now set to " + floatVal + " for playerId " + playerId + "." );
  }

  public void LocalSetPlayerDebugSetting( Copper.PeerId playerId, int enumIndex, string stringVal )
  {
    if ( !GameServer.Instance.stringPlayerDebugSettings.ContainsKey( playerId ) )
      GameServer.Instance.stringPlayerDebugSettings[ playerId ] = new Dictionary<GameServer.DebugSetting, CodeStage.AntiCheat.ObscuredTypes.ObscuredString>( new GameServer.DebugSettingComparer() );
    GameServer.Instance.stringPlayerDebugSettings[ playerId ][ ( GameServer.DebugSetting )enumIndex ] = ( CodeStage.AntiCheat.ObscuredTypes.ObscuredString ) stringVal;
    Utils.Log( "Player DebugSetting " + ( GameServer.DebugSetting )enumIndex + " is now set to " + stringVal + " for playerId " + playerId + "." );
  }

  [Copper.Message]
  public void ClientClearPlayerDebugSetting( GameServer.DebugSetting setting, Copper.PeerId pid )
  {
    // A cleared setting is removed from both the string and float maps. Players with no entries in
    // a map are skipped.
    if ( GameServer.Instance.stringPlayerDebugSettings.ContainsKey( pid ) )
      GameServer.Instance.stringPlayerDebugSettings[ pid ].Remove( setting );
    if ( GameServer.Instance.floatPlayerDebugSettings.ContainsKey( pid ) )
      GameServer.Instance.floatPlayerDebugSettings[ pid ].Remove( setting );
    Utils.Log( "Player DebugSetting " + setting + " is now clear for playerId " + pid + "." );
  }

  public void pickupHealth( GameObject playerUnit, int amount, Vector3 position, bool healBurning = true )
  {
    UnitScript pu = playerUnit.GetComponent<UnitScript>();
    // An authoritative unit heals itself (clearing burning first by default) and animates the HUD
    // if it exists. Otherwise the pickup is reported through IncrementPlayerStats, with the amount
    // as health and zero energy.
    if ( pu.isAuthoritative() )
    {
      if( healBurning )
      {
        pu.HealBurning();
      }
      pu.healDamage(amount);

      if(PlayerHud.Instance != null)
        PlayerHud.Instance.AnimateStatFromWorld( position, EquipmentSlot.Health );
    }
    else
    {
      IncrementPlayerStats( PlayerDir.GetPeerId( playerUnit ), pu.shortId, amount, 0, position, false );
    }
  }

  public void pickupEnergy( GameObject playerUnit, int amount, Vector3 position )
  {
    float flAmount = (float) amount;
    UnitScript pu = playerUnit.GetComponent<UnitScript>();
    // Same split as pickupHealth: the amount, converted to float, recharges energy locally or is
    // reported as energy with zero health.
    if ( pu.isAuthoritative() )
    {
      pu.rechargeEnergy( flAmount );

      if(PlayerHud.Instance != null)
        PlayerHud.Instance.AnimateStatFromWorld( position, EquipmentSlot.Energy );
    }
    else
    {
      IncrementPlayerStats( PlayerDir.GetPeerId( playerUnit ), pu.shortId, 0, flAmount, position, false );
    }
  }
}
