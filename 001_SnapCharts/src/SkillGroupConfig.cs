/*
 * Describes skill groups in a skill tree and the requirements that unlock them. A group holds its
 * id, the skill ids it contains and a list of requirements. Each requirement can test pilot rank
 * or the highest level reached in a plane class, and can nest or, not and and lists of further
 * requirements. A requirement can be rendered as one plain sentence, or as localized lines each
 * flagged met or unmet for a given player. It can also be reduced to the lowest pilot rank it
 * mentions.
 */
using System.Linq;
using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;

#pragma warning disable 0649 // disable "field is never assigned" warnings, since Unity does it!
#pragma warning disable 0169 // disable "field is never used" warnings, since Unity does it!
#pragma warning disable 0414 // disable "field is assigned but never used" warnings, since Unity does it!

public class SkillGroupConfig {
	[ConfigMandatory]
	public string id;
	public SkillGroupRequirementConfig[] requirements;
	[ConfigMandatory]
	public string[] skills;

	public SkillGroupConfig() {
	}

	public static SkillGroupConfig FromDoc(SkillGroupConfig existing, DarkConfig.DocNode doc) {
		if(existing == null) { existing = new SkillGroupConfig(); }
		ConfigReifier.SetFieldsOnObject(ref existing, doc);
		return existing;
	}

	/// <summary>
	/// Zero means no positive pilot rank appears anywhere in the requirements.
	/// </summary>
	public int GetRelevantRank() {
		return SkillGroupRequirementConfig.GetRelevantRank(requirements);
	}

	/// <summary>
	/// Returns true with the list unchanged when there are no requirements. If any requirement
	/// can't be shown line by line, the partial lines already added are dropped. They are replaced
	/// with one plain-text sentence marked unmet, and false is returned.
	/// </summary>
	public bool GetPrettyRequirementsString(PlayerData playerData, ref List<KeyValuePair<string, bool>> prettyReqs) {
		if(requirements == null || requirements.Length <= 0) return true;

		if(SkillGroupRequirementConfig.ToPrettyString(playerData, requirements, ref prettyReqs)) {
			return true;
		} else {
			prettyReqs.Clear();
			prettyReqs.Add(new KeyValuePair<string, bool>(SkillGroupRequirementConfig.ToString(requirements), false));
			return false;
		}
	}
}

public class SkillGroupRequirementConfig {
	public int? pilotLevelAboveOrEq;
	public SkillGroupClassLevelRequirement classLevelReached;
	public SkillGroupRequirementConfig[] or;
	public SkillGroupRequirementConfig[] not;
	public SkillGroupRequirementConfig[] and;

	public SkillGroupRequirementConfig() {
	}

	/// <summary>
	/// Joins each set part with " or " when isOr is true and with " and " otherwise; the first flag
	/// keeps a separator from leading the text. With rank 10, class level 3 and isOr false, the
	/// result reads "Pilot Rank 10 and Reach &lt;class name&gt; Level 3".
	/// </summary>
	public string ToString(bool isOr = false) {
		var output = new System.Text.StringBuilder();
		var first = true;

		if(pilotLevelAboveOrEq.HasValue) {
			if(first) {
				first = false;
			} else if(isOr) {
				output.Append(" or ");
			} else {
				output.Append(" and ");
			}
			output.Append(string.Format("Pilot Rank {0}", pilotLevelAboveOrEq.Value));
		}
		if(classLevelReached != null) {
			if(first) {
				first = false;
			} else if(isOr) {
				output.Append(" or ");
			} else {
				output.Append(" and ");
			}
			output.Append(string.Format("Reach {0} Level {1}", TextMachine.GetPlaneClassName(classLevelReached.planeClass), classLevelReached.level));
		}
		if(or != null) {
			if(first) {
				first = false;
			} else if(isOr) {
				output.Append(" or ");
			} else {
				output.Append(" and ");
			}
			// A nested or list is joined with " or " and wrapped in parentheses. The not and and
			// lists below are joined with " and ".
			output.Append(string.Format("({0})", ToString(or, true)));
		}
		if(not != null) {
			if(first) {
				first = false;
			} else if(isOr) {
				output.Append(" or ");
			} else {
				output.Append(" and ");
			}
			output.Append(string.Format("not ({0})", ToString(not)));
		}
		if(and != null) {
			if(first) {
				first = false;
			} else if(isOr) {
				output.Append(" or ");
			} else {
				output.Append(" and ");
			}
			output.Append(string.Format("({0})", ToString(and)));
		}
		return output.ToString();
	}

