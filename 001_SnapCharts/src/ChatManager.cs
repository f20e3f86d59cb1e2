/*
 * Runs the in-game chat box: it opens and closes the input field, sends typed text or quick-chat
 * hotkeys as proximity chat, and runs or forwards slash commands. ManageInput reads Rewired
 * button-up states and routes each release to Show, the send path, the slash opener or history
 * browsing. Hide, DeactivateChatInputWithoutProcessing and ProcessText form the send path, with
 * the trimmed text read before the field is cleared. Slash commands share a browsable history
 * (inputHistory and positionInHistory). Awake loads that history from PlayerPrefs and OnDestroy
 * saves it, while OnTextChanged, OnPrevButton and NextInput keep it in step with edits. Awake must
 * run before Hide, since Hide uses playerInput. Init must run before any command can match, and
 * before rate limiting applies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Copper;
using DG.Tweening;
using LitJson;
using Rewired;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using TDYR;

public class ChatManager : MonoBehaviour
{
	/// <summary>
	/// True only between Show and Hide. It gates OnTextChanged, picks the close or open branch in
	/// ManageInput, and makes Update keep the chat panel visible.
	/// </summary>
	public bool chatInputActive;
	public InputField inputField;
	public RectTransform portraitParent;

	/// <summary>
	/// Rewired map category that Show enables and Hide disables, so its actions are live only while
	/// the field is open.
	/// </summary>
	private static readonly string s_chatRewiredMap = "Chat";
	/// <summary>
	/// Filled once by SetupCommands. Its tokenizer is also used to find "/die" entries in the
	/// history.
	/// </summary>
	private CommandParser slashCommands = new CommandParser();
	/// <summary>
	/// Four quick-chat and ten secondary-emote actions. ManageInput scans them in this order and
	/// acts on the first one released.
	/// </summary>
	private readonly int[] rewiredEmoteActionIds = new int[]
	{
		RewiredActions.Default_Quick_Chat_A,
		RewiredActions.Default_Quick_Chat_B,
		RewiredActions.Default_Quick_Chat_C,
		RewiredActions.Default_Quick_Chat_D,
		RewiredActions.Default_Secondary_Emote_1,
		RewiredActions.Default_Secondary_Emote_2,
		RewiredActions.Default_Secondary_Emote_3,
		RewiredActions.Default_Secondary_Emote_4,
		RewiredActions.Default_Secondary_Emote_5,
		RewiredActions.Default_Secondary_Emote_6,
		RewiredActions.Default_Secondary_Emote_7,
		RewiredActions.Default_Secondary_Emote_8,
		RewiredActions.Default_Secondary_Emote_9,
		RewiredActions.Default_Secondary_Emote_10
	};

	/// <summary>
	/// Portrait instance built by SetPortrait. It stays null until the HUD can supply a local
	/// portrait.
	/// </summary>
	private Transform portraitTrf;

	/// <summary>
	/// Slash commands typed by the player, oldest first. After Awake the last slot is an empty
	/// working line that OnTextChanged overwrites while the player types.
	/// </summary>
	private List<string> inputHistory;
	/// <summary>
	/// Index into inputHistory. It may equal Count (one past the end) after
	/// DeactivateChatInputWithoutProcessing or NextInput, which is why readers check bounds before
	/// indexing.
	/// </summary>
	private int positionInHistory;
	/// <summary>
	/// Held true by SetInputText while it writes the field, so OnTextChanged does not record
	/// history recalls or clears as new edits.
	/// </summary>
	private bool isCurrentlySettingText;
	/// <summary>
	/// Set by OnPrevButton. It makes the next slash edit append a new history entry instead of
	/// overwriting the recalled one.
	/// </summary>
	private bool dontReplaceInput;
	/// <summary>
	/// True while the hide tween is running. Show then snaps the portrait back rather than starting
	/// its slide-in from a half-hidden position.
	/// </summary>
	private bool isJustHidden;
	private Player playerInput;
	/// <summary>
	/// Created in Init and ticked in Update. Every caller checks it for null, so sending works
	/// without limits before Init.
	/// </summary>
	private ChatRateLimiter chatRateLimiter;

	public void Init(string username)
	{
		// Calling Init again replaces the limiter. The commands are not added twice because
		// SetupCommands returns early once any exist.
		this.chatRateLimiter = new ChatRateLimiter(1f);
		this.SetupCommands();
	}

	public void Hide(bool init = false)
	{
		// Deselection must wait a frame through a coroutine when possible. Unity cannot start
		// coroutines on an inactive GameObject, so an inactive manager deselects at once.
		this.playerInput.controllers.maps.SetMapsEnabled(false, ChatManager.s_chatRewiredMap);
		if (base.gameObject.activeInHierarchy)
		{
			base.StartCoroutine(this.CoroDeselectInputField());
		}
		else
		{
			this.DeselectInputField();
		}

		this.chatInputActive = false;

		if (this.OnChatInputChanged != null)
		{
			// Listeners get the new state, false here, after the flag has changed.
			this.OnChatInputChanged(this.chatInputActive);
		}

		this.inputField.GetComponent<UICoreControlGroup>().PutAway();
		this.inputField.gameObject.SetActive(false);
		Audio.PlaySoundAndForget("Ui back", 1f, null, 0f, null);

		// Completing first makes a running slide-in jump to its end before the slide-out starts
		// from there.
		DOTween.Kill(this, true);

		if (this.portraitTrf != null)
		{
			this.isJustHidden = true;
			// Slides the portrait 50 units left over 0.25 s. When the slide ends, it turns the
			// parent off and puts the portrait back at its rest position.
			this.portraitTrf.DOLocalMoveX(-50f, 0.25f, false)
				.SetEase(Ease.InCubic)
				.SetId(this).OnComplete(delegate
					{
						this.portraitParent.gameObject.SetActive(false);
						this.portraitTrf.localPosition = Vector3.zero;
						this.isJustHidden = false;
					});
		}
	}

	public void TryHide()
	{
		// Only closes an open field. The typed text is dropped rather than sent.
		if (this.chatInputActive)
		{
			this.DeactivateChatInputWithoutProcessing();
		}
	}

	public void TryShow()
	{
		// Each guard below returns without opening: chat already open, the local player's death
		// animation playing, the game lacking input control, the early-access message showing, or
		// the abuse reporter open.
		if (!this.IsShowable)
		{
			return;
		}

		if (UnitScript.localPlayerUnitScript != null && ((PlayerScript)UnitScript.localPlayerUnitScript).IsPlayingDeathAnim)
		{
			return;
		}

		if (InputManager.Instance != null && !InputManager.Instance.DoesGameHaveControl())
		{
			return;
		}

		if (PlayerHud.Instance != null && PlayerHud.Instance.EarlyAccessMessage != null && PlayerHud.Instance.EarlyAccessMessage.gameObject.activeInHierarchy)
		{
			return;
		}

		// The abuse report's reason field keeps the keys.
		if (PlayerHud.Instance != null && PlayerHud.Instance.IsAbuseReporterShowing())
		{
			return;
		}
		this.Show();
	}

	public void Show()
	{
		// Unlike TryShow, this opens without any guards.
		this.chatInputActive = true;
		this.playerInput.controllers.maps.SetMapsEnabled(true, ChatManager.s_chatRewiredMap);
		if (this.OnChatInputChanged != null)
		{
			this.OnChatInputChanged(this.chatInputActive);
		}

		this.inputField.gameObject.SetActive(true);
		// Puts the field's control group on a new focus layer so UI navigation targets the chat
		// box.
		UICoreFocusManager.Instance.AddToNewLayerAndFocus(this.inputField.GetComponent<UICoreControlGroup>(), true);
		this.inputField.Select();
		Audio.PlaySoundAndForget("Ui activate selection", 1f, null, 0f, null);
		this.portraitParent.gameObject.SetActive(true);

		// The portrait is built lazily. If the HUD had none earlier, each Show retries.
		if (this.portraitTrf == null)
		{
			this.SetPortrait();
		}

		// Kills without completing, so an interrupted hide tween never runs its OnComplete and
		// turns off the parent that was just shown.
		DOTween.Kill(this, false);
		if (this.portraitTrf != null)
		{
			// If we just hid the portrait, let's just reset it so we don't have to use that terrible From hack as a Tween
			if (this.isJustHidden)
			{
				// The hide tween was killed part-way, so the portrait may be left partly off to
				// the left. Setting X to 0 puts it back at rest.
				this.portraitTrf.localPosition = this.portraitTrf.localPosition.SetX(0f);
				this.isJustHidden = false;
			}
			else
			{
				// From() reverses the tween: the portrait starts 50 units left and slides to its
				// rest position in 0.15 s, with an OutBack overshoot.
				this.portraitTrf.DOLocalMoveX(-50f, 0.15f, false).SetEase(Ease.OutBack).SetId(this).From<Tweener>();
			}
		}

		if (ChatPanel.Instance != null && ChatPanel.Instance.gameObject != null)
		{
			ChatPanel.Instance.MakeVisible();
		}
	}

	public void SetPortrait()
	{
		// Destroys any earlier instance first, so at most one portrait sits under portraitParent.
		if (this.portraitTrf != null)
		{
			UnityEngine.Object.Destroy(this.portraitTrf.gameObject);
			this.portraitTrf = null;
		}
		Portrait portrait = PlayerHud.Instance.GetLocalPortrait();
		if (portrait != null)
		{
			this.portraitTrf = portrait.GetPortraitTransform(PlayerHud.Instance.portraitDatabase);
			this.portraitTrf.SetParent(this.portraitParent, false);
			this.portraitTrf.localPosition = Vector3.zero;
			// Scaled by 14 and moved to the tk2dUI layer so the portrait renders at chat-box size
			// in the UI.
			this.portraitTrf.localScale = Vector3.one * 14f;
			this.portraitTrf.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);
		}
	}

	// Called to specially track input when text box value is changed and the user is using /  commands, that way we can allow adjusting the command even after hitting enter on send.
	public void OnTextChanged()
	{
		// Only edits to an open field, made by the player, that start with "/" are tracked. Plain
		// chat never enters the history.
		if (!this.chatInputActive)
		{
			return;
		}

		if (this.isCurrentlySettingText)
		{
			return;
		}

		if (!this.GetCleanedInputText().StartsWith("/"))
		{
			return;
		}

		// Example: history is ["/a"] and the player pressed Prev, so dontReplaceInput is true and
		// the position is 0. Editing to "/ax" appends it, giving ["/a","/ax"] at position 1. While
		// typing on the last slot, the branch below instead overwrites that slot on every
		// keystroke.
		if (this.dontReplaceInput || positionInHistory != inputHistory.Count - 1)
		{
			this.inputHistory.Add(this.GetCleanedInputText());
			this.positionInHistory = this.inputHistory.Count - 1;
			this.dontReplaceInput = false;
		}
		else
		{
			if (this.positionInHistory >= 0 && this.positionInHistory < this.inputHistory.Count)
			{
				this.inputHistory[this.positionInHistory] = this.GetCleanedInputText();
			}
		}
	}

	public void ManageInput()
	{
		// The branches are exclusive: at most one of close, open, send, slash, previous or next
		// runs per call, in that priority. The emote hotkeys below are checked every call whatever
		// happened here.
		if (this.chatInputActive && this.IsAnyActionPressedToClose())
		{
			this.DeactivateChatInputWithoutProcessing();
		}
		else if (!this.chatInputActive && this.playerInput.GetButtonUp(RewiredActions.System_Chat))
		{
			this.TryShow();
		}
		else if (this.playerInput.GetButtonUp(RewiredActions.Chat_Send))
		{
			// The limiter takes typed text first and a quick-chat id second. When limited, nothing
			// happens, and the field stays open with its text.
			if (this.chatRateLimiter == null || !this.chatRateLimiter.IsRateLimited(this.GetCleanedInputText(), string.Empty))
			{
				this.ProcessAndDeactivateChatInput();
			}
		}
		else if (this.playerInput.GetButtonUp(RewiredActions.System_Command))
		{
			this.OnSlashButton();
		}
		else if (this.playerInput.GetButtonUp(RewiredActions.Chat_Previous))
		{
			this.OnPrevButton();
		}
		else if (this.playerInput.GetButtonUp(RewiredActions.Chat_Next))
		{
			this.NextInput();
		}

		// Chat hotkeys
		string selectedChat = null;
		// Only the first released action in array order counts, so at most one quick chat is sent
		// per call.
		for (int i = 0; i < rewiredEmoteActionIds.Length; i++)
		{
			int emoteActionId = rewiredEmoteActionIds[i];

			if (playerInput.GetButtonUp(emoteActionId))
			{
				// An action with no bound quick chat yields null or empty and is skipped below.
				selectedChat = InputManager.Instance.GetQuickChatForAction(emoteActionId);
				break;
			}
		}
		if (!string.IsNullOrEmpty(selectedChat))
		{
			this.DoQuickChat(selectedChat);
		}
	}

	public bool IsQuickChatAvailable(QuickChatConfig config)
	{
		PlayerRecord localPlayerRecord = GameClient.Instance == null ? null : GameClient.Instance.GetLocalPlayerRecord();
		// A null or hidden config is never available. Otherwise it needs a local player record
		// whose data reports the config as unlocked.
		if (config == null || config.hidden)
		{
			return false;
		}
		return localPlayerRecord != null
			&& localPlayerRecord.playerData != null
			&& localPlayerRecord.playerData.HasUnlockedQuickChatConfig(config);
	}

	public void DoQuickChat(string selectedChat)
	{
		QuickChatConfig quickChatConfig = SBConfig.Instance.QuickChatConfigs.Get(selectedChat, false, null);
		// Unavailable quick chats are logged and dropped before the rate limiter is consulted, so
		// they use no quota.
		if (!this.IsQuickChatAvailable(quickChatConfig))
		{
			Jot.Warn<string, string, string>("QuickChat", selectedChat, "is not available");
			return;
		}
		if (this.chatRateLimiter != null && this.chatRateLimiter.IsRateLimited(string.Empty, selectedChat))
		{
			return;
		}
		// Stays empty unless the config asks for a landmark and a qualifying entity is found. It
		// is sent as the first argument of SendProximityChat.
		string landmarkHost = string.Empty;
		if (quickChatConfig != null && quickChatConfig.doesIncludeLandmark)
		{
			// Squared distance of the best landmark so far. Starting at infinity lets the first
			// qualifying entity in range win.
			float num = float.PositiveInfinity;
			Vector3 position = (UnitScript.localPlayerUnitScript == null)
								   ? Vector3.zero
								   : UnitScript.localPlayerUnitScript.transform.position;
			Dictionary<string, IslandQuestEnemyConfig> islandQuestEnemyConfigs = SBConfig.Instance.GetIslandQuestEnemyConfigs();
			// Template names of landmark units offered by the player's visible current quests,
			// filled by QuestInstance.GetLandmarkUnits.
			HashSet<string> validQuestGivers = new HashSet<string>();
			PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
			if (localPlayerRecord != null &&
				localPlayerRecord.playerData != null &&
				localPlayerRecord.playerData.currentQuests != null)
			{
				// One timestamp so every quest is judged visible at the same instant.
				DateTime utcNow = DateTime.UtcNow;
				foreach (string questConfigId in localPlayerRecord.playerData.currentQuests.Keys)
				{
					QuestInstance quest = QuestManager.Instance.GetQuest(questConfigId);
					if (quest == null || quest.invisible || !quest.IsVisible(utcNow))
					{
						continue;
					}
					quest.GetLandmarkUnits(validQuestGivers);
				}
			}

			// Picks the nearest portal or qualifying unit within landmarkRange. Only a match
			// updates num. Example: range 10 gives a limit of 100. A quest enemy at distance 6
			// sets num to 36, and a portal at distance 8 (64) is then skipped.
			foreach (KeyValuePair<int, NetworkUnitRecord> keyValuePair in GameClient.Instance.EntHand._knownUnits)
			{
				NetworkUnitRecord networkUnitRecord = keyValuePair.Value;
				if (networkUnitRecord.entity == null)
				{
					continue;
				}
				float sqrMagnitude = (networkUnitRecord.entity.transform.position - position).sqrMagnitude;
				// Compares squared values to avoid a square root. The range is squared to match.
				if (sqrMagnitude > quickChatConfig.landmarkRange * quickChatConfig.landmarkRange)
				{
					continue;
				}
				// Equal distances pass this check, so on a tie the later entity in the dictionary
				// wins.
				if (sqrMagnitude > num)
				{
					continue;
				}
				Portal portal = networkUnitRecord.entity as Portal;
				if (portal != null)
				{
					// A dungeon portal reports its dungeon type. Any other portal reports the host
					// name of its target.
					if (portal.IsDungeonPortal)
					{
						landmarkHost = portal.DungeonType;
						num = sqrMagnitude;
					}
					else
					{
						landmarkHost = portal.TargetHost.hostName;
						num = sqrMagnitude;
					}
				}
				UnitScript unitScript = networkUnitRecord.entity as UnitScript;
				// A unit needs a tier of at least landmarkMinTier and a template that is either an
				// island quest enemy or a giver from a visible quest.
				if (unitScript != null && unitScript.unitConfig.tier >= quickChatConfig.landmarkMinTier && (islandQuestEnemyConfigs.ContainsKey(unitScript.templateName) || validQuestGivers.Contains(unitScript.templateName)))
				{
					landmarkHost = unitScript.templateName;
					num = sqrMagnitude;
				}
			}
			// On a World server, a server camera shake less than 5 seconds ago replaces any
			// landmark found with this fixed value.
			if (GameClient.Instance.ConnectedServerRole == ServerRole.World &&
				Time.time - GameClient.Instance.lastServerCameraShakeAt < 5f)
			{
				landmarkHost = "__finalboss__";
			}
		}
		GameClient.Instance.SendProximityChat(landmarkHost, selectedChat);
	}

	public string DeactivateChatInputWithoutProcessing()
	{
		this.Hide(false);
		// Read after Hide but before the field is cleared below, so the caller still gets the
		// text.
		string cleanedInputText = this.GetCleanedInputText();
		// When the position is on the last slot, OnTextChanged has already kept that entry
		// current. Otherwise a slash command is appended. Example: ["/a","/b"] at position 0 with
		// text "/a" becomes ["/a","/b","/a"].
		if (this.positionInHistory != this.inputHistory.Count - 1 && cleanedInputText.StartsWith("/"))
		{
			this.inputHistory.Add(cleanedInputText);
		}
		// Parks one past the end, so the next Prev recalls the newest entry.
		this.positionInHistory = this.inputHistory.Count;
		this.dontReplaceInput = false;
		this.SetInputText(string.Empty);
		return cleanedInputText;
	}

	public void ProcessAndDeactivateChatInput()
	{
		string task = this.DeactivateChatInputWithoutProcessing();
		this.ProcessText(task);
		// Raised after the text is handled, with a zero vector and zero as arguments.
		GameClient.Instance.TriggerClientEvent("chat", Vector3.zero, 0);
	}

	public void ProcessText(string text)
	{
		Jot.Out<string, string>("ProcessText", text);
		// The input is already trimmed by the caller, so whitespace-only input also ends here.
		if (text == string.Empty)
		{
			return;
		}
		if (GameClient.Instance == null)
		{
			throw new UnityException("cannot process text when no client");
		}
		if (ChatPanel.Instance != null)
		{
			ChatPanel.Instance.ScrollToBottom();
		}
		// Every "//" becomes "/" anywhere in the text, so "//help" runs as "/help" and "a//b" is
		// sent as "a/b".
		text = text.Replace("//", "/");
		if (text.Length > 0 && text[0] != '/')
		{
			GameClient.Instance.SendProximityChat(text, string.Empty);
		}
		else
		{
			// Registered commands run locally. Any other slash command is packed as its token list
			// and sent to the server, but only when this client is the server or is connected to
			// its server.
			List<string> list = this.slashCommands.TokenizeCommand(text);
			if (this.slashCommands.HasCommand(list[0]))
			{
				this.slashCommands.ProcessCommand(list);
			}
			else
			{
				Peer localPeer = GameClient.Instance.LocalPeer;
				if (localPeer == null)
				{
					throw new UnityException("cannot process text when no local peer");
				}
				if (!GameClient.Instance.IsServer && !localPeer.IsConnectedTo(localPeer.ServerId, true))
				{
					Jot.Warn<string>("Cannot chat while disconnected");
					return;
				}
				localPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_SlashCommand(list));
			}
			// The send path has just stored "/die" in the history, so trailing "/die" entries are
			// popped. Example: ["/x","/die","/die"] at position 3 becomes ["/x"] at position 0,
			// with the position pulled back after each removal.
			if (list[0] == "/die")
			{
				while (this.inputHistory.Count > 0)
				{
					List<string> list2 = this.slashCommands.TokenizeCommand(this.inputHistory[this.inputHistory.Count - 1]);
					if (list2[0] != "/die")
					{
						break;
					}
					this.inputHistory.RemoveAt(this.inputHistory.Count - 1);
					if (this.positionInHistory >= this.inputHistory.Count)
					{
						this.positionInHistory = this.inputHistory.Count - 1;
					}
				}
			}
		}
	}

	private bool IsShowable
	{
		get
		{
			// Showing is allowed only while the field is closed. Both TryShow and OnSlashButton
			// rely on this.
			return !this.chatInputActive;
		}
	}

	private void Awake()
	{
		// Must be set before Hide, which uses it to disable the chat map.
		this.playerInput = ReInput.players.GetPlayer(0);
		this.Hide(true);

		try
		{
			// History is stored as a JSON string list. A missing key gives "[]", an empty list.
			this.inputHistory = JsonMapper.ToObject<List<string>>(PlayerPrefs.GetString("chat_history", "[]"));

			// Filter out die strings if any
			for (var i = 0; i < this.inputHistory.Count; i++)
			{
				var item = this.inputHistory[i];
				var splitup = this.slashCommands.TokenizeCommand(item);
				if (splitup[0] == "/die")
				{
					this.inputHistory.RemoveAt(i);
					i--; // remove and decrement index so we don't skip an item that shifted down when we removed
				}
			}

			// Appends the empty working line and puts the position on it, so OnTextChanged has a
			// slot to overwrite.
			this.inputHistory.Add(string.Empty);
			this.positionInHistory = this.inputHistory.Count - 1;
		}
		catch (Exception e)
		{
			Jot.Warn<string, string, string>("failed restoring chat history", e.Message, e.StackTrace);
			this.positionInHistory = 1;
			this.inputHistory = new List<string>();
			this.inputHistory.Add(string.Empty);
		}
	}

	private void OnDestroy()
	{
		try
		{
			// limit to 10 entries and remove empty entries
			var filteredHistory = this.inputHistory.Where(it => !string.IsNullOrEmpty(it)).ToList();

			// Limit input history to last 10
			while (filteredHistory.Count > 10)
			{
				filteredHistory.RemoveAt(0);
			}

			PlayerPrefs.SetString("chat_history", JsonMapper.ToJson(filteredHistory));
		}
		catch (Exception e)
		{
			Jot.Warn<string, string, string>("failed storing chat history", e.Message, e.StackTrace);
		}
	}

	private void Update()
	{
		using (AnomalyScript.Detector.Block("ChatManager.Update"))
		{
			if (this.chatRateLimiter != null)
			{
				// The limiter is advanced by frame time, so its window runs on game frames.
				this.chatRateLimiter.Update(Time.deltaTime);
			}
			if (ChatPanel.Instance != null && ChatPanel.Instance.gameObject != null && this.chatInputActive)
			{
				ChatPanel.Instance.KeepVisible();
			}
		}
	}

	private void DeselectInputField()
	{
		// Clears the selection only when the field itself holds it, so focus on another control is
		// left alone.
		if (this.inputField != null && (EventSystem.current.currentSelectedGameObject == this.inputField.gameObject))
		{
			EventSystem.current.SetSelectedGameObject(null);
		}
	}

	private IEnumerator CoroDeselectInputField()
	{
		// Waits one frame before deselecting, the delayed form used by Hide.
		yield return null;
		this.DeselectInputField();
		yield break;
	}

	private void OnSlashButton()
	{
		// Does nothing while chat is already open, so a second slash press is not injected.
		if (this.IsShowable)
		{
			this.Show();
			if (base.gameObject.activeInHierarchy)
			{
				base.StartCoroutine(this.SetupInitialSlash());
			}
		}
	}

	private void OnPrevButton()
	{
		// Makes the next edit of the recalled entry append rather than overwrite it.
		this.dontReplaceInput = true;
		var inputText = this.GetCleanedInputText();
		// Saves the current slash text into its slot before moving, so unsent edits survive
		// browsing. The bounds check covers a position equal to Count.
		if (inputText.StartsWith("/") && positionInHistory >= 0 && this.positionInHistory < this.inputHistory.Count)
		{
			this.inputHistory[positionInHistory] = inputText;
		}
		this.PreviousInput();
	}

	private bool IsAnyActionPressedToClose()
	{
		// Returns true when Back, invariant Back or Options is released and InputManager reports
		// that the input field does not consume that action. Returns false when there is no
		// Rewired player.
		if (this.playerInput != null)
		{
			if (this.playerInput.GetButtonUp(RewiredActions.UI_Menu_Back_Invariant) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.UI_Menu_Back_Invariant))
			{
				return true;
			}

			if (this.playerInput.GetButtonUp(RewiredActions.UI_Menu_Back) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.UI_Menu_Back))
			{
				return true;
			}

			if (this.playerInput.GetButtonUp(RewiredActions.System_Options) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.System_Options))
			{
				return true;
			}
		}
		return false;
	}

	private void PreviousInput()
	{
		// Needs a position above 0. An empty current line at a valid index is removed first, then
		// the position steps back, and the loop pulls it inside the list. Example: ["/a","/b",""]
		// at 2 with no text drops the blank and shows "/b" at 1.
		if (this.positionInHistory > 0 && this.inputHistory.Count > 0)
		{
			if (this.GetCleanedInputText() == string.Empty && this.positionInHistory < this.inputHistory.Count)
			{
				this.inputHistory.RemoveAt(this.positionInHistory);
			}

			this.positionInHistory--;
			while (this.positionInHistory >= this.inputHistory.Count)
			{
				this.positionInHistory--;
			}

			this.SetInputText(this.inputHistory[this.positionInHistory]);
		}
	}

	private IEnumerator SetupInitialSlash()
	{
		// Need to have a minor delay to add slash since we're using the enter button to open the chat window in most places
		// and Unity I/O will immediately log the slash as a typed character...

		this.inputField.text = "/";
		this.inputField.MoveTextEnd(false);
		this.SetToEnd();

		yield return null;

		// If the field no longer starts with "/" after the frame, the slash is added back in
		// front. Otherwise the caret is moved to the end again.
		if (!this.inputField.text.StartsWith("/"))
		{
			this.inputField.text = "/" + this.inputField.text;
		}
		else
		{
			this.SetToEnd();
		}

		yield break;
	}

	private void SetInputText(string text)
	{
		// The finally block clears the flag even if the assignment throws, so OnTextChanged is
		// never left muted.
		this.isCurrentlySettingText = true;
		try
		{
			this.inputField.text = text;
			this.inputField.MoveTextEnd(false);
			this.SetToEnd();

			// Repeats the caret move next frame, but only when this object can run coroutines.
			if (base.gameObject.activeInHierarchy)
			{
				base.StartCoroutine(this.WaitAndSetToEnd());
			}
		}
		finally
		{
			this.isCurrentlySettingText = false;
		}
	}

	private IEnumerator WaitAndSetToEnd()
	{
		yield return null;
		this.SetToEnd();
		yield break;
	}

	private void SetToEnd()
	{
		string text = this.inputField.text;
		// The caret and both selection ends are set to the length, so nothing is selected and
		// typing continues at the end.
		this.inputField.caretPosition = text.Length;
		this.inputField.selectionAnchorPosition = text.Length;
		this.inputField.selectionFocusPosition = text.Length;
	}

	private void NextInput()
	{
		// Within the history this steps forward and shows the entry. From the last slot with text,
		// it moves one past the end (capped at Count), clears the field and ends the recall.
		// Example: ["/a","/b"] at 1 with "/b" goes to 2 with an empty field.
		if (this.positionInHistory < this.inputHistory.Count - 1)
		{
			this.positionInHistory++;
			this.SetInputText(this.inputHistory[this.positionInHistory]);
		}
		else if (this.GetCleanedInputText() != string.Empty)
		{
			this.positionInHistory++;
			if (this.positionInHistory > this.inputHistory.Count)
			{
				this.positionInHistory = this.inputHistory.Count;
			}

			this.SetInputText(string.Empty);
			this.dontReplaceInput = false;
		}
	}

	private string GetCleanedInputText()
	{
		// Trimmed text is what history, the rate limiter and sending all see.
		return this.inputField.text.Trim();
	}

	private void SetupEveryoneCommands()
	{
		// Registers help text. The third argument is the body and the last is the group tag;
		// "common" and "default" are the tags used here.
		this.slashCommands.RegisterHelpCommand("/help_all", "Just type /help_all", string.Empty, null);
		this.slashCommands.RegisterHelpCommand("/help", "Just type /help", string.Join("\n", new string[]
		{
			TextMachine.GetUI("commandhelp_header", false),
			string.Concat("/help ", TextMachine.GetUI("commandhelp_command_without_leading_slash", false), ": ", TextMachine.GetUI("command_help_help", false)),
			string.Concat(string.Empty, "/block ", TextMachine.GetUI("commandhelp_player_name", false),
							": ", TextMachine.GetUI("command_help_block", false)),
			string.Concat(string.Empty, "/unblock ", TextMachine.GetUI("commandhelp_player_name", false),
							": ", TextMachine.GetUI("command_help_unblock", false)),
			string.Concat(string.Empty, "/blocklist: ", TextMachine.GetUI("command_help_unblock", false)),
			string.Concat(string.Empty, "/mute ", TextMachine.GetUI("commandhelp_player_name", false),
							": ", TextMachine.GetUI("command_help_mute", false)),
			string.Concat(string.Empty, "/unmute ", TextMachine.GetUI("commandhelp_player_name", false),
							": ", TextMachine.GetUI("command_help_unmute", false)),
			string.Concat(string.Empty, "/friend ", TextMachine.GetUI("commandhelp_player_name", false),
							": ", TextMachine.GetUI("command_help_friend", false)),
			string.Concat(string.Empty, "/teleport ", TextMachine.GetUI("commandhelp_player_name", false),
							": ", TextMachine.GetUI("command_help_teleport", false)),
			string.Concat(string.Empty, "/trade ", TextMachine.GetUI("commandhelp_player_name", false),
							": ", TextMachine.GetUI("command_help_trade", false)),
			string.Concat("/options: ", TextMachine.GetUI("command_help_options", false)),
			string.Concat("/resetbindings: ", TextMachine.GetUI("command_help_resetbindings", false))
		}), "common");
		this.slashCommands.AddCommand("/clearsavedlogin", null, delegate (CommandParser cp, List<string> pieces)
		{
			LoginStateMachine.ClearSavedLogin();
			Utils.Log(TextMachine.GetUI("command_clearsavedlogin_success", false), false);
		}, "common");

		this.slashCommands.AddCommand("/tutorial", null, delegate (CommandParser cp, List<string> pieces)
		{
			GameClient.Instance.RequestTutorial(false);
		}, "common");

		this.slashCommands.AddCommand("/friend", null, delegate (CommandParser cp, List<string> pieces)
		{
			// Argument index 1 of the tokens is the player name. Lookup covers all known players,
			// and the player's own account id is refused.
			string playerName = cp.GetString(pieces, TextMachine.GetUI("command_friend_name_desc", false), 1, false);
			FriendList friendList = GameClient.Instance.friendList;
			RemotePlayerData remotePlayerData = friendList.FindPlayerByName(playerName);
			if (remotePlayerData == null)
			{
				Jot.Warn<string, string>("No player found named", playerName);
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_generic_player_not_found", false), playerName), GameClient.ClientTextType.ServerSays);
				return;
			}
			if (GameClient.Instance.GetLocalPlayerRecord().accountId == remotePlayerData.accountId)
			{
				Jot.Warn<string>("You can not friend yourself");
				GameClient.Instance.ClientReceiveText(TextMachine.GetUI("command_friend_yourself", false), GameClient.ClientTextType.ServerSays);
				return;
			}
			friendList.AddFriend(remotePlayerData);
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_friend_added", false), remotePlayerData.playerName), GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		this.slashCommands.AddCommand("/unfriend", null, delegate (CommandParser cp, List<string> pieces)
		{
			string friendName = cp.GetString(pieces, TextMachine.GetUI("command_unfriend_name_desc", false), 1, false);
			FriendList friendList = GameClient.Instance.friendList;
			// Unlike /friend, the name is looked up among friends only.
			RemotePlayerData remotePlayerData = friendList.FindFriendByName(friendName);
			if (remotePlayerData == null)
			{
				Jot.Warn<string, string>("No friend found named", friendName);
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_unfriend_not_found", false), friendName), GameClient.ClientTextType.ServerSays);
				return;
			}
			friendList.RemoveFriend(remotePlayerData);
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_unfriend_unfriended", false), remotePlayerData.playerName), GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		this.slashCommands.AddCommand("/block", null, delegate (CommandParser cp, List<string> pieces)
		{
			string playerName = cp.GetString(pieces, TextMachine.GetUI("command_block_name_desc", false), 1, false);
			FriendList friendList = GameClient.Instance.friendList;
			RemotePlayerData remotePlayerData = friendList.FindPlayerByName(playerName);
			if (remotePlayerData == null)
			{
				Jot.Warn<string, string>("No player found named", playerName);
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_generic_player_not_found", false), playerName), GameClient.ClientTextType.ServerSays);
				return;
			}
			PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
			if (remotePlayerData.accountId == localPlayerRecord.accountId)
			{
				Jot.Warn<string>("Can't block yourself");
				GameClient.Instance.ClientReceiveText(TextMachine.GetUI("command_block_block_yourself", false), GameClient.ClientTextType.ServerSays);
				return;
			}
			friendList.BlockPlayer(remotePlayerData.accountId);
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_block_blocked", false), remotePlayerData.playerName), GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		this.slashCommands.AddCommand("/unblock", null, delegate (CommandParser cp, List<string> pieces)
		{
			string friendName = cp.GetString(pieces, TextMachine.GetUI("command_unblock_name_desc", false), 1, false);
			FriendList friendList = GameClient.Instance.friendList;
			RemotePlayerData remotePlayerData = friendList.FindPlayerByName(friendName);
			if (remotePlayerData == null)
			{
				Jot.Warn<string, string>("No player found named", friendName);
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_generic_player_not_found", false), friendName), GameClient.ClientTextType.ServerSays);
				return;
			}
			// Reports an error instead of unblocking a player who is not blocked.
			if (!friendList.IsBlocked(remotePlayerData.accountId))
			{
				Jot.Warn<string, string>(friendName, "is not blocked");
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_unblock_not_blocked", false), friendName), GameClient.ClientTextType.ServerSays);
				return;
			}
			friendList.UnblockPlayer(remotePlayerData.accountId);
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_unblock_unblocked", false), remotePlayerData.playerName), GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		this.slashCommands.AddCommand("/blocklist", null, delegate (CommandParser cp, List<string> pieces)
		{
			FriendList friendList = GameClient.Instance.friendList;
			// The list text is appended after the header. /mutelist instead passes its list as {0}
			// into a header format string.
			string text = friendList.BlockList();
			GameClient.Instance.ClientReceiveText(TextMachine.GetUI("command_blocklist_header", false) + text, GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		this.slashCommands.AddCommand("/mute", null, delegate (CommandParser cp, List<string> pieces)
		{
			string playerName = cp.GetString(pieces, TextMachine.GetUI("command_mute_name_desc", false), 1, false);
			FriendList friendList = GameClient.Instance.friendList;
			RemotePlayerData remotePlayerData = friendList.FindPlayerByName(playerName);
			if (remotePlayerData == null)
			{
				Jot.Warn<string, string>("No player found named", playerName);
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_generic_player_not_found", false), playerName), GameClient.ClientTextType.ServerSays);
				return;
			}
			PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
			if (remotePlayerData.accountId == localPlayerRecord.accountId)
			{
				Jot.Warn<string>("Can't mute yourself");
				GameClient.Instance.ClientReceiveText(TextMachine.GetUI("command_mute_yourself", false), GameClient.ClientTextType.ServerSays);
				return;
			}
			friendList.MutePlayer(remotePlayerData.accountId);
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_mute_muted", false), remotePlayerData.playerName), GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		this.slashCommands.AddCommand("/unmute", null, delegate (CommandParser cp, List<string> pieces)
		{
			string friendName = cp.GetString(pieces, TextMachine.GetUI("command_unmute_name_desc", false), 1, false);
			FriendList friendList = GameClient.Instance.friendList;
			RemotePlayerData remotePlayerData = friendList.FindPlayerByName(friendName);
			if (remotePlayerData == null)
			{
				Jot.Warn<string, string>("No player found named", friendName);
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_generic_player_not_found", false), friendName), GameClient.ClientTextType.ServerSays);
				return;
			}
			// Same pattern as /unblock: a player who is not muted gets an error reply.
			if (!friendList.IsMuted(remotePlayerData.accountId))
			{
				Jot.Warn<string, string>(friendName, "is not muted");
				GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_unmute_not_muted", false), friendName), GameClient.ClientTextType.ServerSays);
				return;
			}
			friendList.UnmutePlayer(remotePlayerData.accountId);
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_unmute_unmuted", false), remotePlayerData.playerName), GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		this.slashCommands.AddCommand("/mutelist", null, delegate (CommandParser cp, List<string> pieces)
		{
			FriendList friendList = GameClient.Instance.friendList;
			string text = friendList.MuteList();
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_mutelist_header", false), text), GameClient.ClientTextType.ServerSays);
			return;
		}, "common");

		// A nonzero short id from the remote player cache means the player is in the local
		// session, and the teleport targets that unit. Otherwise a friend with a server name who
		// is joinable is reached through a server teleport.
		Action<CommandParser, List<string>> action = delegate (CommandParser cp, List<string> pieces)
		{
			string playerName = cp.GetString(pieces, TextMachine.GetUI("command_teleport_name_desc", false), 1, false);
			if (playerName == null)
			{
				return;
			}
			int playerShortIdByName = GameClient.Instance.remotePlayerCache.GetPlayerShortIdByName(playerName);
			if (playerShortIdByName != 0)
			{
				UnitScript localPlayerUnitScript = UnitScript.localPlayerUnitScript;
				if (localPlayerUnitScript == null)
				{
					Jot.Warn<string, string>("No player found named", playerName);
					return;
				}
				if (localPlayerUnitScript.shortId == playerShortIdByName)
				{
					Jot.Warn<string>("Cannot teleport to yourself!");
					return;
				}
				localPlayerUnitScript.TeleportToShortId(playerShortIdByName);
			}
			else
			{
				FriendList friendList = GameClient.Instance.friendList;
				RemotePlayerData remotePlayerData = friendList.FindFriendByName(playerName);
				if (remotePlayerData != null && !string.IsNullOrEmpty(remotePlayerData.serverName) && UnitScript.localPlayerUnitScript != null)
				{
					if (!remotePlayerData.isJoinable)
					{
						Jot.Warn<string, string>("Cannot teleport to", playerName);
						return;
					}
					UnitScript.localPlayerUnitScript.TeleportToPlayerServer(remotePlayerData.accountId);
					return;
				}
				else
				{
					Jot.Warn<string, string>("No player found named", playerName);
				}
			}
			return;
		};
		// One handler registered under two names.
		this.slashCommands.AddCommand("/teleport", null, action, "common");
		this.slashCommands.AddCommand("/tp", null, action, "common");
		this.slashCommands.AddCommand("/options", null, delegate (CommandParser cp, List<string> pieces)
		{
			// Toggles options only when the right-side HUD can be enabled.
			if (PlayerHud.Instance != null && PlayerHud.Instance.canRightHudBeEnabled)
			{
				PlayerHud.Instance.ToggleOptionsMenu();
			}
		}, "common");
		this.slashCommands.AddCommand("/resetbindings", null, delegate (CommandParser cp, List<string> pieces)
		{
			InputManager.Instance.ResetControlsToDefaults();
		}, "common");

		// Opens the suicide submenu rather than acting directly. ProcessText and Awake keep this
		// command out of the saved history.
		this.slashCommands.AddCommand("/die", null, delegate (CommandParser cp, List<string> pieces)
		{
			if (UnitScript.localPlayerUnitScript != null)
			{
				PlayerHud.Instance.ShowSuicideSubmenu(true);
			}
		}, "default");

		this.slashCommands.AddCommand("/trade_reject", null, delegate (CommandParser cp, List<string> pieces)
		{
			// Declines by sending false for the short id of the last trade offer.
			GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerResponseSecureTrade(GameClient.Instance.LastTradeInfo.ShortId, false));
		}, "common");

		this.slashCommands.AddCommand("/trade", null, delegate (CommandParser cp, List<string> pieces)
		{
			// When GetString returns null, the last trade offer is accepted by sending true.
			// Otherwise the name is resolved to a short id to start a new trade.
			string text = cp.GetString(pieces, TextMachine.GetUI("command_trade_name_desc", false), 1, true);
			if (text == null)
			{
				GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerResponseSecureTrade(GameClient.Instance.LastTradeInfo.ShortId, true));
				return;
			}
			int playerShortIdByName = GameClient.Instance.remotePlayerCache.GetPlayerShortIdByName(text);
			if (playerShortIdByName != 0)
			{
				cp.OnPrint(TextMachine.GetUI("command_trade_sending_trade", false));
				GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerInitiateSecureTrade(playerShortIdByName));
				return;
			}
			GameClient.Instance.ClientReceiveText(string.Format(TextMachine.GetUI("command_generic_player_not_found", false), text), GameClient.ClientTextType.ServerSays);
		}, "common");

		this.slashCommands.AddCommand("/sidelength", null, delegate (CommandParser cp, List<string> pieces)
		{
			PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
			if (localPlayerRecord == null)
			{
				return;
			}
			RemotePlayerData playerData = GameClient.Instance.GetPlayerData(localPlayerRecord.accountId);
			// Admin only. The value must parse as an integer of at least 1, so "0" and "abc" are
			// both rejected with an error.
			if (!playerData.isAdmin)
			{
				GameClient.Instance.ClientReceiveText(TextMachine.GetUI("command_sidelength_no_access", false), GameClient.ClientTextType.ServerSays);
				return;
			}
			string @string = cp.GetString(pieces, "side length (11 is default)", 1, false);
			if (@string == null)
			{
				cp.ReportError("Please supply a length, 11 is the default");
				return;
			}
			int num;
			if (!int.TryParse(@string, out num))
			{
				cp.ReportError("Sorry, \"" + @string + "\" is not a valid integer.");
				return;
			}
			if (num < 1)
			{
				cp.ReportError("Length cannot be less than 1 for sanity reasons.");
				return;
			}
			CameraConfig cameraConfig = SBConfig.Instance.cameraConfig;
			// Writes straight into the shared camera config instance.
			cameraConfig.sideLength = num;
		}, "default");

		this.slashCommands.AddCommand("/spectate", null, delegate (CommandParser cp, List<string> pieces)
		{
			// Ignored when already spectating. The state changes only when the server's RPC
			// answers true.
			if ((bool)GameClient.Instance.isSpectator)
			{
				return;
			}
			RPCFuture<bool> rpcfuture = (RPCFuture<bool>)GameClient.Instance.LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSpectate());
			rpcfuture.OnResult += delegate (RPCFuture<bool> fut)
			{
				if (!fut.Result)
				{
					return;
				}
				GameClient.Instance.isSpectator = true;
				// The spectator position starts at the camera's target, or the default vector when
				// the camera has none.
				GameClient.Instance.spectatorPosition = Camera.main.GetComponent<CameraScript>().GetTargetPosition().GetValueOrDefault();
				PlayerHud.Instance.EnableCornerHud(false);
			};
		}, "default");

		this.slashCommands.AddCommand("/follow", null, delegate (CommandParser cp, List<string> pieces)
		{
			// Only spectators can follow. The short id the server returns is stored as the follow
			// target.
			if (!(bool)GameClient.Instance.isSpectator)
			{
				return;
			}
			string playerName = cp.GetString(pieces, TextMachine.GetUI("command_follow_name_desc", false), 1, false);
			RPCFuture<int> rpcfuture = (RPCFuture<int>)GameClient.Instance.LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerViewpointFollow(playerName));
			rpcfuture.OnResult += delegate (RPCFuture<int> fut)
			{
				int result = fut.Result;
				GameClient.Instance.spectatorFollowShortId = result;
			};
		}, "default");

		return;
	}

	private void SetupCommands()
	{
		// Don't double add commands
		if (this.slashCommands.Count > 0)
		{
			return;
		}
		CommandParser command2Parser = this.slashCommands;
		// Parser errors go to the warning log and printed output goes to the normal log.
		command2Parser.OnError = (Action<string>)Delegate.Combine(command2Parser.OnError, new Action<string>(delegate (string errMsg)
		{
			Utils.LogWarning(errMsg);
		}));
		CommandParser command2Parser2 = this.slashCommands;
		command2Parser2.OnPrint = (Action<string>)Delegate.Combine(command2Parser2.OnPrint, new Action<string>(delegate (string text)
		{
			Utils.Log(text, true);
		}));

		this.SetupEveryoneCommands();
	}

	private void QuestGiverUpdated(string giverId)
	{
		QuestManager.Instance.QuestGiverUpdated -= this.QuestGiverUpdated;
		PlayerHud.Instance.OpenQuestGiver(giverId, null);
	}

	private void SetPlayerDebugPref(GameServer.DebugSetting setting, float floatValue)
	{
		GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSetFloatPlayerDebugSetting((int)setting, floatValue));
	}

	private void SetPlayerDebugPref(GameServer.DebugSetting setting, string stringValue)
	{
		GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerSetStringPlayerDebugSetting((int)setting, stringValue));
	}

	private void ClearPlayerDebugPref(GameServer.DebugSetting setting)
	{
		GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerClearPlayerDebugSetting(setting));
	}

	/// <summary>
	/// Raised by Show with true and by Hide with false, after chatInputActive has been updated.
	/// </summary>
	public Action<bool> OnChatInputChanged;
}
