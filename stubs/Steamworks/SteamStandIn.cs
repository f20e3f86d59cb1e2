// The stand-in's Steam client (no part of Steamworks.NET): nobody is signed in to Steam unless a test's own
// call signs a user in. The licence side (SteamAPI.RestartAppIfNecessary, SteamAPI.Init) refuses whoever is
// signed in; the sign-in side (session tickets, persona name, app id) answers for the signed-in user.
using System;

namespace Steamworks
{
    public static class SteamStandIn
    {
        /// <summary>The first bytes of every session ticket the stand-in hands out.</summary>
        static readonly byte[] s_TicketMagic = { (byte)'S', (byte)'T', (byte)'I', (byte)'N' };
        const int TicketLength = 16;

        static ulong s_SteamId;
        static string s_PersonaName;
        static uint s_AppId;
        static uint s_LastTicket;

        public static bool IsSignedIn { get { return s_SteamId != 0; } }
        internal static string PersonaName { get { return s_PersonaName; } }
        internal static uint AppId { get { return s_AppId; } }

        /// <summary>For tests: signs a Steam user in, as a running Steam client would have done.</summary>
        public static void SignIn(ulong steamId, string personaName, uint appId = 0)
        {
            if (steamId == 0) throw new ArgumentException("A Steam id is never 0.", "steamId");
            s_SteamId = steamId;
            s_PersonaName = personaName;
            s_AppId = appId;
        }

        /// <summary>For tests: nobody is signed in any more (Steam not running).</summary>
        public static void SignOut()
        {
            s_SteamId = 0;
            s_PersonaName = null;
            s_AppId = 0;
        }

        /// <summary>Writes a session ticket naming the signed-in user: "STIN", the Steam id and the ticket handle (little-endian).</summary>
        internal static HAuthTicket WriteTicket(byte[] buffer, int maxLength, out uint length)
        {
            length = 0;
            if (!IsSignedIn || buffer == null || maxLength < TicketLength || buffer.Length < TicketLength) return HAuthTicket.Invalid;
            var handle = ++s_LastTicket;
            Array.Copy(s_TicketMagic, buffer, 4);
            Array.Copy(BitConverter.GetBytes(s_SteamId), 0, buffer, 4, 8);
            Array.Copy(BitConverter.GetBytes(handle), 0, buffer, 12, 4);
            length = TicketLength;
            return new HAuthTicket(handle);
        }

        /// <summary>For the account server stand-in: the Steam id that a ticket from this stand-in names, or false for any other bytes.</summary>
        public static bool TryReadTicket(byte[] ticket, out ulong steamId)
        {
            steamId = 0;
            if (ticket == null || ticket.Length != TicketLength) return false;
            for (int i = 0; i < 4; i++) if (ticket[i] != s_TicketMagic[i]) return false;
            steamId = BitConverter.ToUInt64(ticket, 4);
            return steamId != 0;
        }
    }
}
