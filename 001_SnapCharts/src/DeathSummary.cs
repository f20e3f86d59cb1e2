/*
 * Shows the death summary screen after the player is killed. Init builds a header with the
 * killer's name and a slowly spinning icon of the killer's unit, then starts AnimateLines, which
 * adds one stat line at a time from DeathStats with short pauses and a punch animation. The first
 * advance press during the animation only skips the remaining pauses. The next press closes the
 * menu and fires OnComplete once. m_shownAtTime both drives the icon spin and blocks presses for
 * half a second after the menu is shown and after the animation ends.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using DG.Tweening;
using PathologicalGames;
using VeldeNia.Common;

public class DeathSummary : UGUILeftMenuList {

    [HideInInspector]
    public bool menuShowing;
    public RectTransform LinePrefab;
    public RectTransform LineSpecialPrefab;
    public RectTransform PlaneHolder;
    public Text Description;
    public System.Action OnComplete;
    Transform IconTrf;

    [HideInInspector]
    public PlayerDeathStats DeathStats;
    [HideInInspector]
    public string PilotName;

    /// <summary>
    /// Time.time when the menu was shown, reset when the line animation finishes; read by Update
    /// for the spin angle and by OnButtonAdvance for the 0.5 s input lockout.
    /// </summary>
    float m_shownAtTime;
    float m_totalBarWidth;

    /// <summary>
    /// True while AnimateLines is still pausing between lines; clearing it makes every remaining
    /// wait and punch tween get skipped.
    /// </summary>
    bool playingAnimation;

    protected void Awake() {
        menuShowing = false;
    }


    public override void Init(UGUIGenericLeftMenu leftMenu) {
        base.Init(leftMenu);

        HideTitle();
        HideCancelButton();
        HideScrollbar();
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_continue");

        // The header is placed as the first sibling of the left menu so it sits above the stat
        // lines that InsertItemFromPrefab adds later.
        var questComplete = (Transform)Object.Instantiate(PoolManager.Pools["UI"].prefabs["DeathHeader"]);
        var questCompleteRect = questComplete.GetComponent<RectTransform>();
        questCompleteRect.SetParent(LeftMenu.transform, false);
        questComplete.SetAsFirstSibling();
        var tr = questComplete.FindDescendant("Description");
        tr.GetComponent<Text>().text = TextMachine.GetUI("death_title");
        PlaneHolder = questComplete.FindDescendant("IconHolder") as RectTransform;
        Description = questComplete.FindDescendant("DescriptionEnemy").GetComponent<Text>();

        LinePrefab = PoolManager.Pools["UI"].prefabs["DeathItem"] as RectTransform;
        LineSpecialPrefab = PoolManager.Pools["UI"].prefabs["DeathSpecial"] as RectTransform;

        // The killer icon is only built when a killer id is set and has a unit config, so IconTrf
        // stays null otherwise and Update and PutSelfAway skip it.
        if (!string.IsNullOrEmpty(GameClient.Instance.PlayerWasKilledBy)) {
            var killer = SBConfig.Instance.GetUnitConfig(GameClient.Instance.PlayerWasKilledBy);
            if (killer != null) {
                var deco = Decoration.GetPlaneOrDefaultDecoration(null, null, SBConfig.Instance);
                IconTrf = UGUIPlaneListItem.SetupPlaneIcon(PlaneHolder, killer.art, 0.5f, 2.5f, new Color(), deco, null);
            }
        }

        menuShowing = true;
        m_shownAtTime = Time.time;

        playingAnimation = true;

        Description.text = string.Empty;
        // Description starts empty and is filled by the coroutine after its first 0.3 s pause.
        StartCoroutine(AnimateLines());
    }

    protected override void Update() {
        base.Update();
        if (IconTrf != null) {
            // Tilts the icon 45 degrees, then spins it about its forward axis at 10 degrees per
            // second from a 135 degree start; for example, 3 s after showing, the spin angle is
            // 135 + 30 = 165.
            IconTrf.rotation = Quaternion.AngleAxis(-45f, Vector3.left) * Quaternion.AngleAxis(135f + (Time.time - m_shownAtTime) * 10, Vector3.forward);
        }
    }

    /// <summary>
    /// Clearing OnComplete after calling it keeps the callback from running twice if OnClick or
    /// OnButtonCancel run again.
    /// </summary>
    void OnClick() {
        PutSelfAway();
        if (OnComplete != null) {
            OnComplete();
            OnComplete = null;
        }
    }

    public override void OnButtonAdvance() {

        if (isBeingPutAway) {
            return;
        }
        // Ignores presses within 0.5 s of m_shownAtTime, so a press held over from gameplay, or a
        // skip press, doesn't also close the menu.
        if (Time.time - m_shownAtTime < 0.5f) {
            return;
        }
        // A press during the animation only clears the flag; the coroutine then adds all remaining
        // lines without waiting, and only a later press reaches OnClick.
        if (playingAnimation) {
            playingAnimation = false;
        } else {
            base.OnButtonAdvance();
            OnClick();
        }
    }

    public override void OnButtonCancel() {
        if (OnComplete != null) {
            OnComplete();
            OnComplete = null;
        }

        base.OnButtonCancel();
    }

    /// <summary>
    /// Each wait is guarded by playingAnimation, so after a skip the remaining lines are all added
    /// in the same frame. The rank-up line appears only when pilotLevelAfter exceeds
    /// pilotLevelBefore, and its pause is 1.5 times longer (0.45 s).
    /// </summary>
    private IEnumerator AnimateLines() {

        float delay = 0.3f;
        if (playingAnimation) {
            yield return new WaitForSeconds(delay);
        }
        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_continue");

        var killer = GameClient.Instance.PlayerWasKilledBy;
        if (Description != null) {
            Description.text = string.Format(TextMachine.GetUI("death_enemy_line"), !string.IsNullOrEmpty(killer) ? TextMachine.GetUnitName(killer) : TextMachine.GetUI("unknown"));
        }
        if (playingAnimation) {
            yield return new WaitForSeconds(delay);
        }

        AddLine(TextMachine.GetUI("death_crashed"), DeathStats.planeClassName);
        if (playingAnimation) {
            yield return new WaitForSeconds(delay);
        }

        AddLine(TextMachine.GetUI("death_plane_level"), DeathStats.planeLevel.ToString());
        if (playingAnimation) {
            yield return new WaitForSeconds(delay);
        }

        AddLine(TextMachine.GetUI("death_pilot_xp"), "+" + DeathStats.pilotXpDelta);
        if (playingAnimation) {
            yield return new WaitForSeconds(delay);
        }

        if (DeathStats.pilotLevelAfter > DeathStats.pilotLevelBefore) {
            AddLine(TextMachine.GetUI("death_rank_up"), string.Empty, true);
            if (playingAnimation) {
                yield return new WaitForSeconds(delay * 1.5f);
            }
        }

        AddLine(TextMachine.GetUI("death_rank"), TextMachine.GetPilotRank(DeathStats.pilotLevelAfter));
        if (playingAnimation) {
            yield return new WaitForSeconds(delay);
        }

        // if they skip the animation just go into showing the normal UI
        playingAnimation = false;
        // Restarts the 0.5 s input lockout from the end of the animation, so the press that
        // skipped it can't close the menu straight away.
        m_shownAtTime = Time.time;
    }

    /// <summary>
    /// Special lines use the special prefab and get only a label; normal lines also fill the child
    /// named "Value". Lines are punched only while the animation plays: special ones by 0.5 for 0.4
    /// s, normal ones by 0.3 for 0.25 s.
    /// </summary>
    public void AddLine(string label, string value, bool special = false) {

        RectTransform line;
        if (special) {
            line = InsertItemFromPrefab(LineSpecialPrefab);
        } else {
            line = InsertItemFromPrefab(LinePrefab);
        }


        var lblTrf = line.transform.Find("Description");
        var labelText = lblTrf.GetComponent<Text>();
        labelText.text = label;
        if (!special) {
            var valueMain = line.transform.Find("Value");
            var valueText = valueMain.GetComponent<Text>();
            valueText.text = value;
        }


        if (playingAnimation) {

            var s = special ? 0.5f : 0.3f;
            var d = special ? 0.4f : 0.25f;
            line.DOPunchScale((Vector2.one * s).XYZ(), d);
        }

    }

    /// <summary>
    /// The killer icon is torn down before the base class puts the menu away, and IconTrf is nulled
    /// so Update stops rotating it.
    /// </summary>
    protected override void PutSelfAway() {
        if (IconTrf != null) {
            UGUIPlaneListItem.TeardownPlaneIcon(IconTrf);
            IconTrf = null;
        }

        base.PutSelfAway();
    }
}
