// Stand-ins for Master Audio's play result and sound variation (DarkTonic.MasterAudio): plain holders.
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    public class PlaySoundResult
    {
        public bool SoundPlayed { get; set; }
        public SoundGroupVariation ActingVariation { get; set; }
    }

    /// <summary>One variation of a sound group, with its AudioSource.</summary>
    public class SoundGroupVariation : MonoBehaviour
    {
        bool m_Playing;
        AudioSource m_Audio;
        public AudioSource VarAudio { get { return m_Audio ? m_Audio : (m_Audio = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>()); } }
        public float OriginalPitch { get; private set; }
        public bool AudioLoops { get; private set; }
        public bool IsPlaying { get { return m_Playing; } }

        public void Stop(bool stopEndDetection = false, bool skipLinked = false) { m_Playing = false; }
    }
}
