/*
 * Builds and refreshes a pilot skill-tree screen from pooled UI pieces. PilotSkillCollectionUI
 * spawns one PilotSkillGroupUI per group id from the shared "UI" SpawnPool. Each group spawns one
 * PilotSkillNodeUI per configured skill, or a single node for a faux group that has no skill
 * config. The collection then hands those nodes to PilotSchoolUI row by row, padding gaps with
 * hidden placeholders. Lock and "choice" state is worked out per group from the pilot's
 * requirements and owned skills and pushed to every node through UpdateState; PilotSkillInfoUI
 * draws the detail panel for one selected id. Spawned children are despawned in Reset, so Init can
 * run again on a reused instance.
 */
using System;
using System.Collections.Generic;
using PathologicalGames;
using VeldeNia.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PilotSkillCollectionUI : MonoBehaviour
{
	[SerializeField]
	private RectTransform Content;
	[SerializeField]
	private RectTransform SkillGroupPrefab;
	[SerializeField]
	private RectTransform SkillNodePlaceholderPrefab;

	/// <summary>
	/// Every object this collection spawned (group columns and placeholders), kept so Reset can
	/// despawn all of them.
	/// </summary>
	private List<RectTransform> items;
	/// <summary>
	/// Group components in the same order as groupIds; Init walks this order to interleave nodes
	/// row by row.
	/// </summary>
	private List<PilotSkillGroupUI> groups;

	[SerializeField]
	private LayoutGroup Layout; // may have a VerticalLayoutGroup or HorizontalLayoutGroup

	private SpawnPool pool;
	private SkillTreeConfig skillTree;
	/// <summary>
	/// Largest skill count among the groups, with faux groups counted as 1; it gives the number of
	/// rows and the height in SetSpacerForMinHeight.
	/// </summary>
	private int maxGroupSize;
	private int rankStart;
	private int rankEnd;

	private void Awake()
	{
		this.items = new List<RectTransform>();
		this.groups = new List<PilotSkillGroupUI>();
	}

	/// <summary>
	/// Detaches and despawns every spawned item and empties both lists, so a reused collection
	/// starts with no children.
	/// </summary>
	private void Reset()
	{
		foreach (RectTransform item in items)
		{
			item.SetParent(null, false);
			pool.Despawn(item);
		}
		items.Clear();
		groups.Clear();
	}

	/// <summary>
	/// The pool must be resolved before Reset, since Reset despawns into it. The rank range comes
	/// from each group's relevant rank: zero ranks are skipped for the start but not for the end.
	/// For ranks 3, 0 and 5, start is 3 and end is 5. If every rank is 0, both fall back to 1.
	/// </summary>
	public void Init(PilotSchoolUI top, List<string> groupIds)
	{
		if (this.pool == null)
		{
			this.pool = PoolManager.Pools["UI"];
		}

		Reset();

		this.skillTree = SBConfig.Instance.skillTreeConfig;
		this.rankStart = 0;
		this.rankEnd = 0;

		this.maxGroupSize = 0;
		foreach (string categoryId in groupIds)
		{
			RectTransform groupRectTrf = this.pool.Spawn(this.SkillGroupPrefab) as RectTransform;
			groupRectTrf.SetParent(this.Content, false);
			groupRectTrf.SetAsLastSibling();
			items.Add(groupRectTrf);
			PilotSkillGroupUI groupUI = groupRectTrf.GetComponent<PilotSkillGroupUI>();
			groupUI.Init(top, categoryId);
			groups.Add(groupUI);

			SkillGroupConfig groupConfig = skillTree.GetGroup(categoryId);
			// Faux groups (no config) count as one row.
			int groupSize = (groupConfig != null ? groupConfig.skills.Length : 1);
			if (this.maxGroupSize < groupSize)
			{
				this.maxGroupSize = groupSize;
			}

			int groupRank = 0;
			if (groupConfig != null)
			{
				groupRank = groupConfig.GetRelevantRank();
			}
			else
			{
				// A null config is taken to mean a faux group, whose rank comes from the faux
				// group description instead.
				PilotSchoolUI.FauxSkillGroup fauxGroup = top.GetFauxSkillGroup(categoryId);
				groupRank = fauxGroup.relevantRank;
			}
			if (groupRank != 0 && (this.rankStart == 0 || this.rankStart > groupRank))
			{
				this.rankStart = groupRank;
			}
			if (this.rankEnd == 0 || this.rankEnd < groupRank)
			{
				this.rankEnd = groupRank;
			}
		}
		if (this.rankStart == 0)
		{
			this.rankStart = 1;
		}
		if (this.rankEnd == 0)
		{
			this.rankEnd = 1;
		}

		// Nodes are registered row-major: for row i, each group adds its i-th node, or a
		// placeholder when it is shorter, and then placeholders fill up to maxGroupsPerCollection.
		// With 2 groups, a maximum of 3 per collection and maxGroupSize 2, each row adds 2 entries
		// plus 1 placeholder, giving 6 in total. If groups outnumber the maximum, the inner count
		// is negative and no extra placeholders are added.
		for (int i = 0; i < maxGroupSize; ++i)
		{
			foreach (PilotSkillGroupUI group in this.groups)
			{
				List<RectTransform> navItems = group.navItems;
				if (i < navItems.Count)
				{
					top.AddTreeNode(navItems[i], group.Content);
				}
				else
				{
					this.AddPlaceholderNode(top);
				}
			}
			for (int j = 0; j < this.skillTree.maxGroupsPerCollection - this.groups.Count; ++j)
			{
				this.AddPlaceholderNode(top);
			}
		}

		// Clears any spacer left by an earlier use; callers add one afterwards with the SetSpacer
		// methods.
		this.Layout.padding.bottom = 0;
	}

	public void UpdateState()
	{
		foreach (PilotSkillGroupUI group in this.groups)
		{
			group.UpdateState();
		}
	}

	/// <summary>
	/// Placeholders are spawned inactive and tracked in items, so Reset despawns them with the
	/// groups.
	/// </summary>
	private void AddPlaceholderNode(PilotSchoolUI top)
	{
		RectTransform nodeRectTrf = this.pool.Spawn(this.SkillNodePlaceholderPrefab) as RectTransform;
		nodeRectTrf.gameObject.SetActive(false);
		items.Add(nodeRectTrf);
		RectTransform rectTrf = nodeRectTrf.GetComponent<RectTransform>();
		top.AddTreeNode(rectTrf, this.Content);
	}

	private void OnDespawned()
	{
		Reset();
	}

	public int GetRankStart()
	{
		return this.rankStart;
	}

	public int GetRankEnd()
	{
		return this.rankEnd;
	}

	public void SetSpacer(float amount)
	{
		this.Layout.padding.bottom = (int)amount;
	}

	/// <summary>
	/// The height is derived as maxGroupSize * 85 - 5. For 3 rows that gives 250, so a requested
	/// height of 300 sets a bottom padding of 50. If the height is already reached, the padding is
	/// left as it is.
	/// </summary>
	public void SetSpacerForMinHeight(float height)
	{
		int currentHeight = this.maxGroupSize * 85 - 5;
		if (currentHeight < height)
		{
			SetSpacer((float)(height - currentHeight));
		}
	}

	/// <summary>
	/// The minimum height is ranks * 35 minus the spacing. For example, 4 ranks with a spacing of
	/// 20 require 120.
	/// </summary>
	public void SetSpacerForRankDiff(int ranks, float collectionSpacing)
	{
		SetSpacerForMinHeight((ranks * 35) - collectionSpacing);
	}
}

