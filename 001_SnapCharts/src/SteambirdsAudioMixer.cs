/*
 * Links the client's audio preferences to an AudioMixer and drives the mixer snapshots and the
 * music playlists. Once a GameClient exists, unset preferences are filled from the mixer, all four
 * volumes are pushed to the mixer in decibels, and later preference changes are pushed the same
 * way. Every LateUpdate blends the clean, low-health and inside-menu snapshots from the local
 * player's health and the static insideBuilding value. When insideBuilding changes it also tweens
 * the general music volume, and it picks the music and ambient tracks from menu state, override,
 * boss fight, terrain and server role.
 */
using System;
using DarkTonic.MasterAudio;
using DG.Tweening;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.Audio;

internal class SteambirdsAudioMixer : MonoBehaviour
{
    [Header("Mixer")]
    [SerializeField] private AudioMixer mixer;
    [SerializeField] private string masterVolParam;
    [SerializeField] private string uiVolParam;
    [SerializeField] private string worldVolParam;
    [SerializeField] private string musicVolParam;

    [Header("Snapshots")]
    [SerializeField] private AudioMixerSnapshot cleanSnapshot;
    [SerializeField] private AudioMixerSnapshot lowHPSnapshot;
    [SerializeField] private AudioMixerSnapshot insideMenuSnapshot;

    /// <summary>
    /// Seconds used for the per-frame snapshot blends; a change of insideBuilding transitions
    /// instantly instead.
    /// </summary>
    [SerializeField] private float snapshotTransitionTime = 0.5f;

    /// <summary>
    /// Maps normalised health to the clean snapshot's weight; the low-health weight is one minus
    /// this value.
    /// </summary>
    [Tooltip("uses normalised 0-1 health")]
    [SerializeField] private AnimationCurve cleanBlendByHP;

    [Header("Music")]
    [SerializeField] private float generalMusicFadeoutTime = 0.75f;
    [SerializeField] private float generalMusicFadeinTime = 0.4f;
    [SerializeField] private float generalMusicNotInMenuVolume = 1;
    [SerializeField] private float generalMusicMenuVolume = 0;

    /// <summary>
    /// Parallel arrays passed to TransitionToSnapshots: index 0 is clean, 1 is low HP and 2 is
    /// inside menu. The menu weight carries over between frames and only changes when
    /// insideBuilding does.
    /// </summary>
    private float[] orderedSnapshotRatios;
    private AudioMixerSnapshot[] orderedSnapshots;
    private const string musicFadeTweenId = "MusicFade";
    public static string insideBuilding;
    public static bool bossFight;
    public static bool prevBossFight;
    public static string musicTrackOverride;

    /// <summary>
    /// The last insideBuilding value acted on. It starts as null, so nothing happens until
    /// insideBuilding becomes something else.
    /// </summary>
    private string prevInsideBuilding;

    private void Awake()
    {
        orderedSnapshots = new[] { cleanSnapshot, lowHPSnapshot, insideMenuSnapshot };
        orderedSnapshotRatios = new[] { 1.0f, 0.0f, 0.0f };

        // If no client exists yet, setup is deferred until the client is created.
        if (GameClient.Instance == null)
        {
            GameClient.GameClientCreated += OnClientCreated;
        }
        else
        {
            OnClientCreated(GameClient.Instance);
        }
    }

    void Start()
    {
        // Music starts at the menu volume and only fades to the in-world volume once
        // insideBuilding changes to null or "outside".
        SetGeneralMusicVolume(generalMusicMenuVolume);
    }

    /// <summary>
    /// Order matters here. Unset preferences are read back from the mixer first, so pushing them
    /// next rewrites the mixer's own levels: for example, -6.02 dB becomes 0.5 and then -6.02 dB
    /// again.
    /// </summary>
    private void OnClientCreated(GameClient client)
    {
        TryPushMixerToPrefs(client.Preferences);
        PushPrefsToMixer(client.Preferences);
        client.Preferences.AudioLevelsChanged += PushPrefsToMixer;
    }

    private void OnDestroy()
    {
        if (GameClient.Instance != null)
        {
            GameClient.Instance.Preferences.AudioLevelsChanged -= PushPrefsToMixer;
        }
    }

    private void TryPushMixerToPrefs(ClientPreferences prefs)
    {
        prefs.MasterAudio = GetLinearCustomOrDefault(prefs.MasterAudio, masterVolParam);
        prefs.UIAudio = GetLinearCustomOrDefault(prefs.UIAudio, uiVolParam);
        prefs.GameAudio = GetLinearCustomOrDefault(prefs.GameAudio, worldVolParam);
        prefs.MusicAudio = GetLinearCustomOrDefault(prefs.MusicAudio, musicVolParam);
    }

