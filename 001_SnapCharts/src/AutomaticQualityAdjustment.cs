/*
 * Lowers graphics preferences step by step while the smoothed framerate stays under MinTargetFps,
 * as long as the AutoAdjustFramerate preference is 1. Start or BeginMonitoring launches
 * OptimizeRoutine, which checks every WaitTime seconds and after its first wait starts
 * OptimizationTimeLimit. That routine counts down AdjustTimeLimit seconds of tunable time and then
 * calls Disable, which stops both coroutines. The static methods act through the first started
 * instance and do nothing without one.
 */
using UnityEngine;
using System.Collections;
using VeldeNia.Common;

public class AutomaticQualityAdjustment : MonoBehaviour {
	private static AutomaticQualityAdjustment instance;
	private WaitForSeconds wait;

	public float MinTargetFps = 25f;
	public float WaitTime = 5f;
	public float Lerp = 0.3f;
	public float AdjustTimeLimit = 300f;

	/// <summary>
	/// Example: a smoothed frame time of 0.05 s gives 20 fps, under the default 25.
	/// </summary>
	private float fps { get { return 1f / Time.smoothDeltaTime; } }

	public bool IsOptionsOpen { get { return PlayerHud.Instance != null && PlayerHud.Instance.IsLeftMenuOpen<UGUIOptionsMenu>(); } }

	public static int AutomaticQualityAdjustmentState {
		get {
			if(instance != null && GameClient.Instance != null && GameClient.Instance.Preferences != null) {
				return GameClient.Instance.Preferences.AutoAdjustFramerate;
			}
			return 0;
		}
	}

	/// <summary>
	/// With a local player record, tuning also needs an active character; in every case the options
	/// menu must be closed.
	/// </summary>
	private bool IsAutoTuningPossible {
		get {
			if(GameClient.Instance != null) {
				var localPlayer = GameClient.Instance.GetLocalPlayerRecord();
				if(localPlayer != null) {
					return (localPlayer.activeCharacterId != null && !IsOptionsOpen);
				}
			}
			return !IsOptionsOpen;
		}
	}

	public static void SwitchToLowest() {
		ClientPreferences preferences = GameClient.Instance.Preferences;
		preferences.MotionBlur = false;
		preferences.SSAO = false;
		preferences.Shadows = false;
		preferences.QualitySetting = 0;
		preferences.AntiAliasingSamples = QualitySettings.antiAliasing;
	}

	/// <summary>
	/// Only moves the state from 1 to 0, so a 2 set by OptimizeRoutine is kept; coroutines stop
	/// either way.
	/// </summary>
	public static void Disable() {
		if(instance != null && GameClient.Instance != null && GameClient.Instance.Preferences != null) {
			if(GameClient.Instance.Preferences.AutoAdjustFramerate == 1) {
				GameClient.Instance.Preferences.AutoAdjustFramerate = 0;
			}
			instance.StopAllCoroutines();
		}
	}

	public static void BeginMonitoring() {
		if(instance != null && GameClient.Instance != null && GameClient.Instance.Preferences != null) {
			if(GameClient.Instance.Preferences.AutoAdjustFramerate != 1) {
				GameClient.Instance.Preferences.AutoAdjustFramerate = 1;
				instance.Monitor();
			}
		}
	}

	void Start () {
		// Without rendering, instance is never set, so every static method here does nothing.
		if(!GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless) {
			return;
		}
		wait = new WaitForSeconds(WaitTime);
		if(instance == null) {
			instance = this;
		}
		if(AutomaticQualityAdjustmentState == 1) {
			Monitor();
		}
	}

	private void Monitor() {
		StopAllCoroutines();
		StartCoroutine(OptimizeRoutine(MinTargetFps));
	}

	private IEnumerator OptimizeRoutine(float minTargetFps) {
		var inMenuLastCheck = false;
		Debug.LogWarning("Starting framerate monitoring. Target FPS: " + minTargetFps + " Current FPS: " + fps);
		yield return wait;
		StartCoroutine(OptimizationTimeLimit(AdjustTimeLimit));

		while(AutomaticQualityAdjustmentState == 1) {
			// Sampled before the wait and checked again after it, so a check counts only when
			// tuning was possible at both ends.
			inMenuLastCheck = !IsAutoTuningPossible;
			yield return wait;
			if(!inMenuLastCheck && IsAutoTuningPossible && fps < minTargetFps && GameClient.Instance != null && GameClient.Instance.Preferences != null) {
				var preferences = GameClient.Instance.Preferences;
				// Example: stepping from 4 to 3 turns motion blur off but keeps SSAO and shadows;
				// stepping from 2 to 1 turns shadows off too.
				if(preferences.QualitySetting > 1) {
					Jot.Warn("Low framerate detected. Switching to lower quality settings.");
					preferences.QualitySetting = preferences.QualitySetting - 1;
					preferences.MotionBlur = preferences.QualitySetting >= 4;
					preferences.SSAO = preferences.QualitySetting >= 3;
					preferences.Shadows = preferences.QualitySetting >= 2;
					preferences.AntiAliasingSamples = QualitySettings.antiAliasing;
				} else if(preferences.QualitySetting == 1 && !preferences.Force30FPS) {
					Jot.Warn("Low framerate detected. Forcing updates to 30 FPS.");
					preferences.Force30FPS = true;
				} else if(preferences.QualitySetting > 0) {
					Jot.Warn("Continued low framerate detected. Switching to lowest graphics settings.");
					SwitchToLowest();
				} else if (!preferences.Force30FPS) {
					Jot.Warn("Low framerate detected at lowest settings. Forcing updates to 30 FPS.");
					preferences.Force30FPS = true;
					preferences.AutoAdjustFramerate = 2;
				}
			}
		}
	}

	private IEnumerator OptimizationTimeLimit(float seconds) {
		// Time only counts down on frames where tuning is possible, so open menus pause the limit.
		while(seconds > 0.0f) {
			if(IsAutoTuningPossible) {
				seconds -= Time.deltaTime;
			}
			yield return null;
		}
		Disable();
		yield break;
	}
}
