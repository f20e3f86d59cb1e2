using System.Collections.Generic;

/// <summary>
/// A set of art swaps (a skin), keyed by name in the "art_replacements" config document: prefab
/// names to the prefabs shown instead, and bullet config names to the particle effects shown
/// instead.
/// </summary>
public class ArtReplacementConfig : NetIdentifiedConfig
{
    [ConfigIgnore]
    public string id;

    public Dictionary<string, string> prefabs;
    public Dictionary<string, string> bulletFX;

    public override string humanReadableID
    {
        get { return id; }
        set { id = value; }
    }

    /// <summary>The replacement of prefab, or prefab itself when there is none.</summary>
    public static string ApplyPrefab(string prefab, ArtReplacementConfig replacement)
    {
        if (replacement == null || replacement.prefabs == null || prefab == null)
            return prefab;
        return replacement.prefabs.GetDefault(prefab, prefab);
    }

    /// <summary>The particle effect that replaces the bullet's, or null when there is none.</summary>
    public static string ApplyBulletFX(string bulletConfigName, ArtReplacementConfig replacement)
    {
        if (replacement == null || replacement.bulletFX == null || bulletConfigName == null)
            return null;
        return replacement.bulletFX.GetDefault(bulletConfigName, null);
    }
}
