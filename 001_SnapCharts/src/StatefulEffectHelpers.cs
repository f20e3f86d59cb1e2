/*
 * Builds a lookup of stateful effect configs keyed by a short ID derived from each config's name,
 * reusing and clearing a passed dictionary or creating a new one.
 */
using System.Collections.Generic;

using DarkConfig;

public static class StatefulEffectHelpers
{
    public static short IDFromName( string statefulEffectName )
    {
        // Warning: Could theoretically collide.
        return (short)statefulEffectName.GetReliableHash();
    }

    public static Dictionary<short, StatefulEffectConfig> Load( Dictionary<short, StatefulEffectConfig> instance, DocNode source )
    {
        if ( instance == null )
        {
            instance = new Dictionary<short, StatefulEffectConfig>();
        }
        else
        {
            instance.Clear( );
        }

        foreach ( var kvp in source.Pairs )
        {
            var cfg = kvp.Value.As<StatefulEffectConfig>( );
            cfg.name = kvp.Key;
            var id = cfg.CachedID = IDFromName( cfg.name );
            // If two names map to one ID, the later pair overwrites the earlier.
            instance[id] = cfg;
        }

        return instance;
    }
}
