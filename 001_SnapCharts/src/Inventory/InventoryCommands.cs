using System.Collections.Generic;
using VeldeNia.Common;
using DarkConfig;

namespace Inventory
{
    public class ClientToServerTransport
    {
        // For debug
        public List<Copper.RPCFuture> RPCs = new List<Copper.RPCFuture>();

        // Pass in a task for completeJustBeforeChange if the sorting changes the index(position) of the item, 
        // from the point of view of the game code. It is completed before this happens, so that clients
        // will have had a chance to clean up any cached state about the position of the item.
        //
        // Returns a UTask<int> which completes with the audit id, or AuditLog.INVALID_ID on failure. Use this to sync up game actions
        // to inventory actions (ala completeJustBeforeChange, but for actions done just after the inventory returns).
        public UTask Swap(StandardInventory source, InventoryPosition sourcePos, StandardInventory dest, InventoryPosition destPos, UTask<int> completeJustBeforeChange = null)
        {
            // Swapping a slot with itself is a no-op, and locking the same position twice with one
            // task is avoided.
            if (source == dest && sourcePos == destPos)
            {
                Jot.Msg("inv", "Ignoring swap to self", sourcePos, source);
                return UTask.CreateCompleted();
            }

            Jot.Msg("inv", "Swap", sourcePos, destPos, source, dest);

            // Ensure both positions are valid
            if (!source.CanGetPosition(sourcePos) || !dest.CanGetPosition(destPos))
            {
                Jot.Error("Trying to swap invalid positions", source, sourcePos, "\nto\n", source == dest ? string.Empty : dest.ToString(), destPos);
                return UTask.CreateCompleted();
            }

            // Make sure both are unlocked
            if (source.IsLocked(sourcePos) || dest.IsLocked(destPos))
            {
                Jot.Out("Trying to swap but is locked", source, sourcePos, "\nto\n", source == dest ? string.Empty : dest.ToString(), destPos);
                return UTask.CreateCompleted();
            }

            // Completed with the audit id on success or AuditLog.INVALID_ID on refusal; completing
            // it is what releases both locks.
            var task = new UTask<int>();

            // Wait for the server's reply to lock the positions. After 1/10th of a second, assume an error and 
            // unlock the peristions, also completing the returned task.
            source.Lock(sourcePos, task);
            dest.Lock(destPos, task);

            // The server's reply carries the audit id; AuditLog.INVALID_ID means the swap was
            // refused and nothing changes locally. The cast in the handler below assumes this RPC
            // resolves to an int.
            var rpc = LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerInvSwapItems(
                            source.CharacterId, sourcePos, dest.CharacterId, destPos));

            RPCs.Add(rpc);
            ((Copper.RPCFuture<int>)rpc).OnResult += (fut) => 
            {
                if (fut.IsFaulted)
                {
                    Jot.Msg("inv", "Failed to swap items due to", fut.Fault);
                    task.CompleteResult(AuditLog.INVALID_ID);
                    RPCs.Remove(rpc);
                    return;
                }

                int auditId = fut.Result;

                Jot.Msg("inv", "Result of swap", auditId, sourcePos, destPos);
                if (auditId != AuditLog.INVALID_ID)
                {
                    // Completed before the items move, so listeners see the old positions one last
                    // time.
                    if (completeJustBeforeChange != null)
                        completeJustBeforeChange.CompleteResult(auditId);


                    // The server approved, do the swap locally.
                    var item1 = source.Get(sourcePos);
                    var item2 = dest.Get(destPos);
                    source.Remove(sourcePos, true);
                    dest.Remove(destPos, true);
                    source.Add(item2, sourcePos);
                    dest.Add(item1, destPos);

                    source.SanityCheck();
                    dest.SanityCheck();

                    // complete the task before sending audit action, otherwise you generate an audit action that uses the new add ID. (As in we send a remove then an add for no reason)
					task.CompleteResult(auditId);

                    // This line must be after the CompleteResult. This allows the above to reserve an auditId and then after this line we use it.
                    LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAuditInvAction(
                    auditId, UnityEngine.Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime(), new ALInvAction()
                    {
                        InvAction = ALInvAction.InvActionEnum.Swap,
                        InvACharID = source.CharacterId,
                        ItemA = item1,
                        InvPosA = sourcePos,
                        InvBCharID = dest.CharacterId,
                        ItemB = item2,
                        InvPosB = destPos,
                        clientTime = UnityEngine.Time.fixedTime
                    }));

                }
                else
                    task.CompleteResult(auditId);

                // Only runs once a reply arrives; an RPC that never returns stays in the list and
                // its slots stay locked.
                RPCs.Remove(rpc);
            };


