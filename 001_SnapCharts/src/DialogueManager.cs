/*
 * Queues NPC speech and quest notifications and releases them at a controlled pace. Every request
 * becomes a PendingMessage in pendingMessages. Update counts down the head item's staggeredDelay,
 * and CheckQueue dequeues it once that delay is spent and fewer than MaxVisibleNotifications
 * panels are showing. Titled items, and speech with the OverridePortrait flag, become pooled
 * DialogueMessage panels stacked by UpdatePositionsY. Other speech goes to speech bubbles, and
 * both kinds can be echoed to chat. When a panel finishes fading it calls OnMessageDone, which
 * removes it, restacks the rest and checks the queue again to fill the freed slot.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;
using DG.Tweening;
using System.Text;
using PathologicalGames;


/// <summary>
/// One scripted speech line; delay is an absolute time within its batch and is turned into a
/// relative gap by the list overload of BatchSpeech.
/// </summary>
public class BatchSpeechData {
    public AISpeechFormat format;
    public string portrait;
    public string message;
    public float lifetime;
    public float delay;
    public string audio;
}
public class DialogueManager : MonoBehaviour {

    public static DialogueManager Instance {
        get {
            return _instance;
        }
    }

    /// <summary>
    /// Limit on panels counted in visibleMessages before CheckQueue holds further pending items
    /// back.
    /// </summary>
    public int MaxVisibleNotifications = 3;



    public Transform DialogueMessagePrefab;
    public Transform Container;
    public Vector2 Spacing;
    public float PortraitOverhang = 15.0f;



    public float SlideInTime = 0.2f;
    public float WhiteFlashTime = 0.2f;
    public float ShuffleTime = 0.2f;
    public float FadeOutTime = 0.2f;
    public float HideTime = 0.2f;
    public float ShowTime = 0.2f;
    public float AlignTime = 0.2f;

    public AnimationCurve SlideInCurve;
    public AnimationCurve WhiteFlashCurve;
    public AnimationCurve ShuffleCurve;
    public AnimationCurve FadeOutCurve;
    public AnimationCurve HideCurve;
    public AnimationCurve ShowCurve;
    public AnimationCurve AlignCurve;

    public Camera PortraitCamera;
    public Transform PortraitCameraTrf;

    /// <summary>
    /// Panels in arrival order; index 0 is the oldest (Top) and the last is the newest, which
    /// UpdatePositionsY places at y = 0.
    /// </summary>
    private List<DialogueMessage> visibleMessages = new List<DialogueMessage>();

    // Some parts of the game like to generate MANY simultaneous messages, which we don't want.
    // We queue up these messages based on timing when this happens.
    private class PendingMessage {
        /// <summary>
        /// Seconds still to wait once this item reaches the head of the queue; only the head is
        /// counted down, so each delay is measured from when the previous item left the queue.
        /// </summary>
        public float staggeredDelay;
        public int shortId;
        public AISpeechFormat format;
        public string portrait;
        /// <summary>
        /// Non-null only for quest notifications; CheckQueue uses a non-null title to pick the
        /// panel path instead of the speech path.
        /// </summary>
        public string title;
        public string message;
        public float lifetime;
        public string audio;
    }
    private Queue<PendingMessage> pendingMessages = new Queue<PendingMessage>();



    /// <summary>
    /// The singleton is set here and read by DialogueMessage, so this manager must wake before any
    /// panel calls back into it.
    /// </summary>
    void Awake() {
        _instance = this;
    }




    /// <summary>
    /// Title is left null, so the item takes the speech path in CheckQueue; the call may show it at
    /// once if staggeredDelay is zero or less and there is room.
    /// </summary>
    public void BatchSpeech(int shortId, BatchSpeechData bsd, float staggeredDelay) {
        var p = new PendingMessage {
            staggeredDelay = staggeredDelay,
            shortId = shortId,
            format = bsd.format,
            portrait = bsd.portrait,
            title = null,
            message = bsd.message,
            lifetime = bsd.lifetime,
            audio = bsd.audio,
        };
        pendingMessages.Enqueue(p);
        CheckQueue();
    }

    /// <summary>
    /// Converts each line's absolute delay into a gap from the previous line. For example, delays
    /// 0.5, 2.0 and 1.0 give gaps 0, 1.5 and 0, since the first gap is always zero and negative
    /// gaps are clamped.
    /// </summary>
    public void BatchSpeech(int shortId, List<BatchSpeechData> speech) {

        if (speech == null || speech.Count <= 0) return;

        BatchSpeechData prev = null;

        foreach (var bsd in speech) {
            float delay = 0;
            if (prev != null) {
                delay = bsd.delay - prev.delay;
                if (delay < 0) delay = 0;
            }
            BatchSpeech(shortId, bsd, delay);
            prev = bsd;
        }

    }

    // Handles stacking of messages and animations
    public void QuestNotify(QuestNotifyType type, QuestInstance quest, SteambirdsLootTable.DrawnLoot rewards = null) {

        string titleFormat;

        switch (type) {
            case QuestNotifyType.New:
                titleFormat = TextMachine.GetUI("questnotify_new");
                break;
            case QuestNotifyType.Completed:
                titleFormat = TextMachine.GetUI("questnotify_completed");
                break;
            case QuestNotifyType.Failed:
                titleFormat = TextMachine.GetUI("questnotify_failed");
                break;
            case QuestNotifyType.Cancelled:
                titleFormat = TextMachine.GetUI("questnotify_cancelled");
                break;
            default:
                titleFormat = "???";
                break;
        }

        // A null quest is formatted as a Normal quest, and the same fallback picks the rewards
        // heading below.
        titleFormat = string.Format(titleFormat, TextMachine.GetQuestType(quest == null ? QuestType.Normal : quest.type));

        string audio;
        var soundCfg = SBConfig.Instance.GetSoundsConfig();
        // If no sample is mapped for this type, TryGetValue leaves audio null and AddMessage plays
        // nothing.
        soundCfg.questNotificationSamples.TryGetValue(type, out audio);

        string body;



        var sb = new StringBuilder();
        if (quest != null) {
            sb.Append(quest.label);
        } else {
            var islandName = QuestManager.Instance.GetConnectedIslandServerName();
            sb.Append(string.Format(TextMachine.GetUI("quest_island_title"), islandName));
        }

        if (rewards != null) {

            var hasAny = false;
            var rewardsTitle = string.Empty;
            // Only Normal and Crafting quests have a rewards heading; any other type keeps the
            // empty string, so the reward lines get no heading.
            switch (quest == null ? QuestType.Normal : quest.type) {
                case QuestType.Normal:
                    rewardsTitle = TextMachine.GetUI("questnotify_completed_rewards");
                    break;
                case QuestType.Crafting:
                    rewardsTitle = TextMachine.GetUI("questnotify_completed_rewards_crafting");
                    break;
            }

            if (rewards.instants != null) {
                foreach (var loot in rewards.instants) {

                    // hasAny makes the heading appear once, before the first reward from either
                    // instants or items, and gates the closing text.
                    if (!hasAny) {
                        sb.Append(rewardsTitle);
                        hasAny = true;
                    }

                    var things = QuestManager.InstantLootToStrings(loot);
                    foreach (var s in things) {
                        sb.Append(string.Format("\n - {0}", s));
                    }

                }
            }

            if (rewards.items != null) {
                foreach (var itemId in rewards.items) {

                    if (!hasAny) {
                        sb.Append(rewardsTitle);
                        hasAny = true;
                    }

                    sb.Append(string.Format("\n - {0}", TextMachine.GetItemName(itemId)));

                }
            }

            if (hasAny) {
                sb.Append(TextMachine.GetUI("questnotify_completed_rewards_end"));
            }
        }

        // Trim removes leading and trailing whitespace or newlines that the localized fragments
        // may add.
        body = sb.ToString().Trim();

        var p = new PendingMessage {
            staggeredDelay = 0,
            title = titleFormat,
            message = body,
            lifetime = SBConfig.Instance.GetGlobalConfig().questNotificationTime,
            audio = audio,
            shortId = 0,
            format = 0,
            portrait = null
        };
        pendingMessages.Enqueue(p);
        
        CheckQueue();
    }

    /// <summary>
    /// Spawns a pooled panel, appends it as the newest entry, restacks, plays the optional sound,
    /// then slides the panel up from twice its height below y = 0.
    /// </summary>
    private void AddMessage(string portrait, string title, string message, float lifetime, string audio) {
        var pool = PoolManager.Pools["UI"];

        var trf = pool.Spawn(DialogueMessagePrefab);
        trf.SetParent(Container.transform, false);
        trf.localRotation = Quaternion.identity;
        var msg = trf.GetComponent<DialogueMessage>();
        // Pooled panels can still carry tweens from their last use, so these are stopped before
        // Init starts the white flash.
        msg.transform.DOKill();
        msg.Init(portrait, title, message, lifetime);

        var rt = trf as RectTransform;

        float height;
        // Height is read after Init, which forces a layout rebuild, so it reflects the new text.
        height = rt.rect.height;

        var endPos = new Vector3(0f, -height * 2f, 0f);


        visibleMessages.Add(msg);
        UpdatePositionsY();

        if (audio != null && audio != string.Empty) {
            Audio.PlaySoundAndForget(audio);
        }
        // UpdatePositionsY may have just started a shuffle tween on this new panel; killing it
        // here leaves only the slide-in, which ends at the same y = 0.
        msg.transform.DOKill();
        rt.localPosition = endPos;
        rt.DOLocalMoveY(0, SlideInTime).SetId(msg.transform).SetEase(SlideInCurve);
    }

    void Update() {
        UpdateQueue();
    }

    void UpdateQueue() {

        if (pendingMessages.Count <= 0) {
            return;
        }

        var p = pendingMessages.Peek();



        // Once the backlog reaches dialogueQueueFullLengthLong, the head's delay drains faster;
        // for example, with a factor of 2, a 1 s delay ends after 0.5 s of real time.
        var delta = Time.deltaTime;

        if (pendingMessages.Count >= SBConfig.Instance.GetGlobalConfig().dialogueQueueFullLengthLong) {
            delta *= SBConfig.Instance.GetGlobalConfig().dialogueQueueFullSpeedupFactorLong;
        }

        p.staggeredDelay -= delta;


        CheckQueue();
    }

    /// <summary>
    /// Shows at most the head item per call, then calls itself again, so items with zero delay are
    /// released together until the visible limit is reached or a positive delay is found.
    /// </summary>
    void CheckQueue() {



        if (pendingMessages.Count <= 0) {
            return;
        }

        var p = pendingMessages.Peek();
        if (p.staggeredDelay > 0) {
            // it's not time yet
            return;
        }

        if (visibleMessages.Count >= MaxVisibleNotifications) {
            // there's already the max visible (this just restricts concurrent messages. More might still be visible due to animations though)
            return;
        }


        p = pendingMessages.Dequeue();
        var shortId = p.shortId;
        var format = p.format;
        var portrait = p.portrait;
        var title = p.title;
        var message = p.message;
        var lifetime = p.lifetime;
        var audio = p.audio;


        // Titled items are quest notifications: a panel plus a chat line, tinted halfway between
        // red and white.
        if (title != null) {

            AddMessage(portrait, title, message, lifetime, audio);
            if (ChatPanel.Instance != null) {
                ChatPanel.Instance.AddText(string.Format("{0}: {1}", title, message), Color.Lerp(Color.red, Color.white, 0.5f));
            }

            // well given the point of this is to stagger, there's probably more to stagger
            CheckQueue();

            return;
        }


        // speech bubbles require a string resource for the ID
        if (!string.IsNullOrEmpty(portrait)) {
            // The portrait id is lower-cased before being passed to GetSpeechName, and the same
            // lowered id is used for the panel portrait on the override path.
            portrait = portrait.ToLower();
        }
        var speaker = GameClient.Instance.GetSpeechName(shortId, portrait);

        // format is a bit flag set: OverridePortrait shows a panel instead of a bubble,
        // HideSpeechBubble suppresses the bubble, Warning marks it, and HideInChat suppresses the
        // chat copy.
        var overridePortrait = (format & AISpeechFormat.OverridePortrait) > 0;
        if (overridePortrait) {
            AddMessage(portrait, speaker, message, lifetime, audio);
        } else {

            // With no bubble manager this returns after dequeuing, so the item gets no chat line
            // and the queue is not checked again until the next Update or Remove.
            if (SpeechBubbleManager.Instance == null) {
                Jot.Out("No speech bubble manager for speech", shortId, message);
                return;
            }

            var isBubbleVisible = (format & AISpeechFormat.HideSpeechBubble) == 0;
            if (isBubbleVisible) {
                var warn = (format & AISpeechFormat.Warning) > 0;
                SpeechBubbleManager.Instance.AddBubble(shortId, message, lifetime, warn);
            }

        }

        var isChatVisible = (format & AISpeechFormat.HideInChat) == 0;
        if (ChatPanel.Instance != null) {
            if (isChatVisible) {
                // Speech is echoed to chat only when a speaker name was resolved.
                if (speaker != null) {
                    ChatPanel.Instance.AddText(message, Color.Lerp(Color.red, Color.white, 0.5f), speaker);
                }
            }
        }

        // well given the point of this is to stagger, there's probably more to stagger
        CheckQueue();

    }

    /// <summary>
    /// Stacks panels upward from the newest at y = 0. Each panel adds its height plus Spacing.y,
    /// and another PortraitOverhang if it shows a portrait. For example, two 40-high panels without
    /// portraits with Spacing.y 10 sit at 0 and 50.
    /// </summary>
    void UpdatePositionsY() {

        float posy = 0;
        DialogueMessage prevUnit = null;

        for (int i = visibleMessages.Count - 1; i >= 0; --i) {
            var msg = visibleMessages[i];

            float height;
            height = msg.transform.rect.height;


            if (prevUnit != null) {
                var pl = prevUnit.HasLeftPortrait();
                var pr = prevUnit.HasRightPortrait();
                var l = msg.HasLeftPortrait();
                var r = msg.HasRightPortrait();


                // Extra overhang goes between two panels when both have portraits on the same
                // side, or when the newer one has none and this one has some.
                if (pl && l != false || pr && r != false || (!pl && !pr && (l || r))) {
                    posy += PortraitOverhang;
                }
            }

            // Fading panels keep their own upward fade tween but still take space, so the others
            // don't jump into their slot until Remove runs.
            if (!msg.IsFadingOut()) {
                // The tolerance keeps a panel already in place from having its tween restarted on
                // every restack.
                if (Mathf.Abs(msg.transform.localPosition.y - posy) > 0.00001f) {
                    msg.transform.DOKill();

                    msg.transform.DOLocalMoveY(posy, ShuffleTime).SetId(msg.transform).SetEase(ShuffleCurve);
                }
            }

            posy += height + Spacing.y;

            if (msg.HasLeftPortrait() || msg.HasRightPortrait()) {
                posy += PortraitOverhang;
            }

            prevUnit = msg;

        }

    }

    /// <summary>
    /// Called by DialogueMessage when its fade-out tween completes.
    /// </summary>
    public void OnMessageDone(DialogueMessage message) {
        Remove(message);
    }

    public int Count {
        get {
            return visibleMessages.Count;
        }
    }

    /// <summary>
    /// The oldest visible panel; DialogueMessage lets only this one start fading out.
    /// </summary>
    public DialogueMessage Top {
        get {
            if (visibleMessages.Count <= 0) {
                return null;
            }
            return visibleMessages[0];
        }
    }

    public int CountPending {
        get {
            return pendingMessages.Count;
        }
    }

    // do there exist more pending messages than visible messages, causing the pending queue
    // to be full so maybe we should speed up a bit
    public bool IsSpeedupFullQueue() {

        // True only when every visible slot is taken, the queue is non-empty and its head's delay
        // has already run out, so the backlog is waiting only for a panel to leave.
        if (visibleMessages.Count < MaxVisibleNotifications) {
            // it's not full, there exists visible space
            return false;
        }
        if (pendingMessages.Count <= 0) {
            // it's not full, there exists no pending queue
            return false;
        }
        var p = pendingMessages.Peek();
        if (p.staggeredDelay > 0) {
            // it's also not full, because the next in queue should not be shown yet (intentional delay)
            return false;
        }

        return true;
    }

    /// <summary>
    /// Restacks the remaining panels and checks the queue, so a pending item can take the freed
    /// slot at once.
    /// </summary>
    void Remove(DialogueMessage message) {
        var pool = PoolManager.Pools["UI"];

        pool.Despawn(message.transform);
        visibleMessages.Remove(message);
        message.transform.DOKill();
        UpdatePositionsY();

        CheckQueue();
    }

    /// <summary>
    /// Drops all panels and every pending item without restacking, since nothing is left to lay
    /// out.
    /// </summary>
    public void Clear() {
        var pool = PoolManager.Pools["UI"];

        foreach (var msg in visibleMessages) {
            pool.Despawn(msg.transform);
            msg.transform.DOKill();
        }
        visibleMessages.Clear();

        pendingMessages.Clear();
    }

    /// <summary>
    /// Puts the local player's pilot portrait under the portrait camera, on the tk2dUI layer, and
    /// renders it for one frame with the camera briefly activated. It then destroys the portrait
    /// object. It returns early when there is no valid local player or pilot portrait.
    /// </summary>
    public void UpdatePlayerPortrait() {



        var player = GameClient.Instance.GetLocalPlayerRecord();
        if (player == null || !player.accountId.IsValid) {

            return;
        }
        var remoteData = GameClient.Instance.GetPlayerData(player.accountId);
        if (remoteData == null || remoteData.pilot == null || remoteData.pilot.portrait == null) {
            return;
        }

        var portrait = remoteData.pilot.portrait;

        var portraitTrf = portrait.GetPortraitTransform(PlayerHud.Instance.portraitDatabase);
        portraitTrf.SetParent(PortraitCameraTrf, false);
        portraitTrf.localPosition = Vector3.zero;
        portraitTrf.localRotation = Quaternion.identity;
        portraitTrf.localScale = Vector3.one;
        portraitTrf.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);



        PortraitCamera.gameObject.SetActive(true);
        PortraitCamera.Render();
        PortraitCamera.gameObject.SetActive(false);

        GameObject.Destroy(portraitTrf.gameObject);
    }


    private static DialogueManager _instance;

}
