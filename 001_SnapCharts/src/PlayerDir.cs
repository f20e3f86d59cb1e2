using System.Collections.Generic;
using Copper;
using UnityEngine;

/// <summary>
/// The players a game knows, by the peer id of their connection: on the server every connected
/// player, on the client the local player (and the server it is connected to). Records are found
/// by peer id, by account id or by the unit the player flies.
/// </summary>
public class PlayerDir
{
    private readonly bool isServer;

    public Dictionary<PeerId, PlayerRecord> AllPlayerRecords = new Dictionary<PeerId, PlayerRecord>();

    /// <summary>On the client: the peer id of the server it is connected to.</summary>
    public PeerId ServerPeerId { get; private set; }

    /// <summary>Records made here are server records on the server.</summary>
    public PlayerDir(bool isServer, GameBase owner)
    {
        this.isServer = isServer;
    }

    /// <summary>
    /// Adds a record for the peer; a peer that has one keeps it.
    /// </summary>
    public void RegisterPlayer(PeerId peerId)
    {
        if (AllPlayerRecords.ContainsKey(peerId))
        {
            return;
        }
        var record = new PlayerRecord(isServer);
        record.peerId = peerId;
        AllPlayerRecords.Add(peerId, record);
    }

    public void RegisterServerPeer(PeerId serverId)
    {
        ServerPeerId = serverId;
    }

    public bool HasPeerId(PeerId peerId)
    {
        return AllPlayerRecords.ContainsKey(peerId);
    }

    /// <summary>Null for a peer with no record.</summary>
    public PlayerRecord GetPlayerRecord(PeerId peerId)
    {
        PlayerRecord record;
        AllPlayerRecords.TryGetValue(peerId, out record);
        return record;
    }

    /// <summary>Null when no record has that account; an invalid id finds nothing.</summary>
    public PlayerRecord GetPlayerRecordByAccountId(GeneralID accountId)
    {
        if (!accountId.IsValid)
        {
            return null;
        }
        foreach (var record in AllPlayerRecords.Values)
        {
            if (record.accountId == accountId)
            {
                return record;
            }
        }
        return null;
    }

    /// <summary>The peer of the player flying that unit, or PeerId.None.</summary>
    public PeerId GetPeerId(GameObject playerUnit)
    {
        if (playerUnit == null)
        {
            return PeerId.None;
        }
        foreach (var record in AllPlayerRecords.Values)
        {
            if (record.unit == playerUnit)
            {
                return record.peerId;
            }
        }
        return PeerId.None;
    }
}
