/*
 * Builds outgoing network messages and sends back replies to remote procedure calls. Each Pack_
 * method asks the static pool s_pool for a buffer sized from its arguments, writes a UInt16
 * message id and then the arguments in a fixed order, and wraps the buffer in a PackedMessage that
 * carries the same id and a name. RegisterOutgoingRPC appends a fresh call id to such a buffer and
 * files a typed future under that id in m_outgoingRpcs. CompleteRPCResult takes a finished result
 * out of m_processingRpcs, encodes it as a reply and returns it to its pool. The static serializer
 * fields handle the values that are not primitives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Copper;
using Lidgren.Network;

public partial class GeneratedDispatcher : CopperDispatcher {
	
	/// <summary>
	/// The requested size is 14 plus the offer's own size: 2 bytes for the UInt16 id and 4 bytes
	/// for each of the three ints. The fields are written in the order id, initiator, target,
	/// version, offer, and that order is the wire layout.
	/// </summary>
	public static PackedMessage Pack_ServerSecureTradeOffer(int initiatorShortId, int targetShortId, int version, SecureTrade.Offer offer) {
		NetBuffer buf = s_pool.Get(14 + s_SecureTrade_OfferSerial.GetSize(ref offer));
		// This id must match message.MsgId below, because RegisterOutgoingRPC switches on MsgId,
		// not on the bytes in the buffer.
		buf.Write(((UInt16)(12505)));
		buf.Write(initiatorShortId);
		buf.Write(targetShortId);
		buf.Write(version);
		s_SecureTrade_OfferSerial.Write(buf, ref offer);
		// MsgId and Name travel next to the buffer so later code can route or log the message
		// without parsing it.
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12505;
		message.Name = "ServerSecureTradeOffer";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// 15 = 2 for the id + 4 for each of the three ints + 1 for the accept flag, counted as one
	/// byte.
	/// </summary>
	public static PackedMessage Pack_ServerSecureTradeAccept(int initiatorShortId, int targetShortId, int version, bool accept) {
		NetBuffer buf = s_pool.Get(15);
		buf.Write(((UInt16)(12506)));
		buf.Write(initiatorShortId);
		buf.Write(targetShortId);
		buf.Write(version);
		buf.Write(accept);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12506;
		message.Name = "ServerSecureTradeAccept";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// 11 = 2 for the id + 4 + 4 for the two short ids + 1 for the accepted flag.
	/// </summary>
	public static PackedMessage Pack_ClientSecureTradeResult(int initiatorShortId, int targetShortId, bool accepted) {
		NetBuffer buf = s_pool.Get(11);
		buf.Write(((UInt16)(12507)));
		buf.Write(initiatorShortId);
		buf.Write(targetShortId);
		buf.Write(accepted);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12507;
		message.Name = "ClientSecureTradeResult";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// 10 = 2 for the id + 4 + 4 for the two short ids. The cancel carries no version or payload.
	/// </summary>
	public static PackedMessage Pack_ServerSecureTradeCancel(int initiatorShortId, int targetShortId) {
		NetBuffer buf = s_pool.Get(10);
		buf.Write(((UInt16)(12508)));
		buf.Write(initiatorShortId);
		buf.Write(targetShortId);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12508;
		message.Name = "ServerSecureTradeCancel";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The dictionary's size comes from the same serializer instance that writes it, so the size
	/// and the bytes written stay consistent. The 2 bytes are for the id.
	/// </summary>
	public static PackedMessage Pack_ClientUpdateHighestLevels(Dictionary<String, int> highestLevels) {
		NetBuffer buf = s_pool.Get(2 + s_System_Collections_Generic_Dictionary_string_int_Serial.GetSize(ref highestLevels));
		buf.Write(((UInt16)(21500)));
		s_System_Collections_Generic_Dictionary_string_int_Serial.Write(buf, ref highestLevels);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)21500;
		message.Name = "ClientUpdateHighestLevels";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The string's size comes from GetCopperSerializedSize, the same helper CompleteRPCResult uses
	/// for string replies. The id takes 2 more bytes.
	/// </summary>
	public static PackedMessage Pack_ClientStartConversation(String conversationId) {
		NetBuffer buf = s_pool.Get(2 + conversationId.GetCopperSerializedSize());
		buf.Write(((UInt16)(27100)));
		buf.Write(conversationId);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)27100;
		message.Name = "ClientStartConversation";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The layout matches ClientStartConversation. Only the id 27101 tells the two messages apart.
	/// </summary>
	public static PackedMessage Pack_ServerRequestConversation(String conversationId) {
		NetBuffer buf = s_pool.Get(2 + conversationId.GetCopperSerializedSize());
		buf.Write(((UInt16)(27101)));
		buf.Write(conversationId);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)27101;
		message.Name = "ServerRequestConversation";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The size is 2 for the id + the string + 4 + 4 for the two floats. The id string comes first,
	/// then the fixed time, then the chosen server time.
	/// </summary>
	public static PackedMessage Pack_ServerReportConversationStart(String conversationId, float clientFixedTime, float clientChosenServerTime) {
		NetBuffer buf = s_pool.Get(2 + conversationId.GetCopperSerializedSize() + 4 + 4);
		buf.Write(((UInt16)(27102)));
		buf.Write(conversationId);
		buf.Write(clientFixedTime);
		buf.Write(clientChosenServerTime);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)27102;
		message.Name = "ServerReportConversationStart";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The layout is the same as the start report. Only the id, 27103 here and 27102 above,
	/// separates a start from an end.
	/// </summary>
	public static PackedMessage Pack_ServerReportConversationEnd(String conversationId, float clientFixedTime, float clientChosenServerTime) {
		NetBuffer buf = s_pool.Get(2 + conversationId.GetCopperSerializedSize() + 4 + 4);
		buf.Write(((UInt16)(27103)));
		buf.Write(conversationId);
		buf.Write(clientFixedTime);
		buf.Write(clientChosenServerTime);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)27103;
		message.Name = "ServerReportConversationEnd";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The whole payload is the FriendData value, written by s_FriendDataSerial.
	/// </summary>
	public static PackedMessage Pack_ClientReceiveFriendData(FriendData friendData) {
		NetBuffer buf = s_pool.Get(2 + s_FriendDataSerial.GetSize(ref friendData));
		buf.Write(((UInt16)(12100)));
		s_FriendDataSerial.Write(buf, ref friendData);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12100;
		message.Name = "ClientReceiveFriendData";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The message has no arguments, so the buffer holds only the 2-byte id.
	/// </summary>
	public static PackedMessage Pack_ServerRequestFriendData() {
		NetBuffer buf = s_pool.Get(2);
		buf.Write(((UInt16)(12200)));
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12200;
		message.Name = "ServerRequestFriendData";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The size is 2 for the id + the friend id's serialized size + 1 for the relationship.
	/// </summary>
	public static PackedMessage Pack_ServerAddFriend(GeneralID friendId, FriendType relationship) {
		NetBuffer buf = s_pool.Get(2 + s_GeneralIDSerial.GetSize(ref friendId) + 1);
		buf.Write(((UInt16)(12201)));
		s_GeneralIDSerial.Write(buf, ref friendId);
		// The enum is cast to a byte, so only its low 8 bits are written. This matches the single
		// byte counted in the size above.
		buf.Write((byte)relationship);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12201;
		message.Name = "ServerAddFriend";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The layout matches ServerAddFriend, so only the id tells an add from a delete.
	/// </summary>
	public static PackedMessage Pack_ServerDeleteFriend(GeneralID friendId, FriendType relationship) {
		NetBuffer buf = s_pool.Get(2 + s_GeneralIDSerial.GetSize(ref friendId) + 1);
		buf.Write(((UInt16)(12202)));
		s_GeneralIDSerial.Write(buf, ref friendId);
		buf.Write((byte)relationship);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12202;
		message.Name = "ServerDeleteFriend";
		message.Buffer = buf;
		return message;
	}
	
	
	/// <summary>
	/// The payload is a single Portrait. Pack_ClientUpdatePlayerPortrait writes the same bytes
	/// under id 12151 instead of 12150.
	/// </summary>
	public static PackedMessage Pack_ServerReceivePortrait(Portrait portrait) {
		NetBuffer buf = s_pool.Get(2 + s_PortraitSerial.GetSize(ref portrait));
		buf.Write(((UInt16)(12150)));
		s_PortraitSerial.Write(buf, ref portrait);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12150;
		message.Name = "ServerReceivePortrait";
		message.Buffer = buf;
		return message;
	}
	
	
	public static PackedMessage Pack_ClientUpdatePlayerPortrait(Portrait portrait) {
		NetBuffer buf = s_pool.Get(2 + s_PortraitSerial.GetSize(ref portrait));
		buf.Write(((UInt16)(12151)));
		s_PortraitSerial.Write(buf, ref portrait);
		PackedMessage message = new PackedMessage();
		message.MsgId = (int)12151;
		message.Name = "ClientUpdatePlayerPortrait";
		message.Buffer = buf;
		return message;
	}
	
	/// <summary>
	/// Sends the reply for a call that has finished processing. The method picks an encoding branch
	/// from the runtime generic type of the stored result. Each branch writes the reply header, the
	/// id the caller expects, a has-value flag, and then either the value or the fault. The reply
	/// is sent only if the peer is still connected, and the result goes back to its typed pool
	/// either way.
	/// </summary>
	public override void CompleteRPCResult(RPCIdPair id) {
		RPCResult result;
		// A missing id means the result was already completed or was never tracked. The method
		// throws instead of sending a reply nobody is waiting for.
		if (!m_processingRpcs.TryGetValue(id, out result)) {
			throw new ArgumentException("Trying to submit RPC result for an RPCResult that we don't track anymore, probably because we are submitting twice: " + id);
		}
		// The entry is removed before encoding, so a second call with the same id fails at the
		// lookup above.
		m_processingRpcs.Remove(id);
		// The branch is chosen by value type, not by which call produced the result. Every call
		// whose result is a String takes this branch. The outgoing message name is read from the
		// result itself, so replies from different calls stay distinct.
		if (result is RPCResult<String>) {
			var res_SERVER_RpcReplyServerPurchaseInStore = result as RPCResult<String>;
			// The size is 4 for the reply id + 1 for the has-value flag + the string's serialized
			// size.
			Int32 payloadSize_RpcReplyServerPurchaseInStore = 4 + 1 + (res_SERVER_RpcReplyServerPurchaseInStore.m_value).GetCopperSerializedSize();
			var buf_RpcReplyServerPurchaseInStore = s_pool.Get(payloadSize_RpcReplyServerPurchaseInStore);
			// Every reply branch writes this same header value, unlike the per-message ids in the
			// Pack_ methods.
			buf_RpcReplyServerPurchaseInStore.Write(((UInt16)(52428)));
			buf_RpcReplyServerPurchaseInStore.Write(((RPCResult)res_SERVER_RpcReplyServerPurchaseInStore).ReplyId);
			// A null fault means the call succeeded. The flag tells the reader whether a value or
			// a fault follows.
			Boolean hasValue_RpcReplyServerPurchaseInStore = ((RPCResult)res_SERVER_RpcReplyServerPurchaseInStore).m_fault == null;
			buf_RpcReplyServerPurchaseInStore.Write(hasValue_RpcReplyServerPurchaseInStore);
			if (hasValue_RpcReplyServerPurchaseInStore) {
				buf_RpcReplyServerPurchaseInStore.Write(res_SERVER_RpcReplyServerPurchaseInStore.m_value);
			} else {buf_RpcReplyServerPurchaseInStore.Write(((RPCResult)res_SERVER_RpcReplyServerPurchaseInStore).m_fault);}
			// The reply is dropped if the peer has disconnected. It goes out reliably and in order
			// on the peer that made the call.
			if (LocalPeer.IsConnectedTo(((RPCResult)res_SERVER_RpcReplyServerPurchaseInStore).PeerId)) {
				LocalPeer.SendToPeer(((RPCResult)res_SERVER_RpcReplyServerPurchaseInStore).PeerId, new DeliveryChannel(Reliability.ReliableOrdered), new PackedMessage { Name = ((RPCResult)res_SERVER_RpcReplyServerPurchaseInStore).Name, Buffer = buf_RpcReplyServerPurchaseInStore });
			}
			
			// The result is pooled whether or not it was sent, so it must not be used after this
			// point.
			RPCResultPool<String>.Put(res_SERVER_RpcReplyServerPurchaseInStore);
			return;
		}
		if (result is RPCResult<List<StoreCurrencyPackage>>) {
			var res_SERVER_RpcReplyServerGetBuyCurrencyPackages = result as RPCResult<List<StoreCurrencyPackage>>;
			// The list's size comes from the list serializer, which counts a null list as 1 byte.
			Int32 payloadSize_RpcReplyServerGetBuyCurrencyPackages = 4 + 1 + s_System_Collections_Generic_List_StoreCurrencyPackage_Serial.GetSize(ref res_SERVER_RpcReplyServerGetBuyCurrencyPackages.m_value);
			var buf_RpcReplyServerGetBuyCurrencyPackages = s_pool.Get(payloadSize_RpcReplyServerGetBuyCurrencyPackages);
			buf_RpcReplyServerGetBuyCurrencyPackages.Write(((UInt16)(52428)));
			buf_RpcReplyServerGetBuyCurrencyPackages.Write(((RPCResult)res_SERVER_RpcReplyServerGetBuyCurrencyPackages).ReplyId);
			Boolean hasValue_RpcReplyServerGetBuyCurrencyPackages = ((RPCResult)res_SERVER_RpcReplyServerGetBuyCurrencyPackages).m_fault == null;
			buf_RpcReplyServerGetBuyCurrencyPackages.Write(hasValue_RpcReplyServerGetBuyCurrencyPackages);
			if (hasValue_RpcReplyServerGetBuyCurrencyPackages) {
				s_System_Collections_Generic_List_StoreCurrencyPackage_Serial.Write(buf_RpcReplyServerGetBuyCurrencyPackages, ref res_SERVER_RpcReplyServerGetBuyCurrencyPackages.m_value);
			} else {buf_RpcReplyServerGetBuyCurrencyPackages.Write(((RPCResult)res_SERVER_RpcReplyServerGetBuyCurrencyPackages).m_fault);}
			if (LocalPeer.IsConnectedTo(((RPCResult)res_SERVER_RpcReplyServerGetBuyCurrencyPackages).PeerId)) {
				LocalPeer.SendToPeer(((RPCResult)res_SERVER_RpcReplyServerGetBuyCurrencyPackages).PeerId, new DeliveryChannel(Reliability.ReliableOrdered), new PackedMessage { Name = ((RPCResult)res_SERVER_RpcReplyServerGetBuyCurrencyPackages).Name, Buffer = buf_RpcReplyServerGetBuyCurrencyPackages });
			}
			
			RPCResultPool<List<StoreCurrencyPackage>>.Put(res_SERVER_RpcReplyServerGetBuyCurrencyPackages);
			return;
		}
		if (result is RPCResult<bool>) {
			var res_SERVER_RpcReplyServerSpectate = result as RPCResult<bool>;
			// 4 for the reply id + 1 for the flag + 1 for the bool value.
			Int32 payloadSize_RpcReplyServerSpectate = 4 + 1 + 1;
			var buf_RpcReplyServerSpectate = s_pool.Get(payloadSize_RpcReplyServerSpectate);
			buf_RpcReplyServerSpectate.Write(((UInt16)(52428)));
			buf_RpcReplyServerSpectate.Write(((RPCResult)res_SERVER_RpcReplyServerSpectate).ReplyId);
			Boolean hasValue_RpcReplyServerSpectate = ((RPCResult)res_SERVER_RpcReplyServerSpectate).m_fault == null;
			buf_RpcReplyServerSpectate.Write(hasValue_RpcReplyServerSpectate);
			if (hasValue_RpcReplyServerSpectate) {
				buf_RpcReplyServerSpectate.Write(res_SERVER_RpcReplyServerSpectate.m_value);
			} else {buf_RpcReplyServerSpectate.Write(((RPCResult)res_SERVER_RpcReplyServerSpectate).m_fault);}
			if (LocalPeer.IsConnectedTo(((RPCResult)res_SERVER_RpcReplyServerSpectate).PeerId)) {
				LocalPeer.SendToPeer(((RPCResult)res_SERVER_RpcReplyServerSpectate).PeerId, new DeliveryChannel(Reliability.ReliableOrdered), new PackedMessage { Name = ((RPCResult)res_SERVER_RpcReplyServerSpectate).Name, Buffer = buf_RpcReplyServerSpectate });
			}
			
			RPCResultPool<bool>.Put(res_SERVER_RpcReplyServerSpectate);
			return;
		}
		if (result is RPCResult<int>) {
			var res_SERVER_RpcReplyServerViewpointFollow = result as RPCResult<int>;
			// 4 for the reply id + 1 for the flag + 4 for the int value. Every RPCResult<int>
			// result, from any call, is encoded here.
			Int32 payloadSize_RpcReplyServerViewpointFollow = 4 + 1 + 4;
			var buf_RpcReplyServerViewpointFollow = s_pool.Get(payloadSize_RpcReplyServerViewpointFollow);
			buf_RpcReplyServerViewpointFollow.Write(((UInt16)(52428)));
			buf_RpcReplyServerViewpointFollow.Write(((RPCResult)res_SERVER_RpcReplyServerViewpointFollow).ReplyId);
			Boolean hasValue_RpcReplyServerViewpointFollow = ((RPCResult)res_SERVER_RpcReplyServerViewpointFollow).m_fault == null;
			buf_RpcReplyServerViewpointFollow.Write(hasValue_RpcReplyServerViewpointFollow);
			if (hasValue_RpcReplyServerViewpointFollow) {
				buf_RpcReplyServerViewpointFollow.Write(res_SERVER_RpcReplyServerViewpointFollow.m_value);
			} else {buf_RpcReplyServerViewpointFollow.Write(((RPCResult)res_SERVER_RpcReplyServerViewpointFollow).m_fault);}
			if (LocalPeer.IsConnectedTo(((RPCResult)res_SERVER_RpcReplyServerViewpointFollow).PeerId)) {
				LocalPeer.SendToPeer(((RPCResult)res_SERVER_RpcReplyServerViewpointFollow).PeerId, new DeliveryChannel(Reliability.ReliableOrdered), new PackedMessage { Name = ((RPCResult)res_SERVER_RpcReplyServerViewpointFollow).Name, Buffer = buf_RpcReplyServerViewpointFollow });
			}
			
			RPCResultPool<int>.Put(res_SERVER_RpcReplyServerViewpointFollow);
			return;
		}
		if (result is RPCResult<GameServer.ConsumeItemResult>) {
			var res_SERVER_RpcReplyServerInvConsumeItem = result as RPCResult<GameServer.ConsumeItemResult>;
			// The value's size comes from s_GameServer_ConsumeItemResultSerial, the same instance
			// that writes it below.
			Int32 payloadSize_RpcReplyServerInvConsumeItem = 4 + 1 + s_GameServer_ConsumeItemResultSerial.GetSize(ref res_SERVER_RpcReplyServerInvConsumeItem.m_value);
			var buf_RpcReplyServerInvConsumeItem = s_pool.Get(payloadSize_RpcReplyServerInvConsumeItem);
			buf_RpcReplyServerInvConsumeItem.Write(((UInt16)(52428)));
			buf_RpcReplyServerInvConsumeItem.Write(((RPCResult)res_SERVER_RpcReplyServerInvConsumeItem).ReplyId);
			Boolean hasValue_RpcReplyServerInvConsumeItem = ((RPCResult)res_SERVER_RpcReplyServerInvConsumeItem).m_fault == null;
			buf_RpcReplyServerInvConsumeItem.Write(hasValue_RpcReplyServerInvConsumeItem);
			if (hasValue_RpcReplyServerInvConsumeItem) {
				s_GameServer_ConsumeItemResultSerial.Write(buf_RpcReplyServerInvConsumeItem, ref res_SERVER_RpcReplyServerInvConsumeItem.m_value);
			} else {buf_RpcReplyServerInvConsumeItem.Write(((RPCResult)res_SERVER_RpcReplyServerInvConsumeItem).m_fault);}
			if (LocalPeer.IsConnectedTo(((RPCResult)res_SERVER_RpcReplyServerInvConsumeItem).PeerId)) {
				LocalPeer.SendToPeer(((RPCResult)res_SERVER_RpcReplyServerInvConsumeItem).PeerId, new DeliveryChannel(Reliability.ReliableOrdered), new PackedMessage { Name = ((RPCResult)res_SERVER_RpcReplyServerInvConsumeItem).Name, Buffer = buf_RpcReplyServerInvConsumeItem });
			}
			
			RPCResultPool<GameServer.ConsumeItemResult>.Put(res_SERVER_RpcReplyServerInvConsumeItem);
			return;
		}
		// This line is reached only when no branch matches the result type. The entry has already
		// been removed from m_processingRpcs, so nothing is sent and the same id cannot be
		// completed again.
		LocalPeer.Log.Error("No type found for RPCResult of type " + result.GetType());
	}
	
	/// <summary>
	/// Turns a packed message into a tracked call. It appends a new call id to the message buffer
	/// and creates a future whose value type fits the reply expected for MsgId. The future is
	/// stored under the call id so the reply can find it later.
	/// </summary>
	public override RPCFuture RegisterOutgoingRPC(PackedMessage message) {
		var rpcId = GetNextRpcId();
		// The call id is written after the arguments the Pack_ method already placed in the
		// buffer, so it ends up last in the payload.
		message.Buffer.Write(rpcId);
		// The mapping from id to value type is fixed here, and several ids share a type. For
		// example, 60901, 60904 and 17407 all expect an int.
		switch(message.MsgId) {
			case 54296 /*RpcReplyServerPurchaseInStore*/ : {
				// The future comes from a pool for its value type and carries the reply's name and
				// id.
				var fut = RPCFuturePool<String>.Get("RpcReplyServerPurchaseInStore", 54296);
				// The call id is the key for the pending future until a reply with that id
				// arrives.
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 54297 /*RpcReplyServerGetBuyCurrencyPackages*/ : {
				var fut = RPCFuturePool<List<StoreCurrencyPackage>>.Get("RpcReplyServerGetBuyCurrencyPackages", 54297);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 54298 /*RpcReplyServerRequestBuyCurrencyPackage*/ : {
				var fut = RPCFuturePool<String>.Get("RpcReplyServerRequestBuyCurrencyPackage", 54298);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 17500 /*RpcReplyServerSpectate*/ : {
				var fut = RPCFuturePool<bool>.Get("RpcReplyServerSpectate", 17500);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 14265 /*RpcReplyServerViewpointFollow*/ : {
				var fut = RPCFuturePool<int>.Get("RpcReplyServerViewpointFollow", 14265);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 60902 /*RpcReplyServerInvConsumeItem*/ : {
				var fut = RPCFuturePool<GameServer.ConsumeItemResult>.Get("RpcReplyServerInvConsumeItem", 60902);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 60901 /*RpcReplyServerInvRemoveItem*/ : {
				var fut = RPCFuturePool<int>.Get("RpcReplyServerInvRemoveItem", 60901);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 60904 /*RpcReplyServerInvAccumulateItem*/ : {
				var fut = RPCFuturePool<int>.Get("RpcReplyServerInvAccumulateItem", 60904);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 17407 /*RpcReplyServerInvSwapItems*/ : {
				var fut = RPCFuturePool<int>.Get("RpcReplyServerInvSwapItems", 17407);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 60903 /*RpcReplyServerInvApplySort*/ : {
				var fut = RPCFuturePool<bool>.Get("RpcReplyServerInvApplySort", 60903);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			case 60871 /*RpcReplyRequestOpenStall*/ : {
				var fut = RPCFuturePool<bool>.Get("RpcReplyRequestOpenStall", 60871);
				m_outgoingRpcs.Add(rpcId, fut);
				return fut;
			}
			// Any MsgId not listed here cannot be tracked as a call, and the exception reports the
			// message name.
			default:
				throw new ArgumentException("No known RPC method " + message.Name);
		}
	}
	
	
	/// <summary>
	/// These serializer instances are static, so every dispatcher uses the same objects to write
	/// and size values of each type.
	/// </summary>
	private static PlaneRecordSerializer s_PlaneRecordSerial = new PlaneRecordSerializer();
	private static RegisteredHostSerializer s_Copper_RegisteredHostSerial = new RegisteredHostSerializer();
	private static PeerIdCopperSerializer s_Copper_PeerIdSerial = new PeerIdCopperSerializer();
	private static Vector3Serializer s_UnityEngine_Vector3Serial = new Vector3Serializer();
	private static BulletIdSerializer s_BulletIdSerial = new BulletIdSerializer();
	private static KillInfoSerializer s_KillInfoSerial = new KillInfoSerializer();
	private static ClientMapInfo.Serializer s_ClientMapInfoSerial = new ClientMapInfo.Serializer();
	private static ListstringCopperSerializer s_System_Collections_Generic_List_string_Serial = new ListstringCopperSerializer();
	
	/// <summary>
	/// Sets a list capacity from a count read off the wire, capped by the whole bytes left in the
	/// buffer. For example, with LengthBits 800 and Position 160 there are 80 bytes left, so a
	/// claimed count of 1,000,000 gives capacity 80, and a count of 5 gives 5.
	/// </summary>
	private static Int32 InitialListCapacity(NetBuffer buf, UInt32 elementCount) {
		// LengthBits and Position are in bits, so the difference is divided by 8. The Max keeps
		// the result at zero if the position is past the end.
		long remainingBytes = Math.Max(0L, (buf.LengthBits - buf.Position) / 8);
		return (Int32) Math.Min((long) elementCount, remainingBytes);
	}
	
	/// <summary>
	/// A list is encoded as a variable-length count followed by the elements. A count of 0 means
	/// null and a count of n + 1 means n elements, so an empty list (count 1) is kept distinct from
	/// null.
	/// </summary>
	public class ListstringCopperSerializer : ICopperSerializer<List<string>> {
		public void Write(NetBuffer buf, ref List<string> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			// For example, ["a", "b"] gives count 3, and the loop below writes two strings.
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				buf.Write(elVal);
			}
		}
		
		/// <summary>
		/// Reverses Write. A count of 0 restores null, and otherwise count - 1 strings are read in
		/// order.
		/// </summary>
		public void Read(NetBuffer buf, out List<string> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			// The capacity is only a starting size. The list still grows as the loop adds
			// elements.
			lst = new List<string>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				String elVal = buf.ReadString();
				lst.Add(elVal);
			}
		}
		
		/// <summary>
		/// Returns the size that pool buffers reserve for this list. A null list is 1 byte, the
		/// single zero count.
		/// </summary>
		public Int32 GetSize(ref List<string> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			// For a non-null list, 4 bytes are reserved for the count, whatever the number of
			// elements. The elements' serialized sizes are then added.
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += elVal.GetCopperSerializedSize();
			}
			return size;
		}
	}
	
	
	private static Vector2Serializer s_UnityEngine_Vector2Serial = new Vector2Serializer();
	private static InventoryItemSerializer s_InventoryItemSerial = new InventoryItemSerializer();
	private static InventoryPositionSerializer s_Inventory_InventoryPositionSerial = new InventoryPositionSerializer();
	private static PlayerDataSerializer s_PlayerDataSerial = new PlayerDataSerializer();
	private static BuffListSerializer s_BuffListSerial = new BuffListSerializer();
	private static BuffSerializer s_BuffInstanceSerial = new BuffSerializer();
	/// <summary>
	/// This instance writes and sizes the dictionary sent by Pack_ClientUpdateHighestLevels.
	/// </summary>
	private static DictionaryStringIntSerializer s_System_Collections_Generic_Dictionary_string_int_Serial = new DictionaryStringIntSerializer();
	private static ListTerritoryTileCopperSerializer s_System_Collections_Generic_List_TerritoryTile_Serial = new ListTerritoryTileCopperSerializer();
	private static ListBatchSpeechDataCopperSerializer s_System_Collections_Generic_List_BatchSpeechData_Serial = new ListBatchSpeechDataCopperSerializer();
	
	/// <summary>
	/// Uses the same count-plus-one encoding as the string list. Each element is written, read and
	/// sized by the private TerritoryTile serializer below.
	/// </summary>
	public class ListTerritoryTileCopperSerializer : ICopperSerializer<List<TerritoryTile>> {
		public void Write(NetBuffer buf, ref List<TerritoryTile> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_TerritoryTileSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<TerritoryTile> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			lst = new List<TerritoryTile>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				TerritoryTile elVal;
				s_TerritoryTileSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<TerritoryTile> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_TerritoryTileSerial.GetSize(ref elVal);
			}
			return size;
		}
		/// <summary>
		/// The element serializer is private and static, so all instances of this list serializer
		/// share it.
		/// </summary>
		private static TerritoryTileSerializer s_TerritoryTileSerial = new TerritoryTileSerializer();
	}
	
	/// <summary>
	/// Uses the same null and count-plus-one layout, with each element handled by the private
	/// BatchSpeechData serializer.
	/// </summary>
	public class ListBatchSpeechDataCopperSerializer : ICopperSerializer<List<BatchSpeechData>> {
		public void Write(NetBuffer buf, ref List<BatchSpeechData> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_BatchSpeechDataSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<BatchSpeechData> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			// The capacity is capped by the remaining bytes, so a large count from the wire does
			// not allocate a large list up front.
			lst = new List<BatchSpeechData>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				BatchSpeechData elVal;
				s_BatchSpeechDataSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<BatchSpeechData> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_BatchSpeechDataSerial.GetSize(ref elVal);
			}
			return size;
		}
		private static BatchSpeechDataSerializer s_BatchSpeechDataSerial = new BatchSpeechDataSerializer();
	}
	
	private static InstantEffectRequestSerializer s_InstantEffectRequestSerial = new InstantEffectRequestSerializer();
	private static GeneralIDSerializer s_GeneralIDSerial = new GeneralIDSerializer();
	private static PilotSerializer s_PilotSerial = new PilotSerializer();
	private static Inventory.StandardInventorySerializer s_Inventory_StandardInventorySerial = new Inventory.StandardInventorySerializer();
	private static PlayerQuestsSerializer s_System_Collections_Generic_Dictionary_string_PlayerQuestData_Serial = new PlayerQuestsSerializer();
	private static PrevQuestsSerializer s_System_Collections_Generic_Dictionary_string_PlayerPreviousQuestData_Serial = new PrevQuestsSerializer();
	private static DictionaryStringBoolSerializer s_System_Collections_Generic_Dictionary_string_bool_Serial = new DictionaryStringBoolSerializer();
	private static ListStoreShelveCopperSerializer s_System_Collections_Generic_List_StoreShelve_Serial = new ListStoreShelveCopperSerializer();
	
	/// <summary>
	/// Uses the same null and count-plus-one layout, with each element handled by the private
	/// StoreShelve serializer.
	/// </summary>
	public class ListStoreShelveCopperSerializer : ICopperSerializer<List<StoreShelve>> {
		public void Write(NetBuffer buf, ref List<StoreShelve> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_StoreShelveSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<StoreShelve> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			lst = new List<StoreShelve>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				StoreShelve elVal;
				s_StoreShelveSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<StoreShelve> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_StoreShelveSerial.GetSize(ref elVal);
			}
			return size;
		}
		private static StoreShelveSerializer s_StoreShelveSerial = new StoreShelveSerializer();
	}
	
	private static GiverQuestsSerializer s_System_Collections_Generic_Dictionary_string_GiverQuestData_Serial = new GiverQuestsSerializer();
	/// <summary>
	/// This instance sizes and writes the list value in CompleteRPCResult's branch for
	/// StoreCurrencyPackage list results.
	/// </summary>
	private static ListStoreCurrencyPackageCopperSerializer s_System_Collections_Generic_List_StoreCurrencyPackage_Serial = new ListStoreCurrencyPackageCopperSerializer();
	
	public partial class ListStoreCurrencyPackageCopperSerializer : ICopperSerializer<List<StoreCurrencyPackage>> {
		/// <summary>
		/// Writes 0 for a null list, or the element count plus one followed by each package in
		/// order.
		/// </summary>
		public void Write(NetBuffer buf, ref List<StoreCurrencyPackage> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_StoreCurrencyPackageSerial.Write(buf, ref elVal);
			}
		}
	}
	
	private static ListInstantLootCopperSerializer s_System_Collections_Generic_List_InstantLoot_Serial = new ListInstantLootCopperSerializer();
	private static ListQuestRewardDataCopperSerializer s_System_Collections_Generic_List_QuestRewardData_Serial = new ListQuestRewardDataCopperSerializer();
	private static LegalNoticeAcceptanceSerializer s_LegalNoticeAcceptanceSerial = new LegalNoticeAcceptanceSerializer();
	private static LegalNoticeAcceptancesSerializer s_System_Collections_Generic_Dictionary_string_LegalNoticeAcceptance_Serial = new LegalNoticeAcceptancesSerializer();
	/// <summary>
	/// Like the other list serializers here, this instance is created once and shared by the static
	/// methods.
	/// </summary>
	private static IntListCopperSerializer s_System_Collections_Generic_List_int_Serial = new IntListCopperSerializer();
	private static ALInputAction.Serializer s_ALInputActionSerial = new ALInputAction.Serializer();
	private static GameServer.ConsumeItemResultSerializer s_GameServer_ConsumeItemResultSerial = new GameServer.ConsumeItemResultSerializer();
	private static InventoryIdSerializer s_InventoryIdSerial = new InventoryIdSerializer();
	private static ALInvActionSerializer s_ALInvActionSerial = new ALInvActionSerializer();
	private static NetBufferCopperSerializer s_Lidgren_Network_NetBufferSerial = new NetBufferCopperSerializer();
	private static FieldUpdateSerializer s_FieldUpdateSerial = new FieldUpdateSerializer();
	private static GunFireSpecSerializer s_GunFireSpecSerial = new GunFireSpecSerializer();
	private static GunFireSpecListSerializer s_System_Collections_Generic_List_GunFireSpec_Serial = new GunFireSpecListSerializer();
	private static ListEntitySpawnStructCopperSerializer s_System_Collections_Generic_List_EntitySpawnStruct_Serial = new ListEntitySpawnStructCopperSerializer();
	private static ListEntityKillStructCopperSerializer s_System_Collections_Generic_List_EntityKillStruct_Serial = new ListEntityKillStructCopperSerializer();
	private static ListEntityUpdateStructCopperSerializer s_System_Collections_Generic_List_EntityUpdateStruct_Serial = new ListEntityUpdateStructCopperSerializer();
	private static SecureTrade.OfferCompleteSerializer s_SecureTrade_OfferCompleteSerial = new SecureTrade.OfferCompleteSerializer();
	/// <summary>
	/// This instance sizes and writes the offer in Pack_ServerSecureTradeOffer.
	/// </summary>
	private static SecureTrade.OfferSerializer s_SecureTrade_OfferSerial = new SecureTrade.OfferSerializer();
	private static FriendDataSerializer s_FriendDataSerial = new FriendDataSerializer();
	/// <summary>
	/// This instance is used by both portrait messages, so they share the same encoding.
	/// </summary>
	private static PortraitSerializer s_PortraitSerial = new PortraitSerializer();
}
