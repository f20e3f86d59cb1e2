/*
 * One row of the quest lists. Setup shows a quest, or the connected island entry when quest is
 * null, with colours and icon chosen by QuestButtonState. SetupCategory reuses the same row as a
 * category header showing a quest count. GetQuest returns the stored quest, which is null for
 * category and island rows.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Rewired;
using UnityEngine.EventSystems;
using VeldeNia.Common;

public class UGUIQuestListButtonItem : UGUIBase
{
    #region widget references
    public TMP_Text TitleField;
    public TMP_Text DescriptionField;
    public GameObject IconHolder;
    public Image Icon;

    public Color ColorNormal;
    public Color ColorAcquired;
    public Color ColorComplete;
    public Color ColorDisabled;

    public Sprite IconComplete;
    public Sprite IconAcquired;

    #endregion

    /// <summary>
    /// Null for category rows and for the island entry.
    /// </summary>
    private QuestInstance quest;
    
    public void Setup(int index, QuestInstance quest, QuestButtonState state, Action<UGUIEvent, int> cb, bool showDescription = true)
    {
        base.Setup(index, cb);

        this.quest = quest;

        // Hiding the description here lets one prefab serve both compact and described lists.
        if (DescriptionField != null)
        {
            DescriptionField.gameObject.SetActive(showDescription);
        }
        

        // A null quest is the connected island entry: both title and description are formatted
        // with the island server's name.
        if (quest == null)
        {
            string serverName = QuestManager.Instance.GetConnectedIslandServerName();

            TitleField.text = String.Format(TextMachine.GetUI("quest_island_title"), serverName);
            if (DescriptionField != null)
            {
                DescriptionField.text = String.Format(TextMachine.GetUI("quest_island_desc"), serverName);
            }
        }
        else
        {
            TitleField.text = quest.label;
            if (DescriptionField != null)
            {
                DescriptionField.text = quest.description;
            }
        }

        // The description keeps the normal colour except when Disabled. Only Acquired and Complete
        // show the icon, tinted to match the title.
        switch (state)
        {
            case QuestButtonState.Normal:
                TitleField.color = ColorNormal;
                DescriptionField.color = ColorNormal;
                IconHolder.SetActive(false);
                break;
            case QuestButtonState.Acquired:
                TitleField.color = ColorAcquired;
                DescriptionField.color = ColorNormal;
                IconHolder.SetActive(true);
                Icon.sprite = IconAcquired;
                Icon.color = ColorAcquired;
                break;
            case QuestButtonState.Complete:
                TitleField.color = ColorComplete;
                DescriptionField.color = ColorNormal;
                IconHolder.SetActive(true);
                Icon.sprite = IconComplete;
                Icon.color = ColorComplete;
                break;
            case QuestButtonState.Disabled:
                TitleField.color = ColorDisabled;
                DescriptionField.color = ColorDisabled;
                IconHolder.SetActive(false);
                break;
        }
    }

    public void SetupCategory(int index, string category, int num, Action<UGUIEvent, int> cb)
    {
        base.Setup(index, cb);

        quest = null;

        // UNKNOWN_CATEGORY maps to the text key "quest_category_unknown". The format receives the
        // localized name and the count num.
        if (category == UGUIQuestGiver.UNKNOWN_CATEGORY)
        {
            category = "unknown";
        }
        TitleField.text = string.Format(TextMachine.GetUI("quest_category_format"), TextMachine.GetUI("quest_category_" + category), num);
        TitleField.color = ColorNormal;

        if (DescriptionField != null)
        {
            DescriptionField.gameObject.SetActive(false);
        }

        IconHolder.SetActive(false);
    }

    public QuestInstance GetQuest()
    {
        return quest;
    }
}
