// Stand-in for Master Audio (DarkTonic.MasterAudio.MasterAudio): the stand-in has no sound groups, so it plays
// nothing: a play call answers as for an unknown group (null result, false for fire-and-forget calls).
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

        /// <summary>Null: no sound group of that name exists.</summary>
        public static AudioGroupInfo GetGroupInfo(string soundGroupName) { return null; }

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
