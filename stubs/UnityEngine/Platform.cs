// Stand-ins for UnityEngine.Screen, SystemInfo, QualitySettings, Display, Profiler and SceneManager:
// a headless machine with no display (not Unity's code).
using System;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }

    public static class Screen
    {
        static Resolution s_Current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static int width { get { return s_Current.width; } }
        public static int height { get { return s_Current.height; } }
        public static bool fullScreen { get; set; }
        public static Resolution currentResolution { get { return s_Current; } }
        public static Resolution[] resolutions { get { return new[] { s_Current }; } }
        public static void SetResolution(int width, int height, bool fullscreen) { SetResolution(width, height, fullscreen, 0); }
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            // The new size shows at once in width, height and currentResolution, whereas Unity
            // applies a resolution change only at the end of the frame.
            s_Current = new Resolution { width = width, height = height, refreshRate = preferredRefreshRate > 0 ? preferredRefreshRate : 60 };
            fullScreen = fullscreen;
        }
    }

    public class Display
    {
        public static Display[] displays = { new Display() };
        public int systemWidth { get { return Screen.width; } }
        public int systemHeight { get { return Screen.height; } }
    }

    public enum ShadowQuality { Disable, HardOnly, All }

    public static class QualitySettings
    {
        static int s_Level;
        public static string[] names { get { return new[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; } }
        public static int GetQualityLevel() { return s_Level; }
        public static void SetQualityLevel(int index) { s_Level = index; }
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; }
        public static ShadowQuality shadows { get; set; }
    }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }
    public enum NPOTSupport { None, Restricted, Full }

    public static class SystemInfo
    {
        public static DeviceType deviceType { get { return DeviceType.Desktop; } }
        public static string deviceModel { get { return "PC"; } }
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceUniqueIdentifier { get { return Environment.MachineName.GetHashCode().ToString("x8"); } }
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get { return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }
        /// <summary>The memory of a graphics card that can record what it shows (the GIF recorder's needs).</summary>
        public static int graphicsMemorySize { get { return 1024; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static string graphicsDeviceVendor { get { return ""; } }
        public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
        public static int graphicsDeviceID { get { return 0; } }
        public static int graphicsDeviceVendorID { get { return 0; } }
        public static int graphicsShaderLevel { get { return 0; } }
        public static int supportedRenderTargetCount { get { return 0; } }
        public static NPOTSupport npotSupport { get { return NPOTSupport.None; } }
        public static bool supports3DTextures { get { return false; } }
        public static bool supportsAccelerometer { get { return false; } }
        public static bool supportsComputeShaders { get { return false; } }
        public static bool supportsGyroscope { get { return false; } }
        public static bool supportsImageEffects { get { return false; } }
        public static bool supportsInstancing { get { return false; } }
        public static bool supportsLocationService { get { return false; } }
        public static bool supportsRenderToCubemap { get { return false; } }
        public static bool supportsShadows { get { return false; } }
        public static bool supportsSparseTextures { get { return false; } }
        public static bool supportsVibration { get { return false; } }
    }

    public struct LayerMask
    {
        /// <summary>The project's layer table (Unity keeps it in the project settings); builtin layers first.</summary>
        static readonly string[] s_Names = new string[32];
        static LayerMask()
        {
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
        }

        /// <summary>For the host: names a user layer (8..31), as the project's settings do.</summary>
        public static void SetLayerName(int layer, string name) { s_Names[layer] = name; }

        int m_Mask;
        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(s_Names, layerName); }
        public static string LayerToName(int layer) { return s_Names[layer] ?? ""; }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() { return GC.GetTotalMemory(false); }
        // Samples feed the editor's profiler window; with no profiler attached they record nothing.
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>There are no scene files here: loading a scene only reports it.</summary>
        public static void LoadScene(string sceneName) { Debug.Log("LoadScene " + sceneName); }
    }

    public static class SceneUtility
    {
        /// <summary>
        /// This stub always returns -1, the value Unity gives for a scene path that is not in the
        /// build list.
        /// </summary>
        public static int GetBuildIndexByScenePath(string scenePath) { return -1; }
    }
}