    /// <summary>
    /// A negative preference means unset. In that case the mixer's current dB value is read and
    /// converted to linear; otherwise the stored linear value is kept.
    /// </summary>
    private float GetLinearCustomOrDefault(float settingVol, string volParam)
    {
        if (settingVol < 0)
        {
            float dbVol;
            mixer.GetFloat(volParam, out dbVol);
            return LinearFromDecibels(dbVol);
        }
        else
        {
            return settingVol;
        }
    }

    private void PushPrefsToMixer(ClientPreferences prefs)
    {
        SetMixerVolume(masterVolParam, prefs.MasterAudio);
        SetMixerVolume(uiVolParam, prefs.UIAudio);
        SetMixerVolume(worldVolParam, prefs.GameAudio);
        SetMixerVolume(musicVolParam, prefs.MusicAudio);
    }

    private void SetMixerVolume(string volParam, float settingVol)
    {
        var dbVol = DecibelsFromLinear(settingVol);
        mixer.SetFloat(volParam, dbVol);
    }

    /// <summary>
    /// Same rule as GetLinearCustomOrDefault but returning decibels. It falls back to 0 dB when the
    /// mixer does not report the exposed parameter.
    /// </summary>
    private float GetDBVolume(string volParam, float settingVol)
    {
        if (settingVol < 0)
        {
            float dbVol;
            return mixer.GetFloat(volParam, out dbVol) ? dbVol : 0;
        }
        else
        {
            return DecibelsFromLinear(settingVol);
        }
    }

    /// <summary>
    /// Amplitude to decibels: 1 gives 0 dB and 0.5 gives about -6.02 dB. Log10 of 0 would be
    /// negative infinity, so 0 maps to -144 dB instead.
    /// </summary>
    public static float DecibelsFromLinear(float linear)
    {
        return linear != 0 ? 20f * Mathf.Log10(linear) : -144.0f;
    }

    /// <summary>
    /// Inverse of DecibelsFromLinear: -6.02 dB gives about 0.5, and -144 dB gives about 6.3e-8
    /// rather than exactly 0.
    /// </summary>
    public static float LinearFromDecibels(float db)
    {
        return Mathf.Pow(10, db / 20f);
    }

    void LateUpdate()
    {
        var player = FindLocalPlayer();
        // Full health is assumed when there is no local player or it is playing its death
        // animation, which removes the low-health snapshot.
        float normConstitution = player != null && !player.IsPlayingDeathAnim ? player.GetVisibleHitPoints() / player.maxHitPoints : 1;

        float cleanBlend = cleanBlendByHP.Evaluate(normConstitution);
        // While the menu snapshot has any weight, clean stays at 0. Example outside: a cleanBlend
        // of 0.8 gives weights 0.8, 0.2 and 0.
        orderedSnapshotRatios[0] = orderedSnapshotRatios[2] > 0 ? 0 : cleanBlend;
        orderedSnapshotRatios[1] = 1 - cleanBlend;

        if (prevInsideBuilding != insideBuilding)
        {
            prevInsideBuilding = insideBuilding;

            // Any non-null value other than "outside" counts as inside: the menu snapshot takes
            // full weight and the music fades to the menu volume.
            if (insideBuilding != null && insideBuilding != "outside")
            {
                orderedSnapshotRatios[0] = 0;
                orderedSnapshotRatios[1] = 1 - cleanBlend;
                orderedSnapshotRatios[2] = 1;
                // Killing the running fade without completing it lets the new tween start from the
                // current volume, and only one fade runs at a time.
                DOTween.Kill(musicFadeTweenId, false);
                DOTween.To(GetGeneralMusicVolume, SetGeneralMusicVolume, generalMusicMenuVolume, generalMusicFadeoutTime)
                    .SetId(musicFadeTweenId)
                    .SetEase(Ease.Linear);
            }
            else
            {
                // Back outside, clean gets full weight for this frame only; later frames recompute
                // it from cleanBlend.
                orderedSnapshotRatios[0] = 1;
                orderedSnapshotRatios[1] = 1 - cleanBlend;
                orderedSnapshotRatios[2] = 0;
                DOTween.Kill(musicFadeTweenId, false);
                DOTween.To(GetGeneralMusicVolume, SetGeneralMusicVolume, generalMusicNotInMenuVolume, generalMusicFadeinTime)
                    .SetId(musicFadeTweenId)
                    .SetEase(Ease.Linear);
            }

            // A change of location snaps to the new weights with zero transition time; every other
            // frame eases over snapshotTransitionTime.
            mixer.TransitionToSnapshots(orderedSnapshots, orderedSnapshotRatios, 0.0f);
        }
        else
        {
            mixer.TransitionToSnapshots(orderedSnapshots, orderedSnapshotRatios, snapshotTransitionTime);
        }

        HandlePlaylistsBasedOnLocation();
    }

