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
// follow the Steam step) a server comes up and listens, and a client signs in and joins it.
public class StartTests
{
    [Fact]
    public void HostRunEndsAtTheLicenceCheck()
    {
        using (var host = Game.Start("Host.dll", "-server"))
        {
            Assert.True(host.Process.WaitForExit(60000));
            Assert.Contains("Application is not genuine", host.Log);
            Assert.DoesNotContain("DarkConfig Loaded", host.Log);
        }
    }

    [Fact]
    public void BehindTheCheckServersStartedTogetherListenOnTheirLocalPorts()
    {
        // each bakes the config bundle as it starts
        int port = FreeUdpPort(), other = FreeUdpPort();
        using (var server = Game.Start("Start.dll", "-server", "-connecttolocalport", port.ToString()))
        using (var second = Game.Start("Start.dll", "-server", "-connecttolocalport", other.ToString()))
        {
            server.WaitFor("Server listening on port " + port);
            second.WaitFor("Server listening on port " + other);
            Assert.DoesNotContain("Application is not genuine", server.Log);
        }
    }

    [Fact]
    public void ANewSteamPlayerSignsUpJoinsTheServerAndReachesThePlaneSelection()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            string port = FreeUdpPort().ToString(), url = "ALLERA_URL=" + accounts.Url, key = "ALLERA_SECRET=test-key";
            using (var server = Game.Start("Start.dll", "-server", "-connecttolocalport", port, url, key))
            {
                server.WaitFor("Server listening");
                using (var client = Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", port, "-steamuser", "7", "Pilot", url, key))
                {
                    client.WaitFor("SetClientUIState CharacterSelection");
                    Assert.Contains("Welcome from", client.Log);
                }
                // the Steam user was signed up, and its ticket named it to the server
                lock (accounts.Answered)
                    Assert.Contains(accounts.Answered, call => call.StartsWith("POST users 200"));
                Assert.Contains("Accepted player Pilot", server.Log);
                server.WaitFor("Deregistering player Pilot");
            }
        }
    }

    /// <summary>The scene's anomaly object, which every role instantiates with the additional client
    /// prefabs, ticks the detector each frame: the blocks the game opened in a frame are recycled.</summary>
    [Fact]
    public void TheScenesAnomalyObjectRecyclesTheFramesBlocks()
    {
        var anomaly = SceneBuilder.BuildFirstScene().AdditionalClientPrefabs.Select(UnityEngine.Object.Instantiate).ToList();
        var completed = (System.Collections.IList)typeof(AnomalyDetector)
            .GetField("completedBlocks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(AnomalyScript.Detector);
        AnomalyDetector.IsDisabledTemporarily = false;
        try
        {
            UnityEngine.FrameLoop.Frame();
            for (int i = 0; i < 100; i++)
                using (AnomalyScript.Detector.Block("GameServer.FixedUpdate")) { }
            Assert.True(completed.Count >= 100);
            UnityEngine.FrameLoop.Frame();
            // what the frame's later updates opened after the tick is all that is left
            Assert.True(completed.Count < 100);
        }
        finally
        {
            anomaly.ForEach(UnityEngine.Object.Destroy);
            UnityEngine.FrameLoop.Frame();
        }
    }

    /// <summary>A program of the test's folder, started with the game's flags (NAME=VALUE sets the
    /// environment) and a fresh persistent data folder; disposing it ends it.</summary>
    internal sealed class Game : IDisposable
    {
        public Process Process;
        /// <summary>Its persistent data folder (its PlayerPrefs and logs).</summary>
        public string DataPath;
        readonly StringBuilder output = new StringBuilder();

        public string Log { get { lock (output) return output.ToString(); } }

        public static Game Start(string program, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            foreach (var arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq > 0) info.Environment[arg.Substring(0, eq)] = arg.Substring(eq + 1);
                else info.ArgumentList.Add(arg);
            }
            var game = new Game { Process = new Process { StartInfo = info }, DataPath = Directory.CreateTempSubdirectory("start").FullName };
            info.Environment["UNITY_PERSISTENT_DATA_PATH"] = game.DataPath;
            game.Process.OutputDataReceived += (s, e) => { lock (game.output) game.output.AppendLine(e.Data); };
            game.Process.ErrorDataReceived += (s, e) => { lock (game.output) game.output.AppendLine(e.Data); };
            game.Process.Start();
            game.Process.BeginOutputReadLine();
            game.Process.BeginErrorReadLine();
            return game;
        }

        /// <summary>Waits until the log holds the text (a minute at most).</summary>
        public void WaitFor(string text)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!Log.Contains(text))
            {
                Assert.True(DateTime.UtcNow < until && !Process.HasExited, "No \"" + text + "\" in:\n" + Log);
                Thread.Sleep(100);
            }
        }

        /// <summary>A client types the line into the chat and sends it (see tests/Start).</summary>
        public void Type(string line)
        {
            Process.StandardInput.WriteLine(line);
            Process.StandardInput.Flush();
        }

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit();
            Process.Dispose();
        }
    }

    internal static int FreeUdpPort()
    {
        using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
    }
}
