/*
 * Holds one skill action read from config: optional cooldown, health and energy changes, timed
 * mods with a duration and a stack cap, and guns mounted instantly. FromDoc fills the fields from
 * a DarkConfig document. PostParse then passes a per-item context string down to each mod and
 * fills action IDs on the gun mounts. The query methods walk the mods to collect guns or to detect
 * leveling and can-equip mods. ToString builds an indented debug listing, and ToPrettyString
 * builds localized player-facing lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DarkConfig;
using VeldeNia.Common;

#pragma warning disable 0649 // disable "field is never assigned" warnings, since Unity does it!
#pragma warning disable 0169 // disable "field is never used" warnings, since Unity does it!
#pragma warning disable 0414 // disable "field is assigned but never used" warnings, since Unity does it!

public class SkillActionConfig {
	public float? cooldown;
	public float? health;
	public float? energy;
	public SkillModConfig[] mods;
	public int stacks;
	public float duration;
	public List<GunMountConfig> instantGunMounts;

	public SkillActionConfig() {
	}
	
	/// <summary>
	/// Reuses the passed instance when there is one, so a reload overwrites its fields in place;
	/// otherwise it starts from a new object.
	/// </summary>
	public static SkillActionConfig FromDoc(SkillActionConfig existing, DarkConfig.DocNode doc) {
		if(existing == null) { existing = new SkillActionConfig(); }
		ConfigReifier.SetFieldsOnObject(ref existing, doc);
		return existing;
	}

	public void PostParse(string context) {
		if(mods != null) {
			for(int i = 0; i < mods.Length; i++) {
				// Context strings nest by appending. If a trigger's context is "s", action 0 gets
				// "s_action_0" and its mod 1 then gets "s_action_0_mod_1".
				mods[i].PostParse(context+"_mod_"+i);
			}
		}
		if(instantGunMounts != null) {
			instantGunMounts.AddMissingActionIDs(context, SBConfig.Instance);
		}
	}

	public void GatherGuns(ref List<GunMountConfig> gunsOut) {
		if(mods != null) {
			foreach(SkillModConfig mod in mods) {
				mod.GatherGuns(ref gunsOut);
			}
		}

		instantGunMounts.GatherGuns(ref gunsOut);
	}

	/// <summary>
	/// Returns true at the first mod that reports a leveling mod, and false when mods is null or
	/// empty.
	/// </summary>
	public bool HasLevelingMod() {
		if(mods != null) {
			foreach(SkillModConfig mod in mods) {
				if(mod.HasLevelingMod()) { return true; }
			}
		}
		return false;
	}

	public bool HasCanEquipMod() {
		if(mods != null) {
			foreach(SkillModConfig mod in mods) {
				if(mod.HasCanEquipMod()) { return true; }
			}
		}
		return false;
	}

	public string ToString(int level, bool levelup, PlayerClassConfig.GetLevelBySource levelBySource) {
		var output = new StringBuilder();

		if(cooldown.HasValue) {
			// The value is printed with default formatting, unlike health and energy below.
			output.Append(string.Format("\n   - Action (cooldown: {0})", cooldown.Value));
		} else {
			output.Append(string.Format("\n   - Action"));
		}

		if(health.HasValue) {
			// The "+0;-0" format rounds to a whole number and always shows a sign, so 12.6 prints
			// "+13", -3 prints "-3" and 0 prints "+0".
			output.Append(string.Format("\n     - Health: {0}", health.Value.ToString("+0;-0")));
		}
		if(energy.HasValue) {
			output.Append(string.Format("\n     - Energy: {0}", energy.Value.ToString("+0;-0")));
		}
		if(mods != null) {
			// The duration header is written only when mods exist. The stack note is left out when
			// stacks is zero or negative; stacks 3 adds " (stacks up to 3 times)".
			output.Append(string.Format("\n     - For {0} seconds:{1}", duration, stacks <= 0 ? string.Empty : " (stacks up to " + stacks + " times)"));
			foreach(SkillModConfig mod in mods) {
				output.Append(mod.ToString(level, levelup, 6, levelBySource));
			}
		}
		if(instantGunMounts != null) {
			output.Append("\n     - Instant Gun Mounts:");
			var gunStatsOnly = new System.Text.StringBuilder();
			ItemPickupPanel.AppendGunStats(instantGunMounts, gunStatsOnly);
			// Gun stats are rendered into a separate builder and trimmed so that edge newlines
			// don't yield empty lines. The text is then split so each line can be re-indented as
			// its own bullet under this action.
			string[] gunStatLines = gunStatsOnly.ToString().Trim().Split(new[] { '\n' });
			foreach(var gunStatLine in gunStatLines) {
				output.Append(string.Format("\n       - {0}", gunStatLine.Trim()));
			}
		}
		return output.ToString();
	}

	/// <summary>
	/// Unlike ToString, the localized form puts the cooldown last and writes the duration line
	/// after the mod text rather than before it. Each block ends in a newline.
	/// </summary>
	public string ToPrettyString(int level, bool levelup, PlayerClassConfig.GetLevelBySource levelBySource, int maxLevel) {
		var output = new StringBuilder();

		if(health.HasValue) {
			output.Append("  ");
			// "+0.##;-0.##" keeps up to two decimals and forces a sign, so 2.5 shows "+2.5" and
			// 1.234 shows "+1.23".
			output.Append(string.Format(TextMachine.GetUI("pilot_skill_action_health"), health.Value.ToString("+0.##;-0.##")));
			output.Append('\n');
		}
		if(energy.HasValue) {
			output.Append("  ");
			output.Append(string.Format(TextMachine.GetUI("pilot_skill_action_energy"), energy.Value.ToString("+0.##;-0.##")));
			output.Append('\n');
		}
		if(mods != null) {
			output.Append(SkillModConfig.ToPrettyString(mods, level, levelup, levelBySource, maxLevel));
			if(stacks > 0) {
				output.Append(string.Format(TextMachine.GetUI("pilot_skill_action_duration_stacks"), duration, stacks));
			} else {
				output.Append(string.Format(TextMachine.GetUI("pilot_skill_action_duration"), duration));
			}
			output.Append('\n');
		}
		if(instantGunMounts != null) {
			output.Append("  ");
			output.Append(TextMachine.GetUI("pilot_skill_action_instantgunmount"));
			output.Append('\n');
			var gunStatsOnly = new System.Text.StringBuilder();
			ItemPickupPanel.AppendGunStats(instantGunMounts, gunStatsOnly);
			string[] gunStatLines = gunStatsOnly.ToString().Trim().Split(new[] { '\n' });
			foreach(var gunStatLine in gunStatLines) {
				output.Append("    ");
				output.Append(gunStatLine.Trim());
				output.Append('\n');
			}
		}
		if(cooldown.HasValue) {
			output.Append(string.Format(TextMachine.GetUI("pilot_skill_action_cooldown"), cooldown.Value));
			output.Append('\n');
		}
		return output.ToString();
	}
}
