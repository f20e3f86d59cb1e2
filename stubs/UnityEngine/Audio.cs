// Stand-in for UnityEngine.AudioSource, AudioClip and UnityEngine.Audio's AudioMixer and
// AudioMixerSnapshot (not Unity's code). Nothing is heard: a source counts as playing from Play until
// Stop, or until its clip's length has run out unless it loops.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal int m_Samples, m_Channels = 1, m_Frequency = 44100;

        public int samples { get { return m_Samples; } }
        public int channels { get { return m_Channels; } }
        public int frequency { get { return m_Frequency; } }
        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; } }
    }

    public class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_StartedAt;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;
        public int timeSamples { get; set; }

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null) return false;
                return loop || (Time.unscaledTime - m_StartedAt) * Mathf.Abs(pitch) < clip.length;
            }
        }

        public void Play()
        {
            m_Playing = true;
            m_StartedAt = Time.unscaledTime;
        }

        public void Stop() { m_Playing = false; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            // Any name is stored and true is returned; Unity returns false for a name that is not
            // an exposed mixer parameter.
            m_Floats[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) { return m_Floats.TryGetValue(name, out value); }

        /// <summary>
        /// Does nothing here; Unity blends to the weighted snapshots over timeToReach.
        /// </summary>
        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach) { }
    }

    public class AudioMixerSnapshot : Object { }
}
