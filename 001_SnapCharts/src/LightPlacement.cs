/*
 * Places light sprites on a grid of cells and feeds the ones nearest a center point to two
 * materials as shader lights. CreateCell, ChangeCell and HideCell override hooks of
 * GridPlacementBase. ChangeCell turns fractal noise at the cell into one integer. That integer
 * decides whether the light shows and picks its territory color, jitter offset and rotation. Each
 * Update measures every entry's squared distance from GridPlacementCache.cachedCenterPt, keeps at
 * most four active entries, nearest first, and writes their color and position into numbered
 * shader properties. Unused slots are blanked. Awake must run first, since it builds the property
 * ids and the runtime material copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VeldeNia.Common;
using DarkConfig;
using Copper;

public class LightPlacement : GridPlacementBase<LightPlacementEntry>
{
	public static LightPlacement Instance;
	
	public GameObject LightPrefab;

	public Material LitMaterial;
	public Material GroundMaterial;

	[HideInInspector]
	public Material RuntimeLitMaterial;
	
	private TerritoryTileConfigContainer territoryConfigs;

	private SpatialGrid<TerritoryTile> spawnGrid;

	/// <summary>
	/// Number of shader light slots; it sizes both id arrays and caps how many entries Update
	/// passes on.
	/// </summary>
	const int MAX_LIGHTS = 4;

	private int[] ColorFieldIds = new int[MAX_LIGHTS];
	private int[] PosFieldIds = new int[MAX_LIGHTS];
	
	/// <summary>
	/// World spacing of cells: passed to InitScale, scales the jitter offset, and half of it goes
	/// into each light's position vector.
	/// </summary>
	float placementSpacing = 40.0f;
	
	private void Awake()
	{
		Instance = this;
		
		RuntimeLitMaterial = GameObject.Instantiate(LitMaterial);


		// Property names are 1-based: i = 0 gives "_Light1Color" and "_Light1Pos", up to
		// "_Light4Color" and "_Light4Pos".
		for (int i = 0; i < MAX_LIGHTS; i++)
		{
			string colorName = "_Light" + (i + 1) + "Color";
			string posName = "_Light" + (i + 1) + "Pos";

			ColorFieldIds[i] = Shader.PropertyToID(colorName);
			PosFieldIds[i] = Shader.PropertyToID(posName);
		}
		
	}
	

	public void SetSpawnGrid(SpatialGrid<TerritoryTile> grid)
	{
		spawnGrid = grid;

		Clear();
	}

	/// <summary>
	/// Returns the territory's groundColors, or null after logging an error when no config exists
	/// for the name.
	/// </summary>
	public Color[] GetLights(string name, int recursionDepth = 0)
	{
		TerritoryTileConfig tileConfig;
	
		tileConfig = territoryConfigs.configs.GetDefault(name, null);
		
		if (tileConfig == null)
		{
			Jot.Error("No config for territory named " + name + " in Resources/Configs/territoryTiles.bytes");

			return null;
		}

		return tileConfig.groundColors;
	}


	protected override void Init()
	{
		InitScale(placementSpacing, MAX_LIGHTS, new Vector4(4.0f, 0.75f, 0.75f, 0.75f));

		base.Init();

		// Fills territoryConfigs, which GetLights dereferences, so lookups depend on Init having
		// run.
		Config.Apply("territoryTiles", ref territoryConfigs);
	}


	protected override LightPlacementEntry CreateCell(Point cell)
	{
		var entry = new LightPlacementEntry();

		// Far-off placeholder point; the new light also starts inactive and hidden.
		entry.worldPt = new Point(-9999, -9999);

		entry.light = Instantiate(LightPrefab);
		entry.light.transform.parent = transform;
		entry.light.SetActive(false);
		entry.active = false;
		entry.sprite = entry.light.GetComponent<SpriteRenderer>();
	
		return entry;
	}


	protected override void ChangeCell(LightPlacementEntry entry, Point worldPos)
	{
		// One integer from the noise drives visibility, color, offset and rotation for this cell.
		var colorIndex = (int)(Perlin.FractalNoise(worldPos.x * 0.15f, worldPos.y * 0.16f, 5465186, 2, 0.7f, 2.1245186f) * 10079.0f);

		// A value whose remainder mod 100 is 90–99 turns the light off; e.g. 4193 gives 93 and the
		// light is hidden.
		if ((colorIndex % 100) >= 90)
		{
			entry.active = false;
			return;
		}

		if (spawnGrid == null)
			return;

		Point cell = spawnGrid.GetCellPt(PositionForCell(worldPos));
		
		// Territory used when the cell is outside the spawn grid or has no tile or name.
		string name = "water";
		
		if (spawnGrid.IsWithinGrid(cell))
		{
			TerritoryTile tile = spawnGrid.GetContents(cell);

			if (tile != null && !string.IsNullOrEmpty(tile.territoryName))
				name = tile.territoryName;
		}
		
		Color[] lights = GetLights(name);

		if (lights == null)
			return;

		// Remainder picks a palette entry; e.g. 4123 with three colors gives index 1.
		var color = lights[colorIndex % lights.Length];
		
		entry.sprite.color = color;
		entry.active = true;
		
		float baseHeight = SBConfig.Instance.GetGlobalConfig().groundHeight;
		
		
		// Jitter up to a third of the spacing per axis; e.g. 4123 % 49 = 7 gives 7/49 × 40/3 ≈
		// 1.9, and 4123 % 37 = 16 gives ≈ 5.8.
		Vector3 offset = new Vector3((colorIndex % 49) / 49.0f, (colorIndex % 37) / 37.0f, 0f) * placementSpacing / 3f;
		
		// Rotation in degrees from 0 to 89; e.g. 4123 / 50 = 82, and 82 % 90 = 82.
		int rot = ((colorIndex / 50) % 90);
		
		entry.light.transform.position = PositionForCell(worldPos.x, worldPos.y).XYZ() + new Vector3(0, 0, baseHeight - 0.1f) + offset;
		entry.light.transform.rotation = Quaternion.Euler(0f, 0f, rot);
	}


	/// <summary>
	/// Only clears the flag, so Update leaves this entry out of the shader slots.
	/// </summary>
	protected override void HideCell(LightPlacementEntry entry)
	{
		entry.active = false;
	}


	protected override void UpdateCell(LightPlacementEntry entry, Point worldPos)
	{
	}
	
	/// <summary>
	/// Scratch list reused every frame.
	/// </summary>
	List<LightPlacementEntry> m_tmpEntries = new List<LightPlacementEntry>();

	protected override void Update()
	{
		base.Update();

		if (entries == null)
			return;

		m_tmpEntries.Clear();

		foreach (var kv in entries)
		{
			var entry = kv.Value;
			
			// Squared distance is only used for ordering, and it is computed for inactive entries
			// too.
			entry.distFromCenter = (entry.light.transform.position.XY() - GridPlacementCache.cachedCenterPt).sqrMagnitude;

			if (entry.active)
			{
				m_tmpEntries.Add(entry);
			}
		}


		// Nearest first, so trimming the list keeps the closest lights.
		m_tmpEntries.Sort((a, b) => a.distFromCenter.CompareTo(b.distFromCenter));

		if (m_tmpEntries.Count > MAX_LIGHTS)
		{
			m_tmpEntries.RemoveRange(MAX_LIGHTS, m_tmpEntries.Count - MAX_LIGHTS); // anything beyond 4 is not really seen in the shader anyway
		}
		
		for (var i = 0; i < m_tmpEntries.Count; ++i)
		{
			var entry = m_tmpEntries[i];

			if (debugDraw)
				DebugPlus.DrawTick(entry.light.transform.position, Color.green);
		}

		// Slots with no entry get a clear color and a zero position, so lights from an earlier
		// frame are overwritten.
		for (var i = 0; i < MAX_LIGHTS; ++i)
		{
			if (m_tmpEntries.Count > i) {
				var entry = m_tmpEntries[i];
			
				RuntimeLitMaterial.SetColor(ColorFieldIds[i], entry.sprite.color); 
				// The two materials take different layouts: the runtime copy gets (x, y, half
				// spacing, 0) and GroundMaterial gets (x, y, z, half spacing).
				RuntimeLitMaterial.SetVector(PosFieldIds[i], new Vector4(entry.light.transform.position.x,
					entry.light.transform.position.y, placementSpacing * 0.5f, 0f));
				
				GroundMaterial.SetColor(ColorFieldIds[i], entry.sprite.color); 
				GroundMaterial.SetVector(PosFieldIds[i], new Vector4(entry.light.transform.position.x,
					entry.light.transform.position.y, 
					entry.light.transform.position.z,
					placementSpacing * 0.5f));
			} else {
				RuntimeLitMaterial.SetColor(ColorFieldIds[i], Color.clear); 
				RuntimeLitMaterial.SetVector(PosFieldIds[i], Vector4.zero);

				GroundMaterial.SetColor(ColorFieldIds[i], Color.clear); 
				GroundMaterial.SetVector(PosFieldIds[i], Vector4.zero);
			}
		}
	}

	/// <summary>
	/// Resets every slot to white and zero in both materials; GroundMaterial is written directly
	/// rather than copied.
	/// </summary>
	void OnDestroy()
	{
		for (int i = 0; i < MAX_LIGHTS; i++)
		{
			RuntimeLitMaterial.SetColor(ColorFieldIds[i], Color.white); 
			RuntimeLitMaterial.SetVector(PosFieldIds[i], Vector4.zero);
			
			GroundMaterial.SetColor(ColorFieldIds[i], Color.white); 
			GroundMaterial.SetVector(PosFieldIds[i], Vector4.zero);
		}
	}
}
