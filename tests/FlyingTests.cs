using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

// Flying: an autopilot flies its plane through the player's input, and the server's view of the
// plane follows it; the server runs a maneuver by its rules.
public class FlyingTests
{
    [Fact]
    public void AnAutopilotFliesItsPlaneAndTheServersViewOfItMoves()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        {
            string port = StartTests.FreeUdpPort().ToString(), url = "ALLERA_URL=" + accounts.Url, key = "ALLERA_SECRET=test-key";
            using (var server = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", port, url, key))
            {
                server.WaitFor("Server listening");
                // a new autopilot user: -mail signs the account up before it logs in
                using (var client = StartTests.Game.Start("Start.dll", "-connecttolocal", "-connecttolocalport", port,
                    "-autopilot", "-loginas", "Ace", "-password", "secret", "-mail", "ace@example.org", url, key))
                {
                    client.WaitFor("Autopilot at");
                    Thread.Sleep(8000);
                }
                server.WaitFor("Deregistering player Ace");
                // where the server spawned the plane, and where its view of it was when the player left
                Vector2 spawned = Position(server.Log, @"for Ace at \(");
                Vector2 left = Position(server.Log, @"Deregistering player Ace .* at \(");
                Assert.True(Vector2.Distance(spawned, left) > 1f, spawned + " " + left);
            }
        }
    }

    static Vector2 Position(string log, string before)
    {
        var match = Regex.Match(log, before + @"(-?[\d.]+), (-?[\d.]+)");
        Assert.True(match.Success, log);
        return new Vector2(float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>On the server, the player's plane takes its input (a pressed slot) and runs a
    /// maneuver only for the player who flies it and with the energy it costs, which it pays.</summary>
    [Fact]
    public void TheServersPlaneTakesThePlayersInputAndRefusesAManeuverWithoutItsEnergy()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var harness = new InProcessServer(null, accounts))
        {
            var server = harness.Game;
            // the server's first step, before the player comes
            FrameLoop.Frame();
            var record = harness.SpawnBiplane();
            var info = new Copper.MessageInfo(record.peerId);
            var plane = (UnitScript)record.entity;

            var input = new ALInputAction(0, 0f, 1f, UnitScript.States.Default, 1 << (int)EquipmentSlot.MainGun, false, false, 1, 0, SteerType.Relative);
            server.ServerReceivePlayerInput(input, 0f, 0f, info);
            Assert.True(plane.IsFiringMainGun);

            // flat180, the biplane's armor maneuver, costs 40 of its 100 energy
            int flat180 = "flat180".GetReliableHash();
            plane.setEnergy(0.3f);
            server.EntHand.ServerUnitManeuver(plane.shortId, flat180, EquipmentSlot.Armor, 0, 0f, 0f, info);
            Assert.Equal(0.3f, plane.getEnergy(), 3);
            plane.setEnergy(1f);
            server.EntHand.ServerUnitManeuver(plane.shortId, flat180, EquipmentSlot.Armor, 0, 0f, 0f, new Copper.MessageInfo(new Copper.PeerId(6)));
            Assert.Equal(1f, plane.getEnergy(), 3);
            server.EntHand.ServerUnitManeuver(plane.shortId, flat180, EquipmentSlot.Armor, 0, 0f, 0f, info);
            Assert.Equal(0.6f, plane.getEnergy(), 3);
        }
    }

    /// <summary>A replay plays a recorded plane back where it was, turned as it was, with its
    /// energy.</summary>
    [Fact]
    public void ARecordedPlaneIsPlayedBackWhereItWas()
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var harness = new InProcessServer(null, accounts))
        {
            FrameLoop.Frame();
            var plane = (UnitScript)harness.SpawnBiplane().entity;
            var replays = new Replays.ReplayController();
            replays.RegisterReplayable(plane);
            Vector3 position = plane.transform.position;
            float rotation = plane.currentRotation, energy = plane.getEnergy();
            replays.RecordWorldAt(1f);

            plane.transform.position = position + new Vector3(10f, 5f);
            plane.currentRotation = rotation + 90f;
            plane.setEnergy(energy / 2);
            replays.RewindWorldTo(1f);
            Assert.Equal(position, plane.transform.position);
            Assert.Equal(rotation, plane.currentRotation);
            Assert.Equal(energy, plane.getEnergy());
        }
    }
}
