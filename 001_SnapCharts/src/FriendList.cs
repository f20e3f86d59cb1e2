using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// The local player's social list: what other accounts are to the player (friend or blocked, and
/// muted beside either; the server keeps these and sends them as FriendData, changes go to it at
/// once), the players seen recently, and what is known of them so that friends show while
/// offline. Serialize keeps the known players, the relations and the recent list for the next
/// session.
/// </summary>
public class FriendList
{
    /// <summary>Seconds a player stays in the recent list after last being seen.</summary>
    const float RECENT_SECONDS = 30f * 60f;

    public event Action OnFriendsChanged;

    // The folding of the friend panel's sections.
    public bool nearbyExpanded = true;
    public bool friendsExpanded = true;
    public bool recentExpanded = true;

    private readonly RemotePlayerCache remotePlayerCache;
    private readonly FriendData friends = new FriendData();
    private readonly Dictionary<GeneralID, RemotePlayerData> knownPlayers = new Dictionary<GeneralID, RemotePlayerData>();
    // When each recent player was last seen, on recentClock.
    private readonly Dictionary<GeneralID, float> recentPlayers = new Dictionary<GeneralID, float>();
    private float recentClock;

    public FriendList(RemotePlayerCache remotePlayerCache)
    {
        this.remotePlayerCache = remotePlayerCache;
        remotePlayerCache.OnCacheChanged += OnPlayerDataChanged;
    }

    #region Queries

    public bool IsFriendByAccountId(GeneralID accountId)
    {
        FriendType relation;
        return friends.relations.TryGetValue(accountId, out relation) && IsFriendship(relation);
    }

    public bool IsBlocked(GeneralID accountId)
    {
        FriendType relation;
        return friends.relations.TryGetValue(accountId, out relation) && relation == FriendType.Blocked;
    }

    public bool IsMuted(GeneralID accountId)
    {
        return friends.muted.Contains(accountId);
    }

    /// <summary>
    /// A player of that name (in any case) among those the client has data on, or null.
    /// </summary>
    public RemotePlayerData FindPlayerByName(string name)
    {
        var player = remotePlayerCache.GetPlayerByName(name);
        if (player != null)
        {
            return player;
        }
        foreach (var known in knownPlayers.Values)
        {
            if (IsNamed(known, name))
            {
                return known;
            }
        }
        return null;
    }

    public RemotePlayerData FindFriendByName(string name)
    {
        foreach (var relation in friends.relations)
        {
            if (!IsFriendship(relation.Value))
            {
                continue;
            }
            var data = GetData(relation.Key);
            if (data != null && IsNamed(data, name))
            {
                return data;
            }
        }
        return null;
    }

    /// <summary>Null when that account is no friend or nothing is known of it.</summary>
    public RemotePlayerData FindFriendByAccountId(GeneralID accountId)
    {
        return IsFriendByAccountId(accountId) ? GetData(accountId) : null;
    }

    /// <summary>
    /// The online players whose units are within radius of the local player's unit, nearest
    /// first; blocked players and the local player are left out.
    /// </summary>
    public void GetNearby(ref List<RemotePlayerData> results, float radius)
    {
        var localUnit = UnitScript.localPlayerUnitScript;
        if (localUnit == null || GameClient.Instance == null)
        {
            return;
        }
        Vector2 center = localUnit.transform.position;
        var found = new List<KeyValuePair<float, RemotePlayerData>>();
        foreach (var player in remotePlayerCache.GetCachedPlayers().Values)
        {
            if (player == null || IsBlocked(player.accountId) || IsLocalPlayer(player.accountId))
            {
                continue;
            }
            var entity = GameClient.Instance.EntHand._lookupUnitNoRequest(player.unitShortId);
            if (entity == null)
            {
                continue;
            }
            var distance = ((Vector2)entity.transform.position - center).magnitude;
            if (distance <= radius)
            {
                found.Add(new KeyValuePair<float, RemotePlayerData>(distance, player));
            }
        }
        found.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (var pair in found)
        {
            results.Add(pair.Value);
        }
    }

    /// <summary>
    /// The friends the client knows of, online ones first, then by name.
    /// </summary>
    public void GetFriends(ref List<RemotePlayerData> results)
    {
        var friends = new List<RemotePlayerData>();
        foreach (var relation in this.friends.relations)
        {
            var data = IsFriendship(relation.Value) ? GetData(relation.Key) : null;
            if (data != null)
            {
                friends.Add(data);
            }
        }
        friends.Sort((a, b) =>
        {
            var online = IsOnline(b).CompareTo(IsOnline(a));
            return online != 0 ? online : string.Compare(a.playerName, b.playerName, StringComparison.OrdinalIgnoreCase);
        });
        results.AddRange(friends);
    }

