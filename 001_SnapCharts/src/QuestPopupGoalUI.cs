/*
 * Drives one goal row of a quest popup (a checkbox or checkmark, a label and a fade), refreshed
 * from the local player's quest data. Init stores the quest, goal and index, picks the starting
 * label and weight, resets the cached completion factors to -1 and runs a first refresh. Each
 * frame, UpdateUI reads the player record, works out a completion factor and a permanent factor,
 * and redraws only when either differs from the cached values. A row with a fixed label shows
 * whatever factor SetCompletionFactor stored, and a row with no goal instance is the
 * return-to-giver pseudo goal.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using VeldeNia.Common;

public class QuestPopupGoalUI : MonoBehaviour {

	public Image Checkmark;
	public Image Checkbox;
	public Text Label;
	public float SatisfiedAlpha;
	public Color NormalColor;
	public Color SatisfiedColor;
	
	private QuestPopupUI popup;
	private QuestInstance quest;
	private QuestGoalInstance goalInstance;
	private int goalIndex;
	
	private string baseLabel;
	private string fixedLabel;
	/// <summary>
	/// Set by Init: 1 for a fixed label, 0 for the pseudo goal, otherwise the goal's progress
	/// weight.
	/// </summary>
	public float weight;
	private float lastCompletionFactor;
	private float lastCompletionFactorPermanent;
	private bool hasOutstandingItems;

    private CanvasGroup canvasGroup;

    private void Awake() {
        canvasGroup = GetComponent<CanvasGroup>();
    }

    public void Init(QuestPopupUI popup, QuestInstance quest, QuestGoalInstance goalInstance, int goalIndex, string fixedLabel = null) {
		this.popup = popup;
		this.quest = quest;
		this.goalInstance = goalInstance;
		this.goalIndex = goalIndex;
		this.fixedLabel = fixedLabel;

		Checkbox.gameObject.SetActive(true);
		Checkmark.gameObject.SetActive(false);

		if (!string.IsNullOrEmpty(fixedLabel)) {
			this.baseLabel = fixedLabel;
			this.weight = 1.0f;
		} else if (goalInstance == null) {
			this.baseLabel = quest.GetReturnPseudoGoalString();
			this.weight = 0.0f;
		} else {
			this.baseLabel = goalInstance.ToString();
			this.weight = goalInstance.GetProgressWeight();
		}
		UpdateLabel();
		
		canvasGroup.alpha = 1;

		// -1 marks "not yet computed", so the first UpdateUI always sees a change; the getters
		// report it as 0.
		lastCompletionFactor = -1.0f;
		lastCompletionFactorPermanent = -1.0f;
		hasOutstandingItems = false;

		Update();
	}

	void Update() {
		UpdateUI();
	}

	void UpdateUI(bool forceUpdate = false) {
		PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();
		if (record == null) {
			return;
		}

		PlaneRecord pr = record.currentPlaneRecord;
		if (pr == null) {
			return;
		}

		if (record.playerData == null) {
			return;
		}

		Dictionary<string,PlayerQuestData> currentQuests = record.playerData.currentQuests;

		// Quest data is looked up only for real goals; fixed-label and pseudo rows keep it null.
		PlayerQuestData pqd = (fixedLabel == null && goalInstance != null) ? currentQuests.GetDefault(quest.id, null) : null;

		float completionFactor = -1.0f;
		float completionFactorPermanent = -1.0f; // only used for delivery goals where only a certain percentage can be fulfilled by crafted items (not collected)
		float progress = 0.0f;

		// Fixed-label rows echo the cached factor, so they change only through
		// SetCompletionFactor.
		if (fixedLabel != null) {
			completionFactor = lastCompletionFactor;
			completionFactorPermanent = completionFactor;
		} else if (goalInstance == null) {
			string giverId = popup.GetGiverId();
			// The pseudo goal reads 1 only when the popup's giver equals quest.completeAtGiver and
			// the popup reports all normal goals complete; otherwise it reads 0.
			if (giverId != null && quest != null && !string.IsNullOrEmpty(quest.completeAtGiver) && popup.IsNormalGoalsComplete()) {
				// normal goals are all complete, return-goal becomes visible
				completionFactor = (quest.completeAtGiver == giverId) ? 1.0f : 0.0f;
			} else {
				completionFactor = 0.0f;
			}
			completionFactorPermanent = 0.0f;

		} else if (pqd != null) {
			progress = pqd.goalProgress[goalIndex];
			completionFactor = goalInstance.GetCompletionFactor(record, pr, progress, true);
			switch (goalInstance.type) {
			case QuestGoalType.Collect:
				completionFactorPermanent = goalInstance.GetCompletionFactor(record, pr, progress, false);
				break;
			default:
				completionFactorPermanent = completionFactor;
				break;
			}
			hasOutstandingItems = goalInstance.HasOutstandingItems(record, pr, progress);

		} else if (quest != null && quest.crafting) {
			completionFactor = goalInstance.GetCompletionFactor(record, pr, 0.0f, true);  // don't completely subtract
			completionFactorPermanent = 0.0f; // don't subtract anything, only crafted items are available
			hasOutstandingItems = goalInstance.HasOutstandingItems(record, pr, 0.0f);
		}

		// forceUpdate is needed after SetCompletionFactor: that call already wrote
		// lastCompletionFactor, so for a fixed-label row the comparison would match and the redraw
		// would be skipped.
		if (!forceUpdate) {
			if (completionFactor == lastCompletionFactor && completionFactorPermanent == lastCompletionFactorPermanent) {
				return;
			}
		}

		// Any factor of 1 or more counts as done; -1 and fractions show the empty checkbox.
		bool satisfied = completionFactor >= 1.0f;
		Checkbox.gameObject.SetActive(!satisfied);
		Checkmark.gameObject.SetActive(satisfied);

		if (fixedLabel == null && goalInstance != null) {
			this.baseLabel = (pqd != null || (quest != null && quest.crafting)) ? goalInstance.ToString(record, progress) : goalInstance.ToString();
		}
		UpdateLabel(satisfied);

		canvasGroup.alpha = satisfied ? SatisfiedAlpha : 1.0f;
		lastCompletionFactor = completionFactor;
		lastCompletionFactorPermanent = completionFactorPermanent;
	}

	void UpdateLabel(bool satisfied = false) {
		if (satisfied) {
			// remove color codes
			Label.text = System.Text.RegularExpressions.Regex.Replace(baseLabel, "<[^>]*>", string.Empty);
			Label.color = SatisfiedColor;
		} else {
			Label.text = baseLabel;
			Label.color = NormalColor;
		}
	}

	public void SetLabel(string fixedLabel) {
		this.fixedLabel = fixedLabel;
		this.baseLabel = fixedLabel;
		// Keeps the row's done styling from the cached factor instead of recomputing it.
		UpdateLabel(lastCompletionFactor >= 1.0f);
	}

	public bool IsPseudoGoal() {
		return goalInstance == null;
	}

	public float GetCompletionFactor() {
		if (lastCompletionFactor >= 0) {
			return lastCompletionFactor;
		}
		return 0.0f;
	}

	public void SetCompletionFactor(float cf) {
		lastCompletionFactor = cf;
		UpdateUI(forceUpdate: true);
	}

	public float GetCompletionFactorPermanent() {
		if (lastCompletionFactorPermanent >= 0) {
			return lastCompletionFactorPermanent;
		}
		return 0.0f;
	}

	public bool HasOutstandingItems() {
		return hasOutstandingItems;
	}
}