    /// <summary>
    /// An empty name pauses the playlist. Otherwise the clip is triggered only if it is not already
    /// playing, so a call every frame keeps a song going without restarting it, and a paused
    /// playlist resumes.
    /// </summary>
    private static void MaybePlay(string clipName, PlaylistController controller)
    {
        if (string.IsNullOrEmpty(clipName))
        {
            controller.PausePlaylist();
            return;
        }

        if (!controller.IsSongPlaying(clipName))
        {
            controller.TriggerPlaylistClip(clipName);
        }

        if (controller.PlaylistState == PlaylistController.PlaylistStates.Paused)
        {
            controller.UnpausePlaylist();
        }
    }

    private void HandlePlaylistsBasedOnLocation()
    {
        var music = PlaylistController.InstanceByName("GeneralMusic", true);
        var ambient = PlaylistController.InstanceByName("Ambient", true);
        var musicPlaylist = SBConfig.Instance.GetSoundsConfig();

        // If either playlist or the sound config is missing, nothing changes this frame.
        if (music == null || ambient == null || musicPlaylist == null) return;

        bool showingMainMenu = GameClient.Instance != null &&
                               (GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.HomeScreen ||
                                GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.JoiningServer ||
                                GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.LoggingIn ||
                                GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.EarlyAccessMessage ||
                                GameClient.Instance.ClientUIState == GameClient.ClientUIStateEnum.EventsAndNews);

        // In menus, or with no server connection, the title track plays if one is configured;
        // otherwise music pauses. Ambient always pauses here, and prevBossFight is left unchanged.
        if (GameClient.Instance == null || !GameClient.Instance.IsConnectedToServer() || showingMainMenu)
        {
            var menuMusicName = musicPlaylist.customMusicTracks.GetDefault("TitleScreen");
            if (menuMusicName != null)
            {
                MaybePlay(menuMusicName, music);
            }
            else
            {
                music.PausePlaylist();
            }
            ambient.PausePlaylist();
            return;
        }

        // Override taking precedence over terrain
        string targetMusic = musicPlaylist.generalMusicTracks.GetDefault(GameClient.Instance.ConnectedServerRole);
        // The starting choice is the server role's default. A non-empty override skips the terrain
        // and boss choices entirely.
        if (!string.IsNullOrEmpty(musicTrackOverride))
        {
            targetMusic = musicTrackOverride;
        }
        else
        {
            // Terrain taking precedence over role
            if (!String.IsNullOrEmpty(GameClient.Instance.CurrentTerrainConfig.musicTrack))
            {
                targetMusic = GameClient.Instance.CurrentTerrainConfig.musicTrack;
            }

            // Boss taking precedence over the others
            if (bossFight)
            {
                // The boss track is the role default, replaced by the terrain's boss track when
                // that is set. A null result keeps the earlier choice.
                var bossMusic = musicPlaylist.bossFightMusicTracks.GetDefault(GameClient.Instance.ConnectedServerRole);
                if (!String.IsNullOrEmpty(GameClient.Instance.CurrentTerrainConfig.bossMusicTrack))
                {
                    bossMusic = GameClient.Instance.CurrentTerrainConfig.bossMusicTrack;
                }
                if (bossMusic != null)
                {
                    targetMusic = bossMusic;
                }
            }
        }

        MaybePlay(targetMusic, music);

        // Ambient uses the terrain-over-role rule without override or boss. An empty result pauses
        // the ambient playlist through MaybePlay.
        var ambientMusic = musicPlaylist.ambientTracks.GetDefault(GameClient.Instance.ConnectedServerRole);
        if (!String.IsNullOrEmpty(GameClient.Instance.CurrentTerrainConfig.ambientTrack))
        {
            ambientMusic = GameClient.Instance.CurrentTerrainConfig.ambientTrack;
        }
        MaybePlay(ambientMusic, ambient);

        prevBossFight = bossFight;
    }

    /// <summary>
    /// Null when there is no client, no local player record, or the record's entity is not a
    /// PlayerScript.
    /// </summary>
    private PlayerScript FindLocalPlayer()
    {
        var playerRecord = GameClient.Instance != null ? GameClient.Instance.GetLocalPlayerRecord() : null;
        var player = playerRecord?.entity as PlayerScript;
        return player;
    }

    /// <summary>
    /// Getter for the fade tween. With no GeneralMusic playlist it reports 0, and the matching
    /// setter does nothing.
    /// </summary>
    private float GetGeneralMusicVolume()
    {
        var volume = 0f;
        var controller = PlaylistController.InstanceByName("GeneralMusic", true);
        if (controller == null)
        {
            return volume;
        }
        volume = controller.PlaylistVolume;
        return volume;
    }

    private void SetGeneralMusicVolume(float vol)
    {
        var controller = PlaylistController.InstanceByName("GeneralMusic", true);
        if (controller == null)
        {
            return;
        }
        controller.PlaylistVolume = vol;
    }
}
