/*
 * Holds the whole skill tree as a list of groups. After loading it builds two lookups: group id to
 * group, and skill id to the group that contains that skill. FromDoc must run before GetGroup or
 * GetGroupForSkill, since only FromDoc fills the lookups.
 */
using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;

#pragma warning disable 0649 // disable "field is never assigned" warnings, since Unity does it!
#pragma warning disable 0169 // disable "field is never used" warnings, since Unity does it!
#pragma warning disable 0414 // disable "field is assigned but never used" warnings, since Unity does it!

public class SkillTreeConfig {
	[ConfigMandatory]
	public SkillGroupConfig[] groups;

	public int maxGroupsPerCollection = 4;

	[ConfigIgnore]
	private Dictionary<string, SkillGroupConfig> groupDict;
	[ConfigIgnore]
	private Dictionary<string, SkillGroupConfig> skillGroupMap;

	public SkillTreeConfig() {
	}

	public static SkillTreeConfig FromDoc(SkillTreeConfig existing, DarkConfig.DocNode doc) {
		if(existing == null) { existing = new SkillTreeConfig(); }
		ConfigReifier.SetFieldsOnObject(ref existing, doc);

		// build a lookup for the groups and their skills
		existing.groupDict = new Dictionary<string, SkillGroupConfig>();
		existing.skillGroupMap = new Dictionary<string, SkillGroupConfig>();
		// Dictionary.Add throws on a repeated key. Loading therefore fails if two groups share an
		// id, or if one skill id appears in two groups or twice in one group.
		foreach(var group in existing.groups) {
			existing.groupDict.Add(group.id, group);
			foreach(var skillId in group.skills) {
				existing.skillGroupMap.Add(skillId, group);
			}
		}

		return existing;
	}

	public SkillGroupConfig GetGroup(string id) {
		return groupDict.GetDefault(id);
	}

	public SkillGroupConfig GetGroupForSkill(string id) {
		return skillGroupMap.GetDefault(id);
	}
}
