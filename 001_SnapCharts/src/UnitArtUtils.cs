/*
 * Traces a unit back to the non-unit origin it was spawned from. Sources are kept per unit name,
 * and a Unit-type source's info names the parent unit. FindRootSpawn follows those names through
 * the map until it reaches a Dungeon, Island, Boss or Item source.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;

public class UnitArtUtils {
	public enum SourceType
    {
        None,
        Dungeon,
        Island,
        Unit,
        Boss,
        Item
    };

    public struct SpawnSource : IEquatable<SpawnSource>
    {
        public static SpawnSource None = new SpawnSource { type = SourceType.None, info = null };

        public SourceType type;
        public string info;

        public bool Equals(SpawnSource ss)
        {
            return ss.type == type && ss.info == info;
        }
    }
    
    static void InsertSpawnSource(string unitName, SpawnSource src, Dictionary<string, List<SpawnSource>> d)
    {
        if (string.IsNullOrEmpty(unitName)) return;

        List<SpawnSource> list;
        if (!d.TryGetValue(unitName, out list))
        {
            list = new List<SpawnSource>();
            d[unitName] = list;
        }
        
        foreach (var existing in list)
        {
            if (src.Equals(existing))
            {
                return;
            }
        }

        list.Add(src);        
    }

    
    /// <summary>
    /// Direct origins win over Unit sources: for [Unit "a", Island "x"] it returns Island "x"
    /// without recursing. Unit branches are tried in list order, and the first non-None result is
    /// returned.
    /// </summary>
    public static SpawnSource FindRootSpawn(List<SpawnSource> mySpawns, Dictionary<string, List<SpawnSource>> allSpawns, int recurLimit = 100)
    {
        // Each level lowers recurLimit by one, so a cycle such as a spawned from b and b from a
        // throws after 100 levels rather than looping forever.
        if (recurLimit <= 0)
        {
            throw new Exception("Recursion limit hit for " + mySpawns);
        }

        foreach (var ss in mySpawns)
        {
            if (ss.type == SourceType.Dungeon || ss.type == SourceType.Island || ss.type == SourceType.Boss || ss.type == SourceType.Item)
            {
                return ss;
            }
        }

        foreach (var ss in mySpawns)
        {
            if (ss.type == SourceType.Unit)
            {
                var parentSources = allSpawns.GetDefault(ss.info, null);
                if (parentSources == null)
                {
                    continue;
                }

                var result = FindRootSpawn(parentSources, allSpawns, recurLimit - 1);
                if (result.type != SourceType.None)
                {
                    return result;
                }
            }
        }

        return SpawnSource.None;
    }
}
