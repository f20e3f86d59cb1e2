using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VeldeNia.Common;
using TDYR;

/// <summary>
/// Builds the world of a map of the "territories" document (a TerrainConfig): each cell within
/// the world's radius belongs to the territory whose band holds the elevation the map gives at
/// its distance from the centre, and the cells of one territory make up its spawning territory.
/// Players start at the edge of the lowest tier territory nearest the centre.
/// </summary>
public class TerrainWorldMaker : WorldMaker
{
    readonly GameServer server;
    readonly TerrainConfig terrain;
    readonly int seed;

    readonly List<SpawningTerritory> spawningTerritories = new List<SpawningTerritory>();
    Vector2 playerStart;

    /// <summary>
    /// A spawn site of a unit's spawn rule on this map: how many of the unit its territories hold
    /// (one per averageDistanceBetween squared of their area, at most the rule's maxOnMap) and
    /// how many are there now.
    /// </summary>
    class SiteSpawns
    {
        public UnitConfig unit;
        public SpawnRuleDef rule;
        public SpawnSite site;
        public List<SpawningTerritory> territories;
        public int target;
        public int count;
    }

    readonly List<SiteSpawns> sites = new List<SiteSpawns>();
    readonly List<UnitReference> bosses = new List<UnitReference>();
    readonly HashSet<UnitReference> bossesKilled = new HashSet<UnitReference>();
    bool isDoingInitialSpawn;
    Rng spawnRng;

    static readonly Predicate<UnitReference> s_anyUnit = unit => true;

    /// <summary>How far behind the players' start (towards the centre) a dungeon's exit portal stands.</summary>
    const float EXIT_PORTAL_DISTANCE = 20f;

    public TerrainWorldMaker(GameServer server, TerrainConfig terrain, int seed)
    {
        this.server = server;
        this.terrain = terrain;
        this.seed = seed;
    }

    public override void Init()
    {
        layout = new WorldLayout(seed, server.groundAssetsNoArt);
        TerritoryConfig[] territories = terrain.territories ?? new TerritoryConfig[0];
        Rng rng = Rng.Create(seed);

        int cellCount = subTerritoryGrid.CellCount;
        for (int x = 0; x < cellCount; x++)
        {
            for (int y = 0; y < cellCount; y++)
            {
                Point pt = new Point(x, y);
                Vector2 center = subTerritoryGrid.GetCellCenter(pt);
                if (center.magnitude > layout.worldRadius)
                {
                    continue;
                }
                // Cells whose elevation no territory covers stay empty: water.
                float elevation = terrain.DistanceToElevation(center.magnitude);
                if (!territories.Any(t => elevation >= t.minElevation && elevation < t.maxElevation))
                {
                    continue;
                }
                TerritoryConfig config = SpawningTerritory.GetRandomTerritoryByElevation(ref rng, elevation, territories);

                SpawningTerritory territory = spawningTerritories.Find(t => t.territoryConfig == config);
                if (territory == null)
                {
                    territory = new SpawningTerritory(subTerritoryGrid, subTerritoryGrid.CellEnclosingCircleRadius, center);
                    territory.AssignTerritoryConfig(config);
                    spawningTerritories.Add(territory);
                }
                territory.containingCellPoints.Add(pt);
                territory.ExtendToPoint(center);

                SpawningGridCell cell = new SpawningGridCell();
                cell.territoryName = config.name;
                cell.territory = territory;
                subTerritoryGrid.Set(cell, pt);
            }
        }
        layout.PlaceGroundAssets();

        SpawningTerritory start = spawningTerritories.OrderBy(t => t.territoryConfig.tier).FirstOrDefault();
        if (start != null)
        {
            playerStart = start.containingCellPoints.Select(pt => subTerritoryGrid.GetCellCenter(pt)).OrderBy(p => p.sqrMagnitude).First();
        }

        Jot.Out("World", terrain.name, terrain.role, "territories", string.Join(", ",
            spawningTerritories.Select(t => t.territoryConfigName + " (tier " + t.territoryConfig.tier + ", " + t.containingCellPoints.Count + " cells)")),
            "player start", playerStart);
    }

