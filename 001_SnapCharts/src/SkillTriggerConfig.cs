/*
 * Describes one skill trigger: the event that fires it, an optional amount window, the conditions
 * to check and the actions to run. PostParse and the gun and mod queries fan out to each action in
 * order. ToString builds a debug listing that merges the caller's conditions with the trigger's
 * own. ToPrettyString builds localized rich text, and falls back to the debug listing when any
 * condition set has no localized form.
 */
using System.Collections.Generic;
using System.Text;
using DarkConfig;
using VeldeNia.Common;

#pragma warning disable 0649 // disable "field is never assigned" warnings, since Unity does it!
#pragma warning disable 0169 // disable "field is never used" warnings, since Unity does it!
#pragma warning disable 0414 // disable "field is assigned but never used" warnings, since Unity does it!

public class SkillTriggerConfig {
	[ConfigMandatory]
	public SkillTriggerType trigger;
	/// <summary>
	/// Only read for the two cloud triggers, where it picks the text key.
	/// </summary>
	public SkillCloudType cloudType;
	public float? amountAboveOrEq;
	public float? amountBelow;

	public SkillConditionConfig[] conditions;
	public SkillVolatileConditionConfig[] volatileConditions;
	public SkillActionConfig[] actions;

	public SkillTriggerConfig() {
	}

	public void PostParse(string context) {
		if(actions != null) {
			for(int i = 0; i < actions.Length; i++) {
				actions[i].PostParse(context+"_action_"+i);
			}
		}
	}

	public void GatherGuns(ref List<GunMountConfig> gunsOut) {
		if(actions != null) {
			foreach(SkillActionConfig action in actions) {
				action.GatherGuns(ref gunsOut);
			}
		}
	}

	/// <summary>
	/// Returns true at the first action with a leveling mod.
	/// </summary>
	public bool HasLevelingMod() {
		if(actions != null) {
			foreach(SkillActionConfig action in actions) {
				if(action.HasLevelingMod()) { return true; }
			}
		}
		return false;
	}

	public bool HasCanEquipMod() {
		if(actions != null) {
			foreach(SkillActionConfig action in actions) {
				if(action.HasCanEquipMod()) { return true; }
			}
		}
		return false;
	}

	public string ToString(int level, bool levelup, SkillConditionConfig[] otherConditions, SkillVolatileConditionConfig[] otherVolatileConditions, PlayerClassConfig.GetLevelBySource levelBySource) {
		var output = new StringBuilder();

		string amountFilter = GetAmountFilterString();
		// The trigger's enum name is printed as is, followed by the amount window in parentheses
		// when one is set.
		if(amountFilter != null) { output.Append(string.Format("\n{0} ({1}):", trigger, amountFilter)); }
		else { output.Append(string.Format("\n{0}:", trigger)); }

		if(conditions != null || otherConditions != null
			|| volatileConditions != null || otherVolatileConditions != null
		) {
			output.Append("\n  If: ");
			bool first = true;
			// Caller-supplied conditions come before the trigger's own. The shared first flag
			// carries across all four calls, so separators appear only between entries.
			SkillConfig.AppendConditionsString(ref output, otherConditions, ref first);
			SkillConfig.AppendConditionsString(ref output, conditions, ref first);
			SkillConfig.AppendVolatileConditionsString(ref output, otherVolatileConditions, ref first);
			SkillConfig.AppendVolatileConditionsString(ref output, volatileConditions, ref first);
		}

		if(actions != null) {
			foreach(SkillActionConfig action in actions) {
				output.Append(action.ToString(level, levelup, levelBySource));
			}
		}

		return output.ToString();
	}