public class PilotSkillGroupUI : MonoBehaviour
{
	public RectTransform Content;
	[SerializeField]
	private RectTransform SkillNodePrefab;

	/// <summary>
	/// Spawned node objects, owned by this group and despawned in Reset.
	/// </summary>
	private List<RectTransform> items;
	private List<PilotSkillNodeUI> nodes;
	[HideInInspector]
	public List<RectTransform> navItems;
	private PilotSchoolUI top;
	private SpawnPool pool;
	private string id;
	private SkillGroupConfig config;

	private void Awake()
	{
		this.items = new List<RectTransform>();
		this.navItems = new List<RectTransform>();
		this.nodes = new List<PilotSkillNodeUI>();
	}

	private void Reset()
	{
		foreach (RectTransform item in items)
		{
			item.SetParent(null, false);
			pool.Despawn(item);
		}
		items.Clear();
		navItems.Clear();
		nodes.Clear();
	}

	/// <summary>
	/// id and config are assigned before Reset and IsLocked because IsLocked reads them. Without a
	/// config, one node is created with null group config and groupEmpty equal to locked. Otherwise
	/// every skill gets a node, and groupEmpty is true when the group is locked or the pilot owns
	/// none of its skills.
	/// </summary>
	public void Init(PilotSchoolUI top, string id)
	{
		if (this.pool == null)
		{
			this.pool = PoolManager.Pools["UI"];
		}

		this.top = top;
		this.id = id;
		this.config = SBConfig.Instance.skillTreeConfig.GetGroup(id);

		Reset();

		Pilot pilot = top.GetPilot();
		bool locked = IsLocked();

		if (this.config == null)
		{
			// empty space for Faux groups

			RectTransform holderRectTrf = this.pool.Spawn(this.SkillNodePrefab) as RectTransform;
			this.items.Add(holderRectTrf);
			RectTransform navRectTrf = holderRectTrf.GetComponent<RectTransform>();
			this.navItems.Add(navRectTrf);
			PilotSkillNodeUI nodeUI = holderRectTrf.GetComponent<PilotSkillNodeUI>();
			nodeUI.Init(top, null, id, locked, locked);
			this.nodes.Add(nodeUI);

			return;
		}

		bool groupEmpty = true;
		if (!locked)
		{
			foreach (string skillId in config.skills)
			{
				if (pilot.skills.ContainsKey(skillId))
				{
					groupEmpty = false;
					break;
				}
			}
		}

		foreach (string skillId in config.skills)
		{
			RectTransform nodeRectTrf = this.pool.Spawn(this.SkillNodePrefab) as RectTransform;
			this.items.Add(nodeRectTrf);
			RectTransform rectTrf = nodeRectTrf.GetComponent<RectTransform>();
			this.navItems.Add(rectTrf);
			PilotSkillNodeUI nodeUI = nodeRectTrf.GetComponent<PilotSkillNodeUI>();
			nodeUI.Init(top, this.config, skillId, groupEmpty, locked);
			this.nodes.Add(nodeUI);
		}
	}

