/*
 * Exercises the players' own types directly, with no network: the directory that maps peers,
 * accounts and units to player records, the buff list's stacking, expiry, HUD grouping and
 * serialization, and the friend list's persistence and server replacement. The buff stacking test
 * swaps in an empty SBConfig and puts the previous one back in a finally block. The serialization
 * test loads the shipped config instead. Unity objects made here are destroyed and a frame is run
 * before the test returns.
 */
using System;
using System.Collections.Generic;
using Copper;
using UnityEngine;
using Xunit;

// The players' own types: the directory of connected players, the buff list's stacking and
// expiry, the social list.
public class PlayersTests
{
    [Fact]
    public void PlayerDirFindsPlayersByPeerAccountAndUnit()
    {
        var dir = new PlayerDir(true, null);
        var alice = new PeerId(11);
        var bob = new PeerId(12);
        dir.RegisterPlayer(alice);
        dir.RegisterPlayer(bob);
        var record = dir.GetPlayerRecord(alice);
        // Registering a peer that already has a record keeps that record, and the Assert.Same
        // below depends on this.
        dir.RegisterPlayer(alice);
        Assert.Same(record, dir.GetPlayerRecord(alice));
        Assert.Equal(alice, record.peerId);
        // Server records carry the server's chat limit.
        Assert.NotNull(record.chatRateLimiter);

        record.accountId = new GeneralID(1, 2);
        var unit = new GameObject("alice plane");
        var stranger = new GameObject("stranger");
        record.unit = unit;
        Assert.Same(record, dir.GetPlayerRecordByAccountId(new GeneralID(1, 2)));
        Assert.Null(dir.GetPlayerRecordByAccountId(GeneralID.None));
        // A unit GameObject maps back to the peer whose record holds it, and an object no record
        // holds gives PeerId.None.
        Assert.Equal(alice, dir.GetPeerId(unit));
        Assert.Equal(PeerId.None, dir.GetPeerId(stranger));
        Assert.True(dir.HasPeerId(bob));
        Assert.False(dir.HasPeerId(new PeerId(13)));
        Assert.Null(dir.GetPlayerRecord(new PeerId(13)));

        // Unity's Destroy takes effect only at the end of a frame, so a frame is run so that both
        // objects are gone before the next test.
        UnityEngine.Object.Destroy(unit);
        UnityEngine.Object.Destroy(stranger);
        FrameLoop.Frame();
    }

    [Fact]
    public void BuffsStackUpToTheirLimitsAndEndAtTheirTime()
    {
        var previous = SBConfig.Instance;
        // Buff configs here are built inline, so an empty SBConfig is enough, and the finally
        // block restores the shared instance for later tests.
        SBConfig.Instance = new SBConfig();
        try
        {
            var luck = new BuffConfig { id = "luck", stacks = 2, expireAfter = TimeSpan.FromMinutes(10), effects = new BuffEffectConfig[0] };
            var haste = new BuffConfig { id = "haste", stacks = 2, stackOverflowRule = BuffStackOverflowRule.ReplaceOldest, effects = new BuffEffectConfig[0] };
            var t0 = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var buffs = new BuffList(null);

            // Luck uses the default overflow rule, so only two of the three starts (t0, t0+1,
            // t0+2) are kept, and the earliest, t0, stays first.
            for (int i = 0; i < 3; i++) buffs.AddFromServer(new BuffInstance(luck, t0.AddMinutes(i), "proc", null));
            Assert.Equal(2, buffs.GetBuffOrTagCount("luck"));
            Assert.Equal(t0, buffs[0].startTime);

            // Haste replaces its oldest stack, so the third add pushes out the t0 start and leaves
            // t0+1 and t0+2.
            for (int i = 0; i < 3; i++) buffs.AddFromServer(new BuffInstance(haste, t0.AddMinutes(i), "proc", null));
            var hasteStarts = new List<DateTime>();
            for (int i = 0; i < buffs.Count; i++) if (buffs[i].id == "haste") hasteStarts.Add(buffs[i].startTime);
            Assert.Equal(new[] { t0.AddMinutes(1), t0.AddMinutes(2) }, hasteStarts);

            // Both luck instances count toward a single HUD entry with a count of 2.
            var stack = Assert.Single(buffs.GetSortedHudStacks(null), s => s.buff.id == "luck");
            Assert.Equal(2, stack.count);

            // Luck ends ten minutes after each start; haste never ends by time.
            buffs.Update(t0.AddMinutes(10.5));
            // At t0+10.5, the t0 start has passed its ten minutes and the t0+1 start has half a
            // minute left, so one luck stays.
            Assert.Equal(1, buffs.GetBuffOrTagCount("luck"));
            buffs.Update(t0.AddDays(1));
            Assert.Equal(0, buffs.GetBuffOrTagCount("luck"));
            // Haste has no expireAfter, so even a day later both stacks remain.
            Assert.Equal(2, buffs.GetBuffOrTagCount("haste"));

            // The server's whole list replaces the client's.
            buffs.ClientReceiveNewBuffs(new BuffList(new List<BuffInstance> { new BuffInstance(luck, t0, "proc", null) }));
            Assert.Equal(1, buffs.Count);
            Assert.Equal("luck", buffs[0].id);
        }
        finally
        {
            SBConfig.Instance = previous;
        }
    }

