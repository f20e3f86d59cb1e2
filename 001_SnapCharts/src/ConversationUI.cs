/*
 * Runs a modal conversation screen that steps through the scenes of a ConversationConfig, where
 * each scene is a list of text, character and background content entries. Init stores the config,
 * resets the visuals, shows scene 0 and takes tokens on the local player unit; clicks or any-key
 * input then call Continue, which is throttled and moves to the next scene. Each scene change runs
 * two passes per content kind: a hide pass that animates the previous content out and returns its
 * duration, then a show pass whose delayed calls apply the new content after that duration. Tweens
 * are tagged with this object, TextBoxHolder, PortraitImage or BackgroundBase, so a new update can
 * kill pending ones. Stepping past the last scene schedules the control group's PutAway, and
 * OnCorePutAway then releases the tokens, reports the end to the server and raises OnClose.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using VeldeNia.Common;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ConversationUI : MonoBehaviour, IUICoreEvent, IUICoreControlGroupEvent {
    public UICoreControlGroup ControlGroup;
    /// <summary>
    /// Minimum seconds that must pass after lastUpdateTime before Continue advances; because
    /// UpdateScene moves lastUpdateTime to the end of the scene's animations, input is ignored
    /// until those finish plus this margin.
    /// </summary>
    [SerializeField] private float minInteractionTime;
    
    [Header("Text Box")]
    [SerializeField] private RectTransform TextBoxHolder;
    [SerializeField] private GameObject TextBox;
    [SerializeField] private TMP_Text TextName;
    [SerializeField] private TMP_Text TextContent;
    [SerializeField] private TMP_Text TextButtonLabel;
    
    [Header("Portraits")]
    [SerializeField] private Image PortraitImage;
    [SerializeField] private RectTransform LeftAnchor;
    [SerializeField] private RectTransform RightAnchor;
    
    [Header("Background")]
    [SerializeField] private RectTransform BackgroundHolder;
    [SerializeField] private Image BackgroundBase;
    [SerializeField] private Image BackgroundImage;
    [SerializeField] private AspectRatioFitter BackgroundImageFitter;
    [SerializeField] private Image BackgroundImageFadingOut;
    [SerializeField] private AspectRatioFitter BackgroundImageFadingOutFitter;
    [SerializeField] private RectTransform BackgroundPrefabHolder;
    
    /// <summary>
    /// Raised from OnCorePutAway after the tokens are released and the end is reported, and before
    /// PlayerHud cleanup.
    /// </summary>
    public event Action OnClose;
    
    private ConversationConfig conversation;
    /// <summary>
    /// Set by StartPuttingAway and cleared by Init; while true, UpdateScene and AdvanceScene return
    /// at once.
    /// </summary>
    private bool isPuttingAway = false;
    /// <summary>
    /// Passed to makeSafeWhile in Init; on put-away it goes to AddTimedTokenCancel with the
    /// conversationEndSafety value when a local unit exists, instead of being cancelled at once;
    /// null whenever no token is held.
    /// </summary>
    private CancellationToken shieldToken;
    /// <summary>
    /// Passed to makeStuckWhile in Init and cancelled at once on put-away; null whenever no token
    /// is held.
    /// </summary>
    private CancellationToken stuckToken;
    /// <summary>
    /// Resting position of the text box, captured in Awake; slides in and out are measured as a
    /// 400-unit vertical offset from it.
    /// </summary>
    private Vector3 textBoxHolderOrigPos;
    /// <summary>
    /// Instance of the current background prefab under BackgroundPrefabHolder; destroyed each time
    /// a background entry is applied.
    /// </summary>
    private GameObject backgroundPrefabObj;

    /// <summary>
    /// Index into conversation.scenes; a value equal to or past the scene count is treated as the
    /// end of the conversation.
    /// </summary>
    private int currentSceneIndex;
    /// <summary>
    /// These are assigned inside delayed calls, so they lag the scene index until the show pass
    /// fires; the next hide pass compares against them to decide what must leave.
    /// </summary>
    private ConversationContentTextConfig currentContentText;
    private ConversationContentCharacterConfig currentContentCharacter;
    private ConversationContentBackgroundConfig currentContentBackground;

    private bool advanceWithAny;
    /// <summary>
    /// Starts at negative infinity so the Continue throttle never blocks before Init. Example: an
    /// update at time 10 with a 0.2 hide pass and a 0.4 show pass sets this to 10.6; with
    /// minInteractionTime 0.5, Continue is ignored until 11.1.
    /// </summary>
    private float lastUpdateTime = float.NegativeInfinity;

    protected void Awake() {
        // Captured before ResetState or any tween moves the holder, so every later slide returns
        // to the position set in the scene.
        textBoxHolderOrigPos = TextBoxHolder.anchoredPosition;
        ResetState();
    }

    /// <summary>
    /// Polls only when any-input advance was requested, and still routes through Continue so the
    /// throttle applies.
    /// </summary>
    private void Update() {
        if (advanceWithAny) {
            if (InputManager.Instance.IsAnyKeyDownLastFrame)
            {
                Continue();
            }
        }
    }

    /// <summary>
    /// Forgets the current content so the next show pass treats everything as new: the text box
    /// slides in, the character enters from off-screen and the background snaps to its scale and
    /// offset. The text holder position and the background prefab are left as they are.
    /// </summary>
    private void ResetState() {
        TextContent.text = string.Empty;
        TextName.gameObject.SetActive(false);
        PortraitImage.gameObject.SetActive(false);
        BackgroundBase.color = Color.clear;
        BackgroundImage.gameObject.SetActive(false);
        BackgroundImageFadingOut.gameObject.SetActive(false);

        currentSceneIndex = 0;
        currentContentText = null;
        currentContentCharacter = null;
        currentContentBackground = null;

        // Tokens left from an earlier conversation are cancelled and dropped before Init can
        // create new ones.
        if (shieldToken != null) {
            shieldToken.EnsureCancelled();
            shieldToken = null;
        }
        if (stuckToken != null) {
            stuckToken.EnsureCancelled();
            stuckToken = null;
        }
    }
    
    /// <summary>
    /// Order matters: the config must be stored and the state reset before UpdateScene shows scene
    /// 0. An empty scene list makes scene 0 the end, so the hide pass runs and PutAway is scheduled
    /// immediately.
    /// </summary>
    public void Init(ConversationConfig conversation, bool advanceWithAnyInput = false)
    {
        this.conversation = conversation;
        this.advanceWithAny = advanceWithAnyInput;

        ResetState();

        isPuttingAway = false;
        // Stamped here for the throttle; UpdateScene overwrites it with the end time of the first
        // scene's animations.
        lastUpdateTime = Time.time;
        
        UpdateScene();

        if (GameClient.Instance != null && GameClient.IsConnected)
        {
            // Reports the conversation id with local fixed time and server game time on the
            // reliable channel; OnCorePutAway sends the matching end message.
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportConversationStart(conversation.id, Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime()));
        }

        // Without a local player unit no tokens are created, both fields stay null and
        // OnCorePutAway skips them.
        if (UnitScript.localPlayerUnit != null) {
            UnitScript unit = UnitScript.localPlayerUnitScript;
            shieldToken = new CancellationToken(CancelStartState.Cancellable);
            unit.makeSafeWhile(shieldToken, "modal conversation");
            stuckToken = new CancellationToken(CancelStartState.Cancellable);
            unit.makeStuckWhile(stuckToken, "modal conversation");
        }
    }

    /// <summary>
    /// An out-of-range index returns null, which callers treat as no content of that kind. The loop
    /// does not stop at the first match, so with several entries of one type the last wins: a scene
    /// holding Text A, Character, Text B yields Text B.
    /// </summary>
    private T GetContentFromScene<T>(int sceneIndex) where T : ConversationContentConfig {
        if (sceneIndex < 0 || sceneIndex >= conversation.scenes.Count) {
            return null;
        }
        List<ConversationContentConfig> contentList = conversation.scenes[sceneIndex];
        T result = null;
        foreach (ConversationContentConfig content in contentList)
        {
            if (content is T) {
                result = content as T;
            }
        }
        return result;
    }

    /// <summary>
    /// The hide pass runs with no delay and returns the longest exit animation; the show pass is
    /// scheduled at that delay and returns its own longest animation. Example: text slides out
    /// (0.2) and the character leaves (0.2), giving 0.2; the new character then enters and talks
    /// (0.4), so lastUpdateTime becomes now plus 0.6.
    /// </summary>
    private void UpdateScene(int targetIndex) {
        if (isPuttingAway) {
            return;
        }
        bool isEnd = targetIndex < 0 || targetIndex >= conversation.scenes.Count;
        // Kills the pending PutAway call tagged with this object, so a later update cannot be cut
        // short by an earlier end.
        DOTween.Kill(this);

        float delayAfter = 0f;
        delayAfter = Mathf.Max(delayAfter, UpdateContentText(targetIndex, true, 0f, isEnd));
        delayAfter = Mathf.Max(delayAfter, UpdateContentCharacter(targetIndex, true, 0f, isEnd));
        delayAfter = Mathf.Max(delayAfter, UpdateContentBackground(targetIndex, true, 0f, isEnd));

        // At the end there is no show pass; PutAway fires once the exit animations are done,
        // ignoring time scale, and lastUpdateTime is not moved.
        if (isEnd) {
            DOVirtual.DelayedCall(delayAfter, () => ControlGroup.PutAway(), true).SetId(this);
        } else {
            float delayAfter2 = 0f;
            delayAfter2 = Mathf.Max(delayAfter2, UpdateContentText(targetIndex, false, delayAfter, isEnd));
            delayAfter2 = Mathf.Max(delayAfter2, UpdateContentCharacter(targetIndex, false, delayAfter, isEnd));
            delayAfter2 = Mathf.Max(delayAfter2, UpdateContentBackground(targetIndex, false, delayAfter, isEnd));

            lastUpdateTime = Time.time + delayAfter + delayAfter2;
        }
    }
    
    private void UpdateScene() {
        UpdateScene(currentSceneIndex);
    }
    
    /// <summary>
    /// The index is not bounded here; stepping past the last scene makes UpdateScene take its end
    /// path.
    /// </summary>
    private void AdvanceScene() {
        if (isPuttingAway) {
            return;
        }
        currentSceneIndex += 1;
        UpdateScene();
    }

    /// <summary>
    /// In the hide pass (hidePrevContent true) it kills text tweens and snaps the box back to rest,
    /// then slides it out only when the target has no text. In the show pass it schedules the new
    /// text after the delay and reports 0.2 for its entry animation.
    /// </summary>
    private float UpdateContentText(int targetIndex, bool hidePrevContent, float delay, bool isEnd) {
        ConversationContentTextConfig content0 = currentContentText;
        ConversationContentTextConfig content1 = GetContentFromScene<ConversationContentTextConfig>(targetIndex);
        float delayAfter = 0f;
        
        if (hidePrevContent) {
            DOTween.Kill(TextBoxHolder);
            TextBoxHolder.anchoredPosition = textBoxHolderOrigPos;
            TextContent.transform.localScale = Vector3.one;
        }

        if (content1 != null) {
            if (!hidePrevContent) {
                // Just set the content after delay
                DOVirtual.DelayedCall(delay, () =>
                {
                    // A text value of the literal "null" hides TextBox while the label and slide
                    // logic still run.
                    TextBox.SetActive(content1.text != "null");
                    TextContent.text = TextMachine.ReplacePlaceholders(TextMachine.GetConversationText(content1.text));
                    
                    // The button label uses the scene's custom label inside the custom template if
                    // present, otherwise the any-input prompt when advanceWithAny is set,
                    // otherwise the default prompt.
                    if (!string.IsNullOrEmpty(content1.continueLabel))
                    {
                        TextButtonLabel.text = string.Format(TextMachine.GetUIWithReplacements("conversation_continue_custom", false), TextMachine.GetConversationText(content1.continueLabel));
                    }
                    else if (advanceWithAny)
                    {
                        TextButtonLabel.text = TextMachine.GetUIWithReplacements("conversation_continue_any", false);
                    }
                    else
                    {
                        TextButtonLabel.text = TextMachine.GetUIWithReplacements("conversation_continue_default", false);
                    }
                        
                    // content0 was captured when the show pass was scheduled; null means the box
                    // was off-screen, so it slides up from 400 units below with an OutBack ease,
                    // otherwise only the text gets a short punch.
                    if (content0 == null) {
                        // Slide in whole text box
                        TextBoxHolder.anchoredPosition = textBoxHolderOrigPos + new Vector3(0f, -400f, 0f);
                        TextBoxHolder.DOAnchorPosY(textBoxHolderOrigPos.y, 0.2f).SetId(TextBoxHolder).SetEase(Ease.OutBack);
                    } else {
                        // Just wiggle the text
                        TextContent.transform.DOPunchScale(new Vector3(0.05f, 0.15f, 0f), 0.2f, 2, 0f).SetId(TextBoxHolder);
                    }
                    currentContentText = content1;
                }, true).SetId(TextBoxHolder);
                delayAfter = Mathf.Max(delayAfter, 0.2f);
            }
        }
        else {
            // Hide text box
            if (hidePrevContent) {
                // Without text in the target, the box slides 400 units down over 0.2 seconds and
                // the hide pass reports that time.
                TextBoxHolder.DOAnchorPosY(textBoxHolderOrigPos.y - 400, 0.2f).SetId(TextBoxHolder);
                delayAfter = Mathf.Max(delayAfter, 0.2f);
            }
            if (!hidePrevContent) {
                // Cleared at once rather than after the delay, so the next scene with text slides
                // the box in again.
                currentContentText = content1;
            }
        }

        return delayAfter;
    }

    /// <summary>
    /// The visual hash is character and position, or null when character or pose is "none"; equal
    /// hashes mean the portrait stays and only talks. Pose is not in the hash, so "hero.Left" with
    /// a new pose just talks, while "hero.Left" to "hero.Right" leaves and re-enters.
    /// </summary>
    private float UpdateContentCharacter(int targetIndex, bool hidePrevContent, float delay, bool isEnd) {
        ConversationContentCharacterConfig content0 = currentContentCharacter;
        ConversationContentCharacterConfig content1 = GetContentFromScene<ConversationContentCharacterConfig>(targetIndex);
        float delayAfter = 0f;
        float periodMove = 0.2f;
        float periodTalk = 0.2f;
        
        if (hidePrevContent) {
            DOTween.Kill(PortraitImage);
        }
        
        string content0VisualHash = content0 != null ? (content0.character != "none" && content0.pose != "none" ? $"{content0.character}.{content0.position}" : null) : null;
        string content1VisualHash = content1 != null ? (content1.character != "none" && content1.pose != "none" ? $"{content1.character}.{content1.position}" : null) : null;
        // The previous portrait slides off by the width of this object's rect, left positions to
        // the left and right ones to the right, at the end or when the hash changes; a scene with
        // no character entry keeps it in place.
        if (hidePrevContent && content0 != null) {
            // Hide the previous character
            if (isEnd || (content1 != null && content0VisualHash != content1VisualHash)) {
                RectTransform rect = PortraitImage.transform as RectTransform;
                float rectWidth = (transform as RectTransform).rect.width;
                switch (content0.position) {
                    case ConversationContentCharacterPosition.Left:
                    case ConversationContentCharacterPosition.LeftFlipped:
                        rect.DOLocalMoveX(rect.localPosition.x - rectWidth, periodMove).SetId(PortraitImage);
                        break;
                    case ConversationContentCharacterPosition.Right:
                    case ConversationContentCharacterPosition.RightFlipped:
                        rect.DOLocalMoveX(rect.localPosition.x + rectWidth, periodMove).SetId(PortraitImage);
                        break;
                }
                delayAfter = Mathf.Max(delayAfter, periodMove);
            }
        }
        if (content1 != null) {
            if (!hidePrevContent) {
                DOVirtual.DelayedCall(delay, () =>
                {
                    if (content1.character == "none") {
                        TextName.gameObject.SetActive(false);
                        PortraitImage.gameObject.SetActive(false);
                    }
                    else {
                        TextName.gameObject.SetActive(true);
                        TextName.text = TextMachine.GetConversationCharacterName(content1.character);
                        if (content1.pose == "none") { 
                            PortraitImage.gameObject.SetActive(false);
                        }
                        else {
                            PortraitImage.gameObject.SetActive(true);

                            // A null art file name leaves the portrait with a null sprite instead
                            // of loading one.
                            ConversationsFileConfig conversationsFile = SBConfig.Instance.conversationsFile;
                            ConversationCharacterConfig characterConfig = conversationsFile.characters.GetDefault(content1.character);
                            string artFileName = characterConfig.art.GetDefault(content1.pose);
                            Sprite img = artFileName == null ? null : Resources.Load<Sprite>(ConversationConfig.RES_FOLDER_CHARACTER_ART + artFileName);
                            PortraitImage.sprite = img;
                            
                            // Left is the fallback anchor; the flipped positions mirror the
                            // portrait with a negative x scale.
                            RectTransform anchor = LeftAnchor;
                            bool flip = false;
                            switch (content1.position) {
                                case ConversationContentCharacterPosition.Left:
                                    anchor = LeftAnchor;
                                    break;
                                case ConversationContentCharacterPosition.Right:
                                    anchor = RightAnchor;
                                    break;
                                case ConversationContentCharacterPosition.LeftFlipped:
                                    anchor = LeftAnchor;
                                    flip = true;
                                    break;
                                case ConversationContentCharacterPosition.RightFlipped:
                                    anchor = RightAnchor;
                                    flip = true;
                                    break;
                            }

                            PortraitImage.transform.localPosition = anchor.localPosition;
                            PortraitImage.transform.localScale = new Vector3(!flip ? 1f : -1f, 1f, 1f); 
                            RectTransform rect = PortraitImage.transform as RectTransform;
                            // The portrait is first placed on its anchor, then From(true) animates
                            // it in from one rect width off-screen to that spot, and the talk
                            // punch starts once the move is over.
                            if (content0VisualHash != content1VisualHash) {
                                // Character comes from off-screen
                                float rectWidth = (transform as RectTransform).rect.width;
                                switch (content1.position) {
                                    case ConversationContentCharacterPosition.Left:
                                    case ConversationContentCharacterPosition.LeftFlipped:
                                        rect.DOLocalMoveX(rect.localPosition.x - rectWidth, periodMove).SetId(PortraitImage).From(true);
                                        break;
                                    case ConversationContentCharacterPosition.Right:
                                    case ConversationContentCharacterPosition.RightFlipped:
                                        rect.DOLocalMoveX(rect.localPosition.x + rectWidth, periodMove).SetId(PortraitImage).From(true);
                                        break;
                                }

                                TweenCharacterTalk(periodMove, periodTalk);
                            }
                            else {
                                TweenCharacterTalk(0f, periodTalk);
                            }
                        }
                    }
                    currentContentCharacter = content1;
                }, true).SetId(PortraitImage);
                // The reported delay matches what was scheduled: 0.4 when entering from
                // off-screen, 0.2 when only talking, nothing when the character or pose is "none".
                if (content1.character != "none" && content1.pose != "none") {
                    if (content0VisualHash != content1VisualHash) {
                        delayAfter = Mathf.Max(delayAfter, periodMove + periodTalk);
                    }
                    else {
                        delayAfter = Mathf.Max(delayAfter, periodTalk);
                    }
                }
            }
        }
        else {
            // With no character entry, the still-visible portrait talks after the delay;
            // currentContentCharacter is left unchanged, so it remains the comparison base for the
            // next scene.
            if (!hidePrevContent) {
                if (PortraitImage.gameObject.activeSelf) {
                    delayAfter = Mathf.Max(delayAfter, TweenCharacterTalk(delay, periodTalk));
                }
            }
        }
        
        return delayAfter;
    }

    /// <summary>
    /// The x component of the punch follows the sign of the current x scale, so a flipped portrait
    /// squashes the same way on screen. Flip is read when the call fires. It returns only the
    /// period; callers account for the delay separately.
    /// </summary>
    private float TweenCharacterTalk(float delay, float period) {
        RectTransform trf = PortraitImage.transform as RectTransform;
        DOVirtual.DelayedCall(delay, () =>
        {
            bool flip = trf.localScale.x < 0f;
            trf.DOPunchScale(new Vector3(-0.08f * (!flip ? 1f : -1f), 0.15f, 0f), period, 2, 0f).SetId(PortraitImage);
        }, true).SetId(PortraitImage);
        return period;
    }

    /// <summary>
    /// The visual hash is image and size mode, or null without an image, so "forest.Fit" to
    /// "forest.Envelope" counts as a change. The hide pass runs only when the previous background
    /// had an image, and the show pass reports 0.2 when the colour changes or an image is set.
    /// </summary>
    private float UpdateContentBackground(int targetIndex, bool hidePrevContent, float delay, bool isEnd) {
        ConversationContentBackgroundConfig content0 = currentContentBackground;
        ConversationContentBackgroundConfig content1 = GetContentFromScene<ConversationContentBackgroundConfig>(targetIndex);
        float delayAfter = 0f;
        float period = 0.2f;
        
        if (hidePrevContent) {
            DOTween.Kill(BackgroundBase);
        }
        
        string content0VisualHash = content0 != null ? (!string.IsNullOrEmpty(content0.image) ? $"{content0.image}.{content0.imageSize}" : null) : null;
        string content1VisualHash = content1 != null ? (!string.IsNullOrEmpty(content1.image) ? $"{content1.image}.{content1.imageSize}" : null) : null;
        if (hidePrevContent && content0VisualHash != null) {
            if (isEnd || (content1 != null && content0VisualHash != content1VisualHash)) {
                // With no new image, including the end of the conversation, the current image
                // fades out; otherwise its sprite and fitter settings are copied to the fading-out
                // image, which stays visible while the new image fades in.
                if (content1VisualHash == null) {
                    BackgroundImage.DOFade(0f, period).SetId(BackgroundBase);
                    delayAfter = Mathf.Max(delayAfter, period);
                } else {
                    BackgroundImageFadingOut.gameObject.SetActive(true);
                    BackgroundImageFadingOut.sprite = BackgroundImage.sprite;
                    BackgroundImageFadingOutFitter.enabled = false;

                    RectTransform rect = BackgroundImageFadingOut.transform as RectTransform;
                    rect.anchoredPosition = Vector2.zero;
                    rect.sizeDelta = Vector2.zero;
                    
                    BackgroundImageFadingOutFitter.aspectMode = BackgroundImageFitter.aspectMode;
                    BackgroundImageFadingOutFitter.aspectRatio = BackgroundImageFitter.aspectRatio;
                    BackgroundImageFadingOutFitter.enabled = BackgroundImageFitter.enabled;
                }
            }
        }
        if (content1 != null) {
            if (!hidePrevContent) {
                // A missing colour means a clear base.
                Color targetColor = !content1.color.HasValue ? Color.clear : content1.color.Value;
                DOVirtual.DelayedCall(delay, () =>
                {
                    // The first background after a reset snaps to its scale and offset; later ones
                    // tween there over the period.
                    if (content0 != null) {
                        BackgroundHolder.DOScale(content1.scale.XYZ(), period).SetId(BackgroundBase);
                        BackgroundHolder.DOAnchorPos(content1.offset, period).SetId(BackgroundBase);
                    }
                    else {
                        BackgroundHolder.localScale = content1.scale.XYZ();
                        BackgroundHolder.anchoredPosition = content1.offset;
                    }
                    if (BackgroundBase.color != targetColor) {
                        BackgroundBase.DOColor(targetColor, period).SetId(BackgroundBase);
                    }

                    if (!string.IsNullOrEmpty(content1.image)) {
                        BackgroundImage.gameObject.SetActive(true);

                        Sprite sprite = Resources.Load<Sprite>(ConversationConfig.RES_FOLDER_BACKGROUND_IMAGES + content1.image);
                        if (sprite != null)
                        {
                            BackgroundImage.sprite = sprite;
                            BackgroundImageFitter.enabled = false;

                            // Example: a 1920 by 1080 sprite gives 1.78. Stretch leaves the fitter
                            // off, so with zero size delta the image fills its holder; Envelope
                            // covers the parent and Fit stays inside it, both keeping that ratio.
                            float imageAspectRatio = sprite.rect.width / sprite.rect.height;
                            RectTransform rect = BackgroundImage.transform as RectTransform;
                            rect.anchoredPosition = Vector2.zero;
                            rect.sizeDelta = Vector2.zero;
                            switch (content1.imageSize) {
                                case ConversationContentBackgroundImageSize.Stretch:
                                    break;
                                case ConversationContentBackgroundImageSize.Envelope:
                                    BackgroundImageFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                                    BackgroundImageFitter.aspectRatio = imageAspectRatio;
                                    BackgroundImageFitter.enabled = true;
                                    break;
                                case ConversationContentBackgroundImageSize.Fit:
                                    BackgroundImageFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                                    BackgroundImageFitter.aspectRatio = imageAspectRatio;
                                    BackgroundImageFitter.enabled = true;
                                    break;
                            }
                            
                            // The new image starts fully transparent and fades in; when that
                            // finishes the fading-out copy is hidden.
                            BackgroundImage.color = new Color(1f, 1f, 1f, 0f);
                            BackgroundImage.DOFade(1f, period).SetId(BackgroundBase).OnComplete(() =>
                            {
                                BackgroundImageFadingOut.gameObject.SetActive(false);
                            });
                        }
                        else
                        {
                            // A name that loads no sprite hides the background image.
                            BackgroundImage.gameObject.SetActive(false);
                        }
                    }
                    else {
                        BackgroundImage.gameObject.SetActive(false);
                    }

                    // Prefab
                    if (backgroundPrefabObj != null) {
                        Destroy(backgroundPrefabObj);
                        backgroundPrefabObj = null;
                    }
                    if (!string.IsNullOrEmpty(content1.prefab)) {
                        GameObject prefab = Resources.Load<GameObject>(ConversationConfig.RES_FOLDER_BACKGROUND_PREFABS + content1.prefab);
                        if (prefab != null) {
                            backgroundPrefabObj = Instantiate(prefab);
                            backgroundPrefabObj.transform.SetParent(BackgroundPrefabHolder.transform, false);
                        }
                    }
                    
                    currentContentBackground = content1;
                }, true).SetId(BackgroundBase);
                if (BackgroundBase.color != targetColor) {
                    delayAfter = Mathf.Max(delayAfter, period);
                }
                if (!string.IsNullOrEmpty(content1.image)) {
                    delayAfter = Mathf.Max(delayAfter, period);
                }
            }
        }

        return delayAfter;
    }

    /// <summary>
    /// This routes through UpdateScene with the count index, so the end path runs once. The flag is
    /// set after that call, so the call still runs, but every later advance and scene update is
    /// ignored.
    /// </summary>
    public void StartPuttingAway() {
        if (isPuttingAway) {
            return;
        }
        UpdateScene(conversation.scenes.Count);
        isPuttingAway = true;
    }

    public void Continue()
    {
        // Example: lastUpdateTime 10.6 and minInteractionTime 0.5 reject calls before 11.1.
        // Stamping the time before advancing blocks double input; UpdateScene then moves it to the
        // end of the new animations.
        if (lastUpdateTime + minInteractionTime > Time.time)
        {
            return; 
        }
        lastUpdateTime = Time.time;
        AdvanceScene();
    }

    public void OnCoreClick(UICoreControl obj, UICoreClickType clickType, BaseEventData eventData)
    {
        // Only the main click type advances.
        if (clickType == UICoreClickType.Main)
        {
            Continue();
        }
    }

    /// <summary>
    /// The remaining interface handlers need no behaviour here.
    /// </summary>
    public void OnCoreDeselect(UICoreControl obj, BaseEventData eventData)
    {}

    public void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {}

    public void OnCoreCancel(UICoreControl obj, BaseEventData eventData)
    {}

    public void OnCoreDrop(UICoreControl obj, UICoreControl draggedControl, PointerEventData baseEventData)
    {}

    public void OnCoreLoseFocus()
    {}

    public void OnCoreGainFocus()
    {}
    
    /// <summary>
    /// The shield token is not cancelled at once when a local unit exists; it is handed over with
    /// the conversationEndSafety time. The stuck token is cancelled immediately.
    /// </summary>
    public void OnCorePutAway() {
        if (shieldToken != null) {
            if (UnitScript.localPlayerUnit != null) {
                UnitScript unit = UnitScript.localPlayerUnitScript;
                unit.AddTimedTokenCancel(shieldToken, SBConfig.Instance.GetGlobalConfig().conversationEndSafety);
            }
            else {
                shieldToken.Cancel();
            }
            shieldToken = null;
        }
        if (stuckToken != null) {
            stuckToken.Cancel();
            stuckToken = null;
        }

        if (GameClient.Instance != null && GameClient.IsConnected)
        {
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportConversationEnd(conversation.id, Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime()));
        }

        bool wasChatHidden = false;
        // The flag handed to CloseConversationCleanup is true exactly when the conversation sets
        // chatPanelVisibleAfterwards.
        if (conversation.chatPanelVisibleAfterwards) {
            wasChatHidden = true;
        }

        if (OnClose != null) {
            OnClose();
        }

        PlayerHud.Instance.CloseConversationCleanup(wasChatHidden);
    }

    public void OnCoreAddToLayer()
    {}
}
