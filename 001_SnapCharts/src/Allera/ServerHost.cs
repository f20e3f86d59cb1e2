namespace Allera {
    /// <summary>
    /// A running game-server process as the backend lists it: which one, how to reach it (ips,
    /// "address:port"), whether it takes players, and how full it is.
    /// </summary>
    public class ServerHost {
        public string procId;
        public string procName;
        public ServerRole role;
        public string region;
        public string protocolVersion;
        public string[] ips;
        public Copper.PeerId peerId;
        public bool isReady;
        public bool isReadyAndNotClosing;
        public int playersConnected;
        public int PlayersConnectedOrInFamily;
        public int playersMax;

        public override string ToString() {
            return string.Format("ServerHost({0} {1} {2} {3}/{4})", procName, procId, role, playersConnected, playersMax);
        }
    }
}
