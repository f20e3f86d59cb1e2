/*
 * Loads a set of ground asset settings from one document, then copies each dictionary key into its
 * entry's name.
 */
using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;

public class GroundAssetConfig {

    /// <summary>
    /// Not read from the document; FromDoc fills it from the dictionary key.
    /// </summary>
    [ConfigIgnore]
    public string name;

    public Distribution randomScale;

    public Distribution randomRotation;

    public bool canFlipX = true, canFlipY = true;

    public float weight = 1;

    public override string ToString()
    {
        return string.Format("GAC({0})", name);
    }
}

public class GroundAssetConfigContainer {

    public Dictionary<string, GroundAssetConfig> configs;


    public GroundAssetConfig Get(string name)
    {
        // A null name is looked up as the empty string, so null is never used as a key.
        return this.configs.GetDefault(name ?? string.Empty);
    }


    public static GroundAssetConfigContainer FromDoc(GroundAssetConfigContainer existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
        {
            existing = new GroundAssetConfigContainer();
        }

        DarkConfig.ConfigReifier.Reify(ref existing.configs, doc);

        foreach (KeyValuePair<string, GroundAssetConfig> kvp in existing.configs)
        {
            kvp.Value.name = kvp.Key;
        }

        return existing;
    }
}
