using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The start: the host's run ends at the licence check; behind it (tests/Start runs the steps that
// follow the Steam step) a server comes up and listens, and a client comes up and signs in, until
// the payment helper asks Steam and the check, run again, ends the run.
public class StartTests
{
    [Fact]
    public void HostRunEndsAtTheLicenceCheck()
    {
        var log = Run("Host.dll", "-server");
        Assert.Contains("Application is not genuine", log);
        Assert.DoesNotContain("DarkConfig Loaded", log);
    }

    [Fact]
    public void BehindTheCheckAServerListensOnItsLocalPort()
    {
        int port = FreeUdpPort();
        var log = Run("Start.dll", "-server", "-connecttolocalport", port.ToString());
        Assert.Contains("Server listening on port " + port, log);
        Assert.True(log.IndexOf("Server listening") < log.IndexOf("Application is not genuine"));
    }

    [Fact]
    public void BehindTheCheckAClientComesUpAndSignsInWithItsSteamTicket()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            var log = Run("Start.dll", "-connecttolocal", "-connecttolocalport", FreeUdpPort().ToString(), "-steamuser", "7", "Pilot",
                "ALLERA_URL=" + accounts.Url, "ALLERA_SECRET=test-key");
            Assert.Contains("SetClientUIState LoggingIn", log);
            Assert.Contains("Showing external login ticket_steam", log);
            Assert.Contains("Application is not genuine", log);
            lock (accounts.Answered)
                Assert.Contains(accounts.Answered, call => call.StartsWith("POST login/external"));
        }
    }

    /// <summary>Runs a program of the test's folder with the game's flags (NAME=VALUE sets the
    /// environment) and a fresh persistent data folder; returns its output once it ends.</summary>
    static string Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var arg in args)
        {
            int eq = arg.IndexOf('=');
            if (eq > 0) info.Environment[arg.Substring(0, eq)] = arg.Substring(eq + 1);
            else info.ArgumentList.Add(arg);
        }
        info.Environment["UNITY_PERSISTENT_DATA_PATH"] = Directory.CreateTempSubdirectory("start").FullName;
        var output = new StringBuilder();
        using (var process = new Process { StartInfo = info })
        {
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(60000)) process.Kill();
            Assert.True(process.HasExited);
            process.WaitForExit();
        }
        lock (output) return output.ToString();
    }

    static int FreeUdpPort()
    {
        using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
    }
}