	/// <summary>
	/// isOr is passed down to each element as well, so the parts inside one element of an or list
	/// are also joined with " or ".
	/// </summary>
	public static string ToString(SkillGroupRequirementConfig[] reqs, bool isOr = false) {
		if(reqs == null || reqs.Length == 0) return string.Empty;

		bool first = true;
		var output = new System.Text.StringBuilder();
		foreach(var req in reqs) {
			if(first) {
				first = false;
			} else if(isOr) {
				output.Append(" or ");
			} else {
				output.Append(" and ");
			}
			output.Append(req.ToString(isOr));
		}
		return output.ToString();
	}

	public bool ToPrettyString(PlayerData playerData, ref List<KeyValuePair<string, bool>> prettyReqs) {
		if(pilotLevelAboveOrEq.HasValue) {
			var str = string.Format(TextMachine.GetUI("pilot_skill_group_req_rank"), pilotLevelAboveOrEq.Value);
			// With no player data the line is still added, but it is flagged unmet.
			var met = playerData != null ? playerData.pilot.level >= pilotLevelAboveOrEq.Value : false;
			prettyReqs.Add(new KeyValuePair<string, bool>(str, met));
		}
		if(classLevelReached != null) {
			var str = string.Format(TextMachine.GetUI("pilot_skill_group_req_class"), TextMachine.GetPlaneClassName(classLevelReached.planeClass), classLevelReached.level);
			var met = playerData != null ? playerData.GetHighestLevelReached(classLevelReached.planeClass) >= classLevelReached.level : false;
			prettyReqs.Add(new KeyValuePair<string, bool>(str, met));
		}

		// We won't handle ORs/NOTs yet
		if(or != null) return false;
		if(not != null) return false;
		// Lines from an and list are appended flat to the same list, and any failure inside that
		// list fails this requirement too.
		if(and != null && !ToPrettyString(playerData, and, ref prettyReqs)) return false;

		return true;
	}

	public static bool ToPrettyString(PlayerData playerData, SkillGroupRequirementConfig[] reqs, ref List<KeyValuePair<string, bool>> prettyReqs) {
		if(reqs == null || reqs.Length == 0) return true;

		foreach(var req in reqs) {
			if(!req.ToPrettyString(playerData, ref prettyReqs)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Takes the smallest positive rank across the elements. For ranks 0, 7 and 4 it returns 4; if
	/// none is positive it returns 0.
	/// </summary>
	public static int GetRelevantRank(SkillGroupRequirementConfig[] reqs) {
		if(reqs == null || reqs.Length == 0) return 0;

		int lowestRank = -1;
		foreach(var req in reqs) {
			var reqRank = req.GetRelevantRank();
			if(reqRank > 0 && (lowestRank == -1 || lowestRank > reqRank)) {
				lowestRank = reqRank;
			}
		}
		if(lowestRank > 0) return lowestRank;
		return 0;
	}

	/// <summary>
	/// Looks at the pilot rank and the or, not and and lists; the class level requirement plays no
	/// part. With rank 5 and an and list holding rank 3, the result is 3.
	/// </summary>
	public int GetRelevantRank() {
		int lowestRank = -1;

		if(pilotLevelAboveOrEq.HasValue) {
			var reqRank = pilotLevelAboveOrEq.Value;
			if(reqRank > 0 && (lowestRank == -1 || lowestRank > reqRank)) {
				lowestRank = reqRank;
			}
		}

		if(or != null) {
			var reqRank = GetRelevantRank(or);
			if(reqRank > 0 && (lowestRank == -1 || lowestRank > reqRank)) {
				lowestRank = reqRank;
			}
		}
		if(not != null) {
			var reqRank = GetRelevantRank(not);
			if(reqRank > 0 && (lowestRank == -1 || lowestRank > reqRank)) {
				lowestRank = reqRank;
			}
		}
		if(and != null) {
			var reqRank = GetRelevantRank(and);
			if(reqRank > 0 && (lowestRank == -1 || lowestRank > reqRank)) {
				lowestRank = reqRank;
			}
		}
		if(lowestRank > 0) return lowestRank;
		return 0;
	}
}

public class SkillGroupClassLevelRequirement {
	[ConfigMandatory]
	public string planeClass;
	[ConfigMandatory]
	public int level;

	public SkillGroupClassLevelRequirement() {
	}

	public static SkillGroupClassLevelRequirement FromDoc(SkillGroupClassLevelRequirement existing, DarkConfig.DocNode doc) {
		if(existing == null) { existing = new SkillGroupClassLevelRequirement(); }
		ConfigReifier.SetFieldsOnObject(ref existing, doc);
		return existing;
	}
}
