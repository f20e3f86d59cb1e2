/*
 * Plays a unit's engine sound plus a chill loop and a superspeed sequence, driven by a parent
 * UnitScript and PlaneEffects. When the unit imports a config, OnNewConfig picks the engine clip
 * by name, resets the smoothing state and starts playback. LateUpdate works only while that source
 * plays: it swaps to the crash loop at zero health, smooths pitch from speed and turn rate and
 * volume from speed, and ducks the volume once the speed pitch has settled. The same ducking
 * factor scales the chill and superspeed sounds.
 */
using VeldeNia.Common;
using UnityEngine;

class EngineSound : MonoBehaviour
{
	[Header("Clips")]
	[SerializeField] AudioClip[] clips;
	[SerializeField] AudioClip crashingLoop;

	[Tooltip("to play the engine sound")]
	[SerializeField] AudioSource engineSource;
	[Tooltip("to play the chill sound. uses source's initial vol in mix")]
	[SerializeField] AudioSource chillSource;
	[SerializeField] SFXSequencer superspeedPlayer;

	[Header("Engine drone")]
	[SerializeField] AnimationCurve pitchBySpeed;
	[SerializeField] AnimationCurve pitchByTurn;
	[Tooltip("adjust the pitch for the lifetime of the engine, so similar engines don't get in phase")]
	[SerializeField] Vector2 instancePitchShiftBounds = new Vector2(-0.05f, 0.05f);
	
	[Tooltip("bigger number means properties react more slowly to change")]
	[SerializeField] float inertia = 0.5f;

	[SerializeField] AnimationCurve volumeBySpeed;
	[SerializeField] float mixVolume = 0.7f;
	[SerializeField] AnimationCurve duckingOverTime;
	[Tooltip("bigger number means reacting to speed changes for longer before ducking")]
	[SerializeField] float duckingSensitivity = 0.05f;
	[Tooltip("bigger means volume change is smoother")]
	[SerializeField] float duckingInertia = 0.2f;

	UnitScript driver;
	PlaneEffects effectsDriver;

	AudioClip fixedEngineClip;

	/// <summary>
	/// Speed-only pitch, smoothed apart from the source pitch so that turning does not count as a
	/// change for ducking.
	/// </summary>
	float smoothSpeedPitch;
	float smoothSpeedPitchVel;
	float rawVol;
	float volVelocity;
	float instancePitchShift;
	float pitchVelocity;
	/// <summary>
	/// Seconds the speed pitch has stayed settled; it is reset to 0 when pitch moves and is read
	/// through duckingOverTime.
	/// </summary>
	float timeSinceEvent;
	float lastRotation;

	float chillMix;
	float chillRawVol;
	float chillVolVelocity;

	void Awake()
	{
		driver = GetComponentInParent<UnitScript>();
		// A UnitScript must sit on this object or a parent, since the subscription dereferences
		// it; OnDestroy removes the handler.
		driver.ConfigImported += OnNewConfig;
		effectsDriver = GetComponentInParent<PlaneEffects>();

		chillMix = chillSource.volume;
	}

	void OnDestroy()
	{
		if (driver != null)
		{
			driver.ConfigImported -= OnNewConfig;
		}
	}

	void OnNewConfig(UnitScript unitScript)
	{
		var config = driver.unitConfig;

		// A config with no engine sound name is ignored, so the previous clip and smoothing state
		// stay.
		if (string.IsNullOrEmpty(config.engineSound))
		{
			return;
		}
		
		gameObject.SetActive(driver.DoesShowArt());

		// FindClipNamed returns null when no clip matches, which leaves the source without a clip.
		fixedEngineClip = engineSource.clip = FindClipNamed(config.engineSound);

		smoothSpeedPitch = 0;
		smoothSpeedPitchVel = 0;
		// A random offset per instance is added to the config's own shift and kept until the next
		// config.
		instancePitchShift = Random.Range(instancePitchShiftBounds[0], instancePitchShiftBounds[1]) + config.enginePitchShift;
		rawVol = 0;
		volVelocity = 0;
		pitchVelocity = 0;
		timeSinceEvent = 0;

		engineSource.pitch = pitchBySpeed.Evaluate(0) + instancePitchShift;
		engineSource.volume = volumeBySpeed.Evaluate(0) * mixVolume;
		// An inactive source is not started, and LateUpdate then does nothing, since it returns
		// while the source is not playing.
		if (engineSource.isActiveAndEnabled)
		{
			engineSource.Play();
		}

		// The local player's unit plays in 2D (blend 0); every other unit plays fully 3D (blend
		// 1).
		var sb = driver.isLocalPlayerPlane ? 0 : 1;
		superspeedPlayer.SpatialBlend = chillSource.spatialBlend = engineSource.spatialBlend = sb;
	}

