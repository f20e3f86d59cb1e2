// Stand-ins for Steamworks.NET's SteamUser, SteamFriends, SteamUtils and SteamApps: they answer for the user
// that SteamStandIn.SignIn signed in, else as Steam not running.
namespace Steamworks
{
    public static class SteamUser
    {
        public static bool BLoggedOn() { return SteamStandIn.IsSignedIn; }
        /// <summary>Writes a ticket naming the signed-in user; with nobody signed in, HAuthTicket.Invalid and no bytes.</summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            return SteamStandIn.WriteTicket(pTicket, cbMaxTicket, out pcbTicket);
        }
    }

    public static class SteamFriends
    {
        /// <summary>The signed-in user's persona name; empty with nobody signed in.</summary>
        public static string GetPersonaName() { return SteamStandIn.IsSignedIn ? SteamStandIn.PersonaName ?? "" : ""; }
    }

    public static class SteamUtils
    {
        /// <summary>The app id Steam started the game for; 0 (invalid) with Steam not running.</summary>
        public static AppId_t GetAppID() { return new AppId_t(SteamStandIn.IsSignedIn ? SteamStandIn.AppId : 0u); }
    }

    public static class SteamApps
    {
        /// <summary>The stand-in runs no beta branch: false, and no name.</summary>
        public static bool GetCurrentBetaName(out string pchName, int cchNameBufferSize)
        {
            pchName = null;
            return false;
        }
    }
}
