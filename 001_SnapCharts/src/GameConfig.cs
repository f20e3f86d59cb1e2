using System.Collections.Generic;
using Copper;

/// <summary>
/// How this process runs, as GameConfigMenu chose it at the start: its role (server or client),
/// where a client connects, the scenario a server runs, and which entry of the "connection"
/// config document names the account service.
/// </summary>
public class GameConfig
{
    /// <summary>Names of the entries of the "connection" config document.</summary>
    public const string PROD_CONFIG = "prod";
    public const string BETA_CONFIG = "beta";
    public const string TEST_CONFIG = "test";

    public string Name;
    public PeerRole? peerRole;
    /// <summary>The scenario a server runs ("Nexus", a world or dungeon name); empty for none.</summary>
    public string Scenario = string.Empty;
    public string ConnectionConfig = PROD_CONFIG;
    /// <summary>When set, these win over the connection config's allera_url and allera_key.</summary>
    public string AlleraUrl;
    public string AlleraSecret;

    /// <summary>A client joins this server after logging in, instead of the nexus.</summary>
    public Allera.ServerHost ConnectToServer;
    /// <summary>A client joins the server of this process (or this machine) after logging in.</summary>
    public bool ConnectToLocalServer;

    /// <summary>The address this process's peers use, and how many connections a server takes.</summary>
    public string LocalIp = "127.0.0.1";
    public int MaxConnections = 128;

    readonly Dictionary<PeerRole, CopperConfig> netConfigs = new Dictionary<PeerRole, CopperConfig>();

    /// <summary>
    /// The network settings of this process's peer in that role: the game's protocol version and
    /// port range. Each role has one, made on first use, so a change to it holds for later calls.
    /// </summary>
    public CopperConfig GetNetConfig(PeerRole role)
    {
        CopperConfig netConfig;
        if (!netConfigs.TryGetValue(role, out netConfig))
        {
            netConfig = new CopperConfig
            {
                Version = EntityHandler.gameProtocolVersion,
                PortMin = EntityHandler.gameTitlePortMin,
                PortMax = EntityHandler.gameTitlePortMax,
                LocalIp = LocalIp,
                HostName = Name ?? string.Empty,
                MaxConnections = MaxConnections,
            };
            netConfigs[role] = netConfig;
        }
        return netConfig;
    }
}
