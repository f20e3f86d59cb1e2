// Stand-in for Master Audio's music player (DarkTonic.MasterAudio.PlaylistController): it keeps the song it was
// told to play, its state and its volume; it plays nothing. Found by its GameObject's name.
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    /// <summary>
    /// Keeps a requested song name and a play state for each named player, without producing any
    /// sound.
    /// </summary>
    public class PlaylistController : MonoBehaviour
    {
        public enum PlaylistStates { NotInScene, Stopped, Playing, Paused, Crossfading }

        static readonly List<PlaylistController> s_Instances = new List<PlaylistController>();

        public float PlaylistVolume = 1f;
        PlaylistStates m_State = PlaylistStates.Stopped;
        string m_Song;

        AudioSource m_Audio;
        public AudioSource ActiveAudioSource { get { return m_Audio ? m_Audio : (m_Audio = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>()); } }

        public PlaylistStates PlaylistState { get { return m_State; } }

        void Awake() { s_Instances.Add(this); }
        void OnDestroy() { s_Instances.Remove(this); }

        public static PlaylistController InstanceByName(string playerName, bool errorIfNotFound = true)
        {
            foreach (var p in s_Instances)
                if (p != null && p.name == playerName) return p;
            if (errorIfNotFound) Debug.LogError("Could not find Playlist Controller '" + playerName + "'.");
            return null;
        }

        public bool IsSongPlaying(string songName) { return m_State == PlaylistStates.Playing && m_Song == songName; }

        /// <summary>
        /// Any non-empty name returns true, while Master Audio returns false for a clip that is not
        /// in the current playlist.
        /// </summary>
        public bool TriggerPlaylistClip(string clipName)
        {
            if (string.IsNullOrEmpty(clipName)) return false;
            m_Song = clipName;
            m_State = PlaylistStates.Playing;
            return true;
        }

        public void PausePlaylist() { if (m_State == PlaylistStates.Playing) m_State = PlaylistStates.Paused; }

        public bool UnpausePlaylist()
        {
            if (m_State != PlaylistStates.Paused) return false;
            m_State = PlaylistStates.Playing;
            return true;
        }
    }
}
