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

    public TerrainWorldMaker(GameServer server, TerrainConfig terrain, int seed)
    {
        this.server = server;
        this.terrain = terrain;
        this.seed = seed;
    }

    public IList<SpawningTerritory> SpawningTerritories { get { return spawningTerritories; } }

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

    public override IEnumerator StartSpawning()
    {
        yield break;
    }

    public override void Update(float elapsed)
    {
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
