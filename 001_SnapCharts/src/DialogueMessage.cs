/*
 * A single dialogue panel managed by DialogueManager. Init sets the title, message and portrait:
 * "player" uses the portrait rendered by the manager, and other ids look up an NPC config, falling
 * back to "unknown", with friendly NPCs on the left and others on the right. Init then tints the
 * background, forces a layout rebuild so the manager can read the real height, and starts a white
 * flash. Update ages the panel, faster for the top panel when the queue is backed up. Only the top
 * panel starts its fade once past its lifetime, and the fade's completion reports back through
 * OnMessageDone.
 */
using VeldeNia.Common;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using UnityEngine.EventSystems;


public class DialogueMessage : MonoBehaviour {

    public Text Title;
    public Text Message;
    public Image Background;
    public Color TintPlayer;
    public Color TintOther;
    public GameObject PortraitLeftHolder;
    public GameObject PortraitRightHolder;
    public RawImage PlayerPortrait;
    public Image PortraitLeft;
    public Image PortraitRight;
    public Image WhiteFlash;

    /// <summary>
    /// Hides Component.transform with the cached RectTransform, so DialogueManager can read
    /// rect.height directly.
    /// </summary>
    [HideInInspector] public new RectTransform transform;
    private CanvasGroup canvasGroup;

    float lifetime;
    float timeAlive;
    bool fadingOut;

    void Awake() {
        transform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
    }

    public void Init(string portrait, string title, string message, float lifetime) {


        this.lifetime = lifetime;
        if (!string.IsNullOrEmpty(title)) {
            Title.gameObject.SetActive(true);
            Title.text = title.ToUpper() ?? string.Empty;
        } else {
            Title.gameObject.SetActive(false);
        }
        Message.text = message == null ? string.Empty : message.Trim();


        // Every portrait element is hidden first, because pooled panels keep the state from their
        // previous message.
        PortraitLeftHolder.SetActive(false);
        PlayerPortrait.gameObject.SetActive(false);
        PortraitLeft.gameObject.SetActive(false);
        PortraitRightHolder.SetActive(false);

        var isPlayer = portrait != null && portrait == "player";
        if (isPlayer) {
            PortraitLeftHolder.SetActive(true);
            DialogueManager.Instance.UpdatePlayerPortrait();
            PlayerPortrait.gameObject.SetActive(true);
        } else {

            if (!string.IsNullOrEmpty(portrait)) {
                var dict = SBConfig.Instance.npcPortraitConfigs;
                var pc = dict.GetDefault(portrait);
                if (pc == null) {
                    pc = dict.GetDefault("unknown");
                }

                if (pc != null) {
                    var tex = Resources.Load<Sprite>("NPCPortraits/" + pc.image);
                    if (tex != null) {
                        if (pc.friendly) {
                            PortraitLeftHolder.SetActive(true);
                            PortraitLeft.sprite = tex;
                            PortraitLeft.gameObject.SetActive(true);
                        } else {
                            PortraitRightHolder.SetActive(true);
                            PortraitRight.sprite = tex;
                        }
                    }
                }
            }
        }

        // Panels with a right-side portrait use TintOther; all others, including ones without a
        // portrait, use TintPlayer.
        Background.color = HasRightPortrait() ? TintOther : TintPlayer;

        // get layout correct at least once so we can compute real height
        LayoutRebuilder.ForceRebuildLayoutImmediate(transform);



        canvasGroup.alpha = 1.0f;
        DoWhiteFlash();

        fadingOut = false;
        timeAlive = 0.0f;
    }

    public bool HasLeftPortrait() {
        return PortraitLeftHolder.activeSelf;
    }
    public bool HasRightPortrait() {
        return PortraitRightHolder.activeSelf;
    }

    public bool IsFadingOut() {
        return fadingOut;
    }

    private void DoWhiteFlash() {
        // The flash duration and curve are read from InventoryNotificationManager's settings, not
        // from DialogueManager's.
        var dm = InventoryNotificationManager.Instance;

        var c = WhiteFlash.color;
        c.a = 1.0f;
        WhiteFlash.color = c;

        DOTween.To(() => WhiteFlash.color.a, x => {
            var color = WhiteFlash.color;
            color.a = x;
            WhiteFlash.color = color;
        }, 0.0f, dm.WhiteFlashTime).SetId(transform).SetEase(dm.WhiteFlashCurve);
    }


    void Update() {



        if (fadingOut) {
            return;
        }
        var dm = DialogueManager.Instance;

        var isTop = this == dm.Top;

        var delta = Time.deltaTime;
        // Only the top panel is sped up, and only while IsSpeedupFullQueue holds. The long factor
        // applies once the backlog reaches dialogueQueueFullLengthLong; for example, a factor of 2
        // ends a 4 s lifetime after 2 s.
        if (isTop && dm.IsSpeedupFullQueue()) {
            // the pending queue if full, so we will speed the top one up a bit to give the player some space
            if (dm.CountPending >= SBConfig.Instance.GetGlobalConfig().dialogueQueueFullLengthLong) {
                delta *= SBConfig.Instance.GetGlobalConfig().dialogueQueueFullSpeedupFactorLong;
            } else {
                delta *= SBConfig.Instance.GetGlobalConfig().dialogueQueueFullSpeedupFactor;
            }
        }

        timeAlive += delta;
        if (timeAlive > lifetime) {
            // An expired panel that isn't top keeps waiting; it fades once earlier panels are
            // removed and it becomes top.
            if (isTop) {
                fadingOut = true;

                var height = transform.rect.height;

                // Drifts up by half its height while fading out, and both tweens share the same
                // duration and curve.
                transform.DOLocalMoveY(transform.localPosition.y + (height / 2.0f), dm.FadeOutTime).SetId(transform).SetEase(dm.FadeOutCurve);

                DOTween.To(() => canvasGroup.alpha, x => {
                    canvasGroup.alpha = x;
                }, 0.0f, dm.FadeOutTime).SetId(transform).SetEase(dm.FadeOutCurve).OnComplete(Done);
            }
        }
    }

    void Done() {
        DialogueManager.Instance.OnMessageDone(this);
    }




}