            return task;
        }

        /// <summary>
        /// Waits for at least delay seconds of unscaled time, so pausing or time scaling doesn't
        /// stretch it; with a delay of 0 it still yields, completing on a later frame.
        /// </summary>
        System.Collections.IEnumerator CompleteInAWhile<T>(UTask<T> task, float delay, T result)
        {
            float endTime = UnityEngine.Time.unscaledTime + delay;

            while (endTime > UnityEngine.Time.unscaledTime)
                yield return null;

            task.CompleteResult(result);
        }

        // Sends an accumulate request (essentially increment quantity / add to quantity)
        public UTask Accumulate(StandardInventory inv, InventoryPosition pos, UTask<int> completeJustBeforeChange = null)
        {
            Jot.Msg("inv", "Consume", pos, inv);

            // Make sure both are unlocked
            if (inv.IsLocked(pos))
            {
                Jot.Out("Trying to consume but is locked", pos, inv);
                return UTask.CreateCompleted();
            }

            var task = new UTask<bool>();

            // Wait for the server's reply to lock the positions. After 1/10th of a second, assume an error and 
            // unlock the peristions, also completing the returned task.
            inv.Lock(pos, task);

            InventoryItem itemAt = inv.Get(pos);

            var rpc = LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerInvAccumulateItem(
                inv.CharacterId, pos));
            RPCs.Add(rpc);
            ((Copper.RPCFuture<int>)rpc).OnResult += (fut) =>
            {
                // On a faulted RPC no audit is sent and completeJustBeforeChange is left
                // incomplete; only the returned task finishes, with false.
                if (fut.IsFaulted)
                {
                    Jot.Msg("inv", "Failed to accumulate item due to", fut.Fault);
                    task.CompleteResult(false);
                    RPCs.Remove(rpc);
                    return;
                }

                int auditId = fut.Result;

                // Completed with 1 whenever the server replies, before any local change, so
                // callers can drop cached position state first.
                if (completeJustBeforeChange != null)
                    completeJustBeforeChange.CompleteResult(1);

                // The item is looked up again by identity because a server message may have moved
                // or removed it while the RPC was pending. Invalid means it is gone, so no local
                // accumulate is applied, but the audit record is still sent with the original
                // position.
                InventoryPosition pos2 = inv.Find(itemAt);
                // Explicitly handle this case. If this happens, remove and completeJustBeforeChange will have been called twice. We should avoid this.
                if (pos2 != pos)
                    Jot.Msg("inv", "While waiting for accumulate result the item changed. The server probably already sent a remove message.", pos, pos2, itemAt);

                if (pos2 != InventoryPosition.Invalid)
                    inv.Accumulate(pos2);

                inv.SanityCheck();

                LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAuditInvAction(
                auditId, UnityEngine.Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime(), new ALInvAction()
                {
                    InvAction = ALInvAction.InvActionEnum.Accumulate,
                    InvACharID = inv.CharacterId,
                    ItemA = itemAt,
                    InvPosA = pos,
                    clientTime = UnityEngine.Time.fixedTime
                }));


                // A zero-delay coroutine defers completion to a later frame rather than inside
                // this callback, so the lock is released after the audit send has been queued.
                GameServer.Instance.StartCoroutine(CompleteInAWhile(task, 0, true));
                RPCs.Remove(rpc);
            };

            return task;
        }



        public UTask Consume(StandardInventory inv, InventoryPosition pos, UTask<int> completeJustBeforeChange = null)
        {
            Jot.Msg("inv", "Consume", pos, inv);

            // Make sure both are unlocked
            if (inv.IsLocked(pos))
            {
                Jot.Out("Trying to consume but is locked", pos, inv);
                return UTask.CreateCompleted();
            }

            var task = new UTask<bool>();

            // Wait for the server's reply to lock the positions. After 1/10th of a second, assume an error and 
            // unlock the peristions, also completing the returned task.
            inv.Lock(pos, task);

            InventoryItem itemAt = inv.Get(pos);

            var rpc = LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerInvConsumeItem(
                inv.CharacterId, pos));
            RPCs.Add(rpc);
            ((Copper.RPCFuture<GameServer.ConsumeItemResult>)rpc).OnResult += (fut) =>
            {
                if (fut.IsFaulted)
                {
                    Jot.Msg("inv", "Failed to consume item due to", fut.Fault);
                    task.CompleteResult(false);
                    RPCs.Remove(rpc);
                    return;
                }

                int auditId = fut.Result.AuditId;
                bool deleteAfterUse = fut.Result.DeleteAfterUse;

                Jot.Msg("inv", "Result of remove", deleteAfterUse);
                // Receives 1 when the item will be deleted and 0 when it stays, letting callers
                // tell the two apart before the slot changes.
                if (completeJustBeforeChange != null)
                    completeJustBeforeChange.CompleteResult(deleteAfterUse ? 1 : 0);

                if (deleteAfterUse)
                {
                    // As in Accumulate, the item is found by identity because the server may
                    // already have removed it; if it is missing, Remove is skipped so it never
                    // runs twice.
                    InventoryPosition pos2 = inv.Find(itemAt);
                    // Explicitly handle this case. If this happens, remove and completeJustBeforeChange will have been called twice. We should avoid this.
                    if (pos2 != pos)
                        Jot.Msg("inv", "While waiting for consume result the item changed. The server probably already sent a remove message.", pos, pos2, itemAt);

                    if (pos2 != InventoryPosition.Invalid)
                        inv.Remove(pos2);
                    inv.SanityCheck();
                }

                // The audit record is sent whether or not the item was deleted; deleteAfterUse
                // records which happened.
                LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAuditInvAction(
                auditId, UnityEngine.Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime(), new ALInvAction()
                {
                    InvAction = ALInvAction.InvActionEnum.Consume,
                    InvACharID = inv.CharacterId,
                    ItemA = itemAt,
                    InvPosA = pos,
                    clientTime = UnityEngine.Time.fixedTime,
                    deleteAfterUse = deleteAfterUse,
                }));


                // The returned task completes with deleteAfterUse, so true means the slot was
                // emptied.
                GameServer.Instance.StartCoroutine(CompleteInAWhile(task, 0, deleteAfterUse));
                RPCs.Remove(rpc);
            };

            return task;
        }

        /// <summary>
        /// Unlike the other actions, this returns the audit id: -1 when the slot is locked,
        /// otherwise the server's value, which is AuditLog.INVALID_ID on refusal.
        /// </summary>
        public UTask<int> Remove(StandardInventory inv, InventoryPosition pos, GameServer.ItemDestination dest, UTask<int> completeJustBeforeChange = null)
        {
            Jot.Msg("inv", "Remove", pos, inv);

            // Make sure it's not locked
            if (inv.IsLocked(pos))
            {
                Jot.Out("Trying to drop but is locked", pos, inv);
                var tempTask = new UTask<int>();
                tempTask.CompleteResult(-1);
                return tempTask;
            }

            var task = new UTask<int>();
            inv.Lock(pos, task);

            var rpc = LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerInvRemoveItem(inv.CharacterId, pos, dest));
            RPCs.Add(rpc);
            ((Copper.RPCFuture<int>)rpc).OnResult += (fut) =>
            {
                if (fut.IsFaulted)
                {
                    Jot.Msg("inv", "Failed to remove item due to", fut.Fault);
                    task.CompleteResult(AuditLog.INVALID_ID);
                    RPCs.Remove(rpc);
                    return;
                }

                int auditId = fut.Result;

                Jot.Msg("inv", "Result of remove", auditId);
                if (auditId != AuditLog.INVALID_ID)
                {
                    if (completeJustBeforeChange != null)
                        completeJustBeforeChange.CompleteResult(auditId);

                    // This reads whatever is at pos when the reply arrives, not when the request
                    // was sent, so a change made meanwhile by the server is what gets removed and
                    // audited.
                    InventoryItem item = inv.Get(pos);
                    inv.Remove(pos);
                    inv.SanityCheck();

                    LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAuditInvAction(
                auditId, UnityEngine.Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime(), new ALInvAction()
                {
                    InvAction = ALInvAction.InvActionEnum.Remove,
                    InvACharID = inv.CharacterId,
                    ItemA = item,
                    InvPosA = pos,
                    clientTime = UnityEngine.Time.fixedTime
                }));

                }
                // Completes on both success and refusal, always with the server's audit id, which
                // unlocks the slot.
                GameServer.Instance.StartCoroutine(CompleteInAWhile(task, 0, auditId));
                RPCs.Remove(rpc);
            };

            return task;
        }

        public UTask Sort(StandardInventory inv, InventorySortType sortType)
        {
            Jot.Msg("inv", "Sort", inv, sortType);

            // Make sure it's not locked
            if (inv.IsLockedAtAll())
            {
                Jot.Out("Trying to sort but is locked", inv);
                return UTask.CreateCompleted();
            }

            // No slots are locked during a sort, so other actions can start while the reply is
            // pending.
            var task = new UTask<bool>();
            var rpc = LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerInvApplySort(inv.CharacterId, (int)sortType));
            RPCs.Add(rpc);
            ((Copper.RPCFuture<bool>)rpc).OnResult += (fut) =>
            {
                bool success = fut.Result;
                Jot.Msg("inv", "Result of sort", success, inv);
                if (success)
                {
                    // The local sort must match the server's, which applied the same sortType, for
                    // positions to stay in sync.
                    inv.Sort(sortType);
                    inv.SanityCheck();
                }

                task.CompleteResult(success);
                RPCs.Remove(rpc);
            };
            return task;
        }

        // Just so we don't have to write out GameClient.Instance.LocalPeer all the time.
        Copper.Peer LocalPeer { get { return GameClient.Instance.LocalPeer; } }
    }

    public struct InvItemPair
    {
        public InventoryItem item;
        public InventoryPosition position;
        public InvItemPair(InventoryItem item, InventoryPosition pos)
        {
            this.item = item;
            this.position = pos;
        }

        public override string ToString()
        {
            return string.Format("InvItemPair({0}, {1})", position, item);
        }

        /// <summary>
        /// The default value: a default InventoryItem and a default InventoryPosition.
        /// </summary>
        public static InvItemPair None = new InvItemPair();
    }
}
