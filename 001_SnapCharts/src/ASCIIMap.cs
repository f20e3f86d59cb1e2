/*
 * Turns an ASCII grid into a two-dimensional array of EntityRecipe cells and hands those cells out
 * for spawning. FromDoc reads a config node: it sets the translation configs from "spawns", parses
 * the "ascii" text with the first config's character mapping, then applies an optional
 * "transform". Transform rotates or flips the grid into a new array and keeps size in step with
 * it. SpawnMinions walks every cell and, for characters that have spawn lists, swaps in a recipe
 * picked with a seeded generator before calling back. Points are (x, y) indexes into map, where x
 * is the position within a text row.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using DarkConfig;

public class ASCIIMap
{
    /// <summary>
    /// Alternative character-to-recipe sets. ParseString reads only entry 0, while SpawnMinions
    /// picks one entry by weight, so FromDoc requires every entry to map the same characters.
    /// </summary>
    public ASCIISpawnSet[] translationConfigs;

    // two dimensional array of aggregated EntityRecipe's that represent the map
    public EntityRecipe[,] map;

    // dynamic map size
    public Point size;

    /// <summary>
    /// Splitting on both characters handles LF, CR and CRLF text; a CRLF pair leaves an empty
    /// piece, which ParseString drops like any blank line.
    /// </summary>
    private static readonly char[] newlines = new char[] { '\n', '\r' };

    /// <summary>
    /// This is the mapping that ParseString looks characters up in and that FromDoc checks the
    /// other sets against.
    /// </summary>
    public ASCIISpawnSet defaultTranslationConfig
    {
        get { return translationConfigs[0]; }
    }

    /// <summary>
    /// The one starting set gives defaultTranslationConfig an entry to return before FromDoc
    /// replaces the array.
    /// </summary>
    public ASCIIMap() : base()
    {
        // initial config: a single mapping
        translationConfigs = new ASCIISpawnSet[] { new ASCIISpawnSet() };
    }

    // parse a map string. You can have arbitrary amounts of whitespace in your
    // file; rows whose length doesn't match are reported as errors.
    public ASCIIMap(String mapString) : this()
    {
        ParseString(mapString);
    }

    /// <summary>
    /// MemberwiseClone copies field references, so the clone shares map and translationConfigs with
    /// this map. Transform and ParseString assign new arrays instead of writing into the old one,
    /// so calling them on the clone leaves this map's cells where they were.
    /// </summary>
    public ASCIIMap Clone()
    {
        return (ASCIIMap)MemberwiseClone();
    }

    /// <summary>
    /// Builds the new array by reading, for each destination cell (xx, yy), the source cell it
    /// comes from. Example for RotateLeft on a 3 by 2 map: the result is 2 by 3, newMap[xx, yy] =
    /// map[yy, 1 - xx], and so newMap[1, 2] takes map[2, 0].
    /// </summary>
    public void Transform(MapTransform transformation)
    {
        if (transformation == MapTransform.Identity)
        {
            return;
        }

        // These four transforms swap width and height, so the new array is size.y by size.x.
        bool rotatedDimensions = transformation == MapTransform.RotateLeft || transformation == MapTransform.RotateRight ||
                    transformation == MapTransform.FlipAroundForwardSlash || transformation == MapTransform.FlipAroundBackSlash;
        Point transformedSize = rotatedDimensions ? new Point(size.y, size.x) : size;

        EntityRecipe[,] newMap = new EntityRecipe[transformedSize.x, transformedSize.y];
        for (int xx = 0; xx < transformedSize.x; xx++)
        {
            for (int yy = 0; yy < transformedSize.y; yy++)
            {
                switch (transformation)
                {
                    case MapTransform.Identity:
                    case MapTransform.RotateLeft:
                    case MapTransform.RotateRight:
                    case MapTransform.RotateFull180:
                    case MapTransform.FlipHorizontal:
                    case MapTransform.FlipVertical:
                        // One shared formula serves these cases: FlipHorizontal mirrors only x,
                        // FlipVertical mirrors only y, and RotateFull180 mirrors both. RotateLeft
                        // reads map[yy, size.y - 1 - xx] and RotateRight reads map[size.x - 1 -
                        // yy, xx].
                        bool flipsX = transformation == MapTransform.RotateFull180 || transformation == MapTransform.FlipHorizontal;
                        int xCoord = flipsX ? size.x - 1 - xx : transformation == MapTransform.FlipVertical ? xx : transformation == MapTransform.RotateLeft ? yy : size.x - 1 - yy;
                        bool flipsY = transformation == MapTransform.RotateFull180 || transformation == MapTransform.FlipVertical;
                        int yCoord = flipsY ? size.y - 1 - yy : transformation == MapTransform.FlipHorizontal ? yy : transformation == MapTransform.RotateLeft ? size.y - 1 - xx : xx;
                        newMap[xx, yy] = map[xCoord, yCoord];
                        break;
                    // Swaps and mirrors both axes: on a 3 by 2 source, newMap[0, 0] = map[2, 1].
                    case MapTransform.FlipAroundForwardSlash:
                        newMap[xx, yy] = map[size.x - 1 - yy, size.y - 1 - xx];
                        break;
                    case MapTransform.FlipAroundBackSlash:
                        newMap[xx, yy] = map[yy, xx];
                        break;
                }
            }
        }

        size = transformedSize;
        map = newMap;
    }

    /// <summary>
    /// Replaces size and map from text. Spaces and tabs are removed anywhere in a line, so "# . #"
    /// becomes the three-cell row "#.#". Lines left empty are skipped and do not count as rows.
    /// size.x becomes the longest row and size.y the number of rows kept.
    /// </summary>
    public void ParseString(String str)
    {
        String[] lines = str.Split(newlines);

        List<String> trimmedLines = new List<String>();
        size = new Point(0, 0);
        foreach (string line in lines)
        {
            String trimmedLine = line.Trim().Replace(" ", string.Empty).Replace("\t", string.Empty);
            if (trimmedLine.Length > size.x)
            {
                size.x = trimmedLine.Length;
            }
            if (trimmedLine.Length == 0)
            {
                continue;
            }
            size.y++;
            trimmedLines.Add(trimmedLine);
        }

        trimmedLines.ReverseNonAlloc();

        // Each row whose length differs from the widest is reported with its index, text, length
        // and the map size.
        for (int ii = 0; ii < trimmedLines.Count; ii++)
        {
            if (trimmedLines[ii].Length != size.x)
            {
                Jot.Error("Mismatched map row length at row", ii, "=", trimmedLines[ii], "=", trimmedLines[ii].Length, size);
            }
        }

        map = new EntityRecipe[size.x, size.y];

        for (int j = 0; j < size.y; j++)
        {
            String mapLine = trimmedLines[j];

            for (int i = 0; i < size.x; i++)
            {
                char c = mapLine[i];
                // A character missing from the default mapping is reported with its position and
                // the whole text, and its cell keeps the array's default value.
                if (!defaultTranslationConfig.characterMapping.ContainsKey(c))
                {
                    Jot.Error("No character mapping for", c, "at", i, j, "in", mapLine, "map", str);
                }
                else
                {
                    // store the return value in the two-dimensional array
                    // "map" at index x and y
                    map[i, j] = defaultTranslationConfig.characterMapping[c];
                }
            }
        }
    }

    // spawn one instance of each mob type on the map
    public void SpawnMinions(int seed, Action<Point, string, EntityRecipe> spawnCallback)
    {
        // pick a mapping, then select one of each randomly
        var rng = Rng.Create(seed);
        // rng is passed by ref, so this pick and every Choose below advance the same generator
        // state.
        var currentConfig = translationConfigs.PickRandomWeighted(t => t.weight, ref rng);
        var randomSelection = new Dictionary<Char, EntityRecipe>();
        foreach (var kvp in currentConfig.spawnListsByMapping)
        {
            // One recipe is chosen per character for the whole call, so every cell showing that
            // character spawns the same choice.
            randomSelection[kvp.Key] = RandomPlus.Choose(kvp.Value, ref rng);
        }

        for (int xx = 0; xx < size.x; xx++)
        {
            for (int yy = 0; yy < size.y; yy++)
            {
                var er = map[xx, yy];

                // A cell is swapped only if its recipe has prefabName "char" and its name's first
                // character is a key of the chosen set. spawnName keeps that character, so the
                // callback still sees what the cell held.
                var isRandomized = er.prefabName == "char" && randomSelection.ContainsKey(er.name[0]);
                var spawnName = isRandomized ? er.name[0].ToString() : er.name;
                if (isRandomized)
                {
                    er = randomSelection[er.name[0]];
                }

                // skip entities named like "_interior_"
                if (er.name.StartsWith("_") || string.IsNullOrEmpty(er.name))
                    continue;

                spawnCallback(new Point(xx, yy), spawnName, er);
            }
        }
    }

    /// <summary>
    /// Scans x in the outer loop, so among several matches the lowest x wins, then the lowest y.
    /// (-1, -1) means no cell has that name. On MakeEmptyMap(5), FindFirst("_origin_") gives (2,
    /// 2).
    /// </summary>
    public Point FindFirst(string name)
    {
        for (int ii = 0; ii < size.x; ++ii)
        {
            for (int jj = 0; jj < size.y; ++jj)
            {
                if (map[ii, jj].name == name)
                    return new Point(ii, jj);
            }
        }

        return new Point(-1, -1);
    }

    /// <summary>
    /// Fills existing, or a new map when it is null. "ascii" is required and "spawns" is optional;
    /// without "spawns" the map keeps its current translation configs.
    /// </summary>
    public static ASCIIMap FromDoc(ASCIIMap existing, DocNode doc)
    {
        if (existing == null)
        {
            existing = new ASCIIMap();
        }

        string dkAscii = "ascii";
        if (!doc.ContainsKey(dkAscii))
        {
            throw new ParseException("No '" + dkAscii + "' field in ASCIImap at " + doc.SourceInformation, null);
        }

        string dkSpawns = "spawns";
        if (doc.ContainsKey(dkSpawns))
        {
            DocNode spawns = doc[dkSpawns];
            if (spawns.Type == DocNodeType.Dictionary)
            {
                // if they provide only one spawn config then use that
                existing.translationConfigs = new ASCIISpawnSet[] { new ASCIISpawnSet() };
                ConfigReifier.Reify(ref existing.translationConfigs[0], spawns);
            }
            else
            {
                // otherwise process a list
                ConfigReifier.Reify(ref existing.translationConfigs, spawns);
                // validate that all mappings use exactly the same characters as the first
                if (existing.translationConfigs.Length > 1)
                {
                    // Each later set must have exactly set 0's keys, checked in both directions.
                    // The error gives the set's index and its node's source location.
                    for (int ii = 1; ii < existing.translationConfigs.Length; ii++)
                    {
                        var mapping = existing.translationConfigs[ii];
                        foreach (var kv in existing.defaultTranslationConfig.characterMapping)
                        {
                            if (!mapping.characterMapping.ContainsKey(kv.Key))
                            {
                                throw new ParseException("Mapping " + ii + " missing character " + kv.Key + " at " + spawns[ii].SourceInformation, null);
                            }
                        }

                        foreach (var kv in mapping.characterMapping)
                        {
                            if (!existing.defaultTranslationConfig.characterMapping.ContainsKey(kv.Key))
                            {
                                throw new ParseException("Mapping " + ii + " has extra character " + kv.Key + " at " + spawns[ii].SourceInformation, null);
                            }
                        }
                    }
                }
            }
        }

        // This runs after the spawn sets are in place because ParseString looks characters up in
        // defaultTranslationConfig.
        existing.ParseString(doc[dkAscii].StringValue);

        // transform it after the fact, in case of spawns
        string dkTransform = "transform";
        if (doc.ContainsKey(dkTransform))
        {
            var transformation = DocNodeExtensions.As<MapTransform>(doc[dkTransform]);
            existing.Transform(transformation);
        }

        return existing;
    }

    /// <summary>
    /// Every cell is a "char" recipe named "_interior_", except the centre at integer dimensions /
    /// 2 on both axes, which is "_origin_". Both 5 and 4 give a centre of (2, 2). Both names start
    /// with the underscore that SpawnMinions skips.
    /// </summary>
    public static ASCIIMap MakeEmptyMap(int dimensions)
    {
        ASCIIMap result = new ASCIIMap();
        result.size = new Point(dimensions, dimensions);
        result.map = new EntityRecipe[dimensions, dimensions];

        int center = dimensions / 2;

        for (int xx = 0; xx < dimensions; xx++)
        {
            for (int yy = 0; yy < dimensions; yy++)
            {
                bool isCenter = (center == xx && center == yy);

                result.map[xx, yy] = new EntityRecipe
                {
                    prefabName = "char",
                    name = isCenter ? "_origin_" : "_interior_"
                };
            }
        }

        return result;
    }
}
