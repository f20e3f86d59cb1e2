/*
 * Looks up terrain settings by string key from two arrays, building a dictionary for each on first
 * use and reusing it afterward. Height entries are keyed by level and give an order and a height,
 * while ground tile sets are keyed by subterritory and give a set name. Every keyed lookup throws
 * ArgumentException when the key is missing. A separate cached array lists the distinct set names
 * across all ground tile entries.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class TerrainTileConfig
{
    public float defaultTileSize;
    public int defaultTileGroundTilesPerSide;

    public float defaultTileGroundTileScale;

    public TerrainHeight[] TerrainHeights;
    private Dictionary<string, TerrainHeight> m_cachedHeights;
    public TerrainGroundTileSet[] TerrainGroundTiles;
    private Dictionary<string, TerrainGroundTileSet> m_cachedGroundTiles;
    public string[] m_cachedAllTerrainTypes;

    void SetupHeights()
    {
        // Built only once, so later edits to TerrainHeights are not seen; nothing shown ever
        // clears this cache.
        if(m_cachedHeights == null)
        {
            m_cachedHeights = new Dictionary<string, TerrainHeight>();
            for (int i = 0; i < TerrainHeights.Length; i++)
            {
                // Indexer assignment means a repeated level keeps the last entry instead of
                // throwing, as Add would.
                m_cachedHeights[TerrainHeights[i].level] = TerrainHeights[i];
            }
        }
        
    }

    public int GetTerritoryOrder(string level)
    {
        SetupHeights();
        TerrainHeight config;
        if(!m_cachedHeights.TryGetValue(level, out config))
        {
            throw new System.ArgumentException("No terrain height config found for terrain level " + level);
        }
        return config.order;
    }

    public float GetTerrainHeight(string level)
    {
        SetupHeights();
        TerrainHeight config;
        if(!m_cachedHeights.TryGetValue(level, out config))
        {
            throw new System.ArgumentException("No terrain height config found for terrain level " + level);
        }
        return config.height;
    }

    void SetupCachedGroundTiles()
    {
        if (m_cachedGroundTiles == null)
        {
            m_cachedGroundTiles = new Dictionary<string, TerrainGroundTileSet>();
            for (int i = 0; i < TerrainGroundTiles.Length; i++)
            {
                // Same rule as for heights: a duplicate subterritory keeps the later set.
                m_cachedGroundTiles[TerrainGroundTiles[i].subterritory] = TerrainGroundTiles[i];
            }
        }
    }

    public TerrainGroundTileSet GetTerrainRenderingInfo(string subterritory)
    {
        SetupCachedGroundTiles();
        TerrainGroundTileSet config;
        if (!m_cachedGroundTiles.TryGetValue(subterritory, out config))
        {
            throw new System.ArgumentException("No TerrainGroundTileSet config found for subterritory " + subterritory);
        }
        return config;
    }

    public string GetGroundTiles(string subterritory)
    {
        SetupCachedGroundTiles();
        TerrainGroundTileSet config;
        if (!m_cachedGroundTiles.TryGetValue(subterritory, out config))
        {
            throw new System.ArgumentException("No TerrainGroundTileSet config found for subterritory " + subterritory);
        }
        return config.groundTileSet;
    }

    public string[] GetAllTerrainTypes(bool forceFresh = false)
    {
        // Unlike the dictionaries, this cache can be rebuilt by passing forceFresh, which picks up
        // edits to TerrainGroundTiles.
        if (m_cachedAllTerrainTypes == null || forceFresh)
        {
            // The HashSet drops duplicates, so two subterritories sharing one set name yield a
            // single entry; the resulting array order is not defined.
            var types = new HashSet<string>();
            foreach(var tileSet in TerrainGroundTiles)
            {
                types.Add(tileSet.groundTileSet);
            }
            m_cachedAllTerrainTypes = System.Linq.Enumerable.ToArray(types);
        }
        return m_cachedAllTerrainTypes;
    }
}
