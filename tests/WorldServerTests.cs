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
        using (var server = StartTests.Game.Start("Start.dll", "-server", "-connecttolocalport", StartTests.FreeUdpPort().ToString()))
        {
            server.WaitFor("Spawned ");
            Thread.Sleep(3000);
            string log = server.Log;
            Assert.False(server.Process.HasExited);
            Assert.Contains("World skyreach World territories lowlands (tier 1, ", log);
            Assert.Contains("highlands (tier 2, ", log);
            // The spawn rule holds a hundred, and the first step spawns them once the server listens.
            Assert.Contains("Spawned 100 scout_drone in lowlands of 100", log);
            Assert.True(log.IndexOf("Server listening") < log.IndexOf("Spawned 100"));
            Assert.DoesNotContain("Exception", log);
            // the building its world places first is the server's own
            Assert.Contains("Placed harbor_master", log);
            Assert.DoesNotContain("Not connected to a server", log);
        }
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

    [Fact]
    public void AUnitBackInViewBeforeItsRemoveIsSentKeepsGettingUpdates()
    {
        var view = new PVS.ViewpointDescriptor<int>();
        var unit = new PVS.EntityDescriptor { shortId = 7 };
        view.AddEntity(unit);
        view.AckAdds(1);
        view.RemoveEntity(unit, 0);
        view.AddEntity(unit);
        Assert.Empty(view.batchedRemoves);
        Assert.Empty(view.batchedAdds);
        Assert.Contains(7, view.ackedEnts);
    }
}