	/// <summary>
	/// Stopping the engine source also halts LateUpdate's work until a new config restarts
	/// playback.
	/// </summary>
	void OnDespawned()
	{
		engineSource.Stop();
		chillSource.Stop();
	}

	void LateUpdate()
	{
		if (!engineSource.isPlaying)
		{
			return;
		}

		bool isDestroyed = driver.getHealth() <= 0;
		AudioClip expectedClip = isDestroyed ? crashingLoop : fixedEngineClip;
		// The clip is swapped only on a change, because Play restarts the clip from its beginning.
		if (engineSource.clip != expectedClip)
		{
			engineSource.clip = expectedClip;
			engineSource.Play();
		}

		float thisRotation = driver.currentRotation;
		// Turn rate per second of unscaled time; lastRotation is not reset on a new config, so the
		// first frame can show a large jump.
		float deltaRotation = (thisRotation - lastRotation) / Time.unscaledDeltaTime;
		lastRotation = thisRotation;
		float currentSpeed = driver.currentVelocity.magnitude;

		float expectedPitch = pitchBySpeed.Evaluate(currentSpeed);
		// The turn factor scales the speed pitch before the instance shift is added: speed pitch
		// 1.2, turn factor 1.1 and shift 0.02 give 1.34.
		float expectedPitch2 = expectedPitch * pitchByTurn.Evaluate(Mathf.Abs(deltaRotation)) + instancePitchShift;

		engineSource.pitch = Mathf.SmoothDamp(engineSource.pitch, expectedPitch2, ref pitchVelocity, inertia);
		smoothSpeedPitch = Mathf.SmoothDamp(smoothSpeedPitch, expectedPitch, ref smoothSpeedPitchVel, inertia);

		// While MathPlus.Approximately judges the speed pitch equal to its smoothed copy at
		// duckingSensitivity, the timer grows; a speed change that breaks this resets it to 0.
		bool speedPitchStable = MathPlus.Approximately(expectedPitch, smoothSpeedPitch, duckingSensitivity);
		timeSinceEvent = (speedPitchStable ? timeSinceEvent + Time.unscaledDeltaTime : 0);

		var duckingVol = duckingOverTime.Evaluate(timeSinceEvent);

		var expectedVol = volumeBySpeed.Evaluate(currentSpeed) * duckingVol;
		// Volume is smoothed with duckingInertia apart from pitch, and mixVolume scales the final
		// level.
		rawVol = Mathf.SmoothDamp(rawVol, expectedVol, ref volVelocity, duckingInertia);

		engineSource.volume = rawVol * mixVolume;

		UpdateChillSource(duckingVol);
		UpdateSuperspeedSource(duckingVol);
	}

	void UpdateSuperspeedSource(float duckingVol)
	{
		// Values of 0.1 or below keep the superspeed sound stopped.
		var wantsSuperSpeedPlaying = effectsDriver.SuperSpeedValue > 0.1f;

		if (wantsSuperSpeedPlaying)
		{
			superspeedPlayer.EnsurePlaying();
		}
		else
		{
			superspeedPlayer.Stop();
		}

		// The volume is recomputed from StartingVolume each frame, so ducking does not compound.
		superspeedPlayer.Volume = superspeedPlayer.StartingVolume * mixVolume * duckingVol;
	}

	void UpdateChillSource(float duckingVol)
	{
		// A stopped chill source is started from silence only when ChillValue is positive;
		// otherwise nothing is updated.
		if (!chillSource.isPlaying)
		{
			if (effectsDriver.ChillValue > 0)
			{
				chillVolVelocity = 0f;
				chillSource.volume = chillRawVol = 0f;

				chillSource.Play();
			}
			else
			{
				return;
			}
		}

		{
			var expectedWindVol = effectsDriver.ChillValue * duckingVol;
			chillRawVol = Mathf.SmoothDamp(chillRawVol, expectedWindVol, ref chillVolVelocity, duckingInertia);

			chillSource.volume = chillRawVol * mixVolume * chillMix;

			// Once the smoothed volume decays to about zero the source stops, and the next
			// positive ChillValue restarts it from silence.
			bool shouldStopChillSound = Mathf.Approximately(chillRawVol, 0);
			if (shouldStopChillSound)
			{
				chillSource.Stop();
			}
		}
	}

	/// <summary>
	/// Linear search by name that skips null entries, returns the first match and returns null if
	/// there is none.
	/// </summary>
	AudioClip FindClipNamed(string clipName)
	{
		for (int i = 0; i < clips.Length; i++)
		{
			var clip = clips[i];
			if (clip != null && clip.name == clipName)
			{
				return clip;
			}
		}
		return null;
	}
}
