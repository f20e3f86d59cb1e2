using System;
using UnityEngine;
using VeldeNia.Common;

public class AnomalyScript : MonoBehaviour {
	public static AnomalyScript Instance;
	public static AnomalyDetector Detector = new AnomalyDetector(null);

	void Awake() {
		Instance = this;
		Detector.SetIsAnomalousFrame(this.isAnomalousFrame);
	}

	/// <summary>
	/// Ignores the first 15 s of real time and of game time, and any frame with the feature flag
	/// off or no config yet loaded.
	/// </summary>
	private bool isAnomalousFrame(double elapsed, bool frameWasGC) {
		if(Time.realtimeSinceStartup < 15f || Time.time < 15f) {
			return false;
		}
		if(SBConfig.Instance == null || SBConfig.Instance.knownAllocs == null) {
			return false;
		}
		if(!SBConfig.Instance.knownAllocs.IsEnabled("anomalyDetection")) {
			return false;
		}
		if(frameWasGC) {
			Jot.Out("GC; Frame Time", elapsed * 1000d, "ms");
		}
		// Frames over 120 ms count as anomalous unless a GC ran in them.
		if(elapsed > 0.120d) {
			// the logS lerp precision isn't accurate enough for big allocs
			// and messes with confidence. avoid showing spam on GCFrames
			if(frameWasGC) {
				return false;
			}
			return true;
		}
		return false;
	}

	void Update() {
		Detector.Tick();
	}
}
