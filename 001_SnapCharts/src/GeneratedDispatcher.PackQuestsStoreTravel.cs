/*
 * Builds outgoing network messages as PackedMessage values, one static Pack_ method per message
 * kind. Each method asks the shared s_pool for a buffer sized as two bytes for a ushort message id
 * plus the size of every field. It then writes that id and the arguments in parameter order, using
 * buffer.Write overloads for primitives and strings and the static s_..._Serial helpers for
 * collections and structured types. It returns the buffer with a MsgId equal to the written id and
 * a readable Name. The methods keep no state of their own beyond those shared static fields, so
 * they can be called in any order.
 */
using System.Collections.Generic;
using Copper;
using Lidgren.Network;
using System;
using UnityEngine;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;
public partial class GeneratedDispatcher : CopperDispatcher
{
    /// <summary>
    /// Sends three dictionaries in one message, in the fixed order playerQuests, prevQuests,
    /// completedOutcomes. A reader of this message must take them off the buffer in that same
    /// order.
    /// </summary>
    public static PackedMessage Pack_ClientReceivePlayerQuests(System.Collections.Generic.Dictionary<string, PlayerQuestData> playerQuests, System.Collections.Generic.Dictionary<string, PlayerPreviousQuestData> prevQuests, System.Collections.Generic.Dictionary<string, bool> completedOutcomes)
    {
        // The full size is summed before anything is written so the pool can return a buffer large
        // enough for the whole message. Each serializer's GetSize must agree with what its Write
        // emits later in this method, or the reserved size and the written bytes will differ.
        var buffer = s_pool.Get(2+s_System_Collections_Generic_Dictionary_string_PlayerQuestData_Serial.GetSize(ref playerQuests)+s_System_Collections_Generic_Dictionary_string_PlayerPreviousQuestData_Serial.GetSize(ref prevQuests)+s_System_Collections_Generic_Dictionary_string_bool_Serial.GetSize(ref completedOutcomes));
        // The id is written as a sum of two constants: 26426+27664 evaluates to 54090, the same
        // value stored in MsgId below. Every method in this class writes its id as the first
        // field, before any argument.
        buffer.Write((ushort)(26426+27664));
        s_System_Collections_Generic_Dictionary_string_PlayerQuestData_Serial.Write(buffer,ref playerQuests);
        s_System_Collections_Generic_Dictionary_string_PlayerPreviousQuestData_Serial.Write(buffer,ref prevQuests);
        s_System_Collections_Generic_Dictionary_string_bool_Serial.Write(buffer,ref completedOutcomes);
        // MsgId repeats the id already written at the head of the buffer, so the value can be read
        // without parsing the bytes. Name is a plain label for the message.
        return new PackedMessage{MsgId = 54090, Name = "ClientReceivePlayerQuests",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceivePlayerActiveQuest(string activeQuestId)
    {
        // String size comes from the GetCopperSerializedSize extension rather than from
        // string.Length, so whatever length prefix or encoding the string writer adds is included.
        var buffer = s_pool.Get(2+activeQuestId.GetCopperSerializedSize());
        buffer.Write((ushort)(26426+27665));
        buffer.Write(activeQuestId);
        return new PackedMessage{MsgId = 54091, Name = "ClientReceivePlayerActiveQuest",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerSetPlayerActiveQuest(string activeQuestId)
    {
        var buffer = s_pool.Get(2+activeQuestId.GetCopperSerializedSize());
        // 701+53489 evaluates to 54190, which matches MsgId. Here and in the other sums, the
        // two-constant form leaves the id value the same as a single literal would.
        buffer.Write((ushort)(701+53489));
        buffer.Write(activeQuestId);
        return new PackedMessage{MsgId = 54190, Name = "ServerSetPlayerActiveQuest",Buffer = buffer};
    }
    /// <summary>
    /// Carries only the giver id. The matching reply shape is the message built by
    /// Pack_ClientReceiveGiverQuests, which adds the giver's quest dictionary.
    /// </summary>
    public static PackedMessage Pack_ServerRequestGiverQuests(string giverId)
    {
        var buffer = s_pool.Get(2+giverId.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53490));
        buffer.Write(giverId);
        return new PackedMessage{MsgId = 54191, Name = "ServerRequestGiverQuests",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceiveStoreContent(string storeId, System.Collections.Generic.List<StoreShelve> shelves)
    {
        // The store id is sized with the string extension and the shelves with the list
        // serializer. Both sizes are added to the 2-byte id so one buffer holds everything.
        var buffer = s_pool.Get(2+storeId.GetCopperSerializedSize()+s_System_Collections_Generic_List_StoreShelve_Serial.GetSize(ref shelves));
        buffer.Write((ushort)(26426+27864));
        buffer.Write(storeId);
        s_System_Collections_Generic_List_StoreShelve_Serial.Write(buffer,ref shelves);
        return new PackedMessage{MsgId = 54290, Name = "ClientReceiveStoreContent",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientNotificationGiveCurrencyForPilotXp(int currencyVal, string currencyId, int pilotXp)
    {
        // The 6 covers the 2-byte id plus the 4-byte currencyVal, and the trailing 4 covers
        // pilotXp. For example, with a currencyId whose serialized size is 5, the requested size
        // is 6+5+4 = 15.
        var buffer = s_pool.Get(6+currencyId.GetCopperSerializedSize()+4);
        buffer.Write((ushort)(26426+27965));
        // Field order is int, string, int. The order the writes happen in is the wire layout, so
        // swapping parameters here changes the message format.
        buffer.Write(currencyVal);
        buffer.Write(currencyId);
        buffer.Write(pilotXp);
        return new PackedMessage{MsgId = 54391, Name = "ClientNotificationGiveCurrencyForPilotXp",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientNotificationGiveProduct(GeneralID accountId, string planeId, string storeId, string sectionId, string productId)
    {
        // GeneralID goes through s_GeneralIDSerial by ref for both sizing and writing. Four
        // strings then follow, each sized separately.
        var buffer = s_pool.Get(2+s_GeneralIDSerial.GetSize(ref accountId)+planeId.GetCopperSerializedSize()+storeId.GetCopperSerializedSize()+sectionId.GetCopperSerializedSize()+productId.GetCopperSerializedSize());
        buffer.Write((ushort)(26426+27964));
        // The account id is written before the four strings, matching the parameter order.
        s_GeneralIDSerial.Write(buffer,ref accountId);
        buffer.Write(planeId);
        buffer.Write(storeId);
        buffer.Write(sectionId);
        buffer.Write(productId);
        return new PackedMessage{MsgId = 54390, Name = "ClientNotificationGiveProduct",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceiveGiverQuests(string giverId, System.Collections.Generic.Dictionary<string, GiverQuestData> giverQuests)
    {
        // The size of the giver quest dictionary is measured by its serializer before the buffer
        // is taken, just as in Pack_ClientReceivePlayerQuests.
        var buffer = s_pool.Get(2+giverId.GetCopperSerializedSize()+s_System_Collections_Generic_Dictionary_string_GiverQuestData_Serial.GetSize(ref giverQuests));
        buffer.Write((ushort)(26426+27766));
        buffer.Write(giverId);
        s_System_Collections_Generic_Dictionary_string_GiverQuestData_Serial.Write(buffer,ref giverQuests);
        return new PackedMessage{MsgId = 54192, Name = "ClientReceiveGiverQuests",Buffer = buffer};
    }
    /// <summary>
    /// Identical layout to Pack_ServerAcceptQuestAtGiver: giverId then questId. Only the id
    /// differs, 54193 here against 54194 there, so the receiver can tell the two apart only by that
    /// id.
    /// </summary>
    public static PackedMessage Pack_ServerCheckQuestAtGiver(string giverId, string questId)
    {
        var buffer = s_pool.Get(2+giverId.GetCopperSerializedSize()+questId.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53492));
        buffer.Write(giverId);
        buffer.Write(questId);
        return new PackedMessage{MsgId = 54193, Name = "ServerCheckQuestAtGiver",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerAcceptQuestAtGiver(string giverId, string questId)
    {
        var buffer = s_pool.Get(2+giverId.GetCopperSerializedSize()+questId.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53493));
        buffer.Write(giverId);
        buffer.Write(questId);
        return new PackedMessage{MsgId = 54194, Name = "ServerAcceptQuestAtGiver",Buffer = buffer};
    }
    /// <summary>
    /// A single-string message: the 2-byte id followed by giverId.
    /// </summary>
    public static PackedMessage Pack_ServerEnterQuestGiver(string giverId)
    {
        var buffer = s_pool.Get(2+giverId.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53494));
        buffer.Write(giverId);
        return new PackedMessage{MsgId = 54195, Name = "ServerEnterQuestGiver",Buffer = buffer};
    }
    /// <summary>
    /// Same single-string layout as Pack_ServerEnterQuestGiver, but the id is 54295.
    /// </summary>
    public static PackedMessage Pack_ServerEnterStore(string storeId)
    {
        var buffer = s_pool.Get(2+storeId.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53594));
        buffer.Write(storeId);
        return new PackedMessage{MsgId = 54295, Name = "ServerEnterStore",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerPurchaseInStore(string storeId, string sectionId, string productId, string priceId, string postPurchaseAction)
    {
        var buffer = s_pool.Get(4+storeId.GetCopperSerializedSize()+sectionId.GetCopperSerializedSize()+productId.GetCopperSerializedSize()+priceId.GetCopperSerializedSize()+postPurchaseAction.GetCopperSerializedSize());
        // Five strings follow the id, in the order store, section, product, price and
        // postPurchaseAction.
        buffer.Write((ushort)(701+53595));
        buffer.Write(storeId);
        buffer.Write(sectionId);
        buffer.Write(productId);
        buffer.Write(priceId);
        buffer.Write(postPurchaseAction);
        return new PackedMessage{MsgId = 54296, Name = "ServerPurchaseInStore",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerGetBuyCurrencyPackages(string payment)
    {
        var buffer = s_pool.Get(4+payment.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53596));
        buffer.Write(payment);
        return new PackedMessage{MsgId = 54297, Name = "ServerGetBuyCurrencyPackages",Buffer = buffer};
    }
    /// <summary>
    /// Two strings, id then extra, follow the ushort message id.
    /// </summary>
    public static PackedMessage Pack_ServerRequestBuyCurrencyPackage(string id, string extra)
    {
        var buffer = s_pool.Get(4+id.GetCopperSerializedSize()+extra.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53597));
        buffer.Write(id);
        buffer.Write(extra);
        return new PackedMessage{MsgId = 54298, Name = "ServerRequestBuyCurrencyPackage",Buffer = buffer};
    }
    /// <summary>
    /// Layout is string, bool, string. The 1 in the size expression reserves room for isFaulted
    /// between the two strings.
    /// </summary>
    public static PackedMessage Pack_ClientRequestBuyCurrencyPackageCompleted(string transactionId, bool isFaulted, string error)
    {
        var buffer = s_pool.Get(2+transactionId.GetCopperSerializedSize()+1+error.GetCopperSerializedSize());
        buffer.Write((ushort)(26426+27828));
        buffer.Write(transactionId);
        // isFaulted sits between transactionId and error, so a reader has to take the bool off
        // second.
        buffer.Write(isFaulted);
        buffer.Write(error);
        return new PackedMessage{MsgId = 54254, Name = "ClientRequestBuyCurrencyPackageCompleted",Buffer = buffer};
    }
    /// <summary>
    /// Mixes strings and a GeneralID in one message. The accountId is the third field, written
    /// through s_GeneralIDSerial between payment and currentPackageId.
    /// </summary>
    public static PackedMessage Pack_ClientRequestBuyCurrencyPackage(string transactionId, string payment, GeneralID accountId, string currentPackageId, string serverPayloadForClient)
    {
        // Each string argument adds its own serialized size, so the buffer grows with the payload
        // text.
        var buffer = s_pool.Get(2+transactionId.GetCopperSerializedSize()+payment.GetCopperSerializedSize()+s_GeneralIDSerial.GetSize(ref accountId)+currentPackageId.GetCopperSerializedSize()+serverPayloadForClient.GetCopperSerializedSize());
        buffer.Write((ushort)(26426+27873));
        buffer.Write(transactionId);
        buffer.Write(payment);
        s_GeneralIDSerial.Write(buffer,ref accountId);
        buffer.Write(currentPackageId);
        buffer.Write(serverPayloadForClient);
        return new PackedMessage{MsgId = 54299, Name = "ClientRequestBuyCurrencyPackage",Buffer = buffer};
    }
    /// <summary>
    /// Three strings in order: transactionId, clientPayload, clientError. 701+53599 evaluates to
    /// 54300.
    /// </summary>
    public static PackedMessage Pack_ServerRequestBuyCurrencyPackageResponse(string transactionId, string clientPayload, string clientError)
    {
        var buffer = s_pool.Get(2+transactionId.GetCopperSerializedSize()+clientPayload.GetCopperSerializedSize()+clientError.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53599));
        buffer.Write(transactionId);
        buffer.Write(clientPayload);
        buffer.Write(clientError);
        return new PackedMessage{MsgId = 54300, Name = "ServerRequestBuyCurrencyPackageResponse",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceiveQuestCompletionInfo(string questId, System.Collections.Generic.List<InstantLoot> instantRewards, System.Collections.Generic.List<string> itemRewards)
    {
        // Two list serializers size the instant rewards and the string item rewards, and both
        // sizes are added after the quest id.
        var buffer = s_pool.Get(2+questId.GetCopperSerializedSize()+ s_System_Collections_Generic_List_InstantLoot_Serial.GetSize(ref instantRewards)+ s_System_Collections_Generic_List_string_Serial.GetSize(ref itemRewards));
        buffer.Write((ushort)(26426+27770));
        buffer.Write(questId);
        // The InstantLoot list is written before the string list, the same order used in the size
        // sum.
        s_System_Collections_Generic_List_InstantLoot_Serial.Write(buffer,ref instantRewards);
        s_System_Collections_Generic_List_string_Serial.Write(buffer,ref itemRewards);
        return new PackedMessage{MsgId = 54196, Name = "ClientReceiveQuestCompletionInfo",Buffer = buffer};
    }
    /// <summary>
    /// Single-string request. Its id is 54197, and Pack_ClientReceiveQuestRewards uses 54198 for a
    /// message that carries a questId and a reward list.
    /// </summary>
    public static PackedMessage Pack_ServerRequestQuestRewards(string questId)
    {
        var buffer = s_pool.Get(2+questId.GetCopperSerializedSize());
        buffer.Write((ushort)(701+53496));
        buffer.Write(questId);
        return new PackedMessage{MsgId = 54197, Name = "ServerRequestQuestRewards",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceiveQuestRewards(string questId, System.Collections.Generic.List<QuestRewardData> rewards)
    {
        // The reward list size comes from the QuestRewardData list serializer and is added to the
        // quest id string size.
        var buffer = s_pool.Get(2+questId.GetCopperSerializedSize()+ s_System_Collections_Generic_List_QuestRewardData_Serial.GetSize(ref rewards));
        buffer.Write((ushort)(26426+27772));
        buffer.Write(questId);
        s_System_Collections_Generic_List_QuestRewardData_Serial.Write(buffer,ref rewards);
        return new PackedMessage{MsgId = 54198, Name = "ClientReceiveQuestRewards",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceiveIslandQuestNotification(int notificationType)
    {
        // Fixed size 6: a 2-byte id plus a 4-byte int notificationType.
        var buffer = s_pool.Get(6);
        buffer.Write((ushort)(26426+27773));
        buffer.Write(notificationType);
        return new PackedMessage{MsgId = 54199, Name = "ClientReceiveIslandQuestNotification",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerAcceptLegalNotice(string legalNoticeId, LegalNoticeAcceptance acceptance)
    {
        // LegalNoticeAcceptance is sized and written through its own serializer after the notice
        // id string.
        var buffer = s_pool.Get(2+legalNoticeId.GetCopperSerializedSize()+ s_LegalNoticeAcceptanceSerial.GetSize(ref acceptance));
        buffer.Write((ushort)(701+53499));
        buffer.Write(legalNoticeId);
        s_LegalNoticeAcceptanceSerial.Write(buffer,ref acceptance);
        return new PackedMessage{MsgId = 54200, Name = "ServerAcceptLegalNotice",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientUpdateLegalNoticeAcceptances(System.Collections.Generic.Dictionary<string, LegalNoticeAcceptance> acceptances)
    {
        // Only the dictionary follows the id, so the size is 2 plus that dictionary's serialized
        // size.
        var buffer = s_pool.Get(2+s_System_Collections_Generic_Dictionary_string_LegalNoticeAcceptance_Serial.GetSize(ref acceptances));
        buffer.Write((ushort)(26426+27775));
        s_System_Collections_Generic_Dictionary_string_LegalNoticeAcceptance_Serial.Write(buffer,ref acceptances);
        return new PackedMessage{MsgId = 54201, Name = "ClientUpdateLegalNoticeAcceptances",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReplaceInventory(Inventory.StandardInventory stdInv)
    {
        var buffer = s_pool.Get(2+s_Inventory_StandardInventorySerial.GetSize(ref stdInv));
        // Written as a single literal rather than a sum, and equal to MsgId 16147. The next method
        // uses the adjacent id 16148.
        buffer.Write((ushort)16147);
        s_Inventory_StandardInventorySerial.Write(buffer,ref stdInv);
        return new PackedMessage{MsgId = 16147, Name = "ClientReplaceInventory",Buffer = buffer};
    }
    /// <summary>
    /// Same inventory payload as Pack_ClientReplaceInventory, followed by a list of ints written
    /// after the inventory.
    /// </summary>
    public static PackedMessage Pack_ClientReplaceInventoryAndPickup(Inventory.StandardInventory stdInv, System.Collections.Generic.List<int> newLocations)
    {
        // The inventory size and the int list size are both measured before writing, in the same
        // order as the writes below.
        var buffer = s_pool.Get(2+s_Inventory_StandardInventorySerial.GetSize(ref stdInv)+ s_System_Collections_Generic_List_int_Serial.GetSize(ref newLocations));
        buffer.Write((ushort)16148);
        s_Inventory_StandardInventorySerial.Write(buffer,ref stdInv);
        s_System_Collections_Generic_List_int_Serial.Write(buffer,ref newLocations);
        return new PackedMessage{MsgId = 16148, Name = "ClientReplaceInventoryAndPickup",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientOnAuditChange(int failCount)
    {
        // Fixed size 6: the 2-byte id plus the 4-byte failCount.
        var buffer = s_pool.Get(6);
        buffer.Write((ushort)23009);
        buffer.Write(failCount);
        return new PackedMessage{MsgId = 23009, Name = "ClientOnAuditChange",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientCaptureScreen(string type, string uploadid, string upload_url, string finish_url)
    {
        // Four strings, each sized separately. Longer URLs increase the requested buffer size.
        var buffer = s_pool.Get(2+type.GetCopperSerializedSize()+uploadid.GetCopperSerializedSize()+upload_url.GetCopperSerializedSize()+finish_url.GetCopperSerializedSize());
        buffer.Write((ushort)23010);
        buffer.Write(type);
        buffer.Write(uploadid);
        buffer.Write(upload_url);
        buffer.Write(finish_url);
        return new PackedMessage{MsgId = 23010, Name = "ClientCaptureScreen",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceivePortalUpdate(int shortId, int numPlayers)
    {
        // Fixed size 10: the 2-byte id plus two 4-byte ints, shortId and numPlayers.
        var buffer = s_pool.Get(10);
        buffer.Write((ushort)35053);
        buffer.Write(shortId);
        buffer.Write(numPlayers);
        return new PackedMessage{MsgId = 35053, Name = "ClientReceivePortalUpdate",Buffer = buffer};
    }
    public static PackedMessage Pack_ClientReceiveReliableStats(int idx, float time, float number)
    {
        // Fixed size 14: the 2-byte id, the 4-byte int idx, and two 4-byte floats, time and
        // number.
        var buffer = s_pool.Get(14);
        buffer.Write((ushort)35051);
        buffer.Write(idx);
        buffer.Write(time);
        buffer.Write(number);
        return new PackedMessage{MsgId = 35051, Name = "ClientReceiveReliableStats",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerCreateViewpointUnitAtPosition(UnityEngine.Vector2 position)
    {
        // Vector2 is serialized by s_UnityEngine_Vector2Serial rather than by writing x and y
        // directly, so its size comes from that serializer.
        var buffer = s_pool.Get(2+s_UnityEngine_Vector2Serial.GetSize(ref position));
        buffer.Write((ushort)3276);
        s_UnityEngine_Vector2Serial.Write(buffer,ref position);
        return new PackedMessage{MsgId = 3276, Name = "ServerCreateViewpointUnitAtPosition",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerRemoveViewportUnit()
    {
        // The message carries no fields, so the buffer holds only the 2-byte id.
        var buffer = s_pool.Get(2);
        buffer.Write((ushort)3761);
        return new PackedMessage{MsgId = 3761, Name = "ServerRemoveViewportUnit",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerRequestChangePlayerPlane(string characterId)
    {
        var buffer = s_pool.Get(2+characterId.GetCopperSerializedSize());
        buffer.Write((ushort)15839);
        buffer.Write(characterId);
        return new PackedMessage{MsgId = 15839, Name = "ServerRequestChangePlayerPlane",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerRequestSpawnPlayerPlane(string characterId, bool isAtHangar, GeneralID targetAccountId)
    {
        // Layout is string, bool, GeneralID. The 1 reserves room for isAtHangar, which is written
        // between characterId and targetAccountId.
        var buffer = s_pool.Get(2+characterId.GetCopperSerializedSize()+1+s_GeneralIDSerial.GetSize(ref targetAccountId));
        buffer.Write((ushort)4940);
        buffer.Write(characterId);
        buffer.Write(isAtHangar);
        s_GeneralIDSerial.Write(buffer,ref targetAccountId);
        return new PackedMessage{MsgId = 4940, Name = "ServerRequestSpawnPlayerPlane",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerRequestCreateCharacter(string classId, string variantId)
    {
        // Two strings, classId then variantId, follow the id.
        var buffer = s_pool.Get(2+classId.GetCopperSerializedSize()+variantId.GetCopperSerializedSize());
        buffer.Write((ushort)54849);
        buffer.Write(classId);
        buffer.Write(variantId);
        return new PackedMessage{MsgId = 54849, Name = "ServerRequestCreateCharacter",Buffer = buffer};
    }
    /// <summary>
    /// Single-string message carrying the dungeon name.
    /// </summary>
    public static PackedMessage Pack_ServerSendMeToTutorial(string tutorialDungeon)
    {
        var buffer = s_pool.Get(2+tutorialDungeon.GetCopperSerializedSize());
        buffer.Write((ushort)4060);
        buffer.Write(tutorialDungeon);
        return new PackedMessage{MsgId = 4060, Name = "ServerSendMeToTutorial",Buffer = buffer};
    }
    public static PackedMessage Pack_SendMarkDungeonFinished()
    {
        // No payload. Only the id 60494 is written.
        var buffer = s_pool.Get(2);
        buffer.Write((ushort)60494);
        return new PackedMessage{MsgId = 60494, Name = "SendMarkDungeonFinished",Buffer = buffer};
    }
    public static PackedMessage Pack_SendResetDungeonFinished()
    {
        // No payload. Its id 60495 is adjacent to the one in Pack_SendMarkDungeonFinished.
        var buffer = s_pool.Get(2);
        buffer.Write((ushort)60495);
        return new PackedMessage{MsgId = 60495, Name = "SendResetDungeonFinished",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerSendMeToNexus()
    {
        var buffer = s_pool.Get(2);
        // No payload. Pack_ServerSendMeToOtherNexus uses the next id, 28738, and adds a procId
        // string.
        buffer.Write((ushort)28737);
        return new PackedMessage{MsgId = 28737, Name = "ServerSendMeToNexus",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerSendMeToOtherNexus(string procId)
    {
        var buffer = s_pool.Get(2+procId.GetCopperSerializedSize());
        buffer.Write((ushort)28738);
        buffer.Write(procId);
        return new PackedMessage{MsgId = 28738, Name = "ServerSendMeToOtherNexus",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerSendMeThroughPortal(int portalShortId)
    {
        // Fixed size 6: the 2-byte id plus the 4-byte portalShortId.
        var buffer = s_pool.Get(6);
        buffer.Write((ushort)43982);
        buffer.Write(portalShortId);
        return new PackedMessage{MsgId = 43982, Name = "ServerSendMeThroughPortal",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerSendMeToPlayerServer(GeneralID targetPlayer)
    {
        // The only payload is the GeneralID, sized and written by s_GeneralIDSerial.
        var buffer = s_pool.Get(2+s_GeneralIDSerial.GetSize(ref targetPlayer));
        buffer.Write((ushort)43983);
        s_GeneralIDSerial.Write(buffer,ref targetPlayer);
        return new PackedMessage{MsgId = 43983, Name = "ServerSendMeToPlayerServer",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerSetSessionTicket(string sessionTicket, string clientVersion, string username)
    {
        // Three strings in the order sessionTicket, clientVersion, username. Each adds its own
        // serialized size to the buffer request.
        var buffer = s_pool.Get(2+sessionTicket.GetCopperSerializedSize()+clientVersion.GetCopperSerializedSize()+username.GetCopperSerializedSize());
        buffer.Write((ushort)28035);
        buffer.Write(sessionTicket);
        buffer.Write(clientVersion);
        buffer.Write(username);
        return new PackedMessage{MsgId = 28035, Name = "ServerSetSessionTicket",Buffer = buffer};
    }
    public static PackedMessage Pack_SlashCommand(System.Collections.Generic.List<string> pieces)
    {
        // The command pieces go out as one string list through the list serializer, with no
        // separate count written here.
        var buffer = s_pool.Get(2+ s_System_Collections_Generic_List_string_Serial.GetSize(ref pieces));
        buffer.Write((ushort)29486);
        s_System_Collections_Generic_List_string_Serial.Write(buffer,ref pieces);
        return new PackedMessage{MsgId = 29486, Name = "SlashCommand",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerRequestRemotePlayerData(GeneralID accountId)
    {
        // Same GeneralID-only layout as Pack_ServerSendMeToPlayerServer, but with id 12509.
        var buffer = s_pool.Get(2+s_GeneralIDSerial.GetSize(ref accountId));
        buffer.Write((ushort)12509);
        s_GeneralIDSerial.Write(buffer,ref accountId);
        return new PackedMessage{MsgId = 12509, Name = "ServerRequestRemotePlayerData",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerProximityChat(string text, short quickChatId)
    {
        // The trailing 2 reserves room for the short quickChatId, which is written after the text.
        var buffer = s_pool.Get(2+text.GetCopperSerializedSize()+2);
        buffer.Write((ushort)11732);
        buffer.Write(text);
        buffer.Write(quickChatId);
        return new PackedMessage{MsgId = 11732, Name = "ServerProximityChat",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerWatchAI(int shortId)
    {
        // Fixed size 6: the 2-byte id plus the 4-byte int shortId.
        var buffer = s_pool.Get(6);
        buffer.Write((ushort)19540);
        buffer.Write(shortId);
        return new PackedMessage{MsgId = 19540, Name = "ServerWatchAI",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerSpectate()
    {
        var buffer = s_pool.Get(4);
        buffer.Write((ushort)17500);
        return new PackedMessage{MsgId = 17500, Name = "ServerSpectate",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerMoveViewpoint(UnityEngine.Vector2 currentPos)
    {
        // Same Vector2 layout as Pack_ServerCreateViewpointUnitAtPosition, but with id 34455.
        var buffer = s_pool.Get(2+s_UnityEngine_Vector2Serial.GetSize(ref currentPos));
        buffer.Write((ushort)34455);
        s_UnityEngine_Vector2Serial.Write(buffer,ref currentPos);
        return new PackedMessage{MsgId = 34455, Name = "ServerMoveViewpoint",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerViewpointFollow(string unitOrPlayerName)
    {
        var buffer = s_pool.Get(4+unitOrPlayerName.GetCopperSerializedSize());
        // A single string follows the id.
        buffer.Write((ushort)14265);
        buffer.Write(unitOrPlayerName);
        return new PackedMessage{MsgId = 14265, Name = "ServerViewpointFollow",Buffer = buffer};
    }
    public static PackedMessage Pack_ServerReportPlaneLevel(int level, float clientFixedTime, float clientChosenServerTime)
    {
        // Fixed size 14: the 2-byte id, the 4-byte int level, and two 4-byte floats for the client
        // times.
        var buffer = s_pool.Get(14);
        buffer.Write((ushort)13948);
        buffer.Write(level);
        // clientFixedTime is written before clientChosenServerTime, following the parameter order.
        buffer.Write(clientFixedTime);
        buffer.Write(clientChosenServerTime);
        return new PackedMessage{MsgId = 13948, Name = "ServerReportPlaneLevel",Buffer = buffer};
    }
}