    /// <summary>A buff that the client's config lacks is left out of the server's list, and the audit
    /// id after the list in ClientUpdatePlayerBuffs still reads.</summary>
    [Fact]
    public void ABuffTheClientsConfigLacksIsLeftOutAndTheRestOfTheMessageStillReads()
    {
        // The shipped config supplies "armored", while "retired" is built here and exists only in
        // this list.
        ConfigLoadingTests.LoadShippedConfig();
        var t0 = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var retired = new BuffConfig { id = "retired", effects = new BuffEffectConfig[0] };
        var buffs = new BuffList(new List<BuffInstance> { new BuffInstance(retired, t0, "proc", "pilot-1"),
            new BuffInstance(SBConfig.Instance.GetBuffConfig("armored"), t0, "proc", null) });
        // The packed message carries the list and then the audit id 42.
        var buffer = GeneratedDispatcher.Pack_ClientUpdatePlayerBuffs(buffs, 42).Buffer;
        // (after the message id)
        buffer.Position = 16;
        BuffList read;
        // The reader is expected to skip the retired entry's bytes and still keep its place, so
        // the audit id that follows reads as 42.
        new BuffListSerializer().Read(buffer, out read);
        Assert.Equal(1, read.Count);
        Assert.Equal("armored", read[0].id);
        Assert.Equal(42, buffer.ReadInt32());
    }

    [Fact]
    public void FriendsBlocksAndMutesOutliveTheSessionAndTheServerListReplacesThem()
    {
        // Alice's level of 4 is checked again after the list has been serialized and reloaded into
        // an empty cache.
        var alice = new RemotePlayerData { accountId = new GeneralID(0, 1), playerName = "Alice", lastSeenPlaneLevel = 4 };
        var bob = new RemotePlayerData { accountId = new GeneralID(0, 2), playerName = "Bob" };
        var cache = new RemotePlayerCache(null);
        cache.ReceivePlayerData(alice);
        cache.ReceivePlayerData(bob);
        var friends = new FriendList(cache);
        int changes = 0;
        friends.OnFriendsChanged += () => changes++;

        // The lookup by name ignores case, like FindFriendByName("ALICE") further down.
        friends.AddFriend(friends.FindPlayerByName("alice"));
        friends.BlockPlayer(bob.accountId);
        friends.MutePlayer(alice.accountId);
        Assert.True(friends.IsFriendByAccountId(alice.accountId));
        Assert.True(friends.IsBlocked(bob.accountId));
        Assert.False(friends.IsMuted(bob.accountId));
        Assert.Equal("Bob", friends.BlockList());
        // The add, the block and the mute each raised OnFriendsChanged once.
        Assert.Equal(3, changes);
        // The flag is cleared so that the reloaded list can show it round-trips.
        friends.friendsExpanded = false;

        // A new session, with nothing cached yet.
        var next = new FriendList(new RemotePlayerCache(null));
        next.LoadFromString(friends.Serialize());
        Assert.False(next.friendsExpanded);
        Assert.True(next.IsBlocked(bob.accountId));
        Assert.True(next.IsMuted(alice.accountId));
        var kept = next.FindFriendByName("ALICE");
        Assert.Equal(alice.accountId, kept.accountId);
        Assert.Equal(4, kept.lastSeenPlaneLevel);
        // The reloaded friend gets a pilot portrait even though the new session's cache is empty.
        Assert.NotNull(kept.pilot.portrait);
        var list = new List<RemotePlayerData>();
        next.GetFriends(ref list);
        Assert.Equal(new[] { "Alice" }, list.ConvertAll(p => p.playerName));

        next.UnblockPlayer(bob.accountId);
        next.MutePlayer(bob.accountId);
        // Blocking and muting are separate, so unblocking Bob leaves his new mute in place.
        Assert.True(next.IsMuted(bob.accountId) && !next.IsBlocked(bob.accountId));

        var fromServer = new FriendData();
        fromServer.relations[bob.accountId] = FriendType.Mutual;
        // The server's relations replace the local friends, so Bob becomes a friend and Alice, who
        // is absent from the server's data, is dropped.
        next.ReceiveFriendData(fromServer);
        Assert.True(next.IsFriendByAccountId(bob.accountId));
        Assert.False(next.IsFriendByAccountId(alice.accountId));
        Assert.Null(next.FindFriendByAccountId(alice.accountId));
    }
}