	public string GetId()
	{
		return this.id;
	}

	public SkillGroupConfig GetSkillGroup()
	{
		return this.config;
	}

	/// <summary>
	/// Uses the group config's requirements, or the faux group's requirements when there is no
	/// config. The result is the negation of the pilot's requirement check against the local
	/// player's data.
	/// </summary>
	private bool IsLocked()
	{
		PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();
		PlayerData data = record.playerData;
		Pilot pilot = top.GetPilot();
		if (this.config != null)
		{
			return !pilot.CheckGroupRequirementMatch(data, this.config.requirements, false);
		}
		else
		{
			PilotSchoolUI.FauxSkillGroup fauxGroup = top.GetFauxSkillGroup(this.id);
			return !pilot.CheckGroupRequirementMatch(data, fauxGroup.requirements, false);
		}
	}

	/// <summary>
	/// Repeats the lock and groupEmpty rules from Init without respawning, then passes the result
	/// to every node.
	/// </summary>
	public void UpdateState()
	{
		Pilot pilot = top.GetPilot();
		bool locked = IsLocked();
		bool groupEmpty = true;
		if (this.config == null)
		{
			// empty space for Faux groups
			groupEmpty = locked;
		}
		else if (!locked)
		{
			foreach (string skillId in config.skills)
			{
				if (pilot.skills.ContainsKey(skillId))
				{
					groupEmpty = false;
					break;
				}
			}
		}

		foreach (PilotSkillNodeUI nodeUI in this.nodes)
		{
			nodeUI.UpdateState(groupEmpty, locked);
		}
	}

	private void OnDespawned()
	{
		Reset();
		top = null;
	}
}

