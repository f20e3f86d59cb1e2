using Copper;
using UnityEngine;
using Xunit;

// The client's own piece: what the server's messages set on it and the callbacks it hands out.
public class GameClientTests
{
    [Fact]
    public void MapInfoFromTheServerDecidesWhetherTheMapAllowsTeleportingHome()
    {
        var client = new GameObject("client").AddComponent<GameClient>();
        var dispatcher = new GeneratedDispatcher();
        dispatcher.AddObject(client);
        try
        {
            // No map info yet: nothing forbids it.
            Assert.True(client.IsTeleportAllowedOnMap());

            Deliver(dispatcher, GeneratedDispatcher.Pack_ClientSetClientMapInfo(new ClientMapInfo { isTeleportDisabled = true }));
            Assert.False(client.IsTeleportAllowedOnMap());

            Deliver(dispatcher, GeneratedDispatcher.Pack_ClientSetClientMapInfo(new ClientMapInfo()));
            Assert.True(client.IsTeleportAllowedOnMap());
        }
        finally
        {
            Object.Destroy(client.gameObject);
            FrameLoop.Frame();
        }
    }

    [Fact]
    public void ObscuredCheatingDetectorsCallbackClearsWhatTheIntegrityPassSet()
    {
        var client = new GameObject("client").AddComponent<GameClient>();
        var previous = GameClient.Instance;
        GameClient.Instance = client;
        try
        {
            // The HUD's pass sets the flag, tampers with an obscured value and reports when the
            // flag is still set, so a detector that calls back must leave it cleared.
            client.statusFlag = 62237;
            GameClient.OnClientInputDown();
            Assert.Equal(0, client.statusFlag);
        }
        finally
        {
            GameClient.Instance = previous;
            Object.Destroy(client.gameObject);
            FrameLoop.Frame();
        }
    }

    /// <summary>An honest client's HUD changes an obscured value's decoy on each of its passes (20 s
    /// after it wakes, then every 10 s); the running detector answers, so the server hears no report.</summary>
    [Fact]
    public void AnHonestClientsIntegrityPassesReportNothingToTheServer()
    {
        using (var world = new ChatTests.World())
        {
            PlayerRecord ace;
            using (var client = world.Join("31", "Ace", out ace))
            {
                var passes = client.Process.StartTime.AddSeconds(35);
                world.Pump(client, () => System.DateTime.Now > passes);
            }
            Assert.DoesNotContain("Anti-cheat report", world.Log);
        }
    }

    static void Deliver(GeneratedDispatcher dispatcher, PackedMessage message)
    {
        message.Buffer.Position = 0;
        dispatcher.Dispatch(message.Buffer, new MessageInfo(new PeerId(1)));
    }
}
