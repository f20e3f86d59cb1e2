using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;
using UnityEngine;

public class FeatureFlags {
	private Dictionary<string, bool> enabled;

	public FeatureFlags() {
		this.enabled = new Dictionary<string, bool>();
	}

	/// <summary>
	/// A flag absent from the dictionary counts as enabled.
	/// </summary>
	public bool IsDisabled(string flagName) {
		bool result;
		if(!this.enabled.TryGetValue(flagName, out result)) {
			// if the doc gets missing and reloaded, we don't want to lose
			// all feature flags... return defaults instead
			return false;
		}
		return !result;
	}

	public bool IsEnabled(string flagName) {
		return !this.IsDisabled(flagName);
	}

	/// <summary>
	/// Reifies into the existing instance, so callers that hold it see new values after a reload.
	/// </summary>
	public static FeatureFlags FromDoc(FeatureFlags existing, DarkConfig.DocNode d) {
		if(existing == null) {
			existing = new FeatureFlags();
		}
		DarkConfig.ConfigReifier.Reify(ref existing.enabled, d);
		return existing;
	}
}
