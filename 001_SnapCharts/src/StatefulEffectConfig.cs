/*
 * Runs effects that last while a state holds: a looping particle prefab and a looping 3D sound
 * attached to one part of a unit. StatefulEffectConfig names those assets and the instant effects
 * to fire at start and end. StatefulEffectInstance pairs one config with the loop objects it
 * spawned. Start must later be matched by End on the same instance, which despawns the prefab and
 * stops the sound.
 */
using System;
using DarkConfig;
using DarkTonic.MasterAudio;
using PathologicalGames;
using UnityEngine;

#pragma warning disable 0649 // disable "field is never assigned" warnings, since Unity does it!
#pragma warning disable 0169 // disable "field is never used" warnings, since Unity does it!
#pragma warning disable 0414 // disable "field is assigned but never used" warnings, since Unity does it!

/// <summary>
/// As a struct, the loop handles live only in the variable Start ran on. End must be called on that
/// same stored variable, because a copy made before Start holds no handles.
/// </summary>
public struct StatefulEffectInstance : IEquatable<StatefulEffectInstance>, IEquatable<StatefulEffectConfig> {
	// convenience
	public static StatefulEffectInstance None = new StatefulEffectInstance { config = null };

	// Whether or not the config is null.
	public bool IsNone { get { return config == null; } }

	public enum SourceType { GunMount, Ai }

	public StatefulEffectConfig config;
	public SourceType Source;
	Transform loopInstance;
	PlaySoundResult loopSfx;

	public short ID {
		get { return config != null ? config.CachedID : (short)0; }
	}

	public void Start(UnitScript owner, Transform containerCollider, Transform containerArt, Transform containerAim) {
		if(config == null) return;

		Transform followInstance = null;
		// An enum value not listed here leaves the follow transform null.
		switch(config.loopFollowsPlanePart) {
		case PlanePartToFollow.Art: followInstance = containerArt; break;
		case PlanePartToFollow.Collider: followInstance = containerCollider; break;
		case PlanePartToFollow.Aim: followInstance = containerAim; break;
		}

		if(!string.IsNullOrEmpty(config.loopPrefab)) {
			var fxPool = PoolManager.Pools["PFX"];
			var prefab = fxPool.prefabs[config.loopPrefab];
			loopInstance = fxPool.Spawn(prefab, followInstance);
			// Copies the prefab's local offset and rotation, so the effect keeps its authored
			// placement relative to the followed part.
			loopInstance.localPosition = prefab.localPosition;
			loopInstance.localRotation = prefab.localRotation;
		}

		if(!string.IsNullOrEmpty(config.loopSfx)) {
			loopSfx = Audio.PlaySound3DAtTransform(config.loopSfx, followInstance);
		}

		// The loop visuals and sound start whenever Start runs, but the start instant effect fires
		// only when the owner passes isAuthoritativeNoMirror.
		if(owner.isAuthoritativeNoMirror() && !string.IsNullOrEmpty(config.startInstant)) {
			owner.gameBase.TriggerInstantEffect(owner, config.startInstant);
		}
	}

	public void End(UnitScript owner) {
		if(config == null) return;

		if(loopInstance != null) {
			PoolManager.Pools["PFX"].Despawn(loopInstance);
			loopInstance = null;
		}
		if(loopSfx.IsPlaying()) {
			loopSfx.ActingVariation.Stop();
			loopSfx = null;
		}

		if(owner.isAuthoritativeNoMirror() && !string.IsNullOrEmpty(config.endInstant)) {
			owner.gameBase.TriggerInstantEffect(owner, config.endInstant);
		}
	}

	/// <summary>
	/// Instances compare by config alone, ignoring Source and the loop handles, so two empty
	/// instances are equal.
	/// </summary>
	public bool Equals(StatefulEffectInstance other) {
		return Equals(other.config);
	}

	public bool Equals(StatefulEffectConfig otherConfig) {
		return (otherConfig == null && config == null)
			|| (config != null && config.Equals(otherConfig));
	}

	public override string ToString() {
		// A null config prints as "ESS()".
		return string.Format("ESS({0})", config);
	}
}

[System.Serializable]
[ConfigAllowMissing]
public class StatefulEffectConfig : IEquatable<StatefulEffectConfig> {
	public string name;
	public string loopPrefab;
	public string loopSfx;
	public PlanePartToFollow loopFollowsPlanePart;
	public string startInstant;
	public string endInstant;

	[ConfigIgnore]
	public short CachedID;

	public StatefulEffectConfig() { }

	public bool Equals(StatefulEffectConfig other) {
		// Because no IDs are reused, we only need to check IDs for value
		// equality.
		return other != null && CachedID == other.CachedID;
	}

	public override string ToString() {
		return name;
	}
}
