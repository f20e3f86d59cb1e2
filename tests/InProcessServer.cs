using System;
using Copper;
using UnityEngine;

/// <summary>A dedicated server of the scenario, listening, each message handled as it arrives;
/// disposing it stops it.</summary>
sealed class InProcessServer : IDisposable
{
    public GameServer Game;
    GameObject scripts;

    public InProcessServer(string scenario, AlleraServer.AccountService accounts)
    {
        ConfigLoadingTests.LoadShippedConfig();
        scripts = UnityEngine.Object.Instantiate(SceneBuilder.BuildFirstScene().ScriptsPrefab);
        Game = scripts.GetComponentInChildren<GameServer>();
        var config = new GameConfig { peerRole = PeerRole.Server, Scenario = scenario, AlleraUrl = accounts.Url, AlleraSecret = "test-key" };
        Game.Init(config);
        Game.LocalPeer = Peer.StartServer(config.GetNetConfig(PeerRole.Server));
        Game.EntHand.SetupDispatch(Game);
    }

    /// <summary>A player in a plane (its unit's short id) with its gold and two free cargo slots.</summary>
    public PlayerRecord Join(int peer, int shortId, int gold)
    {
        var pid = new PeerId(peer);
        Game.PlayerDir.RegisterPlayer(pid);
        var record = Game.PlayerDir.GetPlayerRecord(pid);
        record.sessionTicket = "session-" + peer;
        var account = new GeneralID(2, (ulong)peer);
        record.playerData = new PlayerData { accountId = account, playerName = "Pilot" + peer, playerCharacterId = "player-" + peer, storageCharacterId = "storage-" + peer };
        record.playerData.pilot = new Pilot(account, true, false) { characterId = "pilot-" + peer };
        record.playerData.SetCurrency("gold", gold);
        var plane = new PlaneRecord(account) { characterId = "plane-" + peer };
        plane.stdInv = new Inventory.StandardInventory(account, plane.characterId, 2, Inventory.InventoryOwner.Plane);
        record.playerData.planes.Add(plane);
        record.activeCharacterId = plane.characterId;
        var unit = new GameObject("unit");
        unit.SetActive(false);
        record.SetUnit(unit, unit.AddComponent<PlayerScript>());
        record.entity.shortId = shortId;
        return record;
    }

    /// <summary>A player (Ace, peer 5) who has created a biplane and spawned it at the world's start,
    /// its view there.</summary>
    public PlayerRecord SpawnBiplane()
    {
        var pid = new PeerId(5);
        Game.PlayerDir.RegisterPlayer(pid);
        var record = Game.PlayerDir.GetPlayerRecord(pid);
        record.accountId = GeneralID.FromBase64("AgwWZKO20TZqKMrdIdd8GA");
        record.playerData = new PlayerData { accountId = record.accountId, playerName = "Ace", pilot = new Pilot(record.accountId, true, false) };
        record.playerData.unlocks.Add("unlock_biplane");
        var info = new MessageInfo(pid);
        Game.EntHand.Viewpoints.Add(Game.EntHand, pid, Game.worldMaker.GetPlayerStartPosition());
        Game.ServerRequestCreateCharacter("biplane", "default", info);
        Game.ServerRequestSpawnPlayerPlane(record.playerData.planes[0].characterId, false, GeneralID.None, info);
        return record;
    }

    /// <summary>What the player's client sends, as the server's peer hands it on (a call with the
    /// id the client's peer gives it).</summary>
    public void Send(PlayerRecord from, PackedMessage message, bool isCall = false)
    {
        if (isCall)
            new GeneratedDispatcher().RegisterOutgoingRPC(message);
        message.Buffer.Position = 0;
        Game.LocalPeer.Dispatcher.Dispatch(message.Buffer, new MessageInfo(from.peerId));
    }

    public void Dispose()
    {
        Game.LocalPeer.Shutdown("test");
        UnityEngine.Object.Destroy(scripts);
        FrameLoop.Frame();
    }
}