public class PilotSkillInfoUI : MonoBehaviour
{
	[SerializeField]
	private TMP_Text Title;
	[SerializeField]
	private TMP_Text Details;
	[SerializeField]
	private Image Icon;
	/// <summary>
	/// The sprite assigned in the Inspector, captured in Awake and used whenever an icon can't be
	/// resolved.
	/// </summary>
	private Sprite iconUnknown;
	[SerializeField]
	private Image Highlight;
	[SerializeField]
	private Color TitleColorAcquiredOrChoice;
	[SerializeField]
	private Color TitleColorNotAcquired;
	[SerializeField]
	private Color IconColorAcquired;
	[SerializeField]
	private Color IconColorNotAcquired;
	[SerializeField]
	private Color ClassUnlockIconColorUnlocked;
	[SerializeField]
	private Color ClassUnlockIconColorLocked;

	private PilotSchoolUI top;
	private string id;
	private SkillConfig config;
	private Color highlightColor;

	/// <summary>
	/// Stores the Inspector highlight color and then hides the highlight; Init restores the stored
	/// color only for the selected entry.
	/// </summary>
	private void Awake()
	{
		this.iconUnknown = this.Icon.sprite;
		this.highlightColor = this.Highlight.color;
		this.Highlight.color = Color.clear;
	}

	/// <summary>
	/// Passed as the level delegate when building effect text: pilot-sourced effects use the given
	/// level, and every other source uses level 1.
	/// </summary>
	public int GetLevelBySource(int contextLevel, StatMod.LevelingSource levelingSource)
	{
		if (levelingSource == StatMod.LevelingSource.Pilot)
		{
			return contextLevel;
		}
		return 1;
	}

	/// <summary>
	/// A null skill config means a faux entry: a rank badge shows the first parsed badge sprite and
	/// color, and a class unlock shows the first unlock icon that isn't empty. For a real skill,
	/// level 0 or less means not acquired, but the text is built for level 1. Unacquired skills
	/// keep full formatting only when the group is still an open choice and unlocked.
	/// </summary>
	public void Init(PilotSchoolUI top, string id, int level, bool selected, bool groupEmpty, bool locked)
	{
		this.top = top;
		this.id = id;
		this.config = SBConfig.Instance.GetSkillConfig(id);
		if (this.config == null)
		{
			// faux cases
			PilotSchoolUI.FauxSkillGroup fauxGroup = this.top.GetFauxSkillGroup(id);
			PilotSchoolUI.FauxSkillGroupType type = fauxGroup.type;
			switch (type)
			{
				case PilotSchoolUI.FauxSkillGroupType.RankBadge:
					this.Title.text = TextMachine.GetUI("faux_group_rank_badge_info_title");
					this.Title.color = locked ? this.TitleColorNotAcquired : this.TitleColorAcquiredOrChoice;
					this.Details.text = string.Format(TextMachine.GetUI("faux_group_rank_badge_info_desc"), fauxGroup.relevantRank);

					List<UIBadges.Entry> badgesData = new List<UIBadges.Entry>();
					UIBadges.ParseBadgesString(fauxGroup.detail, ref badgesData);
					if (badgesData.Count > 0)
					{
						UIBadges.Entry badge = badgesData[0];
						Sprite badgeSprite = this.top.BadgeSpriteCatalog.GetByName(badge.Sprite);
						this.Icon.sprite = badgeSprite;
						this.Icon.color = badge.Color;
					}
					else
					{
						this.Icon.sprite = this.iconUnknown;
						this.Icon.color = Color.white;
					}
					break;
				case PilotSchoolUI.FauxSkillGroupType.ClassUnlock:
					// A class unlock with no requirements uses the "_start" title variant.
					if (fauxGroup.requirements != null && fauxGroup.requirements.Length > 0)
					{
						this.Title.text = TextMachine.GetUI("faux_group_class_unlock_info_title");
					}
					else
					{
						this.Title.text = TextMachine.GetUI("faux_group_class_unlock_info_title_start");
					}
					this.Title.color = locked ? this.TitleColorNotAcquired : this.TitleColorAcquiredOrChoice;
					this.Details.text = TextMachine.GetPlaneVariantFlavor(fauxGroup.detail, "default");

					List<ClassUnlock> unlocks = SBConfig.Instance.GetClassUnlockConfig().GetUnlocksForClass(fauxGroup.detail);
					string variantSkillTreeIcon = null;
					foreach (ClassUnlock unlock in unlocks)
					{
						if (!String.IsNullOrEmpty(unlock.skillTreeIcon))
						{
							variantSkillTreeIcon = unlock.skillTreeIcon;
							break;
						}
					}
					// If no unlock has an icon, or Resources.Load returns null, the captured
					// unknown sprite is used.
					Sprite icon = (variantSkillTreeIcon == null ? iconUnknown : Resources.Load<Sprite>("SkillIcons/" + variantSkillTreeIcon));
					if (icon == null)
					{
						icon = this.iconUnknown;
					}
					this.Icon.sprite = icon;
					this.Icon.color = locked ? this.ClassUnlockIconColorLocked : this.ClassUnlockIconColorUnlocked;
					break;
			}

			if (selected)
			{
				this.Highlight.color = highlightColor;
			}
			else
			{
				this.Highlight.color = Color.clear;
			}
			return;
		}

		// actual skill case
		bool acquired = level > 0;
		if (level <= 0)
		{
			level = 1;
		}
		this.Title.text = this.config.GetTitle(level, true);
		// Upgrade info is asked for only when the skill is owned and below its maxLevel.
		bool canUpgrade = acquired && level < this.config.maxLevel;

		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		string desc = TextMachine.GetSkillDescription(this.config.id);
		if (!string.IsNullOrEmpty(desc))
		{
			sb.Append(String.Format("<i>{0}</i>\n\n", desc));
		}
		string effectsText;
		this.config.GetPrettyEffectsString(out effectsText, level, new PlayerClassConfig.GetLevelBySource(this.GetLevelBySource), canUpgrade);
		sb.Append(effectsText);
		if (acquired || (groupEmpty && !locked))
		{
			this.Title.color = this.TitleColorAcquiredOrChoice;
			this.Details.text = sb.ToString();
		}
		else
		{
			this.Title.color = this.TitleColorNotAcquired;
			// Removes opening color and italic tags so the greyed title isn't paired with colored
			// or italic details.
			this.Details.text = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "<(color|i)[^>]*>", String.Empty);
		}

