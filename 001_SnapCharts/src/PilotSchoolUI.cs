/*
 * Drives a pilot skill-school screen with four parts: a rank and progress panel, a skill tree with
 * a rank timeline, a detail panel for the focused item, and a queue of pop-up notices. Init builds
 * everything from the local player record through Refresh. Later pilot changes come back through
 * OnSkillsUpdated, and each focus move redraws the detail panel through UpdateSelectedNode. Skill,
 * loadout and wipe requests are sent to the server and the screen waits for the update event
 * instead of changing local state. Intro, loadout and filter overlays each push their own focus
 * layer. Every spawned widget comes from the shared "UI" pool and is despawned by the matching
 * Reset method.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;
using PathologicalGames;
using VeldeNia.Common;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using System.Text;
using Copper;

public class PilotSchoolUI : ListFocusManager
{
    /// <summary>
    /// Shared "UI" spawn pool, looked up in Awake. Every Spawn here is paired with a Despawn in one
    /// of the Reset methods or in RemoveNotification.
    /// </summary>
    SpawnPool pool;

    [Header("Pilot Details")]
    [SerializeField] TMP_Text PilotDetails;
    [SerializeField] GameObject PilotProgressBase;
    [SerializeField] Image PilotProgressBar;
    [SerializeField] Image PilotProgressUnderBar;
    [SerializeField] TMP_Text PilotProgressLabel;

    [Header("Skill Tree")]
    [SerializeField] RectTransform RootNavItem;
    [SerializeField] RectTransform TreeNavItem;
    /// <summary>
    /// First skill node registered through AddTreeNode after Init clears it. UpdateSkillTree
    /// selects it when no valid restore index is given.
    /// </summary>
    RectTransform firstTreeNode = null;

    [SerializeField] RectTransform SkillTreeContainer;
    [SerializeField] RectTransform SkillCollectionPrefab;
    /// <summary>
    /// Every pooled object in the tree area, both skill collections and timeline nodes, so
    /// ResetTree can despawn them in one pass.
    /// </summary>
    List<RectTransform> treeItems;
    /// <summary>
    /// Collection components in display order. The timeline pass and OnSkillsUpdated both walk this
    /// list.
    /// </summary>
    List<PilotSkillCollectionUI> collections;

    [SerializeField] RectTransform TimelineContainer;
    [SerializeField] RectTransform TimelineNodePrefab;
    [SerializeField] RectTransform TimelineLineActive;
    [SerializeField] RectTransform TimelineLineInactive;

    [Header("Loadout Button")]
    [SerializeField] RectTransform LoadoutNavItem;
    [SerializeField] TMP_Text LoadoutButtonLabel;
    [SerializeField] Image LoadoutButtonHighlight;

    [Header("Filter Button")]
    [SerializeField] RectTransform FilterNavItem;
    [SerializeField] TMP_Text FilterButtonLabel;
    [SerializeField] Image FilterButtonHighlight;

    [Header("Loadout Wipe Button (main)")]
    [SerializeField] RectTransform LoadoutWipeNavItem;
    [SerializeField] TMP_Text LoadoutWipeButtonLabel;
    [SerializeField] Image LoadoutWipeButtonHighlight;
    
    [Header("Skill Group")]
    [SerializeField] TMP_Text SkillHeaderTitle;
    [SerializeField] RectTransform SkillHeaderRequirements;
    [SerializeField] RectTransform SkillRequirementPrefab;
    List<RectTransform> requirementItems;

    [SerializeField] RectTransform SkillInfoContainer;
    [SerializeField] RectTransform SkillInfoPrefab;
    List<RectTransform> skillItems;

    [Header("Notifications")]
    [SerializeField] RectTransform NotificationContainer;
    [SerializeField] RectTransform NotificationPrefab;
    List<RectTransform> notificationItems;
    /// <summary>
    /// Seconds handed to each notification widget in AddNotification.
    /// </summary>
    [SerializeField] float NotificationTimeout;
    /// <summary>
    /// Upper bound on notificationItems; any further messages wait in notificationQueue until
    /// RemoveNotification frees a slot.
    /// </summary>
    [SerializeField] int NotificationMaxVisible;
    /// <summary>
    /// Messages waiting for a visible slot. ResetNotifications replaces it with a new empty queue.
    /// </summary>
    Queue<string> notificationQueue;

    [Header("Controls")]
    [SerializeField] GameObject ActionButton;
    [SerializeField] GameObject AlternateButton;
    [SerializeField] GameObject CancelButton;
    [SerializeField] Text ActionButtonText;
    [SerializeField] Text AlternateButtonText;
    [SerializeField] Text CancelButtonText;

    [Header("Intro Overlay")]
    [SerializeField] ListFocusManager IntroOverlay;
    [SerializeField] CanvasGroup IntroOverlayGroup;
    [SerializeField] TMP_Text IntroChange;
    [SerializeField] TMP_Text IntroRank;
    [SerializeField] TMP_Text IntroNextRank;
    [SerializeField] CanvasGroup IntroProgressBarBase;
    [SerializeField] Image IntroProgressBar;
    [SerializeField] Image IntroProgressUnderBar;
    [SerializeField] CanvasGroup IntroContinue;
    [SerializeField] RectTransform IntroUnlockContainer;
    [SerializeField] RectTransform IntroUnlockPrefab;
    List<RectTransform> introUnlockItems;
    /// <summary>
    /// Running AnimateIntro enumerator, kept so ResetIntro can stop it before a new intro starts or
    /// on cleanup.
    /// </summary>
    IEnumerator introCoro = null;
    /// <summary>
    /// Set while the intro fade-out tween runs, so repeated button presses start only one fade.
    /// </summary>
    bool isHidingIntro = false;

    [Header("Loadout Overlay")]
    [SerializeField] GameObject LoadoutOverlay;
    [SerializeField] ListFocusManager LoadoutMenu;
    [SerializeField] RectTransform LoadoutButtonContainer;
    [SerializeField] RectTransform LoadoutButtonPrefab;
    List<RectTransform> loadoutButtonItems;
    [SerializeField] RectTransform LoadoutBuyButton;
    [SerializeField] RectTransform LoadoutWipeButton;
    [SerializeField] RectTransform LoadoutBackButton;
    [SerializeField] ScrollRect LoadoutScrollRect;
    /// <summary>
    /// First-press flag for the two-step slot purchase. The first choose on the buy button sets it
    /// and shows the confirm text, and the second choose buys.
    /// </summary>
    bool loadoutBuyStarted = false;

    [Header("Filter Overlay")]
    [SerializeField] GameObject FilterOverlay;
    [SerializeField] ListFocusManager FilterMenu;
    [SerializeField] RectTransform FilterButtonContainer;
    [SerializeField] RectTransform FilterButtonPrefab;
    List<RectTransform> filterButtonItems;
    [SerializeField] RectTransform FilterBackButton;

    Pilot pilot;
    XpTargetList pilotLevels;
    SkillTreeConfig skillTree;
    /// <summary>
    /// Result of the last run, if any. When set, the intro plays and the details panel shows its
    /// before/after XP and level instead of the pilot's live values.
    /// </summary>
    PlayerDeathStats? deathStats = null;
    /// <summary>
    /// Plane-class key used to filter the tree. Null and empty both mean no filter.
    /// </summary>
    string currentSkillFilter;
    /// <summary>
    /// Class configs listed in the open filter menu, in the same order as its buttons, so a menu
    /// index maps straight to a key.
    /// </summary>
    Dictionary<string, PlayerClassConfig> availableClassConfigs;

    [Header("Other")]
    public SpriteCatalog BadgeSpriteCatalog;

    /// <summary>
    /// Store id entered in Init and searched for the loadout-slot product when drawing and buying
    /// the buy button.
    /// </summary>
    string loadoutStoreId = "store_skill_loadouts";
    /// <summary>
    /// Meaning of the action button for the current focus, set by the Update* panel methods. The
    /// skill and nav handlers read it to decide whether to act.
    /// </summary>
    enum PilotSchoolPrimaryAction
    {
        New,
        Up,
        Switch,
        None,
        Loadouts,
        Filter,
        Wipe,
    }
    /// <summary>
    /// Meaning of the alternate button. Only skill groups the pilot has already learned set a value
    /// other than None.
    /// </summary>
    enum PilotSchoolSecondaryAction
    {
        Down,
        Remove,
        None,
        Clear,
    }
    ScrollRect scrollRect;
    /// <summary>
    /// Both actions start at None, so the buttons do nothing until a panel method has run for a
    /// focused item.
    /// </summary>
    PilotSchoolPrimaryAction primaryAction = PilotSchoolPrimaryAction.None;
    PilotSchoolSecondaryAction secondaryAction = PilotSchoolSecondaryAction.None;

    /// <summary>
    /// Sort record for a tree group. The sort uses relevantRank first and the group's position in
    /// the config as the tie-break.
    /// </summary>
    class GroupDisplayData
    {
        public string id;
        public SkillGroupConfig group;
        public int initialIndex;
        public int relevantRank;
    }

    /// <summary>
    /// Kinds of display-only groups built in Awake, which have no SkillGroupConfig of their own.
    /// </summary>
    public enum FauxSkillGroupType
    {
        RankBadge,
        ClassUnlock,
    }
    /// <summary>
    /// Display-only tree entry with its own requirement list. UpdateSkillGroup finds it by id when
    /// a node returns no real group.
    /// </summary>
    public class FauxSkillGroup
    {
        public FauxSkillGroupType type;
        public string id;
        public SkillGroupRequirementConfig[] requirements;
        public int relevantRank;
        public int idx;
        public string detail;

        /// <summary>
        /// Rank badges use the 1-based badge count (idx + 1) rather than the rank, and class
        /// unlocks show the class name stored in detail.
        /// </summary>
        public string Title
        {
            get
            {
                switch (type)
                {
                default:
                    return id;
                case FauxSkillGroupType.RankBadge:
                    return string.Format(TextMachine.GetUI("faux_group_rank_badge_title"), idx + 1);
                case FauxSkillGroupType.ClassUnlock:
                    return string.Format(TextMachine.GetUI("faux_group_class_unlock_title"), TextMachine.GetPlaneClassName(detail));
                }
            }
        }
    }
    /// <summary>
    /// Faux groups keyed by id ("__rank.badge.&lt;rank&gt;" or "__class.unlock.&lt;class&gt;").
    /// They are filled once in Awake and only read afterwards.
    /// </summary>
    Dictionary<string, FauxSkillGroup> fauxSkillGroups = new Dictionary<string, FauxSkillGroup>();

    // Skill points used per category, shown in the pilot panel
    Dictionary<SkillCategory, int> pointsInCategories = new Dictionary<SkillCategory, int>();

    /// <summary>
    /// Adds a zero entry for each SkillCategory value. It uses Add, so it must run only once
    /// (Awake). Later zeroing goes through ResetPointsInCategories.
    /// </summary>
    private void InitializePointsInCategories()
    {
        foreach (SkillCategory value in System.Enum.GetValues(typeof(SkillCategory)))
        {
            pointsInCategories.Add(value, 0);
        }
    }

    /// <summary>
    /// Sets every existing category back to 0 with the indexer. It relies on
    /// InitializePointsInCategories having created all keys first.
    /// </summary>
    private void ResetPointsInCategories()
    {
        foreach (SkillCategory value in System.Enum.GetValues(typeof(SkillCategory)))
        {
            pointsInCategories[value] = 0;
        }
    }
    
    /// <summary>
    /// Hooks input events, creates the item lists and builds the faux groups from config. It runs
    /// before Init, so none of this depends on the pilot.
    /// </summary>
    protected void Awake()
    {
        pool = PoolManager.Pools["UI"];
        OnClose += Cleanup;
        OnBack += OnButtonCancel;
        OnChoose += OnButtonAction;
        OnAlternate += OnButtonAlternative;
        treeItems = new List<RectTransform>();
        skillItems = new List<RectTransform>();
        notificationItems = new List<RectTransform>();
        collections = new List<PilotSkillCollectionUI>();
        requirementItems = new List<RectTransform>();
        introUnlockItems = new List<RectTransform>();
        loadoutButtonItems = new List<RectTransform>();
        filterButtonItems = new List<RectTransform>();
        deathStats = null;

        IntroOverlay.OnClose += OnIntroButton;
        IntroOverlay.OnBack += OnIntroButton;
        IntroOverlay.OnChoose += OnIntroButton;
        IntroOverlay.OnAlternate += OnIntroButton;
        introCoro = null;
        
        // Only the first rank of each run of identical badges gets a group, and empty entries are
        // skipped. For example, badges ["", "x", "x", "y"] give "__rank.badge.2" with idx 0 and
        // "__rank.badge.4" with idx 1.
        List<string> rankBadges = SBConfig.Instance.rankBadges;
        string lastBadge = string.Empty;
        int badgeNum = 0;
        for (int r = 0; r < rankBadges.Count; r++)
        {
            string badge = rankBadges[r];
            if (string.IsNullOrEmpty(badge))
                continue;
            if (badge == lastBadge)
                continue;
            // Rank numbers are 1-based, so list slot r stands for rank r + 1. That value becomes
            // both the minimum pilot level and the tree sort rank.
            int rankIdx = r + 1;
            var group = new FauxSkillGroup()
            {
                type = FauxSkillGroupType.RankBadge,
                id = string.Concat("__rank.badge.", rankIdx),
                requirements = new SkillGroupRequirementConfig[]
                {
                    new SkillGroupRequirementConfig()
                    {
                        pilotLevelAboveOrEq = rankIdx,
                    }
                },
                relevantRank = rankIdx,
                idx = badgeNum,
                detail = badge,
            };
            // Dictionary.Add throws on a duplicate key, but the lastBadge check and the rank in
            // the id keep badge ids unique.
            fauxSkillGroups.Add(group.id, group);
            lastBadge = badge;
            badgeNum++;
        }

        // Each class unlock becomes one faux group whose requirements are its ClassLevelGreater
        // conditions. The amount is cast to int as the class level.
        ClassUnlocks classUnlocks = SBConfig.Instance.GetClassUnlockConfig();
        foreach (var unlock in classUnlocks.unlocks)
        {
            var reqs = new List<SkillGroupRequirementConfig>();
            foreach (var condition in unlock.conditions)
            {
                switch (condition.type)
                {
                case UnlockConditionType.Always:
                    // Any other condition type is dropped too, since this switch has no case for
                    // it.
                    break; //skipping, there is no matching config
                case UnlockConditionType.ClassLevelGreater:
                    reqs.Add(new SkillGroupRequirementConfig()
                    {
                        classLevelReached = new SkillGroupClassLevelRequirement()
                        {
                            planeClass = condition.classname,
                            level = (int)condition.amount,
                        },
                    });
                    break;
                }
            }
            // All class-unlock groups share idx = badgeNum, the number of badge groups. Their sort
            // position comes from skillTreeRelevantRank.
            var group = new FauxSkillGroup()
            {
                type = FauxSkillGroupType.ClassUnlock,
                id = "__class.unlock." + unlock.classToUnlock,
                requirements = reqs.ToArray(),
                relevantRank = unlock.skillTreeRelevantRank,
                idx = badgeNum,
                detail = unlock.classToUnlock,
            };
            // Two unlocks for the same class would share an id, and Add would throw.
            fauxSkillGroups.Add(group.id, group);
        }

        // Add Points in category
        InitializePointsInCategories();
    }

    // Sum the points of the pilot's skills per category
    private void UpdatePointsInCategories()
    {
        ResetPointsInCategories();

        foreach (var idAndLevel in pilot.skills)
        {
            var skillConfig = SBConfig.Instance.GetSkillConfig(idAndLevel.Key);
            pointsInCategories[skillConfig.category] += idAndLevel.Value;
        }
    }

    /// <summary>
    /// Must be called after Awake. It wires the focus control groups, stores the run stats,
    /// rebuilds the panel and tree, then subscribes to GameClient skill events. Cleanup removes
    /// those subscriptions.
    /// </summary>
    public void Init(PlayerDeathStats? deathStats)
    {
        scrollRect = GetComponentInChildren<ScrollRect>();
        ControlGroup = GetComponent<UICoreControlGroup>();

        IntroOverlay.GetComponent<ListFocusManager>().ControlGroup = IntroOverlay.GetComponent<UICoreControlGroup>();

        LoadoutMenu.ControlGroup = LoadoutOverlay.GetComponent<UICoreControlGroup>();
        FilterMenu.ControlGroup = FilterOverlay.GetComponent<UICoreControlGroup>();

        this.deathStats = deathStats;

        skillTree = SBConfig.Instance.skillTreeConfig;

        firstTreeNode = null;
        ResetNotifications();
        currentSkillFilter = null;

        // -1 makes UpdateSkillTree pick the default selection (firstTreeNode, or index 1).
        Refresh(-1);
        RectTransform selItem = GetSelectedItem();
        if (selItem != null)
            UpdateSelectedNode(selItem.GetComponentInChildren<RectTransform>());
        // Later pilot changes arrive through these events instead of a full rebuild. They must be
        // unsubscribed in Cleanup, or the destroyed screen would keep receiving them.
        GameClient.Instance.OnPlayerSkillsUpdated += OnSkillsUpdated;
        GameClient.Instance.OnSkillChangeError += OnSkillChangeError;

        // Enters the loadout store on the server so UpdateLoadoutBuyButton can find its shelves.
        // Without a peer the buy button simply stays hidden.
        if (GameClient.Instance.LocalPeer != null)
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerEnterStore(loadoutStoreId));

        LoadoutOverlay.SetActive(false);
        FilterOverlay.SetActive(false);
    }

    /// <summary>
    /// Returns null when the id is not a faux group, which is how UpdateSkillGroup tells faux nodes
    /// from unknown ones.
    /// </summary>
    public FauxSkillGroup GetFauxSkillGroup(string id)
    {
        return fauxSkillGroups.GetDefault(id);
    }

    /// <summary>
    /// Shows the post-run overlay when deathStats is set, otherwise hides it. It relies on Refresh
    /// having set pilot and pilotLevels.
    /// </summary>
    public void InitIntro()
    {
        // Every intro tween uses IntroOverlay.transform as its id, so this single call stops any
        // animation left from an earlier intro.
        IntroOverlay.transform.DOKill(false);
        ResetIntro();
        if (!deathStats.HasValue)
        {
            IntroOverlayGroup.gameObject.SetActive(false);
            isHidingIntro = false;
            return;
        }
        IntroOverlayGroup.gameObject.SetActive(true);
        IntroOverlayGroup.alpha = 1.0f;
        isHidingIntro = false;
        // Pushes the overlay onto a new focus layer so input reaches OnIntroButton until
        // OnIntroDone puts it away.
        UICoreFocusManager.Instance.AddToNewLayerAndFocus(IntroOverlay.GetComponentInChildren<UICoreControlGroup>(), true);

        PlayerDeathStats stats = deathStats.Value;
        int pilotLevelAfter = stats.pilotLevelAfter;
        int pilotLevelBefore = stats.pilotLevelBefore;
        int pilotXpTotal = stats.pilotXpTotal;
        // The next-rank line shows the difference of these two values. For example, 1000 and 350
        // give 650, paired with rank pilotLevelAfter + 1.
        int pilotXpCurrentDenom = pilotLevels.XpSinceLevel(pilotXpTotal, pilotLevelAfter);
        int pilotXpNextLevelBegin = pilotLevels.XpFromLevelStartToFinish(pilotLevelAfter);
        IntroChange.text = string.Format(TextMachine.GetUI("pilot_school_intro_change"), stats.pilotXpDelta);
        
        // Unlock lines only appear after a level-up. They start with a points line for the levels
        // gained, for example 2 going to 5 reports 3.
        if (pilotLevelAfter > pilotLevelBefore)
        {
            IntroUnlockContainer.gameObject.SetActive(true);
            AddIntroUnlock(string.Format(TextMachine.GetUI("pilot_school_intro_unlock_points"), pilotLevelAfter - pilotLevelBefore));
            int groupUnlockCount = 0;
            foreach (SkillGroupConfig group in skillTree.groups)
            {
                if (pilot == null)
                    continue;
                if (!pilot.IsGroupUnlockedWithPilotLevelUp(group, pilotLevelBefore, pilotLevelAfter))
                    continue;
                // At most five group lines are listed. A sixth qualifying group adds the "more"
                // line instead and stops the scan.
                if (groupUnlockCount>= 5)
                {
                    AddIntroUnlock(TextMachine.GetUI("pilot_school_intro_unlock_more"));
                    break;
                }
                AddIntroUnlock(string.Format(TextMachine.GetUI("pilot_school_intro_unlock_group"), TextMachine.GetSkillGroupName(group.id)));
                ++groupUnlockCount;
            }
        }
        else
        {
            IntroUnlockContainer.gameObject.SetActive(false);
        }
        // At max rank there is no next rank, so the line is hidden, and AnimateIntro then leaves
        // it out of the reveal list.
        if (pilotLevels.IsMaxLevel(pilotLevelAfter))
        {
            IntroNextRank.gameObject.SetActive(false);
        }
        else
        {
            IntroNextRank.gameObject.SetActive(true);
            IntroNextRank.text = string.Format(TextMachine.GetUI("pilot_school_intro_rank_next"), pilotXpNextLevelBegin - pilotXpCurrentDenom, pilotLevelAfter + 1);
        }

        // The enumerator is kept in introCoro so ResetIntro can stop it.
        introCoro = AnimateIntro(stats);
        StartCoroutine(introCoro);
    }

    /// <summary>
    /// Shared handler for all four intro overlay events. It is ignored when the overlay is already
    /// hidden or fading, so only one fade-out starts.
    /// </summary>
    void OnIntroButton()
    {
        if (!IntroOverlayGroup.gameObject.activeSelf)
            return;
        if (isHidingIntro)
            return;
        isHidingIntro = true;
        // Tagged with the intro id, so a new InitIntro kills this fade and OnIntroDone is not
        // called.
        IntroOverlayGroup.DOFade(0.0f, 0.5f).SetId(IntroOverlay.transform).OnComplete(OnIntroDone);
    }

    /// <summary>
    /// Runs when the fade ends. It puts away the intro focus layer, clears the unlock lines and
    /// then may start the first-visit conversation.
    /// </summary>
    void OnIntroDone()
    {
        if (!IntroOverlayGroup.gameObject.activeSelf)
            return;
        IntroOverlay.GetComponentInChildren<UICoreControlGroup>().PutAway();
        IntroOverlayGroup.gameObject.SetActive(false);
        isHidingIntro = false;
        ResetIntro();
        ShowFirstIntro();
    }

    /// <summary>
    /// Reveals the intro in timed steps: the change and rank lines punch in 0.3 s apart, then the
    /// progress bar fades in and fills, then the unlock and next-rank lines appear, then the
    /// continue prompt. The top bar keeps the old fill and the under-bar animates to the new one.
    /// </summary>
    IEnumerator AnimateIntro(PlayerDeathStats stats)
    {
        List<RectTransform> items1 = new List<RectTransform>();
        items1.Add(IntroChange.transform as RectTransform);
        items1.Add(IntroRank.transform as RectTransform);

        List<RectTransform> items2 = new List<RectTransform>();
        items2.AddRange(introUnlockItems);
        if (IntroNextRank.gameObject.activeSelf)
            items2.Add(IntroNextRank.transform as RectTransform);
        
        // Everything starts at zero scale or alpha so each element can pop in on its turn.
        foreach (RectTransform item in items1)
        {
            item.localScale = Vector3.zero;
        }
        IntroProgressBarBase.alpha = 0.0f;
        foreach (RectTransform item in items2)
        {
            item.localScale = Vector3.zero;
        }
        IntroContinue.alpha = 0.0f;

        // Shows the starting rank first. The level-up branch steps it forward as the bar fills.
        SetIntroRank(stats.pilotLevelBefore);

        float delay = 0.3f;
        yield return new WaitForSeconds(delay);

        foreach (RectTransform item in items1)
        {
            item.localScale = Vector3.one;
            item.DOPunchScale((Vector2.one * 0.3f).XYZ(), 0.25f, 2, 0.0f).SetId(IntroOverlay.transform);
            yield return new WaitForSeconds(delay);
        }

        // A pilot already at max rank gets a full, static bar.
        if (pilotLevels.IsMaxLevel(stats.pilotLevelBefore))
        {
            IntroProgressBar.fillAmount = 1.0f;
            IntroProgressUnderBar.fillAmount = 1.0f;
            IntroProgressBarBase.DOFade(1.0f, delay).SetId(IntroOverlay.transform);
            yield return new WaitForSeconds(delay);
        }
        else
        {
            // The starting XP is rebuilt as total minus delta and floored at 0. For example, 1200
            // total with a 300 gain starts from 900.
            int rank0 = stats.pilotLevelBefore;
            int rank1 = stats.pilotLevelAfter;
            int xp1 = stats.pilotXpTotal;
            int xp0 = xp1 - stats.pilotXpDelta;
            if (xp0 < 0)
                xp0 = 0; //just in case
            // The starting fill uses the old rank's span. Both bars start at the same value, so
            // only the under-bar's later growth shows the gain.
            int denom0 = pilotLevels.XpFromLevelStartToFinish(rank0);
            IntroProgressBar.fillAmount = Mathf.Clamp((float)pilotLevels.XpSinceLevel(xp0, rank0) / (float)denom0, 0.0f, 1.0f);
            IntroProgressUnderBar.fillAmount = IntroProgressBar.fillAmount;
            IntroProgressBarBase.DOFade(1.0f, delay).SetId(IntroOverlay.transform);
            yield return new WaitForSeconds(delay);

            float fillTime = 0.25f;
            float fillDelay = 0.3f;
            // On a level-up the under-bar fills to 1 for the old rank, once more for each skipped
            // rank, then fills partly for the final rank. For example, rank 3 to 5 fills for 3,
            // then 4, then shows rank 5.
            if (rank1 > rank0)
            {
                IntroProgressUnderBar.DOFillAmount(1.0f, fillTime).SetId(IntroOverlay.transform);
                yield return new WaitForSeconds(fillDelay);
                // Covers only the ranks strictly between the old and new ranks. rank1 is handled
                // after the loop.
                for (int r=rank0+1; r<rank1; ++r)
                {
                    SetIntroRank(r);
                    IntroRank.transform.DOPunchScale((Vector2.one * 0.3f).XYZ(), fillTime, 2, 0.0f).SetId(IntroOverlay.transform);
                    IntroProgressBar.fillAmount = 0.0f;
                    IntroProgressUnderBar.fillAmount = 0.0f;
                    IntroProgressUnderBar.DOFillAmount(1.0f, fillTime).SetId(IntroOverlay.transform);
                    yield return new WaitForSeconds(fillDelay);
                }
                // A new max rank keeps the full bar, since there is no next span to divide by.
                SetIntroRank(rank1);
                IntroRank.transform.DOPunchScale((Vector2.one * 0.3f).XYZ(), fillTime, 2, 0.0f).SetId(IntroOverlay.transform);
                if (!pilotLevels.IsMaxLevel(rank1))
                {
                    IntroProgressBar.fillAmount = 0.0f;
                    IntroProgressUnderBar.fillAmount = 0.0f;
                    float tf = Mathf.Clamp((float)pilotLevels.XpSinceLevel(xp1, rank1) / (float)pilotLevels.XpFromLevelStartToFinish(rank1), 0.0f, 1.0f);
                    IntroProgressUnderBar.DOFillAmount(tf, fillTime).SetId(IntroOverlay.transform);
                }
                yield return new WaitForSeconds(fillDelay);
            }
            else if (xp0 != xp1)
            {
                float tf = Mathf.Clamp((float)pilotLevels.XpSinceLevel(xp1, rank1) / (float)denom0, 0.0f, 1.0f);
                IntroProgressUnderBar.DOFillAmount(tf, fillTime).SetId(IntroOverlay.transform);
                yield return new WaitForSeconds(fillDelay);
            }
        }

        // Unlock lines and the next-rank line appear only after the bar animation has finished.
        foreach (RectTransform item in items2)
        {
            item.localScale = Vector3.one;
            item.DOPunchScale((Vector2.one * 0.3f).XYZ(), 0.25f, 2, 0.0f).SetId(IntroOverlay.transform);
            yield return new WaitForSeconds(delay);
        }
        IntroContinue.DOFade(1.0f, delay).SetId(IntroOverlay.transform);
        yield return new WaitForSeconds(delay);
    }

    /// <summary>
    /// Starts the pilot-school conversation after the intro only when the run began at rank 1 or
    /// below.
    /// </summary>
    void ShowFirstIntro()
    {
        if (!deathStats.HasValue)
            return;
        int rankBefore = deathStats.Value.pilotLevelBefore;
        if (rankBefore <= 1)
        {
            GameClient.Instance.StartConversationWithClientTrigger("intro-pilot-school", true);
        }
    }

    /// <summary>
    /// Formats the numeric rank together with its rank name.
    /// </summary>
    void SetIntroRank(int rank)
    {
        IntroRank.text = string.Format(TextMachine.GetUI("pilot_school_intro_rank"), rank, TextMachine.GetPilotRank(rank));
    }

    /// <summary>
    /// Unlock lines are pooled and tracked in introUnlockItems so ResetIntro can return them.
    /// </summary>
    void AddIntroUnlock(string msg)
    {
        RectTransform item = pool.Spawn(IntroUnlockPrefab) as RectTransform;
        item.SetParent(IntroUnlockContainer, false);
        item.SetAsLastSibling();
        introUnlockItems.Add(item);
        TMP_Text label = item.GetComponent<TMP_Text>();
        label.text = msg;
    }

    /// <summary>
    /// Despawns unlock lines, kills their tweens and stops the intro coroutine. InitIntro,
    /// OnIntroDone and Cleanup call it.
    /// </summary>
    void ResetIntro()
    {
        foreach (var item in introUnlockItems)
        {
            item.SetParent(null, false);
            pool.Despawn(item);
            DOTween.Kill(item);
        }
        introUnlockItems.Clear();
        
        // Stopping the coroutine stops any further intro steps from running on items that have
        // just been despawned.
        if (introCoro != null)
            StopCoroutine(introCoro);
        introCoro = null;
    }

    /// <summary>
    /// Rebuilds while trying to keep the current selection. With no items, -1 asks for the default
    /// selection.
    /// </summary>
    public void Refresh()
    {
        int restoreIndex = (ItemCount <= 0 ? -1 : SelectedItemIndex);
        Refresh(restoreIndex);
    }

    /// <summary>
    /// Reloads the pilot and level table, then redraws the details and tree. If the player record
    /// has no pilot, the method returns with the old UI unchanged.
    /// </summary>
    void Refresh(int restoreIndex)
    {
        var rec = GameClient.Instance.GetLocalPlayerRecord();
        pilot = rec.GetPilot();
        if (pilot == null)
            return;
        pilotLevels = GameClient.Instance.pilotXpLevelTargets;

        UpdateDetails();
        UpdateSkillTree(restoreIndex);
    }

    /// <summary>
    /// Builds the rank text, point totals, per-category breakdown, progress bar, and the loadout
    /// and filter labels. Run stats, when present, replace the live level and XP.
    /// </summary>
    void UpdateDetails()
    {
        if (pilot == null)
            return;

        int pilotLevel = pilot.level;
        int pilotXpTotal = pilot.xp;
        // Run stats replace the live level and XP so the panel matches the intro.
        if (deathStats.HasValue)
        {
            PlayerDeathStats stats = deathStats.Value;
            pilotLevel = stats.pilotLevelAfter;
            pilotXpTotal = stats.pilotXpTotal;
        }
        // Same pair of values as the intro: XP into the current level and the length of that
        // level's span.
        int pilotXpCurrentDenom = pilotLevels.XpSinceLevel(pilotXpTotal, pilotLevel);
        int pilotXpNextLevelBegin = pilotLevels.XpFromLevelStartToFinish(pilotLevel);

        int skillPoints = pilot.skillPointsAvailable;

        StringBuilder sb = new StringBuilder();
        sb.Append(string.Format(TextMachine.GetUI("pilot_school_details_rank"), pilotLevel, TextMachine.GetPilotRank(pilotLevel)));
        sb.Append("\n");
        // Zero points use a separate string key so it can be styled differently.
        if (skillPoints != 0)
            sb.Append(string.Format(TextMachine.GetUI("pilot_school_details_points"), skillPoints));
        else
            sb.Append(string.Format(TextMachine.GetUI("pilot_school_details_points_zero"), skillPoints));

        // List out the points in each category
        UpdatePointsInCategories();

        sb.Append(TextMachine.GetUI("pilot_school_details_pts_in_cat_format_open"));

        // Only list categories with points
        foreach (KeyValuePair<SkillCategory, int> pointsInCategory in pointsInCategories)
        {
            // Only categories with a positive sum appear between the open and close strings.
            if (pointsInCategory.Value > 0)
            {
                sb.Append("\n");
                sb.Append(string.Format(TextMachine.GetUI("pilot_school_details_points_in_category"), pointsInCategory.Value, TextMachine.GetUI(TextMachine.GetSkillCategory(pointsInCategory.Key))));
            }
        }

        // Close off the points flyout
        sb.Append(TextMachine.GetUI("pilot_school_details_pts_in_cat_format_close"));

        PilotDetails.text = sb.ToString();

        // At max rank the bar and its label are hidden.
        if (pilotLevels.IsMaxLevel(pilotLevel))
        {
            PilotProgressBase.SetActive(false);
        }
        else
        {
            PilotProgressBase.SetActive(true);
            // The under-bar shows the new fill and the top bar the old one, so the gained XP shows
            // as the gap. For example, 600 of 1000 with a 200 gain gives 0.6 and 0.4.
            PilotProgressUnderBar.fillAmount = Mathf.Clamp((float)pilotXpCurrentDenom / (float)pilotXpNextLevelBegin, 0.0f, 1.0f);
            if (deathStats.HasValue)
            {
                PlayerDeathStats stats = deathStats.Value;
                // After a level-up this can go negative, and the clamp then shows an empty top
                // bar.
                int oldDenom = pilotXpCurrentDenom - stats.pilotXpDelta;
                PilotProgressBar.fillAmount = Mathf.Clamp((float)oldDenom / (float)pilotXpNextLevelBegin, 0.0f, 1.0f);
            }
            else
            {
                PilotProgressBar.fillAmount = PilotProgressUnderBar.fillAmount;
            }
            PilotProgressLabel.text = string.Format(TextMachine.GetUI("pilot_school_progress_label"), pilotXpNextLevelBegin - pilotXpCurrentDenom, pilotLevel + 1);
        }
        // Loadout indexes are 0-based but shown 1-based.
        LoadoutButtonLabel.text = string.Format(TextMachine.GetUI("pilot_school_loadout_label"), pilot.skillLoadoutIndex + 1);
        string filterStr = TextMachine.GetUI("pilot_school_filter_show_all");
        // A filter key that is not among the class configs falls back to "show all" in the label.
        if (!string.IsNullOrEmpty(currentSkillFilter) && SBConfig.Instance.GetPlayerClassConfigs().ContainsKey(currentSkillFilter))
        {
            filterStr = TextMachine.GetPlaneClassName(SBConfig.Instance.GetPlayerClassConfigs()[currentSkillFilter].id);
        }
        FilterButtonLabel.text = string.Format(TextMachine.GetUI("pilot_school_filter_label"), filterStr);
        LoadoutWipeButtonLabel.text = TextMachine.GetUI("pilot_school_loadout_wipe_current");
    }

    /// <summary>
    /// Clears the focus list and despawns all collections and timeline nodes. The fixed nav items
    /// are re-added by UpdateSkillTree.
    /// </summary>
    void ResetTree()
    {
        Clear(false);
        foreach (var item in treeItems)
        {
            item.SetParent(null, false);
            pool.Despawn(item);
        }
        treeItems.Clear();
        collections.Clear();
    }

    /// <summary>
    /// Rebuilds the tree: filters groups for the current class, sorts them by rank, packs them into
    /// collections, adds the three nav items, restores the selection, then lays out the rank
    /// timeline beside the collections.
    /// </summary>
    void UpdateSkillTree(int restoreIndex = -1)
    {
        ResetTree();
        if (pilot == null)
            return;

        List<string> validPlaneTags = new List<string>();

        // With a filter, the allowed item tags start from the class's own tags. They grow with any
        // canEquip tag granted by a skill whose conditions name this class.
        if (!string.IsNullOrEmpty(currentSkillFilter))
        {
            PlayerClassConfig classConfig = SBConfig.Instance.GetPlayerClassConfig(currentSkillFilter);
            validPlaneTags.AddRange(classConfig.allowedItemTags);

            // expand the list to see if skills from the class grant feats that allow equipping specific items
            for (int g = 0; g < skillTree.groups.Length; g++)
            {
                // This first pass only collects tags. Groups are not filtered until the next loop.
                SkillGroupConfig groupConfig = skillTree.groups[g];
                foreach (string skillId in groupConfig.skills)
                {
                    SkillConfig skill = SBConfig.Instance.GetSkillConfig(skillId);
                    if (skill.conditions == null || skill.passives == null)
                        continue;

                    // Only if the skill requires the plane to be flown
                    bool hasPlaneClassReq = false;
                    foreach(var cond in skill.conditions)
                    {
                        if (!string.IsNullOrEmpty(cond.planeClass) && cond.planeClass == currentSkillFilter)
                        {
                            hasPlaneClassReq = true;
                            break;
                        }
                    }
                    if (!hasPlaneClassReq)
                        continue;

                    // what can this skill equip?
                    foreach (SkillPassiveConfig passive in skill.passives)
                    {
                        if (passive.mods == null)
                            continue;
                        foreach(SkillModConfig mod in passive.mods)
                        {
                            if (!string.IsNullOrEmpty(mod.canEquip) && !validPlaneTags.Contains(mod.canEquip))
                                validPlaneTags.Add(mod.canEquip);
                        }
                    }
                }
            }
        }

        // A group is hidden under a filter if any of its skills has a condition for another plane
        // class, or an item tag outside validPlaneTags. Without a filter every group passes.
        List<GroupDisplayData> filteredGroups = new List<GroupDisplayData>();
        for (int g = 0; g < skillTree.groups.Length; g++)
        {
            SkillGroupConfig groupConfig = skillTree.groups[g];
            bool hasInvalidSkill = false;
            if (!string.IsNullOrEmpty(currentSkillFilter))
            {
                foreach (string skillId in groupConfig.skills)
                {
                    SkillConfig skill = SBConfig.Instance.GetSkillConfig(skillId);
                    if (skill.conditions != null)
                    {
                        foreach (var cond in skill.conditions)
                        {
                            // One mismatching condition is enough to hide the whole group.
                            if (!string.IsNullOrEmpty(cond.planeClass) && currentSkillFilter != cond.planeClass)
                            {
                                hasInvalidSkill = true;
                            }
                            if (!string.IsNullOrEmpty(cond.itemTag) && !validPlaneTags.Contains(cond.itemTag))
                            {
                                hasInvalidSkill = true;
                            }
                        }
                    }
                }
            }
            if (!hasInvalidSkill)
            {
                filteredGroups.Add(new GroupDisplayData()
                {
                    id = groupConfig.id,
                    group = groupConfig,
                    initialIndex = g,
                    relevantRank = groupConfig.GetRelevantRank(),
                });
            }
        }

        // Ascending by relevantRank with config order as the tie-break. The >= only runs when the
        // ranks differ, so it acts as >.
        filteredGroups.Sort(delegate (GroupDisplayData a, GroupDisplayData b) {
            if (a.relevantRank != b.relevantRank)
                return a.relevantRank >= b.relevantRank ? 1 : -1;
            return a.initialIndex.CompareTo(b.initialIndex);
        });
        
        // Groups are packed in sorted order into chunks of maxGroupsPerCollection. For example, 7
        // groups with a max of 3 give collections of 3, 3 and 1.
        List<string> collectionIds = new List<string>();
        foreach (var data in filteredGroups)
        {
            collectionIds.Add(data.id);
            if (collectionIds.Count >= skillTree.maxGroupsPerCollection)
            {
                collections.Add(AddSkillCollection(collectionIds));
                collectionIds.Clear();
            }
        }
        // Puts the leftover groups into one last, smaller collection.
        if (collectionIds.Count > 0)
        {
            collections.Add(AddSkillCollection(collectionIds));
            collectionIds.Clear();
        }

        // Nav items go after all tree nodes, so their control Index is set to their position in
        // the focus list.
        items.Add(LoadoutNavItem);
        LoadoutNavItem.GetComponentInChildren<UICoreControl>().Index = items.Count - 1;

        items.Add(FilterNavItem);
        FilterNavItem.GetComponentInChildren<UICoreControl>().Index = items.Count - 1;

        items.Add(LoadoutWipeNavItem);
        LoadoutWipeNavItem.GetComponentInChildren<UICoreControl>().Index = items.Count - 1;

        // An out-of-range index falls back to the first registered tree node. If none is found,
        // index 1 is used.
        if (restoreIndex < 0 || restoreIndex >= ItemCount)
        {
            restoreIndex = 1;
            for (int idx = 0; idx < ItemCount; ++idx)
            {
                if (firstTreeNode == GetItemAtIndex(idx))
                {
                    restoreIndex = idx;
                    break;
                }
            }
        }
        SelectItemAtIndex(restoreIndex);

        // The layout spacing is passed to SetSpacerForRankDiff so each collection gap can grow
        // with the rank difference.
        float spacing = SkillTreeContainer.GetComponent<HorizontalOrVerticalLayoutGroup>().spacing;

        // Add timeline of current ranks to the skill tree UI
        PilotTimelineNodeUI majorLast = null;
        // nodeLast is the previous major node, activeNodeLast the furthest node reached by
        // pilot.level, and lastCollection the collection before the current one.
        PilotTimelineNodeUI nodeLast = null;
        PilotTimelineNodeUI activeNodeLast = null;
        PilotSkillCollectionUI lastCollection = null;

        // Rank tracks the start rank of the previous collection. The first collection is forced to
        // start at rank 1.
        int rank = 1;
        foreach (var collection in collections)
        {
            // A collection is active when its start rank is at or below the pilot's level.
            int collectionRankStart = (majorLast == null ? rank : collection.GetRankStart());
            bool collectionActive = collectionRankStart <= pilot.level;

            var majorNode = AddTimelineNode(true, collectionActive, collection.transform as RectTransform);
            if (majorLast == null)
                majorLast = majorNode;
            if (nodeLast != null)
            {
                // Ranks between two collections get minor nodes spaced evenly along the link. For
                // example, from rank 1 to 4 there are 2 minor nodes, at 1/3 and 2/3.
                int minorCount = collectionRankStart - rank - 1;
                for (int minor = 0; minor < minorCount; ++minor)
                {
                    bool nodeActive = (rank + minor + 1) <= pilot.level;
                    // Minor node k sits (k + 1)/(count + 1) of the way from the previous major
                    // node to this one.
                    float followPercentage = (float)(minor + 1) / (float)(minorCount + 1);
                    var minorNode = AddTimelineNode(false, nodeActive, nodeLast.transform, majorNode.transform, followPercentage);
                    if (nodeActive)
                        activeNodeLast = minorNode;
                }
                // Widens the gap after the previous collection to match the number of skipped
                // ranks.
                lastCollection.SetSpacerForRankDiff(minorCount, spacing);
            }
            if (collectionActive)
                activeNodeLast = majorNode;

            lastCollection = collection;
            nodeLast = majorNode;
            rank = collectionRankStart;
        }
        {
            // The timeline runs to whichever is higher, the pilot's level or the last collection's
            // end rank.
            int totalLevel = pilot.level;
            if (totalLevel < lastCollection.GetRankEnd())
                totalLevel = lastCollection.GetRankEnd();
            // When that end lies past the last start rank, an extra collection with no group ids
            // is added as a final major node. It is active only when pilot.level reaches
            // totalLevel.
            if (rank < totalLevel)
            {
                // collectionIds is empty at this point, so this collection holds no groups.
                var collection = AddSkillCollection(collectionIds);
                collections.Add(collection);
                bool collectionActive = totalLevel <= pilot.level;

                var majorNode = AddTimelineNode(true, collectionActive, collection.transform as RectTransform);
                int minorCount = totalLevel - rank - 1;
                for (int minor = 0; minor < minorCount; ++minor)
                {
                    bool nodeActive = (rank + minor + 1) <= pilot.level;
                    float followPercentage = (float)(minor + 1) / (float)(minorCount + 1);
                    var minorNode = AddTimelineNode(false, nodeActive, nodeLast.transform, majorNode.transform, followPercentage);
                    if (nodeActive)
                        activeNodeLast = minorNode;
                }
                if (collectionActive)
                    activeNodeLast = majorNode;
                lastCollection.SetSpacerForRankDiff(minorCount, spacing);

                nodeLast = majorNode;
            }

            // If no node is active, the active line is anchored at the first major node.
            if (activeNodeLast == null)
                activeNodeLast = majorLast;
            // The inactive line spans from the last node to the first, and the active line from
            // the last reached node to the first.
            nodeLast.AddLineUpdate(TimelineLineInactive, majorLast.transform);
            activeNodeLast.AddLineUpdate(TimelineLineActive, majorLast.transform);
        }
    }

    /// <summary>
    /// Spawns a collection and passes it this screen and its group ids. The collection's own Init
    /// builds its nodes.
    /// </summary>
    PilotSkillCollectionUI AddSkillCollection(List<string> groupIds)
    {
        RectTransform item = pool.Spawn(SkillCollectionPrefab) as RectTransform;
        item.SetParent(SkillTreeContainer, false);
        item.SetAsLastSibling();
        treeItems.Add(item);
        PilotSkillCollectionUI ui = item.GetComponent<PilotSkillCollectionUI>();
        ui.Init(this, groupIds);
        return ui;
    }

    /// <summary>
    /// Spawns a timeline node. Minor nodes get two transforms and a fraction; major nodes follow a
    /// single collection transform.
    /// </summary>
    PilotTimelineNodeUI AddTimelineNode(bool majorNode, bool active, RectTransform followTransform, RectTransform followTransformSecondary = null, float followPercentage = 0.0f)
    {
        RectTransform item = pool.Spawn(TimelineNodePrefab) as RectTransform;
        item.SetParent(TimelineContainer, false);
        item.SetAsLastSibling();
        treeItems.Add(item);
        PilotTimelineNodeUI ui = item.GetComponent<PilotTimelineNodeUI>();
        ui.Init(majorNode, active, followTransform, followTransformSecondary, followPercentage);
        return ui;
    }

    /// <summary>
    /// Despawns the detail panel's skill rows and requirement lines. Every panel method calls it
    /// before drawing.
    /// </summary>
    void ResetGroup()
    {
        foreach (var item in skillItems)
        {
            item.SetParent(null, false);
            pool.Despawn(item);
        }
        skillItems.Clear();
        foreach (var item in requirementItems)
        {
            item.SetParent(null, false);
            pool.Despawn(item);
        }
        requirementItems.Clear();
    }

    /// <summary>
    /// Fills the detail panel for a tree node and picks the button actions. Faux groups show one
    /// row and no buttons. Real groups show every skill in the group plus the cost of the action.
    /// </summary>
    void UpdateSkillGroup(PilotSkillNodeUI node)
    {
        ResetGroup();
        if (node == null)
            return;

        if (pilot == null)
            return;
        PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
        if (playerRecord == null)
            return;
        PlayerData playerData = playerRecord.playerData;
        if (playerData == null)
            return;

        // A null group marks a faux node. Its id is used to find the FauxSkillGroup.
        SkillGroupConfig group = node.GetSkillGroup();
        if (group == null)
        {
            //Fake group, e.g. the "rank badge" and "class unlock" skill groups.
            var fauxGroup = GetFauxSkillGroup(node.GetId());
            if (fauxGroup != null)
            {
                SkillHeaderTitle.text = fauxGroup.Title;

                // When requirements are not met, the single row is shown in its locked state.
                bool noPoints = !pilot.CheckGroupRequirementMatch(playerData, fauxGroup.requirements, false);
                UpdateSkillGroupRequirements(playerData, fauxGroup.requirements);

                RectTransform skillItem = pool.Spawn(SkillInfoPrefab) as RectTransform;
                skillItem.SetParent(SkillInfoContainer, false);
                skillItem.SetAsLastSibling();
                skillItems.Add(skillItem);
                PilotSkillInfoUI skillInfo = skillItem.GetComponent<PilotSkillInfoUI>();
                skillInfo.Init(this, fauxGroup.id, 0, true, noPoints, noPoints);

                primaryAction = PilotSchoolPrimaryAction.None;
                secondaryAction = PilotSchoolSecondaryAction.None;
                ActionButton.SetActive(false);
                AlternateButton.SetActive(false);
            }
            return;
        }

        SkillConfig skill = node.GetSkill();
        if (skill == null)
            return;

        SkillHeaderTitle.text = TextMachine.GetSkillGroupName(group.id);

        // The requirement result disables learning in each row, but the buttons are still set up.
        // Whether a change is allowed is checked again on press.
        bool pilotIsTooLowLevel = !pilot.CheckGroupRequirementMatch(playerData, group.requirements, false);
        UpdateSkillGroupRequirements(playerData, group.requirements);

        // The group counts as new when the pilot has none of its skills. activeSelected is true
        // when the focused skill is the one the pilot has.
        bool groupIsNew = true;
        bool activeSelected = false;
        string activeId = null;
        foreach (string id in group.skills)
        {
            if (pilot.skills.ContainsKey(id))
            {
                groupIsNew = false;
                activeSelected = (skill.id == id);
                activeId = id;
            }
        }
        // Each row gets the skill's current level, or 0 if not learned, and a flag for whether it
        // is the focused skill.
        foreach (string id in group.skills)
        {
            int nextLevel = pilot.skills.GetDefault(id, 0);

            RectTransform skillItem = pool.Spawn(SkillInfoPrefab) as RectTransform;
            skillItem.SetParent(SkillInfoContainer, false);
            skillItem.SetAsLastSibling();
            skillItems.Add(skillItem);
            PilotSkillInfoUI skillInfo = skillItem.GetComponent<PilotSkillInfoUI>();
            skillInfo.Init(this, id, nextLevel, (skill.id == id), groupIsNew, pilotIsTooLowLevel);
        }

        // Costs are negated for display, so a cost of 2 shows as "-2". The "+0;-0" format always
        // shows a sign, and zero shows as "+0".
        if (groupIsNew)
        {
            primaryAction = PilotSchoolPrimaryAction.New;
            ActionButtonText.text = string.Format(TextMachine.GetUI("pilot_school_action_new"), (-skill.cost).ToString("+0;-0"));
            secondaryAction = PilotSchoolSecondaryAction.None;
        }
        else if (activeSelected)
        {
            // No Up at max level. Down is offered from level 2, and at level 1 Remove refunds the
            // base cost.
            int nextLevel = pilot.skills.GetDefault(skill.id, 0);
            if (nextLevel >= skill.maxLevel)
            {
                primaryAction = PilotSchoolPrimaryAction.None;
            }
            else
            {
                primaryAction = PilotSchoolPrimaryAction.Up;
                ActionButtonText.text = string.Format(TextMachine.GetUI("pilot_school_action_up"), (-skill.GetCostPerLevel()).ToString("+0;-0"));
            }
            // The Down label shows the per-level cost as a positive refund.
            if (nextLevel >= 2)
            {
                secondaryAction = PilotSchoolSecondaryAction.Down;
                AlternateButtonText.text = string.Format(TextMachine.GetUI("pilot_school_action_down"), skill.GetCostPerLevel().ToString("+0;-0"));
            }
            else
            {
                secondaryAction = PilotSchoolSecondaryAction.Remove;
                AlternateButtonText.text = string.Format(TextMachine.GetUI("pilot_school_action_remove"), skill.cost.ToString("+0;-0"));
            }
        }
        else
        {
            // Switching refunds the owned skill's total cost and charges the new base cost. For
            // example, a cost 2 skill at level 3 with 1 per level refunds 4, so switching to a
            // cost 3 skill shows "+1".
            primaryAction = PilotSchoolPrimaryAction.Switch;
            SkillConfig activeSkill = SBConfig.Instance.GetSkillConfig(activeId);
            int activeNextLevel = pilot.skills.GetDefault(activeId, 0);
            // Total spent is the base cost plus the per-level cost for each level above 1.
            int switchCost = activeSkill.cost + activeSkill.GetCostPerLevel() * (activeNextLevel - 1);
            switchCost -= skill.cost;
            if (switchCost != 0)
                ActionButtonText.text = string.Format(TextMachine.GetUI("pilot_school_action_switch"), switchCost.ToString("+0;-0"));
            else
                ActionButtonText.text = TextMachine.GetUI("pilot_school_action_switch_free");
            secondaryAction = PilotSchoolSecondaryAction.None;
        }
        ActionButton.SetActive(primaryAction != PilotSchoolPrimaryAction.None);
        AlternateButton.SetActive(secondaryAction != PilotSchoolSecondaryAction.None);
    }

    /// <summary>
    /// Shows one line per requirement from ToPrettyString. Each line carries its own met flag plus
    /// whether the whole set failed. The section is hidden when there are no requirements or no
    /// lines.
    /// </summary>
    void UpdateSkillGroupRequirements(PlayerData playerData, SkillGroupRequirementConfig[] requirements)
    {
        if (requirements == null || requirements.Length <= 0)
        {
            SkillHeaderRequirements.gameObject.SetActive(false);
            return;
        }

        List<KeyValuePair<string, bool>> lines = new List<KeyValuePair<string, bool>>();
        // ToPrettyString fills lines, and its result is the overall pass that marks every line
        // when the set fails.
        bool pass = SkillGroupRequirementConfig.ToPrettyString(playerData, requirements, ref lines);
        if(lines.Count > 0)
        {
            SkillHeaderRequirements.gameObject.SetActive(true);
            foreach (KeyValuePair<string, bool> line in lines)
            {
                RectTransform reqItem = pool.Spawn(SkillRequirementPrefab) as RectTransform;
                reqItem.SetParent(SkillHeaderRequirements, false);
                reqItem.SetAsLastSibling();
                requirementItems.Add(reqItem);
                PilotSkillRequirementUI reqInfo = reqItem.GetComponent<PilotSkillRequirementUI>();
                reqInfo.Init(line.Key, line.Value, !pass);
            }
        }
        else
        {
            SkillHeaderRequirements.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Detail panel for the wipe nav item: a warning line without a check mark and a Wipe action.
    /// </summary>
    void UpdateLoadoutWipeWarning()
    {
        ResetGroup();

        SkillHeaderTitle.text = TextMachine.GetUI("pilot_school_loadout_wipe_heading");
        SkillHeaderRequirements.gameObject.SetActive(true);

        RectTransform reqItem = pool.Spawn(SkillRequirementPrefab) as RectTransform;
        reqItem.SetParent(SkillHeaderRequirements, false);
        reqItem.SetAsLastSibling();
        requirementItems.Add(reqItem);
        PilotSkillRequirementUI reqInfo = reqItem.GetComponent<PilotSkillRequirementUI>();
        reqInfo.Init(TextMachine.GetUI("pilot_school_loadout_wipe_description"), false);
        reqInfo.CheckMarkVisible = false;

        primaryAction = PilotSchoolPrimaryAction.Wipe;
        ActionButtonText.text = TextMachine.GetUI("pilot_school_loadout_wipe_heading");
        secondaryAction = PilotSchoolSecondaryAction.None;

        ActionButton.SetActive(primaryAction != PilotSchoolPrimaryAction.None);
        AlternateButton.SetActive(secondaryAction != PilotSchoolSecondaryAction.None);
    }

    /// <summary>
    /// Detail panel for the filter nav item: heading only, with a Filter action.
    /// </summary>
    void UpdateSkillFilters()
    {
        ResetGroup();

        SkillHeaderTitle.text = TextMachine.GetUI("pilot_school_filter_heading");
        SkillHeaderRequirements.gameObject.SetActive(false);

        primaryAction = PilotSchoolPrimaryAction.Filter;
        ActionButtonText.text = TextMachine.GetUI("pilot_school_action_filter");
        secondaryAction = PilotSchoolSecondaryAction.None;

        ActionButton.SetActive(primaryAction != PilotSchoolPrimaryAction.None);
        AlternateButton.SetActive(secondaryAction != PilotSchoolSecondaryAction.None);
    }

    /// <summary>
    /// Detail panel for the loadout nav item: the current slot number out of the slot count, plus
    /// the loadout's skills.
    /// </summary>
    void UpdateSkillGroupLoadouts()
    {
        ResetGroup();
        if (pilot == null)
            return;

        PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
        if (playerRecord == null)
            return;
        PlayerData playerData = playerRecord.playerData;
        if (playerData == null)
            return;

        SkillHeaderTitle.text = string.Format(TextMachine.GetUI("pilot_school_loadout_header"), pilot.skillLoadoutIndex + 1, playerData.numSkillLoadoutSlots);
        // Sorted by skill id so the list order stays the same between redraws.
        List<string> skillIds = new List<string>(pilot.skills.Keys);
        skillIds.Sort();
        if (skillIds.Count > 0)
        {
            StringBuilder detailSb = new StringBuilder();
            detailSb.Append(TextMachine.GetUI("pilot_school_loadout_skills"));
            foreach (string id in skillIds)
            {
                SkillConfig skill = SBConfig.Instance.GetSkillConfig(id);
                int level = pilot.skills[id];
                detailSb.AppendFormat("<size=80%>- {0}</size>\n", skill.GetTitle(level));
            }

            SkillHeaderRequirements.gameObject.SetActive(true);
            RectTransform reqItem = pool.Spawn(SkillRequirementPrefab) as RectTransform;
            reqItem.SetParent(SkillHeaderRequirements, false);
            reqItem.SetAsLastSibling();
            requirementItems.Add(reqItem);
            PilotSkillRequirementUI reqInfo = reqItem.GetComponent<PilotSkillRequirementUI>();
            // TrimEnd removes the newline left after the last skill line.
            reqInfo.Init(detailSb.ToString().TrimEnd(), false, true);
        }
        else
        {
            SkillHeaderRequirements.gameObject.SetActive(false);
        }

        primaryAction = PilotSchoolPrimaryAction.Loadouts;
        ActionButtonText.text = TextMachine.GetUI("pilot_school_action_loadouts");
        secondaryAction = PilotSchoolSecondaryAction.None;

        ActionButton.SetActive(primaryAction != PilotSchoolPrimaryAction.None);
        AlternateButton.SetActive(secondaryAction != PilotSchoolSecondaryAction.None);
    }

    /// <summary>
    /// Event handler for pilot skill changes. It redraws the details and collection states without
    /// rebuilding the tree, then redraws the panel for the focused item so costs and actions stay
    /// current.
    /// </summary>
    void OnSkillsUpdated()
    {
        if (pilot == null)
            return;

        UpdateDetails();

        foreach (var collection in collections)
        {
            collection.UpdateState();
        }

        RectTransform selItem = GetSelectedItem();
        if (selItem == null)
            return;

        UpdateSelectedNode(selItem.GetComponentInChildren<RectTransform>());
    }

    /// <summary>
    /// Despawns visible notices, kills their tweens and replaces the queue. Init calls it before
    /// anything is queued.
    /// </summary>
    void ResetNotifications()
    {
        foreach (var item in notificationItems)
        {
            item.SetParent(null, false);
            pool.Despawn(item);
            DOTween.Kill(item);
        }
        notificationItems.Clear();
        // Creating a new queue drops any waiting messages.
        notificationQueue = new Queue<string>();
    }
    public void NotifyRespec()
    {
        QueueNotification(TextMachine.GetUI("pilot_school_notify_respec"));
    }

    /// <summary>
    /// Picks a message by level change: 0 to positive is "new", positive to 0 is "remove",
    /// otherwise up or down. Equal levels take the down branch. The delta is signed, so 2 to 3
    /// shows "+1".
    /// </summary>
    public void Notify(string skillId, int newLevel, int prevLevel)
    {
        SkillConfig skill = SBConfig.Instance.GetSkillConfig(skillId);
        // The title uses the level that exists: the new level for a gain, the previous one for a
        // removal.
        if (newLevel > 0 && prevLevel == 0)
        {
            QueueNotification(string.Format(TextMachine.GetUI("pilot_school_notify_new"), skill.GetTitle(newLevel)));
        }
        else if (newLevel == 0 && prevLevel > 0)
        {
            QueueNotification(string.Format(TextMachine.GetUI("pilot_school_notify_remove"), skill.GetTitle(prevLevel)));
        }
        else if (newLevel > prevLevel)
        {
            QueueNotification(string.Format(TextMachine.GetUI("pilot_school_notify_up"), skill.GetName(), newLevel, (newLevel - prevLevel).ToString("+0;-0")));
        }
        else
        {
            QueueNotification(string.Format(TextMachine.GetUI("pilot_school_notify_down"), skill.GetName(), newLevel, (newLevel - prevLevel).ToString("+0;-0")));
        }
    }

    public void NotifyLoadoutChange(int newLoadoutIndex)
    {
        QueueNotification(string.Format(TextMachine.GetUI("pilot_school_notify_loadout"), newLoadoutIndex + 1));
    }

    void OnSkillChangeError(string id)
    {
        QueueNotification(string.Format(TextMachine.GetUI("pilot_school_notify_error_generic"), TextMachine.GetSkillName(id)));
    }

    /// <summary>
    /// Every message goes through the queue so the visible limit holds.
    /// </summary>
    void QueueNotification(string msg)
    {
        notificationQueue.Enqueue(msg);
        CheckNotificationQueue();
    }

    /// <summary>
    /// Moves messages from the queue to the screen until NotificationMaxVisible is reached.
    /// RemoveNotification calls it again to fill freed slots.
    /// </summary>
    void CheckNotificationQueue()
    {
        while (notificationQueue.Count > 0)
        {
            // A max of 0 or less leaves every message queued.
            if (notificationItems.Count >= NotificationMaxVisible)
                break;
            string str = notificationQueue.Dequeue();
            AddNotification(str);
        }
    }

    /// <summary>
    /// True only when the visible list is full and this notice is the oldest (index 0), so it is
    /// the one that must leave before queued messages can show.
    /// </summary>
    public bool IsNotificationStallingQueue(PilotSchoolNotificationUI notify)
    {
        return (notificationItems.Count >= NotificationMaxVisible && notificationItems[0] == notify.transform);
    }

    /// <summary>
    /// Spawns a notice and registers it before Init, which receives this screen, the text and the
    /// timeout.
    /// </summary>
    void AddNotification(string msg)
    {
        RectTransform item = pool.Spawn(NotificationPrefab) as RectTransform;
        item.SetParent(NotificationContainer, false);
        item.SetAsLastSibling();
        notificationItems.Add(item);
        PilotSchoolNotificationUI ui = item.GetComponent<PilotSchoolNotificationUI>();
        ui.Init(this, msg, NotificationTimeout);
    }

    /// <summary>
    /// Returns a notice to the pool, kills its tweens, drops it from the visible list and lets the
    /// next queued message in. Called with a notice on this screen.
    /// </summary>
    public void RemoveNotification(PilotSchoolNotificationUI notification)
    {
        var t = notification.transform;
        t.SetParent(null, false);
        pool.Despawn(t);
        DOTween.Kill(t);
        notificationItems.Remove(t);
        CheckNotificationQueue();
    }

    /// <summary>
    /// Index overload for menu events. The selected index is ignored, since the handler reads the
    /// current selection itself.
    /// </summary>
    public void OnButtonAction(int selectedIndex)
    {
        OnButtonAction();
    }

    /// <summary>
    /// Returns null for nav items and other non-skill entries, which is how callers recognise them.
    /// </summary>
    public SkillConfig GetSelectedSkill()
    {
        RectTransform selItem = GetSelectedItem();
        if (selItem == null)
            return null;
        PilotSkillNodeUI nodeUI = selItem.GetComponent<PilotSkillNodeUI>();
        if (nodeUI == null)
            return null;

        return nodeUI.GetSkill();
    }

    /// <summary>
    /// Primary button. On a nav item it opens the loadout or filter menu. On a skill it checks the
    /// change locally and asks the server for current level + 1; the pilot itself is only updated
    /// by the later event.
    /// </summary>
    public void OnButtonAction()
    {
        if (pilot == null)
            return;

        // Check for nav item too
        SkillConfig skill = GetSelectedSkill();
        // Non-skill selections get no skill request, whatever their action.
        if (skill == null)
        {
            RectTransform selItem = GetSelectedItem();
            if (selItem == LoadoutNavItem)
            {
                OnLoadoutButton();
            }
            if (selItem == FilterNavItem)
            {
                OnFilterButton();
            }
            return;
        }

        // New, Up and Switch all ask for level + 1. For Switch the chosen skill is not learned, so
        // level 1 is requested.
        int currentLevel = pilot.skills.GetDefault(skill.id, 0);
        int nextLevel = currentLevel + 1;
        // A local error is shown as a notice and nothing is sent.
        string error = pilot.GetSkillChangeError(skill.id, nextLevel);
        if (!string.IsNullOrEmpty(error))
        {
            QueueNotification(error);
            return;
        }

        // Checked after the error check, so errors still show on a maxed skill.
        if (primaryAction == PilotSchoolPrimaryAction.None)
            return;

        // Client fixed time and server game time are sent with the request. Without a peer nothing
        // is sent but the sound still plays.
        if (GameClient.Instance.LocalPeer != null)
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestSkillChange(skill.id, nextLevel, Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime()));
        PlayActivateSound();
    }

    /// <summary>
    /// Direct wipe command: moves focus to the wipe nav item and requests a wipe of the current
    /// loadout. It does nothing while either overlay is open.
    /// </summary>
    public void OnLoadoutWipeButton()
    {
        // Ignored while a menu overlay owns input.
        if (LoadoutOverlay.activeSelf || FilterOverlay.activeSelf)
            return;

        // Set selection to Loadout Wipe
        RectTransform selItem = GetSelectedItem();
        if (selItem != LoadoutWipeNavItem)
        {
            for (int idx = 0; idx < ItemCount; ++idx)
            {
                if (GetItemAtIndex(idx) == LoadoutWipeNavItem)
                {
                    SelectItemAtIndex(idx);
                    break;
                }
            }
        }

        // The server receives the current loadout index. The result arrives through the
        // skills-updated event.
        RequestLoadoutWipe();
        PlayActivateSound();
    }

    /// <summary>
    /// Opens the loadout menu after moving focus to the loadout nav item, so the main screen shows
    /// the loadout panel behind the overlay.
    /// </summary>
    public void OnLoadoutButton()
    {
        if (LoadoutOverlay.activeSelf)
            return;

        // Set selection to Loadouts
        RectTransform selItem = GetSelectedItem();
        if (selItem != LoadoutNavItem)
        {
            for (int idx = 0; idx < ItemCount; ++idx)
            {
                if (GetItemAtIndex(idx) == LoadoutNavItem)
                {
                    SelectItemAtIndex(idx);
                    break;
                }
            }
        }

        OpenLoadoutMenu();
        PlayActivateSound();
    }

    /// <summary>
    /// Despawns slot buttons. The buy, wipe and back buttons are fixed scene items and are not
    /// pooled.
    /// </summary>
    void ResetLoadoutMenu()
    {
        foreach (var item in loadoutButtonItems)
        {
            item.SetParent(null, false);
            pool.Despawn(item);
        }
        loadoutButtonItems.Clear();
    }

    /// <summary>
    /// Opens the loadout overlay on its own focus layer. It subscribes handlers that
    /// CloseLoadoutMenu removes, so each open must be matched by a close or handlers would run
    /// twice. Then it builds slot buttons followed by buy, wipe and back.
    /// </summary>
    void OpenLoadoutMenu()
    {
        if (pilot == null)
            return;
        LoadoutOverlay.SetActive(true);
        UICoreFocusManager.Instance.AddToNewLayerAndFocus(LoadoutMenu.GetComponentInChildren<UICoreControlGroup>(), true);
        // Subscribed on every open and removed in CloseLoadoutMenu, so each open must be matched
        // by a close.
        LoadoutMenu.OnClose += CloseLoadoutMenu;
        LoadoutMenu.OnBack += CloseLoadoutMenu;
        LoadoutMenu.OnChoose += ChooseLoadoutMenu;
        LoadoutMenu.OnItemClick += HandleLoadoutMenuClick;
        LoadoutMenu.OnSelect += SelectLoadoutMenu;
        PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
        PlayerData playerData = playerRecord.playerData;
        ResetLoadoutMenu();
        LoadoutMenu.Clear(false);
        // One button per owned slot. Menu index l is the loadout index, which ChooseLoadoutMenu
        // relies on.
        for (int l = 0; l < playerData.GetNumSkillLoadoutSlots(); ++l)
        {
            RectTransform item = pool.Spawn(LoadoutButtonPrefab) as RectTransform;
            item.SetParent(LoadoutButtonContainer, false);
            item.SetAsLastSibling();
            loadoutButtonItems.Add(item);
            LoadoutMenu.AddItem(item);

            // Slots with no saved loadout are shown as empty: 0 skills and the points of an empty
            // dictionary.
            var loadout = l >= pilot.skillLoadouts.Count ? new Dictionary<string, int>() : pilot.skillLoadouts[l];
            int points = Pilot.GetSkillPointsUsed(loadout);
            UGUIKeyValueTMPItem ui = item.GetComponent<UGUIKeyValueTMPItem>();
            ui.Key = string.Format(TextMachine.GetUI("pilot_school_loadout_menu_slot_label"), l + 1);
            ui.Value = string.Format(TextMachine.GetUI("pilot_school_loadout_menu_slot_detail"), loadout.Count, points, pilot.skillPointsCapacity);
        }
        // Reopening always starts the buy flow from its first step.
        loadoutBuyStarted = false;
        // The buy button joins the menu only when the store offers a priced slot product.
        if (UpdateLoadoutBuyButton(playerData))
            LoadoutMenu.AddItem(LoadoutBuyButton);
        LoadoutMenu.AddItem(LoadoutWipeButton);
        LoadoutMenu.AddItem(LoadoutBackButton);

        // Focus starts on the active loadout. The index check guards against an index beyond the
        // menu.
        if (pilot.skillLoadoutIndex < LoadoutMenu.items.Count)
            LoadoutMenu.SelectItemAtIndex(pilot.skillLoadoutIndex);
        else
            LoadoutMenu.SelectItemAtIndex(0);

        FocusManagerHelper.ScrollToSelected(LoadoutScrollRect, LoadoutScrollRect.content, LoadoutMenu.GetSelectedItem());
    }

    /// <summary>
    /// Scratch copy of the player's currencies, reused each call so the price text can be coloured
    /// by affordability.
    /// </summary>
    static Dictionary<string, int> s_tmpCurrencies = new Dictionary<string, int>(2);
    /// <summary>
    /// Shows the buy button with the first price tag of the first product in the loadout store and
    /// returns true. It returns false with the button hidden when nothing is for sale. The detail
    /// reads "confirm" during the second step, or shows the discount otherwise.
    /// </summary>
    bool UpdateLoadoutBuyButton(PlayerData playerData)
    {
        LoadoutBuyButton.gameObject.SetActive(false);
        var sm = GameClient.Instance.StoreManager;
        // The currency copy is passed to the price formatter with two hex colours to mark what the
        // player can and cannot afford.
        playerData.currencies.AssignDictionary(s_tmpCurrencies);
        foreach (StoreShelve shelf in sm.GetShelvesOfStore(loadoutStoreId))
        {
            if (shelf.items == null)
                continue;
            foreach (StoreShelveItem item in shelf.items)
            {
                StoreProduct product = SBConfig.Instance.storeConfig.GetProduct(item.product);
                foreach (var priceTag in product.EnumPriceTags()) //we take the first price tag
                {
                    int price = 0;
                    int discount = 0;
                    // price and discount come back through ref, and discount decides whether the
                    // discount line is shown.
                    var effectivePrice = StoreManager.CalculateEffectivePriceTag(playerData, priceTag, item.discount, ref price, ref discount);

                    StringBuilder sb = new StringBuilder();
                    StoreManager.AppendCurrenciesToStringBuilder(effectivePrice, sb, "\n", s_tmpCurrencies, "ff5555", "716A58");
                    // The confirm text replaces the discount text on the first press.
                    if (loadoutBuyStarted)
                    {
                        sb.Append(TextMachine.GetUIWithReplacements("pilot_school_loadout_menu_buy_detail_confirm"));
                    }
                    else if (discount > 0)
                    {
                        sb.Append(TextMachine.FormatSafeUI("pilot_school_loadout_menu_buy_detail_discount", discount, priceTag.price.amount));
                    }

                    LoadoutBuyButton.gameObject.SetActive(true);
                    UGUIKeyValueTMPItem ui = LoadoutBuyButton.GetComponent<UGUIKeyValueTMPItem>();
                    ui.Value = sb.ToString().Trim();

                    // Only the first price tag found is used.
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the handlers added in OpenLoadoutMenu, puts away the overlay's focus layer, hides it
    /// and despawns slot buttons.
    /// </summary>
    void CloseLoadoutMenu()
    {
        LoadoutMenu.OnClose -= CloseLoadoutMenu;
        LoadoutMenu.OnBack -= CloseLoadoutMenu;
        LoadoutMenu.OnChoose -= ChooseLoadoutMenu;
        LoadoutMenu.OnItemClick -= HandleLoadoutMenuClick;
        LoadoutMenu.OnSelect -= SelectLoadoutMenu;

        LoadoutMenu.GetComponentInChildren<UICoreControlGroup>().PutAway();
        LoadoutOverlay.SetActive(false);
        ResetLoadoutMenu();
    }

    /// <summary>
    /// Back closes. Buy is two-step: the first press arms and refreshes the text, the second closes
    /// and buys. Wipe requests a wipe and closes. A slot asks the server to switch to that index.
    /// </summary>
    void ChooseLoadoutMenu()
    {
        if (!LoadoutOverlay.activeSelf)
            return;
        RectTransform selItem = LoadoutMenu.GetSelectedItem();
        if (selItem == LoadoutBackButton)
        {
            CloseLoadoutMenu();
            return;
        }
        else if (selItem == LoadoutBuyButton)
        {
            PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
            PlayerData playerData = playerRecord.playerData;
            // The first press only arms the purchase and shows the confirm text.
            if (!loadoutBuyStarted)
            {
                loadoutBuyStarted = true;
                bool keepBuyButton = UpdateLoadoutBuyButton(playerData);
                return;
            }
            // The flag is cleared before buying, so the next open starts unarmed.
            loadoutBuyStarted = false;
            CloseLoadoutMenu();
            BuyNewLoadoutSlot(playerData);
            return;
        }
        else if (selItem == LoadoutWipeButton)
        {
            RequestLoadoutWipe();
            CloseLoadoutMenu();
            return;
        }
        // Slot buttons come first in the menu, so the selected index is the loadout index.
        int newLoadout = LoadoutMenu.SelectedItemIndex;
        if (GameClient.Instance.LocalPeer != null)
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestSkillLoadoutChange(newLoadout, Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime()));
        CloseLoadoutMenu();
    }

    /// <summary>
    /// Asks the server to wipe the pilot's current loadout, if a peer exists.
    /// </summary>
    void RequestLoadoutWipe()
    {
        if (GameClient.Instance.LocalPeer != null)
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestSkillLoadoutWipe(pilot.skillLoadoutIndex, Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime()));
    }

    /// <summary>
    /// Buys one slot through a store RPC and, on success, asks to switch to the new slot. The new
    /// index equals the slot count read before buying; for example, 2 slots give index 2, shown as
    /// slot 3.
    /// </summary>
    void BuyNewLoadoutSlot(PlayerData playerData)
    {
        QueueNotification(TextMachine.GetUI("pilot_school_notify_buy_slot_start"));

        // Read before the purchase, so it is the index the new slot will have.
        int newLoadoutIndex = playerData.GetNumSkillLoadoutSlots();
        if (GameClient.Instance.LocalPeer == null || GameClient.Instance.StoreManager == null)
        {
            QueueNotification(TextMachine.GetUI("pilot_school_notify_buy_slot_error"));
            return;
        }

        var sm = GameClient.Instance.StoreManager;
        foreach (StoreShelve shelf in sm.GetShelvesOfStore(loadoutStoreId))
        {
            if (shelf.items == null)
                continue;
            foreach (StoreShelveItem item in shelf.items)
            {
                StoreProduct product = SBConfig.Instance.storeConfig.GetProduct(item.product);
                StoreSection section = SBConfig.Instance.storeConfig.GetSection(shelf.store_id, shelf.section_id);
                foreach (var priceTag in product.EnumPriceTags()) //we take the first price tag
                {
                    // Only the first price tag of the first item is bought, matching the one the
                    // buy button showed.
                    RPCFuture fut = GameClient.Instance.LocalPeer.RPCToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerPurchaseInStore(loadoutStoreId, section.id, product.id, priceTag.id, null));
                    ((RPCFuture<string>)fut).OnResult += delegate (RPCFuture<string> r)
                    {
                        // On failure the store fault text goes to chat, if present, and an error
                        // notice is queued.
                        if (r.IsFaulted)
                        {
                            if (ChatPanel.Instance != null)
                                ChatPanel.Instance.AddText(TextMachine.GetStore(r.Fault), Magic.COLOR_NEGATIVE);
                            QueueNotification(TextMachine.GetUI("pilot_school_notify_buy_slot_error"));
                            return;
                        }
                        if (ChatPanel.Instance != null)
                            ChatPanel.Instance.AddText(TextMachine.FormatSafe(TextMachine.GetStore("purchase_ok"), product.name), Magic.COLOR_POSITIVE);
                        InventoryNotificationManager.Instance.NotifyPurchase(product.id, product.icon, product.iconHexColor, product.name);

                        QueueNotification(TextMachine.GetUI("pilot_school_notify_buy_slot_done"));
                        // Switches to the bought slot only after the purchase succeeds.
                        GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestSkillLoadoutChange(newLoadoutIndex, Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime()));
                    };
                    return;
                }
            }
        }

        // Reached only when the store has no priced product.
        QueueNotification(TextMachine.GetUI("pilot_school_notify_buy_slot_error"));
    }

    /// <summary>
    /// Loadout menu selection handler. Moving off the buy button cancels an armed purchase and
    /// restores its text, then the list scrolls to the new selection.
    /// </summary>
    void SelectLoadoutMenu(int index)
    {
        if (!LoadoutBuyButton.gameObject.activeSelf)
            return;
        var selItem = LoadoutMenu.GetSelectedItem();
        if (selItem != LoadoutBuyButton)
        {
            PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
            PlayerData playerData = playerRecord.playerData;
            loadoutBuyStarted = false;
            UpdateLoadoutBuyButton(playerData);
        }

        FocusManagerHelper.ScrollToSelected(LoadoutScrollRect, LoadoutScrollRect.content, selItem);
    }

    /// <summary>
    /// Click and choose are handled the same way.
    /// </summary>
    void HandleLoadoutMenuClick(int index)
    {
        ChooseLoadoutMenu();
    }

    /// <summary>
    /// Opens the filter menu after moving focus to the filter nav item.
    /// </summary>
    public void OnFilterButton()
    {
        if (FilterOverlay.activeSelf)
            return;

        // Set selection to Filter
        RectTransform selItem = GetSelectedItem();
        if (selItem != FilterNavItem)
        {
            for (int idx = 0; idx < ItemCount; ++idx)
            {
                if (GetItemAtIndex(idx) == FilterNavItem)
                {
                    SelectItemAtIndex(idx);
                    break;
                }
            }
        }

        OpenFilterMenu();
        PlayActivateSound();
    }

    /// <summary>
    /// Despawns class buttons and empties availableClassConfigs. The back button is a fixed scene
    /// item.
    /// </summary>
    void ResetFilterMenu()
    {
        foreach (var item in filterButtonItems)
        {
            item.SetParent(null, false);
            pool.Despawn(item);
        }
        filterButtonItems.Clear();
        if (availableClassConfigs != null)
            availableClassConfigs.Clear();
    }

    /// <summary>
    /// Opens the filter overlay. It lists the classes the player may see, marks the one being
    /// flown, and focuses the active filter or the first entry. Handlers added here are removed in
    /// CloseFilterMenu.
    /// </summary>
    void OpenFilterMenu()
    {
        if (pilot == null)
            return;
        FilterOverlay.SetActive(true);
        UICoreFocusManager.Instance.AddToNewLayerAndFocus(FilterMenu.GetComponentInChildren<UICoreControlGroup>(), true);
        FilterMenu.OnClose += CloseFilterMenu;
        FilterMenu.OnBack += BackFilterMenu;
        FilterMenu.OnChoose += ChooseFilterMenu;
        FilterMenu.OnItemClick += HandleFilterMenuClick;
        FilterMenu.OnSelect += SelectFilterMenu;
        PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
        PlayerData playerData = playerRecord.playerData;
        ResetFilterMenu();
        FilterMenu.Clear(false);
        Dictionary<string, PlayerClassConfig> cfgs = SBConfig.Instance.GetPlayerClassConfigs();
        // Built in a separate pass so the button order matches this dictionary's key order, which
        // ChooseFilterMenu indexes into.
        availableClassConfigs = new Dictionary<string, PlayerClassConfig>(cfgs.Count);
        int selectedIndex = 0;
        foreach (var pair in cfgs)
        {
            PlayerClassConfig cfg = pair.Value;
            // Pre-release classes are hidden unless pre-release content is enabled, and
            // hide-if-locked classes until the plane is unlocked.
            if (cfg.preRelease && !SBConfig.IsShowingPreleaseContent())
                continue;
            if (cfg.hideIfLocked && !playerRecord.playerData.HasUnlockedPlane(cfg))
                continue;
            availableClassConfigs.Add(pair.Key, cfg);
        }
        foreach (var pair in availableClassConfigs)
        {
            RectTransform item = pool.Spawn(FilterButtonPrefab) as RectTransform;
            item.SetParent(FilterButtonContainer, false);
            item.SetAsLastSibling();
            filterButtonItems.Add(item);
            FilterMenu.AddItem(item);

            UGUIKeyValueTMPItem ui = item.GetComponent<UGUIKeyValueTMPItem>();
            ui.Key = TextMachine.GetPlaneClassName(pair.Value.id);
            // Marks the class of the plane currently flown, if any.
            bool flyingThisClass = playerRecord.currentPlaneRecord != null && pair.Key == playerRecord.currentPlaneRecord.planeClass;
            ui.Value = (flyingThisClass ? TextMachine.GetUI("skills_menu_flying") : string.Empty);

            // The button just added is last, so ItemCount - 1 is its index. With no match the
            // first class stays selected.
            if (currentSkillFilter == pair.Key)
                selectedIndex = FilterMenu.ItemCount - 1;
        }
        // Back is added after all classes, so class indexes line up with availableClassConfigs
        // keys.
        FilterMenu.AddItem(FilterBackButton);

        FilterMenu.SelectItemAtIndex(selectedIndex);
    }

    /// <summary>
    /// Removes the handlers, hides the overlay, then calls Refresh so the tree is rebuilt under the
    /// current filter. A close without a choice keeps the old filter.
    /// </summary>
    void CloseFilterMenu()
    {
        FilterMenu.OnClose -= CloseFilterMenu;
        FilterMenu.OnBack -= BackFilterMenu;
        FilterMenu.OnChoose -= ChooseFilterMenu;
        FilterMenu.OnItemClick -= HandleFilterMenuClick;
        FilterMenu.OnSelect -= SelectFilterMenu;

        FilterMenu.GetComponentInChildren<UICoreControlGroup>().PutAway();
        FilterOverlay.SetActive(false);
        ResetFilterMenu();

        Refresh();
    }

    /// <summary>
    /// Back clears the filter before closing, so the tree shows all groups.
    /// </summary>
    void BackFilterMenu()
    {
        currentSkillFilter = string.Empty;
        CloseFilterMenu();
    }

    /// <summary>
    /// The back button clears the filter. Any other button sets the filter to the class at the same
    /// index in availableClassConfigs. Both paths close the menu and rebuild the tree.
    /// </summary>
    void ChooseFilterMenu()
    {
        if (!FilterOverlay.activeSelf)
            return;
        RectTransform selItem = FilterMenu.GetSelectedItem();
        if (selItem == FilterBackButton)
        {
            currentSkillFilter = string.Empty;
            CloseFilterMenu();
            return;
        }
        // Works because the class buttons were added in key order and before the back button.
        int selIndex = FilterMenu.SelectedItemIndex;
        List<string> keys = new List<string>(availableClassConfigs.Keys);
        currentSkillFilter = keys[selIndex];
        CloseFilterMenu();
    }

    /// <summary>
    /// Subscribed as the filter menu's OnSelect handler in OpenFilterMenu and removed in
    /// CloseFilterMenu.
    /// </summary>
    void SelectFilterMenu(int index)
    {
        if (!LoadoutBuyButton.gameObject.activeSelf)
            return;
        var selItem = LoadoutMenu.GetSelectedItem();
        if (selItem != LoadoutBuyButton)
        {
            PlayerRecord playerRecord = GameClient.Instance.GetLocalPlayerRecord();
            PlayerData playerData = playerRecord.playerData;
            loadoutBuyStarted = false;
            UpdateLoadoutBuyButton(playerData);
        }
    }

    /// <summary>
    /// Click and choose are handled the same way.
    /// </summary>
    void HandleFilterMenuClick(int index)
    {
        ChooseFilterMenu();
    }

    /// <summary>
    /// Alternate button: asks for current level - 1 on a learned skill, which covers both Down and
    /// Remove (1 to 0). Errors are checked locally first. Nav items are ignored.
    /// </summary>
    public void OnButtonAlternative()
    {
        if (pilot == null)
            return;
        SkillConfig skill = GetSelectedSkill();
        if (skill == null)
            return;

        // From level 1 this asks for 0, which removes the skill.
        int currentLevel = pilot.skills.GetDefault(skill.id, 0);
        int nextLevel = currentLevel - 1;
        string error = pilot.GetSkillChangeError(skill.id, nextLevel);
        if (!string.IsNullOrEmpty(error))
        {
            QueueNotification(error);
            return;
        }

        // Checked after the error check, as in OnButtonAction.
        if (secondaryAction == PilotSchoolSecondaryAction.None)
            return;

        if (GameClient.Instance.LocalPeer != null)
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestSkillChange(skill.id, nextLevel, Time.fixedTime, GameClient.Instance.EntHand.GetServerGameTime()));
        PlayActivateSound();
    }

    /// <summary>
    /// Plays the close sound and puts away this screen's control group.
    /// </summary>
    public void OnButtonCancel()
    {
        PlayCloseSound();
        ControlGroup.PutAway();
    }

    /// <summary>
    /// Registers a skill node in the focus list under a parent item. The first node added after
    /// Init becomes the default selection for UpdateSkillTree.
    /// </summary>
    public void AddTreeNode(RectTransform item, RectTransform parent)
    {
        AddItem(item.GetComponent<RectTransform>(), parent);
        if (firstTreeNode == null)
            firstTreeNode = item;
    }

    /// <summary>
    /// Runs the base focus logic, redraws the detail panel, then scrolls the tree to the focused
    /// control.
    /// </summary>
    public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreSelect(obj, eventData);
        OnSelectItem(obj);
        if (scrollRect != null && RootNavItem != null)
        {
            FocusManagerHelper.ScrollToSelected(scrollRect, RootNavItem, obj.transform);
        }
    }

    /// <summary>
    /// Redraws the detail panel for the control's RectTransform.
    /// </summary>
    protected void OnSelectItem(UICoreControl obj)
    {
        RectTransform item = obj.GetComponent<RectTransform>();
        UpdateSelectedNode(item);
    }

    /// <summary>
    /// Sends skill nodes to UpdateSkillGroup and the three nav items to their own panels. Other
    /// items and calls without a pilot leave the panel unchanged.
    /// </summary>
    void UpdateSelectedNode(RectTransform item)
    {
        if (item == null)
            return;
        if (pilot == null)
            return;

        PilotSkillNodeUI node = item.GetComponent<PilotSkillNodeUI>();
        if (node != null)
        {
            UpdateSkillGroup(node);
        }
        else
        {
            if (item == LoadoutNavItem)
            {
                UpdateSkillGroupLoadouts();
            }
            else if (item == FilterNavItem)
            {
                UpdateSkillFilters();
            }
            else if (item == LoadoutWipeNavItem)
            {
                UpdateLoadoutWipeWarning();
            }
        }
    }

    /// <summary>
    /// Finds the node in the focus list and selects it. Nothing happens if it is not listed.
    /// </summary>
    public void SelectNode(PilotSkillNodeUI node)
    {
        RectTransform nodeRT = node.GetComponent<RectTransform>();
        if (nodeRT == null)
            return;
        for (int idx = 0; idx < ItemCount; ++idx)
        {
            if (nodeRT == GetItemAtIndex(idx))
            {
                SelectItemAtIndex(idx);
                break;
            }
        }
    }

    /// <summary>
    /// Selects the first tree node with the given skill id. Unknown ids leave the selection
    /// unchanged.
    /// </summary>
    public void SelectSkill(string id)
    {
        for (int idx = 0; idx < ItemCount; ++idx)
        {
            RectTransform itemRect = GetItemAtIndex(idx);
            if (itemRect == null)
                continue;
            PilotSkillNodeUI node = itemRect.GetComponent<PilotSkillNodeUI>();
            if (node == null)
                continue;
            if (node.GetId() == id)
            {
                SelectItemAtIndex(idx);
                break;
            }
        }
    }

    /// <summary>
    /// OnClose handler. It unsubscribes from GameClient, returns every pooled widget, stops the
    /// intro, destroys the screen and clears the HUD's reference if it still points here.
    /// </summary>
    void Cleanup()
    {
        GameClient.Instance.OnPlayerSkillsUpdated -= OnSkillsUpdated;
        GameClient.Instance.OnSkillChangeError -= OnSkillChangeError;
        ResetTree();
        ResetGroup();
        ResetNotifications();
        ResetIntro();
        // Destroy takes effect at the end of the frame, so the HUD check below still runs.
        Destroy(gameObject);
        if (PlayerHud.Instance != null && PlayerHud.Instance.currentPilotSchool == this)
        {
            PlayerHud.Instance.currentPilotSchool = null;
        }
    }

    /// <summary>
    /// Pilot from the last Refresh that found one. It is null until then.
    /// </summary>
    public Pilot GetPilot()
    {
        return pilot;
    }
}
