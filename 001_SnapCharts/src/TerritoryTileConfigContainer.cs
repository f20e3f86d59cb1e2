/*
 * Holds territory tile configs from a config document, found by name or byte ID. FromDoc loads the
 * name dictionary with basedOn inheritance, copies each key into its config's name, then rebuilds
 * the ID table and the default.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;
using DarkConfig;
public class TerritoryTileConfigContainer
{
    public Dictionary<string, TerritoryTileConfig> configs;
    public TerritoryTileConfig[] byId = new TerritoryTileConfig[255];

    private TerritoryTileConfig defaultConfig;

    public TerritoryTileConfig DefaultTerritoryConfig
    {
        get { return defaultConfig; }
    }

    /// <summary>
    /// Without a fallback, an unknown or null name gives the default config; with one, the name,
    /// the fallback and then the default are tried in turn.
    /// </summary>
    public TerritoryTileConfig Get( string name, string fallback = null )
    {
        if ( fallback == null )
        {
            return configs.GetDefault( name ?? string.Empty, defaultConfig );
        }

        var cfg = configs.GetDefault( name ?? string.Empty, null );
        if ( cfg == null )
        {
            cfg = configs.GetDefault( fallback, defaultConfig );
        }

        return cfg;
    }

    public TerritoryTileConfig Get( byte ID )
    {
        return byId[ ID ];
    }

    public static TerritoryTileConfigContainer FromDoc( TerritoryTileConfigContainer existing, DocNode doc )
    {
        if ( existing == null )
        {
            existing = new TerritoryTileConfigContainer();
        }

        DarkConfig.LoadUtils.SetParentDefaults( ref existing.configs, doc, ttc=>ttc.basedOn, s_unparentableNames );

        // name is ignored when loading, so it is set from the dictionary key here.
        foreach (var p in existing.configs)
        {
            p.Value.name = p.Key;
        }

        // Cleared first so a reload leaves no entries from configs that were removed.
        for ( int i = 0; i < 255; i++ )
        {
            existing.byId[ i ] = null;
        }

        foreach ( var p in existing.configs )
        {
            var ttc = p.Value;

            // ID 0 is rejected; on a duplicate ID, whichever config is enumerated first keeps the
            // slot and the other is logged.
            if ( ttc.ID == 0 )
            {
                Jot.Error( "Can't use 0 for ID of territoryTiles.bytes in config", ttc );
                continue;
            }

            if ( existing.byId[ ttc.ID ] != null )
            {
                Jot.Error( "Duplicate IDs in territoryTiles.bytes between", ttc, existing.byId[ ttc.ID ] );
                continue;
            }

            existing.byId[ ttc.ID ] = ttc;
        }
        
        // A config named default must exist, or this indexer throws.
        existing.defaultConfig = existing.configs["default"];

        return existing;
    }

    public System.Func<TerritoryTileConfigContainer, TerritoryTileConfigContainer> PostDoc;

    static string[] s_unparentableNames = new string[] { "name", "basedOn", "parent" };
}
