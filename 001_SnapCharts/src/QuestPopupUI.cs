using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The quest card beside the quest giver and the quest log: title, description, one row per goal
/// (plus the return to the giver, unless the quest completes by itself) and a hint for what
/// choosing the quest does.
/// </summary>
public class QuestPopupUI : MonoBehaviour
{
    public Text Title;
    public Text Description;
    public Text ActionHint;
    public RectTransform GoalsContainer;
    public QuestPopupGoalUI GoalPrefab;

    readonly List<QuestPopupGoalUI> goalRows = new List<QuestPopupGoalUI>();
    string giverId;

    /// <summary>
    /// The card at a quest giver; the return row is ticked once the goals are done at this giver.
    /// </summary>
    public void ShowFromGiver(string giverId, QuestInstance quest, bool acquired, QuestPopupAction action, Vector2 pos)
    {
        this.giverId = giverId;
        Show(quest, acquired, action, pos);
    }

    /// <summary>
    /// The card in the quest log; a null quest is looked up by id.
    /// </summary>
    public void ShowFromLog(string id, QuestInstance quest, bool acquired, QuestPopupAction action, Vector2 pos)
    {
        giverId = null;
        Show(quest ?? QuestManager.Instance.GetQuest(id), acquired, action, pos);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Null when the card was opened from the quest log.
    /// </summary>
    public string GetGiverId()
    {
        return giverId;
    }

    /// <summary>
    /// Whether every goal row apart from the return row is done.
    /// </summary>
    public bool IsNormalGoalsComplete()
    {
        foreach (QuestPopupGoalUI row in goalRows)
        {
            if (!row.IsPseudoGoal() && row.GetCompletionFactor() < 1f)
            {
                return false;
            }
        }
        return true;
    }

    void Show(QuestInstance quest, bool acquired, QuestPopupAction action, Vector2 pos)
    {
        ClearGoals();
        if (quest == null)
        {
            Hide();
            return;
        }
        gameObject.SetActive(true);
        ((RectTransform)transform).anchoredPosition = pos;

        Title.text = quest.title;
        Description.text = quest.description;

        if (quest.goals != null)
        {
            for (int i = 0; i < quest.goals.Length; i++)
            {
                AddGoal().Init(this, quest, quest.goals[i], i);
            }
        }
        if (!quest.autoComplete)
        {
            AddGoal().Init(this, quest, null, -1);
        }

        if (ActionHint != null)
        {
            ActionHint.gameObject.SetActive(action != QuestPopupAction.None);
            ActionHint.text = action == QuestPopupAction.None ? string.Empty : TextMachine.GetUI("quest_popup_action_" + action.ToString().ToLowerInvariant());
        }
    }

    QuestPopupGoalUI AddGoal()
    {
        QuestPopupGoalUI row = Instantiate(GoalPrefab, GoalsContainer);
        row.gameObject.SetActive(true);
        goalRows.Add(row);
        return row;
    }

    void ClearGoals()
    {
        foreach (QuestPopupGoalUI row in goalRows)
        {
            Destroy(row.gameObject);
        }
        goalRows.Clear();
    }
}
