/*
 * Fills a pilot stats panel with an XP bar and a list of active skills and buffs taken from the
 * local player record. OnEnable draws at once and, when a HUD exists, redraws whenever it reports
 * a new record. Each draw destroys the previous rows before cloning new ones from a template item,
 * so spawnedRows tracks what is on screen. If no skill or buff row is added, one "none" row is
 * shown instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;
using UnityEngine.UI;

internal class UGUIPilotStatsMenu : MonoBehaviour
{
	[SerializeField] private Slider pilotXPBar;
	[SerializeField] private Text pilotXPValueLabel;

	[SerializeField] private Text skillsHeader;
	[SerializeField] private Transform skillsContainer;
	[SerializeField] private UGUIKeyValueItem skillItemPrefab;

	private readonly List<GameObject> spawnedRows = new List<GameObject>();

	private void Awake()
	{
		this.skillsHeader.text = TextMachine.GetUI("stats_menu_skills");
	}

	private void OnEnable()
	{
		if(PlayerHud.Instance != null)
		{
			PlayerHud.Instance.PlayerRecordChanged += new Action<PlayerRecord>(this.DisplayRecord);
		}
		this.DisplayRecord(GameClient.Instance.GetLocalPlayerRecord());
	}

	private void OnDisable()
	{
		if(PlayerHud.Instance != null)
		{
			PlayerHud.Instance.PlayerRecordChanged -= new Action<PlayerRecord>(this.DisplayRecord);
		}
	}

	private void DisplayRecord(PlayerRecord playerToDisplay)
	{
		XpTargetList xplist = GameServer.Instance.pilotXpLevelTargets;
		// At max level the bar is full and the label shows a fixed message instead of numbers.
		if(xplist.IsMaxLevel(playerToDisplay.pilotLevel))
		{
			this.pilotXPBar.value = 1.0f;
			this.pilotXPValueLabel.text = TextMachine.GetUI("stats_menu_max_upgrades");
		}
		else
		{
			float pilotProgress = GameServer.Instance.pilotXpLevelTargets.XpSinceLevel(playerToDisplay.pilotXp, playerToDisplay.pilotLevel);
			float pilotTarget = GameServer.Instance.pilotXpLevelTargets.XpFromLevelStartToFinish(playerToDisplay.pilotLevel);

			// Example: 250 XP into a level needing 1000 gives a bar of 0.25 and the label
			// "250/1000"; the clamp stops overflow past 1.
			this.pilotXPBar.value = Mathf.Clamp(pilotProgress / pilotTarget, 0f, 1f);
			this.pilotXPValueLabel.text = string.Format("{0}/{1}", pilotProgress, pilotTarget);
		}
		this.PopulateSkillsAndBuffs(playerToDisplay);
	}
	
	private void PopulateSkillsAndBuffs(PlayerRecord playerRecord)
	{
		foreach(GameObject row in this.spawnedRows)
		{
			// The null check skips rows already destroyed elsewhere; Destroy itself takes effect
			// at the end of the frame.
			if(row != null)
			{
				UnityEngine.Object.Destroy(row);
			}
		}
		this.spawnedRows.Clear();
		// Stays true only when no skill or buff row is added, which triggers the "none" row below.
		bool foundSomething = true;
		// The template is hidden, so clones start inactive and each one is switched on after it is
		// created.
		this.skillItemPrefab.gameObject.SetActive(false);

		Pilot pilot = playerRecord.GetPilot();
		if(pilot != null)
		{
			Dictionary<string, int> skills = pilot.skills;
			List<string> skillNameList = new List<string>(skills.Keys);
			// Sorting the copied keys lists skills alphabetically by key; inactive skills are
			// skipped below.
			skillNameList.Sort();

			foreach(string key in skillNameList)
			{
				if(!pilot.IsSkillActive(key))
				{
					continue;
				}
				SkillConfig sk = SBConfig.Instance.GetSkillConfig(key);
				int level = skills[key];
				UGUIKeyValueItem skillItem = (UGUIKeyValueItem)UnityEngine.Object.Instantiate(this.skillItemPrefab);
				skillItem.gameObject.SetActive(true);
				this.spawnedRows.Add(skillItem.gameObject);
				skillItem.Key = sk.GetTitle(level);
				// The chained assignment clears both Value and Description so only the key text
				// shows.
				skillItem.Description = skillItem.Value = null;
				skillItem.transform.SetParent(this.skillsContainer, false);
				LayoutElement layoutElement = skillItem.GetComponent<LayoutElement>();
				if(layoutElement != null)
				{
					layoutElement.preferredHeight = 30f;
				}
				foundSomething = false;
			}
		}

		BuffList buffList = playerRecord.buffs;
		if(buffList == null)
		{		
			// A missing buff list is replaced by one built from null, so the sorted-stack call
			// still has an instance.
			buffList = new BuffList(null);
		}

		List<BuffList.BuffHudStack> stacks = buffList.GetSortedHudStacks(playerRecord);
		foreach(BuffList.BuffHudStack stack in stacks)
		{
			UGUIKeyValueItem buffItem = (UGUIKeyValueItem)UnityEngine.Object.Instantiate(this.skillItemPrefab);
			buffItem.gameObject.SetActive(true);
			this.spawnedRows.Add(buffItem.gameObject);
			// Stacked buffs use a formatted string with the title and count, e.g. count 3; a
			// single buff shows just its title.
			if(stack.count > 1)
			{
				buffItem.Key = TextMachine.FormatSafeUI("buff_hud_stacked", new object[] { stack.buff.title, stack.count }); 
			}
			else
			{
				buffItem.Key = stack.buff.title;
			}
			buffItem.Description = buffItem.Value = null;
			buffItem.transform.SetParent(this.skillsContainer, false);
			LayoutElement layoutElement = buffItem.GetComponent<LayoutElement>();
			if(layoutElement != null)
			{
				layoutElement.preferredHeight = 30f;
			}
			foundSomething = false;
		}

		if(foundSomething)
		{
			UGUIKeyValueItem noneItem = (UGUIKeyValueItem)UnityEngine.Object.Instantiate(this.skillItemPrefab);
			noneItem.gameObject.SetActive(true);
			this.spawnedRows.Add(noneItem.gameObject);
			noneItem.Key = TextMachine.GetUI("stats_menu_none");
			noneItem.Description = noneItem.Value = null;
			noneItem.transform.SetParent(this.skillsContainer, false);
		}
	}
}
