// Stand-in for Master Audio (DarkTonic.MasterAudio.MasterAudio): a sound group the code names is made when it is
// first asked for, a child of the MasterAudio object with one variation, an AudioSource with a silent clip. It
// plays nothing: a play call answers as for a group that played nothing (null result, false for fire-and-forget
// calls).
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    public class MasterAudio : MonoBehaviour
    {
        public class AudioInfo
        {
            public AudioSource Source;
        }

        public class AudioGroupInfo
        {
            public List<AudioInfo> Sources = new List<AudioInfo>();
        }

        static MasterAudio s_Instance;
        readonly Dictionary<string, AudioGroupInfo> m_Groups = new Dictionary<string, AudioGroupInfo>();

        void Awake() { s_Instance = this; }

        /// <summary>The named group; null without a name or a MasterAudio object.</summary>
        public static AudioGroupInfo GetGroupInfo(string soundGroupName)
        {
            if (s_Instance == null || string.IsNullOrEmpty(soundGroupName)) return null;
            AudioGroupInfo group;
            if (!s_Instance.m_Groups.TryGetValue(soundGroupName, out group))
            {
                var variation = new GameObject(soundGroupName);
                variation.transform.SetParent(s_Instance.transform, false);
                var source = variation.AddComponent<AudioSource>();
                source.clip = new AudioClip();
                group = new AudioGroupInfo();
                group.Sources.Add(new AudioInfo { Source = source });
                s_Instance.m_Groups[soundGroupName] = group;
            }
            return group;
        }

        public static PlaySoundResult PlaySound3DAtTransform(string sType, Transform sourceTrans, float volumePercentage = 1f, float? pitch = null,
            float delaySoundTime = 0f, string variationName = null, bool isChaining = false, bool isSingleSubscribedPlay = false)
        {
            return null;
        }

        public static PlaySoundResult PlaySound3DAtVector3(string sType, Vector3 sourcePosition, float volumePercentage = 1f, float? pitch = null,
            float delaySoundTime = 0f, string variationName = null)
        {
            return null;
        }

        public static bool PlaySound3DAtVector3AndForget(string sType, Vector3 sourcePosition, float volumePercentage = 1f, float? pitch = null,
            float delaySoundTime = 0f, string variationName = null)
        {
            return false;
        }

        public static bool PlaySound3DFollowTransformAndForget(string sType, Transform sourceTrans, float volumePercentage = 1f, float? pitch = null,
            float delaySoundTime = 0f, string variationName = null)
        {
            return false;
        }

        public static bool PlaySoundAndForget(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
        {
            return false;
        }
    }
}
