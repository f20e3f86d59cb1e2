namespace Allera {
    /// <summary>
    /// The service's names for the server roles; they are the game's ServerRole values.
    /// </summary>
    public static class ServerRoles {
        /// <summary>
        /// A game server in the field, as opposed to a nexus.
        /// </summary>
        public const ServerRole Game = ServerRole.World;
    }
}