		Sprite skillIcon = (config.icon == null ? this.iconUnknown : Resources.Load<Sprite>("SkillIcons/" + config.icon));
		if (skillIcon == null)
		{
			skillIcon = this.iconUnknown;
		}
		this.Icon.sprite = skillIcon;
		if (acquired)
		{
			this.Icon.color = this.IconColorAcquired;
		}
		else
		{
			this.Icon.color = this.IconColorNotAcquired;
		}

		if (selected)
		{
			this.Highlight.color = highlightColor;
		}
		else
		{
			this.Highlight.color = Color.clear;
		}
	}

	/// <summary>
	/// Forwards the stored id, which is a skill id or a faux group id, to
	/// PilotSchoolUI.SelectSkill.
	/// </summary>
	public void Click()
	{
		this.top.SelectSkill(this.id);
	}
}

public class PilotSkillNodeUI : MonoBehaviour
{
	[SerializeField]
	private Image Back;
	[SerializeField]
	private Image Icon;
	private Sprite iconUnknown;
	[SerializeField]
	private GameObject LabelContainer;
	[SerializeField]
	private TMP_Text Label;
	[SerializeField]
	private TMP_Text Level;
	[SerializeField]
	private Color BackColorAcquired;
	[SerializeField]
	private Color BackColorChoice;
	[SerializeField]
	private Color BackColorNotAcquired;
	[SerializeField]
	private Color BackColorLocked;
	[SerializeField]
	private Color IconColorAcquired;
	[SerializeField]
	private Color IconColorChoice;
	[SerializeField]
	private Color IconColorNotAcquired;
	[SerializeField]
	private Color IconColorLocked;
	[SerializeField]
	private Color ClassUnlockIconColorUnlocked;
	[SerializeField]
	private Color ClassUnlockIconColorLocked;
	[SerializeField]
	private Color RankBadgeIconColorLocked;
	[SerializeField]
	private GameObject Lock;
	[SerializeField]
	private GameObject AcquiredEdge;

	private PilotSchoolUI top;
	private string id;
	private SkillGroupConfig group;
	private SkillConfig config;
	private PilotSchoolUI.FauxSkillGroupType fauxGroupType;
	/// <summary>
	/// Badge color saved at Init, because UpdateState reapplies it, and tints it when locked, on
	/// every refresh.
	/// </summary>
	private Color fauxIconColor;

