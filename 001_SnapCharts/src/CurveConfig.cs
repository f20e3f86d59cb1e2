/*
 * Builds a new AnimationCurve from the keyframes on each GetCurve call.
 */
using UnityEngine;

public class CurveConfig {
	public Keyframe[] keyframes;

	public AnimationCurve GetCurve() {
		return new AnimationCurve(keyframes);
	}
}
