/*
 * Turns typed arguments into network buffers ready to send, with one static method per message
 * kind. Each method asks the shared pool for a NetBuffer and passes a byte count. That count adds
 * fixed widths to the sizes reported for variable fields, either by the string extension or by a
 * per-type serializer. The method then writes a two-byte UInt16 message id and the fields in
 * parameter order. It wraps the buffer in a PackedMessage that carries the same id and a readable
 * name. No state is kept between calls, and the write order is the wire layout, so a receiver must
 * read the same types in the same order after the id.
 */
using System;
using System.Collections.Generic;
using Copper;
using Lidgren.Network;
using Inventory;
using UnityEngine;

public partial class GeneratedDispatcher : CopperDispatcher
{
	/// <summary>
	/// The fixed size of 14 is the id (2) plus the double (8) plus the int (4), so changing a
	/// parameter's type means changing that number too.
	/// </summary>
	public static PackedMessage Pack_RequestDelta(double clientNetTime, int clientCounter)
	{
		NetBuffer buffer = CopperDispatcher.s_pool.Get(14);
		// The id is written first so a receiver can pick a handler before reading any field, and
		// the UInt16 cast holds it to exactly two bytes.
		buffer.Write((UInt16)1);
		buffer.Write(clientNetTime);
		buffer.Write(clientCounter);

		// The MsgId here must equal the UInt16 written at the head of the buffer, and every method
		// in this class keeps the two identical. Name is only a label and is not written to the
		// buffer.
		PackedMessage result = new PackedMessage{ MsgId = 1, Name = "RequestDelta", Buffer = buffer };
		return result;
	}

	/// <summary>
	/// The 18 bytes are the id 2, the double 8, the int 4 and the float 4. The time goes out as a
	/// double here but the remote game time as a 4-byte float, so the reader must not swap the
	/// widths.
	/// </summary>
	public static PackedMessage Pack_ReplyDelta(double ctime, int ccounter, float remote_game_time)
	{
		NetBuffer buffer = CopperDispatcher.s_pool.Get(18);
		buffer.Write((UInt16)2);
		buffer.Write(ctime);
		buffer.Write(ccounter);
		buffer.Write(remote_game_time);

		PackedMessage result = new PackedMessage{ MsgId = 2, Name = "ReplyDelta", Buffer = buffer };
		return result;
	}

	/// <summary>
	/// A message with no fields still carries its two-byte id, so the request is exactly 2 bytes
	/// and the id alone is the payload.
	/// </summary>
	public static PackedMessage Pack_ResyncSender()
	{
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2);
		buffer.Write((UInt16)3);

