using System.Collections.Generic;

namespace Allera {
    public class Account {
        public GeneralID UserId;
        public string Username;
        public string Normname;
        public string Email;
        public int Expires = 0;
        public string SessionTicket;
        public string SteamId;
        public string NetEaseId;
        /// <summary>
        /// Stays null, not empty, until assigned; check before iterating.
        /// </summary>
        public List<ServerHost> NexusServers = null;
        /// <summary>
        /// The game server the user plays on, as the servers tell the service; null while it plays
        /// on none.
        /// </summary>
        public ServerHost Server = null;
        /// <summary>
        /// Zero until a value is assigned.
        /// </summary>
        public int LockedUntil = 0;
    }
}