	private void Awake()
	{
		this.iconUnknown = this.Icon.sprite;
	}

	/// <summary>
	/// Both branches finish by calling UpdateState, so colors, lock and level are set as soon as
	/// the node is initialized. Faux nodes always hide the label. Real skills show it only when
	/// config.label isn't empty.
	/// </summary>
	public void Init(PilotSchoolUI top, SkillGroupConfig group, string id, bool groupEmpty, bool locked)
	{
		this.top = top;
		this.group = group;
		this.id = id;
		this.config = SBConfig.Instance.GetSkillConfig(id);
		if (this.config == null)
		{
			// faux cases
			PilotSchoolUI.FauxSkillGroup fauxGroup = this.top.GetFauxSkillGroup(id);
			this.fauxGroupType = fauxGroup.type;
			PilotSchoolUI.FauxSkillGroupType type = fauxGroup.type;
			switch (type)
			{
				case PilotSchoolUI.FauxSkillGroupType.RankBadge:
					List<UIBadges.Entry> badgesData = new List<UIBadges.Entry>();
					UIBadges.ParseBadgesString(fauxGroup.detail, ref badgesData);
					if (badgesData.Count > 0)
					{
						UIBadges.Entry badge = badgesData[0];
						Sprite badgeSprite = this.top.BadgeSpriteCatalog.GetByName(badge.Sprite);
						this.Icon.sprite = badgeSprite;
						this.fauxIconColor = badge.Color;
					}
					else
					{
						this.Icon.sprite = this.iconUnknown;
						this.fauxIconColor = Color.white;
					}
					this.LabelContainer.SetActive(false);
					UpdateState(groupEmpty, locked);
					break;
				case PilotSchoolUI.FauxSkillGroupType.ClassUnlock:
					List<ClassUnlock> unlocks = SBConfig.Instance.GetClassUnlockConfig().GetUnlocksForClass(fauxGroup.detail);
					string variantSkillTreeIcon = null;
					foreach (ClassUnlock unlock in unlocks)
					{
						if (!String.IsNullOrEmpty(unlock.skillTreeIcon))
						{
							variantSkillTreeIcon = unlock.skillTreeIcon;
							break;
						}
					}
					Sprite icon = (variantSkillTreeIcon == null ? iconUnknown : Resources.Load<Sprite>("SkillIcons/" + variantSkillTreeIcon));
					if (icon == null)
					{
						icon = this.iconUnknown;
					}
					this.Icon.sprite = icon;
					this.LabelContainer.SetActive(false);
					UpdateState(groupEmpty, locked);
					break;
			}
			return;
		}

		// actual skill case
		Sprite skillIcon = (config.icon == null ? this.iconUnknown : Resources.Load<Sprite>("SkillIcons/" + config.icon));
		if (skillIcon == null)
		{
			skillIcon = this.iconUnknown;
		}
		this.Icon.sprite = skillIcon;
		if (!string.IsNullOrEmpty(this.config.label))
		{
			this.LabelContainer.SetActive(true);
			this.Label.text = this.config.label;
		}
		else
		{
			this.LabelContainer.SetActive(false);
		}
		UpdateState(groupEmpty, locked);
	}

