/*
 * Drives a building's positional music track alongside the main music. On each client frame,
 * LateUpdate first reacts to a change in SteambirdsAudioMixer.insideBuilding by tweening volume
 * and spatial blend. It then starts the source when the audio listener comes within maxDistance
 * and stops it beyond that range. On start, the track is aligned to the playing GeneralMusic
 * source, either by plain sample position or beat by beat.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using VeldeNia.Common;
using DG.Tweening;
using PathologicalGames;

public class OverlayMusic : MonoBehaviour
{
    private enum SyncType
    {
        Simple,
        Beat,
        None
    }

    public float bpm = 120;
    public float outsideMenuVolumeDb = -6.5f;
    public float volumeFadeinTime = 0.3f;
    public float volumeFadeoutTime = 0.75f;
    

    // references
    public Entity entity;
    public AudioSource source;
    public float insideMenuVolumeDb;

    [SerializeField]
    private SyncType syncType = SyncType.Beat;
    private string prevInsideBuilding;

    void SimpleSync(AudioSource target, AudioSource subject)
    {
        // Wraps the target position into the subject clip: a target at 100000 samples with an
        // 88200-sample subject gives 11800.
        subject.timeSamples = target.timeSamples % subject.clip.samples;
    }

    void BeatSync(AudioSource target, AudioSource subject)
    {
        var beatsPerSecond = bpm / 60;
        var targetSample = target.timeSamples;

        // At 44100 Hz and 120 bpm this is 22050 samples per beat; timeSamples counts per channel,
        // so the channel count does not enter.
        var samplesPerBeat = (int) (target.clip.frequency / beatsPerSecond);
        var beatCountInCurrentIteration = targetSample / samplesPerBeat;
        var offsetInCurrentBeat = targetSample - (beatCountInCurrentIteration * samplesPerBeat);

        // The beat index and the offset within the beat both come from the target's position.
        var totalBeatCount = beatCountInCurrentIteration;
        var subjectTotalBeatCount = subject.clip.samples / samplesPerBeat;
        // Requires the subject clip to span at least one whole beat, since the modulo by its beat
        // count would otherwise divide by zero. Example: a target at 100000 samples gives beat 4
        // and offset 11800; a 3-beat subject gives 4 % 3 = 1, so the subject starts at 22050 +
        // 11800 = 33850.
        var subjectBeatCountInCurrentIteration = totalBeatCount % subjectTotalBeatCount;

        var calculatedSample = subjectBeatCountInCurrentIteration * samplesPerBeat + offsetInCurrentBeat;
        subject.timeSamples = calculatedSample;
    }

    /// <summary>
    /// The outside state set here matches what LateUpdate's else branch tweens back to, so entering
    /// and leaving buildings moves between two fixed states.
    /// </summary>
    private void Awake()
    {
        //  Stop
        source.Stop();
        //  Set sound volume to the outside menu volume level for initial value
        SetVolume(SteambirdsAudioMixer.LinearFromDecibels(outsideMenuVolumeDb));
        //  Set initial sound to 3D mix
        SetSpatialBlend(1);
    }
    private void LateUpdate()
    {
        if (entity == null || !entity.IsClient || CommandLine.IsAutopilotHeadless)
        {
            return;
        }

        if (prevInsideBuilding != SteambirdsAudioMixer.insideBuilding)
        {
            prevInsideBuilding = SteambirdsAudioMixer.insideBuilding;

            if (SteambirdsAudioMixer.insideBuilding != null && SteambirdsAudioMixer.insideBuilding != "outside")
            {
                // A source that is not playing jumps to the new levels with zero duration instead
                // of fading.
                var fadeInTime = source.isPlaying ? volumeFadeinTime : 0;
                // Despite its name, this holds a linear volume: the inside volume when the player
                // is in this entity's building, and 0 (silent) when in any other building.
                var targetVolumeDb = IsPlayerInsideMyBuilding() ? SteambirdsAudioMixer.LinearFromDecibels(insideMenuVolumeDb) : 0;

                // Killing tweens with this id first stops an unfinished fade from fighting the new
                // one.
                DOTween.Kill(this);
                DOTween.To(() => GetVolume(), vol => SetVolume(vol), targetVolumeDb, fadeInTime).SetId(this).SetEase(Ease.Linear);
                // Inside any building the music becomes fully 2D; leaving restores full 3D.
                DOTween.To(() => GetSpatialBlend(), blend => SetSpatialBlend(blend), 0, fadeInTime).SetId(this).SetEase(Ease.Linear);
            }
            else
            {
                var fadeOutTime = source.isPlaying ? volumeFadeoutTime : 0;

                DOTween.Kill(this);
                DOTween.To(() => GetVolume(), vol => SetVolume(vol), SteambirdsAudioMixer.LinearFromDecibels(outsideMenuVolumeDb), fadeOutTime).SetId(this).SetEase(Ease.Linear);
                DOTween.To(() => GetSpatialBlend(), blend => SetSpatialBlend(blend), 1, fadeOutTime).SetId(this).SetEase(Ease.Linear);
            }
        }

        if (CameraScript.Instance == null || CameraScript.Instance.audioListener == null)
        {
            return;
        }

        var distanceToPlayer = Vector3.Distance(CameraScript.Instance.audioListener.position, transform.position);
        if (distanceToPlayer < source.maxDistance)
        {
            if (source.isPlaying)
            {
                return;
            }

            // start music at a sync point
            var musicManager =
                PlaylistController.InstanceByName("GeneralMusic", true);
            // With no playing GeneralMusic, or with SyncType.None, the source plays without
            // alignment.
            if (musicManager != null && musicManager.PlaylistState == PlaylistController.PlaylistStates.Playing)
            {
                // perfect sync
                switch (syncType)
                {
                    case SyncType.Simple:
                        SimpleSync(musicManager.ActiveAudioSource, source);
                        break;

                    case SyncType.Beat:
                        BeatSync(musicManager.ActiveAudioSource, source);
                        break;
                }
            }

            source.Play();
        }
        else
        {
            if (!source.isPlaying)
            {
                return;
            }

            source.Stop();
        }
    }

    bool IsPlayerInsideMyBuilding()
    {
        // Only a Building entity can match; the player is inside it when the mixer's
        // insideBuilding equals its OverlayMusicId.
        var building = entity as Building;
        if (building == null)
        {
            return false;
        }

        return SteambirdsAudioMixer.insideBuilding == building.OverlayMusicId;
    }

    // wrappers around source properties for use with DOTween
    private float GetVolume() {
        return source.volume;
    }

    private void SetVolume(float vol) {
        source.volume = vol;
    }

    private float GetSpatialBlend() { return source.spatialBlend; }

    private void SetSpatialBlend(float blend) { source.spatialBlend = blend; }
}
