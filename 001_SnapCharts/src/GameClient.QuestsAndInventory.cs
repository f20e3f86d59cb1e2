/*
 * Applies server messages about quests, inventories, buffs, portals and audits to the local player
 * record and turns the differences into on-screen notices. It also holds client actions that
 * change local state first and then send the matching request to the server over the reliable
 * channel. Quest updates swap in the new quest dictionaries and compare them with the old ones to
 * raise new, failed and cancelled notices, while the active quest is kept locally and mirrored to
 * the server. Equip, consume, swap and remove requests go through the inventory transport, and
 * when its task completes the code refreshes stats, tracks the action, syncs the plane and
 * refreshes items, mostly after a zero delay. Screen captures are written on a background thread
 * through a temporary file, and a polling coroutine waits for that file before uploading it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Copper;
using VeldeNia.Common;

using Inventory;
using TDYR;


public partial class GameClient : GameBase  {

    // ---- quest interface to client inventory code

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReceivePlayerQuests(Dictionary<string, PlayerQuestData> playerQuests, Dictionary<string, PlayerPreviousQuestData> prevQuests, Dictionary<string, bool> completedOutcomes) {
        AssertClient();

        // Without a local player record nothing is stored; only the incoming counts are logged.
        var r = GetLocalPlayerRecord();
        if (r == null || r.playerData == null) {
            Jot.Msg("quests", "ClientReceivePlayerQuests", "no local player!", playerQuests.Count, prevQuests.Count, completedOutcomes == null ? 0 : completedOutcomes.Count);
            return;
        }

        // The previous dictionaries are kept before the swap so that new and cancelled quests can
        // be found by comparing keys; oldQuests is read for its Count below, so it has to be
        // non-null.
        var oldQuests = r.playerData.currentQuests;
        var oldPrevQuests = r.playerData.prevQuests;

        r.playerData.currentQuests = playerQuests;
        r.playerData.prevQuests = prevQuests;

        // Worked example: 5 old quests and 12 new ones give +7. The format "{1:+#;-#;+0}" prints
        // +7, -3 or +0.
        var questDiff = playerQuests.Count - oldQuests.Count;
        var text = string.Format("quests={0}({1:+#;-#;+0}), prevQuests={2}({3:+#;-#;+0}), completedOutcomes={4}", playerQuests.Count, questDiff, prevQuests.Count, prevQuests.Count - oldPrevQuests.Count, completedOutcomes == null ? 0 : completedOutcomes.Count);
        Jot.Msg("quests", "ClientReceivePlayerQuests", text);
        // The data is still applied when this fires. For example, going from 3 to 30 quests (+27)
        // or from 40 to 10 (-30) is reported, while +10 or -25 is not.
        if (questDiff > 10 || questDiff < -25) {
            ErrorTrackingIntegration.LogError("Possible bug: massive quest change!", text);
        }

        // Called after the new dictionaries are stored on the record and before the quest lookups
        // below.
        QuestManager.Instance.ProcessInstancesFromPlayerData(r);

        foreach (var kpair in playerQuests) {
            var id = kpair.Key;

            var quest = QuestManager.Instance.GetQuest(id);
            // Quests the manager doesn't know, and invisible ones, never produce a notice in any
            // of the three loops.
            if (quest == null || quest.invisible) {
                continue;
            }

            // A quest counts as new only when its id was not a key in the previous dictionary, so
            // a resent quest list raises no repeat notices.
            if (!oldQuests.ContainsKey(id)) {
                // new quest!
                DialogueManager.Instance.QuestNotify(QuestNotifyType.New, quest, null);
            }
        }

        // This loop only reports failures. A null completedOutcomes is treated as empty, as the
        // logging above allows.
        if (completedOutcomes == null) {
            completedOutcomes = new Dictionary<string, bool>();
        }
        foreach (var kpair in completedOutcomes) {
            var id = kpair.Key;
            var success = kpair.Value;

            var quest = QuestManager.Instance.GetQuest(id);
            if (quest == null || quest.invisible) {
                continue;
            }

            if (!success) {
                var qrt = QuestNotifyType.Failed;
                DialogueManager.Instance.QuestNotify(qrt, quest, null);
            } else {
                // QuestNotifyType.Completed is handled elsewhere
            }
        }

        // A quest that was present before is reported as cancelled only when it is absent from the
        // new list and also has no outcome. For example, old {a, b}, new {a} and outcomes {}
        // cancel b, but outcomes {b: true} or {b: false} do not, because b then ended with a
        // result.
        foreach (var pair in oldQuests) {
            var qid = pair.Key;

            var quest = QuestManager.Instance.GetQuest(qid);
            if (quest == null || quest.invisible) {
                continue;
            }

            if (!playerQuests.ContainsKey(qid) && !completedOutcomes.ContainsKey(qid)) {
                // cancelled quest!
                DialogueManager.Instance.QuestNotify(QuestNotifyType.Cancelled, quest, null);
            }
        }
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReceiveQuestCompletionInfo(string questId, List<InstantLoot> instantRewards, List<string> itemRewards) {
        AssertClient();

        // Either reward list may be null; only the counts are logged, and the lists are passed on
        // unchanged.
        Jot.Msg("quests", "ClientReceiveQuestCompletionInfo", questId, instantRewards == null ? 0 : instantRewards.Count, itemRewards == null ? 0 : itemRewards.Count);

        var questInstance = QuestManager.Instance.GetQuest(questId);
        if (questInstance == null || questInstance.invisible) {
            return;
        }

        // Wraps the two reward lists in the drawn-loot shape that the completion notice takes.
        var drawnLoot = new SteambirdsLootTable.DrawnLoot() {
            items = itemRewards,
            instants = instantRewards,
        };

        DialogueManager.Instance.QuestNotify(QuestNotifyType.Completed, questInstance, drawnLoot);
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReceiveIslandQuestNotification(int notificationType) {
        AssertClient();

        // The raw int is cast straight to QuestNotifyType. No quest instance is passed, so the
        // notice is not tied to a specific quest.
        var questNotifyType = (QuestNotifyType)notificationType;
        Jot.Msg("quests", "ClientReceiveIslandQuestNotification", questNotifyType);

        // there are no rewards from this type of quest
        DialogueManager.Instance.QuestNotify(questNotifyType, null, null);
        // Only a Completed notice sets the flag; other notice types leave it as it was, and
        // nothing here sets it back to false.
        if(questNotifyType == QuestNotifyType.Completed)
            IslandQuestCompleted = true;
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReceivePlayerActiveQuest(string activeQuestId) {
        AssertClient();

        Jot.Msg("quests", "ClientReceivePlayerActiveQuest", activeQuestId);
        var r = GetLocalPlayerRecord();
        if (r == null || r.playerData == null) {
            return;
        }
        // Stores the server's choice without sending anything back, unlike SetPlayerActiveQuest
        // and CyclePlayerActiveQuest.
        r.playerData.activeQuestId = activeQuestId;
    }

    /// <summary>
    /// Updates the local active quest and sends it to the server only when it differs from the
    /// stored one, so repeated clicks send nothing.
    /// </summary>
    public void SetPlayerActiveQuest(string activeQuestId) {
        var r = GetLocalPlayerRecord();
        if (r == null || r.playerData == null) {
            return;
        }
        // it's possible the click actually doesn't change anything
        if (r.playerData.activeQuestId != activeQuestId) {
            r.playerData.activeQuestId = activeQuestId;
            // Both this method and CyclePlayerActiveQuest clear the guidance target whenever the
            // active quest changes.
            localPlayerGuidanceTargetId = null;
            // A null id, meaning no active quest, is sent as an empty string.
            LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSetPlayerActiveQuest(activeQuestId ?? string.Empty));
        }
    }
    
    public void CyclePlayerActiveQuest() {
        var r = GetLocalPlayerRecord();
        if (r == null || r.playerData == null) {
            return;
        }
        var currentQuest = r.playerData.activeQuestId;
        var currentlyAvailableQuests = r.playerData.currentQuests;

        // Cycling needs a current active quest; with none set, the method does nothing.
        if (currentQuest == null || currentlyAvailableQuests == null) {
            return;
        }

        // Candidates are the visible Normal-type quests, in the order the dictionary enumerates
        // its keys.
        var currentPlayerQuests = currentlyAvailableQuests.Keys.Where(id => {
            var qi = QuestManager.Instance.GetQuest(id);
            return qi != null && !qi.invisible && qi.type == QuestType.Normal;
        }).ToList();

        var islandQuestId = QuestManager.Instance.GetConnectedIslandQuestId(r);

        // Returns when there is neither a player quest nor an island quest to move to.
        if (currentPlayerQuests.Count <= 0 && islandQuestId == null) {
            return;
        }

        // Cycle with preference for player quests instead of the island quest
        var cq = QuestManager.Instance.GetQuest(currentQuest);
        var newQuest = currentQuest;
        // With only the island quest available, it is chosen. If it is already active, the
        // equality check below stops without sending.
        if (currentPlayerQuests.Count <= 0) {
            newQuest = islandQuestId;
        } else if (cq != null && cq.type != QuestType.Normal) {
            // When the active quest is not of the Normal type, cycling restarts at the first
            // player quest.
            newQuest = currentPlayerQuests[0];
        } else if (islandQuestId == currentQuest) {
            if (currentPlayerQuests.Count > 0)
                newQuest = currentPlayerQuests[0];
        } else {
            // Worked example with candidates [A, B, C] and island quest I: B moves to C; C moves
            // to I, or wraps to A when there is no island quest. A current id missing from the
            // list gives -1, and the method stops.
            var currentQuestIndex = currentPlayerQuests.IndexOf(currentQuest);
            // just in case we get into a weird state with default quest, we do want to stop here
            if (currentQuestIndex < 0) {
                return;
            }

            if (currentQuestIndex + 1 >= currentPlayerQuests.Count) {
                if (islandQuestId != null) {
                    newQuest = islandQuestId;
                } else {
                    newQuest = currentPlayerQuests[0];
                }
            } else {
                newQuest = currentPlayerQuests[currentQuestIndex + 1];
            }
        }
        
        // An unchanged result sends no message and leaves the guidance target alone.
        if (newQuest == currentQuest) {
            return;
        }

        r.playerData.activeQuestId = newQuest;
        localPlayerGuidanceTargetId = null;
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSetPlayerActiveQuest(newQuest ?? string.Empty));
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReceiveGiverQuests(string giverId, Dictionary<string, GiverQuestData> giverQuests) {
        Jot.Msg("quests", "ClientReceiveGiverQuests", giverId, giverQuests.Count);

        // Hands the giver's quest dictionary to the quest manager under the giver id.
        QuestManager.Instance.ProcessInstancesFromGiverQuests(giverId, giverQuests);
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReceiveQuestRewards(string questId, List<QuestRewardData> rewards) {
        Jot.Msg("quests", "ClientReceiveQuestRewards", questId, rewards == null ? 0 : rewards.Count);

        QuestManager.Instance.ReceiveQuestRewards(questId, rewards);
    }

    // ---- inventory client interface
    public bool IsConnectedToServer() {
        // True only when a local peer exists and reports a connection to its own server id.
        return LocalPeer != null && LocalPeer.IsConnectedTo(LocalPeer.ServerId);
    }

    public void TryEquippingItem(StandardInventory stdInv, InventoryPosition sourcePos, InventoryItem item, UnitScript us, bool autoEquip = false, StandardInventory sourceInv = null, bool isAlternative = false) {
        AssertClient();

        // Items whose slot can't be acted on from the inventory are rejected with a warning before
        // any state is touched.
        if (!EquipmentSlotHelpers.IsActionableFromInventory(item.slot)) {
            Jot.Warn("Tried to equip/consume item in bad slot", item.slot);
            return;
        }
        // These defaults of 1.0 stay in place when no unit script is given.
        var priorMaxHitPoints = 1.0f;
        var priorMaxEnergyPoints = 1.0f;
        UTask<int> task = null;

        if (us != null) {
            priorMaxHitPoints = us.maxHitPoints;
            priorMaxEnergyPoints = us.maxEnergyPoints;
            // When a unit is given, this task goes to the transport. On its completion the
            // captured prior maximums are overwritten with the unit's values at that moment, and
            // StatChangeSideEffects later receives those values rather than the ones read on
            // entry.
            task = new UTask<int>(null);
            task.OnComplete += (UTask _) => {
                priorMaxHitPoints = us.maxHitPoints;
                priorMaxEnergyPoints = us.maxEnergyPoints;
            };
        }

        // The source defaults to the target inventory, so a move within one inventory needs only
        // stdInv.
        if (sourceInv == null) {
            sourceInv = stdInv;
        }

        InventoryItem replacedItem = null;
        InventoryNotificationType type;
        UTask t;
        // Consumables and permanent upgrades are used up rather than placed in a slot; a locked
        // source position is skipped silently.
        if (item.slot == EquipmentSlot.ConsumableAction || EquipmentSlotHelpers.IsPermanentUpgrade(item.slot)) {
            if (sourceInv.IsLocked(sourcePos)) {
                return;
            }

            var r = GetLocalPlayerRecord();
            var plane = r.currentPlaneRecord;
            var localPlayerScript = r == null ? null : r.entity as PlayerScript;
            // Nothing is consumed while there is no local player entity or while it plays its
            // death animation; the player gets a warning instead.
            if ((localPlayerScript == null) || (localPlayerScript.IsPlayingDeathAnim)) {
                PlayerHud.ShowWarn(TextMachine.GetUI("consumable_item_error_dying"));
                return;
            }
            // Permanent upgrades go through Accumulate. Tracking falls back to GeneralID.None as
            // the account when no record exists.
            if (EquipmentSlotHelpers.IsPermanentUpgrade(item.slot)) {
                type = InventoryNotificationType.Consumed;
                t = invTransport.Accumulate(sourceInv, sourcePos, task);
                t.OnComplete += removeAfterConsume => {
                    var accountId = GeneralID.None;
                    if (r != null) {
                        accountId = r.playerData.accountId;
                    }
                    GameServer.scribing.TrackClientAccumulateItem(item, accountId, sourceInv.CharacterId);
                    if (clientEventManager != null) {
                        clientEventManager.TriggerAtPlaneWithLocalPlayer("consume");
                    }
                };
            } else {
                string itemConsumableIssue;
                // IsConsumable reports a UI text key through its out parameter, and that key is
                // shown as the warning.
                if (!item.IsConsumable(us, r, plane, out itemConsumableIssue)) {
                    PlayerHud.ShowWarn(TextMachine.GetUI(itemConsumableIssue));
                    return;
                }

                var didScratch = false;
                type = InventoryNotificationType.Consumed;
                uint seq = 0;
                // The item's actions run on the local player right away, with this frame's
                // deltaTime and a sequence starting at 0, before the consume request is sent
                // through the transport.
                UnitScript.localPlayerUnitScript.Perform(item.actions, item.slot, Time.deltaTime, ref seq, 0, true, out didScratch);
                t = invTransport.Consume(sourceInv, sourcePos, task);
                t.OnComplete += removeAfterConsume => {
                    // Tracking records the item as consumed only if the transport task is a
                    // UTask<bool> whose result is true.
                    var consumed = removeAfterConsume as UTask<bool>;
                    GameServer.scribing.TrackClientConsumeItem(item, r.playerData.accountId, sourceInv.CharacterId, consumed != null && consumed.Result);
                    if (clientEventManager != null) {
                        clientEventManager.TriggerAtPlaneWithLocalPlayer("consume");
                    }
                };
            }
            // The shared completion handler below is attached to this already completed task, not
            // to the transport's task; the tracking handlers above stay on the transport tasks.
            t = UTask.CreateCompleted();
        } else {
            var player = UnitScript.localPlayerUnitScript;
            // Alternative positions are allowed only for slots that have an alternative slot.
            if (isAlternative && !EquipmentSlotHelpers.HasAlternativeSlot(item.slot)) {
                Jot.Error("Not equipping unallowed item", item, "to alt on playerplane", player.playerCharacterId, player.playerClass.id);
                return;
            }

            // only check classes if we're actually on client project
            if (player != null) {
                // The class check applies only when the target inventory belongs to the local
                // player's own character.
                if (stdInv.CharacterId == player.playerCharacterId) {
                    if (player != null) {
                        if (!player.AllowsItem(item)) {
                            Jot.Error("Not equipping unallowed item", item, "on playerplane", player.playerCharacterId, player.playerClass.id);
                            return;
                        }
                    }
                }
            }
            // The destination is always the item's own slot, main or alternative, never a position
            // chosen by the caller.
            var destPos = new InventoryPosition(item.slot, isAlternative);
            type = autoEquip ? InventoryNotificationType.AutoEquipped : InventoryNotificationType.Equipped;
            // The occupant is read before the swap so the notice can show which item was
            // displaced.
            replacedItem = stdInv.Get(destPos);
            t = Instance.invTransport.Swap(sourceInv, sourcePos, stdInv, destPos, task);
            t.OnComplete += _ => {

                var accountId = GeneralID.None;
                var r = GetLocalPlayerRecord();
                if (r != null) {
                    accountId = r.playerData.accountId;
                }
                GameServer.scribing.TrackClientEquipItem(item, accountId, stdInv.CharacterId, destPos);

                if (clientEventManager != null) {
                    // The event name depends on autoEquip and matches the notification type chosen
                    // above.
                    if (autoEquip) {
                        clientEventManager.TriggerAtPlaneWithLocalPlayer("equip_auto");
                    } else {
                        clientEventManager.TriggerAtPlaneWithLocalPlayer("equip_manual");
                    }
                }
            };
        }
        // Shared completion handler: it wipes the cached stat modifiers before the side effects
        // are recomputed against the prior maximums and the change is reported.
        t.OnComplete += delegate (UTask _){
            if (us != null) {
                us.WipeCachedStatMods();
                (us as PlayerScript).StatChangeSideEffects(item, priorMaxHitPoints, priorMaxEnergyPoints);
                us.StatChangeReport(item);
            }
            
            // Deferred by a zero delay. Depending on the global config, it shows either a
            // notification or the item panel for 7 seconds, then syncs the plane and refreshes
            // items.
            this.Delay(0f, delegate() {
                if (SBConfig.Instance.GetGlobalConfig().showNotifications) {
                    InventoryNotificationManager.Instance.Notify(type, item, replacedItem);
                } else {
                    PlayerHud.Instance.ShowItemPanel(item, this, 7.0f);
                }
                SyncCurrentPlane();
                Instance.TriggerItemRefresh();
            });
        };
    }
    
    /// <summary>
    /// Moves items between two positions of the same inventory. A faulted task is logged and
    /// nothing is refreshed.
    /// </summary>
    public void TrySwappingCargoItems(StandardInventory stdInv, InventoryPosition srcPos, InventoryPosition destPos, UnitScript us) {
        var task = Instance.invTransport.Swap(stdInv, srcPos, stdInv, destPos, null);
        task.OnComplete += _ => {
            if (task.IsFaulted) {
                Jot.Error("Fault when swapping item from", srcPos, "to", destPos, task.Fault);
                return;
            }

            // The plane sync is deferred, so the item refresh on the next lines is triggered
            // before the sync runs.
            this.Delay(0f, delegate() {
                SyncCurrentPlane();
            });
            Instance.TriggerItemRefresh();
        };
    }

    /// <summary>
    /// Asks the transport to remove the item at pos and send it to dest; the outcome is checked in
    /// the completion handler.
    /// </summary>
    public void TryRemovingItem(StandardInventory stdInv, InventoryPosition pos, UnitScript us, GameServer.ItemDestination dest) {
        var task = Instance.invTransport.Remove(stdInv, pos, dest, null);
        task.OnComplete += _ => {
            if (task.IsFaulted) {
                Jot.Error("Fault when removing item at", pos, task.Fault);
                return;
            }
            // Fault is checked before Result; a negative result means nothing was removed, and it
            // is logged as a warning without a refresh.
            if (task.Result < 0) {
                Jot.Warn("Could not remove item  at", pos);
                return;
            }
            if (us != null)
                us.WipeCachedStatMods();

            this.Delay(0f, delegate() {
                SyncCurrentPlane();
            });
            Instance.TriggerItemRefresh();
        };
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReplaceInventory(StandardInventory stdInv) {
        Jot.Msg("inv", "ClientReplaceInventory", stdInv.CharacterId, stdInv);
        var r = GetLocalPlayerRecord();
        var pd = r.playerData;

        // get previous values
        var priorMaxHitPoints = 1.0f;
        var priorMaxEnergyPoints = 1.0f;
        // Prior maximums are read from the entity before the new inventory is applied, so the side
        // effects below compare against the old values.
        UnitScript it = r.entity as UnitScript;
        if (it != null) {
            priorMaxHitPoints = it.maxHitPoints;
            priorMaxEnergyPoints = it.maxEnergyPoints;
        }

        // remember the items held before the replacement
        tmpItemSet.Clear();
        // Snapshots the items in the current plane record's inventory before the replacement, for
        // comparison afterwards.
        if (r.currentPlaneRecord != null && r.currentPlaneRecord.stdInv != null) {
            var inv = r.currentPlaneRecord.stdInv;
            tmpInvItemPairs.Clear();
            inv.AllItems(tmpInvItemPairs);
            foreach (var invItemPair in tmpInvItemPairs) {
                if (invItemPair.item != null) {
                    tmpItemSet.Add(invItemPair.item);
                }
            }
        }

        // Stores the new inventory for its character, sanity-checks it, then syncs the plane and
        // refreshes items before the comparison pass below.
        pd.SetInv(stdInv.CharacterId, stdInv);
        stdInv.SanityCheck();
        SyncCurrentPlane();
        Instance.TriggerItemRefresh();

        // update side effects
        if (it != null && it is PlayerScript) { 
            // Each non-null equipped item gets its side effects recomputed against the same prior
            // maximums, with the cached modifiers wiped first each time.
            foreach (KeyValuePair<EquipmentSlot, InventoryItem> pair in stdInv.Equipped) {
                if (pair.Value == null) continue;

                it.WipeCachedStatMods();
                (it as PlayerScript).StatChangeSideEffects(pair.Value, priorMaxHitPoints, priorMaxEnergyPoints);               
            }
        }

        if (r.currentPlaneRecord != null && r.currentPlaneRecord.stdInv != null) {
            var inv = r.currentPlaneRecord.stdInv;
            tmpInvItemPairs.Clear();
            inv.AllItems(tmpInvItemPairs);
            foreach (var invItemPair in tmpInvItemPairs) {
                // Any item absent from the earlier snapshot counts as new. For example, {sword}
                // before and {sword, shield} after notifies only the shield.
                if (invItemPair.item != null && !tmpItemSet.Contains(invItemPair.item)) {
                    // if there's a new item in player's inventory after full inventory replacement, notify player about it, for later easier review
                    InventoryNotificationManager.Instance.Notify(InventoryNotificationType.AutoInventoryReplace, invItemPair.item);
                }
            }
        }
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientReplaceInventoryAndPickup(StandardInventory stdInv, List<int> newLocations) {
        Jot.Msg("inv", "ClientReplaceInventoryAndPickup", stdInv.CharacterId, stdInv, newLocations.Count);

        // The full replacement, with its own notifications, runs first; pickup handling follows
        // only for the record's active character.
        ClientReplaceInventory(stdInv);

        var r = GetLocalPlayerRecord();
        if (r == null)
            return;
        if (stdInv.CharacterId != r.activeCharacterId)
            return;

        var psci = r.playerData.GetInvAndStorableCharacter(stdInv.CharacterId);
        var charInv = psci.Item1;
        // This sync runs after a short delay, so the pickup handling in the loop below runs first.
        this.Delay(0.016f, delegate() {
            SyncCurrentPlane();
        });

        foreach (var pos in newLocations) {
            // Each received int is a cargo index, turned into a cargo position and read from the
            // character's inventory.
            var newLocation = new InventoryPosition(InventoryLocation.Cargo, pos);
            var item = charInv.Get(newLocation);
            HandleNewItemPickup(r, charInv, item, newLocation);
        }
    }

    public void ReportPlayerSkillTrigger(SkillTriggerType trigger, float amount) {
        AssertClient();

        // Like the other Report methods, it sends the values stamped with Time.fixedTime and the
        // server game time on the reliable channel.
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportPlayerSkillTrigger(trigger, amount, Time.fixedTime, EntHand.GetServerGameTime()));
    }

    public void ReportPlaneLevel(int level) {
        AssertClient();

        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportPlaneLevel(level, Time.fixedTime, EntHand.GetServerGameTime()));
    }

    /*
     * Sends to the server that this local PLAYER CHARACTER has this damage boost
     */
    public void ReportDamageBoost(float boostFactor, float boostClock) {
        AssertClient();

        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportDamageBoost(boostFactor, boostClock, Time.fixedTime, EntHand.GetServerGameTime()));
    }

    /// <summary>
    /// The server audits this player (failCount: the fails so far) or, with AuditLog.INVALID_ID, no
    /// longer does; the system HUD shows it.
    /// </summary>
    [Message(MessageSemantic.FromServerReliable)]
    public void ClientOnAuditChange(int failCount) {
        Jot.Out("Audit change", failCount);
        var systemHud = SystemHud.Instance;
        if (systemHud != null && systemHud.auditsField != null) {
            // The field is shown unless the value is INVALID_ID. The text is set in both cases.
            systemHud.auditsField.enabled = failCount != AuditLog.INVALID_ID;
            systemHud.auditsField.text = "audit fails: " + failCount;
        }
    }

     [Message(MessageSemantic.FromServerReliable)]
    public void ClientReceivePortalUpdate(int shortId, int numPlayers) {
        // Finds the entity by its short id; a missing entity or one that is not a Portal is
        // ignored.
        Entity entity = EntHand._lookupUnitNoRequest(shortId);
        if(entity == null)
        {
            return;
        }
        Portal portal = entity as Portal;
        if(portal == null) {
            return;
        }
        portal.UpdateNumPlayers(numPlayers);
    }

    public void ReportPlayerEffect(EffectType effect, float effectAmount, float effectDuration) {
        AssertClient();

        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportPlayerEffect(effect, effectAmount, effectDuration, Time.fixedTime, EntHand.GetServerGameTime()));
    }

    public void ReportItemPickup(PeerId playerId, InventoryItem item, Vector3 position, int shortId) {
        LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportItemPickup(playerId, item, position, shortId, Time.fixedTime, EntHand.GetServerGameTime()));
    }

    public TerritoryTileConfig GetTerritoryConfig(Vector3 pos) {
        var tiles = Instance.GetTerritoryTiles();
        if (tiles == null) {
            return null;
        }

        // A point outside the grid, or an empty cell, falls back to the "default" territory name.
        var pt = tiles.GetCellPt(pos);
        var tName = "default";
        if (tiles.IsWithinGrid(pt)) {
            var t = tiles.GetContents(pt);
            if (t != null) {
                tName = t.territoryName;
            }
        }

        var cfg = SBConfig.Instance.GetTerritoryConfigs();
        // Returns null when no config exists under that name; it also returns null earlier when
        // there are no tiles.
        return cfg.Get(tName, null);
    }

    public void SpendABunchOfTimeManagingMemory() {
        // A blocking full collection. The operation returned by UnloadUnusedAssets is not awaited,
        // so unloading can finish later.
        System.GC.Collect();
        Resources.UnloadUnusedAssets();
    }

    void TryToSaveGif(Action<string> filenameCallback) {
        // Only one user-triggered GIF capture runs at a time. A request made while one is running
        // is dropped, and its callback is never called.
        if (!isUserTriggeredGifCapturingRunning) {
            isUserTriggeredGifCapturingRunning = true;

            SaveGif(delegate(string filename) {
                // The flag is cleared in SaveGif's callback, so a new capture can start only after
                // the previous one reports its file name.
                isUserTriggeredGifCapturingRunning = false;
                if (filenameCallback != null) {
                    filenameCallback(filename);
                }
            }
            );
        }
    }
    
    IEnumerator CoroTakeScreenshotAndSaveToImageFile(string filename) {
        // Waits for the end of the frame so that reading screen pixels sees the fully rendered
        // image.
        yield return new WaitForEndOfFrame();

        int waitFrames = 5;

        // The scale comes from the screenshot-scale table at the index stored in preferences.
        var scale = s_screenshotScales[Preferences.ScreenshotScaleIndex];

        Texture2D screenImage;
        // At scale 1 the screen is copied into a screen-sized texture; any other scale lets
        // ScreenCapture render an enlarged texture.
        if (scale == 1) {
            screenImage = new Texture2D(Screen.width * scale, Screen.height * scale);
            // Get Pixels
            if (scale == 1) {
                screenImage.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            }
        } else {
            // let ScreenCapture render at the larger scale
            screenImage = ScreenCapture.CaptureScreenshotAsTexture(scale);
        }

        // Five-frame pauses separate Apply, encoding and writing, so the work is spread over
        // several frames.
        for (int i = 0; i < waitFrames; i++) {
            yield return null;
        }

        screenImage.Apply();

        for (int i = 0; i < waitFrames; i++) {
            yield return null;
        }

        // The encoder is chosen by extension: a name ending in "png", in any case, gives PNG, and
        // anything else gives JPG.
        var imageBytes = filename.ToLower().EndsWith("png") ? screenImage.EncodeToPNG() : screenImage.EncodeToJPG();

        for (int i = 0; i < waitFrames; i++) {
            yield return null;
        }

        // write asynchronously to file
        object locking = new object();
        var isThreadRunning = true;
        // The bytes go to a ".tmp" file that is then renamed, so the final name appears only once
        // the data is fully written; CoroWaitForFile polls for that name.
        new System.Threading.Thread(delegate() {
            System.Threading.Thread.Sleep(10);
            
            var tmpFilename = filename + ".tmp";
            File.WriteAllBytes(tmpFilename, imageBytes);
            File.Move(tmpFilename, filename);
            
            lock (locking) {
                isThreadRunning = false;
            }
        }).Start();

        var isRunning = true;
        // Polls the thread's flag under the shared lock every 0.1 seconds; the texture is
        // destroyed only after the write has finished.
        while(isRunning) {
            yield return new WaitForSeconds(0.1f);
            lock (locking) {
                if (!isThreadRunning) {
                    isRunning = false;
                }
            }
        }

        //Get rid of the image
        UnityEngine.Object.Destroy(screenImage);

        Jot.Msg("saved screenshot to", filename);
    }

    [Message(MessageSemantic.FromServerReliable)]
    public void ClientCaptureScreen(string type, string uploadid, string upload_url, string finish_url) {
        // Only "gif" and "screenshot" are handled; any other type is logged and ignored.
        switch(type) {
            case "gif":
                TryToSaveGif(gifFilename => Backend.SBABackendHelper.ContinueUserUpload(this, Persist.backendClient, ScreenCaptureHelper.GetMimeOfType(type), gifFilename, upload_url, finish_url, false));
                break;
            case "screenshot":
                // Screenshots go to a Screenshots folder under the persistent data path, which is
                // created when missing.
                var dir = Application.persistentDataPath + "/Screenshots/";

                if (!Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }

                var now = System.DateTime.Now;
                // The name is built from the local date and time, with slashes, backslashes and
                // colons replaced by dashes so the result is a valid file name. The ".jpg"
                // extension makes the encoder use JPG.
                var filename = dir + now.ToShortDateString().Replace("/", "-").Replace("\\", "-") + "-" + now.ToLongTimeString().Replace(":", "-") + ".jpg";

                StartCoroutine(CoroTakeScreenshotAndSaveToImageFile(filename));

                // Both coroutines start together; the upload waits until the renamed file exists.
                StartCoroutine(CoroWaitForFile(filename, () => {
                    Backend.SBABackendHelper.ContinueUserUpload(this, Persist.backendClient, ScreenCaptureHelper.GetMimeOfType(type), filename, upload_url, finish_url, false);
                }));
                break;
            default:
                Jot.Warn("unknown screen capture type", type);
                break;
        }
    }
    
    /// <summary>
    /// Waits timeout seconds, polls at the same interval until the file exists, then waits once
    /// more before calling finished. Real time is used, so the time scale has no effect, and the
    /// default takes at least 2 seconds.
    /// </summary>
    IEnumerator CoroWaitForFile(string filename, System.Action finished, float timeout = 1f) {
        yield return new WaitForSecondsRealtime(timeout);
        while (!System.IO.File.Exists(filename)) {
            yield return new WaitForSecondsRealtime(timeout);
        }
        yield return new WaitForSecondsRealtime(timeout);
        finished();
    }

    IEnumerator CoroUpdateRecentFriends(float tickTime) {
        var wait = new WaitForSeconds(tickTime);
        // The loop ends once friendList is null, which is checked before each wait. Updates happen
        // only while connected with a server role other than None.
        while (friendList != null) {
            yield return wait;
            if (ConnectedServerRole != ServerRole.None) {
                friendList.UpdateRecentFriends(tickTime);
            }
        }
    }
    
    [Message(MessageSemantic.FromServerReliable)]
    public void ClientUpdatePlayerDataPlaneXpBoost(int planeXpAdditionalPercentage, int planeXpAdditionalPercentageUntil, MessageInfo info) {
        PlayerRecord r = GetLocalPlayerRecord();
        if (r != null && r.playerData != null) {
            // The boost and its end value are stored together, and then listeners are told through
            // a broadcast; nothing happens without player data.
            r.playerData.planeXpAdditionalPercentage = planeXpAdditionalPercentage;
            r.playerData.planeXpAdditionalPercentageUntil = planeXpAdditionalPercentageUntil;
            Messenger.Broadcast("update_plane_xp_boost");
        }
    }

    // notice: must sync by receiving collections separately
    [Message(MessageSemantic.FromServerReliable)]
    public void ClientUpdatePlayerBuffs(BuffList buffs, int auditId) {
        PlayerRecord r = GetLocalPlayerRecord();
        if (r == null) {
            return;
        }

        PlayerData pd = r.playerData;
        if (pd == null) {
            return;
        }

        // A missing buff list is replaced by an empty one, so the merge and the count difference
        // always have a list to work on.
        BuffList oldBuffs = pd.buffs;
        if (oldBuffs == null) {
            oldBuffs = pd.buffs = new BuffList(null);
        }

        Jot.Msg("buffs", "ClientUpdatePlayerBuffs", string.Format("buffs={0}({1:+#;-#;+0})", buffs.Count, (buffs.Count - oldBuffs.Count)));
        try {
            // The audit acknowledgement is sent only after the merge succeeds; an exception is
            // logged, and no acknowledgement is sent.
            oldBuffs.ClientReceiveNewBuffs(buffs);
            LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAuditBuffAction(auditId, Time.fixedTime, EntHand.GetServerGameTime()));
        } catch (Exception ex) {
            Jot.Error(ex);
        }
    }

    // allow fast interaction with just this one buff
    [Message(MessageSemantic.FromServerReliable)]
    public void ClientAddPlayerBuff(BuffInstance buff, int auditId) {
        PlayerRecord r = GetLocalPlayerRecord();
        if (r == null) {
            return;
        }

        PlayerData pd = r.playerData;
        if (pd == null) {
            return;
        }

        BuffList oldBuffs = pd.buffs;
        if (oldBuffs == null) {
            oldBuffs = pd.buffs = new BuffList(null);
        }

        Jot.Msg("buffs", "ClientAddPlayerBuff", string.Format("buff={0}", buff));
        try {
            // Adds this one buff without a full list resync. As with the full update, the
            // acknowledgement for auditId goes out only when the add doesn't throw.
            oldBuffs.AddFromServer(buff);
            LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerAuditBuffAction(auditId, Time.fixedTime, EntHand.GetServerGameTime()));
        } catch (Exception ex) {
            Jot.Error(ex);
        }
    }
}
