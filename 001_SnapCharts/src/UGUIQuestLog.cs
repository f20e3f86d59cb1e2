/*
 * Lists the local player's current quests of one QuestType and lets the player pick the active
 * quest. SetupItems rebuilds rows from the player's quest map and, for Normal logs, adds the
 * connected island entry. It sorts the rows and keeps questData keyed by row index for clicks and
 * selection. Clicking a row that is not active makes it active and rebuilds. Update rebuilds
 * whenever nextUpdate passes, PlayerQuestsUpdated rebuilds on change, and PutSelfAway removes that
 * handler.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VeldeNia.Common;

public class UGUIQuestLog : UGUILeftMenuList
{
    #region widgets
    public RectTransform ButtonPrefab;
    #endregion
    
    #region events
    #endregion

    private QuestType questTypes;
    /// <summary>
    /// Maps a row index to its display data, which holds the island entry's id when the quest is
    /// null.
    /// </summary>
    private Dictionary<int, QuestDisplayData> questData;
    /// <summary>
    /// Earliest end time of a listed quest, or now plus the configured period.
    /// </summary>
    private DateTime nextUpdate;

    private bool showDescriptions;

    /// <summary>
    /// Lets the event handler use Unity's null check to detect that this object was destroyed.
    /// </summary>
    private GameObject refToMyselfToCheckForDeletion;
    
    /// <summary>
    /// The default log shows Normal quests with descriptions.
    /// </summary>
    public override void Init(
        UGUIGenericLeftMenu leftMenu
    )
    {
        Init(leftMenu, QuestType.Normal, true);
    }

    public void Init(UGUIGenericLeftMenu leftMenu, QuestType questTypes, bool showDescriptions)
    {
        refToMyselfToCheckForDeletion = this.gameObject;

        // Both fields are set before SetupItems runs, because it reads them.
        this.questTypes = questTypes;
        this.showDescriptions = showDescriptions;

        base.Init(leftMenu);

        SetupItems();

        switch (questTypes)
        {
            case QuestType.Normal:
                LeftMenu.TitleText = TextMachine.GetUI("quest_log_normal_title");
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("quest_log_normal_select");
                break;
            case QuestType.Crafting:
                LeftMenu.TitleText = TextMachine.GetUI("quest_log_crafting_title");
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("quest_log_crafting_select");
                break;
            default:
                LeftMenu.TitleText = string.Empty;
                LeftMenu.AdvanceButtonText.text = TextMachine.GetUI("menu_select");
                break;
        }

        LeftMenu.CancelButtonText.text = TextMachine.GetUI("menu_close");

        QuestManager.Instance.PlayerQuestsUpdated += PlayerQuestsUpdated;
    }

    public override void OnCoreClick(
        UICoreControl obj,
        UICoreClickType clickType,
        BaseEventData eventData
    )
    {
        base.OnCoreClick(obj, clickType, eventData);

        if (clickType == UICoreClickType.Main)
        {
            HandleItemClick(obj.Index);
        }
    }

    private void SetupItems()
    {
        // Only the row index is kept, so the selection is restored by position rather than by
        // quest.
        int selectedIndex = items.Count <= 0 ? -1 : SelectedItemIndex;

        ClearWidgets();

        PlayerHud.Instance.questPopupUI.Hide();

        questData = new Dictionary<int, QuestDisplayData>();
        
        DateTime now = DateTime.UtcNow;
        nextUpdate = now.AddSeconds(SBConfig.Instance.GetGlobalConfig().questListUpdatePeriod);

        PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
        // Without player data the list stays empty.
        if (player == null || player.playerData == null)
        {
            return;
        }
        
        Dictionary<string, PlayerQuestData> playerQuests = player.playerData.currentQuests;
        string activeQuestId = player.playerData.activeQuestId;

        // Stays 0 when the active quest is not listed, so the first row gets selected.
        int activeIdx = 0;
        List<QuestDisplayData> quests = new List<QuestDisplayData>();
        foreach (var kvp in playerQuests)
        {
            string questId = kvp.Key;

            QuestInstance q = QuestManager.Instance.GetQuest(questId);
            if (q == null || q.invisible || !q.IsVisible(now))
            {
                continue;
            }

            // The quest's type must equal questTypes exactly.
            if (q.type != questTypes)
            {
                continue;
            }
            
            QuestDisplayData data = new QuestDisplayData
            {
                id = questId,
                quest = q,
                listSortPriority = q.listSortPriority
            };
            
            quests.Add(data);
            
            if (q.endTime < nextUpdate)
            {
                nextUpdate = q.endTime;
            }
        }

        // The island entry has a null quest, its id from GetConnectedIslandQuestId and its
        // priority from the global config. It is added only when that id is not null.
        if (questTypes == QuestType.Normal)
        {
            string islandQuestId = QuestManager.Instance.GetConnectedIslandQuestId(player);
            if (islandQuestId != null)
            {
                QuestDisplayData islandData = new QuestDisplayData
                {
                    id = islandQuestId,
                    quest = null,
                    listSortPriority = SBConfig.Instance.GetGlobalConfig().questIslandQuestListSortPriority
                };
            
                quests.Add(islandData);    
            }
        }
        
        quests.Sort(compareQuests);

        foreach (QuestDisplayData data in quests)
        {
            // Captured before insertion, so it equals the new row's index.
            if (data.id == activeQuestId)
            {
                activeIdx = items.Count;
            }

            UGUIQuestListButtonItem button = InsertItemFromPrefab(ButtonPrefab).GetComponent<UGUIQuestListButtonItem>();
            button.Setup(items.Count - 1, data.quest, QuestButtonState.Normal, null, showDescriptions);
            
            questData.Add(items.Count - 1, data);
        }

        if (LeftMenu != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(LeftMenu.transform as RectTransform);    
        }

        // Restore the previous row, clamped to the last row. On a first build, select the active
        // quest's row.
        if (selectedIndex >= 0)
        {
            //set selection back
            SelectItemAtIndex(selectedIndex < items.Count ? selectedIndex : items.Count - 1);
        }
        else
        {
            //set selection to default
            SelectItemAtIndex(activeIdx);
        }

        UpdateNavigation();
    }

    /// <summary>
    /// Unlike the giver list, this rebuilds locally when nextUpdate passes, with no server request.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        DateTime now = DateTime.UtcNow;
        if (nextUpdate < now)
        {
            nextUpdate = nextUpdate.AddSeconds(SBConfig.Instance.GetGlobalConfig().questListUpdatePeriod);
            SetupItems();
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
        PutSelfAway();
    }

    /// <summary>
    /// Resolves the row's quest id, using the island id for a null quest. If it differs from the
    /// active quest, it is set active and the list rebuilt. Clicking the active row does nothing.
    /// </summary>
    protected void HandleItemClick(int pressedItemIndex)
    {
        QuestDisplayData data = questData.GetDefault(pressedItemIndex, null);
        if (data == null)
        {
            return;
        }

        PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
        if (player == null || player.playerData == null)
        {
            return;
        }

        QuestInstance quest = data.quest;
        string id;
        if (quest == null)
        {
            id = QuestManager.Instance.GetConnectedIslandQuestId(player);
        }
        else
        {
            id = quest.id;
        }
        
        string currentActive = player.playerData.activeQuestId;

        bool isActive = id == currentActive;
        if (!isActive)
        {
            GameClient.Instance.SetPlayerActiveQuest(id);
            SetupItems();
        }
    }

    /// <summary>
    /// Ignored once destroyed or closing. Otherwise any quest update rebuilds the list.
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

    protected override void PutSelfAway()
    {
        if (isBeingPutAway)
        {
            return;
        }

        base.PutSelfAway();

        PlayerHud.Instance.questPopupUI.Hide();
        
        QuestManager.Instance.PlayerQuestsUpdated -= PlayerQuestsUpdated;
    }
    
    /// <summary>
    /// Shows the popup beside the selected row with Active if it is the active quest and Set
    /// otherwise. The acquired flag is always true, since the log lists only held quests.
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
        
        PlayerRecord player = GameClient.Instance.GetLocalPlayerRecord();
        if (player == null || player.playerData == null)
        {
            return;
        }

        UGUIQuestListButtonItem item = obj.GetComponentInParent<UGUIQuestListButtonItem>();
        QuestInstance quest = item != null ? item.GetQuest() : null;
        string id;
        if (quest == null)
        {
            id = QuestManager.Instance.GetConnectedIslandQuestId(player);
        }
        else
        {
            id = quest.id;
        }
        
        RectTransform selectedRect = item.GetComponent<RectTransform>();
        Vector2 popupPos = selectedRect.anchoredPosition;
        // Same positioning as the giver list: the row's anchored y, minus half its height, plus
        // the parent's local y.
        popupPos.y = popupPos.y - selectedRect.rect.height / 2 + selectedRect.parent.localPosition.y;

        string currentActive = player.playerData.activeQuestId;

        bool isActive = id == currentActive;
        PlayerHud.Instance.questPopupUI.ShowFromLog(
            id,
            quest, 
            true, 
            isActive ? QuestPopupAction.Active : QuestPopupAction.Set,
            popupPos
        );
    }

    /// <summary>
    /// Sorts ascending by listSortPriority, so 1 comes before 2. At equal priority, entries with a
    /// null quest (the island entry) go after real quests, and two of them compare by id. Real
    /// quests then sort by endTime, startTime and tier, with config id last.
    /// </summary>
    private static int compareQuests(QuestDisplayData a, QuestDisplayData b)
    {
        if (a.listSortPriority != b.listSortPriority)
        {
            return a.listSortPriority >= b.listSortPriority ? 1 : -1;
        }
        
        if (a.quest == null || b.quest == null)
        {
            if (a.quest == null && b.quest == null)
            {
                return a.id.CompareTo(b.id);
            }
            
            return a.quest == null ? 1 : -1;
        }

        QuestInstance aq = a.quest;
        QuestInstance bq = b.quest;
        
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
/// The id is kept separately from quest because island entries have no QuestInstance.
/// </summary>
public class QuestDisplayData
{
    public string id;
    public QuestInstance quest;
    public float listSortPriority;
}