	/// <summary>
	/// For a real skill, the level is looked up in pilot.skills with 0 passed as the default. The
	/// state order is acquired, then locked, then choice (groupEmpty), then not acquired. For faux
	/// nodes the level is 1 when unlocked and 0 when locked, so the acquired edge marks unlocked
	/// faux nodes.
	/// </summary>
	public void UpdateState(bool groupEmpty, bool locked)
	{
		Pilot pilot = top.GetPilot();
		int level = (locked ? 0 : 1);
		if (config != null)
		{
			level = pilot.skills.GetDefault(config.id, 0);
		}
		if (config != null)
		{
			if (level > 0)
			{
				this.Icon.color = this.IconColorAcquired;
				this.Back.color = this.BackColorAcquired;
			}
			else if (locked)
			{
				this.Icon.color = this.IconColorLocked;
				this.Back.color = this.BackColorLocked;
			}
			else if (groupEmpty)
			{
				this.Icon.color = this.IconColorChoice;
				this.Back.color = this.BackColorChoice;
			}
			else
			{
				this.Icon.color = this.IconColorNotAcquired;
				this.Back.color = this.BackColorNotAcquired;
			}
		}
		else
		{
			switch (this.fauxGroupType)
			{
				case PilotSchoolUI.FauxSkillGroupType.RankBadge:
					if (!locked)
					{
						this.Icon.color = this.fauxIconColor;
						this.Back.color = this.BackColorAcquired;
					}
					else
					{
						// Color multiplication tints component by component, so the badge keeps
						// its hue but is dimmed by RankBadgeIconColorLocked.
						this.Icon.color = this.fauxIconColor * this.RankBadgeIconColorLocked;
						this.Back.color = this.BackColorLocked;
					}
					break;
				case PilotSchoolUI.FauxSkillGroupType.ClassUnlock:
					if (!locked)
					{
						this.Icon.color = this.ClassUnlockIconColorUnlocked;
						this.Back.color = this.BackColorAcquired;
					}
					else
					{
						this.Icon.color = this.ClassUnlockIconColorLocked;
						this.Back.color = this.BackColorLocked;
					}
					break;
			}
		}
		// The label and level text reuse the icon color chosen above.
		this.Label.color = this.Level.color = this.Icon.color;
		this.Lock.SetActive(locked);
		this.AcquiredEdge.SetActive(level > 0);
		// The level number appears only for real skills that can go past level 1. An unowned skill
		// shows 1 rather than 0.
		if (this.config != null && this.config.maxLevel > 1)
		{
			this.Level.gameObject.SetActive(true);
			this.Level.text = (level <= 0 ? 1 : level).ToString();
		}
		else
		{
			this.Level.gameObject.SetActive(false);
		}
	}

	public string GetId()
	{
		return this.id;
	}

	public SkillConfig GetSkill()
	{
		return this.config;
	}

	public SkillGroupConfig GetSkillGroup()
	{
		return this.group;
	}

	public void Click()
	{
		this.top.SelectNode(this);
	}

	/// <summary>
	/// Clears the screen reference when the pool despawns this node; Init sets it again on reuse.
	/// </summary>
	private void OnDespawned()
	{
		this.top = null;
	}
}

public class PilotSkillRequirementUI : MonoBehaviour
{
	[SerializeField]
	private GameObject Checkbox;
	[SerializeField]
	private GameObject Checkmark;
	[SerializeField]
	private TMP_Text Label;
	[SerializeField]
	private Color LabelColorSatisfied;
	[SerializeField]
	private Color LabelColorNotSatisfied;

	/// <summary>
	/// Informational rows hide the checkbox and always use the satisfied color, whatever satisfied
	/// is.
	/// </summary>
	public void Init(string label, bool satisfied, bool informational = false)
	{
		this.Label.text = label;
		if (informational)
		{
			this.Checkbox.SetActive(false);
			this.Label.color = LabelColorSatisfied;
		}
		else
		{
			this.Checkbox.SetActive(true);
			this.Checkmark.SetActive(satisfied);
			this.Label.color = satisfied ? this.LabelColorSatisfied : this.LabelColorNotSatisfied;
		}
	}

	/// <summary>
	/// Reads and toggles the whole checkbox object, not just the checkmark.
	/// </summary>
	public bool CheckMarkVisible
	{
		get
		{
			return this.Checkbox.activeSelf;
		}

		set
		{
			this.Checkbox.SetActive(value);
		}
	}
}

public class PilotTimelineNodeUI : MonoBehaviour
{
	[SerializeField]
	private Image Icon;
	[SerializeField]
	private Color IconColorActive;
	[SerializeField]
	private Color IconColorInactive;
	[SerializeField]
	private float MinorScaleFactor;
	[SerializeField]
	private float MajorVerticalOffset;

	/// <summary>
	/// Assigned in Awake from GetComponent, so it holds the node's RectTransform.
	/// </summary>
	public RectTransform transform;
	private float majorHeight;
	private RectTransform followTransform;
	private RectTransform followTransformSecondary;
	private float followPercentage;
	private RectTransform lineUpdating;
	private RectTransform lineStart;

	private void Awake()
	{
		this.transform = base.GetComponent<RectTransform>();
		// The unscaled height is captured before Init applies MinorScaleFactor and is used for the
		// offset in Update.
		this.majorHeight = this.transform.sizeDelta.y;
	}