    /// <summary>
    /// Places the map's buildings, then every unit whose spawn rule names a territory of this map,
    /// site by site, one site a frame; its final bosses are the island's bosses.
    /// </summary>
    public override IEnumerator StartSpawning()
    {
        isDoingInitialSpawn = true;
        foreach (var building in terrain.buildings ?? new Dictionary<string, Vector2>())
        {
            server.EntHand.CreateEntity(building.Key, building.Value, 0f, 0f, server.LocalPeer.Id, Team.playerTeam, EntityHandler.NO_UNIT_REF, null);
            Jot.Out("Placed", building.Key, "at", building.Value);
        }
        // A dungeon's or a tutorial's way home stands a short way behind the players' start: an
        // exit portal to a nexus that the account service runs (none: it stays shut).
        if (terrain.role == ServerRole.Dungeon || terrain.role == ServerRole.Tutorial)
        {
            Vector2 exit = playerStart - playerStart.normalized * EXIT_PORTAL_DISTANCE;
            server.FindServer("Nexus", ServerRole.Nexus, nexus =>
            {
                server.SpawnPortal(exit, nexus, false, null, 0f, 0f, true, true);
                Jot.Out("Placed exit portal to", nexus, "at", exit);
            });
        }
        spawnRng = Rng.Create(seed, 1);
        foreach (UnitConfig unit in SBConfig.Instance.GetAllUnitConfigs())
        {
            SpawnRuleDef rule = unit.GetSpawnRule(SBConfig.Instance);
            if (rule == null || rule.spawnSites == null || rule.spawnType == SpawnTypeEnum.none)
            {
                continue;
            }
            foreach (SpawnSite site in rule.spawnSites)
            {
                var territories = spawningTerritories.FindAll(t => t.territoryConfigName == site.territory);
                if (territories.Count == 0)
                {
                    continue;
                }
                float spacing = Mathf.Max(site.averageDistanceBetween, 1f);
                int target = Mathf.Max(1, Mathf.RoundToInt(territories.Sum(t => t.area) / (spacing * spacing)));
                if (rule.maxOnMap >= 0)
                {
                    target = Mathf.Min(target, rule.maxOnMap);
                }
                sites.Add(new SiteSpawns { unit = unit, rule = rule, site = site, territories = territories, target = target });
            }
        }

        foreach (SiteSpawns spawns in sites)
        {
            // A try fails where the place is taken, so a crowded site gets fewer than its target.
            for (int tries = 0; spawns.count < spawns.target && tries < spawns.target * 10; tries++)
            {
                SpawnOne(spawns);
            }
            Jot.Out("Spawned", spawns.count, spawns.unit.templateName, "in", spawns.site.territory, "of", spawns.target);
            yield return null;
        }
        isDoingInitialSpawn = false;
    }

    /// <summary>
    /// A unit at a free place of the site, away from the other units by the site's
    /// minDistanceBetween; null where that place is taken.
    /// </summary>
    UnitReference SpawnOne(SiteSpawns spawns)
    {
        SpawningTerritory territory = spawns.territories[spawnRng.GetNext(spawns.territories.Count)];
        Vector3 position = territory.GetRandomPointInside(ref spawnRng);
        if (IsWallOn(position) || server.ExistsUnitWithinBall(s_anyUnit, position, spawns.site.minDistanceBetween) != null)
        {
            return null;
        }
        UnitReference unit = server.spawnOne(spawns.unit.templateName, position, 0f, territory.territoryConfigName, territory);
        if (unit != null)
        {
            spawns.count++;
            if (spawns.rule.spawnType == SpawnTypeEnum.finalBoss)
            {
                bosses.Add(unit);
            }
        }
        return unit;
    }

    /// <summary>
    /// Once the first spawn is done, each step brings one site that lost units (not final
    /// bosses) one unit closer to its target.
    /// </summary>
    public override void Update(float elapsed)
    {
        if (isDoingInitialSpawn)
        {
            return;
        }
        foreach (SiteSpawns spawns in sites)
        {
            if (spawns.count < spawns.target && spawns.rule.spawnType != SpawnTypeEnum.finalBoss)
            {
                SpawnOne(spawns);
                return;
            }
        }
    }

    public override bool IsDoingInitialSpawn()
    {
        return isDoingInitialSpawn;
    }

    public override int BossesInitial { get { return bosses.Count; } }

    public override int BossesRemaining { get { return bosses.Count - bossesKilled.Count; } }

    /// <summary>
    /// A unit of a site leaves it; when a final boss goes, the players are told how many remain,
    /// and once none does, that the island quest is completed.
    /// </summary>
    public override void RemoveUnit(UnitScript unitScript)
    {
        SiteSpawns spawns = sites.Find(s => s.unit.templateName == unitScript.templateName && s.site.territory == unitScript.spawnTerritory);
        if (spawns == null)
        {
            return;
        }
        spawns.count--;
        if (bosses.Contains(unitScript.Reference) && bossesKilled.Add(unitScript.Reference))
        {
            server.LocalPeer.SendToAll(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientSetNumBossesRemaining(BossesRemaining));
            if (BossesRemaining == 0)
            {
                server.LocalPeer.SendToAll(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientReceiveIslandQuestNotification((int)QuestNotifyType.Completed));
            }
        }
    }

    public override void AddUnitsToIslandQuestList(IList<UnitScript> questUnits)
    {
        foreach (UnitReference boss in bosses)
        {
            if (boss.Instance != null && !bossesKilled.Contains(boss))
            {
                questUnits.Add(boss.Instance);
            }
        }
    }

    public override ClientMapInfo GetClientMapInfo()
    {
        return terrain.clientMapInfo ?? new ClientMapInfo();
    }

    public override Vector2 GetPlayerStartPosition()
    {
        return playerStart;
    }

    /// <summary>
    /// Somewhere within a cell of the start, off any wall, facing away from the centre.
    /// </summary>
    public override PositionRotationSnapped GeneratePlayerStart()
    {
        Vector2 position = playerStart + UnityEngine.Random.insideUnitCircle * (WorldLayout.cellSize / 2);
        Vector2 outwards = position.sqrMagnitude > 0 ? position.normalized : Vector2.up;
        Vector2 free = FindNearbyWorldPosWithoutWall(position, outwards);
#pragma warning disable 612
        return new PositionRotationSnapped(free == Vector2Extensions.Invalid ? position : free, Utils.RotationFromDirection(outwards));
#pragma warning restore 612
    }
}
