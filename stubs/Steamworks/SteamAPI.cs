// Stand-in for Steamworks.NET's SteamAPI: the licence server. It always refuses, whoever calls.
namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>Always true: "the game must restart through Steam", which the caller takes as a refusal and quits.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) { return true; }

        /// <summary>Always false: the API never initialises for this copy.</summary>
        public static bool Init() { return false; }

        /// <summary>No Steam client is attached, so there is never a callback to run.</summary>
        public static void RunCallbacks() { }

        public static void Shutdown() { }
    }

    /// <summary>Stand-in for Steamworks.NET's structure-packing self-test: there is no native library to disagree with.</summary>
    public static class Packsize
    {
        public static bool Test() { return true; }
    }

    /// <summary>Stand-in for Steamworks.NET's native-library version check: there is no native library to be wrong.</summary>
    public static class DllCheck
    {
        public static bool Test() { return true; }
    }

    public delegate void SteamAPIWarningMessageHook_t(int nSeverity, System.Text.StringBuilder pchDebugText);

    /// <summary>Stand-in for Steamworks.NET's SteamClient: keeps the warning hook; no Steam client ever warns.</summary>
    public static class SteamClient
    {
        static SteamAPIWarningMessageHook_t s_WarningHook;
        public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t pFunction) { s_WarningHook = pFunction; }
    }
}
