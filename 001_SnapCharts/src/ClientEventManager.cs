/*
 * Queues named triggers with a position and a unit id, then each frame evaluates the configured
 * client events whose trigger matches and runs their reactions, such as toggling HUD parts,
 * broadcasting hints, spawning lore text from an object pool or starting dialogue. Set supplies
 * the event list, records the trigger names to listen for, builds timers from time-based trigger
 * names and loads once keys. Update ticks those timers, which feed back into Trigger, and then
 * drains up to ten queued triggers. An event with a once key stops firing after its condition
 * first passes, and keys listed as persistent are written to PlayerPrefs per username.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using VeldeNia.Common;
using System;
using System.Text;
using PathologicalGames;



public class ClientEventManager : MonoBehaviour
{
	/// <summary>
	/// Null until Set is called; Update and Trigger return early while it is null or empty.
	/// </summary>
	private List<ClientEvent> clientEvents;
	/// <summary>
	/// Keys that Save may write; Set and Load add to it, and Clear does not empty it.
	/// </summary>
	private HashSet<string> persistentOnceKeys = new HashSet<string>();
	private Rng rng;
	private bool doesShowTriggerLogs;
	/// <summary>
	/// The three queues stay in lockstep: Trigger enqueues one item into each and Update dequeues
	/// one from each.
	/// </summary>
	private Queue<string> queuedTriggers = new Queue<string>();
	private Queue<Vector3> queuedTriggerPositions = new Queue<Vector3>();
	private Queue<int> queuedTriggerShortIds = new Queue<int>();
	private ClientEventConditionEvaluator evaluator = new ClientEventConditionEvaluator();
	/// <summary>
	/// Counts processed occurrences per trigger name for the condition context; Clear does not
	/// reset it.
	/// </summary>
	private Dictionary<string,int> triggerCounterMap = new Dictionary<string, int>();
	/// <summary>
	/// Once keys of events that have already fired; passed by reference into every condition
	/// context.
	/// </summary>
	private HashSet<string> usedOnceKeys = new HashSet<string>();
	/// <summary>
	/// Trigger names used by the event list; when trigger logs are off, Trigger drops any name not
	/// in here.
	/// </summary>
	private HashSet<string> listenedTriggers = new HashSet<string>();
	private TimedEvents timedEvents = new TimedEvents();
	/// <summary>
	/// Reset reads the config flag and empties all state; events arrive later through Set.
	/// </summary>
	void Start()
	{
		Reset();
	}

	/// <summary>
	/// Save then writes an empty string, so the stored keys for this user are wiped as well.
	/// </summary>
	public void ClearOnceKeys()
	{
		usedOnceKeys.Clear();
		Save();
	}
	
	public void Reset()
	{
		Clear();
	}
	
	
	/// <summary>
	/// Without a username the keys go to a shared slot, so keys saved before and after a username
	/// is available are stored separately.
	/// </summary>
	private string PersistKey()
	{
		if (GameClient.Instance == null || GameClient.Instance.Persist == null || GameClient.Instance.Persist.GetUsername() == null)
		{
			return "once_keys";
		}
		else
		{
			return GameClient.Instance.Persist.GetUsername() + "_once_keys";
		}
	}

	public void Load()
	{
		try {
			string persistKey = PersistKey();
			// Used keys are replaced only when a stored value exists; otherwise in-memory keys
			// stay as they are.
			if (PlayerPrefs.HasKey(persistKey))
			{
				usedOnceKeys.Clear();
				string raw = PlayerPrefs.GetString(persistKey);
				Jot.Out("Loading once_keys:",raw);
				// Save prefixes every key with a comma, so ",intro,door" splits into "", "intro"
				// and "door", and the empty entry is skipped.
				string[] keys = raw.Split(new char[] { ',' });
				foreach (var key in keys)
				{
					if (!string.IsNullOrEmpty(key))
					{
						persistentOnceKeys.Add(key);
						usedOnceKeys.Add(key);
					}
				}
			}
		} catch (Exception e) {
			Jot.Error("failed to load event once_keys",e.Message);
			// On a parse failure the used keys are dropped, but keys already added to the
			// persistent set remain.
			usedOnceKeys.Clear();
		}
	}
	
	public void Save()
	{
		StringBuilder sb = new StringBuilder();
		foreach (string key in usedOnceKeys)
		{
			// Only keys that are both used and persistent are stored; other used keys last only
			// until Clear.
			if (!persistentOnceKeys.Contains(key)) continue;
			sb.Append(",");
			sb.Append(key);
		}
		string persistKey = PersistKey();
		PlayerPrefs.SetString(persistKey,sb.ToString());
		PlayerPrefs.Save ();
	}


	public void Update()
	{
		// Timers do not tick while no events are set.
		if (clientEvents == null || clientEvents.Count == 0) return;
		timedEvents.Update(Time.deltaTime, TriggerAtPos0WithLocalPlayer);
		
		// At most 10 triggers are processed per frame; above 100 pending, the whole backlog is
		// discarded and logged.
		int throttle = 10;
		if (queuedTriggers.Count > 10 * throttle)
		{
			Jot.Error("client event trigger overflow", queuedTriggers.Count);
			queuedTriggers.Clear();
			queuedTriggerPositions.Clear();
			queuedTriggerShortIds.Clear();
		}
			
		while (queuedTriggers.Count > 0 && throttle > 0)
		{
			throttle--;
			string trigger = queuedTriggers.Dequeue();
			Vector3 triggerPos = queuedTriggerPositions.Dequeue();
			int shortId = queuedTriggerShortIds.Dequeue();
			int counter = 0;
			// A missing entry starts at 0, so the first occurrence of a trigger has a count of 1.
			if (!triggerCounterMap.TryGetValue(trigger, out counter))
			{
				counter = 0;
			}
			counter++;
			triggerCounterMap[trigger] = counter;
	
			var context = new ClientEventConditionEvaluator.Context()
			{
				TriggerCount = counter,
				TriggerName = trigger,
				TriggerPos = triggerPos,
				TriggerShortId = shortId,
				OnceKeys = usedOnceKeys
			};

			// Events are checked in list order, so a once key added by an earlier event in this
			// pass skips later events that share it.
			for (int i = 0; i < clientEvents.Count; i++)
			{
				var cevent = clientEvents[i];
				if (!string.IsNullOrEmpty(cevent.once_key) && usedOnceKeys.Contains(cevent.once_key))
				{
					continue;
				}
				if (cevent.trigger == trigger)
				{
					Jot.Msg("trigger", "Eval trigger", trigger);
					if (evaluator.Eval(cevent.condition,context))
					{
						if (cevent.reactions != null)
						{
							foreach (var reaction in cevent.reactions)
							{
								if (string.IsNullOrEmpty(reaction.reaction)) continue;
								ClientEventProcessReaction (reaction, context);
							}
						}

						// The key is recorded only after the condition passes, so an event whose
						// condition fails can fire later; Save runs for each such firing.
						if (!string.IsNullOrEmpty(cevent.once_key))
						{
							usedOnceKeys.Add(cevent.once_key);
							Save();
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Reaction names are matched exactly; unknown names only log a warning.
	/// </summary>
	private void ClientEventProcessReaction(ClientEvent.Reaction reaction, ClientEventConditionEvaluator.Context context)
	{
		using (new ProfileSample("ProcessReaction"))
		{	
			switch (reaction.reaction)
			{
			case "enable_item_pickup_panel":
				if (PlayerHud.Instance != null)
				{
					PlayerHud.Instance.isItemPickupPanelEnabled = true;
				}
				break;
			case "disable_item_pickup_panel":
				if (PlayerHud.Instance != null)
				{
					PlayerHud.Instance.isItemPickupPanelEnabled = false;
				}
				break;
			case "show_hint":
				Messenger.Broadcast<string>("msg_show_hint", reaction.parameter);
				break;
			case "hide_hint":
				Messenger.Broadcast<string>("msg_hide_hint", reaction.parameter);
				break;
			case "show_inventory":
				if (PlayerHud.Instance != null)
				{
					PlayerHud.Instance.SetHideInventoryAndStuff(false);
				}
				break;
			case "hide_inventory":
				if (PlayerHud.Instance != null)
				{
					PlayerHud.Instance.SetHideInventoryAndStuff(true);
				}
				break;
			// "chill" behaves exactly like "open_inventory".
			case "chill":
			case "open_inventory":
				if (PlayerHud.Instance != null)
				{
					PlayerHud.Instance.TryToOpenInventory();
				}
				break;
			case "lore_text_relative_pos":
				{
					// The reaction's hash code identifies its spawned text, so no second copy
					// spawns while one is still active.
					int hash = reaction.GetHashCode();
					if (LoreText.IsActiveText(hash)) break;
					
					// rng is passed by reference, so the call can replace the field.
					string loreText = TextMachine.GetLoreText(reaction.parameter, ref rng);
					loreText = TextMachine.ReplacePlaceholders(loreText);
					PathologicalGames.SpawnPool pool = PoolManager.Pools["ClientOnly"];
					string prefabName = string.IsNullOrEmpty(reaction.asset) ? "LoreTextClient" : reaction.asset;
					Transform prefab = pool.prefabs[prefabName];
					// The F0 to F2 parameters offset the spawn from the trigger position, and
					// rotation turns it about the Z axis in degrees.
					Vector3 position = context.TriggerPos + new Vector3(reaction.parameterF0, reaction.parameterF1, reaction.parameterF2);
					LoreText spawned = pool.Spawn(prefab,position,Quaternion.Euler(0f,0f,reaction.rotation)).GetComponent<LoreText>();
					spawned.Setup(reaction.parameter, hash);
					break;
				}
			case "dialog_hint":
				{
					// A shortId of 0 means no unit; both local-player trigger helpers pass 0 when
					// there is no local player.
					if (context.TriggerShortId == 0) 
					{
						Jot.Error("dialog_hint reaction without a shortId. Are you using a trigger without shortId context?");
						break;
					}
					float time = reaction.parameterF0;
					string dialogText = TextMachine.GetLoreText(reaction.parameter, ref rng);
					dialogText = TextMachine.ReplacePlaceholders(dialogText);
					// F1 acts as a flag: any positive value attaches the bubble to the unit.
					bool attachToUnit = reaction.parameterF1 > 0f;
					SpeechBubbleManager.Instance.AddBubble(context.TriggerShortId,dialogText,time,attachToUnit);
					break;
				}
			case "clear_lore_text":
				{
					float radius = reaction.parameterF0;
					// A radius of zero or less means effectively unlimited; its square of 1e12
					// still fits in a float.
					if (radius <= 0f) radius = 1000000f;
					
					float maxIters = reaction.parameterF1;
					// A limit of zero or less defaults to all active texts; with F1 = 2, only the
					// first two texts within range are despawned.
					if (maxIters <= 0f) maxIters = LoreText.ActiveLoreTexts.Count;

					//avoid sqrt in Distance
					float sqrDist = radius * radius;
					foreach (var text in LoreText.ActiveLoreTexts)
					{
						if (text == null) continue;
						float dd = (text.transform.position - context.TriggerPos).sqrMagnitude;
						if (dd > sqrDist) continue;

						text.RequestDespawn();
						if (--maxIters <= 0f) break;
					}
					break;
				}
			case "debug":
				
				break;
			case "lore_text_higher":
			case "lore_text_hint_higher":
				{
					// Both "higher" variants are offset by -1.25 on Z; the hint variant uses the
					// hint prefab unless an asset is given.
					string prefabName = reaction.reaction == "lore_text_higher" ? "LoreTextClient" : "LoreTextClientHint";
					if (!string.IsNullOrEmpty (reaction.asset))
					{
						prefabName = reaction.asset;
					}
					
					SpawnLoreText(prefabName, reaction, context, new Vector3(0,0,-1.25f));
					break;
				}
			case "lore_text":
				{
					string prefabName = "LoreTextClient";
					if (!string.IsNullOrEmpty (reaction.asset))
					{
						prefabName = reaction.asset;
					}
					
					SpawnLoreText(prefabName, reaction, context, Vector3.zero);
					break;
				}
			case "lore_text_territory":
				{
					string prefabName = "LoreTextClientTerritory";
					if (!string.IsNullOrEmpty (reaction.asset))
					{
						prefabName = reaction.asset;
					}
					
					SpawnLoreText(prefabName, reaction, context, Vector3.zero);
					Audio.PlaySoundAndForget("Stinger Overworld Enter New Area");
					break;
				}
			case "lore_text_hint":
				{
					string prefabName = "LoreTextClientHint";
					if (!string.IsNullOrEmpty (reaction.asset))
					{
						prefabName = reaction.asset;
					}
					
					SpawnLoreText(prefabName, reaction, context, Vector3.zero);
					break;
				}
			case "chat":
				if(ChatPanel.Instance != null)
					ChatPanel.Instance.AddText(TextMachine.GetLoreText(reaction.parameter, ref rng));
				break;
			case "fireworks":
				if (ChatPanel.Instance != null && ChatPanel.Instance.chatManager != null)
				{
					ChatPanel.Instance.chatManager.DoQuickChat("D");
				}
				break;
			case "dialogue_text":
				// Falls back to "sergeant" when no speaker name is given.
				string speakerName = "sergeant";
				if (!string.IsNullOrEmpty(reaction.parameter))
				{
					speakerName = reaction.parameter;
				}
				GameClient.Instance.ShowBarkSpeech(reaction.asset, speakerName);
				break;
			case "conversation":
				GameClient.Instance.StartConversationWithClientTrigger(reaction.asset);
				break;
			default:
				Jot.Warn ("unknown client event reaction", reaction.reaction);
				break;
			}
		}
	}

	/// <summary>
	/// Spawns at the local player, then moves the text to a free spot: F0 is passed as the step
	/// distance and F1 as the collision radius. A positive F2 makes it despawn after being visible
	/// that long.
	/// </summary>
	private void SpawnLoreText(string prefabName, ClientEvent.Reaction reaction, ClientEventConditionEvaluator.Context context, Vector3 offset)
	{
		int hash = reaction.GetHashCode();
				
		PathologicalGames.SpawnPool pool = PoolManager.Pools["ClientOnly"];
		Transform prefab = pool.prefabs[prefabName];
					
		Vector3 localPlayerPos = FindLocalPlayerPosition();
		LoreText spawned = pool.Spawn(prefab,localPlayerPos,Quaternion.identity).GetComponent<LoreText>();

		float attempts = reaction.parameterF0;
		float radius = reaction.parameterF1;
		
		Vector3 position = FindNearbyFreePosition (localPlayerPos, attempts, radius) + offset;
		spawned.transform.position = position;
		spawned.Setup(reaction.parameter, hash);
		if (reaction.parameterF2 > 0f)
		{
			spawned.DespawnAfterVisibleDuration(reaction.parameterF2);
		}
	}
	
	public static Vector3 FindLocalPlayerPosition()
	{
		var player = UnitScript.localPlayerUnitScript;
		// Returns the origin when there is no local player.
		if (player == null) return Vector3.zero;
		return player.transform.position;
	}
	
	/// <summary>
	/// Performs a random walk: each try adds a random XY direction scaled by radius to the previous
	/// spot, so the start point itself is never tested. It returns the first spot with no wall
	/// collider within collisionRadius, or the last spot tried even if that spot is blocked.
	/// </summary>
	public static Vector3 FindNearbyFreePosition(Vector3 pos, float radius, float collisionRadius = 1f, int maxTries = 10)
	{
		for (int i=0; i<maxTries; i++)
		{
			pos += UnityEngine.Random.onUnitSphere.SetZ(0f) * radius;
			DebugPlus.DrawCircle (pos, collisionRadius, Color.magenta, duration:5f);
			if (Physics2D.OverlapCircle (pos.XY(), collisionRadius, StaticLayers.Wall_Mask) == null)
			{
				DebugPlus.DrawCircle (pos, collisionRadius/2f, Color.magenta, duration:5f);
				return pos;
			}
		}

		return pos;
		
	}
	

	
	/// <summary>
	/// Persistent keys are added to the existing set, not replacing it; Load runs last, after the
	/// timers are rebuilt.
	/// </summary>
	public void Set(List<ClientEvent> clientEvents, List<string> persistentOnceKeys)
	{
		this.clientEvents = clientEvents;
		if (persistentOnceKeys != null)
		{
			foreach (var key in persistentOnceKeys)
				this.persistentOnceKeys.Add(key);
		}

		// The listen filter is filled only when trigger logs are off, matching the check in
		// Trigger.
		if (!doesShowTriggerLogs && clientEvents != null)
		{
			foreach (var e in clientEvents)
			{
				listenedTriggers.Add (e.trigger);
			}
		}
		
		ParseAndPrepareTimedTriggers();
		Load();
	}

	/// <summary>
	/// Each distinct time-based name gets one timer, even when several events share that name.
	/// </summary>
	private void ParseAndPrepareTimedTriggers()
	{
		timedEvents.Clear();
		HashSet<string> processed = new HashSet<string>();
		if(clientEvents != null)
		{
			foreach (var clientEvent in clientEvents)
			{
				bool isTimedTrigger = clientEvent.trigger.StartsWith("repeatEvery") || 
					clientEvent.trigger.StartsWith("each") ||
					clientEvent.trigger.StartsWith("onceAfter") || 
					clientEvent.trigger.StartsWith("after");

				if (isTimedTrigger)
				{
					if (!processed.Contains(clientEvent.trigger))
					{
						timedEvents.Add(clientEvent.trigger);
						processed.Add(clientEvent.trigger);
					}
				}
			}
		}
	}


	/// <summary>
	/// Re-reads the log flag; trigger counters and persistent keys survive a clear.
	/// </summary>
	public void Clear()
	{
		doesShowTriggerLogs = SBConfig.Instance.GetGlobalConfig().doesShowClientEventTriggerLog;
		clientEvents = null;
		if (queuedTriggers != null) queuedTriggers.Clear();
		if (queuedTriggerPositions != null) queuedTriggerPositions.Clear();
		if (queuedTriggerShortIds != null) queuedTriggerShortIds.Clear();
		
		usedOnceKeys.Clear();
		timedEvents.Clear();
		listenedTriggers.Clear();
	}

	public void TriggerAtPlaneWithLocalPlayer(string trigger)
	{
		var clientPlayer = UnitScript.localPlayerUnitScript;
		// Uses the local player's position and id, or the origin and 0 if there is none.
		Trigger(trigger, clientPlayer != null ? clientPlayer.transform.position : Vector3.zero, clientPlayer != null ? clientPlayer.shortId : 0);
	}

	/// <summary>
	/// Used by the timers, so timed triggers always carry position zero.
	/// </summary>
	public void TriggerAtPos0WithLocalPlayer(string trigger)
	{
		var clientPlayer = UnitScript.localPlayerUnitScript;
		Trigger(trigger, Vector3.zero, clientPlayer != null ? clientPlayer.shortId : 0);
	}

	public void Trigger(string trigger, Vector3 position, int shortId)
	{
		if (clientEvents == null || clientEvents.Count == 0) return;
		
		// With logs on, every trigger is queued and logged, even one that no event listens for.
		if (!doesShowTriggerLogs && !listenedTriggers.Contains(trigger)) return;
		Jot.Msg("trigger", "client event triggered", trigger, position, shortId);
        queuedTriggers.Enqueue(trigger);
		queuedTriggerPositions.Enqueue(position);
		queuedTriggerShortIds.Enqueue(shortId);
	}
}

/// <summary>
/// Holds countdown timers that report a trigger name through a callback; a repeat count of -1 means
/// the timer never expires.
/// </summary>
public class TimedEvents
{
	private List<TimerWithRepeats> timers = new List<TimerWithRepeats>();
	
	public TimedEvents()
	{
	}

	/// <summary>
	/// Adds the specified timeout in format: repeatEvery_5 / each_5 / onceAfter_5 / after_5
	/// </summary>
	/// <param name="triggerCallbackWithTime">Timeout.</param>
	public void Add(string triggerCallbackWithTime)
	{
		// The split is limited to two parts, so "repeatEvery_30" gives "repeatEvery" and 30
		// seconds with repeat -1, and int.Parse throws on a non-integer suffix.
		string[] split = triggerCallbackWithTime.Split(new char[] {'_'}, 2);
		string trigger = split[0];
		int timeoutInSeconds = int.Parse(split[1]);
		
		int repeat = 1;
		if(trigger.StartsWith("repeatEvery") || trigger.StartsWith("each")) repeat = -1;
		
		// The full string is used as the trigger name, so it matches the event's own trigger
		// field.
		Add(timeoutInSeconds, repeat, triggerCallbackWithTime);
	}
	
	public void Add(int timeoutInSeconds, int repeat, string triggerCallback)
	{
		// A timeout of zero or less is rejected with an error and no timer is added.
		if(timeoutInSeconds > 0)
		{
			timers.Add(new TimerWithRepeats{Trigger = triggerCallback, Repeat = repeat, Timer = new Timer(timeoutInSeconds)} );
		}
		else
		{
			Jot.Error("timeout in seconds must be bigger than 0", triggerCallback);
		}
	}
	
	public void Update(float elapsed, Action<string> eventTriggerCallback)
	{
		// A callback exception is logged so the other timers still run; after each firing a
		// positive repeat count is decremented, and at zero the timer is removed and the index
		// steps back so the next timer is not skipped.
		for(int i=0; i<timers.Count; ++i)
		{
			TimerWithRepeats timer = timers[i];
			if(timer.Timer.update(elapsed))
			{
				try
				{
					if(eventTriggerCallback != null)
					{
						eventTriggerCallback(timer.Trigger);
					}
				}
				catch(Exception ex)
				{
					Jot.Error("exception during time trigger callback", timer.Trigger, ex);
				}
				
				if(timer.Repeat > 0) --timer.Repeat;
				if(timer.Repeat == 0)
				{
					timers.RemoveAt(i);
					--i;
				}
			}
		}
	}
	
	public void Clear()
	{
		timers.Clear();
	}
	
	private class TimerWithRepeats
	{
		public string Trigger;
		public Int32 Repeat;
		public Timer Timer;
	}
}
