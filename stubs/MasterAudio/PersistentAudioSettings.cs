// Stand-in for Master Audio's saved volume settings (DarkTonic.MasterAudio.PersistentAudioSettings): kept in
// PlayerPrefs; a setting never saved reads as null.
using System.Globalization;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    public static class PersistentAudioSettings
    {
        const string MixerVolumeKey = "MasterAudio.MixerVolume";
        const string BusVolumeKey = "MasterAudio.BusVolume.";

        public static float? MixerVolume
        {
            get { return Read(MixerVolumeKey); }
            set { Write(MixerVolumeKey, value); }
        }

        public static float? GetBusVolume(string busName) { return Read(BusVolumeKey + busName); }
        public static void SetBusVolume(string busName, float vol) { Write(BusVolumeKey + busName, vol); }

        /// <summary>Applies the saved settings to the mixer; the stand-in has no mixer to apply them to.</summary>
        public static void RestoreMasterSettings() { }

        static float? Read(string key)
        {
            if (!PlayerPrefs.HasKey(key)) return null;
            return float.Parse(PlayerPrefs.GetString(key), CultureInfo.InvariantCulture);
        }

        static void Write(string key, float? value)
        {
            if (value.HasValue) PlayerPrefs.SetString(key, value.Value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
