/*
 * Maps sound ids to audio sample names and chooses enemy bullet sounds. The gun lookups try a
 * gun's sound name in the matching table and fall back to that table's "default" entry.
 * FindEnemyBullet builds a bullet sound name from size, travel distance and lifetime.
 * GunMountSFXConfig holds one gun's sound settings and uses sentinel values to mark settings left
 * unset.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;

#pragma warning disable 0649 // disable "field is never assigned" warnings, since Unity does it!
#pragma warning disable 0169 // disable "field is never used" warnings, since Unity does it!
#pragma warning disable 0414 // disable "field is assigned but never used" warnings, since Unity does it!

public class SoundConfig {
	public Dictionary<string, string> samples;

	public float minGunInterval;

	public Dictionary<string, string> lastShotInClipSamples;
	public Dictionary<string, string> reloadIsChargingSamples;
	public Dictionary<string, string> reloadedSamples;

	public Dictionary<QuestNotifyType, string> questNotificationSamples;
	public Dictionary<ServerRole, string> ambientTracks;
	public Dictionary<ServerRole, string> generalMusicTracks;
	public Dictionary<ServerRole, string> bossFightMusicTracks;

	public Dictionary<string, string> customMusicTracks;

	public float enemyRangeThreshold = 3.5f;
	public float enemyBigThreshold = 1.99f;
	public float enemyMidThreshold = 1.49f;

	public string enemyFarBigBullet = "Enemy bullet fast large";
	public string enemyNearBigBullet = "Enemy bullet slow large";
	public string enemyFarMidBullet = "Enemy bullet fast medium";
	public string enemyNearMidBullet = "Enemy bullet slow medium";
	public string enemyFarSmallBullet = "Enemy bullet fast small";
	public string enemyNearSmallBullet = "Enemy bullet slow small";
	public float enemyBulletShortLifetime = 1.25f;
	public float enemyBulletMidLifetime = 2.5f;
	public float enemyBulletLongLifetime = 5.0f;
	public string enemyBulletInstantSuffix = string.Empty;
	public string enemyBulletShortLifeSuffix = "_1";
	public string enemyBulletMidLifeSuffix = "_2";
	public string enemyBulletLongLifeSuffix = "_3";

	public SoundConfig() { }

	public string FindSFXName(string sampleID) {
		// Passes the id itself as the fallback argument. A null id returns null without reading
		// the table.
		return sampleID != null ? samples.GetDefault(sampleID, sampleID) : null;
	}

	public string FindLastShotInClipSample(GunMountSFXConfig SFX) {
		return FindSampleWithDefault(SFX, lastShotInClipSamples);
	}

	public string FindReloadIsChargingSample(GunMountSFXConfig SFX) {
		return FindSampleWithDefault(SFX, reloadIsChargingSamples);
	}

	public string FindReloadedSample(GunMountSFXConfig SFX) {
		return FindSampleWithDefault(SFX, reloadedSamples);
	}

	/// <summary>
	/// Each table passed in needs a "default" entry. An unknown sound name falls back to that
	/// entry, and the indexer throws KeyNotFoundException if it is missing as well.
	/// </summary>
	static string FindSampleWithDefault(
		GunMountSFXConfig SFX, Dictionary<string, string> sampleDict,
		string defaultKey = "default") {

		string sound = defaultKey;
		// A null SFX and an empty sound name both select the default key.
		if(SFX != null && !string.IsNullOrEmpty(SFX.sound)) {
			sound = SFX.sound;
		}

		string result;
		if(!sampleDict.TryGetValue(sound, out result)) {
			result = sampleDict[defaultKey];
		}

		return result;
	}

	public string FindEnemyBullet(float size, float speed, float lifetime) {
		// Speed times lifetime is the distance travelled. With size 1.6, speed 2 and lifetime 2
		// the distance is 4, above 3.5, so the bullet counts as far. Size 1.6 is above 1.49 but
		// not above 1.99, which gives "Enemy bullet fast medium", and lifetime 2 then adds "_1".
		bool isFar = speed * lifetime > enemyRangeThreshold;

		string result =
			size > enemyBigThreshold ? (isFar ? enemyFarBigBullet : enemyNearBigBullet) :
			size > enemyMidThreshold ? (isFar ? enemyFarMidBullet : enemyNearMidBullet) :
			/* else */ (isFar ? enemyFarSmallBullet : enemyNearSmallBullet);

		// A lifetime under 1.25 gets the empty suffix, a lifetime under 2.5 gets "_1",
		// under 5 gets "_2", and anything else gets "_3".
		result += lifetime < enemyBulletShortLifetime ? enemyBulletInstantSuffix :
			lifetime < enemyBulletMidLifetime ? enemyBulletShortLifeSuffix :
			lifetime < enemyBulletLongLifetime ? enemyBulletMidLifeSuffix :
			enemyBulletLongLifeSuffix;

		return result;
	}
}

public class GunMountSFXConfig {
	public string sound;
	/// <summary>
	/// float.MaxValue marks the pitch as not set, and IsPitchOverridden checks for it.
	/// </summary>
	public float pitch = float.MaxValue;
	public float volume = 1.0f;
	/// <summary>
	/// Null when no minimum interval is configured; IsSoundMinIntervalSet reports this.
	/// </summary>
	public Range soundMinInterval;

	public bool isCompletionist;

	public GunMountSFXConfig() { }

	public bool IsSoundMinIntervalSet {
		get { return soundMinInterval != null; }
	}

	public bool IsPitchOverridden {
		get { return pitch != float.MaxValue; }
	}
}
