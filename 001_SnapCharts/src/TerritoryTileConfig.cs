using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

using ParticleSystem = UnityEngine.ParticleSystem;

/// <summary>
/// Nullable fields mean "not set" so values can be inherited from the basedOn parent when configs
/// are loaded.
/// </summary>
public class TerritoryTileConfig // will be filled by a dict.
{
    public float cameraZoomMultiplier = 1.0f;

    [ConfigIgnore]
    public string name;
    /// <summary>
    /// Name of the config to inherit unset values from.
    /// </summary>
    public string basedOn;  // Who to copy defaults from.  If null, copies default itself.
    [ConfigIgnore]
    public TerritoryTileConfig parent;      // runtime total parent.

    [ConfigMandatory]
    public byte ID;

    public Color? miniRadarColor;
    public Color[] groundColors;

    // Lighting configs (only works for day-night controller with LUT shady)
    public string lightsReference;

    public string LUTname;


    public Color? backLeftColor;
    public float? backLeftIntensity;
    public Vector3? backLeftRotation;

    public Color? backRightColor;
    public float? backRightIntensity;
    public Vector3? backRightRotation;

    public Color? keyColor;
    public float? keyIntensity;
    public Vector3? keyRotation;

    public Color? ambientColor;

    public Color? fogColor;
    public float? fogTop;
    public float? fogBottom;
    public float? fogExp;
    public float? fogNoiseScale;
    public float? fogNoiseAmount;

    public class AmbientFXConfig
    {
        public string prefab;
        public Vector3 position;
        public bool isFixedZ;
    }

    public AmbientFXConfig ambientFX;

    // Distance
    public float? cloudHeight;
    public float? cloudHeightVariation;
    public float? cloudProbability;
    public ParticleSystem.MinMaxGradient? cloudStartColor;

    public float? lowerCloudHeight;
    public float? lowerCloudHeightVariation;
    public float? lowerCloudProbability;
    public ParticleSystem.MinMaxGradient? lowerCloudStartColor;


    // Obstacles:
    public string continuityGroup;
    public string closeCanyonGroup;

    public int closeCanyonSpacing;

    // These are tags that get looked up by the individual tile legos.
    public string groundTag;
    public string cliffTag;
    public string scatterTag;
    public string wallTag;
    public string fenceTag;

    // All heights are the base height for where to put the thing...
    public float? groundBaseHeight;
    // In the case of ground height, this is typically the shifted ground height for things that aren't ground.
    public float? groundFloorHeight;

    public float? wallBaseHeight;

    public float? wallRotationRandomness;
    public float? wallHeightRandomness;

    public float? groundScatterProbability;			// % of cells that were allowed to be scattered on that will be done.
    public Distribution groundScatterScale;		// Scale distribution.
    public Distribution groundScatterRotation;		// Rotation distribution.

    public List<string> cloudPrefabs;
    public List<string> lowerCloudPrefabs;

    /// <summary>
    /// Zero leaves the camera side length unchanged.
    /// </summary>
    public int cameraSideLengthOverride = 0;

    // ACTUAL ELEVATION RESTRICTION ===
    public int? minLevel;
    public int? maxLevel;

    /// <summary>
    /// The "_any_" group on either side matches every group. Two null groups also count as the same
    /// group.
    /// </summary>
    public bool IsInSameContinuityGroup( TerritoryTileConfig other )
    {
        if ( continuityGroup == "_any_" ||
            other.continuityGroup == "_any_" )
        {
            return true;
        }

        return continuityGroup == other.continuityGroup;
    }

    /// <summary>
    /// Same rule as continuity groups: "_any_" on either side always matches.
    /// </summary>
    public bool IsInSameCloseCanyonGroup( TerritoryTileConfig other )
    {
        if ( closeCanyonGroup == "_any_" ||
            other.closeCanyonGroup == "_any_" )
        {
            return true;
        }

        return closeCanyonGroup == other.closeCanyonGroup;
    }


    public override string ToString()
    {
        return string.Format( "TTC({0}, {1}, {2})", name, ID, basedOn );
    }
}
