/*
 * Lets a docked unit enter a quest giver keyed by giverId and reports whether that giver is worth
 * showing to the local player. Init asks the server for this giver's quests. OnDock may turn away
 * players whose highest level is below 20. Otherwise it sends an enter request and hands back a
 * pending task. QuestGiverUpdated finishes that task once QuestManager reports this giver: it
 * opens the HUD, and the task completes when the HUD calls back. IsInteresting checks the player's
 * current quests and the giver's offered quests, and caches its answer for two seconds.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

namespace TDYR
{
	class QuestGiverBuilding : Building
	{
		public string giverId;

		UTask<string> task;
		public bool mustReachL20ToAccess;
		public string OpenClientTrigger;
		/// <summary>
		/// Unity's overloaded null check makes this compare equal to null once the GameObject is
		/// destroyed, which lets the event handler spot a deleted building.
		/// </summary>
		GameObject refToMyselfToCheckForDeletion;

		protected override void Init(EntityParams initParams)
		{
			refToMyselfToCheckForDeletion = gameObject;
			base.Init(initParams);
			task = null;
			if (GameClient.IsConnected)
				GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable,
					GeneratedDispatcher.Pack_ServerRequestGiverQuests(giverId));
		}

		protected override UTask<string> OnDock()
		{
			// While an earlier docking task is still pending, this returns null and does not send
			// a second enter request.
			if (task != null && !task.IsCompleted) return null;

			//send the event to ask for quest info so we can decide if they can get in at all
			if(mustReachL20ToAccess)
			{
				var player = GameClient.Instance.GetLocalPlayerRecord();
				var playerData = player == null ? null : player.playerData;
				// Entry is blocked only when player data is known, the highest level reached is
				// below 20 and ShowBarkSpeech returns true; otherwise docking goes on as normal.
				if(playerData != null && playerData.GetHighestLevelReached() < 20)
				{
					//open the HUD if it isn't already
					if(GameClient.Instance.ShowBarkSpeech("crafting_beginner", "workshopowl"))
					{
						return UTask<string>.CreateFaultedT(null);
					}
				}
			}

			// The handler is subscribed before the request is sent, so the server's update will
			// find a listener.
			task = new UTask<string>(null);
			QuestManager.Instance.QuestGiverUpdated += QuestGiverUpdated;
			GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable,
				GeneratedDispatcher.Pack_ServerEnterQuestGiver(giverId));

			return task;
		}

		void QuestGiverUpdated(string gid)
		{
			// The event fires for every giver, so updates for other ids are ignored.
			if (giverId != gid) return;
			if (refToMyselfToCheckForDeletion == null) return;
			QuestManager.Instance.QuestGiverUpdated -= QuestGiverUpdated;
			// The docking task stays pending until the quest giver HUD runs this close callback.
			PlayerHud.Instance.OpenQuestGiver(giverId, delegate() { task.CompleteResult(null); });
			if (GameClient.Instance != null && !string.IsNullOrEmpty(OpenClientTrigger))
				GameClient.Instance.TriggerClientEvent(OpenClientTrigger, this.transform.position, this.shortId);
		}

		protected override void OnDockComplete(UnitScript dockedUnit)
		{
			Undock(dockedUnit);
		}

		public override bool HasTag(string tag)
		{
			return base.HasTag(tag) || tag == this.giverId;
		}

		public override void GetTags(List<string> tags)
		{
			base.GetTags(tags);
			tags.Add(this.giverId);
		}

		public override string Title
		{
			get { return TextMachine.GetQuestGiverTitle(this.giverId); }
		}

		float lastInterestingUpdate = float.NegativeInfinity;
		bool lastInterestingValue;

		public override bool IsInteresting()
		{
			// The cached answer is reused for two seconds; computed at time 10.0, it is returned
			// until 12.0. A missing record or plane returns false and leaves the cache untouched.
			if (lastInterestingUpdate + 2f > Time.time) return lastInterestingValue;

			PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();
			if (record == null) return false;
			PlaneRecord plane = record.currentPlaneRecord;
			if (plane == null) return false;

			lastInterestingUpdate = Time.time;

			var currentQuests = record.playerData.currentQuests;

			//if they have a completable quest for this giver, return interesting=true
			var now = System.DateTime.UtcNow;
			// First pass covers held quests that complete at this giver, are visible and are
			// already completed.
			foreach (var kv in currentQuests)
			{
				var qId = kv.Key;
				var pdata = kv.Value;

				var q = QuestManager.Instance.GetQuest(qId);
				if (q == null) continue;
				if (q.invisible) continue;
				if (!q.IsVisible(now)) continue;

				var completeAtGiverId = q.completeAtGiver;
				if (string.IsNullOrEmpty(completeAtGiverId)) continue;
				if (completeAtGiverId != giverId) continue;

				if (q.IsCompleted(record, plane, pdata))
				{
					lastInterestingValue = true;
					return lastInterestingValue;
				}
			}

			//else, if this giver has a isInteresting quest not complete, visible that they can acquire, return interesting=true
			var availableQuestIdsThatInterestThem = QuestManager.Instance.GetGiverQuests(giverId);
			if (availableQuestIdsThatInterestThem != null)
			{
				foreach (var qId in availableQuestIdsThatInterestThem)
				{
					var q = QuestManager.Instance.GetQuest(qId);
					if (q == null) continue;
					if (q.invisible) continue;
					if (!q.IsVisible(now)) continue;

					var pdata = currentQuests.GetDefault(q.id, null);
					if (pdata != null) continue; //if they have this quest, we've already looked at it to see if it was completed

					if (q.interestingToAcquire)
					{
						if (!QuestManager.Instance.CanAcceptQuest(record, q.config, q.id, now)) continue;
						lastInterestingValue = true;
						return lastInterestingValue;
					}

					//else, if question is autocomplete type, complete, return interesting=true
					if (q.autoComplete && q.goals.Length <= 0)
					{
						if (!QuestManager.Instance.CanAcceptQuest(record, q.config, q.id, now)) continue;
						if (q.IsCompleted(record, plane, pdata))
						{
							lastInterestingValue = true;
							return lastInterestingValue;
						}
					}
				}
			}

			lastInterestingValue = false;
			return lastInterestingValue;
		}
	}
}