    /// <summary>
    /// Up to max of the players seen lately, the last seen first (blocked players too, whose rows
    /// offer to unblock them).
    /// </summary>
    public void GetRecent(ref List<RemotePlayerData> results, int max)
    {
        var recent = new List<KeyValuePair<GeneralID, float>>(recentPlayers);
        recent.Sort((a, b) => b.Value.CompareTo(a.Value));
        int added = 0;
        foreach (var pair in recent)
        {
            if (added >= max)
            {
                break;
            }
            var data = GetData(pair.Key);
            if (data == null)
            {
                continue;
            }
            results.Add(data);
            added++;
        }
    }

    public string BlockList()
    {
        return ListOf(friends.relations.Where(relation => relation.Value == FriendType.Blocked).Select(relation => relation.Key));
    }

    public string MuteList()
    {
        return ListOf(friends.muted);
    }

    #endregion

    #region Commands

    public void AddFriend(RemotePlayerData player)
    {
        Remember(player);
        SetRelation(player.accountId, FriendType.Following);
    }

    public void RemoveFriend(RemotePlayerData player)
    {
        FriendType relation;
        if (friends.relations.TryGetValue(player.accountId, out relation) && IsFriendship(relation))
        {
            RemoveRelation(player.accountId, relation);
        }
    }

    public void BlockPlayer(GeneralID accountId)
    {
        Remember(remotePlayerCache.GetCachedPlayers().GetDefault(accountId, null));
        SetRelation(accountId, FriendType.Blocked);
    }

    public void UnblockPlayer(GeneralID accountId)
    {
        if (IsBlocked(accountId))
        {
            RemoveRelation(accountId, FriendType.Blocked);
        }
    }

    public void MutePlayer(GeneralID accountId)
    {
        Remember(remotePlayerCache.GetCachedPlayers().GetDefault(accountId, null));
        SetRelation(accountId, FriendType.Muted);
    }

    public void UnmutePlayer(GeneralID accountId)
    {
        if (IsMuted(accountId))
        {
            RemoveRelation(accountId, FriendType.Muted);
        }
    }

    #endregion

    #region Server

    public void RequestFriendData()
    {
        SendToServer(GeneratedDispatcher.Pack_ServerRequestFriendData());
    }

    /// <summary>
    /// The server's relations replace the ones here; data is asked for the accounts the client
    /// knows nothing of.
    /// </summary>
    public void ReceiveFriendData(FriendData friendData)
    {
        friends.relations.Clear();
        friends.muted.Clear();
        if (friendData != null)
        {
            foreach (var relation in friendData.relations)
            {
                friends.relations[relation.Key] = relation.Value;
            }
            friends.muted.UnionWith(friendData.muted);
            foreach (var accountId in friends.relations.Keys.Concat(friends.muted))
            {
                if (GetData(accountId) == null)
                {
                    remotePlayerCache.GetPlayerData(accountId);
                }
            }
        }
        Changed();
    }

    #endregion

    /// <summary>
    /// Every online player the client has data on counts as seen now, tickTime seconds after the
    /// last call; players not seen for RECENT_SECONDS leave the recent list. A friend who isn't
    /// online here is asked after again, so that the list shows where it plays.
    /// </summary>
    public void UpdateRecentFriends(float tickTime)
    {
        foreach (var relation in friends.relations)
        {
            if (IsFriendship(relation.Value))
            {
                remotePlayerCache.GetPlayerData(relation.Key);
            }
        }
        recentClock += tickTime;
        var changed = false;
        foreach (var player in remotePlayerCache.GetCachedPlayers().Values)
        {
            if (player == null || IsLocalPlayer(player.accountId) || !IsOnline(player))
            {
                continue;
            }
            changed |= !recentPlayers.ContainsKey(player.accountId);
            recentPlayers[player.accountId] = recentClock;
            Remember(player);
        }
        var stale = new List<GeneralID>();
        foreach (var pair in recentPlayers)
        {
            if (recentClock - pair.Value > RECENT_SECONDS)
            {
                stale.Add(pair.Key);
            }
        }
        foreach (var id in stale)
        {
            recentPlayers.Remove(id);
            changed = true;
        }
        if (changed)
        {
            Changed();
        }
    }

    #region Persistence

