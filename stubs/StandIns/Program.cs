// Starts the stand-in servers of stubs/ for a try, until it is stopped: the account service (AlleraServer)
// and the analytics (PhantasmServer) on the `connection` config's addresses, and the error tracking
// (SentryServer), whose DSN it prints for SENTRY_DSN. As the account service's operator, it lists nexus,
// tutorial and dungeon servers of this machine and gives named accounts the account item tagged admin. It
// prints the calls the account service answers and the messages of the events the error tracking is sent.
//   dotnet run --project stubs/StandIns -- [-nexus PORT]... [-tutorial PORT] [-dungeon PORT] [-admin NAME]...
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DarkConfig;
using UnityEngine;

public static class Program
{
    const int ErrorTrackingPort = 8767;

    public static int Main(string[] args)
    {
        var path = Path.Combine(Application.dataPath, "Resources", "Configs", "connection.bytes");
        var connection = Config.LoadDocFromString(File.ReadAllText(path), "connection")["prod"];
        var accounts = new AlleraServer.AccountService(new Uri(connection["allera_url"].StringValue).Port, connection["allera_key"].StringValue);
        var analytics = new PhantasmServer.AnalyticsService(new Uri(connection["phantasm_url"].StringValue).Port);
        var errors = new SentryServer.ErrorTrackingService(ErrorTrackingPort, "local-sentry-key");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-nexus")
                accounts.AddNexus("nexus-" + args[i + 1], int.Parse(args[i + 1]), EntityHandler.gameProtocolVersion, 50);
            // -tutorial PORT, -dungeon PORT: the tutorial's or the dungeon's server of this machine
            else if (args[i] == "-tutorial" || args[i] == "-dungeon")
                AddServer(accounts, args[i].Substring(1), int.Parse(args[i + 1]));
            else if (args[i] == "-admin")
                accounts.GiveItem(args[i + 1], "admin", "admin");
        }
        Console.WriteLine("Account service at " + accounts.Url + ", analytics at " + analytics.Url);
        Console.WriteLine("SENTRY_DSN=" + errors.Dsn);
        // what the account service answers and the error tracking is sent, as it comes
        for (int answered = 0, reported = 0; ; Thread.Sleep(500))
        {
            lock (accounts.Answered)
                for (; answered < accounts.Answered.Count; answered++)
                    Console.WriteLine("Account service: " + accounts.Answered[answered]);
            lock (errors.Events)
                for (; reported < errors.Events.Count; reported++)
                    Console.WriteLine("Error tracking: " + errors.Events[reported]["message"]);
        }
    }

    /// <summary>Lists the server of this machine on the port as the server of the map of that role ("tutorial",
    /// "dungeon"), under the map's name, its scenario.</summary>
    static void AddServer(AlleraServer.AccountService accounts, string role, int port)
    {
        var path = Path.Combine(Application.dataPath, "Resources", "Configs", "territories.bytes");
        var map = Config.LoadDocFromString(File.ReadAllText(path), "territories").Values
            .First(m => m["role"].StringValue.Equals(role, StringComparison.OrdinalIgnoreCase));
        accounts.AddServer(role + "-" + port, map["name"].StringValue, role, port, EntityHandler.gameProtocolVersion, 50);
    }
}