	/// <summary>
	/// Line tracking is cleared so a reused node doesn't keep resizing an earlier line. Update is
	/// called at once so the node is placed before the next frame.
	/// </summary>
	public void Init(bool majorNode, bool active, RectTransform followTransform, RectTransform followTransformSecondary = null, float followPercentage = 0.0f)
	{
		this.followTransform = followTransform;
		this.followTransformSecondary = followTransformSecondary;
		this.followPercentage = followPercentage;

		this.lineUpdating = null;
		this.lineStart = null;

		if (majorNode)
		{
			this.transform.localScale = Vector3.one;
		}
		else
		{
			this.transform.localScale = Vector3.one * this.MinorScaleFactor;
		}

		if (active)
		{
			this.Icon.color = IconColorActive;
		}
		else
		{
			this.Icon.color = IconColorInactive;
		}

		this.transform.localPosition = Vector3.zero;
		Update();
	}

	/// <summary>
	/// With one target, the node takes the target's world y and then shifts by MajorVerticalOffset
	/// in anchored space. With two targets, its anchored y blends between them by followPercentage,
	/// each end moved by partingHeight. For example, majorHeight 40 and MinorScaleFactor 0.5 give
	/// partingHeight 10. With y values of 100 and 0 and a percentage of 0.25, the result is 90 *
	/// 0.75 + 10 * 0.25 = 70.
	/// </summary>
	private void Update()
	{
		if (this.followTransformSecondary == null)
		{
			Vector3 newPosition = this.transform.position;
			newPosition.y = this.followTransform.position.y;
			this.transform.position = newPosition;

			Vector2 vertOffset = this.transform.anchoredPosition;
			vertOffset.y += this.MajorVerticalOffset;
			this.transform.anchoredPosition = vertOffset;
		}
		else
		{
			float partingHeight = (this.majorHeight * (1f - this.MinorScaleFactor)) / 2f;
			Vector2 newPosition = this.transform.anchoredPosition;
			newPosition.y = (this.followTransform.anchoredPosition.y - partingHeight) * (1f - this.followPercentage)
							+ (this.followTransformSecondary.anchoredPosition.y + partingHeight) * this.followPercentage;
			this.transform.anchoredPosition = newPosition;
		}

		// The tracked line's height is the vertical gap from lineStart down to this node. It is
		// only written when it changes.
		if (this.lineUpdating != null)
		{
			float lineHeight = this.lineStart.anchoredPosition.y - this.transform.anchoredPosition.y;
			if (lineHeight != this.lineUpdating.sizeDelta.y)
			{
				Vector2 newSizeDelta = this.lineUpdating.sizeDelta;
				newSizeDelta.y = lineHeight;
				this.lineUpdating.sizeDelta = newSizeDelta;
			}
		}
	}

	/// <summary>
	/// Only one line is tracked at a time; a later call replaces the earlier line and start.
	/// </summary>
	public void AddLineUpdate(RectTransform line, RectTransform start)
	{
		this.lineUpdating = line;
		this.lineStart = start;
		Update();
	}
}

public class PlaneIconPanel : MonoBehaviour
{
	public Transform icon;

	/// <summary>
	/// Any existing icon is torn down first, so the panel holds at most one. The new icon is
	/// centered on the average of the rect's four world corners, then its local z is set to -150.
	/// </summary>
	public void ShowIcon(RectTransform rectTrf, string art, Decoration decoration)
	{
		HideIcon();

		this.icon = UGUIPlaneListItem.SetupPlaneIcon(rectTrf, art, 0.5f, 5f, new Color(), decoration, null);
		Vector3[] corners = new Vector3[4];
		rectTrf.GetWorldCorners(corners);
		Vector3 center = new Vector3();
		foreach (Vector3 corner in corners)
		{
			center += corner;
		}
		center /= corners.Length;
		this.icon.position = center;
		Vector3 localPos = this.icon.localPosition;
		localPos.z = -150f;
		this.icon.localPosition = localPos;
	}

	public void HideIcon()
	{
		if (this.icon != null)
		{
			UGUIPlaneListItem.TeardownPlaneIcon(this.icon);
			this.icon = null;
		}
	}
}
