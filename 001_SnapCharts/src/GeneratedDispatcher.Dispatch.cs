/*
 * Routes one incoming message by its 16-bit number. Each case checks the reject-all flag of the
 * object it targets, reads that message's arguments from the buffer in wire order, calls the
 * method on m_copper_timesync, m_gameclient, m_gameserver or m_entityhandler, and returns a name.
 * Calls that expect an answer also read a trailing call id, take a pooled RPCResult and register
 * it in m_processingRpcs under the sender and id before the handler runs. Message 52428 works the
 * other way round and completes this peer's own pending calls from m_outgoingRpcs. Numbers with no
 * case go to m_genericDispatcher.
 */
#pragma warning disable 1591, CS1573 // disable warnings about missing comments and improper comments
using System;
using System.Collections.Generic;
using UnityEngine; // for deserializing vector2/3
using Copper;        // for deserializing peerids
using Lidgren.Network; // for deserializing netbuffers

public partial class GeneratedDispatcher : Copper.CopperDispatcher
{
	/// <summary>
	/// Reads one message from buf and dispatches it. Returns a label for logging: the method name,
	/// the call name for replies, or a fixed unknown marker. On entry buf must be positioned at the
	/// start of the message number.
	/// </summary>
	public override string Dispatch(Lidgren.Network.NetBuffer buf, Copper.MessageInfo info)
	{
		// Read which RPC we are using
		ushort msgid = buf.ReadUInt16();
		// Message numbers are not ordered by handler. Each case picks its target object and its
		// argument layout independently, and numbers must be unique across all handlers and the
		// fallback dispatcher.
		switch(msgid) {
			// Cases 1 to 3 go to m_copper_timesync and all test m_copper_timesync_rejectall. Every
			// other case tests the flag of the object it calls, so one handler can be shut off
			// while the others keep receiving.
			case 1: {
				// When a handler is set to reject everything, the message is refused before any
				// argument is read. The rest of the payload stays in the buffer, and nothing after
				// this case reads it.
				if (m_copper_timesync_rejectall) {
					// RejectMessage receives the target handler, the number and the name, so the
					// rejection can be reported against the right handler.
					RejectMessage(m_copper_timesync, msgid, "RequestDelta", info);
					// The method name is returned even on rejection. Callers that log or count by
					// this label see rejected messages under their normal name.
					return "RequestDelta";
				}
				double localtime;
				int neighbor_rtt;
				// Arguments must be read in exactly the order the sender writes them, because the
				// buffer carries no field tags. Swapping two reads of the same type would produce
				// wrong values without any error.
				localtime = buf.ReadDouble();
				// A 32-bit signed value; a round-trip time therefore wraps above 2147483647 units.
				neighbor_rtt = buf.ReadInt32();
				// Exceptions from handlers are caught and logged here so that one bad message
				// cannot stop dispatch of later packets. Exceptions thrown while reading arguments
				// are outside this try and do propagate.
				try {
					m_copper_timesync.RequestDelta(localtime, neighbor_rtt, info);
				} catch (System.Exception __e) {
					// The exception object and its stack trace are both passed to the log.
					LocalPeer.Log.Error ("Caught exception calling method RequestDelta", __e, __e.StackTrace);
				}
				return "RequestDelta";
			}
			// ReplyDelta repeats the RequestDelta layout and appends delta: 8 bytes of double, 4
			// of int and 4 of float, 16 bytes after the message number.
			case 2: {
				if (m_copper_timesync_rejectall) {
					RejectMessage(m_copper_timesync, msgid, "ReplyDelta", info);
					return "ReplyDelta";
				}
				double localtime;
				int neighbor_rtt;
				float delta;
				localtime = buf.ReadDouble();
				neighbor_rtt = buf.ReadInt32();
				// ReadFloat takes a 32-bit single, unlike localtime above, which is a 64-bit
				// double.
				delta = buf.ReadFloat();
				try {
					m_copper_timesync.ReplyDelta(localtime, neighbor_rtt, delta, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ReplyDelta", __e, __e.StackTrace);
				}
				return "ReplyDelta";
			}
			// ResyncSender reads nothing after the number, so a rejected message and a handled one
			// leave the buffer at the same position.
			case 3: {
				if (m_copper_timesync_rejectall) {
					RejectMessage(m_copper_timesync, msgid, "ResyncSender", info);
					return "ResyncSender";
				}
				try {
					// This message has no payload apart from its number; everything the handler
					// needs is in info.
					m_copper_timesync.ResyncSender(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ResyncSender", __e, __e.StackTrace);
				}
				return "ResyncSender";
			}
			// Two 32-bit ints, plane then boost, 8 bytes in all. The handler also gets info as its
			// last argument.
			case 48944: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdatePlayerDataPlaneXpBoost", info);
					return "ClientUpdatePlayerDataPlaneXpBoost";
				}
				int plane;
				int boost;
				plane = buf.ReadInt32();
				boost = buf.ReadInt32();
				try {
					m_gameclient.ClientUpdatePlayerDataPlaneXpBoost(plane, boost, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdatePlayerDataPlaneXpBoost", __e, __e.StackTrace);
				}
				return "ClientUpdatePlayerDataPlaneXpBoost";
			}
			case 48945: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdatePlayerBuffs", info);
					return "ClientUpdatePlayerBuffs";
				}
				// Composite types are read through static serializer fields. Each one must consume
				// exactly the bytes its writer produced, or every later read in this case is
				// shifted.
				BuffList buffs;
				int serverTime;
				s_BuffListSerial.Read(buf, out buffs);
				serverTime = buf.ReadInt32();
				try {
					// Some handlers take no MessageInfo; for those, the sender's identity is not
					// forwarded.
					m_gameclient.ClientUpdatePlayerBuffs(buffs, serverTime);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdatePlayerBuffs", __e, __e.StackTrace);
				}
				return "ClientUpdatePlayerBuffs";
			}
			// This case shares the trailing 32-bit serverTime with 48945 but carries one
			// BuffInstance instead of a whole list. Neither buff message forwards info.
			case 48946: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientAddPlayerBuff", info);
					return "ClientAddPlayerBuff";
				}
				BuffInstance buff;
				int serverTime;
				s_BuffInstanceSerial.Read(buf, out buff);
				serverTime = buf.ReadInt32();
				try {
					m_gameclient.ClientAddPlayerBuff(buff, serverTime);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientAddPlayerBuff", __e, __e.StackTrace);
				}
				return "ClientAddPlayerBuff";
			}
			// Message 48947 goes to the server handler, although the numbers around it go to the
			// client handler. Which handler receives a message is decided by its case, not by its
			// number range.
			case 48947: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerAuditBuffAction", info);
					return "ServerAuditBuffAction";
				}
				int entityId;
				float x;
				float y;
				// Three fixed fields, a 32-bit entityId and then x and y as floats, 12 bytes. The
				// server handler also receives info.
				entityId = buf.ReadInt32();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerAuditBuffAction(entityId, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerAuditBuffAction", __e, __e.StackTrace);
				}
				return "ServerAuditBuffAction";
			}
			case 48913: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientWelcomeMessage", info);
					return "ClientWelcomeMessage";
				}
				// The welcome message has the longest fixed layout in this switch. All thirteen
				// fields are read before the handler runs, so a short packet throws here and the
				// handler is never called.
				string version;
				float serverTime;
				float timeScale;
				int seed;
				ServerRole role;
				string serverName;
				string zone;
				string region;
				int playerId;
				PlayerData playerData;
				string characterName;
				int level;
				int worth;
				// The fixed-width fields of this message total 25 bytes: two floats, seed, the
				// role byte, playerId, level and worth. The five strings and PlayerData make up
				// the variable rest.
				version = buf.ReadString();
				serverTime = buf.ReadFloat();
				timeScale = buf.ReadFloat();
				seed = buf.ReadInt32();
				// Enums travel as one byte and are cast without a range check. A byte with no
				// named member arrives as an unnamed enum value.
				role = (ServerRole)buf.ReadByte();
				serverName = buf.ReadString();
				zone = buf.ReadString();
				region = buf.ReadString();
				playerId = buf.ReadInt32();
				// The player data comes in the middle of the payload. The string reads after it
				// depend on this serializer stopping exactly at its end.
				s_PlayerDataSerial.Read(buf, out playerData);
				characterName = buf.ReadString();
				level = buf.ReadInt32();
				worth = buf.ReadInt32();
				try {
					// The thirteen decoded values are passed in wire order with info appended. The
					// argument list here and the read order above have to change together.
					m_gameclient.ClientWelcomeMessage(version, serverTime, timeScale, seed, role, serverName, zone, region, playerId, playerData, characterName, level, worth, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientWelcomeMessage", __e, __e.StackTrace);
				}
				return "ClientWelcomeMessage";
			}
			case 48914: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdatePlayerDataSlots", info);
					return "ClientUpdatePlayerDataSlots";
				}
				// The four slot values are separate ints rather than an array. Their count is
				// fixed by the message layout.
				int slots0;
				int slots1;
				int slots2;
				int slots3;
				// Four 32-bit reads, 16 bytes, in index order 0 to 3.
				slots0 = buf.ReadInt32();
				slots1 = buf.ReadInt32();
				slots2 = buf.ReadInt32();
				slots3 = buf.ReadInt32();
				try {
					m_gameclient.ClientUpdatePlayerDataSlots(slots0, slots1, slots2, slots3, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdatePlayerDataSlots", __e, __e.StackTrace);
				}
				return "ClientUpdatePlayerDataSlots";
			}
			case 48915: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdatePlayerDataUnlocks", info);
					return "ClientUpdatePlayerDataUnlocks";
				}
				List<string> unlocks;
				// The list serializer for strings is shared by several messages, so a change to
				// its format affects all of them at once.
				s_System_Collections_Generic_List_string_Serial.Read(buf, out unlocks);
				try {
					// The decoded list is handed over as it came, together with info.
					m_gameclient.ClientUpdatePlayerDataUnlocks(unlocks, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdatePlayerDataUnlocks", __e, __e.StackTrace);
				}
				return "ClientUpdatePlayerDataUnlocks";
			}
			// One 32-bit int is the whole payload, and the handler is called without info.
			case 54088: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientChooseGuidanceTarget", info);
					return "ClientChooseGuidanceTarget";
				}
				int newguidance;
				newguidance = buf.ReadInt32();
				try {
					m_gameclient.ClientChooseGuidanceTarget(newguidance);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientChooseGuidanceTarget", __e, __e.StackTrace);
				}
				return "ClientChooseGuidanceTarget";
			}
			case 54090: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceivePlayerQuests", info);
					return "ClientReceivePlayerQuests";
				}
				// The three dictionaries are read one after another, each with its own count. The
				// order must match the sender.
				Dictionary<string, PlayerQuestData> activeQuests;
				s_System_Collections_Generic_Dictionary_string_PlayerQuestData_Serial.Read(buf, out activeQuests);
				Dictionary<string, PlayerPreviousQuestData> previousQuests;
				s_System_Collections_Generic_Dictionary_string_PlayerPreviousQuestData_Serial.Read(buf, out previousQuests);
				Dictionary<string, bool> visitedGivers;
				s_System_Collections_Generic_Dictionary_string_bool_Serial.Read(buf, out visitedGivers);
				try {
					// The three dictionaries are passed in their read order, and the handler does
					// not receive info.
					m_gameclient.ClientReceivePlayerQuests(activeQuests, previousQuests, visitedGivers);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceivePlayerQuests", __e, __e.StackTrace);
				}
				return "ClientReceivePlayerQuests";
			}
			case 54091: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceivePlayerActiveQuest", info);
					return "ClientReceivePlayerActiveQuest";
				}
				string quest;
				// A single string is the whole payload. Message 54190 carries the same one-string
				// layout to the server side for ServerSetPlayerActiveQuest.
				quest = buf.ReadString();
				try {
					m_gameclient.ClientReceivePlayerActiveQuest(quest);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceivePlayerActiveQuest", __e, __e.StackTrace);
				}
				return "ClientReceivePlayerActiveQuest";
			}
			case 61589: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdatePlayer", info);
					return "ClientUpdatePlayer";
				}
				string dataname;
				int maxarmor;
				int maxhp;
				int worth;
				int plevel;
				List<string> quests;
				bool maneuvers;
				Dictionary<string, int> skillLoadout;
				// The layout is a string, four 32-bit ints (16 bytes), the string list, one bit
				// for maneuvers and the string-to-int dictionary.
				dataname = buf.ReadString();
				maxarmor = buf.ReadInt32();
				maxhp = buf.ReadInt32();
				worth = buf.ReadInt32();
				plevel = buf.ReadInt32();
				s_System_Collections_Generic_List_string_Serial.Read(buf, out quests);
				// ReadBoolean takes a single bit in Lidgren. The int and string reads that follow
				// are still read in order from the bit position after it.
				maneuvers = buf.ReadBoolean();
				s_System_Collections_Generic_Dictionary_string_int_Serial.Read(buf, out skillLoadout);
				try {
					// The eight values are passed without info.
					m_gameclient.ClientUpdatePlayer(dataname, maxarmor, maxhp, worth, plevel, quests, maneuvers, skillLoadout);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdatePlayer", __e, __e.StackTrace);
				}
				return "ClientUpdatePlayer";
			}
			case 61590: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientPostFightDetails", info);
					return "ClientPostFightDetails";
				}
				// The prefab is a 16-bit short here. Other messages read prefab as Int32, so the
				// width depends on the message.
				short prefab;
				int killer;
				UnityEngine.Vector2 position;
				float facing;
				float time;
				int damage;
				prefab = buf.ReadInt16();
				killer = buf.ReadInt32();
				// Vector2 and Vector3 use dedicated serializers rather than raw float reads.
				s_UnityEngine_Vector2Serial.Read(buf, out position);
				// After the Vector2 come two floats and a 32-bit damage. The fixed part besides
				// the vector is 2 + 4 + 4 + 4 + 4 = 18 bytes.
				facing = buf.ReadFloat();
				time = buf.ReadFloat();
				damage = buf.ReadInt32();
				try {
					m_gameclient.ClientPostFightDetails(prefab, killer, position, facing, time, damage);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientPostFightDetails", __e, __e.StackTrace);
				}
				return "ClientPostFightDetails";
			}
			// No arguments and no info: the handler is called with nothing, so the message number
			// alone carries the meaning.
			case 22110: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientNoRoomForPickup", info);
					return "ClientNoRoomForPickup";
				}
				try {
					m_gameclient.ClientNoRoomForPickup();
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientNoRoomForPickup", __e, __e.StackTrace);
				}
				return "ClientNoRoomForPickup";
			}
			// One InventoryItem, decoded by the same s_InventoryItemSerial as in 37467, 34491 and
			// 4422. A layout change there affects all four messages.
			case 22111: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientConsumedItemOnPickup", info);
					return "ClientConsumedItemOnPickup";
				}
				InventoryItem item;
				s_InventoryItemSerial.Read(buf, out item);
				try {
					m_gameclient.ClientConsumedItemOnPickup(item);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientConsumedItemOnPickup", __e, __e.StackTrace);
				}
				return "ClientConsumedItemOnPickup";
			}
			// The stall string comes before the item. 37468 below keeps the same stall-first order
			// but sends an InventoryPosition instead of an item.
			case 37467: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdateInventoryItem", info);
					return "ClientUpdateInventoryItem";
				}
				string stall;
				InventoryItem item;
				stall = buf.ReadString();
				s_InventoryItemSerial.Read(buf, out item);
				try {
					m_gameclient.ClientUpdateInventoryItem(stall, item);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdateInventoryItem", __e, __e.StackTrace);
				}
				return "ClientUpdateInventoryItem";
			}
			case 37468: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientRemoveInventoryItem", info);
					return "ClientRemoveInventoryItem";
				}
				string stall;
				Inventory.InventoryPosition loc;
				stall = buf.ReadString();
				// The position is decoded by s_Inventory_InventoryPositionSerial, which 34491 and
				// the Server...Inv calls also use.
				s_Inventory_InventoryPositionSerial.Read(buf, out loc);
				try {
					m_gameclient.ClientRemoveInventoryItem(stall, loc);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientRemoveInventoryItem", __e, __e.StackTrace);
				}
				return "ClientRemoveInventoryItem";
			}
			case 7332: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientShowUnitChat", info);
					return "ClientShowUnitChat";
				}
				int unit;
				string text;
				float duration;
				AISpeechFormat format;
				string sound;
				string speaker;
				// The layout is a 32-bit unit, the text string, a float duration, one format byte,
				// and then the sound and speaker strings.
				unit = buf.ReadInt32();
				text = buf.ReadString();
				duration = buf.ReadFloat();
				format = (AISpeechFormat)buf.ReadByte();
				sound = buf.ReadString();
				speaker = buf.ReadString();
				try {
					m_gameclient.ClientShowUnitChat(unit, text, duration, format, sound, speaker);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientShowUnitChat", __e, __e.StackTrace);
				}
				return "ClientShowUnitChat";
			}
			// A 32-bit unit followed by a list of BatchSpeechData, so several speech entries for
			// one unit travel in one message, unlike the single line of 7332.
			case 7333: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientShowBatchSpeech", info);
					return "ClientShowBatchSpeech";
				}
				int unit;
				List<BatchSpeechData> speech;
				unit = buf.ReadInt32();
				s_System_Collections_Generic_List_BatchSpeechData_Serial.Read(buf, out speech);
				try {
					m_gameclient.ClientShowBatchSpeech(unit, speech);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientShowBatchSpeech", __e, __e.StackTrace);
				}
				return "ClientShowBatchSpeech";
			}
			// PlaneRecord goes through s_PlaneRecordSerial, which 44246 also uses. This case
			// passes info; 44246 does not.
			case 55110: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientAddPlane", info);
					return "ClientAddPlane";
				}
				PlaneRecord plane;
				s_PlaneRecordSerial.Read(buf, out plane);
				try {
					m_gameclient.ClientAddPlane(plane, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientAddPlane", __e, __e.StackTrace);
				}
				return "ClientAddPlane";
			}
			case 43727: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientDeathSummaryInformation", info);
					return "ClientDeathSummaryInformation";
				}
				// In this case the locals are declared and read in one statement. The wire order
				// is still the textual order of these lines.
				int killer = buf.ReadInt32();
				int killerPrefab = buf.ReadInt32();
				string killerName = buf.ReadString();
				int damage = buf.ReadInt32();
				int xpLost = buf.ReadInt32();
				int itemsLost = buf.ReadInt32();
				// Apart from killerName, every field here is a 32-bit int, 24 bytes across the
				// six.
				int currencyLost = buf.ReadInt32();
				try {
					m_gameclient.ClientDeathSummaryInformation(killer, killerPrefab, killerName, damage, xpLost, itemsLost, currencyLost);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientDeathSummaryInformation", __e, __e.StackTrace);
				}
				return "ClientDeathSummaryInformation";
			}
			case 59188: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientPortalResult", info);
					return "ClientPortalResult";
				}
				// A 32-bit portal id followed by a single success bit.
				int portal = buf.ReadInt32();
				bool success = buf.ReadBoolean();
				try {
					m_gameclient.ClientPortalResult(portal, success);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientPortalResult", __e, __e.StackTrace);
				}
				return "ClientPortalResult";
			}
			case 48573: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSwitchToServer", info);
					return "ClientSwitchToServer";
				}
				Copper.RegisteredHost host;
				// The RegisteredHost is the whole payload, and its serializer alone decides how
				// many bytes it takes.
				s_Copper_RegisteredHostSerial.Read(buf, out host);
				try {
					m_gameclient.ClientSwitchToServer(host);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSwitchToServer", __e, __e.StackTrace);
				}
				return "ClientSwitchToServer";
			}
			case 879: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "IncrementPlayerStats", info);
					return "IncrementPlayerStats";
				}
				Copper.PeerId player = default(Copper.PeerId);
				int stat;
				float amount;
				float time;
				UnityEngine.Vector3 position;
				bool local;
				// The PeerId comes first, then the stat int and two floats. Only after those does
				// the Vector3 follow.
				s_Copper_PeerIdSerial.Read(buf, out player);
				stat = buf.ReadInt32();
				amount = buf.ReadFloat();
				time = buf.ReadFloat();
				// The Vector3 is decoded after the two floats and before the trailing local bit,
				// so its serializer fixes where that bit sits.
				s_UnityEngine_Vector3Serial.Read(buf, out position);
				local = buf.ReadBoolean();
				try {
					m_gameclient.IncrementPlayerStats(player, stat, amount, time, position, local);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method IncrementPlayerStats", __e, __e.StackTrace);
				}
				return "IncrementPlayerStats";
			}
			// ClientWipePilot here and ClientWipePlaneProgress at 8951 both have no payload and
			// pass only info.
			case 4870: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientWipePilot", info);
					return "ClientWipePilot";
				}
				try {
					m_gameclient.ClientWipePilot(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientWipePilot", __e, __e.StackTrace);
				}
				return "ClientWipePilot";
			}
			case 8951: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientWipePlaneProgress", info);
					return "ClientWipePlaneProgress";
				}
				try {
					m_gameclient.ClientWipePlaneProgress(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientWipePlaneProgress", __e, __e.StackTrace);
				}
				return "ClientWipePlaneProgress";
			}
			case 32571: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientCloudEffect", info);
					return "ClientCloudEffect";
				}
				UnitScript.CloudType cloud;
				float strength;
				EffectType effect;
				float duration;
				int source;
				UnityEngine.Vector3 position;
				float radius;
				// The cloud type and the effect type are each a single byte, so these two enums
				// stay within 0–255 on the wire.
				cloud = (UnitScript.CloudType)buf.ReadByte();
				strength = buf.ReadFloat();
				effect = (EffectType)buf.ReadByte();
				duration = buf.ReadFloat();
				// After the two enum bytes and the two floats come a 32-bit source, the Vector3
				// and a float radius.
				source = buf.ReadInt32();
				s_UnityEngine_Vector3Serial.Read(buf, out position);
				radius = buf.ReadFloat();
				try {
					m_gameclient.ClientCloudEffect(cloud, strength, effect, duration, source, position, radius);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientCloudEffect", __e, __e.StackTrace);
				}
				return "ClientCloudEffect";
			}
			case 8267: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientKillBullet", info);
					return "ClientKillBullet";
				}
				BulletId bullet;
				KillInfo killinfo;
				float time;
				// The bullet id and the kill info are both composite types, read back to back
				// before the time float.
				s_BulletIdSerial.Read(buf, out bullet);
				s_KillInfoSerial.Read(buf, out killinfo);
				time = buf.ReadFloat();
				try {
					// The time float is the last field, and the handler also gets info, unlike
					// ClientShowDamage below.
					m_gameclient.ClientKillBullet(bullet, killinfo, time, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientKillBullet", __e, __e.StackTrace);
				}
				return "ClientKillBullet";
			}
			// KillInfo comes first, then a float damage. The same s_KillInfoSerial decodes kill
			// info in 8267 and 61050, so all three messages depend on its layout.
			case 29463: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientShowDamage", info);
					return "ClientShowDamage";
				}
				KillInfo killinfo;
				float damage;
				s_KillInfoSerial.Read(buf, out killinfo);
				damage = buf.ReadFloat();
				try {
					m_gameclient.ClientShowDamage(killinfo, damage);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientShowDamage", __e, __e.StackTrace);
				}
				return "ClientShowDamage";
			}
			case 23208: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSetClientMapInfo", info);
					return "ClientSetClientMapInfo";
				}
				ClientMapInfo mapInfo;
				// ClientMapInfo is the whole payload, and no info is passed.
				s_ClientMapInfoSerial.Read(buf, out mapInfo);
				try {
					m_gameclient.ClientSetClientMapInfo(mapInfo);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSetClientMapInfo", __e, __e.StackTrace);
				}
				return "ClientSetClientMapInfo";
			}
			case 44246: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSetPlaneRecord", info);
					return "ClientSetPlaneRecord";
				}
				PlaneRecord plane;
				s_PlaneRecordSerial.Read(buf, out plane);
				try {
					m_gameclient.ClientSetPlaneRecord(plane);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSetPlaneRecord", __e, __e.StackTrace);
				}
				return "ClientSetPlaneRecord";
			}
			case 34491: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientInvAdd", info);
					return "ClientInvAdd";
				}
				string stall;
				InventoryItem item;
				Inventory.InventoryPosition loc;
				UnityEngine.Vector3 position;
				int source;
				// Five parts in order: stall string, item, position in the inventory, world
				// Vector3 and a 32-bit source. The first three share serializers with 37467 and
				// 37468.
				stall = buf.ReadString();
				s_InventoryItemSerial.Read(buf, out item);
				s_Inventory_InventoryPositionSerial.Read(buf, out loc);
				s_UnityEngine_Vector3Serial.Read(buf, out position);
				source = buf.ReadInt32();
				try {
					m_gameclient.ClientInvAdd(stall, item, loc, position, source);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientInvAdd", __e, __e.StackTrace);
				}
				return "ClientInvAdd";
			}
			// 3732, 27395 and 58246 all start with a 32-bit setting id and differ only in the
			// value after it: a bit, a float or a string.
			case 3732: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSetDebugSetting", info);
					return "ClientSetDebugSetting";
				}
				int setting;
				bool val;
				setting = buf.ReadInt32();
				val = buf.ReadBoolean();
				try {
					m_gameclient.ClientSetDebugSetting(setting, val);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSetDebugSetting", __e, __e.StackTrace);
				}
				return "ClientSetDebugSetting";
			}
			case 27395: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSetFloatPlayerDebugSetting", info);
					return "ClientSetFloatPlayerDebugSetting";
				}
				int setting;
				float val;
				setting = buf.ReadInt32();
				val = buf.ReadFloat();
				try {
					m_gameclient.ClientSetFloatPlayerDebugSetting(setting, val);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSetFloatPlayerDebugSetting", __e, __e.StackTrace);
				}
				return "ClientSetFloatPlayerDebugSetting";
			}
			case 58246: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSetStringPlayerDebugSetting", info);
					return "ClientSetStringPlayerDebugSetting";
				}
				int setting;
				string val;
				setting = buf.ReadInt32();
				val = buf.ReadString();
				try {
					m_gameclient.ClientSetStringPlayerDebugSetting(setting, val);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSetStringPlayerDebugSetting", __e, __e.StackTrace);
				}
				return "ClientSetStringPlayerDebugSetting";
			}
			case 6848: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientClearPlayerDebugSetting", info);
					return "ClientClearPlayerDebugSetting";
				}
				GameServer.DebugSetting what;
				Copper.PeerId player = default(Copper.PeerId);
				// The debug setting kind is an enum byte here, while the Set...DebugSetting
				// messages identify the setting by an Int32.
				what = (GameServer.DebugSetting)buf.ReadByte();
				s_Copper_PeerIdSerial.Read(buf, out player);
				try {
					m_gameclient.ClientClearPlayerDebugSetting(what, player);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientClearPlayerDebugSetting", __e, __e.StackTrace);
				}
				return "ClientClearPlayerDebugSetting";
			}
			case 38376: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveTerrainTiles", info);
					return "ClientReceiveTerrainTiles";
				}
				float x;
				float y;
				int size;
				List<TerritoryTile> tiles;
				// Two floats and a 32-bit size, 12 bytes, come before the tile list.
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				size = buf.ReadInt32();
				s_System_Collections_Generic_List_TerritoryTile_Serial.Read(buf, out tiles);
				try {
					m_gameclient.ClientReceiveTerrainTiles(x, y, size, tiles);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveTerrainTiles", __e, __e.StackTrace);
				}
				return "ClientReceiveTerrainTiles";
			}
			case 59268: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveServerStats", info);
					return "ClientReceiveServerStats";
				}
				int units;
				float fps;
				float load;
				float upload;
				float download;
				bool overloaded;
				// One 32-bit unit count, four floats and one overloaded bit: 20 bytes plus a bit.
				units = buf.ReadInt32();
				fps = buf.ReadFloat();
				load = buf.ReadFloat();
				upload = buf.ReadFloat();
				download = buf.ReadFloat();
				overloaded = buf.ReadBoolean();
				try {
					m_gameclient.ClientReceiveServerStats(units, fps, load, upload, download, overloaded);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveServerStats", __e, __e.StackTrace);
				}
				return "ClientReceiveServerStats";
			}
			// Empty payload, and the handler is called with no arguments at all.
			case 24120: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientShowPlaneSelection", info);
					return "ClientShowPlaneSelection";
				}
				try {
					m_gameclient.ClientShowPlaneSelection();
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientShowPlaneSelection", __e, __e.StackTrace);
				}
				return "ClientShowPlaneSelection";
			}
			case 50687: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientTeleportToCoordinatesAfterTime", info);
					return "ClientTeleportToCoordinatesAfterTime";
				}
				// Here a declaration and its read alternate line by line. The order is still
				// where, then when, then stationaryTime.
				UnityEngine.Vector2 where;
				s_UnityEngine_Vector2Serial.Read(buf, out where);
				float when;
				when = buf.ReadFloat();
				float stationaryTime;
				stationaryTime = buf.ReadFloat();
				try {
					m_gameclient.ClientTeleportToCoordinatesAfterTime(where, when, stationaryTime);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientTeleportToCoordinatesAfterTime", __e, __e.StackTrace);
				}
				return "ClientTeleportToCoordinatesAfterTime";
			}
			case 502: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientCameraShake", info);
					return "ClientCameraShake";
				}
				float strength;
				float duration;
				// Two floats, strength then duration, 8 bytes.
				strength = buf.ReadFloat();
				duration = buf.ReadFloat();
				try {
					m_gameclient.ClientCameraShake(strength, duration);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientCameraShake", __e, __e.StackTrace);
				}
				return "ClientCameraShake";
			}
			case 18380: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSetNumBossesRemaining", info);
					return "ClientSetNumBossesRemaining";
				}
				int num;
				// One 32-bit count, and the handler gets no info.
				num = buf.ReadInt32();
				try {
					m_gameclient.ClientSetNumBossesRemaining(num);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSetNumBossesRemaining", __e, __e.StackTrace);
				}
				return "ClientSetNumBossesRemaining";
			}
			case 58535: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientInstantEffect", info);
					return "ClientInstantEffect";
				}
				InstantEffectRequest req;
				// The same s_InstantEffectRequestSerial decodes the request on the server side at
				// 60850, so one layout serves both directions.
				s_InstantEffectRequestSerial.Read(buf, out req);
				try {
					m_gameclient.ClientInstantEffect(req);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientInstantEffect", __e, __e.StackTrace);
				}
				return "ClientInstantEffect";
			}
			case 11177: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveRemotePlayerData", info);
					return "ClientReceiveRemotePlayerData";
				}
				int entityId;
				GeneralID character;
				string characterName;
				bool online;
				int level;
				Pilot pilot;
				Inventory.StandardInventory inventory;
				string plane;
				bool friend;
				entityId = buf.ReadInt32();
				// GeneralID is read with its own serializer. It is a different type from both the
				// int entity id before it and PeerId.
				s_GeneralIDSerial.Read(buf, out character);
				characterName = buf.ReadString();
				online = buf.ReadBoolean();
				level = buf.ReadInt32();
				// Pilot and the standard inventory are decoded back to back through their own
				// serializers, followed by the plane string and the friend bit.
				s_PilotSerial.Read(buf, out pilot);
				s_Inventory_StandardInventorySerial.Read(buf, out inventory);
				plane = buf.ReadString();
				friend = buf.ReadBoolean();
				try {
					m_gameclient.ClientReceiveRemotePlayerData(entityId, character, characterName, online, level, pilot, inventory, plane, friend);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveRemotePlayerData", __e, __e.StackTrace);
				}
				return "ClientReceiveRemotePlayerData";
			}
			case 33421: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveAbsenceOfRemotePlayerData", info);
					return "ClientReceiveAbsenceOfRemotePlayerData";
				}
				GeneralID character;
				// Only the GeneralID is sent, with no other field.
				s_GeneralIDSerial.Read(buf, out character);
				try {
					m_gameclient.ClientReceiveAbsenceOfRemotePlayerData(character);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveAbsenceOfRemotePlayerData", __e, __e.StackTrace);
				}
				return "ClientReceiveAbsenceOfRemotePlayerData";
			}
			case 1612: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientProximityChat", info);
					return "ClientProximityChat";
				}
				int entityId;
				GeneralID sender;
				string senderName;
				string text;
				short channel;
				bool local;
				int level;
				UnityEngine.Vector3 position;
				// Order: 32-bit entityId, GeneralID, two strings, the channel, the local bit, a
				// 32-bit level and the Vector3.
				entityId = buf.ReadInt32();
				s_GeneralIDSerial.Read(buf, out sender);
				senderName = buf.ReadString();
				text = buf.ReadString();
				// The channel is a 16-bit short on both the client and the server chat messages.
				channel = buf.ReadInt16();
				local = buf.ReadBoolean();
				level = buf.ReadInt32();
				s_UnityEngine_Vector3Serial.Read(buf, out position);
				try {
					m_gameclient.ClientProximityChat(entityId, sender, senderName, text, channel, local, level, position);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientProximityChat", __e, __e.StackTrace);
				}
				return "ClientProximityChat";
			}
			case 14789: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveText", info);
					return "ClientReceiveText";
				}
				string text;
				GameClient.ClientTextType type;
				text = buf.ReadString();
				// The text type is one byte cast to GameClient.ClientTextType with no range check.
				type = (GameClient.ClientTextType)buf.ReadByte();
				try {
					m_gameclient.ClientReceiveText(text, type);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveText", __e, __e.StackTrace);
				}
				return "ClientReceiveText";
			}
			case 62683: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ReceiveCurrentSubterritoryName", info);
					return "ReceiveCurrentSubterritoryName";
				}
				string name;
				// A single string, and the handler receives info as well.
				name = buf.ReadString();
				try {
					m_gameclient.ReceiveCurrentSubterritoryName(name, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ReceiveCurrentSubterritoryName", __e, __e.StackTrace);
				}
				return "ReceiveCurrentSubterritoryName";
			}
			// Empty payload and no arguments, like 22110.
			case 14528: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientCargoFull", info);
					return "ClientCargoFull";
				}
				try {
					m_gameclient.ClientCargoFull();
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientCargoFull", __e, __e.StackTrace);
				}
				return "ClientCargoFull";
			}
			case 33683: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveAIDebug", info);
					return "ClientReceiveAIDebug";
				}
				int unit;
				string text;
				// A 32-bit unit id and then a string.
				unit = buf.ReadInt32();
				text = buf.ReadString();
				try {
					m_gameclient.ClientReceiveAIDebug(unit, text);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveAIDebug", __e, __e.StackTrace);
				}
				return "ClientReceiveAIDebug";
			}
			case 54190: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSetPlayerActiveQuest", info);
					return "ServerSetPlayerActiveQuest";
				}
				string quest;
				// The server-side active quest message: one string, passed with info.
				quest = buf.ReadString();
				try {
					m_gameserver.ServerSetPlayerActiveQuest(quest, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSetPlayerActiveQuest", __e, __e.StackTrace);
				}
				return "ServerSetPlayerActiveQuest";
			}
			// Giver quest requests and answers are separate messages rather than one RPC. 54191
			// sends a giver id to the server, and 54192 below brings the quests back in a
			// dictionary keyed by string.
			case 54191: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestGiverQuests", info);
					return "ServerRequestGiverQuests";
				}
				string giverId;
				giverId = buf.ReadString();
				try {
					m_gameserver.ServerRequestGiverQuests(giverId, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestGiverQuests", __e, __e.StackTrace);
				}
				return "ServerRequestGiverQuests";
			}
			case 54192: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveGiverQuests", info);
					return "ClientReceiveGiverQuests";
				}
				string giverId;
				Dictionary<string, GiverQuestData> quests;
				giverId = buf.ReadString();
				s_System_Collections_Generic_Dictionary_string_GiverQuestData_Serial.Read(buf, out quests);
				try {
					m_gameclient.ClientReceiveGiverQuests(giverId, quests);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveGiverQuests", __e, __e.StackTrace);
				}
				return "ClientReceiveGiverQuests";
			}
			case 54193: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerCheckQuestAtGiver", info);
					return "ServerCheckQuestAtGiver";
				}
				string giverId;
				string questId;
				// 54193 and 54194 both read giverId and then questId, and differ only in the
				// handler method they call.
				giverId = buf.ReadString();
				questId = buf.ReadString();
				try {
					m_gameserver.ServerCheckQuestAtGiver(giverId, questId, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerCheckQuestAtGiver", __e, __e.StackTrace);
				}
				return "ServerCheckQuestAtGiver";
			}
			case 54194: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerAcceptQuestAtGiver", info);
					return "ServerAcceptQuestAtGiver";
				}
				string giverId;
				string questId;
				giverId = buf.ReadString();
				questId = buf.ReadString();
				try {
					m_gameserver.ServerAcceptQuestAtGiver(giverId, questId, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerAcceptQuestAtGiver", __e, __e.StackTrace);
				}
				return "ServerAcceptQuestAtGiver";
			}
			case 54195: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerEnterQuestGiver", info);
					return "ServerEnterQuestGiver";
				}
				string giverId;
				giverId = buf.ReadString();
				try {
					m_gameserver.ServerEnterQuestGiver(giverId, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerEnterQuestGiver", __e, __e.StackTrace);
				}
				return "ServerEnterQuestGiver";
			}
			case 54196: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveQuestCompletionInfo", info);
					return "ClientReceiveQuestCompletionInfo";
				}
				string questId;
				List<InstantLoot> questLoot;
				List<string> questItems;
				// questId, a list of InstantLoot, then a string list of quest items, each list
				// with its own serializer.
				questId = buf.ReadString();
				s_System_Collections_Generic_List_InstantLoot_Serial.Read(buf, out questLoot);
				s_System_Collections_Generic_List_string_Serial.Read(buf, out questItems);
				try {
					m_gameclient.ClientReceiveQuestCompletionInfo(questId, questLoot, questItems);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveQuestCompletionInfo", __e, __e.StackTrace);
				}
				return "ClientReceiveQuestCompletionInfo";
			}
			case 54197: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestQuestRewards", info);
					return "ServerRequestQuestRewards";
				}
				string questId;
				// A single questId; the rewards come back in a separate message, 54198.
				questId = buf.ReadString();
				try {
					m_gameserver.ServerRequestQuestRewards(questId, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestQuestRewards", __e, __e.StackTrace);
				}
				return "ServerRequestQuestRewards";
			}
			case 54198: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveQuestRewards", info);
					return "ClientReceiveQuestRewards";
				}
				string questId;
				List<QuestRewardData> rewards;
				// questId followed by the rewards list.
				questId = buf.ReadString();
				s_System_Collections_Generic_List_QuestRewardData_Serial.Read(buf, out rewards);
				try {
					m_gameclient.ClientReceiveQuestRewards(questId, rewards);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveQuestRewards", __e, __e.StackTrace);
				}
				return "ClientReceiveQuestRewards";
			}
			case 54199: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveIslandQuestNotification", info);
					return "ClientReceiveIslandQuestNotification";
				}
				int num;
				// One 32-bit number with no info.
				num = buf.ReadInt32();
				try {
					m_gameclient.ClientReceiveIslandQuestNotification(num);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveIslandQuestNotification", __e, __e.StackTrace);
				}
				return "ClientReceiveIslandQuestNotification";
			}
			case 54200: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerAcceptLegalNotice", info);
					return "ServerAcceptLegalNotice";
				}
				string questId;
				LegalNoticeAcceptance acceptance;
				questId = buf.ReadString();
				// LegalNoticeAcceptance is decoded after the id string. The same type appears as
				// the dictionary values in 54201, so one serializer change affects both.
				s_LegalNoticeAcceptanceSerial.Read(buf, out acceptance);
				try {
					m_gameserver.ServerAcceptLegalNotice(questId, acceptance, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerAcceptLegalNotice", __e, __e.StackTrace);
				}
				return "ServerAcceptLegalNotice";
			}
			case 54201: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdateLegalNoticeAcceptances", info);
					return "ClientUpdateLegalNoticeAcceptances";
				}
				Dictionary<string, LegalNoticeAcceptance> acceptances;
				// The whole set of acceptances arrives at once, keyed by string.
				s_System_Collections_Generic_Dictionary_string_LegalNoticeAcceptance_Serial.Read(buf, out acceptances);
				try {
					m_gameclient.ClientUpdateLegalNoticeAcceptances(acceptances);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdateLegalNoticeAcceptances", __e, __e.StackTrace);
				}
				return "ClientUpdateLegalNoticeAcceptances";
			}
			case 54290: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveStoreContent", info);
					return "ClientReceiveStoreContent";
				}
				string stallId;
				List<StoreShelve> shelves;
				// The stall id string comes before the shelf list.
				stallId = buf.ReadString();
				s_System_Collections_Generic_List_StoreShelve_Serial.Read(buf, out shelves);
				try {
					m_gameclient.ClientReceiveStoreContent(stallId, shelves);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveStoreContent", __e, __e.StackTrace);
				}
				return "ClientReceiveStoreContent";
			}
			case 54391: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientNotificationGiveCurrencyForPilotXp", info);
					return "ClientNotificationGiveCurrencyForPilotXp";
				}
				int amount;
				string currency;
				int xp;
				// Order: 32-bit amount, currency string, 32-bit xp.
				amount = buf.ReadInt32();
				currency = buf.ReadString();
				xp = buf.ReadInt32();
				try {
					m_gameclient.ClientNotificationGiveCurrencyForPilotXp(amount, currency, xp, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientNotificationGiveCurrencyForPilotXp", __e, __e.StackTrace);
				}
				return "ClientNotificationGiveCurrencyForPilotXp";
			}
			case 54390: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientNotificationGiveProduct", info);
					return "ClientNotificationGiveProduct";
				}
				GeneralID character;
				string product;
				string title;
				string description;
				string img;
				// GeneralID first, then four strings: product, title, description and image.
				s_GeneralIDSerial.Read(buf, out character);
				product = buf.ReadString();
				title = buf.ReadString();
				description = buf.ReadString();
				img = buf.ReadString();
				try {
					m_gameclient.ClientNotificationGiveProduct(character, product, title, description, img, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientNotificationGiveProduct", __e, __e.StackTrace);
				}
				return "ClientNotificationGiveProduct";
			}
			case 54295: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerEnterStore", info);
					return "ServerEnterStore";
				}
				string stallId;
				// One stall id, passed with info.
				stallId = buf.ReadString();
				try {
					m_gameserver.ServerEnterStore(stallId, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerEnterStore", __e, __e.StackTrace);
				}
				return "ServerEnterStore";
			}
			case 54296: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerPurchaseInStore", info);
					return "ServerPurchaseInStore";
				}
				string stall;
				string shelf;
				string product;
				string currency;
				string token;
				stall = buf.ReadString();
				shelf = buf.ReadString();
				product = buf.ReadString();
				currency = buf.ReadString();
				token = buf.ReadString();
				// The incoming-call id comes after all the ordinary arguments. That is why it is
				// read last, after the token string.
				ushort rpcid;
				Copper.RPCResult<string> __rpcresult;
				rpcid = buf.ReadUInt16();
				// The pooled result object is bound to this dispatcher, to the sender's peer id
				// and to the reply name. The handler can then answer later without holding the
				// original packet.
				__rpcresult = Copper.RPCResultPool<string>.Get(rpcid, this, info.SenderId, "RpcServerPurchaseInStore");
				// NetTime.Now is a double in seconds since process start. Casting to float loses
				// precision as uptime grows, so the deadline is only approximate. For example,
				// 1000.25 + a 30 s timeout gives 1030.25.
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				// The key pairs the sender with the call id, because two peers can use the same
				// ushort id at once. Dictionary.Add throws if the same pair is still pending, and
				// that happens before the handler is called.
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					// The result object is passed first, so the handler may answer now or later.
					// Any of these answers completes the call.
					m_gameserver.ServerPurchaseInStore(__rpcresult, stall, shelf, product, currency, token, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerPurchaseInStore", __e, __e.StackTrace);
					// If the handler throws before answering, the caller is still told. It gets
					// the exception text as the fault, so it is not left waiting until the
					// timeout.
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerPurchaseInStore";
			}
			case 54297: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerGetBuyCurrencyPackages", info);
					return "ServerGetBuyCurrencyPackages";
				}
				string stall;
				ushort rpcid;
				Copper.RPCResult<List<StoreCurrencyPackage>> __rpcresult;
				stall = buf.ReadString();
				// The stall string is the only argument, so the call id follows it directly.
				rpcid = buf.ReadUInt16();
				// This result type must match the one the caller's future was created with,
				// because the 52428 case on the caller picks its decoder from that type.
				__rpcresult = Copper.RPCResultPool<List<StoreCurrencyPackage>>.Get(rpcid, this, info.SenderId, "RpcServerGetBuyCurrencyPackages");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerGetBuyCurrencyPackages(__rpcresult, stall, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerGetBuyCurrencyPackages", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerGetBuyCurrencyPackages";
			}
			case 54298: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestBuyCurrencyPackage", info);
					return "ServerRequestBuyCurrencyPackage";
				}
				string stall;
				string package;
				stall = buf.ReadString();
				package = buf.ReadString();
				ushort rpcid;
				Copper.RPCResult<string> __rpcresult;
				// Two strings come before the call id, stall and then package.
				rpcid = buf.ReadUInt16();
				__rpcresult = Copper.RPCResultPool<string>.Get(rpcid, this, info.SenderId, "RpcServerRequestBuyCurrencyPackage");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerRequestBuyCurrencyPackage(__rpcresult, stall, package, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestBuyCurrencyPackage", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerRequestBuyCurrencyPackage";
			}
			case 54254: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientRequestBuyCurrencyPackageCompleted", info);
					return "ClientRequestBuyCurrencyPackageCompleted";
				}
				string package;
				bool success;
				string token;
				package = buf.ReadString();
				// A package string, a success bit and then a token string.
				success = buf.ReadBoolean();
				token = buf.ReadString();
				try {
					m_gameclient.ClientRequestBuyCurrencyPackageCompleted(package, success, token);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientRequestBuyCurrencyPackageCompleted", __e, __e.StackTrace);
				}
				return "ClientRequestBuyCurrencyPackageCompleted";
			}
			case 54299: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientRequestBuyCurrencyPackage", info);
					return "ClientRequestBuyCurrencyPackage";
				}
				string stall;
				string package;
				GeneralID character;
				string credentials;
				string img;
				stall = buf.ReadString();
				package = buf.ReadString();
				// The character id sits between the two strings and the credentials, so its
				// serializer fixes where the credentials start.
				s_GeneralIDSerial.Read(buf, out character);
				credentials = buf.ReadString();
				img = buf.ReadString();
				try {
					m_gameclient.ClientRequestBuyCurrencyPackage(stall, package, character, credentials, img);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientRequestBuyCurrencyPackage", __e, __e.StackTrace);
				}
				return "ClientRequestBuyCurrencyPackage";
			}
			case 54300: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestBuyCurrencyPackageResponse", info);
					return "ServerRequestBuyCurrencyPackageResponse";
				}
				string stall;
				string package;
				string token;
				// Three strings, stall, package and token, and no call id: this response is a
				// plain message, not an RPC.
				stall = buf.ReadString();
				package = buf.ReadString();
				token = buf.ReadString();
				try {
					m_gameserver.ServerRequestBuyCurrencyPackageResponse(stall, package, token, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestBuyCurrencyPackageResponse", __e, __e.StackTrace);
				}
				return "ServerRequestBuyCurrencyPackageResponse";
			}
			case 16147: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReplaceInventory", info);
					return "ClientReplaceInventory";
				}
				Inventory.StandardInventory inventory;
				// The whole inventory is decoded in one serializer read and handed over without
				// info.
				s_Inventory_StandardInventorySerial.Read(buf, out inventory);
				try {
					m_gameclient.ClientReplaceInventory(inventory);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReplaceInventory", __e, __e.StackTrace);
				}
				return "ClientReplaceInventory";
			}
			case 16148: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReplaceInventoryAndPickup", info);
					return "ClientReplaceInventoryAndPickup";
				}
				Inventory.StandardInventory inventory;
				List<int> pickups = null;
				s_Inventory_StandardInventorySerial.Read(buf, out inventory);
				// The int list of pickups follows the inventory, so its start depends on where the
				// inventory serializer stops.
				s_System_Collections_Generic_List_int_Serial.Read(buf, out pickups);
				try {
					m_gameclient.ClientReplaceInventoryAndPickup(inventory, pickups);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReplaceInventoryAndPickup", __e, __e.StackTrace);
				}
				return "ClientReplaceInventoryAndPickup";
			}
			// One 32-bit audit value and no info.
			case 23009: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientOnAuditChange", info);
					return "ClientOnAuditChange";
				}
				int audit;
				audit = buf.ReadInt32();
				try {
					m_gameclient.ClientOnAuditChange(audit);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientOnAuditChange", __e, __e.StackTrace);
				}
				return "ClientOnAuditChange";
			}
			case 23010: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientCaptureScreen", info);
					return "ClientCaptureScreen";
				}
				string first;
				string second;
				string third;
				string fourth;
				// Four strings, read in first-to-fourth order.
				first = buf.ReadString();
				second = buf.ReadString();
				third = buf.ReadString();
				fourth = buf.ReadString();
				try {
					m_gameclient.ClientCaptureScreen(first, second, third, fourth);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientCaptureScreen", __e, __e.StackTrace);
				}
				return "ClientCaptureScreen";
			}
			case 35053: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceivePortalUpdate", info);
					return "ClientReceivePortalUpdate";
				}
				// Two 32-bit ints, portal then state.
				int portal = buf.ReadInt32();
				int state = buf.ReadInt32();
				try {
					m_gameclient.ClientReceivePortalUpdate(portal, state);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceivePortalUpdate", __e, __e.StackTrace);
				}
				return "ClientReceivePortalUpdate";
			}
			case 35051: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveReliableStats", info);
					return "ClientReceiveReliableStats";
				}
				// A 32-bit player count then two floats, 12 bytes. Unlike 59268, this handler gets
				// info.
				int players = buf.ReadInt32();
				float fps = buf.ReadFloat();
				float load = buf.ReadFloat();
				try {
					m_gameclient.ClientReceiveReliableStats(players, fps, load, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveReliableStats", __e, __e.StackTrace);
				}
				return "ClientReceiveReliableStats";
			}
			case 3276: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerCreateViewpointUnitAtPosition", info);
					return "ServerCreateViewpointUnitAtPosition";
				}
				UnityEngine.Vector2 pos;
				// One Vector2. 34455 for ServerMoveViewpoint uses the same single-Vector2 layout.
				s_UnityEngine_Vector2Serial.Read(buf, out pos);
				try {
					m_gameserver.ServerCreateViewpointUnitAtPosition(pos, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerCreateViewpointUnitAtPosition", __e, __e.StackTrace);
				}
				return "ServerCreateViewpointUnitAtPosition";
			}
			// No payload; only info is passed.
			case 3761: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRemoveViewportUnit", info);
					return "ServerRemoveViewportUnit";
				}
				try {
					m_gameserver.ServerRemoveViewportUnit(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRemoveViewportUnit", __e, __e.StackTrace);
				}
				return "ServerRemoveViewportUnit";
			}
			case 15839: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestChangePlayerPlane", info);
					return "ServerRequestChangePlayerPlane";
				}
				string plane;
				// One plane string.
				plane = buf.ReadString();
				try {
					m_gameserver.ServerRequestChangePlayerPlane(plane, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestChangePlayerPlane", __e, __e.StackTrace);
				}
				return "ServerRequestChangePlayerPlane";
			}
			case 4940: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestSpawnPlayerPlane", info);
					return "ServerRequestSpawnPlayerPlane";
				}
				string plane;
				bool respawn;
				GeneralID character;
				// The plane string, the respawn bit and then the GeneralID.
				plane = buf.ReadString();
				respawn = buf.ReadBoolean();
				s_GeneralIDSerial.Read(buf, out character);
				try {
					m_gameserver.ServerRequestSpawnPlayerPlane(plane, respawn, character, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestSpawnPlayerPlane", __e, __e.StackTrace);
				}
				return "ServerRequestSpawnPlayerPlane";
			}
			case 54849: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestCreateCharacter", info);
					return "ServerRequestCreateCharacter";
				}
				string characterName;
				string plane;
				// Two strings, characterName then plane.
				characterName = buf.ReadString();
				plane = buf.ReadString();
				try {
					m_gameserver.ServerRequestCreateCharacter(characterName, plane, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestCreateCharacter", __e, __e.StackTrace);
				}
				return "ServerRequestCreateCharacter";
			}
			case 4060: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSendMeToTutorial", info);
					return "ServerSendMeToTutorial";
				}
				string level;
				// One level string.
				level = buf.ReadString();
				try {
					m_gameserver.ServerSendMeToTutorial(level, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSendMeToTutorial", __e, __e.StackTrace);
				}
				return "ServerSendMeToTutorial";
			}
			// 60494 and 60495 carry no payload and differ only in the handler method called.
			case 60494: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "SendMarkDungeonFinished", info);
					return "SendMarkDungeonFinished";
				}
				try {
					m_gameserver.SendMarkDungeonFinished(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method SendMarkDungeonFinished", __e, __e.StackTrace);
				}
				return "SendMarkDungeonFinished";
			}
			case 60495: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "SendResetDungeonFinished", info);
					return "SendResetDungeonFinished";
				}
				try {
					m_gameserver.SendResetDungeonFinished(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method SendResetDungeonFinished", __e, __e.StackTrace);
				}
				return "SendResetDungeonFinished";
			}
			// 28737 sends no data; 28738 below adds one nexus string.
			case 28737: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSendMeToNexus", info);
					return "ServerSendMeToNexus";
				}
				try {
					m_gameserver.ServerSendMeToNexus(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSendMeToNexus", __e, __e.StackTrace);
				}
				return "ServerSendMeToNexus";
			}
			case 28738: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSendMeToOtherNexus", info);
					return "ServerSendMeToOtherNexus";
				}
				string nexus;
				nexus = buf.ReadString();
				try {
					m_gameserver.ServerSendMeToOtherNexus(nexus, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSendMeToOtherNexus", __e, __e.StackTrace);
				}
				return "ServerSendMeToOtherNexus";
			}
			case 43982: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSendMeThroughPortal", info);
					return "ServerSendMeThroughPortal";
				}
				int id;
				// One 32-bit portal id.
				id = buf.ReadInt32();
				try {
					m_gameserver.ServerSendMeThroughPortal(id, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSendMeThroughPortal", __e, __e.StackTrace);
				}
				return "ServerSendMeThroughPortal";
			}
			case 43983: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSendMeToPlayerServer", info);
					return "ServerSendMeToPlayerServer";
				}
				GeneralID who;
				// A GeneralID only; 12509 and 33421 have the same layout.
				s_GeneralIDSerial.Read(buf, out who);
				try {
					m_gameserver.ServerSendMeToPlayerServer(who, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSendMeToPlayerServer", __e, __e.StackTrace);
				}
				return "ServerSendMeToPlayerServer";
			}
			case 28035: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSetSessionTicket", info);
					return "ServerSetSessionTicket";
				}
				string authtix;
				string pToken;
				string email;
				authtix = buf.ReadString();
				// The three strings are read in order as ticket, token and email. They are passed
				// straight to the handler without checks.
				pToken = buf.ReadString();
				email = buf.ReadString();
				try {
					m_gameserver.ServerSetSessionTicket(authtix, pToken, email, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSetSessionTicket", __e, __e.StackTrace);
				}
				return "ServerSetSessionTicket";
			}
			case 29486: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "SlashCommand", info);
					return "SlashCommand";
				}
				List<string> words;
				// The slash command arrives already split into words. An empty list is still
				// passed to the handler.
				s_System_Collections_Generic_List_string_Serial.Read(buf, out words);
				try {
					m_gameserver.SlashCommand(words, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method SlashCommand", __e, __e.StackTrace);
				}
				return "SlashCommand";
			}
			case 12509: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestRemotePlayerData", info);
					return "ServerRequestRemotePlayerData";
				}
				GeneralID who;
				s_GeneralIDSerial.Read(buf, out who);
				try {
					m_gameserver.ServerRequestRemotePlayerData(who, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestRemotePlayerData", __e, __e.StackTrace);
				}
				return "ServerRequestRemotePlayerData";
			}
			// The text string comes first and then the channel.
			case 11732: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerProximityChat", info);
					return "ServerProximityChat";
				}
				string text;
				short channel;
				text = buf.ReadString();
				channel = buf.ReadInt16();
				try {
					m_gameserver.ServerProximityChat(text, channel, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerProximityChat", __e, __e.StackTrace);
				}
				return "ServerProximityChat";
			}
			case 19540: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerWatchAI", info);
					return "ServerWatchAI";
				}
				int unit;
				// One 32-bit unit id.
				unit = buf.ReadInt32();
				try {
					m_gameserver.ServerWatchAI(unit, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerWatchAI", __e, __e.StackTrace);
				}
				return "ServerWatchAI";
			}
			case 17500: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSpectate", info);
					return "ServerSpectate";
				}
				// This call has no arguments of its own, so the call id is the only payload after
				// the message number.
				ushort rpcid;
				Copper.RPCResult<bool> __rpcresult;
				rpcid = buf.ReadUInt16();
				// The result type here is bool, so the reply carries a success flag followed by a
				// boolean value.
				__rpcresult = Copper.RPCResultPool<bool>.Get(rpcid, this, info.SenderId, "RpcServerSpectate");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerSpectate(__rpcresult, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSpectate", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerSpectate";
			}
			case 34455: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerMoveViewpoint", info);
					return "ServerMoveViewpoint";
				}
				UnityEngine.Vector2 pos;
				// One Vector2, the same layout as 3276.
				s_UnityEngine_Vector2Serial.Read(buf, out pos);
				try {
					m_gameserver.ServerMoveViewpoint(pos, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerMoveViewpoint", __e, __e.StackTrace);
				}
				return "ServerMoveViewpoint";
			}
			case 14265: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerViewpointFollow", info);
					return "ServerViewpointFollow";
				}
				string name;
				ushort rpcid;
				Copper.RPCResult<int> __rpcresult;
				// The name comes before the call id, matching the order in which the sender writes
				// the arguments.
				name = buf.ReadString();
				rpcid = buf.ReadUInt16();
				// The int result lets the handler send back a number; what it means is up to
				// ServerViewpointFollow.
				__rpcresult = Copper.RPCResultPool<int>.Get(rpcid, this, info.SenderId, "RpcServerViewpointFollow");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerViewpointFollow(__rpcresult, name, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerViewpointFollow", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerViewpointFollow";
			}
			case 13948: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportPlaneLevel", info);
					return "ServerReportPlaneLevel";
				}
				// A 32-bit level and two floats, 12 bytes.
				int level = buf.ReadInt32();
				float x = buf.ReadFloat();
				float y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportPlaneLevel(level, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportPlaneLevel", __e, __e.StackTrace);
				}
				return "ServerReportPlaneLevel";
			}
			case 13947: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportPlayerSkillTrigger", info);
					return "ServerReportPlayerSkillTrigger";
				}
				SkillTriggerType trigger;
				// The trigger is a one-byte enum, followed by three floats in the order amount, x
				// and y.
				trigger = (SkillTriggerType)buf.ReadByte();
				float amount = buf.ReadFloat();
				float x = buf.ReadFloat();
				float y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportPlayerSkillTrigger(trigger, amount, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportPlayerSkillTrigger", __e, __e.StackTrace);
				}
				return "ServerReportPlayerSkillTrigger";
			}
			case 13949: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportDamageBoost", info);
					return "ServerReportDamageBoost";
				}
				// Four floats, boost, duration, x and y, 16 bytes.
				float boost = buf.ReadFloat();
				float duration = buf.ReadFloat();
				float x = buf.ReadFloat();
				float y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportDamageBoost(boost, duration, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportDamageBoost", __e, __e.StackTrace);
				}
				return "ServerReportDamageBoost";
			}
			case 4422: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportItemPickup", info);
					return "ServerReportItemPickup";
				}
				Copper.PeerId owner = default(Copper.PeerId);
				InventoryItem item;
				UnityEngine.Vector3 position;
				int source;
				float x;
				float y;
				// The owner PeerId is read before the item, as in the other item messages that
				// carry an owner.
				s_Copper_PeerIdSerial.Read(buf, out owner);
				s_InventoryItemSerial.Read(buf, out item);
				// After the owner and the item come a Vector3, a 32-bit source and two floats.
				s_UnityEngine_Vector3Serial.Read(buf, out position);
				source = buf.ReadInt32();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportItemPickup(owner, item, position, source, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportItemPickup", __e, __e.StackTrace);
				}
				return "ServerReportItemPickup";
			}
			case 13289: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportPlayerEffect", info);
					return "ServerReportPlayerEffect";
				}
				EffectType effect;
				float strength;
				float duration;
				float x;
				float y;
				// One effect byte and four floats, 17 bytes.
				effect = (EffectType)buf.ReadByte();
				strength = buf.ReadFloat();
				duration = buf.ReadFloat();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportPlayerEffect(effect, strength, duration, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportPlayerEffect", __e, __e.StackTrace);
				}
				return "ServerReportPlayerEffect";
			}
			case 27910: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportCloudHeal", info);
					return "ServerReportCloudHeal";
				}
				int cloud;
				int target;
				float amount;
				float duration;
				float x;
				float y;
				// Two 32-bit ints and four floats, 24 bytes.
				cloud = buf.ReadInt32();
				target = buf.ReadInt32();
				amount = buf.ReadFloat();
				duration = buf.ReadFloat();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportCloudHeal(cloud, target, amount, duration, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportCloudHeal", __e, __e.StackTrace);
				}
				return "ServerReportCloudHeal";
			}
			case 27911: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportCloudEffect", info);
					return "ServerReportCloudEffect";
				}
				int cloud;
				int target;
				float x;
				float y;
				// Two ints and two floats, 16 bytes. This is the layout of 27910 without amount
				// and duration.
				cloud = buf.ReadInt32();
				target = buf.ReadInt32();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportCloudEffect(cloud, target, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportCloudEffect", __e, __e.StackTrace);
				}
				return "ServerReportCloudEffect";
			}
			case 61257: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReceivePlayerInput", info);
					return "ServerReceivePlayerInput";
				}
				ALInputAction action;
				float x;
				float y;
				// The ALInputAction is read first through its serializer, then the two floats.
				s_ALInputActionSerial.Read(buf, out action);
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerReceivePlayerInput(action, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReceivePlayerInput", __e, __e.StackTrace);
				}
				return "ServerReceivePlayerInput";
			}
			case 60850: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerShowInstantEffect", info);
					return "ServerShowInstantEffect";
				}
				InstantEffectRequest req;
				s_InstantEffectRequestSerial.Read(buf, out req);
				try {
					m_gameserver.ServerShowInstantEffect(req, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerShowInstantEffect", __e, __e.StackTrace);
				}
				return "ServerShowInstantEffect";
			}
			case 65037: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "UpdatePlayerSkills", info);
					return "UpdatePlayerSkills";
				}
				int points;
				Dictionary<string, int> skills;
				// A 32-bit points value and then a string-to-int dictionary.
				points = buf.ReadInt32();
				s_System_Collections_Generic_Dictionary_string_int_Serial.Read(buf, out skills);
				try {
					m_gameclient.UpdatePlayerSkills(points, skills);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method UpdatePlayerSkills", __e, __e.StackTrace);
				}
				return "UpdatePlayerSkills";
			}
			case 65038: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "TriggerPlayerSkill", info);
					return "TriggerPlayerSkill";
				}
				SkillTriggerType trigger;
				float amount;
				// One trigger byte and one float, 5 bytes.
				trigger = (SkillTriggerType)buf.ReadByte();
				amount = buf.ReadFloat();
				try {
					m_gameclient.TriggerPlayerSkill(trigger, amount);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method TriggerPlayerSkill", __e, __e.StackTrace);
				}
				return "TriggerPlayerSkill";
			}
			case 65039: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestSkillChange", info);
					return "ServerRequestSkillChange";
				}
				string skill;
				int level;
				float x;
				float y;
				// The skill string, a 32-bit level and two floats.
				skill = buf.ReadString();
				level = buf.ReadInt32();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerRequestSkillChange(skill, level, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestSkillChange", __e, __e.StackTrace);
				}
				return "ServerRequestSkillChange";
			}
			case 65040: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSkillChangeError", info);
					return "ClientSkillChangeError";
				}
				string error;
				// One error string.
				error = buf.ReadString();
				try {
					m_gameclient.ClientSkillChangeError(error);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSkillChangeError", __e, __e.StackTrace);
				}
				return "ClientSkillChangeError";
			}
			case 65041: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientPilotCheatState", info);
					return "ClientPilotCheatState";
				}
				bool state;
				// A single bit is the whole payload.
				state = buf.ReadBoolean();
				try {
					m_gameclient.ClientPilotCheatState(state);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientPilotCheatState", __e, __e.StackTrace);
				}
				return "ClientPilotCheatState";
			}
			case 65042: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestSkillLoadoutChange", info);
					return "ServerRequestSkillLoadoutChange";
				}
				int loadout;
				float x;
				float y;
				// 65042 and 65044 share this layout, a 32-bit loadout and two floats, and differ
				// only in the handler called.
				loadout = buf.ReadInt32();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerRequestSkillLoadoutChange(loadout, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestSkillLoadoutChange", __e, __e.StackTrace);
				}
				return "ServerRequestSkillLoadoutChange";
			}
			// Although 65038 nearby goes to the client, this message goes to m_gameserver and is
			// gated by its flag. It appends a 32-bit target after the byte and the float.
			case 65043: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "TriggerOtherPlayerSkill", info);
					return "TriggerOtherPlayerSkill";
				}
				SkillTriggerType trigger;
				float amount;
				int target;
				trigger = (SkillTriggerType)buf.ReadByte();
				amount = buf.ReadFloat();
				target = buf.ReadInt32();
				try {
					m_gameserver.TriggerOtherPlayerSkill(trigger, amount, target, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method TriggerOtherPlayerSkill", __e, __e.StackTrace);
				}
				return "TriggerOtherPlayerSkill";
			}
			case 65044: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestSkillLoadoutWipe", info);
					return "ServerRequestSkillLoadoutWipe";
				}
				int loadout;
				float x;
				float y;
				loadout = buf.ReadInt32();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerRequestSkillLoadoutWipe(loadout, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestSkillLoadoutWipe", __e, __e.StackTrace);
				}
				return "ServerRequestSkillLoadoutWipe";
			}
			case 49275: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSetFloatPlayerDebugSetting", info);
					return "ServerSetFloatPlayerDebugSetting";
				}
				int setting;
				float val;
				// A 32-bit setting and a float; the client-side counterpart is 27395.
				setting = buf.ReadInt32();
				val = buf.ReadFloat();
				try {
					m_gameserver.ServerSetFloatPlayerDebugSetting(setting, val, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSetFloatPlayerDebugSetting", __e, __e.StackTrace);
				}
				return "ServerSetFloatPlayerDebugSetting";
			}
			case 15630: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSetStringPlayerDebugSetting", info);
					return "ServerSetStringPlayerDebugSetting";
				}
				int setting;
				string val;
				// A 32-bit setting and a string; the client-side counterpart is 58246.
				setting = buf.ReadInt32();
				val = buf.ReadString();
				try {
					m_gameserver.ServerSetStringPlayerDebugSetting(setting, val, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSetStringPlayerDebugSetting", __e, __e.StackTrace);
				}
				return "ServerSetStringPlayerDebugSetting";
			}
			case 30792: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerClearPlayerDebugSetting", info);
					return "ServerClearPlayerDebugSetting";
				}
				GameServer.DebugSetting what;
				// Only the one-byte setting kind; the client version at 6848 also carries a
				// PeerId.
				what = (GameServer.DebugSetting)buf.ReadByte();
				try {
					m_gameserver.ServerClearPlayerDebugSetting(what, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerClearPlayerDebugSetting", __e, __e.StackTrace);
				}
				return "ServerClearPlayerDebugSetting";
			}
			case 60903: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerInvApplySort", info);
					return "ServerInvApplySort";
				}
				string stall;
				int loc;
				// Every Server...Inv RPC reads its arguments in declaration order, then the ushort
				// call id. Adding an argument means inserting its read before the rpcid read.
				ushort rpcid;
				Copper.RPCResult<bool> __rpcresult;
				stall = buf.ReadString();
				loc = buf.ReadInt32();
				rpcid = buf.ReadUInt16();
				__rpcresult = Copper.RPCResultPool<bool>.Get(rpcid, this, info.SenderId, "RpcServerInvApplySort");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				// The pending entry must exist before the handler runs. A handler that answers
				// straight away will look the entry up by this key.
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerInvApplySort(__rpcresult, stall, loc, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerInvApplySort", __e, __e.StackTrace);
					// The fault string is the whole exception text, stack trace included, because
					// it is produced by ToString.
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerInvApplySort";
			}
			case 17407: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerInvSwapItems", info);
					return "ServerInvSwapItems";
				}
				string fromStall;
				Inventory.InventoryPosition fromLoc;
				string toStall;
				Inventory.InventoryPosition toLoc;
				ushort rpcid;
				Copper.RPCResult<int> __rpcresult;
				fromStall = buf.ReadString();
				s_Inventory_InventoryPositionSerial.Read(buf, out fromLoc);
				toStall = buf.ReadString();
				// Both positions go through the same serializer, so the source and target layouts
				// must stay identical.
				s_Inventory_InventoryPositionSerial.Read(buf, out toLoc);
				rpcid = buf.ReadUInt16();
				__rpcresult = Copper.RPCResultPool<int>.Get(rpcid, this, info.SenderId, "RpcServerInvSwapItems");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerInvSwapItems(__rpcresult, fromStall, fromLoc, toStall, toLoc, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerInvSwapItems", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerInvSwapItems";
			}
			case 60901: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerInvRemoveItem", info);
					return "ServerInvRemoveItem";
				}
				string stall;
				Inventory.InventoryPosition loc;
				GameServer.ItemDestination dest;
				ushort rpcid;
				Copper.RPCResult<int> __rpcresult;
				stall = buf.ReadString();
				s_Inventory_InventoryPositionSerial.Read(buf, out loc);
				// The destination goes on the wire as a single byte. An enum value above 255 would
				// be truncated on the sending side.
				dest = (GameServer.ItemDestination)buf.ReadByte();
				rpcid = buf.ReadUInt16();
				__rpcresult = Copper.RPCResultPool<int>.Get(rpcid, this, info.SenderId, "RpcServerInvRemoveItem");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerInvRemoveItem(__rpcresult, stall, loc, dest, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerInvRemoveItem", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerInvRemoveItem";
			}
			case 60902: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerInvConsumeItem", info);
					return "ServerInvConsumeItem";
				}
				string stall;
				Inventory.InventoryPosition loc;
				ushort rpcid;
				Copper.RPCResult<GameServer.ConsumeItemResult> __rpcresult;
				stall = buf.ReadString();
				s_Inventory_InventoryPositionSerial.Read(buf, out loc);
				rpcid = buf.ReadUInt16();
				// This result uses a struct type. The reply branch for it at message 52428 has to
				// use the matching serializer.
				__rpcresult = Copper.RPCResultPool<GameServer.ConsumeItemResult>.Get(rpcid, this, info.SenderId, "RpcServerInvConsumeItem");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerInvConsumeItem(__rpcresult, stall, loc, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerInvConsumeItem", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerInvConsumeItem";
			}
			// Same stall and position as 60902, but the result type is int.
			case 60904: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerInvAccumulateItem", info);
					return "ServerInvAccumulateItem";
				}
				string stall;
				Inventory.InventoryPosition loc;
				ushort rpcid;
				Copper.RPCResult<int> __rpcresult;
				stall = buf.ReadString();
				s_Inventory_InventoryPositionSerial.Read(buf, out loc);
				rpcid = buf.ReadUInt16();
				__rpcresult = Copper.RPCResultPool<int>.Get(rpcid, this, info.SenderId, "RpcServerInvAccumulateItem");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.ServerInvAccumulateItem(__rpcresult, stall, loc, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerInvAccumulateItem", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "ServerInvAccumulateItem";
			}
			case 21818: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestAddInventoryItem", info);
					return "ServerRequestAddInventoryItem";
				}
				Copper.PeerId owner = default(Copper.PeerId);
				InventoryId item;
				UnityEngine.Vector3 position;
				int source;
				s_Copper_PeerIdSerial.Read(buf, out owner);
				// This message sends an InventoryId rather than a full InventoryItem, so its
				// serializer is different from the one at 4422.
				s_InventoryIdSerial.Read(buf, out item);
				s_UnityEngine_Vector3Serial.Read(buf, out position);
				source = buf.ReadInt32();
				try {
					m_gameserver.ServerRequestAddInventoryItem(owner, item, position, source, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestAddInventoryItem", __e, __e.StackTrace);
				}
				return "ServerRequestAddInventoryItem";
			}
			case 61999: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerAuditInvAction", info);
					return "ServerAuditInvAction";
				}
				int entityId;
				float x;
				float y;
				ALInvAction action;
				entityId = buf.ReadInt32();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				// The action struct is read last, after the entity id and the coordinates.
				s_ALInvActionSerial.Read(buf, out action);
				try {
					m_gameserver.ServerAuditInvAction(entityId, x, y, action, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerAuditInvAction", __e, __e.StackTrace);
				}
				return "ServerAuditInvAction";
			}
			case 60871: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "RequestOpenStall", info);
					return "RequestOpenStall";
				}
				UnityEngine.Vector2 position;
				ushort rpcid;
				Copper.RPCResult<bool> __rpcresult;
				s_UnityEngine_Vector2Serial.Read(buf, out position);
				rpcid = buf.ReadUInt16();
				// The call id follows the position, so the Vector2 serializer must consume exactly
				// its own bytes.
				__rpcresult = Copper.RPCResultPool<bool>.Get(rpcid, this, info.SenderId, "RpcRequestOpenStall");
				__rpcresult.TimeoutAfter = (float)Lidgren.Network.NetTime.Now + DefaultRpcTimeout;
				m_processingRpcs.Add(new Copper.RPCIdPair(info.SenderId, rpcid), __rpcresult);
				try {
					m_gameserver.RequestOpenStall(__rpcresult, position, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method RequestOpenStall", __e, __e.StackTrace);
					__rpcresult.Fail(__e.ToString());
				}
				return "RequestOpenStall";
			}
			case 22615: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "RequestCloseStall", info);
					return "RequestCloseStall";
				}
				// The open call at 60871 is an RPC with a bool result. Closing is a plain message
				// with no payload and no call id to read.
				try {
					m_gameserver.RequestCloseStall(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method RequestCloseStall", __e, __e.StackTrace);
				}
				return "RequestCloseStall";
			}
			case 49202: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReceivePlayerInputOld", info);
					return "ServerReceivePlayerInputOld";
				}
				int input;
				// One 32-bit input value.
				input = buf.ReadInt32();
				try {
					m_gameserver.ServerReceivePlayerInputOld(input, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReceivePlayerInputOld", __e, __e.StackTrace);
				}
				return "ServerReceivePlayerInputOld";
			}
			case 26723: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerCreateUnit", info);
					return "ServerCreateUnit";
				}
				int id;
				short prefab;
				int spawner;
				Copper.PeerId owner = default(Copper.PeerId);
				int aiid;
				// The nested spawn buffer is a separate NetBuffer handed to the handler, not a
				// view into buf.
				Lidgren.Network.NetBuffer unitspawndata = null;
				FieldUpdate ai;
				float aiupdaterate;
				short faction;
				// Order: 32-bit id, 16-bit prefab, 32-bit spawner, PeerId, 32-bit aiid, nested
				// buffer, field update, float rate and 16-bit faction.
				id = buf.ReadInt32();
				prefab = buf.ReadInt16();
				spawner = buf.ReadInt32();
				s_Copper_PeerIdSerial.Read(buf, out owner);
				aiid = buf.ReadInt32();
				// The nested buffer presumably carries its own length, and the reads of ai and
				// faction continue after it.
				s_Lidgren_Network_NetBufferSerial.Read(buf, out unitspawndata);
				s_FieldUpdateSerial.Read(buf, out ai);
				aiupdaterate = buf.ReadFloat();
				faction = buf.ReadInt16();
				try {
					// The unit-creation arguments are passed together with info, so the handler
					// can check which peer sent the spawn.
					m_entityhandler.ServerCreateUnit(id, prefab, spawner, owner, aiid, unitspawndata, ai, aiupdaterate, faction, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerCreateUnit", __e, __e.StackTrace);
				}
				return "ServerCreateUnit";
			}
			case 62326: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "GunFire", info);
					return "GunFire";
				}
				GunFireSpec spec;
				// One GunFireSpec; 62327 decodes a list of the same type.
				s_GunFireSpecSerial.Read(buf, out spec);
				try {
					m_entityhandler.GunFire(spec, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method GunFire", __e, __e.StackTrace);
				}
				return "GunFire";
			}
			case 62327: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "GunFireBatch", info);
					return "GunFireBatch";
				}
				// Batch gun fire reads a list, unlike the single GunFire case, which reads one
				// spec.
				List<GunFireSpec> bullets = null;
				s_System_Collections_Generic_List_GunFireSpec_Serial.Read(buf, out bullets);
				try {
					m_entityhandler.GunFireBatch(bullets, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method GunFireBatch", __e, __e.StackTrace);
				}
				return "GunFireBatch";
			}
			case 38607: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ClientSimulateLatency", info);
					return "ClientSimulateLatency";
				}
				bool enable;
				// A single enable bit. The handler is on m_entityhandler and gets no info.
				enable = buf.ReadBoolean();
				try {
					m_entityhandler.ClientSimulateLatency(enable);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSimulateLatency", __e, __e.StackTrace);
				}
				return "ClientSimulateLatency";
			}
			case 61050: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerReportBulletHit", info);
					return "ServerReportBulletHit";
				}
				BulletId bulletid;
				int damaged;
				byte bullettype;
				float damage;
				EffectType effecttype;
				float shake;
				float duration;
				float facing;
				int context;
				KillInfo killinfo;
				bool mines;
				float minessecs;
				float remotesecs;
				// A bullet hit has thirteen fields. The two EffectType/bullettype bytes and the
				// trailing floats must keep their order.
				s_BulletIdSerial.Read(buf, out bulletid);
				damaged = buf.ReadInt32();
				// The bullet type is read as a raw byte and passed on without any enum cast.
				bullettype = buf.ReadByte();
				damage = buf.ReadFloat();
				effecttype = (EffectType)buf.ReadByte();
				shake = buf.ReadFloat();
				duration = buf.ReadFloat();
				facing = buf.ReadFloat();
				context = buf.ReadInt32();
				s_KillInfoSerial.Read(buf, out killinfo);
				mines = buf.ReadBoolean();
				minessecs = buf.ReadFloat();
				remotesecs = buf.ReadFloat();
				try {
					m_entityhandler.ServerReportBulletHit(bulletid, damaged, bullettype, damage, effecttype, shake, duration, facing, context, killinfo, mines, minessecs, remotesecs, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportBulletHit", __e, __e.StackTrace);
				}
				return "ServerReportBulletHit";
			}
			case 38890: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerReportUnitDamage", info);
					return "ServerReportUnitDamage";
				}
				int damager;
				int damaged;
				int damage;
				EffectType effecttype;
				float strength;
				float duration;
				float facing;
				UnityEngine.Vector3 position;
				// Three 32-bit ints, an effect byte and three floats, 25 bytes, come before the
				// Vector3.
				damager = buf.ReadInt32();
				damaged = buf.ReadInt32();
				damage = buf.ReadInt32();
				effecttype = (EffectType)buf.ReadByte();
				strength = buf.ReadFloat();
				duration = buf.ReadFloat();
				facing = buf.ReadFloat();
				s_UnityEngine_Vector3Serial.Read(buf, out position);
				try {
					m_entityhandler.ServerReportUnitDamage(damager, damaged, damage, effecttype, strength, duration, facing, position, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportUnitDamage", __e, __e.StackTrace);
				}
				return "ServerReportUnitDamage";
			}
			case 25386: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerRequestKill", info);
					return "ServerRequestKill";
				}
				int id;
				int spawner;
				float newrot;
				float lastactivity;
				// Two ints and two floats, 16 bytes.
				id = buf.ReadInt32();
				spawner = buf.ReadInt32();
				newrot = buf.ReadFloat();
				lastactivity = buf.ReadFloat();
				try {
					m_entityhandler.ServerRequestKill(id, spawner, newrot, lastactivity, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestKill", __e, __e.StackTrace);
				}
				return "ServerRequestKill";
			}
			case 23584: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerSpawnGreenTeamAlly", info);
					return "ServerSpawnGreenTeamAlly";
				}
				int prefab;
				string basename;
				int parentid;
				UnityEngine.Vector3 pos;
				float facing;
				float altitude;
				float scale;
				bool refund;
				// prefab int, basename string, parentid int, Vector3, three floats and a refund
				// bit.
				prefab = buf.ReadInt32();
				basename = buf.ReadString();
				parentid = buf.ReadInt32();
				s_UnityEngine_Vector3Serial.Read(buf, out pos);
				facing = buf.ReadFloat();
				altitude = buf.ReadFloat();
				scale = buf.ReadFloat();
				refund = buf.ReadBoolean();
				try {
					m_entityhandler.ServerSpawnGreenTeamAlly(prefab, basename, parentid, pos, facing, altitude, scale, refund, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSpawnGreenTeamAlly", __e, __e.StackTrace);
				}
				return "ServerSpawnGreenTeamAlly";
			}
			case 26781: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerUnitAction", info);
					return "ServerUnitAction";
				}
				int id;
				int target;
				UnityEngine.Vector3 pos;
				float facing;
				int action;
				string arg;
				// Two ints, the Vector3, a float facing, an int action, and then a trailing arg
				// string.
				id = buf.ReadInt32();
				target = buf.ReadInt32();
				s_UnityEngine_Vector3Serial.Read(buf, out pos);
				facing = buf.ReadFloat();
				action = buf.ReadInt32();
				arg = buf.ReadString();
				try {
					m_entityhandler.ServerUnitAction(id, target, pos, facing, action, arg, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerUnitAction", __e, __e.StackTrace);
				}
				return "ServerUnitAction";
			}
			case 52352: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerUnitManeuver", info);
					return "ServerUnitManeuver";
				}
				int id;
				int target;
				EquipmentSlot slot;
				int timing;
				float arg0;
				float arg1;
				id = buf.ReadInt32();
				target = buf.ReadInt32();
				// The equipment slot is a byte enum cast without validation.
				slot = (EquipmentSlot)buf.ReadByte();
				timing = buf.ReadInt32();
				arg0 = buf.ReadFloat();
				arg1 = buf.ReadFloat();
				try {
					m_entityhandler.ServerUnitManeuver(id, target, slot, timing, arg0, arg1, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerUnitManeuver", __e, __e.StackTrace);
				}
				return "ServerUnitManeuver";
			}
			case 45861: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "ServerQuery", info);
					return "ServerQuery";
				}
				int query;
				int arg0;
				int arg1;
				int arg2;
				// The query and its three int arguments have no schema; what they mean is up to
				// ServerQuery.
				query = buf.ReadInt32();
				arg0 = buf.ReadInt32();
				arg1 = buf.ReadInt32();
				arg2 = buf.ReadInt32();
				try {
					m_entityhandler.ServerQuery(query, arg0, arg1, arg2, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerQuery", __e, __e.StackTrace);
				}
				return "ServerQuery";
			}
			case 45862: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "SpawnUnitsBatch", info);
					return "SpawnUnitsBatch";
				}
				List<EntitySpawnStruct> spawns;
				// The whole spawn list is read in one call. Each entry's size depends on its own
				// variable parts.
				s_System_Collections_Generic_List_EntitySpawnStruct_Serial.Read(buf, out spawns);
				try {
					m_entityhandler.SpawnUnitsBatch(spawns, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method SpawnUnitsBatch", __e, __e.StackTrace);
				}
				return "SpawnUnitsBatch";
			}
			case 45863: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "KillUnitsBatch", info);
					return "KillUnitsBatch";
				}
				List<EntityKillStruct> kills;
				// The kill list is read in one call and passed with info.
				s_System_Collections_Generic_List_EntityKillStruct_Serial.Read(buf, out kills);
				try {
					m_entityhandler.KillUnitsBatch(kills, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method KillUnitsBatch", __e, __e.StackTrace);
				}
				return "KillUnitsBatch";
			}
			case 45864: {
				if (m_entityhandler_rejectall) {
					RejectMessage(m_entityhandler, msgid, "UpdateUnitsBatch", info);
					return "UpdateUnitsBatch";
				}
				List<EntityUpdateStruct> updates;
				float time;
				// The batch time comes after the list, so it can only be read once every entry in
				// the list has been consumed.
				s_System_Collections_Generic_List_EntityUpdateStruct_Serial.Read(buf, out updates);
				time = buf.ReadFloat();
				try {
					m_entityhandler.UpdateUnitsBatch(updates, time, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method UpdateUnitsBatch", __e, __e.StackTrace);
				}
				return "UpdateUnitsBatch";
			}
			// Secure trade spans 12500 to 12508. The handler is chosen per case: the client
			// receives 12501, 12502, 12504 and 12507, and the server receives the rest.
			case 12500: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerInitiateSecureTrade", info);
					return "ServerInitiateSecureTrade";
				}
				int partner;
				partner = buf.ReadInt32();
				try {
					m_gameserver.ServerInitiateSecureTrade(partner, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerInitiateSecureTrade", __e, __e.StackTrace);
				}
				return "ServerInitiateSecureTrade";
			}
			case 12501: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientOpenSecureTrade", info);
					return "ClientOpenSecureTrade";
				}
				string partnerName;
				int tradeId;
				SecureTrade.OfferComplete offer;
				partnerName = buf.ReadString();
				tradeId = buf.ReadInt32();
				// The offer serializer on the client side differs from the plain Offer used on the
				// server side at 12505.
				s_SecureTrade_OfferCompleteSerial.Read(buf, out offer);
				try {
					m_gameclient.ClientOpenSecureTrade(partnerName, tradeId, offer);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientOpenSecureTrade", __e, __e.StackTrace);
				}
				return "ClientOpenSecureTrade";
			}
			case 12502: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientRequestSecureTrade", info);
					return "ClientRequestSecureTrade";
				}
				string partnerName;
				int tradeId;
				partnerName = buf.ReadString();
				// partnerName and tradeId, the same first two fields as 12501 but without an
				// offer.
				tradeId = buf.ReadInt32();
				try {
					m_gameclient.ClientRequestSecureTrade(partnerName, tradeId);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientRequestSecureTrade", __e, __e.StackTrace);
				}
				return "ClientRequestSecureTrade";
			}
			case 12503: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerResponseSecureTrade", info);
					return "ServerResponseSecureTrade";
				}
				int tradeId;
				bool accept;
				// tradeId followed by one accept bit.
				tradeId = buf.ReadInt32();
				accept = buf.ReadBoolean();
				try {
					m_gameserver.ServerResponseSecureTrade(tradeId, accept, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerResponseSecureTrade", __e, __e.StackTrace);
				}
				return "ServerResponseSecureTrade";
			}
			case 12504: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSecureTradeUpdate", info);
					return "ClientSecureTradeUpdate";
				}
				int tradeId;
				int revision;
				int state;
				SecureTrade.OfferComplete offer;
				// tradeId, revision and state, 12 bytes, come before the offer. 12505 and 12506
				// start with the same three ints.
				tradeId = buf.ReadInt32();
				revision = buf.ReadInt32();
				state = buf.ReadInt32();
				s_SecureTrade_OfferCompleteSerial.Read(buf, out offer);
				try {
					m_gameclient.ClientSecureTradeUpdate(tradeId, revision, state, offer);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSecureTradeUpdate", __e, __e.StackTrace);
				}
				return "ClientSecureTradeUpdate";
			}
			case 12505: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSecureTradeOffer", info);
					return "ServerSecureTradeOffer";
				}
				int tradeId;
				int revision;
				int state;
				SecureTrade.Offer offer;
				tradeId = buf.ReadInt32();
				revision = buf.ReadInt32();
				state = buf.ReadInt32();
				// The server reads the plain Offer type here, through s_SecureTrade_OfferSerial.
				s_SecureTrade_OfferSerial.Read(buf, out offer);
				try {
					m_gameserver.ServerSecureTradeOffer(tradeId, revision, state, offer, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSecureTradeOffer", __e, __e.StackTrace);
				}
				return "ServerSecureTradeOffer";
			}
			case 12506: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSecureTradeAccept", info);
					return "ServerSecureTradeAccept";
				}
				int tradeId;
				int revision;
				int state;
				bool accept;
				tradeId = buf.ReadInt32();
				revision = buf.ReadInt32();
				state = buf.ReadInt32();
				// After the three ints, a single accept bit takes the place of the offer.
				accept = buf.ReadBoolean();
				try {
					m_gameserver.ServerSecureTradeAccept(tradeId, revision, state, accept, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSecureTradeAccept", __e, __e.StackTrace);
				}
				return "ServerSecureTradeAccept";
			}
			case 12507: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientSecureTradeResult", info);
					return "ClientSecureTradeResult";
				}
				int tradeId;
				int result;
				bool success;
				// tradeId, result and then a success bit.
				tradeId = buf.ReadInt32();
				result = buf.ReadInt32();
				success = buf.ReadBoolean();
				try {
					m_gameclient.ClientSecureTradeResult(tradeId, result, success);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientSecureTradeResult", __e, __e.StackTrace);
				}
				return "ClientSecureTradeResult";
			}
			case 12508: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerSecureTradeCancel", info);
					return "ServerSecureTradeCancel";
				}
				int tradeId;
				int reason;
				// tradeId and a reason, 8 bytes.
				tradeId = buf.ReadInt32();
				reason = buf.ReadInt32();
				try {
					m_gameserver.ServerSecureTradeCancel(tradeId, reason, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerSecureTradeCancel", __e, __e.StackTrace);
				}
				return "ServerSecureTradeCancel";
			}
			case 21500: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdateHighestLevels", info);
					return "ClientUpdateHighestLevels";
				}
				Dictionary<string, int> levels;
				// One string-to-int dictionary, decoded by the serializer also used in 61589 and
				// 65037.
				s_System_Collections_Generic_Dictionary_string_int_Serial.Read(buf, out levels);
				try {
					m_gameclient.ClientUpdateHighestLevels(levels);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdateHighestLevels", __e, __e.StackTrace);
				}
				return "ClientUpdateHighestLevels";
			}
			case 27100: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientStartConversation", info);
					return "ClientStartConversation";
				}
				string conversation;
				conversation = buf.ReadString();
				try {
					// The second argument is always false in this path. Messages arriving over the
					// network never set it.
					m_gameclient.ClientStartConversation(conversation, false);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientStartConversation", __e, __e.StackTrace);
				}
				return "ClientStartConversation";
			}
			case 27101: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestConversation", info);
					return "ServerRequestConversation";
				}
				string conversation;
				// One conversation string, passed with info.
				conversation = buf.ReadString();
				try {
					m_gameserver.ServerRequestConversation(conversation, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestConversation", __e, __e.StackTrace);
				}
				return "ServerRequestConversation";
			}
			case 27102: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportConversationStart", info);
					return "ServerReportConversationStart";
				}
				string conversation;
				float x;
				float y;
				// 27102 and 27103 share the layout of a string and two floats.
				conversation = buf.ReadString();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportConversationStart(conversation, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportConversationStart", __e, __e.StackTrace);
				}
				return "ServerReportConversationStart";
			}
			case 27103: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReportConversationEnd", info);
					return "ServerReportConversationEnd";
				}
				string conversation;
				float x;
				float y;
				conversation = buf.ReadString();
				x = buf.ReadFloat();
				y = buf.ReadFloat();
				try {
					m_gameserver.ServerReportConversationEnd(conversation, x, y, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReportConversationEnd", __e, __e.StackTrace);
				}
				return "ServerReportConversationEnd";
			}
			case 12100: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientReceiveFriendData", info);
					return "ClientReceiveFriendData";
				}
				FriendData friends;
				// FriendData is decoded through its serializer and passed with info.
				s_FriendDataSerial.Read(buf, out friends);
				try {
					m_gameclient.ClientReceiveFriendData(friends, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientReceiveFriendData", __e, __e.StackTrace);
				}
				return "ClientReceiveFriendData";
			}
			case 12200: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerRequestFriendData", info);
					return "ServerRequestFriendData";
				}
				// No payload; the handler learns who asked only from info.
				try {
					m_gameserver.ServerRequestFriendData(info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerRequestFriendData", __e, __e.StackTrace);
				}
				return "ServerRequestFriendData";
			}
			case 12201: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerAddFriend", info);
					return "ServerAddFriend";
				}
				GeneralID who;
				FriendType what;
				s_GeneralIDSerial.Read(buf, out who);
				// The friend type is a one-byte enum after the GeneralID. Add and delete share
				// this layout.
				what = (FriendType)buf.ReadByte();
				try {
					m_gameserver.ServerAddFriend(who, what, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerAddFriend", __e, __e.StackTrace);
				}
				return "ServerAddFriend";
			}
			case 12202: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerDeleteFriend", info);
					return "ServerDeleteFriend";
				}
				GeneralID who;
				FriendType what;
				// Same GeneralID and type byte as 12201.
				s_GeneralIDSerial.Read(buf, out who);
				what = (FriendType)buf.ReadByte();
				try {
					m_gameserver.ServerDeleteFriend(who, what, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerDeleteFriend", __e, __e.StackTrace);
				}
				return "ServerDeleteFriend";
			}
			case 12150: {
				if (m_gameserver_rejectall) {
					RejectMessage(m_gameserver, msgid, "ServerReceivePortrait", info);
					return "ServerReceivePortrait";
				}
				Portrait portrait;
				// The portrait serializer is shared by 12150 and 12151, so both directions use the
				// same layout.
				s_PortraitSerial.Read(buf, out portrait);
				try {
					m_gameserver.ServerReceivePortrait(portrait, info);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ServerReceivePortrait", __e, __e.StackTrace);
				}
				return "ServerReceivePortrait";
			}
			case 12151: {
				if (m_gameclient_rejectall) {
					RejectMessage(m_gameclient, msgid, "ClientUpdatePlayerPortrait", info);
					return "ClientUpdatePlayerPortrait";
				}
				Portrait p;
				s_PortraitSerial.Read(buf, out p);
				try {
					m_gameclient.ClientUpdatePlayerPortrait(p);
				} catch (System.Exception __e) {
					LocalPeer.Log.Error ("Caught exception calling method ClientUpdatePlayerPortrait", __e, __e.StackTrace);
				}
				return "ClientUpdatePlayerPortrait";
			}
			// Message 52428 carries the reply to a call this peer made earlier. After the message
			// number comes the ushort call id that was handed out when the call was sent, then a
			// success flag, then either the result value or a fault string.
			case 52428: {
				ushort rpcid;
				// problem holds the untyped future. The branches below test its generic type to
				// choose a decoder.
				Copper.RPCFuture problem;
				rpcid = buf.ReadUInt16();
				// The id is looked up in the table of calls this peer is still waiting on. If it
				// is missing (already answered, timed out, or never sent), nothing past the id is
				// read and the reply is only logged.
				if (!m_outgoingRpcs.TryGetValue(rpcid, out problem)) {
					LocalPeer.Log.Error("Trying to get RPCFuture that we don't track anymore, probably because we are submitting twice: " + rpcid);
					return "unknown_future";
				}
				// The entry is removed before the payload is decoded. A throw while reading the
				// value therefore cannot leave a stale id behind, and a second reply with the same
				// id takes the untracked path above.
				m_outgoingRpcs.Remove(rpcid);
				// The stored future's generic type decides how the result value is decoded. Each
				// branch below must read exactly the type that the matching outgoing call
				// declared. Otherwise the wrong number of bytes is taken from the buffer.
				if (problem is Copper.RPCFuture<string>) {
					// The is check above guarantees that this as cast returns a non-null future.
					Copper.RPCFuture<string> __realfuture = problem as Copper.RPCFuture<string>;
					bool __rpcresultbool;
					// The success flag is read outside the try block. If the buffer is too short
					// at this point, the exception leaves Dispatch and the finally below never
					// runs for this future.
					__rpcresultbool = buf.ReadBoolean();
					try {
						if (__rpcresultbool) {
							string __rpcresultval;
							__rpcresultval = buf.ReadString();
							// GiveResult runs the caller's continuation inside this try. An
							// exception thrown there is logged under the call's name rather than
							// passed to the network loop.
							__realfuture.GiveResult(__rpcresultval);
						} else {
							// On failure the sender writes a string in place of the value, so the
							// fault text is read from the same position a string result would have
							// used.
							__realfuture.GiveFault(buf.ReadString());
						}
					} catch (Exception e) {
						LocalPeer.Log.Error("Caught exception in returning from RPC " + __realfuture.Name, e, e.StackTrace);
					} finally {
						// The future goes back to its typed pool whether delivery worked or not.
						// It must not be touched afterwards, except for reading Name for the
						// return value, which happens after Put.
						Copper.RPCFuturePool<string>.Put(__realfuture);
					}
					// The call name serves as the dispatch label, so replies show up in logs under
					// the name of the call that produced them.
					return __realfuture.Name;
				}
				// This branch covers replies to currency-package listing calls. The list is
				// decoded with the same serializer the server side uses to write it.
				if (problem is Copper.RPCFuture<List<StoreCurrencyPackage>>) {
					Copper.RPCFuture<List<StoreCurrencyPackage>> __realfuture = problem as Copper.RPCFuture<List<StoreCurrencyPackage>>;
					bool __rpcresultbool;
					__rpcresultbool = buf.ReadBoolean();
					try {
						if (__rpcresultbool) {
							System.Collections.Generic.List<StoreCurrencyPackage> __rpcresultval;
							// The list serializer reads its own length prefix. An empty list and a
							// null list both depend on that serializer's encoding and are passed
							// on unchanged.
							s_System_Collections_Generic_List_StoreCurrencyPackage_Serial.Read(buf, out __rpcresultval);
							__realfuture.GiveResult(__rpcresultval);
						} else {
							__realfuture.GiveFault(buf.ReadString());
						}
					} catch (Exception e) {
						LocalPeer.Log.Error("Caught exception in returning from RPC " + __realfuture.Name, e, e.StackTrace);
					} finally {
						Copper.RPCFuturePool<List<StoreCurrencyPackage>>.Put(__realfuture);
					}
					return __realfuture.Name;
				}
				// For bool replies, the success flag and the result are two separate booleans read
				// one after the other. The first says whether the call succeeded, the second is
				// the answer itself.
				if (problem is Copper.RPCFuture<bool>) {
					Copper.RPCFuture<bool> __realfuture = problem as Copper.RPCFuture<bool>;
					bool __rpcresultbool;
					__rpcresultbool = buf.ReadBoolean();
					try {
						if (__rpcresultbool) {
							bool __rpcresultval;
							__rpcresultval = buf.ReadBoolean();
							__realfuture.GiveResult(__rpcresultval);
						} else {
							__realfuture.GiveFault(buf.ReadString());
						}
					} catch (Exception e) {
						LocalPeer.Log.Error("Caught exception in returning from RPC " + __realfuture.Name, e, e.StackTrace);
					} finally {
						Copper.RPCFuturePool<bool>.Put(__realfuture);
					}
					return __realfuture.Name;
				}
				// Int replies carry a 32-bit signed result after the success flag.
				if (problem is Copper.RPCFuture<int>) {
					Copper.RPCFuture<int> __realfuture = problem as Copper.RPCFuture<int>;
					bool __rpcresultbool;
					__rpcresultbool = buf.ReadBoolean();
					try {
						if (__rpcresultbool) {
							int __rpcresultval;
							// Four bytes for the int result.
							__rpcresultval = buf.ReadInt32();
							__realfuture.GiveResult(__rpcresultval);
						} else {
							__realfuture.GiveFault(buf.ReadString());
						}
					} catch (Exception e) {
						LocalPeer.Log.Error("Caught exception in returning from RPC " + __realfuture.Name, e, e.StackTrace);
					} finally {
						Copper.RPCFuturePool<int>.Put(__realfuture);
					}
					return __realfuture.Name;
				}
				// Consume-item replies use a dedicated serializer for the result struct. Its field
				// layout must match the writer on the server side.
				if (problem is Copper.RPCFuture<GameServer.ConsumeItemResult>) {
					Copper.RPCFuture<GameServer.ConsumeItemResult> __realfuture = problem as Copper.RPCFuture<GameServer.ConsumeItemResult>;
					bool __rpcresultbool;
					__rpcresultbool = buf.ReadBoolean();
					try {
						if (__rpcresultbool) {
							GameServer.ConsumeItemResult __rpcresultval;
							s_GameServer_ConsumeItemResultSerial.Read(buf, out __rpcresultval);
							__realfuture.GiveResult(__rpcresultval);
						} else {
							__realfuture.GiveFault(buf.ReadString());
						}
					} catch (Exception e) {
						LocalPeer.Log.Error("Caught exception in returning from RPC " + __realfuture.Name, e, e.StackTrace);
					} finally {
						Copper.RPCFuturePool<GameServer.ConsumeItemResult>.Put(__realfuture);
					}
					return __realfuture.Name;
				}
				// This point is reached only when a tracked future has a result type with no
				// branch above. The id is already removed, the rest of the payload is left unread,
				// and the future is not returned to any pool.
				LocalPeer.Log.Error("Unknown RPCFuture type: " + problem.GetType());
				return "unknown_future_type";
			}
			// Any message number without a case here goes to the fallback dispatcher. It receives
			// the buffer positioned just after the message number.
			default: {
				// A null result means the fallback dispatcher did not recognise the number either.
				string dispatched = m_genericDispatcher.Dispatch(msgid, buf, info);
				if (dispatched == null) {
					LocalPeer.Log.Error ("Don't know msgid " + msgid);
					// The fixed label keeps unknown traffic under one name in the logs instead of
					// one entry per stray number.
					return "unknown_msg";
				}
				// The fallback's own label is passed through so that its messages are reported
				// under their real names.
				return dispatched;
			}
		}
	}
}

#pragma warning restore 1591, CS1573
