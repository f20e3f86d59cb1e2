using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The server's world: behind the licence check a dedicated server builds the map of its scenario
// and spawns its enemies on its first step; a unit that crosses into the other territory is
// counted there.
public class WorldServerTests
{
    [Fact]
    public void BehindTheCheckAServerBuildsItsWorldSpawnsItsEnemiesAndKeepsStepping()
    {
        string log = RunServerUntil("Spawned ", 3);
        Assert.Contains("World skyreach World territories lowlands (tier 1, ", log);
        Assert.Contains("highlands (tier 2, ", log);
        // The spawn rule's site holds six, and the first step spawns them once the server listens.
        Assert.Contains("Spawned 6 scout_drone in lowlands of 6", log);
        Assert.True(log.IndexOf("Server listening") < log.IndexOf("Spawned 6"));
        Assert.DoesNotContain("Exception", log);
        Assert.EndsWith("still running\n", log);
    }

    [Fact]
    public void AUnitThatCrossesIntoTheOtherTerritoryIsCountedThere()
    {
        ConfigLoadingTests.LoadShippedConfig();
        var server = new GameObject("GameServer").AddComponent<GameServer>();
        server.PlayerDir = new PlayerDir(true, server);
        var world = new TerrainWorldMaker(server, SBConfig.Instance.getTerrainConfig("skyreach"), 5);
        server.worldMaker = world;
        world.Init();
        var unit = new GameObject("plane").AddComponent<UnitScript>();
        try
        {
            // Players start in the lowest tier, at its edge nearest the centre.
            Vector2 start = world.GetPlayerStartPosition();
            server.UpdateTerritoryForUnit(unit.gameObject, start);
            Assert.Equal("lowlands", unit.currentSubterritoryName);

            server.UpdateTerritoryForUnit(unit.gameObject, start - start.normalized * WorldLayout.cellSize);
            Assert.Equal("highlands", unit.currentSubterritoryName);
            server.UpdateTerritoryForUnit(unit.gameObject, start * 4);
            Assert.Equal("Empty Space", unit.currentSubterritoryName);
        }
        finally
        {
            UnityEngine.Object.Destroy(unit.gameObject);
            UnityEngine.Object.Destroy(server.gameObject);
            FrameLoop.Frame();
        }
    }

    /// <summary>Runs a server behind the check (tests/Start) until its log has the marker and then
    /// for some seconds more; the log ends with "still running" when it hadn't ended by then.</summary>
    static string RunServerUntil(string marker, int secondsMore)
    {
        int port;
        using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Start.dll"), "-server", "-connecttolocalport", port.ToString() })
            info.ArgumentList.Add(arg);
        info.Environment["UNITY_PERSISTENT_DATA_PATH"] = Directory.CreateTempSubdirectory("world").FullName;
        var output = new StringBuilder();
        var seen = new ManualResetEventSlim();
        using (var process = new Process { StartInfo = info })
        {
            DataReceivedEventHandler read = (s, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                if (e.Data != null && e.Data.Contains(marker)) seen.Set();
            };
            process.OutputDataReceived += read;
            process.ErrorDataReceived += read;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            seen.Wait(60000);
            bool ended = process.WaitForExit(secondsMore * 1000);
            if (!ended) process.Kill();
            process.WaitForExit();
            lock (output) return output + (ended ? "" : "still running\n");
        }
    }
}
