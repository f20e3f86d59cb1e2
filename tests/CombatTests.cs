using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// Combat, the server's end: a scout that wakes near a player's plane runs its AI states, and the
// hits the player reports wear it down by the server's rules until its death pays out XP and loot.
public class CombatTests
{
    [Fact]
    public void AScoutThatSeesAPlayerGoesFromPatrolToAttackAndFires()
    {
        WithPlaneAndScout((server, pid, scout) =>
        {
            var ai = scout.GetComponent<AI>();
            Assert.Equal("patrol", ai.CurrentState.name);
            Step(() => ai.CurrentState.name == "attack");
            Step(() => scout.IsFiringMainGun);
        });
    }

    [Fact]
    public void AScoutKilledByAPlayersReportedHitsPaysItsXpAndDropsItsLoot()
    {
        WithPlaneAndScout((server, pid, scout) =>
        {
            var record = server.PlayerDir.GetPlayerRecord(pid);
            int shortId = scout.shortId, planeId = record.entity.shortId;
            // what the scouts drop, as a kill draws it for a player: among it the gold and the
            // supplies a player uses
            var drops = Enumerable.Range(0, 20).SelectMany(i =>
            {
                var rng = VeldeNia.Common.Rng.Create(i, 5);
                return SteambirdsLootTable.DrawLoot(new List<LootTableDef> { SBConfig.Instance.GetLootTable("scout_drops") }, 1, scout, record.currentPlaneRecord.stdInv, ref rng).items;
            }).ToList();
            Assert.Contains("coin_pouch", drops);
            Assert.Contains("armor_tonic", drops);
            var info = new Copper.MessageInfo(pid);
            using var analytics = new AnalyticsTests.Recorder(server);
            // another player's view is near the plane, which sees its fire
            var other = new Copper.PeerId(6);
            server.EntHand.Viewpoints.Add(server.EntHand, other, record.unit.transform.position);
            var batched = server.EntHand.batchedGunFires;
            batched[other] = new List<GunFireSpec>();
            // the player's client reports its plane's fire, then its hits
            server.EntHand.GunFire(new GunFireSpec { ownerId = planeId }, info);
            Assert.Equal(planeId, Assert.Single(batched[other]).ownerId);
            Assert.False(batched.ContainsKey(pid) && batched[pid].Count > 0);
            for (int i = 0; i < 3; i++)
            {
                server.EntHand.ServerReportBulletHit(new BulletId(planeId, i), shortId, 1, 10f, EffectType.None, 0f, 0f, 0f, planeId,
                    new KillInfo(KillReason.BulletDestroyed, scout.currentPos), true, 0f, 0f, info);
                Assert.Equal(1f - (i + 1) / 3f, scout.getHealth(), 3);
            }
            Step(() => server.EntHand._lookupUnitNoRequest(shortId) == null);

            // the scout's 30 hit points are worth 30 XP, under the cap of half the plane's level span
            Assert.Equal(30, record.currentPlaneRecord.XP);
            var bags = new List<LootBagScript>();
            server.EntHand.GetKnownEntities(bags);
            var bag = Assert.Single(bags);
            Assert.Contains(bag.drawnItems[0].defId, drops);
            Assert.True(bag.IsVisibleBy(pid));
            Assert.False(bag.IsVisibleBy(new Copper.PeerId(6)));

            // the analytics: the fire, the hits of that fire, the kill and the player's part in it
            var events = analytics.WaitFor("weapon_fires", "attack_hits", "attack_hits", "attack_hits", "killed_enemies", "killed_enemy_contributions");
            var fire = Assert.Single(events["weapon_fires"]);
            Assert.Equal("pea_shooter", (string)fire["weapon_id"]);
            Assert.All(events["attack_hits"], hit => Assert.Equal((int)fire["fire_id"], (int)hit["fire_id"]));
            Assert.Equal("scout_drone", (string)Assert.Single(events["killed_enemies"])["killed_type"]);
            var part = Assert.Single(events["killed_enemy_contributions"]);
            Assert.Equal(3, (int)part["num_hits"]);
            Assert.Equal(bag.drawnItems[0].defId, (string)part["dropped_item_def"]);
        });
    }

    /// <summary>A server behind its world, a player with a biplane at the world's start and, a few
    /// units off, a scout that has woken for it.</summary>
    static void WithPlaneAndScout(Action<GameServer, Copper.PeerId, UnitScript> test)
    {
        using (var accounts = new AlleraServer.AccountService(0, "test-key"))
        using (var harness = new InProcessServer(null, accounts))
        {
            var server = harness.Game;
            FrameLoop.Frame();
            var record = harness.SpawnBiplane();

            var scoutRef = server.spawnOne("scout_drone", record.unit.transform.position + new Vector3(6f, 0f), 0f);
            Step(() => !scoutRef.IsFreezeDried && scoutRef.IsObjectActive);
            test(server, record.peerId, scoutRef.Instance);
        }
    }

    static void Step(Func<bool> until)
    {
        for (var end = DateTime.Now.AddSeconds(10); !until(); System.Threading.Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < end, "timed out");
            FrameLoop.Frame();
        }
    }

    [Fact]
    public void APausedCooldownKeepsItsTimeThroughALongFrameAndRunsOutOnceUnpaused()
    {
        var cooldowns = new TimedList<string, int>((a, b) => a == b, (a, b) => a == b);
        cooldowns.Add("boost", 1f, true, 0);
        Assert.False(cooldowns.Update(2f));
        Assert.Equal(1f, cooldowns.TimeRemainingForItem("boost"));
        cooldowns.Unpause(0);
        Assert.True(cooldowns.Update(1f));
        Assert.False(cooldowns.Contains("boost"));
    }
}