    /// <summary>
    /// One line for the sections' folding, then one line per known player: account id, relation
    /// (0 for none), seconds since last seen (-1 when not recent), plane level, plane class, name
    /// and 1 when muted (else 0), separated by tabs.
    /// </summary>
    public string Serialize()
    {
        var sb = new StringBuilder();
        sb.Append("expanded\t").Append(nearbyExpanded ? 1 : 0).Append('\t').Append(friendsExpanded ? 1 : 0)
            .Append('\t').Append(recentExpanded ? 1 : 0).Append('\n');
        foreach (var player in knownPlayers.Values)
        {
            FriendType relation;
            friends.relations.TryGetValue(player.accountId, out relation);
            float lastSeen;
            var age = recentPlayers.TryGetValue(player.accountId, out lastSeen) ? recentClock - lastSeen : -1f;
            sb.Append(player.accountId.ToBase64()).Append('\t')
                .Append((int)relation).Append('\t')
                .Append(age.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(player.lastSeenPlaneLevel).Append('\t')
                .Append(Clean(player.lastSeenPlaneClass)).Append('\t')
                .Append(Clean(player.playerName)).Append('\t')
                .Append(IsMuted(player.accountId) ? 1 : 0).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads what Serialize wrote; relations the client already has stay. Throws on text it
    /// cannot read.
    /// </summary>
    public void LoadFromString(string s)
    {
        var lines = s.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var parts = line.Split('\t');
            if (parts[0] == "expanded")
            {
                nearbyExpanded = parts[1] == "1";
                friendsExpanded = parts[2] == "1";
                recentExpanded = parts[3] == "1";
                continue;
            }
            if (parts.Length < 7)
            {
                throw new FormatException("Bad friend list line: " + line);
            }
            var player = new RemotePlayerData();
            player.accountId = GeneralID.FromBase64(parts[0]);
            var relation = (FriendType)int.Parse(parts[1], CultureInfo.InvariantCulture);
            var age = float.Parse(parts[2], CultureInfo.InvariantCulture);
            player.lastSeenPlaneLevel = int.Parse(parts[3], CultureInfo.InvariantCulture);
            player.lastSeenPlaneClass = parts[4].Length > 0 ? parts[4] : null;
            player.playerName = parts[5];
            // its list row shows a blank portrait until the server tells more of the player
            player.pilot = new Pilot(player.accountId, false, false) { portrait = new Portrait() };

            if (!knownPlayers.ContainsKey(player.accountId))
            {
                knownPlayers[player.accountId] = player;
            }
            if (relation != 0 && !friends.relations.ContainsKey(player.accountId))
            {
                friends.relations[player.accountId] = relation;
            }
            if (parts[6] == "1")
            {
                friends.muted.Add(player.accountId);
            }
            if (age >= 0 && age <= RECENT_SECONDS && !recentPlayers.ContainsKey(player.accountId))
            {
                recentPlayers[player.accountId] = recentClock - age;
            }
        }
        Changed();
    }

    static string Clean(string text)
    {
        return text == null ? string.Empty : text.Replace('\t', ' ').Replace('\n', ' ');
    }

    #endregion

    #region Helpers

    static bool IsFriendship(FriendType relation)
    {
        return relation == FriendType.Following || relation == FriendType.Mutual ||
               relation == FriendType.PendingSoulmate || relation == FriendType.Soulmate;
    }

    static bool IsNamed(RemotePlayerData player, string name)
    {
        return name != null && player.playerName != null &&
               string.Equals(player.playerName, name, StringComparison.OrdinalIgnoreCase);
    }

    static bool IsOnline(RemotePlayerData player)
    {
        return GameClient.Instance != null && player.IsOnline(GameClient.Instance);
    }

    static bool IsLocalPlayer(GeneralID accountId)
    {
        if (GameClient.Instance == null)
        {
            return false;
        }
        var record = GameClient.Instance.GetLocalPlayerRecord();
        return record != null && record.accountId == accountId;
    }

    /// <summary>The freshest data on the account: the cache's, else what this list kept.</summary>
    RemotePlayerData GetData(GeneralID accountId)
    {
        return remotePlayerCache.GetCachedPlayers().GetDefault(accountId, null) ?? knownPlayers.GetDefault(accountId, null);
    }

    void Remember(RemotePlayerData player)
    {
        if (player != null)
        {
            knownPlayers[player.accountId] = player;
        }
    }

    void OnPlayerDataChanged(RemotePlayerData player)
    {
        if (knownPlayers.ContainsKey(player.accountId) || friends.relations.ContainsKey(player.accountId) || IsMuted(player.accountId))
        {
            Remember(player);
            Changed();
        }
    }

    string ListOf(IEnumerable<GeneralID> accountIds)
    {
        var names = new List<string>();
        foreach (var accountId in accountIds)
        {
            var data = GetData(accountId);
            names.Add(data != null && data.playerName != null ? data.playerName : accountId.ToString());
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return string.Join(", ", names.ToArray());
    }

    void SetRelation(GeneralID accountId, FriendType relation)
    {
        friends.Set(accountId, relation);
        SendToServer(GeneratedDispatcher.Pack_ServerAddFriend(accountId, relation));
        Changed();
    }

    void RemoveRelation(GeneralID accountId, FriendType relation)
    {
        friends.Remove(accountId, relation);
        SendToServer(GeneratedDispatcher.Pack_ServerDeleteFriend(accountId, relation));
        Changed();
    }

    static void SendToServer(Copper.PackedMessage message)
    {
        // Before login there is no connection; the change then stays local.
        if (GameClient.Instance != null && GameClient.Instance.LocalPeer != null)
        {
            GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, message);
        }
    }

    void Changed()
    {
        if (OnFriendsChanged != null)
        {
            OnFriendsChanged();
        }
    }

    #endregion
}
