using System;
using System.Net;
using System.Net.Sockets;
using Copper;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// The start's configuration menu. It asks nothing: on its first frame it hands on the GameConfig
/// that the command line gives. -server runs a dedicated server; without it the process is a
/// client, which joins the server of -connectto host[:port], or with -connecttolocal the local
/// one, or else the nexus. -scenario, -connectionConfig, -customname, -customip and
/// -maxConnections fill in the rest; ALLERA_URL and ALLERA_SECRET in the environment override the
/// connection config's account service.
/// </summary>
public class GameConfigMenu : MonoBehaviour
{
    public event Action<GameConfig> onComplete;

    void Start()
    {
        var gameConfig = FromCommandLine();
        Jot.Out("GameConfig", gameConfig.peerRole, "scenario", gameConfig.Scenario, "connection", gameConfig.ConnectionConfig);
        if (onComplete != null)
            onComplete(gameConfig);
    }

    public static GameConfig FromCommandLine()
    {
        var gameConfig = new GameConfig();
        gameConfig.peerRole = CommandLine.IsServer ? PeerRole.RunningServer : PeerRole.RunningClient;
        gameConfig.Name = !string.IsNullOrEmpty(CommandLine.ProcName) ? CommandLine.ProcName : EnvVars.ProcName;
        gameConfig.Scenario = CommandLine.Scenario;
        if (!string.IsNullOrEmpty(CommandLine.ConnectionConfig))
            gameConfig.ConnectionConfig = CommandLine.ConnectionConfig;
        gameConfig.AlleraUrl = EnvVars.AlleraUrl;
        gameConfig.AlleraSecret = EnvVars.AlleraSecret;

        if (!string.IsNullOrEmpty(CommandLine.ConnectTo))
            gameConfig.ConnectToServer = ServerHostAt(CommandLine.ConnectTo);
        gameConfig.ConnectToLocalServer = CommandLine.DoesConnectToLocal;

        if (!string.IsNullOrEmpty(CommandLine.CustomIp))
            gameConfig.LocalIp = CommandLine.CustomIp;
        int maxConnections;
        if (int.TryParse(CommandLine.MaxConnections, out maxConnections))
            gameConfig.MaxConnections = maxConnections;
        return gameConfig;
    }

    /// <summary>The game server at "host" or "host:port"; the port defaults to the first of the game's range.</summary>
    static Allera.ServerHost ServerHostAt(string address)
    {
        string host = address;
        int port = EntityHandler.gameTitlePortMin;
        int colon = address.LastIndexOf(':');
        if (colon >= 0)
        {
            host = address.Substring(0, colon);
            port = int.Parse(address.Substring(colon + 1));
        }
        IPAddress ip;
        if (!IPAddress.TryParse(host, out ip))
            ip = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
        return new Allera.ServerHost
        {
            procName = host,
            protocolVersion = EntityHandler.gameProtocolVersion,
            ips = new[] { new IPEndPoint(ip, port).ToString() },
        };
    }
}
