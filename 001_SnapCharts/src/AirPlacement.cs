/*
 * Spawns two layers of particle clouds, an upper and a lower one, over the cells of a
 * GridPlacementBase grid, using prefabs from the "Ground" spawn pool. In the overridden
 * ChangeCell, the cell's world point and the territory config decide the clouds. Perlin noise
 * picks whether each layer has a cloud there, and a random generator seeded by the point places
 * it, so a cell looks the same each time it is rebuilt. preservedCloudIdentities remembers the
 * spawned transforms per world point until HideCell despawns them, so a rebuilt cell can reuse
 * them. Update switches every cloud on or off with the quality level.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;
using PathologicalGames;
using Smooth.Algebraics;

/// <summary>
/// Grid cell state for one world point: the upper and lower cloud transforms, each with the
/// position it was given when placed, which UpdateCell then bobs around.
/// </summary>
public class AirPlacementEntry : GridPlacementEntry {
    public Transform item;
    public Vector3 originalItemPos;
    public Transform lowerItem;
    public Vector3 originalLowerItemPos;
}

public class AirPlacement : GridPlacementBase<AirPlacementEntry> {
    /// <summary>
    /// Static handle assigned in Awake, so it is only set once this component has awoken.
    /// </summary>
    public static AirPlacement Instance;

    private SpawnPool pool;
    private Material cloudMaterial;
    private Material lowCloudMaterial;

    /// <summary>
    /// Gates both cloud layers in ChangeCell; Update keeps it in step with the quality level.
    /// </summary>
    public bool isShowing = false;

    /// <summary>
    /// Transforms spawned for each world point. ChangeCell reuses them when the same point is
    /// rebuilt, and HideCell drops them after despawning; either item may be null when that layer
    /// had no cloud.
    /// </summary>
    private Dictionary<Point, Tuple<Transform, Transform>> preservedCloudIdentities = new Dictionary<Point, Tuple<Transform, Transform>>();

    void Awake()
    {
        Instance = this;
    }

    protected override void Init()
    {
        pool = PoolManager.Pools["Ground"];
        InitScale(10, 10, new Vector4(3, 1, 0.5f, 1));
        base.Init();
    }

    protected override AirPlacementEntry CreateCell(Point cell)
    {
        var entry = new AirPlacementEntry();
        // The real world point is only written at the end of ChangeCell; until then the entry
        // carries this far-off coordinate.
        entry.worldPt = new Point(-9999, -9999);
        return entry;
    }

    protected override void ChangeCell(AirPlacementEntry entry, Point worldPt)
    {
        // References from the previous point are cleared first, so the early return below leaves
        // the entry with no clouds.
        if (entry.item != null) entry.item = null;
        if (entry.lowerItem != null) entry.lowerItem = null;

        var pos = PositionForCell(worldPt);
        float height = 6.0f;
        float cloudProb = 0.4f;
        float cloudHeightVariation = 2.0f;
        float lowerCloudHeight = 10.0f;
        float lowerCloudProb = 0.2f;
        float lowerCloudHeightVariation = 4;

        // With no config for this position the cell stays empty and its worldPt is not updated.
        TerritoryTileConfig config = GameClient.Instance.GetTerritoryConfig(pos);
        if (config == null) {
            return;
        }

        height = config.cloudHeight.GetValueOrDefault();
        cloudProb = config.cloudProbability.GetValueOrDefault();
        cloudHeightVariation = config.cloudHeightVariation.GetValueOrDefault();
        lowerCloudHeight = config.lowerCloudHeight.GetValueOrDefault();
        lowerCloudProb = config.lowerCloudProbability.GetValueOrDefault();
        lowerCloudHeightVariation = config.lowerCloudHeightVariation.GetValueOrDefault();

        // Seeded by the world point, so prefab choice, offset and rotation repeat exactly whenever
        // this point is rebuilt.
        Rng rng = Rng.Create(worldPt, 23452);
        // The same noise coordinates with different seeds give the two layers separate patterns. A
        // layer has a cloud where its noise falls below that layer's probability, so a higher
        // probability covers more cells.
        bool hasCloud = isShowing && Perlin.FractalNoise(worldPt.x * 0.1f, worldPt.y * 0.1f, 21266) < cloudProb;
        bool hasLowCloud = isShowing && Perlin.FractalNoise(worldPt.x * 0.1f, worldPt.y * 0.1f, 4626) < lowerCloudProb;

        // Falls back to (null, null) when this point has no remembered transforms.
        Tuple<Transform, Transform> idents = preservedCloudIdentities.GetDefault(worldPt, Tuple.Create<Transform, Transform>(null, null));

        if (hasCloud)
        {
            // The prefab is chosen even when a remembered transform is reused, so the generator
            // advances the same way and SetRandomPosition draws the same offsets.
            var prefab = pool.prefabs[config.cloudPrefabs.Choose(ref rng)];
            var spawned = idents.Item1 ?? pool.Spawn(prefab, transform);

            entry.item = spawned; 
            SetRandomPosition(worldPt, entry.item, ref rng, height, cloudHeightVariation);

            // Kept as the centre that UpdateCell oscillates around.
            entry.originalItemPos = entry.item.position;
			// Only the first cloud with a ParticleSystemRenderer supplies the material. As a
			// shared material, color changes made in ChangeEmittedParticleColors reach every
			// renderer using it.
			if (cloudMaterial == null)
			{
				var particleRenderer = spawned.GetComponentInChildren<ParticleSystemRenderer>();
				if (particleRenderer != null)
				{
					cloudMaterial = particleRenderer.sharedMaterial;
				}
			}
		}

        if (hasLowCloud)
        {
            var prefab = pool.prefabs[config.lowerCloudPrefabs.Choose(ref rng)];
            var spawned = idents.Item2 ?? pool.Spawn(prefab, transform);

            entry.lowerItem = spawned;
            SetRandomPosition(worldPt, entry.lowerItem, ref rng, lowerCloudHeight, lowerCloudHeightVariation);

            entry.originalLowerItemPos = entry.lowerItem.position;
			if (lowCloudMaterial == null)
			{
				var particleRenderer = spawned.GetComponentInChildren<ParticleSystemRenderer>();
				if (particleRenderer != null)
				{
					lowCloudMaterial = particleRenderer.sharedMaterial;
				}
			}
		}

        // Stored even when both are null, so the entry stays until HideCell removes it.
        preservedCloudIdentities[worldPt] = Tuple.Create(entry.item, entry.lowerItem);

        entry.worldPt = worldPt;
        UpdateCell(entry, worldPt);
    }

    private static List<ParticleSystem> s_tmpParticles = new List<ParticleSystem>(20);
    /// <summary>
    /// Takes the color from cloudStartColor, or else from the first particle system on the prefab.
    /// It then writes that color to every particle system under spawned and restarts only those
    /// whose color actually changed. s_tmpParticles is a static scratch list shared by every call.
    /// </summary>
    private void SetParticleColor(ParticleSystem.MinMaxGradient? cloudStartColor, Transform prefab, Transform spawned) {
        ParticleSystem.MinMaxGradient color;
        if (cloudStartColor.HasValue) {
            color = cloudStartColor.Value;
        }
        else {
            s_tmpParticles.Clear();
            prefab.GetComponentsInChildren(s_tmpParticles);
            if (s_tmpParticles.Count == 0) {
                Jot.Warn("No particle systems found on prefab", prefab);
                return;
            }
            color = s_tmpParticles[0].main.startColor;
        }



        spawned.GetComponentsInChildren(s_tmpParticles);
        foreach (var p in s_tmpParticles) {
            // create 1 deep copy (instead of many shallow copies):
            var main = p.main;

            bool needsUpdate = false;
            // Compared before assigning, so systems whose color is unchanged are not restarted.
            if (!Equals(main.startColor, color)) {
                needsUpdate = true;
            }
            main.startColor = color;
            if (needsUpdate) {
                // Restarts the system from time zero and plays it again, so the particles it emits
                // from now on carry the new color.
                p.Simulate(0, false, true);
                p.Play();
            }
        }
    }

	/// <summary>
	/// Writes the min and max colors of each gradient into the _ColorMin and _ColorMax properties
	/// of the captured shared materials. A layer whose material has not been captured yet is
	/// skipped.
	/// </summary>
	public void ChangeEmittedParticleColors(ParticleSystem.MinMaxGradient color, ParticleSystem.MinMaxGradient lowerColor)
	{
		if (cloudMaterial != null)
		{
			cloudMaterial.SetColor("_ColorMin", color.colorMin);
			cloudMaterial.SetColor("_ColorMax", color.colorMax);
		}

		if(lowCloudMaterial != null)
		{
			lowCloudMaterial.SetColor("_ColorMin", lowerColor.colorMin);
			lowCloudMaterial.SetColor("_ColorMax", lowerColor.colorMax);
		}

	}

	/// <summary>
	/// Different modes never compare equal. Within a mode only the members that mode uses are
	/// compared, and an unlisted mode returns false.
	/// </summary>
	private static bool Equals(ParticleSystem.MinMaxGradient a, ParticleSystem.MinMaxGradient b) {
        if (a.mode != b.mode) return false;
        switch (a.mode) {
            case ParticleSystemGradientMode.Color:
                return a.color == b.color;
            case ParticleSystemGradientMode.Gradient:
                return a.gradient == b.gradient;
            case ParticleSystemGradientMode.TwoColors:
                return a.colorMax == b.colorMax && a.colorMin == b.colorMin;
            case ParticleSystemGradientMode.TwoGradients:
                return a.gradientMax == b.gradientMax && a.gradientMin == b.gradientMin;
            case ParticleSystemGradientMode.RandomColor:
                return a.gradient == b.gradient && a.gradientMax == b.gradientMax && a.gradientMin == b.gradientMin;
        }
        return false;
    }

    private void SetRandomPosition(Point worldPt, Transform item, ref Rng rng, float height, float variation) {
        // With generator values in [0, 1), the horizontal offsets span ±cellScale/8, e.g. ±1.25
        // for a cellScale of 10. The Z offset spans ±variation/2 around height, which is placed on
        // Z.
        var x = cellScale * (rng.GetNextFloat()-0.5f)*0.25f;
        var y = cellScale * (rng.GetNextFloat() - 0.5f) * 0.25f;
        var z = variation * (rng.GetNextFloat()-0.5f);
        item.position = PositionForCell(worldPt).XYZ().SetZ(height) + new Vector3(x, y, z);
        // Spins the cloud about the Z axis, the same axis that carries its height; this is the
        // fourth draw, after the three offsets.
        item.rotation = Quaternion.AngleAxis(rng.GetNextFloat()*360, Vector3.forward);
    }

    protected override void HideCell(AirPlacementEntry entry)
    {
        if (entry.item != null)
        {
            pool.Despawn(entry.item);
            entry.item = null;
        }
        if (entry.lowerItem != null) {
            pool.Despawn(entry.lowerItem);
            entry.lowerItem = null;
        }
        // Forgetting the identities means the next ChangeCell for this point spawns fresh
        // transforms.
        preservedCloudIdentities.Remove(entry.worldPt);
    }

    protected override void UpdateCell(AirPlacementEntry entry, Point worldPt)
    {
        if (entry.item != null)
        {
            // Moves the cloud up to one unit along its own up axis, with worldPt.x offsetting the
            // phase per column. The 0.05 rate gives a period of about 126 seconds; the lower layer
            // uses cosine at 0.03, about 209 seconds.
            entry.item.position = entry.originalItemPos + entry.item.up * Mathf.Sin(worldPt.x + Time.time * 0.05f);
        }
        if (entry.lowerItem != null) {
            entry.lowerItem.position = entry.originalLowerItemPos + entry.lowerItem.up * Mathf.Cos(worldPt.x + Time.time * 0.03f);
        }
    }

    public void RefreshPosition(Vector2 worldPos)
    {
        // Does nothing while gridCoords is null.
        if (gridCoords == null) return;
        var pt = gridCoords.GetCellPt(worldPos);
        RefreshCell(new Point(pt.x,pt.y));
    }

    protected override void Update()
    {
        base.Update();

        // Clouds show only above quality level 1. isShowing is updated before Clear, so cells
        // built afterwards use the new value.
        bool shouldShow = QualitySettings.GetQualityLevel() > 1;
        if ( shouldShow != isShowing ) {
            isShowing = shouldShow;
            Clear();
        }
    }
}