		PackedMessage result = new PackedMessage{ MsgId = 3, Name = "ResyncSender", Buffer = buffer };
		return result;
	}

	/// <summary>
	/// The size adds the PlaneRecord serializer's GetSize to the 2-byte id, and the same serializer
	/// then writes the record, so the estimate and the written bytes come from one source.
	/// </summary>
	public static PackedMessage Pack_ClientAddPlane(PlaneRecord plane)
	{
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_PlaneRecordSerial.GetSize(ref plane));
		buffer.Write((UInt16)55110);
		s_PlaneRecordSerial.Write(buffer, ref plane);

		// Pack_ClientSetPlaneRecord writes the same PlaneRecord layout under id 44246, so only the
		// id tells the two messages apart.
		PackedMessage result = new PackedMessage{ MsgId = 55110, Name = "ClientAddPlane", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientDeathSummaryInformation(Int32 planeXp, Int32 planeLevel, string planeClassName, Int32 pilotLevelBefore, Int32 pilotLevelAfter, Int32 pilotXpDelta, Int32 pilotXpTotal)
	{
		// The leading 10 is the id plus planeXp and planeLevel (2 + 4 + 4). The string's encoded
		// size comes next, and the trailing four 4s cover the Int32 fields written after the
		// string.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(10 + StringCopperSerializerExtensions.GetCopperSerializedSize(planeClassName) + 4 + 4 + 4 + 4);
		buffer.Write((UInt16)43727);
		buffer.Write(planeXp);
		buffer.Write(planeLevel);
		// The string sits between fixed-width fields, so the offset of every later field depends
		// on its encoded length.
		buffer.Write(planeClassName);
		buffer.Write(pilotLevelBefore);
		buffer.Write(pilotLevelAfter);
		buffer.Write(pilotXpDelta);
		buffer.Write(pilotXpTotal);

		PackedMessage result = new PackedMessage{ MsgId = 43727, Name = "ClientDeathSummaryInformation", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientPortalResult(Int32 portalShortId, Boolean result)
	{
		// The 7 bytes are the id 2, the Int32 4, and one byte budgeted for the Boolean.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(7);
		buffer.Write((UInt16)59188);
		buffer.Write(portalShortId);
		buffer.Write(result);

		// The local is called pmessage because result is already the name of the Boolean
		// parameter.
		PackedMessage pmessage = new PackedMessage{ MsgId = 59188, Name = "ClientPortalResult", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientSwitchToServer(Copper.RegisteredHost server)
	{
		// The RegisteredHost is both sized and written by its serializer, and nothing follows it
		// in the buffer.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_Copper_RegisteredHostSerial.GetSize(ref server));
		buffer.Write((UInt16)48573);
		s_Copper_RegisteredHostSerial.Write(buffer, ref server);

		PackedMessage result = new PackedMessage{ MsgId = 48573, Name = "ClientSwitchToServer", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_IncrementPlayerStats(Copper.PeerId playerId, Int32 unitShortId, Single health, Single energy, Vector3 position, Boolean capHealthEffect)
	{
		// The size sums, in write order, the id, the PeerId serializer's size, three 4-byte fields
		// (unitShortId, health, energy), the Vector3 serializer's size and 1 byte for
		// capHealthEffect.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_Copper_PeerIdSerial.GetSize(ref playerId) + 4 + 4 + 4 + s_UnityEngine_Vector3Serial.GetSize(ref position) + 1);
		buffer.Write((UInt16)879);
		s_Copper_PeerIdSerial.Write(buffer, ref playerId);
		buffer.Write(unitShortId);
		buffer.Write(health);
		buffer.Write(energy);
		s_UnityEngine_Vector3Serial.Write(buffer, ref position);
		buffer.Write(capHealthEffect);

		PackedMessage result = new PackedMessage{ MsgId = 879, Name = "IncrementPlayerStats", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientWipePilot()
	{
		// This is an id-only message of 2 bytes, so the id is the only thing a receiver can use to
		// recognise it.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2);
		buffer.Write((UInt16)4870);

		PackedMessage result = new PackedMessage{ MsgId = 4870, Name = "ClientWipePilot", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientWipePlaneProgress()
	{
		// It has the same 2-byte shape as Pack_ClientWipePilot and differs only in its id.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2);
		buffer.Write((UInt16)8951);

		PackedMessage pmessage = new PackedMessage{ MsgId = 8951, Name = "ClientWipePlaneProgress", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientCloudEffect(UnitScript.CloudType cloudType, Single physicalDamage, EffectType elementType, Single elementalDamage, Int32 shortId, Vector3 position, Single bufftime)
	{
		// The 16 fixed bytes are the id 2, cloudType 1, physicalDamage 4, elementType 1,
		// elementalDamage 4 and shortId 4. The Vector3 size and a final 4 for bufftime are added
		// separately.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(16 + s_UnityEngine_Vector3Serial.GetSize(ref position) + 4 );
		buffer.Write((UInt16)32571);
		// Each enum goes out as one byte, so only values from 0 to 255 come through this cast
		// unchanged.
		buffer.Write((byte)cloudType);

		buffer.Write(physicalDamage);
		buffer.Write((byte)elementType);
		buffer.Write(elementalDamage);
		buffer.Write(shortId);
		s_UnityEngine_Vector3Serial.Write(buffer, ref position);
		buffer.Write(bufftime);

		PackedMessage result = new PackedMessage{ MsgId = 32571, Name = "ClientCloudEffect", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientKillBullet(BulletId bulletId, KillInfo killInfo, Single time)
	{
		// BulletId and KillInfo each use their own serializer for both sizing and writing, and
		// time trails them as a 4-byte Single.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_BulletIdSerial.GetSize(ref bulletId) + s_KillInfoSerial.GetSize(ref killInfo) + 4);
		buffer.Write((UInt16)8267);
		s_BulletIdSerial.Write(buffer, ref bulletId);
		s_KillInfoSerial.Write(buffer, ref killInfo);
		buffer.Write(time);

		PackedMessage result = new PackedMessage{ MsgId = 8267, Name = "ClientKillBullet", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientShowDamage(KillInfo killInfo, Single time)
	{
		// This has the same KillInfo-plus-Single body as Pack_ClientKillBullet, but without the
		// BulletId in front.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_KillInfoSerial.GetSize(ref killInfo) + 4);
		buffer.Write((UInt16)29463);
		s_KillInfoSerial.Write(buffer, ref killInfo);
		buffer.Write(time);

		PackedMessage result = new PackedMessage{ MsgId = 29463, Name = "ClientShowDamage", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientSetClientMapInfo(ClientMapInfo clientMapInfo)
	{
		// The message is the id followed by whatever the ClientMapInfo serializer measures and
		// writes.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_ClientMapInfoSerial.GetSize(ref clientMapInfo));
		buffer.Write((UInt16)23208);
		s_ClientMapInfoSerial.Write(buffer, ref clientMapInfo);

		PackedMessage result = new PackedMessage{ MsgId = 23208, Name = "ClientSetClientMapInfo", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientSetPlaneRecord(PlaneRecord plane)
	{
		// The body is identical to Pack_ClientAddPlane, and only the id (44246 instead of 55110)
		// distinguishes the two.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_PlaneRecordSerial.GetSize(ref plane));
		buffer.Write((UInt16)44246);
		s_PlaneRecordSerial.Write(buffer, ref plane);

		PackedMessage result = new PackedMessage{ MsgId = 44246, Name = "ClientSetPlaneRecord", Buffer = buffer };
		return result;
	}

	public static PackedMessage Pack_ClientUpdatePlayer(String planeCharacterId, Int32 planeXp, Int32 planeLevel, Int32 pilotXp, Int32 pilotLevel, List<string> unlocks, Boolean fromPersistence, Dictionary<string, int> currencies)
	{
		// The size is the id, the string, four Int32 fields, the List<string> serializer's size, 1
		// byte for fromPersistence and the Dictionary<string,int> serializer's size. The list and
		// dictionary are measured here and written below through the same references, so their
		// contents must not change in between.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + StringCopperSerializerExtensions.GetCopperSerializedSize(planeCharacterId) + 4 + 4 + 4 + 4 + s_System_Collections_Generic_List_string_Serial.GetSize(ref unlocks) + 1 + s_System_Collections_Generic_Dictionary_string_int_Serial.GetSize(ref currencies));
		buffer.Write((UInt16)61589);
		buffer.Write(planeCharacterId);
		buffer.Write(planeXp);
		buffer.Write(planeLevel);
		buffer.Write(pilotXp);
		buffer.Write(pilotLevel);
		// The unlocks list uses the same serializer as Pack_ClientUpdatePlayerDataUnlocks, so both
		// messages encode unlocks identically.
		s_System_Collections_Generic_List_string_Serial.Write(buffer, ref unlocks);
		buffer.Write(fromPersistence);
		s_System_Collections_Generic_Dictionary_string_int_Serial.Write(buffer, ref currencies);

		PackedMessage pmessage = new PackedMessage{ MsgId = 61589, Name = "ClientUpdatePlayer", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientPostFightDetails(Int16 templateHash, Int32 shortId, Vector2 location, Single dmgPct, Single dmgThreshold, Int32 xp)
	{
		// The 8 fixed leading bytes are the id 2, the Int16 templateHash 2 and the Int32 shortId
		// 4. The Vector2 size and three 4-byte fields (dmgPct, dmgThreshold, xp) follow.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(8 + s_UnityEngine_Vector2Serial.GetSize(ref location) + 4 + 4 + 4);
		buffer.Write((UInt16)61590);
		// templateHash is an Int16, so it takes 2 bytes on the wire, not 4.
		buffer.Write(templateHash);
		buffer.Write(shortId);
		s_UnityEngine_Vector2Serial.Write(buffer, ref location);
		buffer.Write(dmgPct);
		buffer.Write(dmgThreshold);
		buffer.Write(xp);

		PackedMessage pmessage = new PackedMessage{ MsgId = 61590, Name = "ClientPostFightDetails", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientNoRoomForPickup()
	{
		// This is another id-only 2-byte notice.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2);
		buffer.Write((UInt16)22110);

		PackedMessage pmessage = new PackedMessage{ MsgId = 22110, Name = "ClientNoRoomForPickup", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientConsumedItemOnPickup(InventoryItem item)
	{
		// The id sits next to that of Pack_ClientNoRoomForPickup, but this message carries a full
		// InventoryItem payload sized by its serializer.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_InventoryItemSerial.GetSize(ref item));
		buffer.Write((UInt16)22111);
		s_InventoryItemSerial.Write(buffer, ref item);

		PackedMessage pmessage = new PackedMessage{ MsgId = 22111, Name = "ClientConsumedItemOnPickup", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientInvAdd(string characterId, InventoryItem item, InventoryPosition pos, Vector3 pickedupAtPos, int auditId)
	{
		// The layout is the id, the characterId string, the InventoryItem, the InventoryPosition,
		// the Vector3 pickedupAtPos and a trailing 4-byte auditId. Each variable part is sized by
		// the same helper or serializer that writes it.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + StringCopperSerializerExtensions.GetCopperSerializedSize(characterId) + s_InventoryItemSerial.GetSize(ref item) + s_Inventory_InventoryPositionSerial.GetSize(ref pos) + s_UnityEngine_Vector3Serial.GetSize(ref pickedupAtPos) + 4);
		buffer.Write((UInt16)34491);
		buffer.Write(characterId);
		s_InventoryItemSerial.Write(buffer, ref item);
		s_Inventory_InventoryPositionSerial.Write(buffer, ref pos);
		s_UnityEngine_Vector3Serial.Write(buffer, ref pickedupAtPos);
		buffer.Write(auditId);

		PackedMessage pmessage = new PackedMessage{ MsgId = 34491, Name = "ClientInvAdd", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientUpdateInventoryItem(string characterId, InventoryItem item)
	{
		// This message and Pack_ClientRemoveInventoryItem both lead with characterId as a string.
		// The update sends the whole item, while the remove sends only its InventoryPosition.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + StringCopperSerializerExtensions.GetCopperSerializedSize(characterId) + s_InventoryItemSerial.GetSize(ref item));
		buffer.Write((UInt16)37467);
		buffer.Write(characterId);
		s_InventoryItemSerial.Write(buffer, ref item);

		PackedMessage pmessage = new PackedMessage{ MsgId = 37467, Name = "ClientUpdateInventoryItem", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientRemoveInventoryItem(string characterId, InventoryPosition itemPos)
	{
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + StringCopperSerializerExtensions.GetCopperSerializedSize(characterId) + s_Inventory_InventoryPositionSerial.GetSize(ref itemPos));
		buffer.Write((UInt16)37468);
		buffer.Write(characterId);
		s_Inventory_InventoryPositionSerial.Write(buffer, ref itemPos);

		PackedMessage pmessage = new PackedMessage{ MsgId = 37468, Name = "ClientRemoveInventoryItem", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientSetDebugSetting(Int32 enumIndex, Boolean truth)
	{
		// The 7 bytes are the id 2, enumIndex 4 and 1 byte for truth. The index goes out as a full
		// Int32 here, whereas Pack_ClientClearPlayerDebugSetting sends its setting as one byte.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(7);
		buffer.Write((UInt16)3732);
		buffer.Write(enumIndex);
		buffer.Write(truth);

		PackedMessage pmessage = new PackedMessage{ MsgId = 3732, Name = "ClientSetDebugSetting", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientSetFloatPlayerDebugSetting(Int32 enumIndex, Single floatVal)
	{
		// The 10 bytes are the id 2, the Int32 index 4 and the Single value 4.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(10);
		buffer.Write((UInt16)27395);
		buffer.Write(enumIndex);
		buffer.Write(floatVal);

		PackedMessage pmessage = new PackedMessage{ MsgId = 27395, Name = "ClientSetFloatPlayerDebugSetting", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientSetStringPlayerDebugSetting(Int32 enumIndex, String stringVal)
	{
		// The 6 is the id 2 plus enumIndex 4, and the string's encoded size is added on top.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + StringCopperSerializerExtensions.GetCopperSerializedSize(stringVal));
		buffer.Write((UInt16)58246);
		buffer.Write(enumIndex);
		buffer.Write(stringVal);

		PackedMessage pmessage = new PackedMessage{ MsgId = 58246, Name = "ClientSetStringPlayerDebugSetting", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientClearPlayerDebugSetting(GameServer.DebugSetting setting, Copper.PeerId pid)
	{
		// The 3 is the id 2 plus 1 byte for the DebugSetting enum cast, and the PeerId
		// serializer's size is added after it.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(3 + s_Copper_PeerIdSerial.GetSize(ref pid));
		buffer.Write((UInt16)6848);
		buffer.Write((byte)setting);
		s_Copper_PeerIdSerial.Write(buffer, ref pid);

		PackedMessage pmessage = new PackedMessage{ MsgId = 6848, Name = "ClientClearPlayerDebugSetting", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientWelcomeMessage(string terrainName, Single terrainCellSize, Single terrainWorldRadius, Int32 wallsPerCell, ServerRole serverRole, string procId, string procName, string scenario, Int32 clientHostSpace, PlayerData playerData, string worldId, Int32 bossesInitial, Int32 bossesRemaining)
	{
		// The size adds, in write order, the id 2, terrainName, 4 each for terrainCellSize,
		// terrainWorldRadius and wallsPerCell, and 1 for serverRole. Then come the strings procId,
		// procName and scenario, 4 for clientHostSpace, the PlayerData serializer's size, worldId,
		// and 4 each for bossesInitial and bossesRemaining.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + StringCopperSerializerExtensions.GetCopperSerializedSize(terrainName) + 4 + 4 + 4 + 1 + StringCopperSerializerExtensions.GetCopperSerializedSize(procId) + StringCopperSerializerExtensions.GetCopperSerializedSize(procName) + StringCopperSerializerExtensions.GetCopperSerializedSize(scenario) + 4 + s_PlayerDataSerial.GetSize(ref playerData) + StringCopperSerializerExtensions.GetCopperSerializedSize(worldId) + 4 + 4);
		buffer.Write((UInt16)48913);
		buffer.Write(terrainName);
		buffer.Write(terrainCellSize);
		buffer.Write(terrainWorldRadius);
		buffer.Write(wallsPerCell);
		// serverRole is cast to a byte to match the 1 budgeted in the size. Strings come both
		// before and after it, so every later offset is variable.
		buffer.Write((byte)serverRole);
		buffer.Write(procId);
		buffer.Write(procName);
		buffer.Write(scenario);
		buffer.Write(clientHostSpace);
		s_PlayerDataSerial.Write(buffer, ref playerData);
		buffer.Write(worldId);
		buffer.Write(bossesInitial);
		buffer.Write(bossesRemaining);

		PackedMessage pmessage = new PackedMessage{ MsgId = 48913, Name = "ClientWelcomeMessage", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientUpdatePlayerDataSlots(Int32 numHangarSlots, Int32 numAdditionalStorageSlots, Int32 numAdditionalInventorySlots, Int32 numSkillLoadoutSlots)
	{
		// The 18 bytes are the id 2 plus four Int32 slot counts of 4 bytes each.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(18);
		buffer.Write((UInt16)48914);
		buffer.Write(numHangarSlots);
		buffer.Write(numAdditionalStorageSlots);
		buffer.Write(numAdditionalInventorySlots);
		buffer.Write(numSkillLoadoutSlots);

		PackedMessage pmessage = new PackedMessage{ MsgId = 48914, Name = "ClientUpdatePlayerDataSlots", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientUpdatePlayerDataPlaneXpBoost(Int32 planeXpAdditionalPercentage, Int32 planeXpAdditionalPercentageUntil)
	{
		// The 10 bytes are the id 2 plus two Int32 values, and the Until value travels as an Int32
		// just like the percentage.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(10);
		buffer.Write((UInt16)48944);
		buffer.Write(planeXpAdditionalPercentage);
		buffer.Write(planeXpAdditionalPercentageUntil);

		PackedMessage pmessage = new PackedMessage{ MsgId = 48944, Name = "ClientUpdatePlayerDataPlaneXpBoost", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientUpdatePlayerBuffs(BuffList buffs, Int32 auditId)
	{
		// auditId follows the BuffList payload. Pack_ClientAddPlayerBuff writes the same 4-byte
		// tail after a single BuffInstance, and Pack_ServerAuditBuffAction starts with an auditId.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_BuffListSerial.GetSize(ref buffs) + 4);
		buffer.Write((UInt16)48945);
		s_BuffListSerial.Write(buffer, ref buffs);
		buffer.Write(auditId);

		PackedMessage pmessage = new PackedMessage{ MsgId = 48945, Name = "ClientUpdatePlayerBuffs", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientAddPlayerBuff(BuffInstance buff, Int32 auditId)
	{
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_BuffInstanceSerial.GetSize(ref buff) + 4);
		buffer.Write((UInt16)48946);
		s_BuffInstanceSerial.Write(buffer, ref buff);
		buffer.Write(auditId);

		PackedMessage pmessage = new PackedMessage{ MsgId = 48946, Name = "ClientAddPlayerBuff", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ServerAuditBuffAction(Int32 auditId, Single clientFixedTime, Single clientChosenServerTime)
	{
		// The 14 bytes are the id 2, auditId 4 and two 4-byte Singles for the client and chosen
		// server times.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(14);
		buffer.Write((UInt16)48947);
		buffer.Write(auditId);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage pmessage = new PackedMessage{ MsgId = 48947, Name = "ServerAuditBuffAction", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientUpdatePlayerDataUnlocks(List<string> unlocks)
	{
		// The unlocks list is sent alone here, using the same List<string> encoding as the unlocks
		// field of Pack_ClientUpdatePlayer.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_System_Collections_Generic_List_string_Serial.GetSize(ref unlocks));
		buffer.Write((UInt16)48915);
		s_System_Collections_Generic_List_string_Serial.Write(buffer, ref unlocks);

		PackedMessage pmessage = new PackedMessage{ MsgId = 48915, Name = "ClientUpdatePlayerDataUnlocks", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientReceiveTerrainTiles(Single cellSize, Single worldRadius, Int32 wallsPerCell, List<TerritoryTile> tiles)
	{
		// The 14 covers the id 2, cellSize 4, worldRadius 4 and wallsPerCell 4, and the tile
		// list's size comes from its list serializer. The same three scalars, with the same types,
		// also appear in Pack_ClientWelcomeMessage.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(14 + s_System_Collections_Generic_List_TerritoryTile_Serial.GetSize(ref tiles));
		buffer.Write((UInt16)38376);
		buffer.Write(cellSize);
		buffer.Write(worldRadius);
		buffer.Write(wallsPerCell);
		s_System_Collections_Generic_List_TerritoryTile_Serial.Write(buffer, ref tiles);

		PackedMessage pmessage = new PackedMessage{ MsgId = 38376, Name = "ClientReceiveTerrainTiles", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientReceiveServerStats(Int32 frameNumber, Single frameTime, Single updateTime, Single fixedTime, Single graphicsTime, Boolean wasGC)
	{
		// The 23 bytes are the id 2, frameNumber 4, four Singles of 4 (16) and 1 byte for wasGC.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(23);
		buffer.Write((UInt16)59268);
		buffer.Write(frameNumber);
		buffer.Write(frameTime);
		buffer.Write(updateTime);
		buffer.Write(fixedTime);
		buffer.Write(graphicsTime);
		buffer.Write(wasGC);

		PackedMessage pmessage = new PackedMessage{ MsgId = 59268, Name = "ClientReceiveServerStats", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientShowPlaneSelection()
	{
		// This is an id-only 2-byte message.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2);
		buffer.Write((UInt16)24120);

		PackedMessage pmessage = new PackedMessage{ MsgId = 24120, Name = "ClientShowPlaneSelection", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientTeleportToCoordinatesAfterTime(Vector2 coordinates, Single rotation, Single afterTime)
	{
		// The size is the id 2, the Vector2 serializer's size, rotation 4 and afterTime 4.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_UnityEngine_Vector2Serial.GetSize(ref coordinates) + 4 + 4);
		buffer.Write((UInt16)50687);
		s_UnityEngine_Vector2Serial.Write(buffer, ref coordinates);
		buffer.Write(rotation);
		buffer.Write(afterTime);

		PackedMessage pmessage = new PackedMessage{ MsgId = 50687, Name = "ClientTeleportToCoordinatesAfterTime", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientShowUnitChat(Int32 shortId, string text, Single lifetime, AISpeechFormat format, string portrait, string audio)
	{
		// The 6 is the id 2 plus shortId 4. Then come text, 4 for lifetime, 1 for the format enum,
		// and the portrait and audio strings. With three strings, most of the length depends on
		// their encoded sizes.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + StringCopperSerializerExtensions.GetCopperSerializedSize(text) + 4 + 1 + StringCopperSerializerExtensions.GetCopperSerializedSize(portrait) + StringCopperSerializerExtensions.GetCopperSerializedSize(audio));
		buffer.Write((UInt16)7332);
		buffer.Write(shortId);
		buffer.Write(text);
		buffer.Write(lifetime);
		buffer.Write((byte)format);
		buffer.Write(portrait);
		buffer.Write(audio);

		PackedMessage pmessage = new PackedMessage{ MsgId = 7332, Name = "ClientShowUnitChat", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientShowBatchSpeech(Int32 shortId, List<BatchSpeechData> speech)
	{
		// The 6 is the id 2 plus shortId 4, followed by whatever size the BatchSpeechData list
		// serializer reports.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + s_System_Collections_Generic_List_BatchSpeechData_Serial.GetSize(ref speech));
		buffer.Write((UInt16)7333);
		buffer.Write(shortId);
		s_System_Collections_Generic_List_BatchSpeechData_Serial.Write(buffer, ref speech);

		PackedMessage pmessage = new PackedMessage{ MsgId = 7333, Name = "ClientShowBatchSpeech", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientCameraShake(Single level, Single time)
	{
		// The 10 bytes are the id 2 plus two 4-byte Singles for level and time.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(10);
		buffer.Write((UInt16)502);
		buffer.Write(level);
		buffer.Write(time);

		PackedMessage pmessage = new PackedMessage{ MsgId = 502, Name = "ClientCameraShake", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientSetNumBossesRemaining(Int32 numBosses)
	{
		// The 6 bytes are the id 2 plus one Int32 count.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6);
		buffer.Write((UInt16)18380);
		buffer.Write(numBosses);

		PackedMessage pmessage = new PackedMessage{ MsgId = 18380, Name = "ClientSetNumBossesRemaining", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientInstantEffect(InstantEffectRequest req)
	{
		// The whole request is left to its serializer, and only the id is written directly.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_InstantEffectRequestSerial.GetSize(ref req));
		buffer.Write((UInt16)58535);
		s_InstantEffectRequestSerial.Write(buffer, ref req);

		PackedMessage pmessage = new PackedMessage{ MsgId = 58535, Name = "ClientInstantEffect", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientReceiveRemotePlayerData(Int32 unitShortId, GeneralID accountId, string playerName, Boolean isAdmin, Int32 planeLevel, Pilot pilot, StandardInventory stdInv, string serverName, Boolean isJoinable)
	{
		// The 6 is the id 2 plus unitShortId 4. Then, in write order, come the GeneralID,
		// playerName, 1 for isAdmin, 4 for planeLevel, the Pilot and StandardInventory
		// serializers' sizes, serverName and 1 for isJoinable.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + s_GeneralIDSerial.GetSize(ref accountId) + StringCopperSerializerExtensions.GetCopperSerializedSize(playerName) + 1 + 4 + s_PilotSerial.GetSize(ref pilot) + s_Inventory_StandardInventorySerial.GetSize(ref stdInv) + StringCopperSerializerExtensions.GetCopperSerializedSize(serverName) + 1);
		buffer.Write((UInt16)11177);
		buffer.Write(unitShortId);
		s_GeneralIDSerial.Write(buffer, ref accountId);
		buffer.Write(playerName);
		buffer.Write(isAdmin);
		buffer.Write(planeLevel);
		s_PilotSerial.Write(buffer, ref pilot);
		s_Inventory_StandardInventorySerial.Write(buffer, ref stdInv);
		buffer.Write(serverName);
		buffer.Write(isJoinable);

		PackedMessage pmessage = new PackedMessage{ MsgId = 11177, Name = "ClientReceiveRemotePlayerData", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientReceiveAbsenceOfRemotePlayerData(GeneralID accountId)
	{
		// This carries only the GeneralID, using the same encoding as accountId in
		// Pack_ClientReceiveRemotePlayerData.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_GeneralIDSerial.GetSize(ref accountId));
		buffer.Write((UInt16)33421);
		s_GeneralIDSerial.Write(buffer, ref accountId);

		PackedMessage pmessage = new PackedMessage{ MsgId = 33421, Name = "ClientReceiveAbsenceOfRemotePlayerData", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientProximityChat(Int32 senderShortId, GeneralID accountId, string userName, string text, Int16 quickChatId, Boolean showToSelf, Int32 rank, Vector3 offset)
	{
		// The 6 is the id 2 plus senderShortId 4. quickChatId is an Int16, so it adds 2, then
		// showToSelf adds 1 and rank adds 4. The GeneralID, the two strings and the Vector3 offset
		// are sized by their own helpers.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + s_GeneralIDSerial.GetSize(ref accountId) + StringCopperSerializerExtensions.GetCopperSerializedSize(userName) + StringCopperSerializerExtensions.GetCopperSerializedSize(text) + 2 + 1 + 4 + s_UnityEngine_Vector3Serial.GetSize(ref offset));
		buffer.Write((UInt16)1612);
		buffer.Write(senderShortId);
		s_GeneralIDSerial.Write(buffer, ref accountId);
		buffer.Write(userName);
		buffer.Write(text);
		buffer.Write(quickChatId);
		buffer.Write(showToSelf);
		buffer.Write(rank);
		s_UnityEngine_Vector3Serial.Write(buffer, ref offset);

		PackedMessage pmessage = new PackedMessage{ MsgId = 1612, Name = "ClientProximityChat", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientReceiveText(string textToSend, GameClient.ClientTextType type)
	{
		// The ClientTextType enum goes last as a single byte, after the variable-length string.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + StringCopperSerializerExtensions.GetCopperSerializedSize(textToSend) + 1);
		buffer.Write((UInt16)14789);
		buffer.Write(textToSend);
		buffer.Write((byte)type);

		PackedMessage pmessage = new PackedMessage{ MsgId = 14789, Name = "ClientReceiveText", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ReceiveCurrentSubterritoryName(String name)
	{
		// Only a string follows the id, so the request is 2 plus the string's encoded size.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + StringCopperSerializerExtensions.GetCopperSerializedSize(name));
		buffer.Write((UInt16)62683);
		buffer.Write(name);

		PackedMessage pmessage = new PackedMessage{ MsgId = 62683, Name = "ReceiveCurrentSubterritoryName", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientCargoFull()
	{
		// This is an id-only 2-byte message.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2);
		buffer.Write((UInt16)14528);

		PackedMessage pmessage = new PackedMessage{ MsgId = 14528, Name = "ClientCargoFull", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientReceiveAIDebug(Int32 shortId, String msg)
	{
		// The 6 is the id 2 plus shortId 4, with the msg string's encoded size added.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + StringCopperSerializerExtensions.GetCopperSerializedSize(msg));
		buffer.Write((UInt16)33683);
		buffer.Write(shortId);
		buffer.Write(msg);

		PackedMessage pmessage = new PackedMessage{ MsgId = 33683, Name = "ClientReceiveAIDebug", Buffer = buffer };
		return pmessage;
	}

	public static PackedMessage Pack_ClientChooseGuidanceTarget(Int32 shortId)
	{
		// The 6 bytes are the id 2 plus the 4-byte shortId, and no other field follows.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6);
		buffer.Write((UInt16)54088);
		buffer.Write(shortId);

		PackedMessage pmessage = new PackedMessage{ MsgId = 54088, Name = "ClientChooseGuidanceTarget", Buffer = buffer };
		return pmessage;
	}

}
