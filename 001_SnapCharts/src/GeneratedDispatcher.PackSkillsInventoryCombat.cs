/*
 * Builds outgoing network messages for skills, player effects, inventory, debug settings, stalls,
 * units, combat and secure trading. Each Pack_ method follows the same pattern. It takes a
 * NetBuffer from the shared CopperDispatcher.s_pool, sized from the byte widths of its fields, and
 * writes a ushort message id. It then writes each argument in parameter order and wraps the buffer
 * in a new PackedMessage that carries the id and a readable name. Primitives go straight through
 * NetBuffer.Write, values cast with (byte) are narrowed to one byte, and structured values go
 * through static serializer fields whose GetSize and Write calls are used as a pair. The methods
 * keep no state of their own, and the write order in each method is the layout a reader has to
 * consume.
 */
using Copper;
using Lidgren.Network;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GeneratedDispatcher : CopperDispatcher
{
	public static PackedMessage Pack_ServerReportPlayerSkillTrigger(SkillTriggerType trigger, float amount, float clientFixedTime, float clientChosenServerTime)
	{
		// The id is written as the first two bytes, ahead of any payload, and is also stored in
		// MsgId below, so the message can be identified before its body is read.
		const ushort id = 13947;//0x367b
		// The size 15 is the sum of the writes that follow: 2 for the id, 1 for the trigger byte,
		// and 4 each for the three floats.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(15);
		buffer.Write(id);
		// Only the low 8 bits of the enum value are sent, so the reader has to read a single byte
		// and cast it back to SkillTriggerType.
		buffer.Write((byte)trigger);
		buffer.Write(amount);
		// Many report messages here end with this same pair of floats. clientFixedTime always
		// comes before clientChosenServerTime, and a reader must take them in that order.
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		// Name repeats the method suffix as text alongside the numeric id. MsgId and the first two
		// bytes of Buffer carry the same value.
		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportPlayerSkillTrigger";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReportDamageBoost(float boostFactor, float boostClock, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 13949;//0x367d
		// 18 is 2 for the id plus four 4-byte floats. There is no enum byte, unlike the skill
		// trigger message above.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(18);
		buffer.Write(id);
		buffer.Write(boostFactor);
		buffer.Write(boostClock);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportDamageBoost";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReportItemPickup(PeerId playerId, InventoryItem item, Vector3 position, int lootbackShortId, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 4422;//0x1146
		// Variable-size parts are measured with the same serializers that write them below. Fixed
		// widths are added to that: 2 for the id and 4 each for lootbackShortId and the two times.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_Copper_PeerIdSerial.GetSize(ref playerId) + s_InventoryItemSerial.GetSize(ref item) + s_UnityEngine_Vector3Serial.GetSize(ref position) + 4 + 4 + 4);
		buffer.Write(id);
		// Serializers take their value by ref. The order playerId, item, position fixes where each
		// part sits in the buffer.
		s_Copper_PeerIdSerial.Write(buffer, ref playerId);
		s_InventoryItemSerial.Write(buffer, ref item);
		s_UnityEngine_Vector3Serial.Write(buffer, ref position);
		buffer.Write(lootbackShortId);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportItemPickup";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReportPlayerEffect(EffectType effect, float effectAmount, float effectDuration, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 13289;//0x33e9
		// 19 = 2 for the id, 1 for the effect byte, and four 4-byte floats: amount, duration and
		// the two times.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(19);
		buffer.Write(id);
		// EffectType is narrowed to a byte, so an enum value above 255 would lose its high bits on
		// the wire.
		buffer.Write((byte)effect);
		buffer.Write(effectAmount);
		buffer.Write(effectDuration);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportPlayerEffect";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReportCloudHeal(int cloudShortId, int unitShortId, float effect, float heal, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 27910;//0x6d06
		// 26 = 2 for the id, two 4-byte ints for the cloud and unit short ids, and four 4-byte
		// floats.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(26);
		buffer.Write(id);
		buffer.Write(cloudShortId);
		buffer.Write(unitShortId);
		buffer.Write(effect);
		buffer.Write(heal);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportCloudHeal";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReportCloudEffect(int cloudShortId, int unitShortId, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 27911;//0x6d07
		// 18 = 2 + two ints + two floats. This is the CloudHeal layout without the effect and heal
		// values, and its id is the next one after CloudHeal's.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(18);
		buffer.Write(id);
		buffer.Write(cloudShortId);
		buffer.Write(unitShortId);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportCloudEffect";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReceivePlayerInput(ALInputAction input, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 61257;//0xef49
		// The input action is sized by its serializer. The fixed parts are 2 for the id and 4 each
		// for the two trailing floats.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_ALInputActionSerial.GetSize(ref input) + 4 + 4);
		buffer.Write(id);
		s_ALInputActionSerial.Write(buffer, ref input);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReceivePlayerInput";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerShowInstantEffect(InstantEffectRequest req)
	{
		const ushort id = 60850;//0xedb2
		// Only the id and the serialized request are sent. Unlike the report messages above, there
		// are no client time fields.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_InstantEffectRequestSerial.GetSize(ref req));
		buffer.Write(id);
		s_InstantEffectRequestSerial.Write(buffer, ref req);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerShowInstantEffect";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_UpdatePlayerSkills(int loadoutIndex, Dictionary<string, int> newSkills)
	{
		const ushort id = 65037;//0xfe0d
		// 6 covers the 2-byte id and the 4-byte loadoutIndex. The dictionary's size, including its
		// entries, comes from its serializer.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + s_System_Collections_Generic_Dictionary_string_int_Serial.GetSize(ref newSkills));
		buffer.Write(id);
		buffer.Write(loadoutIndex);
		// The dictionary goes after loadoutIndex, so a reader must take the int first.
		s_System_Collections_Generic_Dictionary_string_int_Serial.Write(buffer, ref newSkills);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "UpdatePlayerSkills";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_TriggerPlayerSkill(SkillTriggerType trigger, float amount)
	{
		const ushort id = 65038;//0xfe0e
		// 7 = 2 for the id + 1 for the trigger byte + 4 for amount. There are no time fields,
		// unlike ServerReportPlayerSkillTrigger.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(7);
		buffer.Write(id);
		buffer.Write((byte)trigger);
		buffer.Write(amount);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "TriggerPlayerSkill";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerRequestSkillChange(string id, int targetLevel, float clientFixedTime, float clientChosenServerTime)
	{
		// The constant is named id2 because the string parameter already uses the name id, and C#
		// does not allow a local in the method body to reuse a parameter's name. id2 is the
		// message id, and id is the string payload.
		const ushort id2 = 65039;//0xfe0f
		// The string's size comes from GetCopperSerializedSize. The rest is 2 for the id and 4
		// each for targetLevel and the two floats.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + id.GetCopperSerializedSize() + 4 + 4 + 4);
		buffer.Write(id2);
		// This writes the string parameter, not the message id, which was written on the line
		// above as id2.
		buffer.Write(id);
		buffer.Write(targetLevel);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id2;
		packedMessage.Name = "ServerRequestSkillChange";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ClientSkillChangeError(string id)
	{
		// The name is id2 for the same reason as in ServerRequestSkillChange: the string parameter
		// holds the name id.
		const ushort id2 = 65040;//0xfe10
		// The payload is only the string, so the size is 2 for the id plus whatever
		// GetCopperSerializedSize reports for it.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + id.GetCopperSerializedSize());
		buffer.Write(id2);
		buffer.Write(id);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id2;
		packedMessage.Name = "ClientSkillChangeError";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ClientPilotCheatState(bool state)
	{
		const ushort id = 65041;//0xfe11
		// 3 counts the 2-byte id plus one byte for the bool.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(3);
		buffer.Write(id);
		buffer.Write(state);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ClientPilotCheatState";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerRequestSkillLoadoutChange(int loadoutIndex, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 65042;//0xfe12
		// 14 = 2 + 4 for loadoutIndex + two 4-byte floats. ServerRequestSkillLoadoutWipe has
		// exactly this layout, so only the message id tells the two apart.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(14);
		buffer.Write(id);
		buffer.Write(loadoutIndex);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerRequestSkillLoadoutChange";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_TriggerOtherPlayerSkill(SkillTriggerType trigger, float amount, int otherPlayerShortId)
	{
		const ushort id = 65043;//0xfe13
		// 11 = 2 + 1 trigger byte + 4 amount + 4 otherPlayerShortId. This is the
		// TriggerPlayerSkill layout with the other player's short id added at the end.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(11);
		buffer.Write(id);
		buffer.Write((byte)trigger);
		buffer.Write(amount);
		buffer.Write(otherPlayerShortId);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "TriggerOtherPlayerSkill";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerRequestSkillLoadoutWipe(int loadoutIndex, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 65044;//0xfe14
		// This has the same layout as ServerRequestSkillLoadoutChange: id, loadoutIndex, then the
		// two times.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(14);
		buffer.Write(id);
		buffer.Write(loadoutIndex);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerRequestSkillLoadoutWipe";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerSetFloatPlayerDebugSetting(int enumIndex, float floatVal)
	{
		const ushort id = 49275;//0xc07b
		// 10 = 2 for the id + 4 for enumIndex + 4 for floatVal.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(10);
		buffer.Write(id);
		// enumIndex is sent as a full 4-byte int. ServerClearPlayerDebugSetting, by contrast,
		// narrows its setting to one byte.
		buffer.Write(enumIndex);
		buffer.Write(floatVal);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerSetFloatPlayerDebugSetting";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerSetStringPlayerDebugSetting(int enumIndex, string stringVal)
	{
		const ushort id = 15630;//0x3d0e
		// 6 = 2 for the id + 4 for enumIndex. The string's own size is added on top.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + stringVal.GetCopperSerializedSize());
		buffer.Write(id);
		buffer.Write(enumIndex);
		buffer.Write(stringVal);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerSetStringPlayerDebugSetting";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerClearPlayerDebugSetting(GameServer.DebugSetting setting)
	{
		const ushort id = 30792;//0x7848
		NetBuffer buffer = CopperDispatcher.s_pool.Get(3);
		buffer.Write(id);
		// The GameServer.DebugSetting value is narrowed to one byte, so this message is a fixed 3
		// bytes.
		buffer.Write((byte)setting);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerClearPlayerDebugSetting";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerInvApplySort(string sourceCharId, int sortType)
	{
		const ushort id = 60903;//0xede7
		// The character id string is sized by GetCopperSerializedSize, and fixed widths cover the
		// message id and the 4-byte sortType.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(4 + sourceCharId.GetCopperSerializedSize() + 4);
		buffer.Write(id);
		// The string goes before sortType. A reader must consume the string before it can find
		// where the int starts.
		buffer.Write(sourceCharId);
		buffer.Write(sortType);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerInvApplySort";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerInvSwapItems(string sourceCharId, Inventory.InventoryPosition sourcePos, string destCharId, Inventory.InventoryPosition destPos)
	{
		const ushort id = 17407;//0x43ff
		// Both strings and both positions are measured separately because each one can differ in
		// size. The fixed part covers the message id.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(4 + sourceCharId.GetCopperSerializedSize() + s_Inventory_InventoryPositionSerial.GetSize(ref sourcePos) + destCharId.GetCopperSerializedSize() + s_Inventory_InventoryPositionSerial.GetSize(ref destPos));
		buffer.Write(id);
		// The write order is source string, source position, dest string, dest position. Each
		// character id is immediately followed by its position.
		buffer.Write(sourceCharId);
		s_Inventory_InventoryPositionSerial.Write(buffer, ref sourcePos);
		buffer.Write(destCharId);
		s_Inventory_InventoryPositionSerial.Write(buffer, ref destPos);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerInvSwapItems";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerInvRemoveItem(string characterId, Inventory.InventoryPosition pos, GameServer.ItemDestination dest)
	{
		const ushort id = 60901;//0xede5
		// The sum is made of the string, the position from its serializer, and 1 for the narrowed
		// destination enum, plus the fixed bytes for the id.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(4 + characterId.GetCopperSerializedSize() + s_Inventory_InventoryPositionSerial.GetSize(ref pos) + 1);
		buffer.Write(id);
		buffer.Write(characterId);
		s_Inventory_InventoryPositionSerial.Write(buffer, ref pos);
		// GameServer.ItemDestination is narrowed to one byte and written last.
		buffer.Write((byte)dest);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerInvRemoveItem";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerInvConsumeItem(string characterId, Inventory.InventoryPosition pos)
	{
		const ushort id = 60902;//0xede6
		// ServerInvConsumeItem and ServerInvAccumulateItem write the same fields in the same
		// order, so only their message ids differ.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(4 + characterId.GetCopperSerializedSize() + s_Inventory_InventoryPositionSerial.GetSize(ref pos));
		buffer.Write(id);
		buffer.Write(characterId);
		s_Inventory_InventoryPositionSerial.Write(buffer, ref pos);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerInvConsumeItem";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerInvAccumulateItem(string characterId, Inventory.InventoryPosition pos)
	{
		const ushort id = 60904;//0xede8
		// The layout is the same as ServerInvConsumeItem: id, character id string, then position.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(4 + characterId.GetCopperSerializedSize() + s_Inventory_InventoryPositionSerial.GetSize(ref pos));
		buffer.Write(id);
		buffer.Write(characterId);
		s_Inventory_InventoryPositionSerial.Write(buffer, ref pos);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerInvAccumulateItem";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerRequestAddInventoryItem(PeerId playerId, InventoryId itemId, Vector3 pickedUpAt, int lootBagShortId)
	{
		const ushort id = 21818;//0x553a
		// The size is 2 for the id, plus serializer sizes for the peer, item id and position, plus
		// 4 for lootBagShortId. Unlike ServerReportItemPickup, this sends an InventoryId instead
		// of a full InventoryItem and has no time fields.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_Copper_PeerIdSerial.GetSize(ref playerId) + s_InventoryIdSerial.GetSize(ref itemId) + s_UnityEngine_Vector3Serial.GetSize(ref pickedUpAt) + 4);
		buffer.Write(id);
		s_Copper_PeerIdSerial.Write(buffer, ref playerId);
		s_InventoryIdSerial.Write(buffer, ref itemId);
		s_UnityEngine_Vector3Serial.Write(buffer, ref pickedUpAt);
		buffer.Write(lootBagShortId);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerRequestAddInventoryItem";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerAuditInvAction(int actionId, float clientFixedTime, float clientChosenServerTime, ALInvAction ali)
	{
		const ushort id = 61999;//0xf22f
		// 14 = 2 for the id + 4 for actionId + two 4-byte floats. The ALInvAction size is added
		// from its serializer.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(14 + s_ALInvActionSerial.GetSize(ref ali));
		buffer.Write(id);
		buffer.Write(actionId);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);
		// The action body is written last, after the two times. In most other messages here, the
		// times close the message instead.
		s_ALInvActionSerial.Write(buffer, ref ali);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerAuditInvAction";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_RequestOpenStall(Vector2 stallPosition)
	{
		const ushort id = 60871;//0xedc7
		// The position is sized by the Vector2 serializer, and it is the only payload after the
		// id.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(4 + s_UnityEngine_Vector2Serial.GetSize(ref stallPosition));
		buffer.Write(id);
		s_UnityEngine_Vector2Serial.Write(buffer, ref stallPosition);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "RequestOpenStall";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_RequestCloseStall()
	{
		const ushort id = 22615;//0x5857
		// The buffer holds only the 2-byte id. This message has no payload, so its meaning comes
		// from the id alone.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2);
		buffer.Write(id);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "RequestCloseStall";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReceivePlayerInputOld(int packedInput)
	{
		const ushort id = 49202;//0xc032
		// 6 = 2 for the id + 4 for the single int. Any packing of input into that int happens
		// before this call.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6);
		buffer.Write(id);
		buffer.Write(packedInput);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReceivePlayerInputOld";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerCreateUnit(int prefabIndex, short templateHash, int shortId, PeerId playerAuthority, int teamIndex, NetBuffer unitOptions, FieldUpdate fields, float spawnTime, short artReplacement)
	{
		const ushort id = 26723;//0x6863
		// 12 = 2 for the id + 4 for prefabIndex + 2 for the short templateHash + 4 for shortId.
		// After the peer come 4 for teamIndex, then the nested buffer and field update, then 4 for
		// spawnTime and 2 for the short artReplacement.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(12 + s_Copper_PeerIdSerial.GetSize(ref playerAuthority) + 4 + s_Lidgren_Network_NetBufferSerial.GetSize(ref unitOptions) + s_FieldUpdateSerial.GetSize(ref fields) + 4 + 2);
		buffer.Write(id);
		buffer.Write(prefabIndex);
		// templateHash and artReplacement are shorts and take 2 bytes each. Changing their type to
		// int would shift every later field.
		buffer.Write(templateHash);
		buffer.Write(shortId);
		s_Copper_PeerIdSerial.Write(buffer, ref playerAuthority);
		buffer.Write(teamIndex);
		// unitOptions is itself a NetBuffer. It is written into this buffer through its
		// serializer, which also gave its size above.
		s_Lidgren_Network_NetBufferSerial.Write(buffer, ref unitOptions);
		s_FieldUpdateSerial.Write(buffer, ref fields);
		buffer.Write(spawnTime);
		buffer.Write(artReplacement);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerCreateUnit";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_GunFire(GunFireSpec spec)
	{
		const ushort id = 62326;//0xf376
		// One GunFireSpec follows the id. GunFireBatch below sends a list of the same type under
		// the next id.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_GunFireSpecSerial.GetSize(ref spec));
		buffer.Write(id);
		s_GunFireSpecSerial.Write(buffer, ref spec);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "GunFire";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_GunFireBatch(List<GunFireSpec> specs)
	{
		const ushort id = 62327;//0xf377
		// The list serializer reports the size of the whole list, elements included, and writes it
		// the same way.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_System_Collections_Generic_List_GunFireSpec_Serial.GetSize(ref specs));
		buffer.Write(id);
		s_System_Collections_Generic_List_GunFireSpec_Serial.Write(buffer, ref specs);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "GunFireBatch";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ClientSimulateLatency(bool doSimulation)
	{
		const ushort id = 38607;//0x96cf
		// 3 is the 2-byte id plus one byte for the bool.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(3);
		buffer.Write(id);
		buffer.Write(doSimulation);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ClientSimulateLatency";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReportBulletHit(BulletId bulletId, int targetId, byte multiple, float damage, EffectType effect, float effectAmount, float effectTime, float effectDamage, int owningUnitId, KillInfo killInfo, bool shouldKillBullet, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 61050;//0xee7a
		// After the 2-byte id and the bullet id come these fixed widths: 4 target, 1 multiple, 4
		// damage, 1 effect, 4 each for effectAmount, effectTime, effectDamage and owningUnitId.
		// The kill info's size follows, then 1 for shouldKillBullet and 4 for each time.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_BulletIdSerial.GetSize(ref bulletId) + 4 + 1 + 4 + 1 + 4 + 4 + 4 + 4 + s_KillInfoSerial.GetSize(ref killInfo) + 1 + 4 + 4);
		buffer.Write(id);
		s_BulletIdSerial.Write(buffer, ref bulletId);
		buffer.Write(targetId);
		// multiple is already a byte, so it is written as one byte without a cast.
		buffer.Write(multiple);
		buffer.Write(damage);
		// The effect enum is narrowed to a byte, matching the single byte counted for it in the
		// size.
		buffer.Write((byte)effect);
		buffer.Write(effectAmount);
		buffer.Write(effectTime);
		buffer.Write(effectDamage);
		buffer.Write(owningUnitId);
		s_KillInfoSerial.Write(buffer, ref killInfo);
		buffer.Write(shouldKillBullet);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportBulletHit";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerReportUnitDamage(int damageSourceId, int targetId, int maneuverID, EffectType effect, float effectAmount, float effectTime, float effectDamage, Vector3 pos)
	{
		const ushort id = 38890;//0x97ea
		// 27 = 2 for the id + three 4-byte ints + 1 for the effect byte + three 4-byte floats. The
		// Vector3 is sized by its serializer and written last.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(27 + s_UnityEngine_Vector3Serial.GetSize(ref pos));
		buffer.Write(id);
		buffer.Write(damageSourceId);
		buffer.Write(targetId);
		buffer.Write(maneuverID);
		buffer.Write((byte)effect);
		buffer.Write(effectAmount);
		buffer.Write(effectTime);
		buffer.Write(effectDamage);
		s_UnityEngine_Vector3Serial.Write(buffer, ref pos);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerReportUnitDamage";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerRequestKill(int shortId, int reason, float posX, float posY)
	{
		const ushort id = 25386;//0x632a
		// 18 = 2 for the id + two ints + two floats. The position goes out as two separate floats,
		// not through the vector serializers used elsewhere.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(18);
		buffer.Write(id);
		buffer.Write(shortId);
		buffer.Write(reason);
		buffer.Write(posX);
		buffer.Write(posY);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerRequestKill";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerSpawnGreenTeamAlly(int ownerShortID, string allyTemplate, int allyCount, Vector3 spawnOrigin, float ownerHeading, float spawnAngle, float spawnDist, bool isSpawnRelativeToOwnerHeading)
	{
		const ushort id = 23584;//0x5c20
		// 6 = 2 for the id + 4 for ownerShortID. Then come the template string, 4 for allyCount,
		// the Vector3 from its serializer, three 4-byte floats, and 1 for the bool.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6 + allyTemplate.GetCopperSerializedSize() + 4 + s_UnityEngine_Vector3Serial.GetSize(ref spawnOrigin) + 4 + 4 + 4 + 1);
		buffer.Write(id);
		buffer.Write(ownerShortID);
		buffer.Write(allyTemplate);
		buffer.Write(allyCount);
		s_UnityEngine_Vector3Serial.Write(buffer, ref spawnOrigin);
		buffer.Write(ownerHeading);
		buffer.Write(spawnAngle);
		buffer.Write(spawnDist);
		buffer.Write(isSpawnRelativeToOwnerHeading);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerSpawnGreenTeamAlly";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerUnitAction(int shortId, int action, Vector3 position, float rotation, int flags, string param)
	{
		const ushort id = 26781;//0x689d
		// 10 = 2 for the id + 4 for shortId + 4 for action. Then come the Vector3, 4 for rotation,
		// 4 for flags, and the param string's size.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(10 + s_UnityEngine_Vector3Serial.GetSize(ref position) + 4 + 4 + param.GetCopperSerializedSize());
		buffer.Write(id);
		buffer.Write(shortId);
		buffer.Write(action);
		s_UnityEngine_Vector3Serial.Write(buffer, ref position);
		buffer.Write(rotation);
		buffer.Write(flags);
		// param is the last field, so the variable-length string ends the message.
		buffer.Write(param);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerUnitAction";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerUnitManeuver(int maneuvererShortID, int maneuverHash, EquipmentSlot triggerAction, int targetShortId, float clientFixedTime, float clientChosenServerTime)
	{
		const ushort id = 52352;//0xcc80
		// 23 = 2 for the id + two 4-byte ints + 1 for the triggerAction byte + 4 for targetShortId
		// + two 4-byte floats.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(23);
		buffer.Write(id);
		buffer.Write(maneuvererShortID);
		buffer.Write(maneuverHash);
		// EquipmentSlot is narrowed to a single byte.
		buffer.Write((byte)triggerAction);
		buffer.Write(targetShortId);
		buffer.Write(clientFixedTime);
		buffer.Write(clientChosenServerTime);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerUnitManeuver";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerQuery(int unitId1, int unitId2, int unitId3, int unitId4)
	{
		const ushort id = 45861;//0xb325
		// 18 = 2 for the id + four 4-byte unit ids. The message always carries exactly four ids,
		// whatever values the caller passes.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(18);
		buffer.Write(id);
		buffer.Write(unitId1);
		buffer.Write(unitId2);
		buffer.Write(unitId3);
		buffer.Write(unitId4);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerQuery";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_SpawnUnitsBatch(List<EntitySpawnStruct> spawns)
	{
		const ushort id = 45862;//0xb326
		// Spawn, kill and update batches each size their list through a dedicated list serializer,
		// and they use consecutive ids.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_System_Collections_Generic_List_EntitySpawnStruct_Serial.GetSize(ref spawns));
		buffer.Write(id);
		s_System_Collections_Generic_List_EntitySpawnStruct_Serial.Write(buffer, ref spawns);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "SpawnUnitsBatch";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_KillUnitsBatch(List<EntityKillStruct> kills)
	{
		const ushort id = 45863;//0xb327
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_System_Collections_Generic_List_EntityKillStruct_Serial.GetSize(ref kills));
		buffer.Write(id);
		s_System_Collections_Generic_List_EntityKillStruct_Serial.Write(buffer, ref kills);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "KillUnitsBatch";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_UpdateUnitsBatch(List<EntityUpdateStruct> updates, float time)
	{
		const ushort id = 45864;//0xb328
		// The time comes after the list, so a reader has to consume the whole list before reading
		// it.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + s_System_Collections_Generic_List_EntityUpdateStruct_Serial.GetSize(ref updates) + 4);
		buffer.Write(id);
		s_System_Collections_Generic_List_EntityUpdateStruct_Serial.Write(buffer, ref updates);
		buffer.Write(time);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "UpdateUnitsBatch";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerInitiateSecureTrade(int shortId)
	{
		const ushort id = 12500;//0x30d4
		// 6 = 2 for the id + 4 for the target's short id.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(6);
		buffer.Write(id);
		buffer.Write(shortId);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerInitiateSecureTrade";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ClientRequestSecureTrade(string otherName, int otherShortId)
	{
		const ushort id = 12502;//0x30d6
		// The name string is followed by the 4-byte short id, so a reader takes the string first.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + otherName.GetCopperSerializedSize() + 4);
		buffer.Write(id);
		buffer.Write(otherName);
		buffer.Write(otherShortId);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ClientRequestSecureTrade";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ServerResponseSecureTrade(int otherShortId, bool acceptRequest)
	{
		const ushort id = 12503;//0x30d7
		// 7 = 2 for the id + 4 for otherShortId + 1 for the bool.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(7);
		buffer.Write(id);
		buffer.Write(otherShortId);
		buffer.Write(acceptRequest);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ServerResponseSecureTrade";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ClientOpenSecureTrade(string otherName, int otherShortId, SecureTrade.OfferComplete offer)
	{
		const ushort id = 12501;//0x30d5
		// The order is name, short id, then the offer from its serializer. The trade messages use
		// ids 0x30d4 to 0x30d8, but this one sits between the initiate and request messages in id
		// order.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(2 + otherName.GetCopperSerializedSize() + 4 + s_SecureTrade_OfferCompleteSerial.GetSize(ref offer));
		buffer.Write(id);
		buffer.Write(otherName);
		buffer.Write(otherShortId);
		s_SecureTrade_OfferCompleteSerial.Write(buffer, ref offer);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ClientOpenSecureTrade";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}

	public static PackedMessage Pack_ClientSecureTradeUpdate(int initiatorShortId, int targetShortId, int version, SecureTrade.OfferComplete offer)
	{
		const ushort id = 12504;//0x30d8
		// 14 = 2 for the id + three 4-byte ints for the initiator, the target and version. The
		// offer is sized by its serializer.
		NetBuffer buffer = CopperDispatcher.s_pool.Get(14 + s_SecureTrade_OfferCompleteSerial.GetSize(ref offer));
		buffer.Write(id);
		buffer.Write(initiatorShortId);
		buffer.Write(targetShortId);
		// version is written before the offer, so a reader has it in hand before it decodes the
		// offer.
		buffer.Write(version);
		s_SecureTrade_OfferCompleteSerial.Write(buffer, ref offer);

		PackedMessage packedMessage = new PackedMessage();
		packedMessage.MsgId = id;
		packedMessage.Name = "ClientSecureTradeUpdate";
		packedMessage.Buffer = buffer;

		return packedMessage;
	}
}
