/*
 * Blends a color-correction effect between two 3D lookup tables, chosen by the territory under the
 * player. Awake converts each entry's 2D texture into its 3D form, and Start loads the territory
 * config. On every rendered client frame, Update advances the blend from pastEntry to
 * currentEntry, pushes both tables to LUTScript, then checks the player's territory and requests
 * that territory's table. A request is accepted only once the previous blend has finished, so a
 * new territory takes effect on the first frame after that.
 */
using System;
using UnityEngine;
using DarkConfig;
using VeldeNia.Common;
using Component = UnityEngine.Component;

public class LUTManager : MonoBehaviour
{

	public float timeToFade = 1;
	public ColorCorrectionLutC LUTScript;
	public LUTEntry[] entries;
	public int currentEntry;
	public int pastEntry;
	float blendAmount;
	TerritoryTileConfigContainer territoryConfig;

	[System.Serializable]
	public class LUTEntry
	{
		[SerializeField]
		public string name;
		[SerializeField]
		public Texture2D texture;
		[HideInInspector, SerializeField]
		public Texture3D converted;

	}

	void Awake()
	{
		// Entries without a texture are skipped and keep whatever converted table was serialized.
		foreach (var e in entries)
		{
			if (e.texture == null)
			{
				continue;
			}

			ColorCorrectionLutC.Convert(e.texture, ref e.converted);
		}

	}

	void Start()
	{
		Config.Apply("territoryTiles", ref territoryConfig);
	}

	// all this should really just be triggered when you change areas, but I wanted something simple rn
	void Update()
	{
		if (!GlobalConfig.doesRender)
		{
			return;
		}

		if (!GameClient.Instance.IsClient)
		{
			return;
		}

		// With timeToFade 1 at 60 frames per second, the blend rises about 0.0167 per frame and
		// reaches 1 after about a second.
		blendAmount = Mathf.Clamp01(blendAmount + Time.deltaTime / timeToFade);
		LUTScript.converted3DLut = entries[pastEntry].converted;
		LUTScript.converted3DLut2 = entries[currentEntry].converted;
		LUTScript.blend = blendAmount;
		CheckWherePlayerIs();
	}

	public void StartChanging(int entryIndex)
	{
		if (entryIndex == currentEntry)
		{
			return;
		}
		// Requests made mid-blend are dropped rather than queued; Update re-issues them every
		// frame until one is accepted.
		if (blendAmount != 1f)
		{
			return;
		}

		pastEntry = currentEntry;
		currentEntry = entryIndex;
		blendAmount = 0f;
	}

	public int GetEntryIndex(string name)
	{
		for (int i = 0; i < entries.Length; i++)
		{
			if (entries[i].name == name)
			{
				return i;
			}
		}

		// no entry found with given name
		return -1;
	}

	private static Vector2 RayToGround(Ray ray)
	{
		var plane = new Plane(Vector3.back, new Vector3(0, 0, SBConfig.Instance.GetGlobalConfig().groundHeight));
		float distance = 0;
		plane.Raycast(ray, out distance);
		return ray.GetPoint(distance);
	}

	public static Vector3? GetPlayerGroundPosition()
	{
		var camera = UnityEngine.Camera.main;
		if (camera == null)
		{
			return null;
		}

		var unit = UnitScript.localPlayerUnit;
		// Falls back to the ground point at the viewport centre when there is no local player
		// unit.
		var worldPoint = unit == null ?
			(Vector3)RayToGround(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0))) :
			unit.transform.position;
		var screenPoint = camera.WorldToScreenPoint(worldPoint);

		// Re-projecting the unit's screen point gives the spot where the camera ray through the
		// unit meets the ground plane; the Vector2 result arrives here with z set to 0.
		return RayToGround(camera.ScreenPointToRay(screenPoint));
	}

	public static string GetTerritoryNameUnderPlayer()
	{
		var tiles = GameClient.Instance.GetTerritoryTiles();
		if (tiles == null)
		{
			return null;
		}
		var groundPosition = GetPlayerGroundPosition();
		if (!groundPosition.HasValue)
		{
			return null;
		}
		var tile = tiles.GetDefault(tiles.GetCellPt(groundPosition.Value), (TerritoryTile)null);
		return tile != null ? tile.territoryName : null;
	}

	void CheckWherePlayerIs()
	{
		var territoryName = GetTerritoryNameUnderPlayer();
		if (territoryName == null)
		{
			StartChanging(0);
			return;
		}

		// check territory config
		var territoryConfig = this.territoryConfig.Get(territoryName, null);
		if (territoryConfig == null || String.IsNullOrEmpty(territoryConfig.LUTname))
		{
			// no config for territory or LUT not specified, so use the default LUT
			StartChanging(0);
			return;
		}

		// LUT name specified
		var entryIndex = GetEntryIndex(territoryConfig.LUTname);
		if (entryIndex < 0)
		{
			Jot.Out("No LUT entry named", territoryConfig.LUTname);
			// An unknown LUT name is logged and falls back to entry 0, the same default used when
			// no territory or LUT is found.
			entryIndex = 0;
		}
		StartChanging(entryIndex);
	}

}