	/// <summary>
	/// Returns true with the localized text in output. When a condition list can't be localized, it
	/// returns false with output set to the debug text from ToString, so callers can tell which
	/// form they got.
	/// </summary>
	public bool ToPrettyString(out string output, int level, bool levelup, SkillConditionConfig[] otherConditions, SkillVolatileConditionConfig[] otherVolatileConditions, PlayerClassConfig.GetLevelBySource levelBySource, int maxLevel) {
		var outputBuilder = new StringBuilder();

		// A Unity rich-text color tag opens around the trigger name and is closed after the
		// switch.
		outputBuilder.Append("<color=#E5C46B>");
		switch(trigger) {
		case SkillTriggerType.OnKill: outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_onkill")); break;
		case SkillTriggerType.OnHit: outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_onhit")); break;
		case SkillTriggerType.OnSuperspeedStart: outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_onsuperspeedstart")); break;
		case SkillTriggerType.OnSuperspeedEnd: outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_onsuperspeedend")); break;
		case SkillTriggerType.OnManeuverStart: outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_onmaneuverstart")); break;
		case SkillTriggerType.OnManeuverEnd: outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_onmaneuverend")); break;
		case SkillTriggerType.OnSecondary: outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_onsecondary")); break;
		case SkillTriggerType.OnCloudAffectsAlly: {
				string cloudTypeStr = string.Empty;
				switch(cloudType) {
				case SkillCloudType.Default: cloudTypeStr = string.Empty; break;
				case SkillCloudType.Heal: cloudTypeStr = "_heal"; break;
				}
				// The Heal cloud type appends "_heal" to the text key, so a healing ally cloud
				// looks up "pilot_skill_trigger_oncloudaffectsally_heal". Other cloud types use
				// the bare key.
				outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_oncloudaffectsally" + cloudTypeStr));
				break;
			}
		case SkillTriggerType.OnCloudAffectsEnemy: {
				string cloudTypeStr = string.Empty;
				switch(cloudType) {
				case SkillCloudType.Default: cloudTypeStr = string.Empty; break;
				case SkillCloudType.Heal: cloudTypeStr = "_heal"; break;
				}
				outputBuilder.Append(TextMachine.GetUI("pilot_skill_trigger_oncloudaffectsenemy" + cloudTypeStr));
				break;
			}
		// Triggers with no text key show their enum name.
		default: outputBuilder.Append(trigger.ToString()); break;
		}
		outputBuilder.Append("</color>");

		string amountFilter = GetAmountFilterString();
		if(amountFilter != null) {
			// The filter is appended right after the closing tag with no separator, so the
			// localized text must supply its own spacing.
			outputBuilder.Append(amountFilter);
		}
		outputBuilder.Append('\n');

		if(conditions != null || otherConditions != null
			|| volatileConditions != null || otherVolatileConditions != null
		) {
			outputBuilder.Append("<color=#E5C46B>");
			if(!SkillConfig.AppendPrettyConditionsString(ref outputBuilder, otherConditions)) {
				// Text already built is discarded, and the whole trigger is redone in the debug
				// form from the same condition sources.
				output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
				return false;
			}
			if(!SkillConfig.AppendPrettyConditionsString(ref outputBuilder, conditions)) {
				output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
				return false;
			}
			if(!SkillConfig.AppendPrettyVolatileConditionsString(ref outputBuilder, otherVolatileConditions)) {
				output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
				return false;
			}
			if(!SkillConfig.AppendPrettyVolatileConditionsString(ref outputBuilder, volatileConditions)) {
				output = ToString(level, levelup, otherConditions, otherVolatileConditions, levelBySource);
				return false;
			}
			outputBuilder.Append("</color>");
		}

		if(actions != null) {
			foreach(SkillActionConfig action in actions) {
				outputBuilder.Append(action.ToPrettyString(level, levelup, levelBySource, maxLevel));
			}
		}

		output = outputBuilder.ToString();
		return true;
	}

	/// <summary>
	/// Only OnHit wraps the amount in a localized template; every other trigger prints the bare
	/// float.
	/// </summary>
	string GetAmountString(float amount) {
		switch(trigger) {
		case SkillTriggerType.OnHit:
			return string.Format(TextMachine.GetUI("pilot_skill_trigger_amount_hit"), amount);
		}
		return amount.ToString();
	}

	/// <summary>
	/// Returns null when neither bound is set, and both display methods test for that. With both
	/// bounds set, the range text receives amountBelow as {0} and amountAboveOrEq as {1}.
	/// </summary>
	public string GetAmountFilterString() {
		if(amountAboveOrEq.HasValue && amountBelow.HasValue) {
			string txt = TextMachine.GetUI("pilot_skill_trigger_amount_range");
			return string.Format(txt, GetAmountString(amountBelow.Value), GetAmountString(amountAboveOrEq.Value));
		} else if(amountAboveOrEq.HasValue) {
			string txt = TextMachine.GetUI("pilot_skill_trigger_amount_above");
			return string.Format(txt, GetAmountString(amountAboveOrEq.Value));
		} else if(amountBelow.HasValue) {
			string txt = TextMachine.GetUI("pilot_skill_trigger_amount_below");
			return string.Format(txt, GetAmountString(amountBelow.Value));
		}
		return null;
	}
}
