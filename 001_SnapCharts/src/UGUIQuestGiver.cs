/*
 * Builds and drives a left-menu list of the quests one quest giver offers, optionally grouped into
 * category buttons first. Init stores the giver, hooks QuestManager's update events and calls
 * SetupItems. SetupItems rebuilds every button from two sources: the giver's quest list, and the
 * player's current quests that are handed in here. It also rebuilds the row-index maps (quests,
 * categories) and the questsAcquired set, which the click and selection handlers read back. A
 * click either opens a category or sends an accept or check request to the server, and selecting a
 * row shows a popup with the matching action. Update asks the server for fresh giver data once
 * nextUpdate passes, and PutSelfAway unhooks the events.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VeldeNia.Common;
using DarkConfig;

public class UGUIQuestGiver : UGUILeftMenuList
{
    #region widgets
    public RectTransform ButtonPrefab;
    #endregion
    
    #region events
    #endregion

    private string giverId;
    private QuestGiverConfig giverConfig;
    /// <summary>
    /// Maps a row index in items to the quest shown on that row. It is rebuilt on each SetupItems
    /// and filled only when quests, not categories, are listed.
    /// </summary>
    private Dictionary<int, QuestInstance> quests;
    /// <summary>
    /// Maps a row index to the lower-cased category key of a category button. It is filled only
    /// when the list shows categories.
    /// </summary>
    private Dictionary<int, string> categories;
    /// <summary>
    /// Ids of quests the player holds. HandleItemClick and OnCoreSelect use it to choose between
    /// accepting a quest and returning it.
    /// </summary>
    private HashSet<string> questsAcquired;

    /// <summary>
    /// Key used for quests with an empty category. It sorts last in compareCats and maps to the
    /// "unknown" text key.
    /// </summary>
    public static readonly string UNKNOWN_CATEGORY = "__UNKNOWN__";

    /// <summary>
    /// UTC time at which the list is next treated as stale. It is the earliest of now plus the
    /// configured period, the start of a quest about to appear, and the end of any listed quest.
    /// </summary>
    private DateTime nextUpdate;

    /// <summary>
    /// Null or empty means the top level, either category buttons or a flat list. Otherwise it
    /// holds the lower-cased category being browsed, compared against q.category.ToLower().
    /// </summary>
    private string currentCategory;

    /// <summary>
    /// Holds this component's GameObject so the event handlers can use Unity's null check to tell
    /// whether the object was destroyed while still subscribed.
    /// </summary>
    private GameObject refToMyselfToCheckForDeletion;

    public void Init(
        UGUIGenericLeftMenu leftMenu,
        string giverId
    )
    {
        sfxOpen = "UI rebelcity_enter_pub";
        sfxClose = "UI rebelcity_exit_all";

        refToMyselfToCheckForDeletion = this.gameObject;

        // base.Init must run before LeftMenu is touched below.
        base.Init(leftMenu);

        this.giverId = giverId;
        giverConfig = QuestManager.Instance.GetQuestGiverConfig(giverId);

        currentCategory = null;
        
        quests = new Dictionary<int, QuestInstance>();
        categories = new Dictionary<int, string>();
        
        // SetupItems sets the title again and appends the category name when one is being browsed.
        LeftMenu.TitleText = TextMachine.GetQuestGiverTitle(giverId);

        SetupItems();

        LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_close");

        // These handlers are removed again in PutSelfAway.
        QuestManager.Instance.PlayerQuestsUpdated += PlayerQuestsUpdated;
        QuestManager.Instance.QuestGiverUpdated += QuestGiverUpdated;
    }

    public override void OnCoreClick(
        UICoreControl obj,
        UICoreClickType clickType,
        BaseEventData eventData
    )
    {
        base.OnCoreClick(obj, clickType, eventData);

        // Only the main click acts. The row's Index is the key into quests or categories.
        if (clickType == UICoreClickType.Main)
        {
            HandleItemClick(obj.Index);
        }
    }

    private void SetupItems()
    {
        // Capture the selection before ClearWidgets: the row index plus the quest or category on
        // it, so the same entry can be reselected if its position changed.
        int selectedIndex = items.Count <= 0 ? -1 : SelectedItemIndex;
        QuestInstance selectedQuest = items.Count <= 0 ? null : quests.GetDefault(selectedIndex, null);
        string selectedCategory = items.Count <= 0 ? null : categories.GetDefault(selectedIndex, null);

        ClearWidgets();

        PlayerHud.Instance.questPopupUI.Hide();

        if (giverConfig.categorize && !string.IsNullOrEmpty(currentCategory))
        {
            string friendlyCategory = TextMachine.GetUI("quest_category_" + (currentCategory == UNKNOWN_CATEGORY ? "unknown" : currentCategory));

            LeftMenu.TitleText = TextMachine.GetQuestGiverTitle(giverId) + ": " + friendlyCategory;
        }
        else
        {
            LeftMenu.TitleText = TextMachine.GetQuestGiverTitle(giverId);
        }

        // Fresh maps ensure no row index from the previous build survives.
        quests = new Dictionary<int, QuestInstance>();
        questsAcquired = new HashSet<string>();
        categories = new Dictionary<int, string>();

        DateTime now = DateTime.UtcNow;
        nextUpdate = now.AddSeconds(SBConfig.Instance.GetGlobalConfig().questListUpdatePeriod);

        List<string> giverQuestIds = QuestManager.Instance.GetGiverQuests(giverId, false);

        List<GiverQuestDisplayData> questData = new List<GiverQuestDisplayData>();
        PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
        // With no local player or plane the list is left empty, and selection and navigation are
        // not updated.
        if (player == null)
        {
            return;
        }

        PlaneRecord playerPlane = player.currentPlaneRecord;
        if (playerPlane == null)
        {
            return;
        }

        Dictionary<string, PlayerQuestData> playerQuests = player.playerData.currentQuests;
        if (giverQuestIds != null)
        {
            foreach (string id in giverQuestIds)
            {
                QuestInstance q = QuestManager.Instance.GetQuest(id);
                if (q == null || q.invisible)
                {
                    continue;
                }

                // Category filter. For example, a quest with category "Combat" matches
                // currentCategory "combat", and an empty category matches only UNKNOWN_CATEGORY.
                if (!string.IsNullOrEmpty(currentCategory))
                {
                    string qCat = !string.IsNullOrEmpty(q.category) ? q.category.ToLower() : UNKNOWN_CATEGORY;
                    if (currentCategory != qCat)
                    {
                        continue;
                    }
                }

                // A quest that is not visible yet can still pull the refresh forward. If the
                // refresh is planned for now+30s and the quest starts at now+10s, nextUpdate
                // becomes now+10s so the quest appears on time.
                if (!q.IsVisible(now))
                {
                    if (now < q.startTime && q.startTime < nextUpdate)
                    {
                        nextUpdate = q.startTime;
                    }

                    continue;
                }

                PlayerQuestData playerQuest = playerQuests.GetDefault(q.id, null);

                bool acquired = playerQuest != null;
                if (acquired)
                {
                    questsAcquired.Add(id);
                }

                bool canAccept;
                // Held quests, and every quest of a giver with ignoreRequirements, skip the
                // CanAcceptQuest check.
                if (acquired || giverConfig.ignoreRequirements)
                {
                    canAccept = true;
                }
                else
                {
                    canAccept = QuestManager.Instance.CanAcceptQuest(player, q.config, q.id, now);
                }

                // Completion is checked only for held quests or crafting quests. It is cleared
                // unless this giver is where the quest is handed in: the named completeAtGiver, or
                // this giver's own quest list when no giver is named.
                bool complete = (acquired || q.crafting) && q.IsCompleted(player, playerPlane, playerQuest);
                if (complete)
                {
                    if (!string.IsNullOrEmpty(q.completeAtGiver))
                    {
                        if (q.completeAtGiver != giverId)
                        {
                            complete = false;
                        }
                    }
                    else
                    {
                        List<string> completableQuests = QuestManager.Instance.GetGiverQuests(giverId, false);
                        if (completableQuests == null || !completableQuests.Contains(q.id))
                        {
                            complete = false;
                        }
                    }
                }

                // A crafting quest counts as acquired once it is complete or once any goal reports
                // progress above zero, even with no player entry. It is still not added to
                // questsAcquired, so clicking it sends an accept.
                if (q.crafting)
                {
                    if (complete)
                    {
                        acquired = true;
                    }
                    else if (!acquired)
                    {
                        foreach (QuestGoalInstance goal in q.goals)
                        {
                            float finish = goal.GetCompletionFactor(player, playerPlane, 0.0f);
                            if (finish > 0.0f)
                            {
                                acquired = true;
                                break;
                            }
                        }
                    }
                }
                
                GiverQuestDisplayData data = new GiverQuestDisplayData
                {
                    quest = q,
                    complete = complete,
                    acquired = acquired,
                    canAccept = canAccept
                };
                
                questData.Add(data);
                
                // A listed quest that expires before the planned refresh moves nextUpdate to its
                // end time.
                if (q.endTime < nextUpdate)
                {
                    nextUpdate = q.endTime;
                }
            }
        }
        
        //Also need to check for completable quests
        foreach (KeyValuePair<string, PlayerQuestData> kvp in playerQuests)
        {
            // Second pass over the player's held quests, adding those handed in at this giver that
            // the giver's list did not already produce. Duplicates are found by reference
            // comparison against questData.
            string pid = kvp.Key;
            PlayerQuestData pdata = kvp.Value;
            
            QuestInstance q = QuestManager.Instance.GetQuest(pid);
            if (q == null || q.invisible || !q.IsVisible(now))
            {
                continue;
            }

            string completeAt = q.completeAtGiver;
            if (string.IsNullOrEmpty(completeAt) || completeAt != giverId)
            {
                continue;
            }
            
            if (!string.IsNullOrEmpty(currentCategory))
            {
                string qCat = !string.IsNullOrEmpty(q.category) ? q.category.ToLower() : UNKNOWN_CATEGORY;
                if (currentCategory != qCat)
                {
                    continue;
                }
            }

            bool exists = false;
            foreach (GiverQuestDisplayData gd in questData)
            {
                QuestInstance gdi = gd.quest;
                if (q == gdi)
                {
                    exists = true;
                    break;
                }
            }
            
            if (exists)
            {
                continue;
            }

            // The check above guarantees completeAtGiver equals giverId, so the result here equals
            // what IsCompleted returned.
            bool completable = q.IsCompleted(player, playerPlane, pdata);
            if (completable)
            {
                if (!string.IsNullOrEmpty(q.completeAtGiver))
                {
                    if (q.completeAtGiver != giverId)
                    {
                        completable = false;
                    }
                }
                else
                {
                    List<string> completableQuests = QuestManager.Instance.GetGiverQuests(giverId, false);
                    if (completableQuests == null || !completableQuests.Contains(q.id))
                    {
                        completable = false;
                    }
                }
            }
            
            // Such quests are forced to acquired and acceptable, so they show as Acquired or
            // Complete. Adding them to questsAcquired makes a click send a check rather than an
            // accept.
            GiverQuestDisplayData data = new GiverQuestDisplayData
            {
                quest = q,
                complete = completable,
                acquired = true,
                canAccept = true
            };
            
            questData.Add(data);
            questsAcquired.Add(pid);
            
            if (q.endTime < nextUpdate)
            {
                nextUpdate = q.endTime;
            }
        }

        // If the browsed category has emptied, for example after its last quest was handed in,
        // fall back to the top level and rebuild. The recursion stops because currentCategory is
        // then null.
        if (!string.IsNullOrEmpty(currentCategory))
        {
            if (questData.Count <= 0)
            {
                currentCategory = null;
                SetupItems();
                return;
            }
        }
        
        // Category mode counts quests per lower-cased category. For example, three "Combat" quests
        // and one uncategorised quest give combat=3 and UNKNOWN=1, producing one button each in
        // compareCats order.
        if (giverConfig.categorize && string.IsNullOrEmpty(currentCategory))
        {
            Dictionary<string, int> catQuestNums = new Dictionary<string, int>();
            foreach (GiverQuestDisplayData q in questData)
            {
                QuestInstance qinst = q.quest; 
                string qcat = !string.IsNullOrEmpty(qinst.category) ? qinst.category.ToLower() : UNKNOWN_CATEGORY;
                Utils.Increment(catQuestNums, qcat, 1);
            }

            List<string> sortedCats = new List<string>();
            foreach (KeyValuePair<string, int> kvp in catQuestNums)
            {
                if (kvp.Value <= 0)
                {
                    continue;
                }
                
                sortedCats.Add(kvp.Key);
            }
            
            sortedCats.Sort(compareCats);
            foreach (string cat in sortedCats)
            {
                // items.Count before insertion equals the index the new button receives, which
                // matches items.Count - 1 after it.
                if (selectedCategory == cat)
                {
                    selectedIndex = items.Count;
                }

                int num = catQuestNums.GetDefault(cat, 0);
                
                UGUIQuestListButtonItem button = InsertItemFromPrefab(ButtonPrefab).GetComponent<UGUIQuestListButtonItem>();
                button.SetupCategory(items.Count - 1, cat, num, null);
                
                categories.Add(items.Count - 1, cat);
            }
        }
        else
        {
            // Flat mode picks each row's state in priority order: Complete, Acquired, Normal, then
            // Disabled. A quest that cannot be accepted and is not showInaccessible gets no row.
            questData.Sort(compareGiverQuests);
            
            foreach (GiverQuestDisplayData data in questData)
            {
                QuestInstance q = data.quest;

                QuestButtonState state;
                if (data.complete)
                {
                    state = QuestButtonState.Complete;
                }
                else if (data.acquired)
                {
                    state = QuestButtonState.Acquired;
                }
                else if (data.canAccept)
                {
                    state = QuestButtonState.Normal;
                }
                else if (q.showInaccessible)
                {
                    state = QuestButtonState.Disabled;
                }
                else
                {
                    continue;
                }

                if (selectedQuest == q)
                {
                    selectedIndex = items.Count;
                }

                UGUIQuestListButtonItem button = InsertItemFromPrefab(ButtonPrefab).GetComponent<UGUIQuestListButtonItem>();
                button.Setup(items.Count - 1, q, state, null, giverConfig.showDescriptions);
                
                this.quests.Add(items.Count - 1, q);
            }
        }

        // Forcing the layout makes row positions current before selection, which matters because
        // OnCoreSelect reads anchoredPosition for the popup.
        if (LeftMenu != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(LeftMenu.transform as RectTransform);
        }

        // Restore the previous row by index, clamped if the list shrank. For example, a selection
        // at 5 with only 3 rows left selects row 2.
        if (selectedIndex >= 0)
        {
            //set selection back
            SelectItemAtIndex(selectedIndex < items.Count ? selectedIndex : items.Count - 1);
        }
        else
        {
            //set selection to default
            SelectItemAtIndex(0);
        }

        UpdateNavigation();
    }

    /// <summary>
    /// Once nextUpdate passes and the client is connected, ask the server for this giver's quests
    /// and advance nextUpdate by one period from its old value. The list itself is rebuilt only
    /// when an event, click or cancel calls SetupItems.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        DateTime now = DateTime.UtcNow;
        if (nextUpdate < now && GameClient.IsConnected)
        {
            nextUpdate = nextUpdate.AddSeconds(SBConfig.Instance.GetGlobalConfig().questListUpdatePeriod);
            
            GameClient.Instance.LocalPeer.SendToServer(
                ChannelIndex.BaseReliable, 
                GeneratedDispatcher.Pack_ServerRequestGiverQuests(giverId)
            );
        }
    }

    public override void OnButtonAdvance()
    {
        base.OnButtonAdvance();

        var selectedTransform = GetSelectedItem();
        if (selectedTransform == null)
        {
            return;
        }
    }

    public override void OnButtonCancel()
    {
        base.OnButtonCancel();
        
        // Inside a category, cancel returns to the category level instead of closing the menu.
        if (giverConfig.categorize && !string.IsNullOrEmpty(currentCategory))
        {
            currentCategory = null;
            SetupItems();
            return;
        }

        PutSelfAway();
    }

    /// <summary>
    /// A category row at the top level opens that category. An acquired quest that is not
    /// autoComplete asks the server to check it at this giver, while an unheld quest asks the
    /// server to accept it. An acquired autoComplete quest does nothing. After a send, the list is
    /// rebuilt at once from local data.
    /// </summary>
    protected void HandleItemClick(int pressedItemIndex)
    {
        if (giverConfig.categorize && string.IsNullOrEmpty(currentCategory))
        {
            string cat = categories.GetDefault(pressedItemIndex, null);
            if (cat != null)
            {
                currentCategory = cat;
                SetupItems();
            }

            return;
        }
        
        QuestInstance quest = quests.GetDefault(pressedItemIndex, null);
        if (quest == null || quest.invisible)
        {
            return;
        }

        bool acquired = questsAcquired.Contains(quest.id);
        if (acquired)
        {
            if (!quest.autoComplete)
            {
                GameClient.Instance.LocalPeer.SendToServer(
                    ChannelIndex.BaseReliable, 
                    GeneratedDispatcher.Pack_ServerCheckQuestAtGiver(giverId, quest.id)
                );
                
                SetupItems();
            }
        }
        else
        {
            GameClient.Instance.LocalPeer.SendToServer(
                ChannelIndex.BaseReliable, 
                GeneratedDispatcher.Pack_ServerAcceptQuestAtGiver(giverId, quest.id)
            );
            
            SetupItems();
        }
    }

    /// <summary>
    /// Ignored once the object is destroyed or closing. Otherwise any quest update rebuilds the
    /// list, whichever record it carries.
    /// </summary>
    private void PlayerQuestsUpdated(PlayerRecord playerRecord)
    {
        if (refToMyselfToCheckForDeletion == null)
        {
            return;
        }

        if (isBeingPutAway)
        {
            return;
        }
        
        SetupItems();
    }
    
    /// <summary>
    /// The parameter shadows the field, so this.giverId compares the stored giver with the updated
    /// one.
    /// </summary>
    private void QuestGiverUpdated(string giverId)
    {
        if (refToMyselfToCheckForDeletion == null)
        {
            return;
        }

        if (isBeingPutAway)
        {
            return;
        }

        if (this.giverId == giverId)
        {
            SetupItems();
        }
    }

    protected override void PutSelfAway()
    {
        // The guard means the hide and unsubscribe below run only once.
        if (isBeingPutAway)
        {
            return;
        }

        base.PutSelfAway();

        PlayerHud.Instance.questPopupUI.Hide();
        
        QuestManager.Instance.PlayerQuestsUpdated -= PlayerQuestsUpdated;
        QuestManager.Instance.QuestGiverUpdated -= QuestGiverUpdated;
    }

    /// <summary>
    /// Shows the quest popup beside the selected quest row. Nothing is shown for category rows.
    /// </summary>
    public override void OnCoreSelect(UICoreControl obj, BaseEventData eventData)
    {
        base.OnCoreSelect(obj, eventData);

        if (isBeingPutAway)
        {
            return;
        }

        if (obj == null || obj.transform.parent == null)
        {
            return;
        }

        if (giverConfig.categorize && string.IsNullOrEmpty(currentCategory))
        {
            return;
        }
        
        UGUIQuestListButtonItem item = obj.GetComponentInParent<UGUIQuestListButtonItem>();
        QuestInstance quest = item.GetQuest();
        if (quest == null)
        {
            return;
        }
        
        RectTransform selectedRect = item.GetComponent<RectTransform>();
        Vector2 popupPos = selectedRect.anchoredPosition;
        // The popup y is the row's anchored y, minus half its height, plus the parent's local y.
        // For example, -40 - 30/2 + 100 gives 45.
        popupPos.y = popupPos.y - selectedRect.rect.height / 2 + selectedRect.parent.localPosition.y;

        bool acquired = questsAcquired.Contains(quest.id);
        QuestPopupAction action;

        // Acquired and autoComplete gives None. Acquired and handed in here, or anywhere when no
        // giver is named, gives Return. Not acquired gives Accept when requirements are met or
        // ignored, and None otherwise.
        if (acquired)
        {
            if (quest.autoComplete)
            {
                action = QuestPopupAction.None;
            }
            else
            {
                string completeAt = quest.completeAtGiver;
                if (string.IsNullOrEmpty(completeAt) || completeAt == giverId)
                {
                    action = QuestPopupAction.Return;
                }
                else
                {
                    action = QuestPopupAction.None;
                }
            }
        }
        else
        {
            PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
            DateTime now = DateTime.UtcNow;

            bool canAccept = giverConfig.ignoreRequirements || QuestManager.Instance.CanAcceptQuest(player, quest.config, quest.id, now);
            if (canAccept)
            {
                action = QuestPopupAction.Accept;
            }
            else
            {
                action = QuestPopupAction.None;
            }
        }

        PlayerHud.Instance.questPopupUI.ShowFromGiver(
            giverId,
            quest, 
            acquired, 
            action,
            popupPos
        );
    }

    /// <summary>
    /// Empty and unknown categories sort after all others. Named categories sort by their localized
    /// display text, not by key.
    /// </summary>
    private static int compareCats(string a, string b)
    {
        bool aNull = string.IsNullOrEmpty(a) || UNKNOWN_CATEGORY == a;
        bool bNull = string.IsNullOrEmpty(b) || UNKNOWN_CATEGORY == b;

        if (aNull)
        {
            return 1;
        }

        if (bNull)
        {
            return -1;
        }

        string af = TextMachine.GetUI("quest_category_" + a);
        string bf = TextMachine.GetUI("quest_category_" + b);
        
        return af.CompareTo(bf);
    }
    
    /// <summary>
    /// Sort order: complete first, then acquired (if sortAcquiredAboveOther), then acceptable.
    /// After that it sorts ascending by listSortPriority, endTime, startTime and tier, with config
    /// id breaking ties.
    /// </summary>
    private int compareGiverQuests(GiverQuestDisplayData a, GiverQuestDisplayData b)
    {
        if (a.complete != b.complete)
        {
            return a.complete ? -1 : 1;
        }

        if (giverConfig.sortAcquiredAboveOther)
        {
            if (a.acquired != b.acquired)
            {
                return a.acquired ? -1 : 1;
            }
        }

        if (a.canAccept != b.canAccept)
        {
            return a.canAccept ? -1 : 1;
        }
        
        QuestInstance aq = a.quest;
        QuestInstance bq = b.quest;
        
        if (aq.listSortPriority != bq.listSortPriority)
        {
            return aq.listSortPriority >= bq.listSortPriority ? 1 : -1;
        }
        
        if (aq.endTime != bq.endTime)
        {
            return aq.endTime >= bq.endTime ? 1 : -1;
        }

        if (aq.startTime != bq.startTime)
        {
            return aq.startTime >= bq.startTime ? 1 : -1;
        }

        if (aq.tier != bq.tier)
        {
            return aq.tier >= bq.tier ? 1 : -1;
        }
        
        return aq.config.id.CompareTo(bq.config.id);
    }
}

/// <summary>
/// Per-quest flags worked out once per rebuild, used both for sorting and for choosing the button
/// state.
/// </summary>
public class GiverQuestDisplayData
{
    public QuestInstance quest;
    public bool complete;
    public bool acquired;
    public bool canAccept;
}
